/*
 * Tests the order endpoints over a synced set of orders. The tests cover sync and resync,
 * clear-and-resync, the paged list with its buyer merging and filters, the merge debug view, and
 * the single and merged detail views. The order-number constants such as BuyerFirst, NoOpenId or
 * UnknownSku pick out individual synced orders whose buyers and receivers drive the merge and
 * filter cases. Entries and Number read the data array and each entry's orderId from list
 * responses.
 */
using System.Net;
using System.Text.Json;

namespace DouyinLogistics.API.Tests;

public class OrdersTests : ApiTestBase
{
    [Fact]
    public async Task Sync_StoresTheOrdersDecryptedWithTheirStatusesMapped()
    {
        await SyncAsync();

        var pending = await OrderAsync(BuyerFirst);
        // Sync maps order statuses onto 0 pending, 1 shipped, 2 cancelled and 3 refunded, and
        // stores the receiver name, phone and address in readable form.
        Assert.Equal(0, pending.Status);
        Assert.Equal("张三", pending.ReceiverName);
        Assert.Equal("13800000001", pending.ReceiverPhone);
        Assert.Equal("广东省深圳市南山区粤海街道科技园路1号", pending.ReceiverAddress);
        Assert.Equal("buyer_a", pending.OpenId);
        Assert.Equal(2, (await OrderAsync(Cancelled)).Status);
        Assert.Equal(3, (await OrderAsync(Refunded)).Status);
        var shipped = await OrderAsync(Shipped);
        Assert.Equal(1, shipped.Status);
        Assert.Equal("SF1300000000007", shipped.TrackingNumber);
    }

    [Fact]
    public async Task Resync_UpdatesInPlaceAndKeepsALocalTrackingNumberThatDouyinDoesNotSend()
    {
        await SyncAsync();
        var order = await OrderAsync(BuyerFirst);
        (await Client.PostAsync($"api/orders/{order.Id}/waybill", null)).EnsureSuccessStatusCode();
        // The tracking number comes from the local booking. The resync must keep it and update the
        // same row, so the row count stays 8 and the Id is unchanged.
        var trackingNumber = (await OrderAsync(BuyerFirst)).TrackingNumber;

        (await Client.PostAsync("api/orders/sync", null)).EnsureSuccessStatusCode();
        Assert.Equal(8, (await Db().Queryable<Models.Order>().ToListAsync()).Count);
        var resynced = await OrderAsync(BuyerFirst);
        Assert.Equal(order.Id, resynced.Id);
        Assert.Equal(trackingNumber, resynced.TrackingNumber);
    }

    [Fact]
    public async Task ClearAndResync_DeletesTheStoredOrdersAndPullsThemAgain()
    {
        await SyncAsync();
        var body = await Json(await Client.PostAsync("api/orders/clear-and-resync", null));
        // deletedCount matches the eight rows from the first sync, and every new row has an Id
        // above 8, showing the rows were inserted anew rather than kept.
        Assert.Equal(8, body.GetProperty("deletedCount").GetInt32());
        var orders = await Db().Queryable<Models.Order>().ToListAsync();
        Assert.Equal(8, orders.Count);
        Assert.All(orders, o => Assert.True(o.Id > 8));
    }

    private static List<JsonElement> Entries(JsonElement body) => body.GetProperty("data").EnumerateArray().ToList();

    private static string Number(JsonElement entry) => entry.GetProperty("orderId").GetString()!;

