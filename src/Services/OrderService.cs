/*
 * Keeps local Order rows in step with Douyin, lists them with filters, and merges orders that have
 * the same buyer and the same receiver details. It also drives the shipping path: create a
 * tracking number (Douyin e-bill first, SF as fallback), record it on the latest Waybill row,
 * print, then upload it to Douyin. Order.TrackingNumber and Order.Status are shared by these
 * steps, and each step reads the latest Waybill for the order. ERP calls log in again for every
 * request, then look up products or post a sales outbound document built from the waybill's or the
 * order's product JSON.
 */
using System.Text;
using DouyinLogistics.API.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlSugar;

namespace DouyinLogistics.API.Services;

/// <summary>
/// 订单服务：同步抖音订单、创建运单、打印发货，以及 ERP 商品与销售出库单
/// </summary>
public class OrderService
{
    /// <summary>
    /// Per-request database client; it is shared with the caller's scope because OrderService is
    /// registered scoped.
    /// </summary>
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

    /// <summary>
    /// Callers treat a null result as "order not found".
    /// </summary>
    public async Task<Order?> GetOrderByIdAsync(int id)
    {
        return await _db.Queryable<Order>().Where(o => o.Id == id).FirstAsync();
    }

    /// <summary>
    /// 同步最近7天的抖音订单：按抖音订单号新增或更新
    /// </summary>
    public async Task SyncOrdersAsync()
    {
        // Only orders from the last seven days are fetched, so older stored orders are not
        // refreshed by a sync.
        var douyinOrders = await _douyinService.GetPendingOrdersAsync(DateTimeOffset.Now.AddDays(-7));
        _logger.LogInformation("从抖音获取到 {Count} 个订单，开始同步", douyinOrders.Count);

        // All stored orders are loaded into memory and keyed by Douyin order number; if several
        // rows share a number, only the first is updated.
        var stored = (await _db.Queryable<Order>().ToListAsync())
            .GroupBy(o => o.OrderId)
            .ToDictionary(g => g.Key, g => g.First());
        var inserted = 0;
        foreach (var source in douyinOrders)
        {
            var isNew = !stored.TryGetValue(source.OrderId, out var order);
            order ??= new Order { OrderId = source.OrderId };
            // Status is overwritten on every sync, so a locally set status is replaced by whatever
            // Douyin reports for the order.
            order.Status = MapOrderStatus(source.OrderStatus);
            // 抖音未返回运单号时保留本地已创建的运单号
            if (!string.IsNullOrEmpty(source.TrackingNumber))
            {
                order.TrackingNumber = source.TrackingNumber;
            }
            order.PayTime = source.PayTime;
            order.OrderAmount = source.OrderAmount;
            order.PayAmount = source.PayAmount;
            order.ItemCount = source.ItemCount;
            order.ProductName = source.ProductName;
            order.ProductPic = source.ProductPic;
            order.ProductSpec = source.ProductSpec;
            order.ProductItems = source.ProductItems;
            order.BuyerWords = source.BuyerWords;
            order.SellerWords = source.SellerWords;
            order.EncryptReceiver = source.EncryptReceiver;
            order.EncryptTel = source.EncryptTel;
            order.EncryptDetail = source.EncryptDetail;
            order.Street = source.Street;
            order.OpenId = source.OpenId;
            order.ReceiverName = source.ReceiverName;
            order.ReceiverPhone = source.ReceiverPhone;
            order.ReceiverAddress = source.ReceiverAddress;
            order.Province = source.Province;
            order.City = source.City;
            order.District = source.District;
            order.UpdateTime = DateTime.Now;

            if (isNew)
            {
                order.Id = await _db.Insertable(order).ExecuteReturnIdentityAsync();
                stored[order.OrderId] = order;
                inserted++;
            }
            else
            {
                await _db.Updateable(order).ExecuteCommandAsync();
            }
        }
        // The update count is total minus inserted, so repeated entries in the Douyin list are
        // each counted as updates.
        _logger.LogInformation("订单同步完成: 新增 {Inserted} 个，更新 {Updated} 个", inserted, douyinOrders.Count - inserted);
    }

