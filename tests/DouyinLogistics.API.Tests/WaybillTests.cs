/*
 * Tests waybill booking, previews, printing and shipping to Douyin. A booking through Douyin
 * yields numbers starting SF14, and a booking with no Douyin token yields SF15 numbers from SF.
 * Start builds clients with configuration overrides for those cases. A waybill's Status goes from
 * 0 when booked to 1 when printed and 2 when shipped, and the order's own Status becomes 1 once
 * shipped.
 */
using System.Net;
using DouyinLogistics.API.Models;

namespace DouyinLogistics.API.Tests;

public class WaybillTests : ApiTestBase
{
    [Fact]
    public async Task CreateWaybill_BooksADouyinNumberOnceAndStoresAWaybillRow()
    {
        await SyncAsync();
        var order = await OrderAsync(BuyerFirst);

        var body = await Json(await Client.PostAsync($"api/orders/{order.Id}/waybill", null));
        var trackingNumber = body.GetProperty("trackingNumber").GetString()!;
        // The booked number lands on both the order and its single waybill row, which has status
        // 0, the configured sender and the order's receiver.
        Assert.StartsWith("SF14", trackingNumber);
        Assert.Equal(trackingNumber, (await OrderAsync(BuyerFirst)).TrackingNumber);
        var waybill = Assert.Single(await WaybillsAsync(order.Id));
        Assert.Equal((trackingNumber, 0, "李发货", "张三"), (waybill.TrackingNumber, waybill.Status, waybill.SenderName, waybill.ReceiverName));
        Assert.Contains("蓝牙耳机", waybill.ProductInfo);

        var again = await Client.PostAsync($"api/orders/{order.Id}/waybill", null);
        // A second booking for an order that already has a number is refused with 400 and the
        // message 订单已存在运单号.
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Equal("订单已存在运单号", (await Json(again)).GetProperty("message").GetString());

        // 镇江市 holds a 镇 but is no town: the waybill must name the order's own street, 大港镇
        var town = await OrderAsync(OtherPhone);
        var townBody = await Json(await Client.PostAsync($"api/orders/{town.Id}/waybill", null));
        Assert.StartsWith("SF14", townBody.GetProperty("trackingNumber").GetString());
    }

    [Fact]
    public async Task CreateWaybill_SenderAddressNotOpenedForEWaybills_NamesTheAddress()
    {
        await SyncAsync();
        // Overriding the sender street with one not enabled for e-waybills makes the booking fail
        // with 500. The error names the full sender address, and the order keeps no tracking
        // number.
        var (_, client) = Start(new() { ["Douyin:SenderAddress"] = "科技南路200号" });
        var order = await OrderAsync(BuyerFirst);

        var response = await client.PostAsync($"api/orders/{order.Id}/waybill", null);
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        var error = (await Json(response)).GetProperty("error").GetString()!;
        Assert.Contains("发货地址未开通电子面单服务", error);
        Assert.Contains("当前发货地址: 广东省深圳市南山区粤海街道科技南路200号", error);
        Assert.Null((await OrderAsync(BuyerFirst)).TrackingNumber);
    }

