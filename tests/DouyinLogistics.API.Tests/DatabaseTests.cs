/*
 * Tests the init-database endpoint and single-order lookup against the database that Db() reaches.
 * The init test depends on call order. The first call creates only orders, and the second creates
 * waybills. The third call comes after a column was dropped by hand, and it reports and restores
 * that column.
 */
using System.Net;
using DouyinLogistics.API.Models;

namespace DouyinLogistics.API.Tests;

public class DatabaseTests : ApiTestBase
{
    [Fact]
    public async Task InitDatabase_CreatesOrdersThenWaybillsThenAddsAMissingColumn()
    {
        var first = await Json(await Client.PostAsync("api/orders/init-database", null));
        Assert.Equal("数据库表初始化成功", first.GetProperty("message").GetString());
        // The first call leaves the waybills table absent, which is what the second call's
        // waybillsCreated flag then confirms.
        Assert.True(Db() is SqlSugar.SqlSugarClient db && db.DbMaintenance.IsAnyTable("orders") && !db.DbMaintenance.IsAnyTable("waybills"));

        var second = await Json(await Client.PostAsync("api/orders/init-database", null));
        Assert.True(second.GetProperty("waybillsCreated").GetBoolean());

        ((SqlSugar.SqlSugarClient)Db()).Ado.ExecuteCommand("ALTER TABLE `orders` DROP COLUMN `BuyerWords`");
        // With BuyerWords dropped, the third call must report exactly one added field, BuyerWords,
        // and the column must exist in orders again.
        var third = await Json(await Client.PostAsync("api/orders/init-database", null));
        Assert.Equal("BuyerWords", Assert.Single(third.GetProperty("addedFields").EnumerateArray()).GetString());
        var columns = ((SqlSugar.SqlSugarClient)Db()).DbMaintenance.GetColumnInfosByTableName("orders");
        Assert.Contains(columns, c => c.DbColumnName == "BuyerWords");
    }

    [Fact]
    public async Task GetOrder_ReturnsTheStoredRowAnd404ForAnUnknownId()
    {
        await InitDatabaseAsync();
        var id = await Db().Insertable(new Order { OrderId = "6900000000000000001", ReceiverName = "张三", Status = 0 }).ExecuteReturnIdentityAsync();

        var found = await Json(await Client.GetAsync($"api/orders/{id}"));
        Assert.Equal("6900000000000000001", found.GetProperty("orderId").GetString());
        Assert.Equal("张三", found.GetProperty("receiverName").GetString());

        // The identity after the only inserted row is expected to hold no order, so the lookup
        // must answer 404 rather than an empty body.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"api/orders/{id + 1}")).StatusCode);
    }
}