    /// <summary>
    /// 抖音订单状态 → 本地状态（0待发货 1已发货 2已取消 3已退款）
    /// </summary>
    private static int MapOrderStatus(int douyinStatus) => douyinStatus switch
    {
        3 or 5 or 101 => 1,
        4 => 2,
        21 or 22 or 39 => 3,
        _ => 0
    };

    /// <summary>
    /// 合并键：OpenId 相同且收件信息完全相同的订单合并展示；OpenId 为空的订单不参与合并
    /// </summary>
    private static string? MergeKey(Order order) => string.IsNullOrEmpty(order.OpenId)
        ? null
        : string.Join("|", order.OpenId, order.ReceiverName, order.ReceiverPhone, order.Province, order.City, order.District, order.ReceiverAddress);

    /// <summary>
    /// Filters run in the database, then the waybill filter, merging and paging run in memory. The
    /// total counts merged entries, not raw orders: three matching orders where two merge give a
    /// total of 2.
    /// </summary>
    public async Task<(List<Order> orders, int total)> GetOrdersWithPagingAsync(int pageIndex, int pageSize, int? status,
        string? orderId, string? receiverName, string? receiverPhone, string? trackingNumber, string? productName,
        bool? hasWaybill, DateTime? createTimeStart, DateTime? createTimeEnd, DateTime? payTimeStart, DateTime? payTimeEnd)
    {
        var query = _db.Queryable<Order>();
        if (status.HasValue) query = query.Where(o => o.Status == status.Value);
        if (!string.IsNullOrEmpty(orderId)) query = query.Where(o => o.OrderId.Contains(orderId));
        if (!string.IsNullOrEmpty(receiverName)) query = query.Where(o => o.ReceiverName.Contains(receiverName));
        if (!string.IsNullOrEmpty(receiverPhone)) query = query.Where(o => o.ReceiverPhone.Contains(receiverPhone));
        if (!string.IsNullOrEmpty(trackingNumber)) query = query.Where(o => o.TrackingNumber != null && o.TrackingNumber.Contains(trackingNumber));
        if (!string.IsNullOrEmpty(productName)) query = query.Where(o => o.ProductName != null && o.ProductName.Contains(productName));
        if (createTimeStart.HasValue) query = query.Where(o => o.CreateTime >= createTimeStart.Value);
        if (createTimeEnd.HasValue) query = query.Where(o => o.CreateTime <= createTimeEnd.Value);
        if (payTimeStart.HasValue) query = query.Where(o => o.PayTime >= payTimeStart.Value);
        if (payTimeEnd.HasValue) query = query.Where(o => o.PayTime <= payTimeEnd.Value);
        var orders = await query.ToListAsync();

        if (hasWaybill.HasValue)
        {
            // Waybill.OrderId holds the local order Id, so the set is compared against Order.Id.
            var withWaybill = (await _db.Queryable<Waybill>().ToListAsync()).Select(w => w.OrderId).ToHashSet();
            // hasWaybill true keeps orders with at least one waybill row, and false keeps the
            // rest.
            orders = orders.Where(o => withWaybill.Contains(o.Id) == hasWaybill.Value).ToList();
        }

        var entries = new List<Order>();
        // An order without OpenId gets the unique key "#Id", so it always forms a group of its
        // own.
        foreach (var group in orders.GroupBy(o => MergeKey(o) ?? $"#{o.Id}"))
        {
            // The earliest paid order (then the earliest created) represents the group, and the
            // merged lists use that same order.
            var members = group.OrderBy(o => o.PayTime).ThenBy(o => o.CreateTime).ToList();
            var first = members[0];
            // The merged lists are set only for groups of two or more; a single order keeps its
            // default values.
            if (members.Count > 1)
            {
                first.MergedOrderIds = members.Select(o => o.Id).ToList();
                first.MergedOrderNumbers = members.Select(o => o.OrderId).ToList();
            }
            entries.Add(first);
        }

        // A group sorts by its representative's PayTime. pageIndex is 1-based: pageIndex 2 with
        // pageSize 20 skips 20 and takes 20, and pageIndex 0 gives a negative skip, which LINQ
        // treats as skipping nothing.
        var page = entries
            .OrderByDescending(o => o.PayTime)
            .ThenByDescending(o => o.CreateTime)
            .Skip((pageIndex - 1) * pageSize)
            .Take(pageSize)
            .ToList();
        return (page, entries.Count);
    }