    [Fact]
    public async Task List_MergesOneBuyersIdenticalReceiversOnly_NewestFirst_PagedAfterMerging()
    {
        await SyncAsync();
        var body = await Json(await Client.GetAsync("api/orders?pageSize=20"));
        // Eight stored orders give seven list entries, because BuyerFirst and BuyerSecond become
        // one entry while NoOpenId and OtherPhone stay separate. UnknownSku comes first as the
        // newest.
        Assert.Equal(7, body.GetProperty("total").GetInt32());
        var entries = Entries(body);
        Assert.Equal(UnknownSku, Number(entries[0]));

        var merged = Assert.Single(entries, e => e.GetProperty("mergedOrderNumbers").ValueKind == JsonValueKind.Array);
        Assert.Equal(BuyerFirst, Number(merged));
        // The merged entry lists its order numbers and ids in parallel arrays, BuyerFirst before
        // BuyerSecond, and takes BuyerFirst's orderId.
        Assert.Equal(new[] { BuyerFirst, BuyerSecond }, merged.GetProperty("mergedOrderNumbers").EnumerateArray().Select(n => n.GetString()));
        var ids = new[] { (await OrderAsync(BuyerFirst)).Id, (await OrderAsync(BuyerSecond)).Id };
        Assert.Equal(ids, merged.GetProperty("mergedOrderIds").EnumerateArray().Select(n => n.GetInt32()));
        Assert.Contains(entries, e => Number(e) == NoOpenId);
        Assert.Contains(entries, e => Number(e) == OtherPhone);

        // Paging applies after merging. Seven entries at three per page leave only the merged
        // BuyerFirst entry on page 3, while total still reports 7.
        var lastPage = await Json(await Client.GetAsync("api/orders?pageIndex=3&pageSize=3"));
        Assert.Equal(7, lastPage.GetProperty("total").GetInt32());
        Assert.Equal(BuyerFirst, Number(Assert.Single(Entries(lastPage))));

        // Two orders with an empty OpenId and the same receiver stay apart.
        var twin = await OrderAsync(NoOpenId);
        // The copy differs from NoOpenId only in its order number. The total rises from 7 to 8,
        // but the number of merged entries stays at one.
        twin.OrderId = "6920000000000000033";
        await Db().Insertable(twin).ExecuteReturnIdentityAsync();
        var withTwin = await Json(await Client.GetAsync("api/orders?pageSize=20"));
        Assert.Equal(8, withTwin.GetProperty("total").GetInt32());
        Assert.Single(Entries(withTwin), e => e.GetProperty("mergedOrderNumbers").ValueKind == JsonValueKind.Array);
    }

    [Fact]
    public async Task List_FiltersByStatusTextAndInclusiveTimeRanges()
    {
        await SyncAsync();
        var shipped = await OrderAsync(Shipped);

        // Fetches up to 20 entries with an extra query string appended and returns their order
        // numbers in list order.
        async Task<List<string>> Numbers(string query) =>
            Entries(await Json(await Client.GetAsync("api/orders?pageSize=20&" + query))).Select(Number).ToList();

        Assert.Equal(new[] { Cancelled }, await Numbers("status=2"));
        // Text filters match substrings. 1300000 is found inside SF1300000000007, 0009 inside a
        // phone number and 0000002 inside an order number, and combined filters must all match.
        Assert.Equal(new[] { Shipped }, await Numbers("trackingNumber=1300000"));
        Assert.Equal(new[] { UnknownSku }, await Numbers("productName=手表"));
        Assert.Equal(new[] { OtherPhone }, await Numbers("receiverName=张&receiverPhone=0009"));
        Assert.Equal(new[] { BuyerSecond }, await Numbers("orderId=0000002"));
        var payTime = shipped.PayTime!.Value.ToString("yyyy-MM-ddTHH:mm:ss");
        // Time ranges include both ends, so a start and end set to the same second still return
        // the order paid in that second.
        Assert.Equal(new[] { Shipped }, await Numbers($"payTimeStart={payTime}&payTimeEnd={payTime}"));
        var created = shipped.CreateTime.ToString("yyyy-MM-ddTHH:mm:ss");
        // Contains rather than Equal, since other orders may have been created in the same second.
        Assert.Contains(Shipped, await Numbers($"createTimeStart={created}&createTimeEnd={created}"));
        // A start one minute in the future leaves no entry.
        Assert.Empty(await Numbers($"createTimeStart={DateTime.Now.AddMinutes(1):yyyy-MM-ddTHH:mm:ss}"));
    }

    [Fact]
    public async Task List_HasWaybillSeparatesOrdersWithAWaybillRow()
    {
        await SyncAsync();
        var order = await OrderAsync(OtherPhone);
        (await Client.PostAsync($"api/orders/{order.Id}/waybill", null)).EnsureSuccessStatusCode();

        // hasWaybill tests for a waybill row. After one booking only OtherPhone is listed with
        // true, and the remaining six entries with false.
        var with = Entries(await Json(await Client.GetAsync("api/orders?hasWaybill=true")));
        Assert.Equal(OtherPhone, Number(Assert.Single(with)));
        var without = await Json(await Client.GetAsync("api/orders?hasWaybill=false"));
        Assert.Equal(6, without.GetProperty("total").GetInt32());
        Assert.DoesNotContain(Entries(without), e => Number(e) == OtherPhone);
    }

