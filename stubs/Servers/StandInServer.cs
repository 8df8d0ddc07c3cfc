// Stand-in for the three outside servers that the API calls (Douyin open platform, SF Express, the
// ERP), in one small program. Each keeps its state in memory, loaded from data.json beside it.
using System.Text.Json;

namespace StandIns;

public static class StandInServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var app = builder.Build();
        var data = JsonSerializer.Deserialize<StandInData>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), JsonSerializerOptions.Web)!;
        new DouyinPlatform(data.Douyin, builder.Configuration.GetValue("TokenLifetimeSeconds", 604800)).Map(app);
        new SfExpress(data.Sf).Map(app);
        new Erp(data.Erp).Map(app);
        return app;
    }
}

public class StandInData
{
    public DouyinData Douyin { get; set; } = new();
    public SfData Sf { get; set; } = new();
    public ErpData Erp { get; set; } = new();
}

public class DouyinData
{
    public string AppKey { get; set; } = "";
    public string AppSecret { get; set; } = "";
    public long ShopId { get; set; }
    public string ShopName { get; set; } = "";
    public Dictionary<string, string> EbillAddress { get; set; } = new();
    public List<DouyinOrderData> Orders { get; set; } = new();
}

public class DouyinOrderData
{
    public string OrderId { get; set; } = "";
    public int OrderStatus { get; set; }
    public int MainStatus { get; set; }
    public string OpenId { get; set; } = "";
    public double CreatedHoursAgo { get; set; }
    public string? TrackingNo { get; set; }
    public string Receiver { get; set; } = "";
    public string Tel { get; set; } = "";
    public string Province { get; set; } = "";
    public string City { get; set; } = "";
    public string Town { get; set; } = "";
    public string Street { get; set; } = "";
    public string Detail { get; set; } = "";
    public long OrderAmount { get; set; }
    public long PayAmount { get; set; }
    public string BuyerWords { get; set; } = "";
    public string SellerWords { get; set; } = "";
    public List<SkuData> Skus { get; set; } = new();
}

public class SkuData
{
    public string ProductName { get; set; } = "";
    public string ProductPic { get; set; } = "";
    public string SkuId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public int ItemNum { get; set; }
    public long GoodsPrice { get; set; }
    public List<Dictionary<string, string>> Spec { get; set; } = new();
}

public class SfData
{
    public string PartnerId { get; set; } = "";
    public string CheckWord { get; set; } = "";
}

public class ErpData
{
    public string Account { get; set; } = "";
    public string Password { get; set; } = "";
    public List<Dictionary<string, string>> Warehouses { get; set; } = new();
    public List<ErpProduct> Products { get; set; } = new();
    public List<SerialData> SerialNumbers { get; set; } = new();
}

public class ErpProduct
{
    public string Id { get; set; } = "";
    public string Spbm { get; set; } = "";
    public string Spmc { get; set; } = "";
    public string Dw { get; set; } = "";
    public string Gg { get; set; } = "";
    public string Dyspid { get; set; } = "";
    public decimal Lsj { get; set; }
    public string SpxlhType { get; set; } = "";
}

public class SerialData
{
    public string SerialNumber { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string Warehouse { get; set; } = "";
    public bool Used { get; set; }
}
