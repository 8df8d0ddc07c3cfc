using DouyinLogistics.API.Models;
using SqlSugar;

namespace DouyinLogistics.API.Services;

/// <summary>
/// 订单服务：同步抖音订单、创建运单、打印发货，以及 ERP 商品与销售出库单
/// </summary>
public class OrderService
{
    private readonly ISqlSugarClient _db;
    private readonly DouyinService _douyinService;
    private readonly SfService _sfService;
    private readonly SenderConfig _senderConfig;
    private readonly ErpApiConfig _erpApiConfig;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<OrderService> _logger;

    public OrderService(ISqlSugarClient db, DouyinService douyinService, SfService sfService, SenderConfig senderConfig,
        ErpApiConfig erpApiConfig, IHttpClientFactory httpClientFactory, ILogger<OrderService> logger)
    {
        _db = db;
        _douyinService = douyinService;
        _sfService = sfService;
        _senderConfig = senderConfig;
        _erpApiConfig = erpApiConfig;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<Order?> GetOrderByIdAsync(int id)
    {
        return await _db.Queryable<Order>().Where(o => o.Id == id).FirstAsync();
    }

    public Task SyncOrdersAsync() => throw new NotImplementedException();

    public Task<(List<Order> orders, int total)> GetOrdersWithPagingAsync(int pageIndex, int pageSize, int? status,
        string? orderId, string? receiverName, string? receiverPhone, string? trackingNumber, string? productName,
        bool? hasWaybill, DateTime? createTimeStart, DateTime? createTimeEnd, DateTime? payTimeStart, DateTime? payTimeEnd)
        => throw new NotImplementedException();

    public Task<List<object>> GetMergeDiagnosisAsync(string[] orderNumbers) => throw new NotImplementedException();

    public Task<bool> CreateWaybillForOrderAsync(Order order) => throw new NotImplementedException();

    public Task<WaybillPreview?> GetWaybillPreviewAsync(int orderId) => throw new NotImplementedException();

    public Task<WaybillOperationResult> PrintWaybillAsync(int orderId) => throw new NotImplementedException();

    public Task<WaybillOperationResult> PrintWaybillAndShipAsync(int orderId) => throw new NotImplementedException();

    public Task<WaybillOperationResult> ShipToDouyinAsync(int orderId) => throw new NotImplementedException();

    public Task<HttpRequestMessage> CreateAuthenticatedRequestAsync(HttpMethod method, string url) => throw new NotImplementedException();

    public Task<ErpProductInfo?> GetProductInfoByDouyinSkuAsync(string skuId) => throw new NotImplementedException();

    public Task<ErpProductInfo?> GetProductInfoByProductCodeAsync(string productCode) => throw new NotImplementedException();

    public Task<SkuValidationResult> ValidateOrderSkusAsync(int orderId) => throw new NotImplementedException();

    public Task<SalesOrderResult> CreateSalesOrderAsync(int orderId) => throw new NotImplementedException();
}

/// <summary>
/// 打印、打印并发货、发货的结果
/// </summary>
public class WaybillOperationResult
{
    public bool Success { get; set; }
    public bool Printed { get; set; }
    public bool Shipped { get; set; }
    public string? TrackingNumber { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// ERP 商品（Id 为 ERP 商品ID）
/// </summary>
public class ErpProductInfo
{
    public string Id { get; set; } = string.Empty;
}

public class SkuValidationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<object> MissingProducts { get; set; } = new();
}

public class SalesOrderResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? SalesOrderId { get; set; }
    public string? ErrorMessage { get; set; }
}
