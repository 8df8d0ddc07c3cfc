// Stand-in for the Douyin open platform: signed API calls (token/create, order/searchList,
// order/batchDecrypt, logistics/newCreateOrder, order/logisticsAdd) and the OAuth authorize flow.
// State (orders, tokens, ciphertexts, codes) lives in memory, loaded from data.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIns;

public class DouyinPlatform
{
    private readonly DouyinData _data;
    private readonly DateTimeOffset _started = DateTimeOffset.Now;
    private readonly int _tokenLifetimeSeconds;
    private readonly Dictionary<string, DateTimeOffset> _tokens = new();
    private readonly HashSet<string> _codes = new();
    private readonly Dictionary<string, (string OrderId, string Plain)> _ciphers = new();
    private readonly Dictionary<(string OrderId, string Plain), string> _cipherOf = new();
    private long _trackingSerial = 1400000000000;

    public DouyinPlatform(DouyinData data, int tokenLifetimeSeconds)
    {
        _data = data;
        _tokenLifetimeSeconds = tokenLifetimeSeconds;
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/authorize", (string app_key, string redirect_uri, string? state) =>
        {
            if (app_key != _data.AppKey) return Results.BadRequest("app_key 无效");
            var code = Guid.NewGuid().ToString("N");
            lock (_codes) _codes.Add(code);
            var separator = redirect_uri.Contains('?') ? "&" : "?";
            return Results.Redirect($"{redirect_uri}{separator}code={code}&state={Uri.EscapeDataString(state ?? "")}");
        });

        app.MapPost("/oauth2/access_token", (JsonObject body) =>
        {
            var code = (string?)body["code"] ?? "";
            bool known;
            lock (_codes) known = _codes.Remove(code);
            if ((string?)body["app_key"] != _data.AppKey || (string?)body["app_secret"] != _data.AppSecret
                || (string?)body["grant_type"] != "authorization_code" || !known)
            {
                return Results.Json(new { error = "invalid_grant", error_description = "授权码无效或已使用" }, statusCode: 400);
            }
            return Results.Json(new { access_token = IssueToken(), expires_in = _tokenLifetimeSeconds, refresh_token = Guid.NewGuid().ToString("N") });
        });