    /// <summary>
    /// Returns each requested order's raw merge fields next to its computed MergeKey, so you can
    /// see why orders did or did not merge. Order numbers that are not found are left out.
    /// </summary>
    public async Task<List<object>> GetMergeDiagnosisAsync(string[] orderNumbers)
    {
        var orders = await _db.Queryable<Order>().Where(o => orderNumbers.Contains(o.OrderId)).ToListAsync();
        return orders.Select(o => (object)new
        {
            id = o.Id,
            orderId = o.OrderId,
            openId = o.OpenId,
            openIdEmpty = string.IsNullOrEmpty(o.OpenId),
            receiverName = o.ReceiverName,
            receiverPhone = o.ReceiverPhone,
            province = o.Province,
            city = o.City,
            district = o.District,
            receiverAddress = o.ReceiverAddress,
            mergeKey = MergeKey(o)
        }).ToList();
    }

    /// <summary>
    /// Returns the order's most recent waybill row, or null when the order has none.
    /// </summary>
    private async Task<Waybill?> GetLatestWaybillAsync(int orderId)
    {
        return await _db.Queryable<Waybill>()
            .Where(w => w.OrderId == orderId)
            .OrderByDescending(w => w.CreateTime)
            .OrderByDescending(w => w.Id)
            .FirstAsync();
    }

    /// <summary>
    /// 把订单的运单号写到最新的发货单上，没有发货单时新建一条
    /// </summary>
    private async Task<Waybill> SaveWaybillNumberAsync(Order order)
    {
        // Only the latest waybill is updated; older rows for the same order keep their old
        // tracking numbers.
        var waybill = await GetLatestWaybillAsync(order.Id);
        if (waybill != null)
        {
            waybill.TrackingNumber = order.TrackingNumber ?? string.Empty;
            waybill.UpdateTime = DateTime.Now;
            await _db.Updateable(waybill).ExecuteCommandAsync();
            return waybill;
        }

        // The new row snapshots the receiver from the order and the sender from configuration. The
        // sender address joins province, city, district and address with no separators.
        // ProductInfo takes the order's product JSON, which CreateSalesOrderAsync reads later.
        waybill = new Waybill
        {
            OrderId = order.Id,
            OrderId_Douyin = order.OrderId,
            TrackingNumber = order.TrackingNumber ?? string.Empty,
            LogisticsCompany = order.LogisticsCompany,
            Status = 0,
            ReceiverName = order.ReceiverName,
            ReceiverPhone = order.ReceiverPhone,
            ReceiverAddress = order.ReceiverAddress,
            Province = order.Province,
            City = order.City,
            District = order.District,
            Street = order.Street,
            SenderName = _senderConfig.Name,
            SenderPhone = _senderConfig.Phone,
            SenderAddress = $"{_senderConfig.Province}{_senderConfig.City}{_senderConfig.District}{_senderConfig.Address}",
            ProductInfo = order.ProductItems
        };
        waybill.Id = await _db.Insertable(waybill).ExecuteReturnIdentityAsync();
        return waybill;
    }

    /// <summary>
    /// 创建运单：优先抖音电子面单，抖音不可用（无 Token 或响应无法解析）时改用顺丰接口。异常原样抛出
    /// </summary>
    public async Task<bool> CreateWaybillForOrderAsync(Order order)
    {
        var trackingNumber = await _douyinService.CreateSFWaybillAsync(order.OrderId, order.ReceiverName, order.ReceiverPhone,
            order.ReceiverAddress, order.Province, order.City, order.District, order.ProductName, order.ItemCount ?? 1,
            order.EncryptReceiver, order.EncryptTel, order.EncryptDetail, order.Street);
        if (trackingNumber == null)
        {
            _logger.LogWarning("抖音电子面单不可用，改用顺丰接口创建运单: OrderId={OrderId}", order.OrderId);
            trackingNumber = await _sfService.CreateWaybillAsync(order);
        }
        if (string.IsNullOrEmpty(trackingNumber))
        {
            _logger.LogError("创建运单未返回运单号: OrderId={OrderId}", order.OrderId);
            return false;
        }

        order.TrackingNumber = trackingNumber;
        order.UpdateTime = DateTime.Now;
        // The order row is saved before the waybill row, so PrintWaybillAsync can still create a
        // missing waybill later through SaveWaybillNumberAsync.
        await _db.Updateable(order).ExecuteCommandAsync();
        await SaveWaybillNumberAsync(order);
        _logger.LogInformation("运单创建成功: OrderId={OrderId}, TrackingNumber={TrackingNumber}", order.OrderId, trackingNumber);
        return true;
    }

