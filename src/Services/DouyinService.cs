/*
 * Talks to the Douyin e-commerce open API for one shop. It gets a shop access token, pages through
 * orders waiting to ship, batch-decrypts receiver ciphers, creates a courier waybill, and posts
 * the tracking number back. Each public method first calls EnsureAccessTokenAsync, which fills the
 * shared _accessToken and _accessTokenExpireTime fields. Every request then serializes its
 * parameters to a compact param_json string, signs it with GenerateSign, and puts the signature
 * and common fields into the query string with BuildQueryString; the same param_json string is
 * posted as the JSON body. Responses are read as a top-level dictionary and count as successful
 * only when code equals 10000. GetPendingOrdersAsync collects ciphers from every page and hands
 * them to DecryptOrderInfosAsync at the end, which overwrites the receiver fields of the orders it
 * already built.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using DouyinLogistics.API.Models;

namespace DouyinLogistics.API.Services;

/// <summary>
/// 抖音电商 API 服务（根据官方文档标准化）
/// </summary>
public class DouyinService
{
    /// <summary>
    /// Supplies AppKey, AppSecret, ShopId, ApiBaseUrl and the sender address and contact values
    /// that the methods read on every call; the class never changes it.
    /// </summary>
    private readonly DouyinConfig _config;
    /// <summary>
    /// Shared client for the order, decrypt, waybill and shipping calls. Its BaseAddress is set
    /// once in the constructor, so each call passes only a relative path. The token request builds
    /// its own client instead.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<DouyinService> _logger;
    /// <summary>
    /// Null until a token is set through SetAccessToken, either by a caller or by a successful
    /// token.create. Every signed request copies this value into its access_token query field.
    /// </summary>
    private string? _accessToken;
    /// <summary>
    /// DateTime.MaxValue means the token never expires locally; SetAccessToken replaces it, and
    /// EnsureAccessTokenAsync compares it against the local clock.
    /// </summary>
    private DateTime _accessTokenExpireTime = DateTime.MaxValue;

    public DouyinService(DouyinConfig config, IHttpClientFactory httpClientFactory, ILogger<DouyinService> logger)
    {
        _config = config;
        _httpClient = httpClientFactory.CreateClient();
        // The Uri constructor throws on a relative or malformed ApiBaseUrl, so a bad setting stops
        // construction here rather than at the first request.
        _httpClient.BaseAddress = new Uri(_config.ApiBaseUrl);
        _logger = logger;
    }

    /// <summary>
    /// Public so a caller can inject a token; EnsureAccessTokenAsync also uses it after
    /// token.create succeeds. expiresIn is read as a number of seconds from the local time now:
    /// "7200" gives an expiry two hours ahead. Null, empty or non-numeric input gives
    /// DateTime.MaxValue, so the token is kept until it is replaced.
    /// </summary>
    public void SetAccessToken(string accessToken, string? expiresIn = null)
    {
        _accessToken = accessToken;
        _accessTokenExpireTime = double.TryParse(expiresIn, out var seconds) ? DateTime.Now.AddSeconds(seconds) : DateTime.MaxValue;
    }

    /// <summary>
    /// 确保 Access Token 可用（自动获取）
    /// </summary>
    private async Task EnsureAccessTokenAsync()
    {
        // A token is requested when none is set, or when the one set has reached its expires_in. A
        // token set without expires_in is kept until it is replaced.
        if (string.IsNullOrEmpty(_accessToken) || DateTime.Now >= _accessTokenExpireTime)
        {
            _logger.LogWarning("Access Token 为空，正在自动获取...");
            // Any failure here, whether network, parsing or an unexpected response, is only
            // logged. The method then returns normally and leaves _accessToken exactly as it was,
            // so callers must check the field themselves after awaiting this.
            try
            {
                // Unix seconds as a string. The same value goes into the signature and the query
                // string, so the two must come from this one variable.
                var timestamp = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
                // A SortedDictionary serializes its keys in sorted order (code, grant_type,
                // shop_id). This keeps param_json stable for the same inputs, which matters
                // because that exact string is signed.
                var requestParams = new SortedDictionary<string, object>
                {
                    { "code", "" },  // 首次授权为空
                    { "grant_type", "authorization_self" },  // 自用型应用
                    { "shop_id", _config.ShopId }
                };
                // The compact string produced here is used three times: signed, put into the query
                // through the request object, and posted as the body. All three must be this same
                // text.
                var requestBody = JsonConvert.SerializeObject(requestParams, Formatting.None);
                // The anonymous object is read through dynamic in GenerateSign and
                // BuildQueryString, so its property names must stay exactly app_key, access_token,
                // method, timestamp, v and param_json. access_token is empty because the token is
                // still being created.
                var request = new
                {
                    app_key = _config.AppKey,
                    access_token = "",
                    method = "token.create",
                    timestamp = timestamp,
                    v = "2",
                    param_json = requestBody
                };

                // Computed from app_key, method, param_json and timestamp only. The empty
                // access_token does not take part in the signature.
                var sign = GenerateSign(request);
                var queryString = BuildQueryString(request, sign);

                // 使用 SDK 标准请求头（与官方 doudian-sdk-dotnet 一致）
                using var httpClient = new HttpClient();
                // A fresh client is created for this request and disposed when the method leaves,
                // through the using declaration. The four SDK headers below are added only to this
                // client, never to the shared _httpClient used by the other calls.
                httpClient.BaseAddress = new Uri(_config.ApiBaseUrl);
                httpClient.DefaultRequestHeaders.Add("from", "sdk");
                httpClient.DefaultRequestHeaders.Add("sdk-type", "dotnet");
                httpClient.DefaultRequestHeaders.Add("sdk-version", "doudian-sdk-dotnet-1.1.0");
                httpClient.DefaultRequestHeaders.Add("x-open-no-old-err-code", "1");

                // The body repeats the param_json text already carried in the query string.
                var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                var response = await httpClient.PostAsync($"/token/create?{queryString}", content);
                var responseContent = await response.Content.ReadAsStringAsync();

                // Only the top level becomes a dictionary. Newtonsoft leaves a nested "data"
                // object as a JObject, which is why the checks below test for JObject. A numeric
                // code arrives as a boxed long whose ToString is "10000", so the string comparison
                // matches both numeric and string codes.
                var apiResponse = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseContent);
                if (apiResponse != null && apiResponse.ContainsKey("code"))
                {
                    var code = apiResponse["code"]?.ToString();
                    // Only code "10000" with a data member is treated as success. Any other code,
                    // including a missing one, falls through to the error log below.
                    if (code == "10000" && apiResponse.ContainsKey("data"))
                    {
                        var dataToken = apiResponse["data"];
                        if (dataToken is Newtonsoft.Json.Linq.JObject dataObj && dataObj["access_token"] != null)
                        {
                            var newAccessToken = dataObj["access_token"]?.ToString();
                            if (!string.IsNullOrEmpty(newAccessToken))
                            {
                                // expires_in is passed on as text. If the response has no
                                // expires_in, SetAccessToken receives null and the token is
                                // treated as never expiring.
                                SetAccessToken(newAccessToken, dataObj["expires_in"]?.ToString());
                                _logger.LogInformation("Access Token 自动获取成功");
                                // The early return skips the failure log. Reaching the end of the
                                // try block means one of the nested checks failed.
                                return;
                            }
                        }
                    }
                }

                // Reached when the code is not 10000, data is missing or not an object, or
                // access_token is absent or empty; the raw response is logged for diagnosis.
                _logger.LogError("Access Token 自动获取失败: {Content}", responseContent);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Access Token 自动获取异常");
            }
        }
    }

    /// <summary>
    /// 查询待发货订单
    /// </summary>
    /// <param name="queryStartTime">查询起始时间，null 表示使用默认值（30天前），时间范围必须小于一个月</param>
    public async Task<List<DouyinOrder>> GetPendingOrdersAsync(DateTimeOffset? queryStartTime = null)
    {
        // The token is ensured once, before paging starts, and every page request reuses the same
        // token.
        await EnsureAccessTokenAsync();

        // With no token, the method returns an empty list instead of throwing, so a caller sees
        // the same result as a shop with no matching orders.
        if (string.IsNullOrEmpty(_accessToken))
        {
            _logger.LogError("无法获取 Access Token，订单查询失败");
            return new List<DouyinOrder>();
        }

        // 计算时间范围：开始时间必须小于等于结束时间，且时间范围必须小于一个月
        var currentTime = DateTimeOffset.Now;
        // Computed once and reused for every page, both in each page's signature and in its query
        // string.
        var timestamp = currentTime.ToUnixTimeSeconds().ToString();
        
        // 使用传入的开始时间，如果没有传则使用默认值（30天前）
        long createTimeStart;
        // The default is thirty days back from now. Only create_time_start is sent; param_json
        // carries no end bound.
        if (queryStartTime == null)
        {
            // 默认使用30天前（保留 order.searchList 时间范围小于一个月的安全边界，避免触发抖音端限制）
            createTimeStart = DateTimeOffset.Now.AddDays(-30).ToUnixTimeSeconds();
        }
        else
        {
            // A caller-supplied start is converted to Unix seconds and sent unchanged. This method
            // does not check it against the one-month limit noted above, so that is up to the
            // caller.
            createTimeStart = queryStartTime.Value.ToUnixTimeSeconds();
        }
        
        // Converts back from seconds only for the log. The logged span is the distance to now, so
        // the default case logs about "30.0" days.
        var startTimeDateTime = DateTimeOffset.FromUnixTimeSeconds(createTimeStart);
        _logger.LogInformation("开始查询订单，起始时间: {StartTime}, 时间范围: {Days} 天", 
            startTimeDateTime, 
            (DateTimeOffset.Now - startTimeDateTime).TotalDays.ToString("F1"));
        
        // Accumulates orders across pages. Decryption is deferred until every page is read, so the
        // orders can still be changed after they are added here.
        var allOrders = new List<DouyinOrder>();
        // One tuple per order that had at least one cipher. The street is kept alongside so
        // DecryptOrderInfosAsync can rebuild the full address with the same parts.
        var allDecryptInfos = new List<(string orderId, string encryptReceiver, string encryptTel, string encryptDetail, string street)>();
        var page = 0;
        // Pages are zero-based. With 50 orders per page and at most 50 pages, one call returns at
        // most 2,500 orders.
        var pageSize = 50;
        var hasMore = true;
        var maxPages = 50; // 最多查询50页，避免无限循环
        var pageQueryStartTime = DateTime.Now;
        var totalPageQueries = 0;

        // The loop ends when a branch clears hasMore or breaks, or when page reaches maxPages.
        // page advances only after a full page, so each page number is requested once.
        while (hasMore && page < maxPages)
        {
            // Sorted keys give the param_json order create_time_start, page, size. Only page
            // changes between iterations.
            var requestBody = new SortedDictionary<string, object>
            {
                { "create_time_start", createTimeStart },
                { "page", page },
                { "size", pageSize }
            };
            // param_json 必须使用 Json.stringify 格式化（无空格）
            var jsonString = JsonConvert.SerializeObject(requestBody, Formatting.None);

            // Same request shape as the token call, now with the real token. The method name
            // decides the path the sign covers, so it must agree with the URL path posted below.
            var request = new
            {
                app_key = _config.AppKey,
                access_token = _accessToken,
                method = "order.searchList",
                timestamp = timestamp,
                v = "2",
                param_json = jsonString
            };

            var sign = GenerateSign(request);
            var queryString = BuildQueryString(request, sign);

            // The time measured here covers PostAsync only, not reading or parsing the body. It
            // feeds the per-page debug log, while totalPageQueries feeds the average at the end.
            var pageRequestStartTime = DateTime.Now;
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync($"/order/searchList?{queryString}", content);
            var pageRequestElapsed = (DateTime.Now - pageRequestStartTime).TotalSeconds;
            totalPageQueries++;
            _logger.LogDebug("第 {Page} 页API请求完成，耗时: {Elapsed} 秒", page + 1, pageRequestElapsed.ToString("F2"));

            var responseContent = await response.Content.ReadAsStringAsync();

            // A body that deserializes to null stops paging and keeps the orders gathered so far.
            // Non-JSON text makes DeserializeObject throw instead. Network errors from PostAsync
            // also throw, and this method has no catch, so such exceptions reach the caller and
            // the collected orders are not returned.
            var apiResponse = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseContent);
            if (apiResponse == null)
            {
                _logger.LogWarning("第 {Page} 页订单查询响应解析失败", page + 1);
                hasMore = false;
                break;
            }

            // A missing code stays null and so fails the success test below; the ToString call
            // handles numeric and string codes alike.
            var code = apiResponse.ContainsKey("code") ? apiResponse["code"]?.ToString() : null;
            var msg = apiResponse.ContainsKey("msg") ? apiResponse["msg"]?.ToString() : "";
            
            _logger.LogDebug("订单查询响应 (第 {Page} 页): code={Code}, msg={Msg}", page + 1, code, msg);

            // Any code other than "10000" falls to the final else, which logs sub_msg and stops
            // paging. Orders from earlier pages are still decrypted and returned.
            if (code == "10000" && apiResponse.ContainsKey("data"))
            {
                var dataToken = apiResponse["data"];
                if (dataToken is Newtonsoft.Json.Linq.JObject dataObj)
                {
                    // 根据文档：order.searchList 响应格式
                    // data.shop_order_list[] - 订单列表数组
                    // data.total - 总条数
                    var shopOrderListToken = dataObj["shop_order_list"];
                    // A missing or non-array shop_order_list ends paging through the warning
                    // branch below; it is not treated as an empty page.
                    if (shopOrderListToken is Newtonsoft.Json.Linq.JArray orderList)
                    {
                        // An empty page stops at once. This also ends the loop when the previous
                        // page held exactly 50 orders and nothing follows it.
                        if (orderList.Count == 0)
                        {
                            _logger.LogDebug("第 {Page} 页没有订单，停止分页查询", page + 1);
                            hasMore = false;
                            break;
                        }
                        
                        // Ciphers are gathered per page first and then appended to allDecryptInfos
                        // after the page has been read.
                        var pageDecryptInfos = new List<(string orderId, string encryptReceiver, string encryptTel, string encryptDetail, string street)>();
                        
                        foreach (var orderToken in orderList)
                        {
                            if (orderToken is Newtonsoft.Json.Linq.JObject orderObj)
                            {
                                // 订单状态：21退款、22售后审核中、39售后审核拒绝
                                var orderId = orderObj["order_id"]?.ToString() ?? "";
                                // A missing order_status becomes 0. mainStatus stays nullable so
                                // that a missing main_status is not confused with a real value.
                                var origOrderStatus = orderObj["order_status"]?.ToObject<int>() ?? 0;
                                var mainStatus = orderObj["main_status"]?.ToObject<int?>();
                                var orderStatusDesc = orderObj["order_status_desc"]?.ToString() ?? "";
                                var mainStatusDesc = orderObj["main_status_desc"]?.ToString() ?? "";
                                
                                // 如果订单级状态是4，尝试从main_status、状态描述或sku级别获取退款/售后状态
                                var fixedOrderStatus = origOrderStatus;
                                // Only status 4 is re-derived. The checks run in priority order: a
                                // main_status of 21, 22 or 39; then "退款" in either description,
                                // which gives 21; then the first SKU whose own status is 21, 22 or
                                // 39. Example: order_status 4, main_status 2, a description
                                // without "退款", and SKU statuses [4, 22] give 22. If nothing
                                // matches, 4 is kept.
                                if (origOrderStatus == 4)
                                {
                                    // 检查main_status是否为21、22或39
                                    if (mainStatus.HasValue && (mainStatus.Value == 21 || mainStatus.Value == 22 || mainStatus.Value == 39))
                                    {
                                        fixedOrderStatus = mainStatus.Value;
                                    }
                                    // 检查描述
                                    else if (orderStatusDesc.Contains("退款") || mainStatusDesc.Contains("退款"))
                                    {
                                        fixedOrderStatus = 21; // 退款
                                    }
                                    else
                                    {
                                        // 检查sku_order_list中的order_status
                                        var skuArr = orderObj["sku_order_list"] as Newtonsoft.Json.Linq.JArray;
                                        if (skuArr != null)
                                        {
                                            // The scan stops at the first matching SKU, so with
                                            // SKU statuses [39, 21] the result is 39.
                                            foreach (var skuT in skuArr)
                                            {
                                                if (skuT is Newtonsoft.Json.Linq.JObject skuObj)
                                                {
                                                    var skuStatus = skuObj["order_status"]?.ToObject<int?>();
                                                    if (skuStatus.HasValue && (skuStatus.Value == 21 || skuStatus.Value == 22 || skuStatus.Value == 39))
                                                    {
                                                        fixedOrderStatus = skuStatus.Value;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    
                                    // The log is written only when the status actually changed, so
                                    // orders that stay at 4 are not logged.
                                    if (fixedOrderStatus != origOrderStatus)
                                    {
                                        _logger.LogInformation("订单 {OrderId} 状态修正: order_status={Orig}, main_status={Main}, 修正后={Final}",
                                            orderId, origOrderStatus, mainStatus, fixedOrderStatus);
                                    }
                                }
                                
                                // OpenId falls back to doudian_open_id only when the open_id key
                                // is absent. A present but null open_id gives an empty string
                                // through ToString, so the fallback is not used.
                                var order = new DouyinOrder
                                {
                                    OrderId = orderId,
                                    OrderStatus = fixedOrderStatus,  // 使用修正后的状态
                                    OpenId = orderObj["open_id"]?.ToString() ?? orderObj["doudian_open_id"]?.ToString()
                                };

                                // 处理地址信息
                                var postAddr = orderObj["post_addr"];
                                // Address parts and ciphers are read only when post_addr is an
                                // object. Otherwise the raw token text becomes the address (see
                                // the else branch) and the order is never queued for decryption.
                                if (postAddr is Newtonsoft.Json.Linq.JObject postAddrObj)
                                {
                                    // Each of province, city, town and street may be either an
                                    // object with a name or a plain value; both shapes give a
                                    // string, and an absent key gives "". The town value fills
                                    // District.
                                    order.Province = postAddrObj["province"] is Newtonsoft.Json.Linq.JObject provinceObj ? provinceObj["name"]?.ToString() ?? "" : postAddrObj["province"]?.ToString() ?? "";
                                    order.City = postAddrObj["city"] is Newtonsoft.Json.Linq.JObject cityObj ? cityObj["name"]?.ToString() ?? "" : postAddrObj["city"]?.ToString() ?? "";
                                    order.District = postAddrObj["town"] is Newtonsoft.Json.Linq.JObject townObj ? townObj["name"]?.ToString() ?? "" : postAddrObj["town"]?.ToString() ?? "";
                                    // street is a local value because it is needed both on the
                                    // order and in the decryption tuple used to rebuild the
                                    // address later.
                                    var street = postAddrObj["street"] is Newtonsoft.Json.Linq.JObject streetObj ? streetObj["name"]?.ToString() ?? "" : postAddrObj["street"]?.ToString() ?? "";
                                    
                                    // 根据文档：encrypt_* 字段在订单根级别
                                    var encryptReceiver = orderObj["encrypt_post_receiver"]?.ToString() ?? "";
                                    var encryptTel = orderObj["encrypt_post_tel"]?.ToString() ?? "";
                                    // Receiver and phone ciphers are read from the order root, but
                                    // the detail cipher comes from inside post_addr.
                                    var encryptDetail = postAddrObj["encrypt_detail"]?.ToString() ?? "";
                                    
                                    // 如果有加密信息，收集起来批量解密
                                    if (!string.IsNullOrEmpty(encryptReceiver) || !string.IsNullOrEmpty(encryptTel) || !string.IsNullOrEmpty(encryptDetail))
                                    {
                                        pageDecryptInfos.Add((orderId, encryptReceiver, encryptTel, encryptDetail, street));
                                    }
                                    
                                    // 收货人姓名：优先使用明文字段，如果没有则使用脱敏字段
                                    var postReceiver = orderObj["post_receiver"]?.ToString();
                                    // This name is provisional. If batch decryption later returns
                                    // plaintext for encryptReceiver, DecryptOrderInfosAsync
                                    // overwrites it. The same holds for the phone and the address
                                    // below.
                                    order.ReceiverName = !string.IsNullOrEmpty(postReceiver) ? postReceiver :
                                                        orderObj["mask_post_receiver"]?.ToString() ?? "";
                                    // 收货人手机号：优先使用明文字段，如果没有则使用脱敏字段
                                    var postTel = orderObj["post_tel"]?.ToString();
                                    order.ReceiverPhone = !string.IsNullOrEmpty(postTel) ? postTel :
                                                         orderObj["mask_post_tel"]?.ToString() ?? "";
                                    // 收货地址：优先使用明文字段，如果没有则使用脱敏字段
                                    var detailAddress = postAddrObj["detail"]?.ToString() ?? "";
                                    // The masked detail is used only when post_addr.detail is
                                    // empty and mask_post_addr is an object; otherwise
                                    // detailAddress stays "".
                                    if (string.IsNullOrEmpty(detailAddress))
                                    {
                                        var maskPostAddr = orderObj["mask_post_addr"];
                                        if (maskPostAddr is Newtonsoft.Json.Linq.JObject maskAddrObj)
                                        {
                                            detailAddress = maskAddrObj["detail"]?.ToString() ?? "";
                                        }
                                    }
                                    // The parts are joined with no separators in the order
                                    // province, city, district, street, detail.
                                    // DecryptOrderInfosAsync uses the same order when it rebuilds
                                    // the address with the decrypted detail.
                                    order.ReceiverAddress = $"{order.Province}{order.City}{order.District}{street}{detailAddress}";
                                    
                                    // 保存加密信息，用于后续创建运单
                                    order.EncryptReceiver = encryptReceiver;
                                    order.EncryptTel = encryptTel;
                                    order.EncryptDetail = encryptDetail;
                                    order.Street = street;
                                }
                                else
                                {
                                    // With a post_addr that is not an object, only ReceiverAddress
                                    // is set. Province, City, District, Street and the cipher
                                    // fields keep the defaults of DouyinOrder.
                                    order.ReceiverAddress = postAddr?.ToString() ?? "";
                                }

                                // 物流信息
                                var logisticsToken = orderObj["logistics_info"];
                                // Only the first logistics_info entry is read, and TrackingNumber
                                // is set only when its tracking_no is non-empty.
                                if (logisticsToken is Newtonsoft.Json.Linq.JArray logisticsArray && logisticsArray.Count > 0)
                                {
                                    var trackingToken = logisticsArray[0];
                                    if (trackingToken is Newtonsoft.Json.Linq.JObject trackingObj)
                                    {
                                        var trackingNo = trackingObj["tracking_no"]?.ToString();
                                        if (!string.IsNullOrEmpty(trackingNo))
                                        {
                                            order.TrackingNumber = trackingNo;
                                        }
                                    }
                                }

                                // 支付时间与金额信息（金额单位：分）
                                var payTimeToken = orderObj["pay_time"];
                                // pay_time is read as Unix seconds. The .DateTime of a
                                // DateTimeOffset built from seconds holds UTC clock time with an
                                // Unspecified Kind, not local time.
                                if (payTimeToken != null && long.TryParse(payTimeToken.ToString(), out var payTime))
                                {
                                    order.PayTime = DateTimeOffset.FromUnixTimeSeconds(payTime).DateTime;
                                }

                                var orderAmountToken = orderObj["order_amount"];
                                // The amounts are kept as integer fen. A value that is missing or
                                // not a whole number leaves the property at its default rather
                                // than failing the order.
                                if (orderAmountToken != null && long.TryParse(orderAmountToken.ToString(), out var orderAmount))
                                {
                                    order.OrderAmount = orderAmount;
                                }

                                var payAmountToken = orderObj["pay_amount"];
                                if (payAmountToken != null && long.TryParse(payAmountToken.ToString(), out var payAmount))
                                {
                                    order.PayAmount = payAmount;
                                }

                                // 买家和卖家备注
                                order.BuyerWords = orderObj["buyer_words"]?.ToString();
                                order.SellerWords = orderObj["seller_words"]?.ToString();

                                // 商品信息（支持多SKU订单）
                                var skuListToken = orderObj["sku_order_list"];
                                // Orders with a missing or empty sku_order_list get no product
                                // fields, ItemCount or ProductItems set here.
                                if (skuListToken is Newtonsoft.Json.Linq.JArray skuArray && skuArray.Count > 0)
                                {
                                    // 构建商品列表
                                    var productItems = new List<object>();
                                    var totalItemCount = 0;
                                    
                                    foreach (var skuToken in skuArray)
                                    {
                                        if (skuToken is Newtonsoft.Json.Linq.JObject skuObj)
                                        {
                                            // 输出第一个SKU的原始字段
                                            if (productItems.Count == 0)
                                            {
                                                // This logs at Information level for the first
                                                // object SKU of every order, so a large page writes
                                                // one full SKU dump per order.
                                                var allFields = string.Join(", ", skuObj.Properties().Select(p => p.Name));
                                                _logger.LogInformation("抖音SKU对象所有字段: {AllKeys}", allFields);
                                                // 输出完整的SKU对象JSON
                                                _logger.LogInformation("抖音SKU对象完整内容: {SkuJson}", skuObj.ToString());
                                            }
                                            
                                            var productName = skuObj["product_name"]?.ToString() ?? "";
                                            var productPic = skuObj["product_pic"]?.ToString() ?? "";
                                            // A missing item_num counts as 0 and adds nothing to
                                            // ItemCount; a missing goods_price becomes 0.
                                            var itemNum = skuObj["item_num"]?.ToObject<int>() ?? 0;
                                            var goodsPrice = skuObj["goods_price"]?.ToObject<long>() ?? 0;
                                            
                                            // 提取规格信息
                                            var specList = new List<object>();
                                            var specToken = skuObj["spec"];
                                            // Only object entries of spec are kept, each reduced
                                            // to name and value with "" for missing parts. A
                                            // non-array spec yields an empty list.
                                            if (specToken is Newtonsoft.Json.Linq.JArray specArray)
                                            {
                                                foreach (var specItemToken in specArray)
                                                {
                                                    if (specItemToken is Newtonsoft.Json.Linq.JObject specObj)
                                                    {
                                                        specList.Add(new {
                                                            name = specObj["name"]?.ToString() ?? "",
                                                            value = specObj["value"]?.ToString() ?? ""
                                                        });
                                                    }
                                                }
                                            }
                                            
                                            // 提取 SKU ID：依次取 sku_id、out_sku_id、outer_sku_id、skuid、out_product_id 中第一个非空值
                                            var skuId = skuObj["sku_id"]?.ToString() ?? "";
                                            var outSkuId = skuObj["out_sku_id"]?.ToString() ?? "";
                                            var skuidCamel = skuObj["skuid"]?.ToString() ?? "";
                                            var outerSkuId = skuObj["outer_sku_id"]?.ToString() ?? "";
                                            // product_id is read for the log and the item object
                                            // only; it is not part of the fallback chain below.
                                            var productId = skuObj["product_id"]?.ToString() ?? "";
                                            var outProductId = skuObj["out_product_id"]?.ToString() ?? "";
                                            
                                            // The first non-empty value wins. Example: sku_id "",
                                            // out_sku_id "" and outer_sku_id "A1" give "A1", even
                                            // if skuid is also set. If all five are empty, the
                                            // result is "".
                                            var finalSkuId = !string.IsNullOrEmpty(skuId) ? skuId : 
                                                            !string.IsNullOrEmpty(outSkuId) ? outSkuId :
                                                            !string.IsNullOrEmpty(outerSkuId) ? outerSkuId :
                                                            !string.IsNullOrEmpty(skuidCamel) ? skuidCamel :
                                                            !string.IsNullOrEmpty(outProductId) ? outProductId :
                                                            "";
                                            
                                            _logger.LogInformation("SKU字段提取 - OrderId: {OrderId}, sku_id: {SkuId}, out_sku_id: {OutSkuId}, skuid: {Skuid}, outer_sku_id: {OuterSkuId}, product_id: {ProductId}, out_product_id: {OutProductId}, 最终使用: {FinalSkuId}", 
                                                order.OrderId, skuId, outSkuId, skuidCamel, outerSkuId, productId, outProductId, finalSkuId);
                                            
                                            // Some keys hold a different source field than their
                                            // name suggests. out_sku_id carries finalSkuId, and
                                            // outSkuId carries outer_sku_id; the raw out_sku_id
                                            // value appears only in the log above.
                                            productItems.Add(new {
                                                product_name = productName,
                                                product_pic = productPic,
                                                item_num = itemNum,
                                                goods_price = goodsPrice,
                                                spec = specList,
                                                sku_id = skuId,
                                                out_sku_id = finalSkuId,  // 使用选出的 SKU ID
                                                skuid = skuidCamel,
                                                outSkuId = outerSkuId,
                                                productId = productId,
                                                out_product_id = outProductId
                                            });
                                            
                                            // Quantities are summed across SKUs: SKUs with
                                            // item_num 2 and 3 give ItemCount 5.
                                            totalItemCount += itemNum;
                                            
                                            // 第一个商品作为主商品信息
                                            if (productItems.Count == 1)
                                            {
                                                order.ProductName = productName;
                                                order.ProductPic = productPic;
                                                order.ProductSpec = JsonConvert.SerializeObject(specList);
                                            }
                                        }
                                    }
                                    
                                    order.ItemCount = totalItemCount;
                                    // 将商品列表序列化为JSON存储
                                    order.ProductItems = JsonConvert.SerializeObject(productItems);
                                }

                                // Every object entry becomes an order, even when its address or
                                // SKU data is missing; entries that are not objects are skipped
                                // silently.
                                allOrders.Add(order);
                            }
                        }
                        
                        // 收集所有加密信息，用于后续批量解密
                        if (pageDecryptInfos.Count > 0)
                        {
                            allDecryptInfos.AddRange(pageDecryptInfos);
                        }

                        _logger.LogDebug("第 {Page} 页获取到 {Count} 个订单", page + 1, orderList.Count);
                        
                        // A page shorter than pageSize is taken as the last one. A full page
                        // advances page, and the next request may come back empty, which ends the
                        // loop at the empty-page check.
                        if (orderList.Count < pageSize)
                        {
                            hasMore = false;
                        }
                        else
                        {
                            page++;
                        }
                    }
                    else
                    {
                        // A missing or malformed order list ends paging; orders from earlier pages
                        // are kept.
                        _logger.LogWarning("第 {Page} 页订单列表为空或格式错误", page + 1);
                        hasMore = false;
                    }
                }
                else
                {
                    // A non-object data member also ends paging; orders already gathered are kept.
                    _logger.LogWarning("第 {Page} 页响应数据格式错误", page + 1);
                    hasMore = false;
                }
            }
            else
            {
                var subMsg = apiResponse.ContainsKey("sub_msg") ? apiResponse["sub_msg"]?.ToString() : "";
                _logger.LogWarning("第 {Page} 页订单查询失败: code={Code}, msg={Msg}, sub_msg={SubMsg}", 
                    page + 1, code, msg, subMsg);
                // Non-success codes do not throw; earlier pages' orders and their ciphers still go
                // through decryption below.
                hasMore = false;
            }
        }

        var pageQueryEndTime = DateTime.Now;
        var totalElapsed = (pageQueryEndTime - pageQueryStartTime).TotalSeconds;
        // The average divides by the number of requests sent, not the pages that returned orders;
        // with zero requests it logs "0.00" to avoid dividing by zero.
        _logger.LogInformation("分页查询完成，共查询 {TotalPages} 页，获取 {Count} 个订单，总耗时: {Elapsed} 秒，平均每页: {AvgElapsed} 秒", 
            totalPageQueries, allOrders.Count, totalElapsed.ToString("F2"), 
            totalPageQueries > 0 ? (totalElapsed / totalPageQueries).ToString("F2") : "0.00");
        
        // 统一批量解密所有订单的加密信息
        if (allDecryptInfos.Count > 0)
        {
            _logger.LogInformation("开始批量解密 {Count} 条加密信息", allDecryptInfos.Count);
            var decryptStartTime = DateTime.Now;
            // All ciphers from all pages go out in one batch request, up to three per order. If
            // decryption fails, the orders keep their plain or masked values.
            await DecryptOrderInfosAsync(allOrders, allDecryptInfos);
            var decryptElapsed = (DateTime.Now - decryptStartTime).TotalSeconds;
            _logger.LogInformation("批量解密完成，耗时: {Elapsed} 秒", decryptElapsed.ToString("F2"));
        }

        _logger.LogInformation("订单查询完成，总共获取到 {Count} 个订单", allOrders.Count);
        return allOrders;
    }

    /// <summary>
    /// 批量解密订单加密信息
    /// </summary>
    private async Task DecryptOrderInfosAsync(List<DouyinOrder> orders, List<(string orderId, string encryptReceiver, string encryptTel, string encryptDetail, string street)> decryptInfos)
    {
        // Every exception is caught and logged, so a decryption failure never fails the order
        // query; the affected fields keep their earlier values.
        try
        {
            // 构建批量解密请求
            var cipherInfos = new List<object>();
            
            // Each non-empty cipher becomes its own entry keyed by the order id. An order with
            // receiver and phone ciphers but no detail cipher adds two entries.
            foreach (var info in decryptInfos)
            {
                if (!string.IsNullOrEmpty(info.encryptReceiver))
                {
                    cipherInfos.Add(new { auth_id = info.orderId, cipher_text = info.encryptReceiver });
                }
                if (!string.IsNullOrEmpty(info.encryptTel))
                {
                    cipherInfos.Add(new { auth_id = info.orderId, cipher_text = info.encryptTel });
                }
                if (!string.IsNullOrEmpty(info.encryptDetail))
                {
                    cipherInfos.Add(new { auth_id = info.orderId, cipher_text = info.encryptDetail });
                }
            }
            
            // Nothing is sent when every queued tuple had only empty ciphers.
            if (cipherInfos.Count == 0)
            {
                return;
            }
            
            var requestBody = new SortedDictionary<string, object>
            {
                { "cipher_infos", cipherInfos }
            };
            var jsonString = JsonConvert.SerializeObject(requestBody, Formatting.None);

            // A new timestamp is taken here, separate from the one used for the paged order query.
            var timestamp = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            var request = new
            {
                app_key = _config.AppKey,
                access_token = _accessToken,
                method = "order.batchDecrypt",
                timestamp = timestamp,
                v = "2",
                param_json = jsonString
            };

            var sign = GenerateSign(request);
            var queryString = BuildQueryString(request, sign);

            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync($"/order/batchDecrypt?{queryString}", content);
            var responseContent = await response.Content.ReadAsStringAsync();

            var apiResponse = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseContent);
            // A null parse result returns without changes; invalid JSON throws and is caught by
            // the outer handler.
            if (apiResponse == null)
            {
                _logger.LogWarning("解密响应解析失败");
                return;
            }

            var code = apiResponse.ContainsKey("code") ? apiResponse["code"]?.ToString() : null;
            
            // On success, data.decrypt_infos must be an array; otherwise nothing is applied and
            // nothing is logged.
            if (code == "10000" && apiResponse.ContainsKey("data"))
            {
                var dataToken = apiResponse["data"];
                if (dataToken is Newtonsoft.Json.Linq.JObject dataObj)
                {
                    var decryptInfosToken = dataObj["decrypt_infos"];
                    if (decryptInfosToken is Newtonsoft.Json.Linq.JArray decryptInfosArray)
                    {
                        // 构建解密结果映射
                        var decryptResultMap = new Dictionary<string, Dictionary<string, string>>();
                        foreach (var item in decryptInfosArray)
                        {
                            if (item is Newtonsoft.Json.Linq.JObject infoObj)
                            {
                                var authId = infoObj["auth_id"]?.ToString() ?? "";
                                var cipherText = infoObj["cipher_text"]?.ToString() ?? "";
                                var decryptText = infoObj["decrypt_text"]?.ToString() ?? "";
                                
                                // Items with an empty auth_id or decrypt_text are dropped. A
                                // repeated cipher for the same order overwrites the earlier entry,
                                // so the last one wins.
                                if (!string.IsNullOrEmpty(authId) && !string.IsNullOrEmpty(decryptText))
                                {
                                    if (!decryptResultMap.ContainsKey(authId))
                                    {
                                        decryptResultMap[authId] = new Dictionary<string, string>();
                                    }
                                    
                                    // 根据密文类型判断是哪个字段
                                    // 通过匹配原始密文来判断
                                    decryptResultMap[authId][cipherText] = decryptText;
                                }
                            }
                        }
                        
                        // 更新订单的解密结果
                        foreach (var info in decryptInfos)
                        {
                            // A linear search for each tuple. If two orders share an id, only the
                            // first one in the list is updated.
                            var order = orders.FirstOrDefault(o => o.OrderId == info.orderId);
                            if (order != null && decryptResultMap.ContainsKey(info.orderId))
                            {
                                var decryptMap = decryptResultMap[info.orderId];
                                
                                // 收货人姓名
                                if (!string.IsNullOrEmpty(info.encryptReceiver) && decryptMap.ContainsKey(info.encryptReceiver))
                                {
                                    order.ReceiverName = decryptMap[info.encryptReceiver];
                                }
                                
                                // 收货人手机号
                                if (!string.IsNullOrEmpty(info.encryptTel) && decryptMap.ContainsKey(info.encryptTel))
                                {
                                    order.ReceiverPhone = decryptMap[info.encryptTel];
                                }
                                
                                // 收货地址
                                if (!string.IsNullOrEmpty(info.encryptDetail) && decryptMap.ContainsKey(info.encryptDetail))
                                {
                                    var detailAddress = decryptMap[info.encryptDetail];
                                    // The full address is rebuilt from the stored parts and the
                                    // decrypted detail in the same order as when the order was
                                    // parsed, replacing any masked detail.
                                    order.ReceiverAddress = $"{order.Province}{order.City}{order.District}{info.street}{detailAddress}";
                                }
                            }
                        }
                        
                        // The count is the number of items the response returned, not the number
                        // of fields actually applied to orders.
                        _logger.LogInformation("成功解密 {Count} 个加密字段", decryptInfosArray.Count);
                    }
                }
            }
            else
            {
                var msg = apiResponse.ContainsKey("msg") ? apiResponse["msg"]?.ToString() : "";
                var subMsg = apiResponse.ContainsKey("sub_msg") ? apiResponse["sub_msg"]?.ToString() : "";
                // A non-success code only logs; the orders keep their plain or masked values.
                _logger.LogWarning("解密失败: code={Code}, msg={Msg}, sub_msg={SubMsg}", code, msg, subMsg);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "解密过程出错");
        }
    }

    /// <summary>
    /// 创建顺丰运单
    /// </summary>
    /// <param name="orderId">订单号</param>
    /// <param name="receiverName">收货人姓名（已解密，如果未解密则可能是脱敏数据）</param>
    /// <param name="receiverPhone">收货人手机号（已解密，如果未解密则可能是脱敏数据）</param>
    /// <param name="receiverAddress">收货人详细地址</param>
    /// <param name="province">省份</param>
    /// <param name="city">城市</param>
    /// <param name="district">区县</param>
    /// <param name="productName">商品名称</param>
    /// <param name="itemCount">商品数量</param>
    /// <param name="encryptReceiver">加密的收货人姓名（如果已加密，优先使用）</param>
    /// <param name="encryptTel">加密的收货人手机号（如果已加密，优先使用）</param>
    /// <param name="encryptDetail">加密的详细地址（如果已加密，优先使用）</param>
    /// <param name="street">街道</param>
    /// <returns>运单号</returns>
    public async Task<string?> CreateSFWaybillAsync(string orderId, string? receiverName, string? receiverPhone, 
        string receiverAddress, string? province, string? city, string? district, string? productName, int itemCount,
        string? encryptReceiver = null, string? encryptTel = null, string? encryptDetail = null, string? street = null)
    {
        // Every exception thrown in this block, including the validation throws below, is logged
        // once more and rethrown, so one failure can produce two log entries.
        try
        {
            // _config is assigned in the constructor; if it is null, this throws, and the catch
            // below logs and rethrows.
            if (_config == null)
            {
                _logger.LogError("DouyinConfig 配置为空，创建运单失败");
                throw new Exception("DouyinConfig 配置为空，请检查 appsettings.json 配置");
            }

            await EnsureAccessTokenAsync();

            // A missing token returns null. Every other failure in this method throws, so callers
            // must handle both outcomes.
            if (string.IsNullOrEmpty(_accessToken))
            {
                _logger.LogError("无法获取 Access Token，创建运单失败");
                return null;
            }

            var timestamp = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            
            // 处理手机号：保留11位手机号码，允许脱敏数据（中间有星号）
            var cleanPhone = "";
            var isPhoneDesensitized = false;
            // The phone is checked before the cipher choice below. A plain phone that fails the
            // 11-digit rule throws even when encryptTel is supplied.
            if (!string.IsNullOrEmpty(receiverPhone))
            {
                // 如果包含星号，说明是脱敏数据，直接使用（保留星号）
                if (receiverPhone.Contains("*"))
                {
                    _logger.LogDebug("手机号被脱敏: {Phone}", receiverPhone);
                    isPhoneDesensitized = true;
                    cleanPhone = receiverPhone; // 脱敏数据直接使用，不做提取
                }
                else
                {
                    // 非脱敏数据，提取数字部分
                    cleanPhone = new string(receiverPhone.Where(char.IsDigit).ToArray());
                    
                    // 如果长度大于11，尝试去掉国家代码（如86）
                    if (cleanPhone.StartsWith("86") && cleanPhone.Length > 11)
                    {
                        cleanPhone = cleanPhone.Substring(2);
                    }
                    
                    // 验证手机号格式（必须是11位）
                    if (cleanPhone.Length != 11)
                    {
                        _logger.LogWarning("手机号格式异常: 原始={Original}, 清理后={Cleaned}, 长度={Length}", 
                            receiverPhone, cleanPhone, cleanPhone.Length);
                        // 抛出异常，让调用方知道问题
                        throw new Exception($"手机号格式错误: 清理后的手机号长度为 {cleanPhone.Length}，应为 11 位。原始手机号: {receiverPhone}");
                    }
                }
            }
            else
            {
                // 如果手机号为空，允许继续（可能只有订单ID）
                _logger.LogDebug("收货人手机号为空，尝试仅使用订单ID创建运单");
                // An empty phone is allowed; the contact then gets no mobile or phone fields.
                cleanPhone = "";
            }

            _logger.LogDebug("手机号处理: 原始={Original}, 处理后={Cleaned}, 是否脱敏={IsDesensitized}", 
                receiverPhone, cleanPhone, isPhoneDesensitized);

            // 从receiverAddress中提取街道信息
            string? correctedStreet = null;
            // By default the whole receiver address is the detail. It is shortened only when a
            // street or town segment is found below.
            string remainingAddress = receiverAddress ?? "";
            
            if (!string.IsNullOrEmpty(receiverAddress))
            {
                var addressParts = receiverAddress.Split(new[] { "省", "市", "区", "县", "镇", "街道", "路", "街" }, StringSplitOptions.RemoveEmptyEntries);
                if (addressParts.Length > 0)
                {
                    // The first "街道" must sit after position 0. Its street name is the text after
                    // the last 区, 县 or 市 before it. Example: "XX区YY街道ZZ路1号" gives correctedStreet
                    // "YY街道" and remainingAddress "ZZ路1号".
                    var streetEndIndex = receiverAddress.IndexOf("街道");
                    if (streetEndIndex > 0)
                    {
                        var beforeStreet = receiverAddress.Substring(0, streetEndIndex);
                        var streetName = beforeStreet.Split(new[] { "区", "县", "市" }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                        if (!string.IsNullOrEmpty(streetName))
                        {
                            correctedStreet = streetName + "街道";
                            // "街道" is two characters, hence the +2. The remainder is trimmed of
                            // surrounding whitespace.
                            remainingAddress = receiverAddress.Substring(streetEndIndex + 2).Trim();
                        }
                    }
                    else
                    {
                        // "镇" is tried only when no "街道" is found, using the same last-区/县/市 rule.
                        // The search starts after the province, city and district, so a "镇" in their
                        // names (镇江市) is skipped. "镇" is one character, so the remainder starts one
                        // position after it.
                        var regionPrefix = $"{province}{city}{district}";
                        var townEndIndex = receiverAddress.IndexOf("镇", receiverAddress.StartsWith(regionPrefix) ? regionPrefix.Length : 0);
                        if (townEndIndex > 0)
                        {
                            // Example: "XX县YY镇ZZ村" gives correctedStreet "YY镇" and
                            // remainingAddress "ZZ村". If the text before the town has no 区, 县 or
                            // 市, the whole prefix becomes the town name.
                            var beforeTown = receiverAddress.Substring(0, townEndIndex);
                            var townName = beforeTown.Split(new[] { "区", "县", "市" }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                            if (!string.IsNullOrEmpty(townName))
                            {
                                correctedStreet = townName + "镇";
                                remainingAddress = receiverAddress.Substring(townEndIndex + 1).Trim();
                            }
                        }
                    }
                }
            }

            // 构建地址详细信息
            var detailAddress = "";
            // An encrypted detail takes precedence, so the remainder found above is then dropped
            // and only the street split affects the request.
            if (!string.IsNullOrEmpty(encryptDetail))
            {
                // 使用加密的地址详情（抖音可以解密）
                detailAddress = encryptDetail;
                _logger.LogDebug("使用密文地址详情创建运单");
            }
            else
            {
                // 使用明文地址详情
                detailAddress = remainingAddress ?? "";
                _logger.LogDebug("使用明文地址详情创建运单: {DetailAddress}", detailAddress);
            }

            // 收件人联系方式
            var requestParams = new SortedDictionary<string, object>();

            // 收件人姓名处理：优先使用加密的密文，否则使用明文
            var nameText = "";  // 用于请求的最终姓名
            // Ciphertext takes precedence over plaintext. A null receiverName with no cipher sends
            // an empty name; the name key is always present.
            if (!string.IsNullOrEmpty(encryptReceiver))
            {
                // 使用加密的收货人姓名（抖音可以解密）
                nameText = encryptReceiver;
                _logger.LogDebug("使用密文姓名创建运单");
            }
            else
            {
                // 使用明文收货人姓名
                nameText = receiverName ?? "";
                _logger.LogDebug("使用明文姓名创建运单: {Name}", nameText);
            }
            requestParams["name"] = nameText;

            // 收件人手机号处理：优先使用加密的密文，否则使用明文
            // 手机号存在时才添加
            var phoneText = "";  // 用于请求的最终手机号
            // encryptTel takes precedence over the cleaned plain phone. A masked phone containing
            // "*" also reaches this point as cleanPhone and is sent when no cipher exists.
            if (!string.IsNullOrEmpty(encryptTel))
            {
                // 使用加密的收货人手机号（抖音可以解密）
                phoneText = encryptTel;
                _logger.LogDebug("使用密文手机号创建运单");
            }
            else if (!string.IsNullOrEmpty(cleanPhone))
            {
                // 使用明文收货人手机号
                phoneText = cleanPhone;
                _logger.LogDebug("使用明文手机号创建运单: {Phone}", phoneText);
            }
            
            // The same value is written to both mobile and phone, and both are omitted together
            // when no phone is available.
            if (!string.IsNullOrEmpty(phoneText))
            {
                requestParams["mobile"] = phoneText;  // 手机号
                requestParams["phone"] = phoneText;   // 手机号（兼容）
            }
            else
            {
                _logger.LogDebug("手机号为空，不添加mobile和phone字段，抖音将根据订单ID关联订单信息");
            }

            // street_name uses the street found in the address first, then the street argument,
            // then "". Null province, city or district become "".
            var receiverInfo = new SortedDictionary<string, object>
            {
                { "address", new SortedDictionary<string, object>
                    {
                        { "country_code", "CHN" },
                        { "detail_address", detailAddress },
                        { "district_name", district ?? "" },
                        { "province_name", province ?? "" },
                        { "city_name", city ?? "" },
                        { "street_name", correctedStreet ?? street ?? "" }  // 必须提供街道
                    }
                },
                { "contact", requestParams }  // 使用处理后的 requestParams
            };

            // A non-positive itemCount is sent as 1, a null productName as "商品", and every item is
            // sent as 500 grams.
            var itemsList = new SortedDictionary<string, object>
            {
                { "item_count", itemCount > 0 ? itemCount : 1 },
                { "item_name", productName ?? "商品" },
                { "item_weight", 500 }  // 单位为克
            };

            // 构建订单信息：pack_id（包裹号）取订单号前15位
            var packId = orderId.Length > 15 ? orderId.Substring(0, 15) : orderId;  // 截取前15位作为包裹号
            // packId is the first 15 characters of the order id; a 19-character id gives its first
            // 15, and a shorter id is used whole. total_weight is sent as the string "500", while
            // item_weight is the number 500.
            var orderInfo = new SortedDictionary<string, object>
            {
                { "is_sign_back", 0 },
                { "items", new List<object> { itemsList } },
                { "order_id", orderId },  // 直接使用原始订单号
                { "pack_id", packId },
                { "pay_method", 1 },
                { "receiver_info", receiverInfo },
                { "total_weight", "500" }
            };

            // 从配置中获取发送者地址信息
            // 【重要】SenderAddress 应该只包含详细地址（街道/门牌号），不应包含省市区
            // 省市区应该通过 SenderProvince、SenderCity、SenderDistrict、SenderStreet 单独设置
            var senderDetailAddress = _config.SenderAddress ?? "发货地址";
            // Missing sender fields become "" here, but a missing SenderAddress falls back to
            // "发货地址" in the line above.
            var senderProvince = _config.SenderProvince ?? "";
            var senderCity = _config.SenderCity ?? "";
            var senderDistrict = _config.SenderDistrict ?? "";
            var senderStreet = _config.SenderStreet ?? "";
            
            // 验证 senderDetailAddress 是否包含省市区（这是配置错误）
            if (!string.IsNullOrEmpty(senderDetailAddress) && !string.IsNullOrEmpty(senderProvince))
            {
                // Cleanup runs only when the address starts with the province. The city, district
                // and street prefixes are then stripped in that order, each only if it is next.
                // Example: "P省C市D区S街道No.1" with matching settings gives "No.1"; an address
                // starting with the city but not the province is left unchanged.
                if (senderDetailAddress.StartsWith(senderProvince))
                {
                    // 如果地址以省份开头，说明配置错误，尝试清理
                    senderDetailAddress = senderDetailAddress.Substring(senderProvince.Length).TrimStart();
                    if (!string.IsNullOrEmpty(senderCity) && senderDetailAddress.StartsWith(senderCity))
                    {
                        senderDetailAddress = senderDetailAddress.Substring(senderCity.Length).TrimStart();
                    }
                    if (!string.IsNullOrEmpty(senderDistrict) && senderDetailAddress.StartsWith(senderDistrict))
                    {
                        senderDetailAddress = senderDetailAddress.Substring(senderDistrict.Length).TrimStart();
                    }
                    if (!string.IsNullOrEmpty(senderStreet) && senderDetailAddress.StartsWith(senderStreet))
                    {
                        senderDetailAddress = senderDetailAddress.Substring(senderStreet.Length).TrimStart();
                    }
                    _logger.LogWarning("检测到 SenderAddress 包含省市区信息，已自动清理。原始: {Original}, 清理后: {Cleaned}", 
                        _config.SenderAddress, senderDetailAddress);
                }
            }

            // The sender phone falls back to a fixed number when not configured, and the same
            // value fills both mobile and phone.
            var senderInfo = new SortedDictionary<string, object>
            {
                { "address", new SortedDictionary<string, object>
                    {
                        { "country_code", "CHN" },
                        { "detail_address", senderDetailAddress },
                        { "district_name", senderDistrict },
                        { "province_name", senderProvince },
                        { "city_name", senderCity },
                        { "street_name", senderStreet }  // 发货地址的街道
                    }
                },
                { "contact", new SortedDictionary<string, object>
                    {
                        { "mobile", _config.SenderPhone ?? "13800138000" },
                        { "name", _config.SenderName ?? "发货人" },
                        { "phone", _config.SenderPhone ?? "13800138000" }
                    }
                }
            };

            // This concatenation exists only for the log. The request sends the address parts as
            // separate fields.
            var fullSenderAddress = $"{senderProvince}{senderCity}{senderDistrict}{senderStreet}{senderDetailAddress}";
            _logger.LogInformation("发货地址信息 - 省: {Province}, 市: {City}, 区: {District}, 街道: {Street}, 详细地址: {Detail}, 完整地址: {Full}",
                senderProvince, senderCity, senderDistrict, senderStreet, senderDetailAddress, fullSenderAddress);

            // The courier code is fixed, and exactly one order is sent per call.
            var requestBody = new SortedDictionary<string, object>
            {
                { "logistics_code", "shunfeng" },
                { "order_infos", new List<object> { orderInfo } },
                { "sender_info", senderInfo }
            };
            var jsonString = JsonConvert.SerializeObject(requestBody, Formatting.None);
            
            // 记录请求参数以便调试（包括收货人信息）
            _logger.LogDebug("创建运单请求参数: {ParamJson}", jsonString);

            // Same signed shape as the other calls, with the waybill method name; the body and the
            // signed param_json are the same jsonString.
            var request = new
            {
                app_key = _config.AppKey,
                access_token = _accessToken,
                method = "logistics.newCreateOrder",
                timestamp = timestamp,
                v = "2",
                param_json = jsonString
            };

            var sign = GenerateSign(request);
            var queryString = BuildQueryString(request, sign);

            _logger.LogDebug("调用抖音创建顺丰运单接口: OrderId={OrderId}", orderId);

            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync($"/logistics/newCreateOrder?{queryString}", content);
            var responseContent = await response.Content.ReadAsStringAsync();
            
            _logger.LogDebug("抖音创建运单响应: {Content}", responseContent);

            var apiResponse = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseContent);
            // A null parse result returns null, like the missing token. Invalid JSON throws and
            // reaches the catch below.
            if (apiResponse == null)
            {
                _logger.LogError("创建运单响应解析失败");
                return null;
            }

            var code = apiResponse.ContainsKey("code") ? apiResponse["code"]?.ToString() : null;
            var msg = apiResponse.ContainsKey("msg") ? apiResponse["msg"]?.ToString() : "";

            // 尝试从 data.ebill_infos[0].track_no 获取运单号
            if (code == "10000" && apiResponse.ContainsKey("data"))
            {
                var dataToken = apiResponse["data"];
                if (dataToken is Newtonsoft.Json.Linq.JObject dataObj)
                {
                    string? trackNo = null;
                    
                    // 路径1: data.ebill_infos[0].track_no (抖音新运单号)
                    var ebillInfos = dataObj["ebill_infos"];
                    if (ebillInfos is Newtonsoft.Json.Linq.JArray ebillArray && ebillArray.Count > 0)
                    {
                        var ebillToken = ebillArray[0];
                        if (ebillToken is Newtonsoft.Json.Linq.JObject ebillObj)
                        {
                            trackNo = ebillObj["track_no"]?.ToString();
                        }
                    }
                    
                    if (!string.IsNullOrEmpty(trackNo))
                    {
                        _logger.LogInformation("通过抖音接口创建运单成功: OrderId={OrderId}, WaybillNo={WaybillNo}", 
                            orderId, trackNo);
                        return trackNo;
                    }
                    
                    // A success code without a tracking number does not return. It falls through
                    // to the error handling below and ends in one of the throws.
                    _logger.LogWarning("创建运单响应中未找到运单号: OrderId={OrderId}", orderId);
                }
            }

            // 处理错误响应
            var subMsg = apiResponse.ContainsKey("sub_msg") ? apiResponse["sub_msg"]?.ToString() : "";
            
            // 检查是否有详细的错误信息
            if (apiResponse.ContainsKey("data"))
            {
                var dataToken = apiResponse["data"];
                if (dataToken is Newtonsoft.Json.Linq.JObject dataObj)
                {
                    var errInfosToken = dataObj["err_infos"];
                    if (errInfosToken is Newtonsoft.Json.Linq.JArray errInfosArray && errInfosArray.Count > 0)
                    {
                        var errInfo = errInfosArray[0];
                        if (errInfo is Newtonsoft.Json.Linq.JObject errInfoObj)
                        {
                            var errCode = errInfoObj["err_code"]?.ToString();
                            var errMsg = errInfoObj["err_msg"]?.ToString();
                            
                            _logger.LogError("创建运单失败: OrderId={OrderId}, ErrCode={ErrCode}, ErrMsg={ErrMsg}", 
                                orderId, errCode, errMsg);
                            
                            // 特殊处理：手机号格式错误
                            if (errCode == "4006")
                            {
                                throw new Exception($"收件人手机号格式错误: {errMsg}");
                            }
                            
                            // 特殊处理：发货地址未开通
                            if (errCode == "14023" || (subMsg != null && subMsg.Contains("14023")))
                            {
                                // 构建完整的发货地址信息（清理后的 detailAddress + 省市区街道）
                                var senderDetailAddressForError = _config?.SenderAddress ?? "";
                                if (!string.IsNullOrEmpty(senderDetailAddressForError))
                                {
                                    if (!string.IsNullOrEmpty(_config?.SenderProvince) && senderDetailAddressForError.StartsWith(_config.SenderProvince))
                                    {
                                        senderDetailAddressForError = senderDetailAddressForError.Substring(_config.SenderProvince.Length).TrimStart();
                                        if (!string.IsNullOrEmpty(_config?.SenderCity) && senderDetailAddressForError.StartsWith(_config.SenderCity))
                                        {
                                            senderDetailAddressForError = senderDetailAddressForError.Substring(_config.SenderCity.Length).TrimStart();
                                        }
                                        if (!string.IsNullOrEmpty(_config?.SenderDistrict) && senderDetailAddressForError.StartsWith(_config.SenderDistrict))
                                        {
                                            senderDetailAddressForError = senderDetailAddressForError.Substring(_config.SenderDistrict.Length).TrimStart();
                                        }
                                        if (!string.IsNullOrEmpty(_config?.SenderStreet) && senderDetailAddressForError.StartsWith(_config.SenderStreet))
                                        {
                                            senderDetailAddressForError = senderDetailAddressForError.Substring(_config.SenderStreet.Length).TrimStart();
                                        }
                                    }
                                }
                                var fullSenderAddressForError = $"{_config?.SenderProvince ?? ""}{_config?.SenderCity ?? ""}{_config?.SenderDistrict ?? ""}{_config?.SenderStreet ?? ""}{senderDetailAddressForError}";
                                throw new Exception($"发货地址未开通电子面单服务。\n当前发货地址: {fullSenderAddressForError}\n" +
                                    $"请在抖音后台开通电子面单服务，并确保发货地址与开通时填写的地址完全一致（包括省市区、街道和详细地址）。");
                            }
                            
                            // Any other err_code throws with its message and code.
                            throw new Exception($"创建运单失败: {errMsg} (错误码: {errCode})");
                        }
                    }
                }
            }
            
            // 检查 sub_msg 是否包含发货地址未开通的错误
            if (subMsg != null && subMsg.Contains("14023"))
            {
                // 构建完整的发货地址信息（清理后的 detailAddress + 省市区街道）
                var senderDetailAddressForError = _config?.SenderAddress ?? "";
                if (!string.IsNullOrEmpty(senderDetailAddressForError))
                {
                    if (!string.IsNullOrEmpty(_config?.SenderProvince) && senderDetailAddressForError.StartsWith(_config.SenderProvince))
                    {
                        senderDetailAddressForError = senderDetailAddressForError.Substring(_config.SenderProvince.Length).TrimStart();
                        if (!string.IsNullOrEmpty(_config?.SenderCity) && senderDetailAddressForError.StartsWith(_config.SenderCity))
                        {
                            senderDetailAddressForError = senderDetailAddressForError.Substring(_config.SenderCity.Length).TrimStart();
                        }
                        if (!string.IsNullOrEmpty(_config?.SenderDistrict) && senderDetailAddressForError.StartsWith(_config.SenderDistrict))
                        {
                            senderDetailAddressForError = senderDetailAddressForError.Substring(_config.SenderDistrict.Length).TrimStart();
                        }
                        if (!string.IsNullOrEmpty(_config?.SenderStreet) && senderDetailAddressForError.StartsWith(_config.SenderStreet))
                        {
                            senderDetailAddressForError = senderDetailAddressForError.Substring(_config.SenderStreet.Length).TrimStart();
                        }
                    }
                }
                var fullSenderAddressForError = $"{_config?.SenderProvince ?? ""}{_config?.SenderCity ?? ""}{_config?.SenderDistrict ?? ""}{_config?.SenderStreet ?? ""}{senderDetailAddressForError}";
                throw new Exception($"发货地址未开通电子面单服务。\n当前发货地址: {fullSenderAddressForError}\n" +
                    $"请在抖音后台开通电子面单服务，并确保发货地址与开通时填写的地址完全一致（包括省市区、街道和详细地址）。");
            }
            
            // The final fallback for every remaining failure. code is null when the response had
            // none, so the message then shows an empty code.
            _logger.LogError("创建运单失败: OrderId={OrderId}, Code={Code}, Msg={Msg}, SubMsg={SubMsg}", 
                orderId, code, msg, subMsg);
            throw new Exception($"创建运单失败: {msg} (错误码: {code})");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "创建运单异常: OrderId={OrderId}", orderId);
            // throw; keeps the original stack trace. Callers receive the specific messages built
            // above.
            throw; // 重新抛出异常，让调用方能够捕获并显示详细错误
        }
    }

    /// <summary>
    /// 上传运单号到抖音平台（自动发货）
    /// </summary>
    public async Task<bool> UploadTrackingNumberAsync(string orderId, string trackingNumber)
    {
        try
        {
            // No empty-token check follows here, unlike the other public methods; the request is
            // sent with whatever _accessToken holds, possibly null, which gives an empty
            // access_token in the query.
            await EnsureAccessTokenAsync();

            var timestamp = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            // company_code is fixed, and the tracking number travels in logistics_code; the sorted
            // keys serialize as company_code, logistics_code, order_id.
            var requestParams = new SortedDictionary<string, object>
            {
                { "company_code", "shunfeng" },
                { "logistics_code", trackingNumber },  // 使用 logistics_code 而不是 tracking_number
                { "order_id", orderId }
            };

            var jsonString = JsonConvert.SerializeObject(requestParams, Formatting.None);
            
            _logger.LogInformation("上传运单号到抖音平台: OrderId={OrderId}, TrackingNumber={TrackingNumber}", orderId, trackingNumber);
            _logger.LogDebug("发货请求参数: {ParamJson}", jsonString);
            
            var request = new
            {
                app_key = _config.AppKey,
                access_token = _accessToken,
                method = "order.logisticsAdd",
                timestamp = timestamp,
                v = "2",
                param_json = jsonString
            };

            var sign = GenerateSign(request);
            var queryString = BuildQueryString(request, sign);

            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync($"/order/logisticsAdd?{queryString}", content);
            var responseContent = await response.Content.ReadAsStringAsync();
            
            _logger.LogDebug("抖音发货接口响应: {Content}", responseContent);
            
            // 记录完整响应内容（用于排查问题）
            _logger.LogInformation("📋 发货接口完整响应内容: {Content}", responseContent);

            var apiResponse = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseContent);
            if (apiResponse == null)
            {
                _logger.LogError("发货接口响应解析失败: OrderId={OrderId}, Response={Response}", orderId, responseContent);
                return false;
            }

            // 抖音的响应格式：{"code":10000,"msg":"ok"} 或 {"code":"10000","msg":"ok"} 表示成功
            long code = 0;
            if (apiResponse.ContainsKey("code"))
            {
                var codeObj = apiResponse["code"];
                if (codeObj is long longCode)
                {
                    code = longCode;
                }
                else if (codeObj is int intCode)
                {
                    code = intCode;
                }
                else if (long.TryParse(apiResponse["code"]?.ToString(), out var parsedCode))
                {
                    code = parsedCode;
                }
            }
            
            var msg = apiResponse.ContainsKey("msg") ? apiResponse["msg"]?.ToString() ?? "" : "";
            var subCode = apiResponse.ContainsKey("sub_code") ? apiResponse["sub_code"]?.ToString() ?? "" : "";
            var subMsg = apiResponse.ContainsKey("sub_msg") ? apiResponse["sub_msg"]?.ToString() ?? "" : "";

            // code=10000 表示成功
            if (code == 10000)
            {
                _logger.LogInformation("✅ 发货成功: OrderId={OrderId}, TrackingNumber={TrackingNumber}, Msg={Msg}", 
                    orderId, trackingNumber, msg);
                return true;
            }
            else
            {
                _logger.LogError("❌ 发货失败: OrderId={OrderId}, Code={Code}, Msg={Msg}, SubCode={SubCode}, SubMsg={SubMsg}", 
                    orderId, code, msg, subCode, subMsg);
                return false;
            }
        }
        catch (Exception ex)
        {
            // Every exception becomes false, so this method never throws, unlike
            // CreateSFWaybillAsync.
            _logger.LogError(ex, "上传运单号异常: OrderId={OrderId}, TrackingNumber={TrackingNumber}", orderId, trackingNumber);
            return false;
        }
    }

    /// <summary>
    /// 生成签名
    /// </summary>
    private string GenerateSign(object request)
    {
        // 【重要】抖音API要求 param_json 必须使用 Json.stringify 格式化（无空格）
        // 签名必须使用格式化后的 param_json 字符串，而不是原始对象
        dynamic req = request;
        // dynamic binds at runtime, so a request object missing any of these properties throws a
        // RuntimeBinderException here. The keys appear in sorted order with access_token left out,
        // and v is fixed as "2". Example: app_key "K", method "M", param_json "{}", timestamp "T"
        // give "app_keyKmethodMparam_json{}timestampTv2".
        string signString = $"app_key{req.app_key}method{req.method}param_json{req.param_json.ToString()}timestamp{req.timestamp}v2";
        // The signed text is the app secret, then the key-value string, then the app secret again.
        var secretString = _config.AppSecret + signString + _config.AppSecret;

        // HMAC-SHA256 keyed with the UTF-8 bytes of the same secret, computed over the wrapped
        // string.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_config.AppSecret));
        var hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(secretString));
        // The 32-byte hash becomes 64 lowercase hex characters once BitConverter's dashes are
        // removed.
        return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
    }

    /// <summary>
    /// 构建查询字符串
    /// </summary>
    private string BuildQueryString(object request, string sign)
    {
        // Reads the same anonymous request object through dynamic, so the property names must
        // match those used in GenerateSign.
        dynamic req = request;
        // Values are interpolated directly, and v is fixed at 2. sign_method names the HMAC-SHA256
        // scheme GenerateSign uses. A null or empty token gives "access_token=" with nothing after
        // it.
        return $"app_key={req.app_key}&method={req.method}&v=2&sign={sign}&timestamp={req.timestamp}&access_token={req.access_token}&sign_method=hmac-sha256";
    }
}