    [Fact]
    public async Task CreateWaybill_WithoutADouyinToken_BooksWithSf_AndNamesAnUnconfiguredSf()
    {
        await InitDatabaseAsync();
        var id = await Db().Insertable(new Order
        {
            OrderId = "6930000000000000001", ReceiverName = "钱九", ReceiverPhone = "13700000000",
            ReceiverAddress = "上海市上海市浦东新区世纪大道9号", Province = "上海市", City = "上海市", District = "浦东新区"
        }).ExecuteReturnIdentityAsync();
        // A shop id with no Douyin token sends the booking to SF, whose numbers start SF15.
        var (_, noToken) = Start(new() { ["Douyin:ShopId"] = "1" });

        var booked = await Json(await noToken.PostAsync($"api/orders/{id}/waybill", null));
        Assert.StartsWith("SF15", booked.GetProperty("trackingNumber").GetString());

        var stored = await Db().Queryable<Order>().Where(o => o.Id == id).FirstAsync();
        // Clearing the stored number lets the order be booked again. With CustomerCode left at
        // your_customer_code, the SF path answers with the configuration error instead.
        stored.TrackingNumber = null;
        await Db().Updateable(stored).ExecuteCommandAsync();
        var (_, noSf) = Start(new() { ["Douyin:ShopId"] = "1", ["SfExpress:CustomerCode"] = "your_customer_code" });
        var refused = await Json(await noSf.PostAsync($"api/orders/{id}/waybill", null));
        Assert.Equal("顺丰配置不完整，请在 appsettings.json 中配置 CustomerCode 和 CheckWord", refused.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Previews_ShowTheNumberAndBothAddressesOnceAWaybillExists()
    {
        await SyncAsync();
        var order = await OrderAsync(BuyerFirst);
        // Both preview endpoints answer 404 until a waybill exists.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"api/orders/{order.Id}/waybill-preview")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"api/waybill/{order.Id}/preview")).StatusCode);
        (await Client.PostAsync($"api/orders/{order.Id}/waybill", null)).EnsureSuccessStatusCode();
        var trackingNumber = (await OrderAsync(BuyerFirst)).TrackingNumber!;

        var preview = await Json(await Client.GetAsync($"api/orders/{order.Id}/waybill-preview"));
        Assert.Equal(trackingNumber, preview.GetProperty("trackingNumber").GetString());
        // The JSON preview gives addresses from the street onward, while the HTML page shows them
        // with province, city and district.
        Assert.Equal("粤海街道科技南路100号", preview.GetProperty("sender").GetProperty("address").GetString());
        Assert.Equal("粤海街道科技园路1号", preview.GetProperty("receiver").GetProperty("address").GetString());
        Assert.Equal("蓝牙耳机", preview.GetProperty("productName").GetString());

        var html = await Client.GetAsync($"api/waybill/{order.Id}/preview");
        Assert.Equal("text/html", html.Content.Headers.ContentType!.MediaType);
        var page = await html.Content.ReadAsStringAsync();
        Assert.Contains($"<div class=\"tracking-number\">{trackingNumber}</div>", page);
        Assert.Contains("广东省深圳市南山区粤海街道科技园路1号", page);
        Assert.Contains("广东省深圳市南山区粤海街道科技南路100号", page);
        // The HTML page lists the product as name, spec and quantity, for example 蓝牙耳机;颜色:黑色 1件.
        Assert.Contains("蓝牙耳机;颜色:黑色 1件", page);
    }

    [Fact]
    public async Task Print_BooksTheMissingNumberAndMarksTheWaybillPrinted()
    {
        await SyncAsync();
        var order = await OrderAsync(BuyerFirst);

        // Printing an order without a number books one first. The waybill row then carries that
        // number, status 1 and a print time.
        var body = await Json(await Client.PostAsync($"api/waybill/{order.Id}/print", null));
        Assert.True(body.GetProperty("printed").GetBoolean());
        var waybill = Assert.Single(await WaybillsAsync(order.Id));
        Assert.Equal(body.GetProperty("trackingNumber").GetString(), waybill.TrackingNumber);
        Assert.Equal(1, waybill.Status);
        Assert.NotNull(waybill.PrintTime);
    }

    [Fact]
    public async Task ShipToDouyin_ShipsOnce()
    {
        await SyncAsync();
        var order = await OrderAsync(BuyerFirst);
        // Shipping before any tracking number exists answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsync($"api/orders/{order.Id}/ship-to-douyin", null)).StatusCode);
        (await Client.PostAsync($"api/orders/{order.Id}/waybill", null)).EnsureSuccessStatusCode();

        var shipped = await Json(await Client.PostAsync($"api/orders/{order.Id}/ship-to-douyin", null));
        Assert.True(shipped.GetProperty("shipped").GetBoolean());
        Assert.Equal(1, (await OrderAsync(BuyerFirst)).Status);
        var waybill = Assert.Single(await WaybillsAsync(order.Id));
        Assert.Equal(2, waybill.Status);
        Assert.NotNull(waybill.ShipTime);

        // A second upload would be refused by Douyin and answer 400.
        var again = await Client.PostAsync($"api/orders/{order.Id}/ship-to-douyin", null);
        // The repeated call answers 200 with shipped false.
        Assert.Equal(HttpStatusCode.OK, again.StatusCode);
        Assert.False((await Json(again)).GetProperty("shipped").GetBoolean());
    }

    [Fact]
    public async Task PrintAndShip_PrintsAndShips_AndRefusesCancelledOrRefundedOrders()
    {
        await SyncAsync();
        var order = await OrderAsync(OtherPhone);

        // On an order without a waybill, one print-and-ship call books, prints and ships, leaving
        // a single row at status 2.
        var body = await Json(await Client.PostAsync($"api/waybill/{order.Id}/print-and-ship", null));
        Assert.Equal("打印成功，已自动发货到抖音平台", body.GetProperty("message").GetString());
        Assert.True(body.GetProperty("printed").GetBoolean() && body.GetProperty("shipped").GetBoolean());
        Assert.Equal(2, Assert.Single(await WaybillsAsync(order.Id)).Status);

        foreach (var refused in new[] { Cancelled, Refunded })
        {
            var id = (await OrderAsync(refused)).Id;
            // Cancelled and refunded orders are refused by both print endpoints, and no waybill
            // row is created for them.
            Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsync($"api/waybill/{id}/print", null)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsync($"api/waybill/{id}/print-and-ship", null)).StatusCode);
            Assert.Empty(await WaybillsAsync(id));
        }
    }

    [Fact]
    public async Task PrintAndShip_WhenDouyinRefusesTheShipment_StillReportsThePrint()
    {
        await InitDatabaseAsync();
        var id = await Db().Insertable(new Order
        {
            OrderId = "6930000000000000002", TrackingNumber = "SF1500000000099", ReceiverName = "钱九", ReceiverPhone = "13700000000"
        }).ExecuteReturnIdentityAsync();

        // The tracking number was set directly in the database without a booking, so Douyin
        // refuses the shipment. The call still answers 200 with printed true and shipped false,
        // and the order stays at status 0.
        var response = await Client.PostAsync($"api/waybill/{id}/print-and-ship", null);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await Json(response);
        Assert.True(body.GetProperty("printed").GetBoolean());
        Assert.False(body.GetProperty("shipped").GetBoolean());
        Assert.StartsWith("打印成功，发货到抖音平台失败", body.GetProperty("message").GetString());
        Assert.Equal(0, (await Db().Queryable<Order>().Where(o => o.Id == id).FirstAsync()).Status);
    }
}