    public async Task<WaybillPreview?> GetWaybillPreviewAsync(int orderId)
    {
        var order = await GetOrderByIdAsync(orderId);
        // A preview needs a tracking number, so orders with no waybill yet give null.
        if (order == null || string.IsNullOrEmpty(order.TrackingNumber))
        {
            return null;
        }

        var waybill = await GetLatestWaybillAsync(orderId);
        // 收货地址已包含省市区，预览中省市区单独显示，这里去掉重复的前缀
        var region = $"{order.Province}{order.City}{order.District}";
        return new WaybillPreview
        {
            OrderId = order.OrderId,
            TrackingNumber = order.TrackingNumber,
            LogisticsCompany = order.LogisticsCompany,
            CreateTime = waybill?.CreateTime ?? order.CreateTime,
            Sender = new ContactInfo
            {
                Name = _senderConfig.Name,
                Phone = _senderConfig.Phone,
                Address = _senderConfig.Address,
                Province = _senderConfig.Province,
                City = _senderConfig.City,
                District = _senderConfig.District
            },
            Receiver = new ContactInfo
            {
                Name = order.ReceiverName,
                Phone = order.ReceiverPhone,
                Address = order.ReceiverAddress.StartsWith(region) ? order.ReceiverAddress[region.Length..] : order.ReceiverAddress,
                Province = order.Province,
                City = order.City,
                District = order.District
            },
            ProductName = order.ProductName,
            ItemCount = order.ItemCount,
            ProductSpec = order.ProductSpec
        };
    }

    /// <summary>
    /// 打印面单：没有运单号时先创建运单，然后把最新发货单标记为已打印
    /// </summary>
    public async Task<WaybillOperationResult> PrintWaybillAsync(int orderId)
    {
        var order = await GetOrderByIdAsync(orderId);
        if (order == null)
        {
            return new WaybillOperationResult { ErrorMessage = "订单不存在" };
        }

        if (string.IsNullOrEmpty(order.TrackingNumber))
        {
            // Creation errors are logged and returned as ErrorMessage instead of being thrown, so
            // callers only need to check Success.
            try
            {
                if (!await CreateWaybillForOrderAsync(order))
                {
                    return new WaybillOperationResult { ErrorMessage = "运单创建失败，无法打印" };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "打印前创建运单失败: OrderId={OrderId}", orderId);
                return new WaybillOperationResult { ErrorMessage = ex.Message };
            }
        }

        var waybill = await GetLatestWaybillAsync(orderId) ?? await SaveWaybillNumberAsync(order);
        // Only a status of 0 is raised to 1, so reprinting a shipped waybill (2) keeps it at 2;
        // PrintTime is refreshed on every print.
        if (waybill.Status == 0)
        {
            waybill.Status = 1;
        }
        waybill.PrintTime = DateTime.Now;
        waybill.UpdateTime = DateTime.Now;
        await _db.Updateable(waybill).ExecuteCommandAsync();
        _logger.LogInformation("面单已打印: OrderId={OrderId}, TrackingNumber={TrackingNumber}", orderId, order.TrackingNumber);
        return new WaybillOperationResult { Success = true, Printed = true, TrackingNumber = order.TrackingNumber };
    }

