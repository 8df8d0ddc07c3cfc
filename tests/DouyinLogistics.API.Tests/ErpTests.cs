/*
 * Tests the ERP-backed endpoints: product search and lookup, warehouse and serial-number listings,
 * and manual waybill creation that books a sales document in the ERP. Most tests sync orders, pick
 * one by order number and drive the waybill endpoints through ManualCreate and Item. They then
 * check both the HTTP answer and the stored waybill rows. Serial availability read back through
 * AvailableSerials shows whether a booked sales document used up the serials it named.
 */
using System.Net;
using System.Net.Http.Json;

namespace DouyinLogistics.API.Tests;

public class ErpTests : ApiTestBase
{
    [Fact]
    public async Task ProductSearch_MatchesTheKeyword()
    {
        var body = await Json(await Client.GetAsync("api/orders/products/search?keyword=蓝牙"));
        Assert.Equal(1, body.GetProperty("total").GetInt32());
        var product = Assert.Single(body.GetProperty("data").EnumerateArray());
        // A search hit carries both the ERP id and the Douyin SKU under dyspid, and the tuple
        // checks both in one assertion.
        Assert.Equal(("P001", "3500000000001001"), (product.GetProperty("id").GetString(), product.GetProperty("dyspid").GetString()));
    }

    [Fact]
    public async Task ProductInfo_ByProductCodeOrSku()
    {
        // The info endpoint accepts either the ERP product code, here SP1002, or a Douyin SKU
        // under skuId, and both must resolve to the ERP product id.
        var byCode = await Json(await Client.GetAsync("api/orders/products/info?productCode=SP1002"));
        Assert.Equal("P002", byCode.GetProperty("data").GetProperty("id").GetString());
        var bySku = await Json(await Client.GetAsync("api/orders/products/info?skuId=3500000000001003"));
        Assert.Equal("P003", bySku.GetProperty("data").GetProperty("id").GetString());
    }

    [Fact]
    public async Task WrongErpPassword_GivesTheAuthenticationHint()
    {
        // Start builds a separate client with one configuration override. A wrong ERP password
        // must surface as 500 with the authentication hint on both a product lookup and a
        // warehouse lookup.
        var (_, client) = Start(new() { ["ErpApi:Password"] = "wrong" });
        foreach (var url in new[] { "api/orders/products/info?productCode=SP1002", "api/orders/warehouses" })
        {
            var response = await client.GetAsync(url);
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("ERP API需要认证，请检查 appsettings.json 中 ErpApi.Username/Password 配置", (await Json(response)).GetProperty("error").GetString());
        }
    }