    [Fact]
    public async Task DebugMerge_ShowsTheMergeKeyAndAnEmptyOpenId()
    {
        await SyncAsync();
        var body = await Json(await Client.GetAsync($"api/orders/debug/merge?orderIds={BuyerFirst},{BuyerSecond},{NoOpenId}"));
        Assert.Equal(3, body.GetProperty("foundCount").GetInt32());
        var orders = body.GetProperty("orders").EnumerateArray().ToDictionary(Number);
        // BuyerFirst and BuyerSecond report the same merge key, while NoOpenId reports an empty
        // OpenId and a null key, so it has nothing to merge on.
        Assert.Equal(orders[BuyerFirst].GetProperty("mergeKey").GetString(), orders[BuyerSecond].GetProperty("mergeKey").GetString());
        Assert.True(orders[NoOpenId].GetProperty("openIdEmpty").GetBoolean());
        Assert.Equal(JsonValueKind.Null, orders[NoOpenId].GetProperty("mergeKey").ValueKind);

        // An empty orderIds list answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.GetAsync("api/orders/debug/merge?orderIds=")).StatusCode);
    }

    [Fact]
    public async Task Detail_ShowsTheProductItemsAndTheDecryptedReceiver()
    {
        await SyncAsync();
        var order = await OrderAsync(BuyerSecond);
        var body = await Json(await Client.GetAsync($"api/orders/detail/{order.Id}"));
        Assert.Equal("张三", body.GetProperty("data").GetProperty("receiverName").GetString());
        var items = body.GetProperty("productItems").EnumerateArray().ToList();
        // Items keep the order's product order. goods_price is read as the integer 1900, and
        // item_num and sku_id come through per item.
        Assert.Equal(new[] { "数据线", "充电器" }, items.Select(i => i.GetProperty("product_name").GetString()));
        Assert.Equal(2, items[0].GetProperty("item_num").GetInt32());
        Assert.Equal(1900, items[0].GetProperty("goods_price").GetInt64());
        Assert.Equal("3500000000001002", items[0].GetProperty("sku_id").GetString());

        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("api/orders/detail/999")).StatusCode);
    }

    [Fact]
    public async Task MergedDetail_JoinsTheOrdersItemsAndAmounts()
    {
        await SyncAsync();
        var first = await OrderAsync(BuyerFirst);
        var second = await OrderAsync(BuyerSecond);
        // The ids arrive as second then first, yet the merged orderId lists BuyerFirst first.
        // payAmount is the sum of both orders, and items follow the same order, starting with
        // BuyerFirst's.
        var body = await Json(await Client.GetAsync($"api/orders/detail/merged?ids={second.Id},{first.Id}"));
        var data = body.GetProperty("data");
        Assert.Equal($"{BuyerFirst},{BuyerSecond}", data.GetProperty("orderId").GetString());
        Assert.Equal(first.PayAmount + second.PayAmount, data.GetProperty("payAmount").GetInt64());
        var items = body.GetProperty("productItems").EnumerateArray().ToList();
        Assert.Equal(new[] { "蓝牙耳机", "数据线", "充电器" }, items.Select(i => i.GetProperty("product_name").GetString()));
        Assert.Contains("黑色", items[0].GetProperty("spec").GetString());
        Assert.Equal("3500000000001001", items[0].GetProperty("sku_id").GetString());
    }

    [Fact]
    public async Task DebugWaybillProductInfo_ShowsTheNewestWaybillsProducts()
    {
        await SyncAsync();
        var order = await OrderAsync(BuyerFirst);
        // The debug view answers 404 until a waybill exists, and after booking it shows that
        // waybill's product info.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"api/orders/debug/waybill-productinfo/{order.Id}")).StatusCode);

        (await Client.PostAsync($"api/orders/{order.Id}/waybill", null)).EnsureSuccessStatusCode();
        var body = await Json(await Client.GetAsync($"api/orders/debug/waybill-productinfo/{order.Id}"));
        Assert.Contains("蓝牙耳机", body.GetProperty("productInfo").GetString());
    }
}
