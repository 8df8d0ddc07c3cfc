using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using DouyinLogistics.API.Models;
using SqlSugar;
using StandIns;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DouyinLogistics.API.Tests;

/// <summary>
/// Each test gets an empty test database, fresh stand-in servers on a free port, and the program as
/// Program.cs joins it, pointed at both.
/// </summary>
public abstract class ApiTestBase : IAsyncLifetime
{
    protected const string TestDatabase =
        "Server=127.0.0.1;Port=3306;Database=douyin_logistics_test;User ID=douyin;Password=douyin_dev_pw;CharSet=utf8mb4";

    // The stand-in's orders (stubs/Servers/data.json)
    protected const string BuyerFirst = "6920000000000000001";   // buyer_a, 蓝牙耳机 (serial numbers in the ERP)
    protected const string BuyerSecond = "6920000000000000002";  // buyer_a, same receiver, two SKUs
    protected const string NoOpenId = "6920000000000000003";     // same receiver, empty OpenId
    protected const string OtherPhone = "6920000000000000004";   // buyer_a, another phone, 大港镇 in 镇江市
    protected const string Cancelled = "6920000000000000005";
    protected const string Refunded = "6920000000000000006";     // order_status 4, main_status 21
    protected const string Shipped = "6920000000000000007";      // tracking number SF1300000000007
    protected const string UnknownSku = "6920000000000000008";   // SKU that the ERP lacks

    private readonly List<IDisposable> _factories = new();
    private WebApplication _standIns = null!;
    protected string StandInUrl = "";
    protected WebApplicationFactory<Program> Factory = null!;
    protected HttpClient Client = null!;

    public async Task InitializeAsync()
    {
        new SqlSugarClient(new ConnectionConfig { ConnectionString = TestDatabase })
            .Ado.ExecuteCommand("DROP TABLE IF EXISTS waybills, orders");
        _standIns = StandInServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await _standIns.StartAsync();
        StandInUrl = _standIns.Urls.First();
        (Factory, Client) = Start();
    }

    public async Task DisposeAsync()
    {
        _factories.ForEach(f => f.Dispose());
        await _standIns.DisposeAsync();
    }

    /// <summary>
    /// Restarts the stand-in servers on the same address, with the given arguments; they forget every
    /// token and ERP login.
    /// </summary>
    protected async Task RestartStandInsAsync(params string[] args)
    {
        await _standIns.DisposeAsync();
        _standIns = StandInServer.Build(new[] { "--urls", StandInUrl }.Concat(args).ToArray());
        await _standIns.StartAsync();
    }

    private Dictionary<string, string?> Settings() => new()
    {
        ["ConnectionStrings:Default"] = TestDatabase,
        ["Douyin:ApiBaseUrl"] = StandInUrl,
        ["SfExpress:ApiBaseUrl"] = StandInUrl,
        ["ErpApi:BaseUrl"] = StandInUrl
    };

    /// <summary>
    /// Starts the program with the test settings, some of them replaced.
    /// </summary>
    protected (WebApplicationFactory<Program>, HttpClient) Start(Dictionary<string, string?>? overrides = null, string environment = "Development")
    {
        var settings = Settings();
        foreach (var (key, value) in overrides ?? new()) settings[key] = value;
        var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseEnvironment(environment)
            .ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(settings)));
        _factories.Add(factory);
        return (factory, factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }));
    }

    protected ISqlSugarClient Db() => Factory.Services.CreateScope().ServiceProvider.GetRequiredService<ISqlSugarClient>();

    protected async Task InitDatabaseAsync()
    {
        (await Client.PostAsync("api/orders/init-database", null)).EnsureSuccessStatusCode();
        (await Client.PostAsync("api/orders/init-database", null)).EnsureSuccessStatusCode();
    }

    protected async Task SyncAsync()
    {
        await InitDatabaseAsync();
        (await Client.PostAsync("api/orders/sync", null)).EnsureSuccessStatusCode();
    }

    protected async Task<Order> OrderAsync(string orderNumber) =>
        await Db().Queryable<Order>().Where(o => o.OrderId == orderNumber).FirstAsync();

    protected async Task<List<Waybill>> WaybillsAsync(int orderId) =>
        await Db().Queryable<Waybill>().Where(w => w.OrderId == orderId).ToListAsync();

    protected static async Task<JsonElement> Json(HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();
}