    [Fact]
    public async Task ErpLookups_AfterTheErpRestarts_StillAnswer()
    {
        (await Client.GetAsync("api/orders/warehouses")).EnsureSuccessStatusCode();
        // After the ERP restarts, each of these lookups must still return 200, so none of them may
        // rely on ERP state from before the restart.
        await RestartStandInsAsync();
        foreach (var url in new[] { "api/orders/warehouses", "api/orders/products/search?keyword=SP1001",
                     "api/orders/products/info?productCode=SP1001", "api/orders/serial-numbers/available?productCode=P001&warehouse=WH01" })
        {
            Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync(url)).StatusCode);
        }
    }

    [Fact]
    public async Task Warehouses_AreListed()
    {
        var body = await Json(await Client.GetAsync("api/orders/warehouses"));
        // Warehouses come back as WH01 then WH02, compared in that order.
        Assert.Equal(new[] { "WH01", "WH02" }, body.GetProperty("data").EnumerateArray().Select(w => w.GetProperty("id").GetString()));
    }

    /// <summary>
    /// Returns the serialNumber of each available serial for one product and warehouse, in the
    /// order the API lists them.
    /// </summary>
    private async Task<List<string?>> AvailableSerials(string productCode, string warehouse) =>
        (await Json(await Client.GetAsync($"api/orders/serial-numbers/available?productCode={productCode}&warehouse={warehouse}")))
        .GetProperty("data").EnumerateArray().Select(s => s.GetProperty("serialNumber").GetString()).ToList();

    [Fact]
    public async Task SerialNumbers_TurnADouyinSkuIntoTheErpProductId()
    {
        // The productCode here is a Douyin SKU, which the API maps to the ERP product P001, so all
        // three serials come back tagged P001.
        var body = await Json(await Client.GetAsync("api/orders/serial-numbers/available?productCode=3500000000001001&warehouse=WH01"));
        var serials = body.GetProperty("data").EnumerateArray().ToList();
        Assert.Equal(3, serials.Count);
        Assert.All(serials, s => Assert.Equal("P001", s.GetProperty("productCode").GetString()));
    }

    /// <summary>
    /// item_num is the serial count, or 1 when no serials are given. One serial gives 1, three give
    /// 3. The SKU fills both sku_id and out_sku_id.
    /// </summary>
    private static object Item(string name, string sku, params string[] serials) =>
        new { product_name = name, item_num = Math.Max(serials.Length, 1), sku_id = sku, out_sku_id = sku, selectedSerialNumbers = serials };

    /// <summary>
    /// Every manual create uses warehouse WH01 and the same remark, so only the order and its items
    /// vary between tests.
    /// </summary>
    private Task<HttpResponseMessage> ManualCreate(int orderId, params object[] items) =>
        Client.PostAsJsonAsync("api/waybill/manual-create", new { orderId, cjck = "WH01", remark = "测试", productItems = items });

    [Fact]
    public async Task ManualCreate_StoresTheWaybillAndBooksTheSalesDocumentWithItsSerialNumbers()
    {
        await SyncAsync();
        var order = await OrderAsync(BuyerFirst);

        var response = await ManualCreate(order.Id, Item("蓝牙耳机", "3500000000001001", "SN1001-0002"));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var salesOrderId = (await Json(response)).GetProperty("salesOrderId").GetString();
        Assert.False(string.IsNullOrEmpty(salesOrderId));
        var waybill = Assert.Single(await WaybillsAsync(order.Id));
        Assert.Equal((salesOrderId, "WH01", 0), (waybill.SalesOrderId, waybill.Cjck, waybill.Status));
        // Booking SN1001-0002 takes it out of WH01's available list, leaving SN1001-0001 and
        // SN1001-0003.
        Assert.Equal(new[] { "SN1001-0001", "SN1001-0003" }, await AvailableSerials("P001", "WH01"));
    }

    [Fact]
    public async Task ManualCreate_RefusesAnOrderWithASkuTheErpLacks()
    {
        await SyncAsync();
        var order = await OrderAsync(UnknownSku);

        // SKU 3500000000009999 has no ERP product. The API must answer 400, name that SKU under
        // missingProducts and leave no waybill row behind.
        var response = await ManualCreate(order.Id, Item("智能手表", "3500000000009999"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var missing = Assert.Single((await Json(response)).GetProperty("missingProducts").EnumerateArray());
        Assert.Equal("3500000000009999", missing.GetProperty("skuId").GetString());
        Assert.Empty(await WaybillsAsync(order.Id));
    }

    [Fact]
    public async Task ManualCreate_WhenTheErpRefusesTheSalesDocument_RemovesTheNewWaybill()
    {
        await SyncAsync();
        var order = await OrderAsync(BuyerFirst);

        // SN1001-0004 is not among the available serials, so the ERP refuses the sales document.
        // The message names the serial, and no waybill row may remain for the order.
        var response = await ManualCreate(order.Id, Item("蓝牙耳机", "3500000000001001", "SN1001-0004"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("序列号不可用: SN1001-0004", (await Json(response)).GetProperty("message").GetString());
        Assert.Empty(await WaybillsAsync(order.Id));
    }

    [Fact]
    public async Task ManualCreate_OnAPrintedWaybill_IsRefused()
    {
        await SyncAsync();
        var order = await OrderAsync(BuyerSecond);
        (await ManualCreate(order.Id, Item("数据线", "3500000000001002"))).EnsureSuccessStatusCode();
        (await Client.PostAsync($"api/waybill/{order.Id}/print", null)).EnsureSuccessStatusCode();

        // Once the waybill is printed, a second manual create is refused with 400 and the order
        // keeps its single waybill row.
        var again = await ManualCreate(order.Id, Item("数据线", "3500000000001002"));
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Single(await WaybillsAsync(order.Id));
    }

    [Fact]
    public async Task CreateSalesOrder_ForAShippedOrder_StoresTheNewDocumentId()
    {
        await SyncAsync();
        var order = await OrderAsync(NoOpenId);
        var first = (await Json(await ManualCreate(order.Id, Item("数据线", "3500000000001002")))).GetProperty("salesOrderId").GetString();
        // create-sales-order is refused while the order is unshipped. After print-and-ship it
        // books a new document, and its id replaces the one from the manual create on the waybill
        // row.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsync($"api/orders/{order.Id}/create-sales-order", null)).StatusCode);
        (await Client.PostAsync($"api/waybill/{order.Id}/print-and-ship", null)).EnsureSuccessStatusCode();

        var body = await Json(await Client.PostAsync($"api/orders/{order.Id}/create-sales-order", null));
        var second = body.GetProperty("salesOrderId").GetString();
        Assert.NotEqual(first, second);
        Assert.Equal(second, Assert.Single(await WaybillsAsync(order.Id)).SalesOrderId);
    }
}