    /// <summary>
    /// 发货到抖音：上传运单号，成功后订单改为已发货、发货单改为已发货
    /// </summary>
    public async Task<WaybillOperationResult> ShipToDouyinAsync(int orderId)
    {
        var order = await GetOrderByIdAsync(orderId);
        if (order == null)
        {
            return new WaybillOperationResult { ErrorMessage = "订单不存在" };
        }
        // An already shipped order returns Success with Shipped false and an explanatory
        // ErrorMessage, and nothing is uploaded again.
        if (order.Status == 1)
        {
            return new WaybillOperationResult { Success = true, TrackingNumber = order.TrackingNumber, ErrorMessage = "订单已发货，无需重复发货" };
        }
        if (string.IsNullOrEmpty(order.TrackingNumber))
        {
            return new WaybillOperationResult { ErrorMessage = "订单尚未创建运单，请先创建运单" };
        }

        // If the upload fails, neither the order nor the waybill is changed, so the call can be
        // retried.
        if (!await _douyinService.UploadTrackingNumberAsync(order.OrderId, order.TrackingNumber))
        {
            return new WaybillOperationResult { TrackingNumber = order.TrackingNumber, ErrorMessage = "发货到抖音平台失败，请查看后端日志获取详细信息" };
        }

        order.Status = 1;
        order.UpdateTime = DateTime.Now;
        await _db.Updateable(order).ExecuteCommandAsync();
        var waybill = await GetLatestWaybillAsync(orderId);
        if (waybill != null)
        {
            // Waybill status 2 means shipped; an order with no waybill row still gets its status
            // set to 1.
            waybill.Status = 2;
            waybill.ShipTime = DateTime.Now;
            waybill.UpdateTime = DateTime.Now;
            await _db.Updateable(waybill).ExecuteCommandAsync();
        }
        return new WaybillOperationResult { Success = true, Shipped = true, TrackingNumber = order.TrackingNumber };
    }

    /// <summary>
    /// 打印并发货：打印成功而发货失败时仍算成功，原因放在 ErrorMessage
    /// </summary>
    public async Task<WaybillOperationResult> PrintWaybillAndShipAsync(int orderId)
    {
        var result = await PrintWaybillAsync(orderId);
        if (!result.Success)
        {
            return result;
        }

        // When the order was already shipped, ShipToDouyinAsync gives Shipped false, so the result
        // carries Success true, Shipped false and the "already shipped" message.
        var ship = await ShipToDouyinAsync(orderId);
        result.Shipped = ship.Shipped;
        result.ErrorMessage = ship.Shipped ? null : ship.ErrorMessage;
        return result;
    }

    /// <summary>
    /// 每次登录 ERP，创建带新令牌（Authorization 头）的请求；登录失败时不带令牌，由 ERP 返回 401
    /// </summary>
    public async Task<HttpRequestMessage> CreateAuthenticatedRequestAsync(HttpMethod method, string url)
    {
        // Every call performs a full ERP login, so each ERP request costs one extra POST.
        var request = new HttpRequestMessage(method, url);
        var token = await LoginErpAsync();
        if (!string.IsNullOrEmpty(token))
        {
            // The token is sent as the whole Authorization value with no scheme prefix;
            // TryAddWithoutValidation lets that format through without a header check.
            request.Headers.TryAddWithoutValidation("Authorization", token);
        }
        return request;
    }

