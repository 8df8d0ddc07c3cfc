/*
 * Serves the order HTTP API: paged order lists, single and merged order details, waybill creation
 * and shipping, and queries to an external ERP service for products, serial numbers and
 * warehouses. It also has maintenance actions that wipe and resync orders or add missing tables
 * and columns. Most work goes to the injected OrderService; other actions resolve the SqlSugar
 * client, ErpApiConfig or IHttpClientFactory from HttpContext.RequestServices for each request.
 * ERP calls build a URL from ErpApiConfig.BaseUrl and let
 * OrderService.CreateAuthenticatedRequestAsync prepare the request before sending it. Every action
 * except DebugMerge catches exceptions and answers 500 with the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using DouyinLogistics.API.Models;
using DouyinLogistics.API.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace DouyinLogistics.API.Controllers
{
    /// <summary>
    /// 订单管理API控制器
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class OrdersController : ControllerBase
    {
        /// <summary>
        /// Handles order lookup, syncing, waybill and shipping work, and builds the authenticated
        /// requests used for ERP calls. GetAvailableSerialNumbers resolves its own OrderService
        /// from the request services instead of using this field.
        /// </summary>
        private readonly OrderService _orderService;
        private readonly ILogger<OrdersController> _logger;
        /// <summary>
        /// Sender address settings. In this controller they are read only in CreateWaybill's catch
        /// block, to rebuild the sender address for the "e-waybill service not enabled" error text.
        /// </summary>
        private readonly DouyinConfig _douyinConfig;

        public OrdersController(OrderService orderService, ILogger<OrdersController> logger, DouyinConfig douyinConfig)
        {
            _orderService = orderService;
            _logger = logger;
            _douyinConfig = douyinConfig;
        }

        /// <summary>
        /// 获取订单列表（支持筛选）
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetOrders(
            [FromQuery] int pageIndex = 1,
            [FromQuery] int pageSize = 20,
            [FromQuery] int? status = null,
            [FromQuery] string? orderId = null,
            [FromQuery] string? receiverName = null,
            [FromQuery] string? receiverPhone = null,
            [FromQuery] string? trackingNumber = null,
            [FromQuery] string? productName = null,
            [FromQuery] bool? hasWaybill = null,
            [FromQuery] DateTime? createTimeStart = null,
            [FromQuery] DateTime? createTimeEnd = null,
            [FromQuery] DateTime? payTimeStart = null,
            [FromQuery] DateTime? payTimeEnd = null)
        {
            try
            {
                // All thirteen query values go to the service unchanged; the service decides how
                // each null filter is treated. The response echoes pageIndex and pageSize exactly
                // as the client sent them, not any value the service may have used.
                var (orders, total) = await _orderService.GetOrdersWithPagingAsync(
                    pageIndex, pageSize, status, orderId, receiverName,
                    receiverPhone, trackingNumber, productName, hasWaybill,
                    createTimeStart, createTimeEnd, payTimeStart, payTimeEnd);

                return Ok(new
                {
                    success = true,
                    data = orders,
                    total = total,
                    pageIndex = pageIndex,
                    pageSize = pageSize
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取订单列表失败");
                return StatusCode(500, new { success = false, message = "获取订单列表失败", error = ex.Message });
            }
        }

        [HttpGet("debug/merge")]
        public async Task<ActionResult> DebugMerge([FromQuery] string orderIds)
        {
            // Without orderIds there is nothing to diagnose, so the request is rejected with a
            // sample of the expected comma-separated format.
            if (string.IsNullOrWhiteSpace(orderIds))
            {
                return BadRequest(new { success = false, message = "请传入 orderIds 参数，如 orderIds=6924849066437344549,6924837827254582565" });
            }

            // Empty entries are dropped before trimming, so whitespace-only entries survive as
            // empty strings. For example "a, ,b" becomes ["a", "", "b"]. Ids are not checked to be
            // numeric; they go to the service as plain strings.
            var ids = orderIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            // The diagnosis holds one entry per order the service found, so foundCount can be
            // smaller than the number of requested ids.
            var diagnosis = await _orderService.GetMergeDiagnosisAsync(ids);
            // The hint depends only on whether anything was found. An empty result suggests a
            // wrong or unsynced id; otherwise it repeats the merge rule of the same OpenId plus
            // identical receiver name, phone, region and address.
            return Ok(new
            {
                success = true,
                requestedOrderIds = ids,
                foundCount = diagnosis.Count,
                orders = diagnosis,
                hint = diagnosis.Count == 0
                    ? "未在数据库中找到这些订单，请确认订单号正确且已同步。"
                    : "合并条件：OpenId 相同 + 收件信息(姓名/电话/省市区/详细地址) 完全相同。若 openIdEmpty 为 true 则不会参与合并。"
            });
        }

        /// <summary>
        /// 获取订单详情
        /// </summary>
        [HttpGet("detail/{id}", Name = "GetOrderDetail")]
        public async Task<ActionResult> GetOrderDetail(int id)
        {
            try
            {
                // This uses the database row id (the int route value), not the shop's order number
                // string, which is what orderId holds in the response.
                var order = await _orderService.GetOrderByIdAsync(id);
                if (order == null)
                {
                    return NotFound(new { success = false, message = "订单不存在" });
                }

                // 获取商品清单：优先从对应的发货单（waybill）中读取，如果没有则回退到订单中读取
                var productItemsList = new List<object>();

                // 优先从最近的发货单（waybill）中读取商品清单
                var sugarClient = HttpContext.RequestServices.GetRequiredService<SqlSugar.ISqlSugarClient>();
                // Picks the newest waybill for this order by CreateTime; older waybills are
                // ignored. An order with no waybill leaves this null, and both the product-list
                // choice and the waybill block of the response handle that case.
                var recentWaybill = await sugarClient.Queryable<DouyinLogistics.API.Models.Waybill>()
                    .Where(w => w.OrderId == id)
                    .OrderByDescending(w => w.CreateTime)
                    .FirstAsync();

                string? productInfoJson = null;
                bool useWaybill = false;

                // The waybill's product JSON is preferred because, per the response comment below,
                // it carries user edits such as colour. An empty ProductInfo skips straight to the
                // order fallback.
                if (recentWaybill != null && !string.IsNullOrEmpty(recentWaybill.ProductInfo))
                {
                    try
                    {
                        // 解析发货单中的商品清单JSON
                        var waybillProductItems = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(recentWaybill.ProductInfo);
                        // A JSON null or an empty array counts as no data. Either one logs a
                        // warning and leaves useWaybill false, so the order's own ProductItems are
                        // used instead.
                        if (waybillProductItems != null && waybillProductItems.Count > 0)
                        {
                            // 检查发货单中的商品数据是否有效（至少有一个商品有有效字段）
                            bool hasValidData = false;
                            int validCount = 0;
                            int erpCount = 0;
                            
                            // This pass only decides validity and gathers counts for the log; the
                            // list returned to the client is built in the second parse further
                            // down. Non-object array entries are skipped silently.
                            foreach (var item in waybillProductItems)
                            {
                                var itemObj = item as Newtonsoft.Json.Linq.JObject;
                                if (itemObj != null)
                                {
                                    // 检查是否有效：至少有一个关键字段不为空
                                    var hasProductName = !string.IsNullOrEmpty(itemObj["product_name"]?.ToString());
                                    var hasSpbm = !string.IsNullOrEmpty(itemObj["spbm"]?.ToString());
                                    var hasSpmc = !string.IsNullOrEmpty(itemObj["spmc"]?.ToString());
                                    
                                    // An item is valid if any of product_name, spbm or spmc is
                                    // non-empty. One valid item is enough to adopt the whole
                                    // waybill list, including its invalid items. For example, a
                                    // list with two blank items and one item carrying spbm is used
                                    // in full.
                                    if (hasProductName || hasSpbm || hasSpmc)
                                    {
                                        hasValidData = true;
                                        validCount++;
                                        
                                        // 检查是否有ERP信息
                                        var isFromErp = itemObj["isFromErp"]?.ToObject<bool>() ?? itemObj["IsFromErp"]?.ToObject<bool>() ?? false;
                                        if (isFromErp)
                                        {
                                            erpCount++;
                                        }
                                    }
                                }
                            }
                            
                            if (hasValidData)
                            {
                                // Only the raw JSON string is kept here; it is parsed again below,
                                // so the waybill and order paths share the same field mapping.
                                productInfoJson = recentWaybill.ProductInfo;
                                useWaybill = true;
                                _logger.LogInformation("从发货单获取商品清单: OrderId={OrderId}, WaybillId={WaybillId}, 商品总数={TotalCount}, 有效商品数={ValidCount}, ERP商品数={ErpCount}", 
                                    id, recentWaybill.Id, waybillProductItems.Count, validCount, erpCount);
                            }
                            else
                            {
                                _logger.LogWarning("发货单商品数据无效（所有商品的字段都为空），回退到使用订单原始数据: OrderId={OrderId}, WaybillId={WaybillId}", id, recentWaybill.Id);
                            }
                        }
                        else
                        {
                            _logger.LogWarning("发货单商品数据为空数组，回退到使用订单原始数据: OrderId={OrderId}, WaybillId={WaybillId}", id, recentWaybill.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any JSON error in the waybill data is logged as a warning rather than
                        // failing the request. Control then falls through to the order fallback
                        // because useWaybill is still false.
                        _logger.LogWarning(ex, "解析发货单商品数据失败，回退到使用订单原始数据: OrderId={OrderId}, WaybillId={WaybillId}", id, recentWaybill?.Id);
                    }
                }

                // 如果发货单没有有效数据，回退到使用订单的数据
                if (!useWaybill && !string.IsNullOrEmpty(order.ProductItems))
                {
                    // Reached when the waybill was missing, empty, invalid or unparsable. If the
                    // order's ProductItems is also empty, productInfoJson stays null and the
                    // response carries an empty productItems list.
                    productInfoJson = order.ProductItems;
                    _logger.LogInformation("从订单获取商品清单: OrderId={OrderId}", id);
                }

                // The full JSON is logged at information level before parsing, along with its
                // length, so the log shows the raw input if parsing fails.
                if (!string.IsNullOrEmpty(productInfoJson))
                {
                    try
                    {
                        _logger.LogInformation("开始解析商品清单JSON: {ProductInfoJson}", productInfoJson);
                        _logger.LogInformation("商品清单JSON长度: {Length}", productInfoJson.Length);
                        
                        // The top-level JSON must be an array. A JSON object or malformed text
                        // throws into the catch below, which logs the error and still returns 200
                        // with an empty productItems list.
                        var productItems = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(productInfoJson);
                        if (productItems != null)
                        {
                            _logger.LogInformation("解析到 {Count} 个商品", productItems.Count);
                            
                            // 记录第一个商品的原始JSON，用于调试
                            if (productItems.Count > 0)
                            {
                                // Only the first item's raw JSON and property names are logged.
                                // This is enough to see which key spelling (snake_case, PascalCase
                                // or camelCase) the stored data uses.
                                var firstItem = productItems[0] as Newtonsoft.Json.Linq.JObject;
                                if (firstItem != null)
                                {
                                    _logger.LogInformation("第一个商品的原始JSON: {FirstItemJson}", firstItem.ToString());
                                    _logger.LogInformation("第一个商品的所有属性: {Properties}", 
                                        string.Join(", ", firstItem.Properties().Select(p => p.Name)));
                                }
                            }
                            
                            foreach (var item in productItems)
                            {
                                var itemObj = item as Newtonsoft.Json.Linq.JObject;
                                if (itemObj != null)
                                {
                                    // 记录每个商品解析前的原始值
                                    _logger.LogInformation("解析商品 - 原始字段值: product_name={ProductName}, spbm={Spbm}, item_num={ItemNum}, goods_price={GoodsPrice}", 
                                        itemObj["product_name"]?.ToString() ?? "null",
                                        itemObj["spmc"]?.ToString() ?? "null",
                                        itemObj["item_num"]?.ToString() ?? "null",
                                        itemObj["goods_price"]?.ToString() ?? "null");
                                    
                                    // Each field tries several key spellings in turn, and the
                                    // first key present wins. The name falls back from
                                    // product_name to spmc to ProductName. Because the waybill
                                    // path accepts items that have only spmc, those items still
                                    // get a display name here.
                                    var product_name = itemObj["product_name"]?.ToString() ?? itemObj["spmc"]?.ToString() ?? itemObj["ProductName"]?.ToString() ?? "";
                                    var product_pic = itemObj["product_pic"]?.ToString() ?? itemObj["ProductPic"]?.ToString() ?? "";
                                    // Quantity defaults to 1 and price to 0 when no spelling of
                                    // the key is present. So {"product_name":"A"} yields item_num
                                    // 1 and goods_price 0. The price is read as a long integer
                                    // with no unit conversion.
                                    var item_num = itemObj["item_num"]?.ToObject<int>() ?? itemObj["ItemNum"]?.ToObject<int>() ?? itemObj["itemNum"]?.ToObject<int>() ?? 1;
                                    var goods_price = itemObj["goods_price"]?.ToObject<long>() ?? itemObj["GoodsPrice"]?.ToObject<long>() ?? itemObj["goodsPrice"]?.ToObject<long>() ?? 0;
                                    // Spec, product code and unit also take the ERP-style keys gg,
                                    // product_code and unit as last fallbacks. This lets items
                                    // saved with ERP field names map onto the same output shape.
                                    var spec = itemObj["spec"]?.ToString() ?? itemObj["Spec"]?.ToString() ?? itemObj["gg"]?.ToString() ?? "";
                                    var sku_id = itemObj["sku_id"]?.ToString() ?? itemObj["SkuId"]?.ToString() ?? itemObj["skuId"]?.ToString() ?? "";
                                    var out_sku_id = itemObj["out_sku_id"]?.ToString() ?? itemObj["OutSkuId"]?.ToString() ?? itemObj["outSkuId"]?.ToString() ?? "";
                                    var spbm = itemObj["spbm"]?.ToString() ?? itemObj["Spbm"]?.ToString() ?? itemObj["product_code"]?.ToString() ?? "";
                                    var dw = itemObj["dw"]?.ToString() ?? itemObj["Dw"]?.ToString() ?? itemObj["unit"]?.ToString() ?? "";
                                    
                                    // 读取布尔字段
                                    var isGift = itemObj["isGift"]?.ToObject<bool>() ?? itemObj["IsGift"]?.ToObject<bool>() ?? false;
                                    // Both flags default to false when missing. isFromErp only
                                    // changes which extra log line is written; the item is added
                                    // either way.
                                    var isFromErp = itemObj["isFromErp"]?.ToObject<bool>() ?? itemObj["IsFromErp"]?.ToObject<bool>() ?? false;
                                    
                                    // The output always uses snake_case keys plus camelCase isGift
                                    // and isFromErp, whatever spelling the source used. Clients
                                    // therefore see one fixed shape from both the waybill and the
                                    // order source.
                                    var parsedItem = new
                                    {
                                        product_name = product_name,
                                        product_pic = product_pic,
                                        item_num = item_num,
                                        goods_price = goods_price,
                                        spec = spec,
                                        sku_id = sku_id,
                                        out_sku_id = out_sku_id,
                                        spbm = spbm,
                                        dw = dw,
                                        isGift = isGift,
                                        isFromErp = isFromErp
                                    };
                                    
                                    // 如果是ERP商品，记录更详细的信息
                                    if (parsedItem.isFromErp)
                                    {
                                        _logger.LogInformation("解析到ERP商品: product_name={ProductName}, spbm={Spbm}, isFromErp={IsFromErp}", 
                                            parsedItem.product_name, parsedItem.spbm, parsedItem.isFromErp);
                                    }
                                    _logger.LogInformation("解析商品结果: product_name={ProductName}, spbm={Spbm}, item_num={ItemNum}, goods_price={GoodsPrice}", 
                                        parsedItem.product_name, parsedItem.spbm, parsedItem.item_num, parsedItem.goods_price);
                                    // Items are appended in source order, and no deduplication is
                                    // done.
                                    productItemsList.Add(parsedItem);
                                }
                            }
                        }
                        else
                        {
                            _logger.LogWarning("商品清单JSON解析结果为空");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parse failure is logged with the full JSON but not rethrown. Items
                        // added before the failure stay in productItemsList and are returned.
                        _logger.LogError(ex, "解析商品清单失败: {ProductInfoJson}", productInfoJson);
                    }
                }
                else
                {
                    _logger.LogInformation("商品清单JSON为空，OrderId={OrderId}", id);
                }

                // Order fields always come from the order row. Product items come from whichever
                // source was chosen above, and the waybill block exposes only Cjck and Status of
                // the newest waybill, or null when there is none.
                return Ok(new
                {
                    success = true,
                    data = new
                    {
                        id = order.Id,
                        orderId = order.OrderId,
                        status = order.Status,
                        receiverName = order.ReceiverName,
                        receiverPhone = order.ReceiverPhone,
                        receiverAddress = order.ReceiverAddress,
                        province = order.Province,
                        city = order.City,
                        district = order.District,
                        street = order.Street,
                        payTime = order.PayTime,
                        orderAmount = order.OrderAmount,
                        payAmount = order.PayAmount
                    },
                    waybill = recentWaybill != null ? new
                    {
                        cjck = recentWaybill.Cjck,
                        status = recentWaybill.Status
                    } : null,
                    // 商品清单：优先使用发货单中的数据，这样用户修改的颜色等信息能正确显示
                    productItems = productItemsList
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取订单详情失败");
                return StatusCode(500, new { success = false, message = "获取订单详情失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 根据订单ID列表获取合并后的订单详情（用于展示合并结果）
        /// </summary>
        /// <param name="ids">订单ID列表（多个ID逗号分隔，如：excId1,excId2,excId3）</param>
        /// <returns>合并后的订单详情</returns>
        [HttpGet("detail/merged")]
        public async Task<ActionResult> GetMergedOrderDetail([FromQuery] string ids)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ids))
                {
                    return BadRequest(new { success = false, message = "ids 不能为空" });
                }

                // Tokens that are not positive integers map to -1 or below and are dropped;
                // duplicates are then removed. For example "3, x,3,0,-2" becomes [3]. The service
                // is not used here; the rows are read straight through SqlSugar.
                var idList = ids.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => int.TryParse(s.Trim(), out var id) ? id : -1)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();

                // Every token was invalid, for example "a,b" or "0", so there is nothing to query.
                if (idList.Count == 0)
                {
                    return BadRequest(new { success = false, message = "ids 格式无效" });
                }

                var sugarClient = HttpContext.RequestServices.GetRequiredService<SqlSugar.ISqlSugarClient>();
                // Ids with no matching row are silently missing from the result. The ordering is
                // by the PayTime and CreateTime columns, and the first row of that order supplies
                // the receiver and status fields below.
                var orders = await sugarClient.Queryable<DouyinLogistics.API.Models.Order>()
                    .Where(o => idList.Contains(o.Id))
                    .OrderBy(o => o.PayTime)
                    .OrderBy(o => o.CreateTime)
                    .ToListAsync();

                // Answers 404 only when none of the ids matched; a partial match still succeeds
                // with the rows that were found.
                if (orders.Count == 0)
                {
                    return NotFound(new { success = false, message = "订单不存在" });
                }

                // 使用第一个订单作为基础信息
                var firstOrder = orders[0];

                // 合并所有订单的商品清单
                var allProductItems = new List<JObject>();
                // Items from all orders are concatenated in query order with no merging of equal
                // SKUs, so two orders holding the same SKU yield two entries.
                foreach (var order in orders)
                {
                    if (!string.IsNullOrEmpty(order.ProductItems))
                    {
                        try
                        {
                            // An order whose ProductItems is not a valid JSON array is skipped by
                            // the empty catch and contributes no items; the other orders still go
                            // through.
                            var items = JArray.Parse(order.ProductItems);
                            foreach (var item in items)
                            {
                                if (item is JObject obj)
                                {
                                    // Cloning detaches each object from its parsed array before it
                                    // is collected.
                                    allProductItems.Add((JObject)obj.DeepClone());
                                }
                            }
                        }
                        catch { }
                    }
                }

                var productItemsList = new List<object>();
                foreach (var item in allProductItems)
                {
                    // Quantity and price default to 1 and 0 as in GetOrderDetail, but the string
                    // fields are read only from their snake_case keys and stay null when absent.
                    // Unlike the single-order view, this output also includes
                    // selectedSerialNumbers, which defaults to an empty array.
                    productItemsList.Add(new
                    {
                        product_name = item["product_name"]?.ToString(),
                        product_pic = item["product_pic"]?.ToString(),
                        item_num = item["item_num"]?.ToObject<int>() ?? item["ItemNum"]?.ToObject<int>() ?? 1,
                        goods_price = item["goods_price"]?.ToObject<long>() ?? item["GoodsPrice"]?.ToObject<long>() ?? 0,
                        spec = item["spec"]?.ToString(),
                        sku_id = item["sku_id"]?.ToString(),
                        out_sku_id = item["out_sku_id"]?.ToString(),
                        spbm = item["spbm"]?.ToString(),
                        dw = item["dw"]?.ToString(),
                        isGift = item["isGift"]?.ToObject<bool>() ?? item["IsGift"]?.ToObject<bool>() ?? false,
                        isFromErp = item["isFromErp"]?.ToObject<bool>() ?? item["IsFromErp"]?.ToObject<bool>() ?? false,
                        selectedSerialNumbers = item["selectedSerialNumbers"]?.ToObject<string[]>() ?? Array.Empty<string>()
                    });
                }

                // Order numbers are joined in the same order as the rows, e.g. "A,B". This joined
                // string replaces orderId in the response, while id stays the first row's database
                // id.
                var mergedOrderIdText = string.Join(",", orders.Select(o => o.OrderId));

                // Status, receiver and pay time come from the first row only. The amounts are sums
                // over all rows, with a null amount counted as 0; for example 1000, null and 500
                // give 1500. No waybill is looked up for a merged view.
                return Ok(new
                {
                    success = true,
                    data = new
                    {
                        id = firstOrder.Id,
                        orderId = mergedOrderIdText,
                        status = firstOrder.Status,
                        receiverName = firstOrder.ReceiverName,
                        receiverPhone = firstOrder.ReceiverPhone,
                        receiverAddress = firstOrder.ReceiverAddress,
                        province = firstOrder.Province,
                        city = firstOrder.City,
                        district = firstOrder.District,
                        street = firstOrder.Street,
                        payTime = firstOrder.PayTime,
                        orderAmount = orders.Sum(o => o.OrderAmount ?? 0),
                        payAmount = orders.Sum(o => o.PayAmount ?? 0)
                    },
                    waybill = (object?)null,
                    productItems = productItemsList
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取合并订单详情失败");
                return StatusCode(500, new { success = false, message = "获取合并订单详情失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 获取订单详情（旧版兼容）
        /// </summary>
        [HttpGet("{id}")]
        public async Task<ActionResult<Order>> GetOrder(int id)
        {
            try
            {
                // Returns the raw Order entity as the service produced it, with none of the
                // reshaping done by GetOrderDetail.
                var order = await _orderService.GetOrderByIdAsync(id);
                if (order == null)
                {
                    return NotFound(new { success = false, message = "订单不存在" });
                }
                return Ok(order);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取订单详情失败");
                return StatusCode(500, new { success = false, message = "获取订单详情失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 手动同步订单
        /// </summary>
        [HttpPost("sync")]
        public async Task<ActionResult> SyncOrders()
        {
            try
            {
                // Runs the service sync with no parameters and waits for it to finish; any
                // exception it raises becomes a 500 response below.
                await _orderService.SyncOrdersAsync();
                return Ok(new { success = true, message = "订单同步成功" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "订单同步失败");
                return StatusCode(500, new { success = false, message = "订单同步失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 为指定订单创建运单
        /// </summary>
        [HttpPost("{id}/waybill")]
        public async Task<ActionResult> CreateWaybill(int id)
        {
            try
            {
                // 先查询订单状态，检查是否已有运单号
                var order = await _orderService.GetOrderByIdAsync(id);
                if (order == null)
                {
                    return NotFound(new { success = false, message = "订单不存在" });
                }

                // An order that already has a tracking number is refused, so this endpoint never
                // asks for a second waybill for the same order.
                if (!string.IsNullOrEmpty(order.TrackingNumber))
                {
                    return BadRequest(new { success = false, message = "订单已存在运单号" });
                }

                // 使用订单中已保存的手机号
                Console.WriteLine($"🔍 [控制器] 创建运单请求: orderId={id}, 使用订单中的手机号: {order.ReceiverPhone}");
                // The receiver phone is written to both the console and the log so the value sent
                // to the carrier can be checked when creation fails on a masked or malformed
                // number.
                _logger.LogInformation($"创建运单请求: orderId={id}, 使用订单中的手机号: {order.ReceiverPhone}");

                // A false result means the service failed without throwing and returns a generic
                // 500. Failures that do throw are reported with the exception text by the catch
                // block below.
                var success = await _orderService.CreateWaybillForOrderAsync(order);

                if (success)
                {
                    // The tracking number is read from the same order object that was passed to
                    // the service.
                    return Ok(new { success = true, message = "运单创建成功", trackingNumber = order.TrackingNumber });
                }
                else
                {
                    return StatusCode(500, new { success = false, message = "运单创建失败，请查看后端日志获取详细信息" });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "创建运单失败");
                // The raw message is printed together with flags for each address keyword before
                // any rewriting, so the console shows what the mapping below matched on.
                var errorMessage = ex.Message;
                
                // 打印原始异常信息，便于调试
                Console.WriteLine($"🔍 [控制器] 原始异常信息: {errorMessage}");
                Console.WriteLine($"🔍 [控制器] 异常信息长度: {errorMessage?.Length ?? 0}");
                Console.WriteLine($"🔍 [控制器] 是否包含'当前发货地址': {errorMessage?.Contains("当前发货地址") ?? false}");
                Console.WriteLine($"🔍 [控制器] 是否包含'未开通电子面单服务': {errorMessage?.Contains("未开通电子面单服务") ?? false}");
                Console.WriteLine($"🔍 [控制器] 是否包含'发货地址未开通': {errorMessage?.Contains("发货地址未开通") ?? false}");
                // The branches below run in order and the first matching keyword wins. A
                // masked-phone message is replaced with advice to resync or check the decrypt
                // permission. A phone-format message is kept as it is, which also stops it
                // reaching the later branches even if it contains other keywords.
                _logger.LogInformation($"原始异常信息: {errorMessage}");
                
                // 解析常见错误信息
                if (errorMessage.Contains("手机号被脱敏"))
                {
                    errorMessage = "手机号被脱敏，无法创建运单。请重新同步订单以获取解密后的手机号，或检查 order.batchDecrypt 接口权限。";
                }
                else if (errorMessage.Contains("手机号格式错误"))
                {
                    // 保留抖音返回的格式错误信息
                }
                else if (errorMessage.Contains("未开通电子面单服务") || errorMessage.Contains("发货地址未开通"))
                {
                    // 从配置中获取完整的发货地址
                    var senderAddress = _douyinConfig?.SenderAddress ?? "";
                    
                    // 如果 SenderAddress 包含省市区，需要去除省市区部分，只保留详细地址
                    if (!string.IsNullOrEmpty(senderAddress))
                    {
                        // 如果 SenderAddress 以省份开头，去除省市区部分
                        if (!string.IsNullOrEmpty(_douyinConfig?.SenderProvince) && senderAddress.StartsWith(_douyinConfig.SenderProvince))
                        {
                            // Prefixes are stripped only in the order province, city, district,
                            // street, and only if SenderAddress begins with the province. For
                            // example, province "P", city "C", district "D" and address "P C D 12
                            // Road" leave "12 Road". An address that starts with the city keeps
                            // its full text, because the province check fails first.
                            senderAddress = senderAddress.Substring(_douyinConfig.SenderProvince.Length).TrimStart();
                            if (!string.IsNullOrEmpty(_douyinConfig?.SenderCity) && senderAddress.StartsWith(_douyinConfig.SenderCity))
                            {
                                senderAddress = senderAddress.Substring(_douyinConfig.SenderCity.Length).TrimStart();
                            }
                            if (!string.IsNullOrEmpty(_douyinConfig?.SenderDistrict) && senderAddress.StartsWith(_douyinConfig.SenderDistrict))
                            {
                                senderAddress = senderAddress.Substring(_douyinConfig.SenderDistrict.Length).TrimStart();
                            }
                            if (!string.IsNullOrEmpty(_douyinConfig?.SenderStreet) && senderAddress.StartsWith(_douyinConfig.SenderStreet))
                            {
                                senderAddress = senderAddress.Substring(_douyinConfig.SenderStreet.Length).TrimStart();
                            }
                        }
                    }
                    
                    // The structured parts are put back in front of the stripped remainder with no
                    // separators, so the example above becomes "PCD" plus the street plus "12
                    // Road". Without the stripping step the province and city would appear twice.
                    var fullSenderAddress = $"{_douyinConfig?.SenderProvince ?? ""}{_douyinConfig?.SenderCity ?? ""}{_douyinConfig?.SenderDistrict ?? ""}{_douyinConfig?.SenderStreet ?? ""}{senderAddress}";
                    
                    Console.WriteLine($"🔍 [控制器] 检测到发货地址错误，准备添加地址信息");
                    Console.WriteLine($"🔍 [控制器] 发货地址: {fullSenderAddress}");
                    Console.WriteLine($"🔍 [控制器] 原始异常信息: {errorMessage}");
                    
                    // 先规范化异常信息（替换换行符为空格），确保匹配逻辑正确
                    var normalizedOriginalMessage = errorMessage.Replace("\n", " ").Replace("\r", " ");
                    
                    // 检查是否已经包含地址信息
                    var hasAddress = normalizedOriginalMessage.Contains("当前发货地址") || 
                                    normalizedOriginalMessage.Contains("SenderProvince") ||
                                    normalizedOriginalMessage.Contains("SenderCity") ||
                                    (!string.IsNullOrEmpty(fullSenderAddress) && normalizedOriginalMessage.Contains(fullSenderAddress));
                    
                    // The message counts as already having an address if it contains the
                    // current-address label, the config property names, or the rebuilt address
                    // itself. Line breaks were turned into spaces first so a wrapped message still
                    // matches.
                    Console.WriteLine($"🔍 [控制器] 规范化后的异常信息: {normalizedOriginalMessage}");
                    Console.WriteLine($"🔍 [控制器] 是否包含地址: {hasAddress}");
                    
                    // 如果异常信息就是基础错误信息（没有包含地址），或者没有包含地址信息，则添加地址信息
                    var baseErrorMessage = "发货地址未开通电子面单服务。请在抖音后台开通电子面单服务，并确保发货地址与开通时填写的地址一致。";
                    // The address is added when the message equals the plain base text or has no
                    // address in it. When either test holds, the whole message is replaced by a
                    // fixed text that quotes the full sender address.
                    if (normalizedOriginalMessage.Trim() == baseErrorMessage.Trim() || !hasAddress)
                    {
                        // Any other detail the original message carried is dropped here in favour
                        // of the fixed wording.
                        errorMessage = $"发货地址未开通电子面单服务。当前发货地址: {fullSenderAddress} 请在抖音后台开通电子面单服务，并确保发货地址与开通时填写的地址完全一致（包括省市区、街道和详细地址）。";
                        Console.WriteLine($"✅ [控制器] 已添加发货地址信息: {fullSenderAddress}");
                        _logger.LogInformation("已添加发货地址信息: " + fullSenderAddress);
                    }
                    else
                    {
                        // 如果异常信息已经包含地址，也要替换换行符
                        errorMessage = normalizedOriginalMessage;
                        Console.WriteLine("ℹ️ [控制器] 异常信息已包含发货地址，已替换换行符");
                    }
                }
                else if (errorMessage.Contains("配置不完整") || errorMessage.Contains("CustomerCode") || errorMessage.Contains("CheckWord"))
                {
                    // Any message that mentions the incomplete-config text or either credential
                    // key is replaced with this fixed instruction.
                    errorMessage = "顺丰配置不完整，请在 appsettings.json 中配置 CustomerCode 和 CheckWord";
                }
                else if (errorMessage.Contains("nodename") || errorMessage.Contains("servname") || errorMessage.Contains("not known"))
                {
                    // These are fragments of host-name resolution errors, so DNS or network
                    // failures show as a connection hint instead of a socket error.
                    errorMessage = "无法连接到顺丰API服务器，请检查网络连接或API地址配置";
                }
                else if (errorMessage.Contains("顺丰API返回错误"))
                {
                    // 已经是格式化后的错误信息，直接使用
                }
                
                // Every failure, mapped or not, returns 500 with the generic message; the specific
                // text is in error.
                return StatusCode(500, new { success = false, message = "创建运单失败", error = errorMessage });
            }
        }

        /// <summary>
        /// 获取订单运单预览
        /// </summary>
        [HttpGet("{id}/waybill-preview")]
        public async Task<ActionResult<WaybillPreview>> GetWaybillPreview(int id)
        {
            try
            {
                // A null preview means the service had no waybill to show, and this is reported as
                // 404 rather than as an error.
                var preview = await _orderService.GetWaybillPreviewAsync(id);
                if (preview == null)
                {
                    return NotFound(new { success = false, message = "运单不存在或未创建" });
                }

                return Ok(preview);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取运单预览失败");
                return StatusCode(500, new { success = false, message = "获取运单预览失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 查询ERP商品（keyword相关接口）
        /// </summary>
        [HttpGet("products/search")]
        public async Task<ActionResult> SearchProducts(
            [FromQuery] string? keyword = null,
            [FromQuery] string? spmc = null,
            [FromQuery] string? spbm = null,
            [FromQuery] string? dyspid = null,
            [FromQuery] int pageIndex = 1,
            [FromQuery] int pageSize = 20)
        {
            try
            {
                // A client from the factory with no name. The User-Agent check below only adds the
                // header when it is not already present.
                var baseUrl = HttpContext.RequestServices.GetRequiredService<ErpApiConfig>().BaseUrl;
                var httpClientFactory = HttpContext.RequestServices.GetRequiredService<IHttpClientFactory>();
                var httpClient = httpClientFactory.CreateClient();
                
                if (!httpClient.DefaultRequestHeaders.Contains("User-Agent"))
                {
                    httpClient.DefaultRequestHeaders.Add("User-Agent", "DouyinLogistics-API/1.0");
                }
                
                // 构建查询参数
                var queryParams = new System.Collections.Specialized.NameValueCollection
                {
                    { "currentPage", pageIndex.ToString() },
                    { "pageSize", pageSize.ToString() }
                };
                
                // 使用keyword进行查询（可以匹配多个字段）
                var searchKeyword = keyword ?? spmc ?? spbm ?? dyspid ?? "";
                // Only the first non-null filter is used, in the order keyword, spmc, spbm,
                // dyspid. For example spmc="A" with spbm="B" searches only "A". If none is given,
                // the search runs without a keyword.
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    queryParams.Add("keyword", searchKeyword);
                }
                
                // Each value is percent-encoded, giving for example
                // currentPage=1&pageSize=20&keyword=a%20b. The keys are fixed, so they are not
                // encoded.
                var queryString = string.Join("&", queryParams.AllKeys.Select(k => $"{k}={Uri.EscapeDataString(queryParams[k] ?? "")}"));
                var keywordUrl = $"{baseUrl}/api/Extend/wtsp/GetListByKeyword?{queryString}";

                // OrderService builds the request so any ERP authentication lives in one place;
                // this controller only sends it and reads the body.
                var keywordRequest = await _orderService.CreateAuthenticatedRequestAsync(HttpMethod.Get, keywordUrl);
                var keywordResponse = await httpClient.SendAsync(keywordRequest);
                var keywordContent = await keywordResponse.Content.ReadAsStringAsync();

                // For a non-success HTTP status, the raw ERP body is sent back in content so the
                // caller can see the upstream error.
                if (!keywordResponse.IsSuccessStatusCode)
                {
                    return StatusCode(500, new { success = false, message = "查询ERP商品失败", error = $"ERP API返回错误: {keywordResponse.StatusCode}", content = keywordContent });
                }

                // 解析响应
                var jsonResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(keywordContent);
                if (jsonResponse != null)
                {
                    // The code is compared as text, so a numeric 200 and a string "200" both pass,
                    // and so does "0". A body with no code field is treated as success.
                    var jsonCode = jsonResponse["code"]?.ToString();
                    // code可能是数字或字符串，需要处理
                    if (jsonCode != null && jsonCode != "200" && jsonCode != "0")
                    {
                        var errorMsg = jsonResponse["msg"]?.ToString() ?? "未知错误";
                        return StatusCode(500, new { success = false, message = "查询ERP商品失败", error = errorMsg });
                    }

                    // 提取data字段
                    var dataToken = jsonResponse["data"];
                    
                    // A missing or JSON-null data field is not an error; it returns an empty first
                    // page with total 0.
                    if (dataToken == null || dataToken.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                    {
                        return Ok(new { success = true, data = new System.Collections.Generic.List<object>(), total = 0, pageIndex = pageIndex, pageSize = pageSize });
                    }

                    // 处理分页结构 - 根据实际ERP API返回结构
                    Newtonsoft.Json.Linq.JToken? listToken = null;
                    int total = 0;
                    
                    // Two shapes are accepted: an object holding a list or a data array, or data
                    // as a bare array. Any other token type leaves listToken null and returns an
                    // empty result.
                    if (dataToken is Newtonsoft.Json.Linq.JObject dataObj)
                    {
                        // 尝试获取list或pagination
                        listToken = dataObj["list"];
                        // 优先从pagination或directly获取total
                        var paginationToken = dataObj["pagination"];
                        // The total is read first from pagination.total and then from data.total,
                        // but only while it is still 0. A pagination total of 0 therefore lets
                        // data.total override it.
                        if (paginationToken != null && paginationToken is Newtonsoft.Json.Linq.JObject pagination)
                        {
                            if (pagination["total"] != null)
                            {
                                total = pagination["total"]!.ToObject<int>();
                            }
                        }
                        
                        if (total == 0 && dataObj["total"] != null)
                        {
                            total = dataObj["total"]!.ToObject<int>();
                        }
                        
                        // The nested data key is the fallback list location when the object has no
                        // list key.
                        if (listToken == null)
                        {
                            listToken = dataObj["data"];
                        }
                    }
                    else if (dataToken is Newtonsoft.Json.Linq.JArray)
                    {
                        listToken = dataToken;
                    }

                    if (listToken == null)
                    {
                        return Ok(new { success = true, data = new System.Collections.Generic.List<object>(), total = 0, pageIndex = pageIndex, pageSize = pageSize });
                    }

                    // 处理商品列表
                    var productList = new System.Collections.Generic.List<object>();
                    // When listToken is present but not an array, productList stays empty and the
                    // response still reports success.
                    if (listToken is Newtonsoft.Json.Linq.JArray array)
                    {
                        foreach (var item in array)
                        {
                            if (item is Newtonsoft.Json.Linq.JObject itemObj)
                            {
                                // Each ERP row is reduced to seven fields; lsj defaults to 0 when
                                // it is missing.
                                productList.Add(new
                                {
                                    id = itemObj["id"]?.ToString(), // 商品编码
                                    spbm = itemObj["spbm"]?.ToString(), // SKU编码（商品编码）
                                    spmc = itemObj["spmc"]?.ToString(), // 商品名称
                                    dw = itemObj["dw"]?.ToString(), // 单位
                                    gg = itemObj["gg"]?.ToString(), // 规格
                                    dyspid = itemObj["dyspid"]?.ToString(), // 抖音商品ID
                                    lsj = itemObj["lsj"]?.ToObject<decimal>() ?? 0 // 零售价
                                });
                            }
                        }
                    }

                    // 如果没有提取到total，使用列表数量
                    if (total == 0)
                    {
                        // With no total from either location, the total becomes the number of
                        // items on this page. For example, 20 items returned with no total reports
                        // 20, which hides any later pages.
                        total = productList.Count;
                    }

                    return Ok(new { success = true, data = productList, total = total, pageIndex = pageIndex, pageSize = pageSize });
                }

                return Ok(new { success = true, data = new System.Collections.Generic.List<object>(), total = 0, pageIndex = pageIndex, pageSize = pageSize });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "查询ERP商品失败");
                return StatusCode(500, new { success = false, message = "查询ERP商品失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 查询商品信息（通过商品编码或SKU编码）
        /// </summary>
        /// <param name="productCode">商品编码</param>
        /// <param name="skuId">SKU编码</param>
        [HttpGet("products/info")]
        public async Task<ActionResult> GetProductInfo(
            [FromQuery] string? productCode = null,
            [FromQuery] string? skuId = null)
        {
            try
            {
                var baseUrl = HttpContext.RequestServices.GetRequiredService<ErpApiConfig>().BaseUrl;
                var httpClientFactory = HttpContext.RequestServices.GetRequiredService<IHttpClientFactory>();
                var httpClient = httpClientFactory.CreateClient();
                
                if (!httpClient.DefaultRequestHeaders.Contains("User-Agent"))
                {
                    httpClient.DefaultRequestHeaders.Add("User-Agent", "DouyinLogistics-API/1.0");
                }
                
                // 支持通过商品编码或SKU编码查询
                // 注意：如果同时提供，优先使用productCode；如果都没提供，返回错误
                string url;
                // productCode takes priority over skuId. Both are sent as the same keyword
                // parameter with pageSize=1, so the ERP search does not know which kind of code it
                // received.
                if (!string.IsNullOrEmpty(productCode))
                {
                    // 通过商品编码查询
                    var queryString = $"keyword={Uri.EscapeDataString(productCode)}&currentPage=1&pageSize=1";
                    url = $"{baseUrl}/api/Extend/wtsp/GetListByKeyword?{queryString}";
                }
                else if (!string.IsNullOrEmpty(skuId))
                {
                    // 通过SKU编码查询
                    var queryString = $"keyword={Uri.EscapeDataString(skuId)}&currentPage=1&pageSize=1";
                    url = $"{baseUrl}/api/Extend/wtsp/GetListByKeyword?{queryString}";
                }
                else
                {
                    return BadRequest(new { success = false, message = "请提供商品编码或SKU编码" });
                }

                var request = await _orderService.CreateAuthenticatedRequestAsync(HttpMethod.Get, url);
                var response = await httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("ERP商品信息接口返回 {StatusCode}: {Body}", response.StatusCode, content);
                    // A 401 gets a hint to check the ERP credentials in configuration; any other
                    // status is reported by its name. The body goes only to the log.
                    var hint = response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        ? "ERP API需要认证，请检查 appsettings.json 中 ErpApi.Username/Password 配置"
                        : $"ERP API返回错误: {response.StatusCode}";
                    return StatusCode(500, new { success = false, message = "查询商品信息失败", error = hint });
                }

                // 解析响应（keyword接口返回格式可能不同）
                var jsonResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(content);
                if (jsonResponse != null)
                {
                    var jsonCode = jsonResponse["code"]?.ToString();
                    // The same code rule as in SearchProducts: an absent code, "200" or "0" counts
                    // as success; anything else returns the ERP msg.
                    if (jsonCode != null && jsonCode != "200" && jsonCode != "0")
                    {
                        var errorMsg = jsonResponse["msg"]?.ToString() ?? "未知错误";
                        return StatusCode(500, new { success = false, message = "查询商品信息失败", error = errorMsg });
                    }

                    var dataToken = jsonResponse["data"];
                    if (dataToken == null || dataToken.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                    {
                        return NotFound(new { success = false, message = "未找到商品信息" });
                    }

                    // 处理数据结构（包括pagination结构）
                    Newtonsoft.Json.Linq.JToken? listToken = null;
                    
                    if (dataToken is Newtonsoft.Json.Linq.JObject dataObj)
                    {
                        // 尝试直接获取list
                        listToken = dataObj["list"];
                        
                        // 如果没有list，尝试从pagination获取
                        if (listToken == null)
                        {
                            // This endpoint also looks for the list under pagination.list, a
                            // location SearchProducts does not check.
                            listToken = dataObj["pagination"]?["list"];
                        }
                    }
                    else if (dataToken is Newtonsoft.Json.Linq.JArray)
                    {
                        listToken = dataToken;
                    }

                    // An empty array and a missing list both answer 404, the same as a missing
                    // data field.
                    if (listToken == null || (listToken is Newtonsoft.Json.Linq.JArray arr && arr.Count == 0))
                    {
                        return NotFound(new { success = false, message = "未找到商品信息" });
                    }

                    // 获取第一条匹配的记录（支持精确匹配）
                    Newtonsoft.Json.Linq.JObject? productItem = null;
                    
                    if (listToken is Newtonsoft.Json.Linq.JArray productArray)
                    {
                        // 优先精确匹配商品编码
                        if (!string.IsNullOrEmpty(productCode))
                        {
                            // An exact match on spbm is tried only for productCode lookups. A
                            // skuId lookup always takes the first row.
                            productItem = productArray.OfType<Newtonsoft.Json.Linq.JObject>()
                                .FirstOrDefault(p => p["spbm"]?.ToString() == productCode);
                        }
                        
                        // 如果没有精确匹配，取第一条
                        if (productItem == null && productArray.Count > 0)
                        {
                            // When nothing matches exactly, the first row is used even though its
                            // spbm differs from the requested code. A first row that is not a JSON
                            // object leaves productItem null and leads to 404.
                            productItem = productArray[0] as Newtonsoft.Json.Linq.JObject;
                        }
                    }

                    if (productItem != null)
                    {
                        // This response uses code=200 with no success flag, unlike the other
                        // product endpoints. It also includes spxlhType, which the search results
                        // leave out.
                        return Ok(new
                        {
                            code = 200,
                            data = new
                            {
                                id = productItem["id"]?.ToString(),
                                spbm = productItem["spbm"]?.ToString(),
                                spmc = productItem["spmc"]?.ToString(),
                                spxlhType = productItem["spxlhType"]?.ToString(),
                                lsj = productItem["lsj"]?.ToObject<decimal>() ?? 0,
                                dw = productItem["dw"]?.ToString(),
                                gg = productItem["gg"]?.ToString(),
                                dyspid = productItem["dyspid"]?.ToString() // 抖音商品ID
                            }
                        });
                    }
                }

                return NotFound(new { success = false, message = "未找到商品信息" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "查询商品信息失败");
                return StatusCode(500, new { success = false, message = "查询商品信息失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 查询可用序列号
        /// </summary>
        /// <param name="productCode">商品编码或抖音SKU编码（会尝试转换为ERP商品ID）</param>
        /// <param name="warehouse">仓库（可选）</param>
        /// <param name="serialNumber">序列号（可选）</param>
        /// <param name="documentType">单据类型（可选）</param>
        [HttpGet("serial-numbers/available")]
        public async Task<ActionResult> GetAvailableSerialNumbers(
            [FromQuery] string productCode,
            [FromQuery] string? warehouse = null,
            [FromQuery] string? serialNumber = null,
            [FromQuery] string? documentType = null)
        {
            try
            {
                var baseUrl = HttpContext.RequestServices.GetRequiredService<ErpApiConfig>().BaseUrl;
                var httpClientFactory = HttpContext.RequestServices.GetRequiredService<IHttpClientFactory>();
                var httpClient = httpClientFactory.CreateClient();
                
                if (!httpClient.DefaultRequestHeaders.Contains("User-Agent"))
                {
                    httpClient.DefaultRequestHeaders.Add("User-Agent", "DouyinLogistics-API/1.0");
                }
                
                // 重要：序列号查询接口的 productCode 参数需要的是 ERP 系统的商品ID (F_Id)，而不是商品编码 (spbm)
                // 如果传入的 productCode 看起来是商品编码（spbm），需要先转换为 ERP 商品ID (F_Id)
                string actualProductCode = productCode;
                // The serial-number endpoint expects the ERP product id (F_Id), so the incoming
                // code is converted first when a lookup succeeds.
                var orderService = HttpContext.RequestServices.GetRequiredService<OrderService>();
                
                // 判断 productCode 是商品编码还是 ERP 商品ID
                // 1. 如果是纯数字且长度较长（可能是抖音 SKU 编码），需要先通过抖音 SKU 编码查询 ERP
                if (!string.IsNullOrEmpty(productCode) && productCode.Length > 10 && long.TryParse(productCode, out _))
                {
                    // Reached when the code is longer than 10 characters and parses as a long. For
                    // example "12345678901" is treated as a shop SKU id.
                    _logger.LogInformation("检测到可能是抖音SKU编码，尝试转换为ERP商品ID (F_Id): {SkuId}", productCode);
                    try
                    {
                        // A failed or empty lookup only logs a warning; actualProductCode keeps
                        // the original value and the query still runs.
                        var productInfo = await orderService.GetProductInfoByDouyinSkuAsync(productCode);
                        if (productInfo != null && !string.IsNullOrEmpty(productInfo.Id))
                        {
                            actualProductCode = productInfo.Id; // ERP 商品ID (F_Id)
                            _logger.LogInformation("成功将抖音SKU编码转换为ERP商品ID: {SkuId} -> {ProductId}", productCode, actualProductCode);
                        }
                        else
                        {
                            _logger.LogWarning("未找到抖音SKU编码对应的ERP商品ID，直接使用原值: {SkuId}", productCode);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "转换抖音SKU编码失败，直接使用原值: {SkuId}", productCode);
                    }
                }
                // 2. 如果看起来像商品编码（可能是字母+数字的组合，或者长度较短），尝试通过商品编码查询
                else if (!string.IsNullOrEmpty(productCode) && productCode.Length <= 20)
                {
                    // Reached by any code of up to 20 characters that missed the first branch,
                    // such as "AB123", a short numeric string, or a 20-digit number too large for
                    // long. Codes longer than 20 characters that are not numbers skip both lookups
                    // and are sent unchanged.
                    _logger.LogInformation("检测到可能是商品编码(spbm)，尝试转换为ERP商品ID (F_Id): {Spbm}", productCode);
                    try
                    {
                        // Lookups here follow the same rule: a null result, an empty Id or an
                        // exception leaves the original code in place.
                        var productInfo = await orderService.GetProductInfoByProductCodeAsync(productCode);
                        if (productInfo != null && !string.IsNullOrEmpty(productInfo.Id))
                        {
                            actualProductCode = productInfo.Id; // ERP 商品ID (F_Id)
                            _logger.LogInformation("成功将商品编码转换为ERP商品ID: {Spbm} -> {ProductId}", productCode, actualProductCode);
                        }
                        else
                        {
                            _logger.LogWarning("未找到商品编码对应的ERP商品ID，直接使用原值: {Spbm}", productCode);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "转换商品编码失败，直接使用原值: {Spbm}", productCode);
                    }
                }
                
                // 构建查询参数
                var queryParams = new System.Collections.Specialized.NameValueCollection
                {
                    { "productCode", actualProductCode }
                };
                
                // Optional filters are added only when non-empty, so an empty warehouse value is
                // left out instead of being sent as warehouse=.
                if (!string.IsNullOrEmpty(warehouse))
                {
                    queryParams.Add("warehouse", warehouse);
                }
                if (!string.IsNullOrEmpty(serialNumber))
                {
                    queryParams.Add("serialNumber", serialNumber);
                }
                if (!string.IsNullOrEmpty(documentType))
                {
                    queryParams.Add("documentType", documentType);
                }
                
                // Values are percent-encoded as in SearchProducts. productCode is always the first
                // parameter.
                var queryString = string.Join("&", queryParams.AllKeys.Select(key => $"{key}={Uri.EscapeDataString(queryParams[key] ?? "")}"));
                var url = $"{baseUrl}/api/Extend/WtXsckd/GetAvailableSerialNumbers?{queryString}";

                _logger.LogInformation("查询序列号 - 参数: productCode={ProductCode} (原始: {OriginalProductCode}), warehouse={Warehouse}, serialNumber={SerialNumber}", 
                    actualProductCode, productCode, warehouse ?? "", serialNumber ?? "");

                // 使用认证请求
                var request = await orderService.CreateAuthenticatedRequestAsync(HttpMethod.Get, url);
                // Unlike the product endpoints, this one does not read the ERP body on a
                // non-success status; only the status name is returned.
                var response = await httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    return StatusCode(500, new { success = false, message = "查询序列号失败", error = $"ERP API返回错误: {response.StatusCode}" });
                }

                var content = await response.Content.ReadAsStringAsync();
                _logger.LogInformation("序列号查询响应: {Content}", content);
                
                // 解析响应
                try
                {
                    // The body is parsed as a generic token. A top-level array or a plain value
                    // fails the object test and falls through to the empty-list response at the
                    // end.
                    var jsonToken = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JToken>(content);
                    if (jsonToken != null && jsonToken is Newtonsoft.Json.Linq.JObject jsonObj)
                    {
                        var jsonCode = jsonObj["code"]?.ToString();
                        // A non-success code is passed back as a number through int.Parse together
                        // with the ERP msg, so the caller can tell an ERP error from a transport
                        // error.
                        if (jsonCode != null && jsonCode != "200" && jsonCode != "0")
                        {
                            var errorMsg = jsonObj["msg"]?.ToString() ?? "查询失败";
                            _logger.LogWarning("ERP API返回错误: code={Code}, msg={Msg}", jsonCode, errorMsg);
                            return StatusCode(500, new { success = false, code = int.Parse(jsonCode), msg = errorMsg, error = "ERP API返回错误，可能需要重新登录" });
                        }

                        // ERP API 返回格式: { "code": 200, "msg": "成功", "serialNumbers": [...] }
                        // 或者可能是: { "code": 200, "msg": "成功", "data": { "serialNumbers": [...] } }
                        var serialNumbersToken = jsonObj["serialNumbers"];
                        // serialNumbers is looked for at the top level first and then under data.
                        // When it is in neither place, or is not an array, the response is an
                        // empty list.
                        if (serialNumbersToken == null)
                        {
                            // 尝试从 data 字段中获取
                            var dataToken = jsonObj["data"];
                            if (dataToken != null && dataToken.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                            {
                                var dataObj = dataToken as Newtonsoft.Json.Linq.JObject;
                                serialNumbersToken = dataObj?["serialNumbers"];
                            }
                        }
                        
                        if (serialNumbersToken != null && serialNumbersToken.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                        {
                            // 确保返回的序列号数据包含正确的 productCode（使用我们查询的 productCode）
                            var jsonArray = serialNumbersToken as Newtonsoft.Json.Linq.JArray;
                            if (jsonArray != null)
                            {
                                foreach (var item in jsonArray)
                                {
                                    // Every object record has its productCode overwritten with the
                                    // resolved id, whatever the ERP returned. This way the client
                                    // can match records to the product it asked for even when the
                                    // ERP reports the code in another form.
                                    if (item is Newtonsoft.Json.Linq.JObject serialRecordObj)
                                    {
                                        // 始终使用查询时转换后的 ERP 商品ID (F_Id)，确保前端可以正确匹配
                                        // 因为 ERP 返回的 productCode 可能是商品编码（spbm）而不是 F_Id
                                        serialRecordObj["productCode"] = actualProductCode;
                                        _logger.LogInformation("更新序列号数据中的productCode: {OriginalProductCode} -> {ActualProductCode}", 
                                            productCode, actualProductCode);
                                    }
                                }
                            }
                            // Each record is converted to a string-keyed dictionary, so extra ERP
                            // fields pass through unchanged.
                            return Ok(new { success = true, code = 200, data = serialNumbersToken.ToObject<List<Dictionary<string, object>>>() });
                        }
                        else
                        {
                            // 返回空数组
                            return Ok(new { success = true, code = 200, data = new System.Collections.Generic.List<object>() });
                        }
                    }
                }
                catch (Exception parseEx)
                {
                    _logger.LogError(parseEx, "解析序列号查询响应失败");
                    return StatusCode(500, new { success = false, message = "解析响应失败", error = parseEx.Message });
                }

                // Reached when the body parsed to something other than a JSON object; it still
                // counts as success with no serial numbers.
                return Ok(new { success = true, code = 200, data = new System.Collections.Generic.List<object>() });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "查询序列号失败");
                return StatusCode(500, new { success = false, message = "查询序列号失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 查询ERP仓库列表
        /// </summary>
        [HttpGet("warehouses")]
        public async Task<ActionResult> GetWarehouses()
        {
            try
            {
                var baseUrl = HttpContext.RequestServices.GetRequiredService<ErpApiConfig>().BaseUrl;
                var httpClientFactory = HttpContext.RequestServices.GetRequiredService<IHttpClientFactory>();
                var httpClient = httpClientFactory.CreateClient();
                
                // 使用wtMd/List接口获取仓库列表 - GET请求
                var listUrl = $"{baseUrl}/api/Extend/WtMd?currentPage=1&pageSize=1000";

                // A single request with pageSize=1000 is made and no further pages are fetched.
                // This endpoint does not add the User-Agent header that the other ERP calls add.
                var request = await _orderService.CreateAuthenticatedRequestAsync(HttpMethod.Get, listUrl);
                var response = await httpClient.SendAsync(request);

                // The error body is read only for the log; the client gets just a hint based on
                // whether the status was 401.
                if (!response.IsSuccessStatusCode)
                {
                    var errBody = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("ERP仓库接口返回 {StatusCode}: {Body}", response.StatusCode, errBody);
                    var hint = response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        ? "ERP API需要认证，请检查 appsettings.json 中 ErpApi.Username/Password 配置"
                        : $"ERP API返回错误: {response.StatusCode}";
                    return StatusCode(500, new { success = false, message = "查询仓库列表失败", error = hint });
                }

                var content = await response.Content.ReadAsStringAsync();
                _logger.LogInformation("ERP API返回内容: {Content}", content);
                
                // 解析响应
                var jsonResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(content);
                // This endpoint ignores the ERP code field; only the data.list shape decides the
                // result. Every missing or wrong shape returns code 200 with an empty list.
                if (jsonResponse != null)
                {
                    // 注意：响应可能使用pagination结构，list在data.list中
                    // 先检查是否有data字段
                    var dataToken = jsonResponse["data"];
                    if (dataToken != null)
                    {
                        var dataObj = dataToken as JObject;
                        if (dataObj != null)
                        {
                            var listToken = dataObj["list"];
                            if (listToken != null)
                            {
                                var warehouseArray = listToken as JArray;
                                if (warehouseArray != null)
                                {
                                    _logger.LogInformation("解析到 {Count} 个仓库", warehouseArray.Count);
                                    // Each warehouse object is passed through as a dictionary with
                                    // all of its fields; entries that are not objects are removed.
                                    var warehouseList = warehouseArray.Select(item => 
                                    {
                                        var itemObj = item as JObject;
                                        return itemObj?.ToObject<Dictionary<string, object>>();
                                    }).Where(x => x != null).ToList();
                                    return Ok(new { code = 200, data = warehouseList });
                                }
                            }
                            _logger.LogWarning("ERP API返回的data.list不是数组或为空");
                            // Reached when data is an object but list is missing or not an array.
                            return Ok(new { code = 200, data = new System.Collections.Generic.List<object>() });
                        }
                    }
                    _logger.LogWarning("ERP API返回的data不是对象");
                    return Ok(new { code = 200, data = new System.Collections.Generic.List<object>() });
                }

                return Ok(new { code = 200, data = new System.Collections.Generic.List<object>() });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "查询仓库列表失败");
                return StatusCode(500, new { success = false, message = "查询仓库列表失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 调试：查询发货单中的商品信息（用于检查颜色等额外信息是否被保存）
        /// </summary>
        [HttpGet("debug/waybill-productinfo/{orderId}")]
        public async Task<ActionResult> DebugWaybillProductInfo(int orderId)
        {
            try
            {
                var sugarClient = HttpContext.RequestServices.GetRequiredService<SqlSugar.ISqlSugarClient>();
                // This uses the same newest-by-CreateTime rule as GetOrderDetail, so it shows
                // exactly the waybill that the detail view would read.
                var waybill = await sugarClient.Queryable<DouyinLogistics.API.Models.Waybill>()
                    .Where(w => w.OrderId == orderId)
                    .OrderByDescending(w => w.CreateTime)
                    .FirstAsync();

                if (waybill == null)
                {
                    return NotFound(new { success = false, message = "发货单不存在" });
                }

                // The preview holds the first 500 characters followed by "..." when the text is
                // longer, and the full text otherwise. It is null when ProductInfo is null, while
                // productInfo itself falls back to an empty string.
                return Ok(new
                {
                    success = true,
                    waybillId = waybill.Id,
                    orderId = waybill.OrderId,
                    productInfo = waybill.ProductInfo ?? "",
                    productInfoLength = waybill.ProductInfo?.Length ?? 0,
                    productInfoPreview = waybill.ProductInfo != null && waybill.ProductInfo.Length > 500 
                        ? waybill.ProductInfo.Substring(0, 500) + "..." 
                        : waybill.ProductInfo
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "调试查询发货单商品信息失败");
                return StatusCode(500, new { success = false, message = "查询失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 发货到抖音平台
        /// </summary>
        [HttpPost("{id}/ship-to-douyin")]
        public async Task<ActionResult> ShipToDouyin(int id)
        {
            try
            {
                var order = await _orderService.GetOrderByIdAsync(id);
                if (order == null)
                {
                    return NotFound(new { success = false, message = "订单不存在" });
                }

                // Shipping needs a tracking number, so CreateWaybill must have succeeded first;
                // otherwise the request is refused before the service is called.
                if (string.IsNullOrEmpty(order.TrackingNumber))
                {
                    return BadRequest(new { success = false, message = "订单尚未创建运单，请先创建运单" });
                }

                // The service is passed the id, not the order already loaded, so the order is
                // looked up again inside ShipToDouyinAsync.
                var result = await _orderService.ShipToDouyinAsync(id);
                if (result.Success)
                {
                    // Success with Shipped false means the order was already shipped. The
                    // service's message is shown if it gave one, otherwise a default "no need to
                    // ship again" text.
                    if (result.Shipped)
                    {
                        return Ok(new { success = true, message = "已成功发货到抖音平台", shipped = result.Shipped });
                    }
                    else
                    {
                        return Ok(new { success = true, message = result.ErrorMessage ?? "订单已发货，无需重复发货", shipped = result.Shipped });
                    }
                }
                else
                {
                    // A failed result is a 400 with the service's message; only exceptions lead to
                    // 500.
                    return BadRequest(new { success = false, message = result.ErrorMessage ?? "发货失败" });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "发货到抖音平台失败");
                return StatusCode(500, new { success = false, message = "发货到抖音平台失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 生成销售出库单（发货成功后在 ERP 系统中创建销售出库单）
        /// </summary>
        /// <param name="id">订单ID</param>
        [HttpPost("{id}/create-sales-order")]
        public async Task<ActionResult> CreateSalesOrder(int id)
        {
            try
            {
                var order = await _orderService.GetOrderByIdAsync(id);
                if (order == null)
                {
                    return NotFound(new { success = false, message = "订单不存在" });
                }

                // 检查订单状态，只有已发货的订单才能生成销售出库单
                if (order.Status != 1)
                {
                    return BadRequest(new { success = false, message = "只有已发货状态的订单才能生成销售出库单" });
                }

                // Reached only when Status is 1, the value the rejection message above calls
                // shipped. Orders in any other state never reach the service.
                var result = await _orderService.CreateSalesOrderAsync(id);
                if (result.Success)
                {
                    return Ok(new { success = true, message = result.Message ?? "销售出库单创建成功", salesOrderId = result.SalesOrderId });
                }
                else
                {
                    return BadRequest(new { success = false, message = result.ErrorMessage ?? "生成销售出库单失败" });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "生成销售出库单失败");
                return StatusCode(500, new { success = false, message = "生成销售出库单失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 清理数据库旧订单并重新同步
        /// </summary>
        [HttpPost("clear-and-resync")]
        public async Task<ActionResult> ClearAndResync()
        {
            // The delete removes every row in the orders table, not only old ones, and runs before
            // the sync. If the sync then throws, the rows are already gone and the response is a
            // 500.
            try
            {
                // 使用已有的SqlSugar客户端
                var sugarClient = HttpContext.RequestServices.GetRequiredService<SqlSugar.ISqlSugarClient>();
                
                // 删除所有订单
                var deleteCount = await sugarClient.Deleteable<DouyinLogistics.API.Models.Order>().ExecuteCommandAsync();
                // The count returned by the delete is logged and also sent back as deletedCount.
                _logger.LogInformation("已清理 {Count} 条订单记录", deleteCount);
                
                // 重新同步
                await _orderService.SyncOrdersAsync();
                
                return Ok(new { 
                    success = true, 
                    message = "订单清理并重新同步成功", 
                    deletedCount = deleteCount,
                    note = "已重新同步最近7天的订单，包含完整的SKU字段信息"
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "清理并重新同步订单失败");
                return StatusCode(500, new { success = false, message = "清理并重新同步订单失败", error = ex.Message });
            }
        }
        
        /// <summary>
        /// 初始化数据库表
        /// </summary>
        [HttpPost("init-database")]
        public ActionResult InitDatabase()
        {
            try
            {
                var sugarClient = HttpContext.RequestServices.GetRequiredService<SqlSugar.ISqlSugarClient>();
                
                // A separate client is built from the shared client's connection config and
                // disposed when this block ends, so the schema work runs on its own client.
                using (var db = new SqlSugar.SqlSugarClient(sugarClient.CurrentConnectionConfig))
                {
                    // 检查表是否存在
                    if (!db.DbMaintenance.IsAnyTable("orders", true))
                    {
                        // When the orders table is missing it is created from the Order model and
                        // the method returns at once. The waybills table is not checked on that
                        // path.
                        db.CodeFirst.InitTables(typeof(Order));
                        
                        // On this early return no columns are added, because the model has just
                        // defined the whole table.
                        return Ok(new { success = true, message = "数据库表初始化成功" });
                    }
                    else
                    {
                        // 表已存在，检查是否有新字段
                        var columns = db.DbMaintenance.GetColumnInfosByTableName("orders", true);
                        // Existing column names are lowercased so the check ignores case. For
                        // example, an existing "paytime" column counts as PayTime.
                        var existingColumns = columns.Select(c => c.DbColumnName.ToLower()).ToHashSet();
                        
                        // 检查是否需要添加新字段
                        var newFields = new Dictionary<string, string>
                        {
                            { "PayTime", "datetime NULL COMMENT '付款时间'" },
                            { "OrderAmount", "bigint NULL COMMENT '订单金额（分）'" },
                            { "PayAmount", "bigint NULL COMMENT '实付金额（分）'" },
                            { "ItemCount", "int NULL COMMENT '商品数量'" },
                            { "ProductName", "varchar(500) NULL COMMENT '商品名称（主商品）'" },
                            { "ProductPic", "varchar(500) NULL COMMENT '商品图片（主商品）'" },
                            { "ProductSpec", "varchar(1000) NULL COMMENT '商品规格（主商品，JSON格式）'" },
                            { "ProductItems", "text NULL COMMENT '商品明细（JSON格式，包含所有商品信息）'" },
                            { "BuyerWords", "varchar(500) NULL COMMENT '买家留言'" },
                            { "SellerWords", "varchar(500) NULL COMMENT '卖家备注'" }
                        };
                        
                        var addedFields = new List<string>();
                        // Only columns missing from the table are added, in the order they are
                        // listed, so running this again adds nothing new.
                        foreach (var field in newFields)
                        {
                            if (!existingColumns.Contains(field.Key.ToLower()))
                            {
                                try
                                {
                                    // Column names go in backticks and the definitions use COMMENT
                                    // clauses, which is MySQL-style syntax. A failing ALTER is
                                    // logged and skipped, and the loop moves on to the next field.
                                    db.Ado.ExecuteCommand($"ALTER TABLE `orders` ADD COLUMN `{field.Key}` {field.Value}");
                                    addedFields.Add(field.Key);
                                }
                                catch (Exception ex)
                                {
                                _logger.LogWarning(ex, $"添加字段 {field.Key} 失败");
                            }
                            }
                        }
                        
                        // 额外检查并创建waybills表
                        bool waybillsCreated = false;
                        // waybills is created from the Waybill model first. If that throws, a SQL
                        // script at a relative path is read and run. If both fail, the errors are
                        // logged and waybillsCreated stays false.
                        if (!db.DbMaintenance.IsAnyTable("waybills", true))
                        {
                            try
                            {
                                // 方法1：尝试使用 CodeFirst.InitTables
                                db.CodeFirst.InitTables(typeof(Waybill));
                                waybillsCreated = true;
                                _logger.LogInformation("waybills表初始化成功");
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "waybills表初始化失败");
                                
                                // 方法2：尝试直接执行SQL脚本
                                try
                                {
                                    // The relative path is resolved against the process's current
                                    // directory, so the script is only found when the app runs
                                    // from the folder that holds Scripts.
                                    var sqlScript = System.IO.File.ReadAllText("Scripts/create_waybills_table.sql");
                                    db.Ado.ExecuteCommand(sqlScript);
                                    waybillsCreated = true;
                                    _logger.LogInformation("waybills表通过SQL脚本创建成功");
                                }
                                catch (Exception ex2)
                                {
                                    _logger.LogError(ex2, "waybills表SQL脚本创建也失败");
                                }
                            }
                        }
                        else
                        {
                            _logger.LogInformation("waybills表已存在");
                        }
                        
                        // 返回结果
                        var resultMessages = new List<string>();
                        // Only changes that were actually made are reported, joined with a Chinese
                        // comma, for example "added 2 fields to orders, waybills created".
                        if (addedFields.Count > 0)
                            resultMessages.Add($"已添加 {addedFields.Count} 个字段到orders表");
                        if (waybillsCreated)
                            resultMessages.Add("waybills表已创建");
                        
                        if (resultMessages.Count > 0)
                        {
                            return Ok(new { 
                                success = true, 
                                message = string.Join("，", resultMessages),
                                addedFields = addedFields,
                                waybillsCreated = waybillsCreated
                            });
                        }

                        // Reached when no column was added and waybills was not created, either
                        // because it already existed or because both creation attempts failed.
                        return Ok(new { success = true, message = "数据库表已存在，所有字段都已存在，waybills表已检查" });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "数据库表初始化失败");
                return StatusCode(500, new { success = false, message = "数据库表初始化失败", error = ex.Message });
            }
        }
    }
}