        app.MapPost("/{group}/{name}", async (string group, string name, HttpRequest request) =>
        {
            var query = request.Query;
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            var method = query["method"].ToString();
            if (query["app_key"] != _data.AppKey || method != $"{group}.{name}")
                return Fail(40001, "app_key 或 method 无效");
            if (query["sign"] != Sign(method, body, query["timestamp"].ToString()))
                return Fail(40003, "签名校验失败");
            if (method != "token.create")
            {
                lock (_tokens)
                    if (!_tokens.TryGetValue(query["access_token"].ToString(), out var expires) || expires <= DateTimeOffset.Now)
                        return Fail(40004, "access_token 无效或已过期");
            }
            var param = JsonNode.Parse(body)?.AsObject() ?? new JsonObject();
            lock (_data)
            {
                return method switch
                {
                    "token.create" => TokenCreate(param),
                    "order.searchList" => SearchList(param),
                    "order.batchDecrypt" => BatchDecrypt(param),
                    "logistics.newCreateOrder" => NewCreateOrder(param),
                    "order.logisticsAdd" => LogisticsAdd(param),
                    _ => Fail(40002, $"不支持的方法: {method}")
                };
            }
        });
    }

    private string Sign(string method, string paramJson, string timestamp)
    {
        var text = $"{_data.AppSecret}app_key{_data.AppKey}method{method}param_json{paramJson}timestamp{timestamp}v2{_data.AppSecret}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_data.AppSecret));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    private static IResult Ok(object data) => Results.Json(new { code = 10000, msg = "success", data });

    private static IResult Fail(int code, string subMsg) =>
        Results.Json(new { code, msg = "调用失败", sub_code = $"isv.{code}", sub_msg = subMsg });

    private string IssueToken()
    {
        var token = Guid.NewGuid().ToString("N");
        lock (_tokens) _tokens[token] = DateTimeOffset.Now.AddSeconds(_tokenLifetimeSeconds);
        return token;
    }

    private IResult TokenCreate(JsonObject param)
    {
        if ((string?)param["grant_type"] != "authorization_self" || (long?)param["shop_id"] != _data.ShopId)
            return Fail(50002, "shop_id 与应用授权的店铺不符");
        return Ok(new { access_token = IssueToken(), expires_in = _tokenLifetimeSeconds, refresh_token = Guid.NewGuid().ToString("N"), shop_id = _data.ShopId, shop_name = _data.ShopName });
    }

    private string Cipher(string orderId, string plain)
    {
        if (!_cipherOf.TryGetValue((orderId, plain), out var cipher))
        {
            cipher = $"#{Guid.NewGuid():N}#";
            _cipherOf[(orderId, plain)] = cipher;
            _ciphers[cipher] = (orderId, plain);
        }
        return cipher;
    }

    private static string Mask(string text, int keepStart, int keepEnd) =>
        text.Length <= keepStart + keepEnd ? text : text[..keepStart] + new string('*', text.Length - keepStart - keepEnd) + text[^keepEnd..];

    private long CreateTime(DouyinOrderData order) => _started.AddHours(-order.CreatedHoursAgo).ToUnixTimeSeconds();

    private IResult SearchList(JsonObject param)
    {
        var start = (long?)param["create_time_start"] ?? 0;
        var page = (int?)param["page"] ?? 0;
        var size = (int?)param["size"] ?? 10;
        var matching = _data.Orders.Where(o => CreateTime(o) >= start).OrderByDescending(CreateTime).ToList();
        var list = matching.Skip(page * size).Take(size).Select(o => new
        {
            order_id = o.OrderId,
            order_status = o.OrderStatus,
            main_status = o.MainStatus,
            open_id = o.OpenId,
            create_time = CreateTime(o),
            pay_time = CreateTime(o) + 60,
            order_amount = o.OrderAmount,
            pay_amount = o.PayAmount,
            buyer_words = o.BuyerWords,
            seller_words = o.SellerWords,
            encrypt_post_receiver = Cipher(o.OrderId, o.Receiver),
            encrypt_post_tel = Cipher(o.OrderId, o.Tel),
            mask_post_receiver = Mask(o.Receiver, 1, 0),
            mask_post_tel = Mask(o.Tel, 3, 4),
            post_addr = new
            {
                province = new { name = o.Province },
                city = new { name = o.City },
                town = new { name = o.Town },
                street = new { name = o.Street },
                encrypt_detail = Cipher(o.OrderId, o.Detail)
            },
            mask_post_addr = new { detail = Mask(o.Detail, 2, 0) },
            logistics_info = o.TrackingNo == null ? Array.Empty<object>() : new object[] { new { tracking_no = o.TrackingNo, company = "shunfeng" } },
            sku_order_list = o.Skus.Select(s => new
            {
                product_name = s.ProductName,
                product_pic = s.ProductPic,
                item_num = s.ItemNum,
                goods_price = s.GoodsPrice,
                spec = s.Spec,
                sku_id = s.SkuId,
                product_id = s.ProductId,
                order_status = o.OrderStatus
            })
        }).ToList();
        return Ok(new { shop_order_list = list, total = matching.Count, page, size });
    }

    private IResult BatchDecrypt(JsonObject param)
    {
        var infos = (param["cipher_infos"]?.AsArray() ?? new JsonArray()).Select(info =>
        {
            var authId = (string?)info?["auth_id"] ?? "";
            var cipher = (string?)info?["cipher_text"] ?? "";
            var known = _ciphers.TryGetValue(cipher, out var entry) && entry.OrderId == authId;
            return new { auth_id = authId, cipher_text = cipher, decrypt_text = known ? entry.Plain : "", err_no = known ? 0 : 300008 };
        }).ToList();
        return Ok(new { decrypt_infos = infos });
    }

    private string Plain(string orderId, string? text) =>
        text != null && _ciphers.TryGetValue(text, out var entry) && entry.OrderId == orderId ? entry.Plain : text ?? "";

    private IResult NewCreateOrder(JsonObject param)
    {
        var sender = param["sender_info"]?["address"];
        var opened = _data.EbillAddress;
        var senderMatches = (string?)sender?["province_name"] == opened["province"] && (string?)sender?["city_name"] == opened["city"]
            && (string?)sender?["district_name"] == opened["district"] && (string?)sender?["street_name"] == opened["street"]
            && (string?)sender?["detail_address"] == opened["detail"];
        var ebills = new List<object>();
        var errors = new List<object>();
        foreach (var info in param["order_infos"]?.AsArray() ?? new JsonArray())
        {
            var orderId = (string?)info?["order_id"] ?? "";
            var order = _data.Orders.FirstOrDefault(o => o.OrderId == orderId);
            var contact = info?["receiver_info"]?["contact"];
            var street = (string?)info?["receiver_info"]?["address"]?["street_name"];
            var (code, message) =
                !senderMatches ? (14023, "发货地址未开通电子面单服务") :
                order == null ? (4001, "订单不存在") :
                string.IsNullOrEmpty(Plain(orderId, (string?)contact?["name"])) ? (4005, "收件人姓名不能为空") :
                !Regex.IsMatch(Plain(orderId, (string?)contact?["mobile"]), @"^1\d{10}$") ? (4006, "手机号格式不正确") :
                !string.IsNullOrEmpty(street) && street != order.Street ? (4007, $"收件人街道与订单地址不符: {street}") :
                (0, "");
            if (code != 0)
            {
                errors.Add(new { order_id = orderId, err_code = code, err_msg = message });
                continue;
            }
            ebills.Add(new { order_id = orderId, pack_id = (string?)info?["pack_id"], track_no = $"SF{++_trackingSerial}" });
        }
        return Ok(new { ebill_infos = ebills, err_infos = errors });
    }

    private IResult LogisticsAdd(JsonObject param)
    {
        var order = _data.Orders.FirstOrDefault(o => o.OrderId == (string?)param["order_id"]);
        var trackingNo = (string?)param["logistics_code"];
        if (order == null) return Fail(50002, "订单不存在");
        if (order.OrderStatus != 2) return Fail(50002, "订单当前状态不允许发货");
        if (string.IsNullOrEmpty(trackingNo)) return Fail(50002, "运单号不能为空");
        order.OrderStatus = 3;
        order.MainStatus = 3;
        order.TrackingNo = trackingNo;
        return Ok(new { });
    }
}