    private async Task<string?> LoginErpAsync()
    {
        var client = _httpClientFactory.CreateClient();
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            { "account", _erpApiConfig.Username },
            { "password", _erpApiConfig.Password }
        });
        // Credentials are sent as a form-encoded body to the login endpoint.
        var response = await client.PostAsync($"{_erpApiConfig.BaseUrl}/api/oauth/Login", form);
        var content = await response.Content.ReadAsStringAsync();
        var json = response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<JObject>(content) : null;
        var token = json?["data"]?["token"]?.ToString();
        // Success needs HTTP 2xx, JSON "code" equal to "200" and a non-empty data.token. A 2xx
        // body that is not valid JSON makes DeserializeObject throw to the caller.
        if (json?["code"]?.ToString() != "200" || string.IsNullOrEmpty(token))
        {
            _logger.LogError("ERP登录失败: {StatusCode} {Content}", response.StatusCode, content);
            return null;
        }

        _logger.LogInformation("ERP登录成功");
        return token;
    }

    /// <summary>
    /// 发送带 ERP 令牌的请求
    /// </summary>
    private async Task<HttpResponseMessage> SendErpAsync(HttpMethod method, string url, HttpContent? content = null)
    {
        // The body is attached after the authenticated request is built, and a client from the
        // factory sends it.
        var request = await CreateAuthenticatedRequestAsync(method, url);
        request.Content = content;
        return await _httpClientFactory.CreateClient().SendAsync(request);
    }

    public Task<ErpProductInfo?> GetProductInfoByDouyinSkuAsync(string skuId) => FindErpProductAsync(skuId, "dyspid");

    public Task<ErpProductInfo?> GetProductInfoByProductCodeAsync(string productCode) => FindErpProductAsync(productCode, "spbm");

    /// <summary>
    /// 用关键字接口查询 ERP 商品，取指定字段与关键字完全相同的记录
    /// </summary>
    private async Task<ErpProductInfo?> FindErpProductAsync(string keyword, string field)
    {
        // Only the first page of 50 keyword results is searched, so an exact match beyond 50 hits
        // is not found.
        var url = $"{_erpApiConfig.BaseUrl}/api/Extend/wtsp/GetListByKeyword?keyword={Uri.EscapeDataString(keyword)}&currentPage=1&pageSize=50";
        var response = await SendErpAsync(HttpMethod.Get, url);
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // An HTTP failure throws, unlike "not found", which returns null; callers such as
            // ValidateOrderSkusAsync let the exception propagate.
            throw new Exception($"查询ERP商品失败: ERP API返回错误: {response.StatusCode}");
        }

        var list = JsonConvert.DeserializeObject<JObject>(content)?["data"]?["list"] as JArray;
        // The keyword search can return partial matches, for example "1234" for keyword "123";
        // only a record whose field equals the keyword exactly is taken.
        var product = list?.OfType<JObject>().FirstOrDefault(p => p[field]?.ToString() == keyword);
        return product == null ? null : new ErpProductInfo { Id = product["id"]?.ToString() ?? string.Empty };
    }

    /// <summary>
    /// Null or empty JSON gives an empty list, non-object elements are dropped, and text that is
    /// not a JSON array makes JArray.Parse throw.
    /// </summary>
    private static List<JObject> ParseProductItems(string? json) =>
        string.IsNullOrEmpty(json) ? new List<JObject>() : JArray.Parse(json).OfType<JObject>().ToList();

    /// <summary>
    /// 商品的抖音 SKU：out_sku_id，没有时用 sku_id
    /// </summary>
    private static string DouyinSkuOf(JObject item)
    {
        // Example: out_sku_id "" and sku_id "9" give "9"; when both are missing the result is "".
        var outSkuId = item["out_sku_id"]?.ToString();
        return !string.IsNullOrEmpty(outSkuId) ? outSkuId : item["sku_id"]?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// 校验订单中的每个商品都能按抖音 SKU 在 ERP 中找到
    /// </summary>
    public async Task<SkuValidationResult> ValidateOrderSkusAsync(int orderId)
    {
        var order = await GetOrderByIdAsync(orderId);
        if (order == null)
        {
            return new SkuValidationResult { ErrorMessage = "订单不存在" };
        }

        var missing = new List<(string productName, string skuId)>();
        // Each item needs its own ERP login and query. An order with no items passes validation.
        foreach (var item in ParseProductItems(order.ProductItems))
        {
            var skuId = DouyinSkuOf(item);
            // An item with no SKU at all is reported as missing with an empty SKU.
            if (string.IsNullOrEmpty(skuId) || await GetProductInfoByDouyinSkuAsync(skuId) == null)
            {
                missing.Add((item["product_name"]?.ToString() ?? string.Empty, skuId));
            }
        }

        if (missing.Count > 0)
        {
            _logger.LogWarning("订单商品在ERP中不存在: OrderId={OrderId}, SKU={Skus}", orderId, string.Join(",", missing.Select(m => m.skuId)));
            return new SkuValidationResult
            {
                ErrorMessage = "以下商品在ERP中不存在：" + string.Join("、", missing.Select(m => $"{m.productName}(SKU: {m.skuId})")),
                MissingProducts = missing.Select(m => (object)new { m.productName, m.skuId }).ToList()
            };
        }
        return new SkuValidationResult { Success = true };
    }

    /// <summary>
    /// 在 ERP 中创建销售出库单：商品取最新发货单的商品信息（没有时取订单商品），成功后记下出库单ID
    /// </summary>
    public async Task<SalesOrderResult> CreateSalesOrderAsync(int orderId)
    {
        var order = await GetOrderByIdAsync(orderId);
        if (order == null)
        {
            return new SalesOrderResult { ErrorMessage = "订单不存在" };
        }

        // The waybill's ProductInfo is used first; when there is no waybill or its list is empty,
        // the order's items are used.
        var waybill = await GetLatestWaybillAsync(orderId);
        var items = ParseProductItems(waybill?.ProductInfo);
        if (items.Count == 0)
        {
            items = ParseProductItems(order.ProductItems);
        }

        var spList = new List<object>();
        foreach (var item in items)
        {
            // An item's ERP product code ("spbm") takes precedence over its Douyin SKU for the
            // lookup.
            var spbm = item["spbm"]?.ToString();
            var product = !string.IsNullOrEmpty(spbm)
                ? await GetProductInfoByProductCodeAsync(spbm)
                : await GetProductInfoByDouyinSkuAsync(DouyinSkuOf(item));
            // The first product that cannot be found aborts the whole document, and nothing is
            // sent to the ERP.
            if (product == null)
            {
                return new SalesOrderResult { ErrorMessage = $"商品在ERP中不存在: {item["product_name"]?.ToString() ?? spbm}" };
            }
            // Quantity defaults to 1 and serial numbers default to an empty array when the item
            // has none.
            spList.Add(new
            {
                spid = product.Id,
                sl = item["item_num"]?.ToObject<int>() ?? 1,
                xlh = item["selectedSerialNumbers"]?.ToObject<string[]>() ?? Array.Empty<string>()
            });
        }

        // Receiver fields come from the waybill snapshot when one exists, otherwise from the
        // order.
        var document = JsonConvert.SerializeObject(new
        {
            cjck = waybill?.Cjck ?? string.Empty,
            ddh = order.OrderId,
            shr = waybill?.ReceiverName ?? order.ReceiverName,
            lxdh = waybill?.ReceiverPhone ?? order.ReceiverPhone,
            dz = waybill?.ReceiverAddress ?? order.ReceiverAddress,
            bz = waybill?.Remark ?? string.Empty,
            spList
        });
        _logger.LogInformation("创建销售出库单: OrderId={OrderId}, Body={Body}", orderId, document);
        var response = await SendErpAsync(HttpMethod.Post, $"{_erpApiConfig.BaseUrl}/api/Extend/WtXsckd",
            new StringContent(document, Encoding.UTF8, "application/json"));
        var content = await response.Content.ReadAsStringAsync();
        var json = response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<JObject>(content) : null;
        var salesOrderId = json?["data"]?["id"]?.ToString();
        // Success needs HTTP 2xx, JSON "code" equal to "200" and a non-empty data.id. The error
        // message uses the ERP's "msg" when present, otherwise the HTTP status.
        if (json?["code"]?.ToString() != "200" || string.IsNullOrEmpty(salesOrderId))
        {
            _logger.LogError("销售出库单创建失败: OrderId={OrderId}, Response={Response}", orderId, content);
            return new SalesOrderResult { ErrorMessage = json?["msg"]?.ToString() ?? $"ERP API返回错误: {response.StatusCode}" };
        }

        // The sales order ID is stored only on a waybill. Without a waybill it is returned to the
        // caller but not saved.
        if (waybill != null)
        {
            waybill.SalesOrderId = salesOrderId;
            waybill.UpdateTime = DateTime.Now;
            await _db.Updateable(waybill).ExecuteCommandAsync();
        }
        return new SalesOrderResult { Success = true, Message = "销售出库单创建成功", SalesOrderId = salesOrderId };
    }
}

/// <summary>
/// 打印、打印并发货、发货的结果
/// </summary>
public class WaybillOperationResult
{
    /// <summary>
    /// Success can be true while ErrorMessage is set, as when printing succeeds but shipping does
    /// not, or when the order was already shipped.
    /// </summary>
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
    /// <summary>
    /// Each entry is an anonymous object with productName and skuId; the list stays empty when
    /// validation succeeds.
    /// </summary>
    public List<object> MissingProducts { get; set; } = new();
}

public class SalesOrderResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Set only on success, to the ID returned in the ERP response's data.id.
    /// </summary>
    public string? SalesOrderId { get; set; }
    public string? ErrorMessage { get; set; }
}
