/*
 * Exposes HTTP endpoints that obtain an access token from the open platform and hand it to
 * DouyinService through SetAccessToken. The authorize endpoint builds an authorization URL and
 * records its random state in a static set. The callback endpoint accepts that state once and
 * exchanges the code for a token. The get-token endpoint instead signs a token.create call with
 * the app credentials. ParseTokenResponse reads the several response shapes that call may return.
 * The set-token endpoint stores a token supplied by the client.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc;
using DouyinLogistics.API.Services;
using DouyinLogistics.API.Models;

namespace DouyinLogistics.API.Controllers;

/// <summary>
/// Routes resolve under api/auth; ApiController also validates models and binds parameters before
/// each action runs.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    // 已发出、尚未回调的授权 state（授权回调只接受其中之一，且只接受一次）
    private static readonly ConcurrentDictionary<string, byte> IssuedStates = new();
    /// <summary>
    /// One scoped or singleton instance per request; every successful path on this controller
    /// writes the token into it.
    /// </summary>
    private readonly DouyinService _douyinService;
    private readonly ILogger<AuthController> _logger;

    public AuthController(DouyinService douyinService, ILogger<AuthController> logger)
    {
        _douyinService = douyinService;
        _logger = logger;
    }

    /// <summary>
    /// 获取授权 URL
    /// </summary>
    [HttpGet("authorize")]
    public ActionResult GetAuthorizeUrl()
    {
        try
        {
            // The config is resolved per call from the request's service provider instead of the
            // constructor, so it is only needed when an action actually runs.
            var douyinConfig = HttpContext.RequestServices.GetRequiredService<DouyinConfig>();
            // A fresh GUID per call, so every issued URL carries its own state, which the callback
            // must present exactly once.
            var state = Guid.NewGuid().ToString();
            
            // 检查回调地址是否已配置
            if (douyinConfig.CallbackUrl.Contains("your-domain.com"))
            {
                // Returned while CallbackUrl still holds the placeholder host; this happens before
                // any state is stored, so no entry is added to IssuedStates.
                return BadRequest(new 
                { 
                    error = "回调地址未配置", 
                    message = "请在 appsettings.json 中配置正确的 CallbackUrl",
                    currentCallbackUrl = douyinConfig.CallbackUrl,
                    suggestion = "http://localhost:5070/api/auth/callback 或 https://your-actual-domain.com/api/auth/callback"
                });
            }
            
            // 直接构建授权 URL
            var encodedRedirectUri = Uri.EscapeDataString(douyinConfig.CallbackUrl);
            // 使用 ApiBaseUrl 作为授权地址
            var authorizeUrl = $"{douyinConfig.ApiBaseUrl}/authorize?app_key={douyinConfig.AppKey}&response_type=code&redirect_uri={encodedRedirectUri}&state={state}&scope=order";
            // The dictionary serves as a set, and the byte value is never read; entries leave it
            // only when a callback consumes them.
            IssuedStates[state] = 0;
            
            // Besides the built URL, the response echoes the state and callback so the caller can
            // compare them with the values registered on the platform.
            return Ok(new 
            { 
                authorizeUrl,
                state = state,
                callbackUrl = douyinConfig.CallbackUrl,
                alternativeUrls = new[]
                {
                    "https://fxg.jinritemai.com/authorize",
                    "https://openapi.jinritemai.com/authorize",
                    "https://open.douyin.com/platform/oauth/connect/"
                },
                note = "如果授权地址返回 404，请查看抖音开放平台文档确认正确的授权地址",
                tip = "请确保回调地址已在抖音开放平台配置，并且与 CallbackUrl 完全一致"
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取授权 URL 失败");
            return StatusCode(500, new { error = "获取授权 URL 失败", message = ex.Message });
        }
    }

    /// <summary>
    /// 授权回调处理（使用 code 换取 access_token）
    /// </summary>
    [HttpGet("callback")]
    public async Task<ActionResult> Callback([FromQuery] string code, [FromQuery] string state)
    {
        try
        {
            var douyinConfig = HttpContext.RequestServices.GetRequiredService<DouyinConfig>();
            
            // TryRemove checks and consumes the state in one atomic step, so when two callbacks
            // arrive with the same state, only the first one gets past this check, and any replay
            // is rejected with 400.
            if (!IssuedStates.TryRemove(state, out _))
            {
                return BadRequest(new { error = "state 无效", message = "授权回调的 state 不是本服务发出的或已使用，请重新获取授权 URL" });
            }
            
            // 使用 code 换取 access_token
            using var httpClient = new HttpClient();
            
            // This exchange posts a plain JSON body containing the secret and is unsigned, unlike
            // the signed token.create call in GetTokenByCredentials.
            var tokenUrl = $"{douyinConfig.ApiBaseUrl}/oauth2/access_token";
            var tokenRequest = new 
            { 
                app_key = douyinConfig.AppKey,
                app_secret = douyinConfig.AppSecret,
                grant_type = "authorization_code",
                code = code
            };
            
            // System.Text.Json serializes the anonymous object using its member names as-is, which
            // gives the snake_case keys app_key, grant_type and so on.
            var content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(tokenRequest),
                System.Text.Encoding.UTF8,
                "application/json"
            );

            var response = await httpClient.PostAsync(tokenUrl, content);
            var responseContent = await response.Content.ReadAsStringAsync();
            
            // Values come back as JsonElement, and ToString on a string element yields its raw
            // text; a body that is not valid JSON throws here and ends in the 500 branch.
            var result = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(responseContent);
            
            // Only a top-level access_token is recognised here; a token nested under data fails
            // this check and falls through to the 400 below.
            if (result != null && result.ContainsKey("access_token"))
            {
                var accessToken = result["access_token"]?.ToString();
                if (!string.IsNullOrEmpty(accessToken))
                {
                    // expires_in is passed as text and is null when the response lacks it.
                    _douyinService.SetAccessToken(accessToken, result.GetValueOrDefault("expires_in")?.ToString());
                    return Ok(new { message = "授权成功", accessToken });
                }
            }
            
            // Reached when the key is absent or the token is empty; the raw body is returned so
            // the platform's error is visible.
            return BadRequest(new { error = "获取 access_token 失败", response = responseContent });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "授权回调失败");
            return StatusCode(500, new { error = "授权回调失败", message = ex.Message });
        }
    }

    /// <summary>
    /// 通过 app_key 和 app_secret 直接获取 access_token（自研应用）
    /// </summary>
    [HttpPost("get-token")]
    public async Task<ActionResult> GetTokenByCredentials([FromQuery] long? shopId = null)
    {
        try
        {
            var douyinConfig = HttpContext.RequestServices.GetRequiredService<DouyinConfig>();
            
            // 根据抖音开放平台文档：https://op.jinritemai.com/docs/api-docs/162/1600
            // token/create 测试工具（自研应用）的请求格式：
            // 1. POST 请求到 token/create 接口（不需要参数名）
            // 2. HTTP Header: from=sdk, sdk-type=dotnet, sdk-version=doudian-sdk-dotnet-1.1.0
            // 3. HTTP Body: 只包含业务参数的 JSON（不包含 app_key、method 等）
            // 4. URL 查询参数: app_key, method, v, sign, timestamp, access_token, sign_method
            // 5. 签名计算: appSecret + "app_key" + appKey + "method" + method + "param_json" + paramJson + "timestamp" + timestamp + "v2" + appSecret
            // 6. v 参数值为 "2"（不是 "2.0"）
            using var httpClient = new HttpClient();
            // token/create is later passed as a relative URI, so it is resolved against this base
            // by standard URI rules: a base of host/x yields host/token/create, while host/x/
            // yields host/x/token/create.
            httpClient.BaseAddress = new Uri(douyinConfig.ApiBaseUrl);
            
            // 设置 SDK Header（必需）
            httpClient.DefaultRequestHeaders.Clear();
            // DefaultRequestHeaders applies to every request sent by this client, which here is
            // only the single token.create post.
            httpClient.DefaultRequestHeaders.Add("from", "sdk");
            httpClient.DefaultRequestHeaders.Add("sdk-type", "dotnet");
            httpClient.DefaultRequestHeaders.Add("sdk-version", "doudian-sdk-dotnet-1.1.0");
            httpClient.DefaultRequestHeaders.Add("x-open-no-old-err-code", "1");
            
            // 构建请求 URL - 使用相对路径，直接拼接到 ApiBaseUrl
            var apiMethodPath = "token/create";
            
            // method 参数名为 token.create（不是 token/create）
            var apiMethod = "token.create";
            
            // 构建业务参数 JSON
            // 根据官方文档 token/create 接口，请求参数包括：
            // - code: 授权码（授权流程需要，自选型应用可以不填）
            // - grant_type: 授权类型（必填）
            // - shop_id: 店铺ID（选填），自动匹配原则：当应用授权到此工具或者该应用为自选型时，必须填写对应的店铺ID，否则获取Token无法成功。
            // - service_id: 服务商类型店铺的第三方服务商id
            // - refresh_token: 刷新token（刷新 access_token 时使用）
            var paramObj = new SortedDictionary<string, object>
            {
                { "code", "" },  // 授权码，自选型应用可以不填
                { "grant_type", "authorization_self" },  // 自选型应用使用 authorization_self
                { "shop_id", shopId ?? douyinConfig.ShopId }
            };
            
            // SortedDictionary orders the keys ordinally, so the JSON is always code, grant_type,
            // shop_id; for shopId 123 it is
            // {"code":"","grant_type":"authorization_self","shop_id":123}. The same string is both
            // signed and sent as the body, so any change to its bytes must keep the two identical.
            var paramJson = Newtonsoft.Json.JsonConvert.SerializeObject(paramObj, Newtonsoft.Json.Formatting.None);
            
            // 生成时间戳，只到秒
            var timestamp = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            
            // 计算签名
            // 公式：appSecret + "app_key" + appKey + "method" + method + "param_json" + paramJson + "timestamp" + timestamp + "v2" + appSecret
            var paramPattern = $"app_key{douyinConfig.AppKey}method{apiMethod}param_json{paramJson}timestamp{timestamp}v2";
            // The secret wraps the pattern on both sides and is also the HMAC key below; the keys
            // inside paramPattern appear in alphabetical order, followed by the literal v2.
            var signPattern = douyinConfig.AppSecret + paramPattern + douyinConfig.AppSecret;
            
            // The key and the message are both encoded as UTF-8, so a non-ASCII secret or
            // param_json is signed over those bytes.
            using var hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(douyinConfig.AppSecret));
            var hashBytes = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(signPattern));
            // BitConverter gives uppercase pairs joined by dashes, for example 0xAB,0x01 becomes
            // AB-01; stripping the dashes and lowercasing gives ab01. A SHA-256 digest always ends
            // up as 64 hex characters.
            var sign = BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            
            _logger.LogInformation("签名计算 - paramPattern: {ParamPattern}", paramPattern);
            _logger.LogInformation("签名计算 - signPattern 长度: {Length}", signPattern.Length);
            _logger.LogInformation("签名计算 - sign: {Sign}", sign);
            
            // 构建查询参数
            var queryParams = new System.Collections.Specialized.NameValueCollection();
            // NameValueCollection keeps insertion order, and each key is added once, so AllKeys
            // below lists them in exactly this order, each with a single value.
            queryParams.Add("app_key", douyinConfig.AppKey);
            queryParams.Add("method", apiMethod);
            queryParams.Add("v", "2");
            queryParams.Add("sign", sign);
            queryParams.Add("timestamp", timestamp);
            queryParams.Add("access_token", "");
            queryParams.Add("sign_method", "hmac-sha256");

            // 构建完整的请求 URL - 参数格式（必须按照这个顺序）
            var queryString = string.Join("&", queryParams.AllKeys.Select(key => 
                $"{Uri.EscapeDataString(key)}={Uri.EscapeDataString(queryParams[key])}"));
            // An empty access_token still appears as access_token= because EscapeDataString of an
            // empty string is empty.
            var requestUrl = $"{apiMethodPath}?{queryString}";
            
            // 构建请求内容 - 只包含业务参数
            var paramContent = new StringContent(paramJson, System.Text.Encoding.UTF8, "application/json");

            // The HTTP status is not checked; the body is parsed whatever the status code is, so a
            // platform error body still reaches ParseTokenResponse.
            var response = await httpClient.PostAsync(requestUrl, paramContent);
            var responseContent = await response.Content.ReadAsStringAsync();
            
            _logger.LogInformation("获取 Token 请求: POST {Url}, Body: {Body}", requestUrl, paramJson);
            _logger.LogInformation("获取 Token 响应: {Response}", responseContent);
            
            // Any exception thrown while parsing propagates back into this method's try block and
            // becomes a 500.
            return ParseTokenResponse(responseContent);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取 Access Token 失败");
            return StatusCode(500, new { error = "获取 Access Token 失败", message = ex.Message });
        }
    }
    
    /// <summary>
    /// 解析 Token 响应（支持多种响应格式）
    /// </summary>
    private ActionResult ParseTokenResponse(string responseContent)
    {
        _logger.LogInformation("获取 Token 响应: {Response}", responseContent);
        
        // Newtonsoft maps nested objects to JObject and numbers to long, so a numeric code such as
        // 10000 still compares equal to the string "10000". An empty body yields null, while
        // malformed JSON throws.
        var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(responseContent);
        
        if (result == null)
        {
            return BadRequest(new { error = "获取 access_token 失败，响应为空", response = responseContent });
        }
        
        // 尝试解析 code 格式响应（标准格式）
        if (result.ContainsKey("code"))
        {
            var code = result["code"]?.ToString();
            // Shapes are tried in a fixed order: code, err_no, top-level access_token, then nested
            // data. A code of 10000 that has data but no usable token does not fail here; it falls
            // through to the later checks.
            if (code == "10000" && result.ContainsKey("data"))
            {
                var data = result["data"];
                if (data is Newtonsoft.Json.Linq.JObject dataObj)
                {
                    var accessToken = dataObj["access_token"]?.ToString();
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        _douyinService.SetAccessToken(accessToken, dataObj["expires_in"]?.ToString());
                        var refreshToken = dataObj["refresh_token"]?.ToString();
                        var expiresIn = dataObj["expires_in"]?.ToString();
                        var shopName = dataObj["shop_name"]?.ToString();
                        return Ok(new 
                        { 
                            message = "Access Token 获取成功",
                            accessToken = accessToken,
                            refreshToken = refreshToken,
                            expiresIn = expiresIn,
                            shopName = shopName
                        });
                    }
                }
            }
            else if (code != "0" && code != "200" && code != "10000")
            {
                // Reached for any code other than 0, 200 or 10000; those three codes without a
                // token continue to the following shapes.
                var msg = result.ContainsKey("msg") ? result["msg"]?.ToString() : "未知错误";
                var subMsg = result.ContainsKey("sub_msg") ? result["sub_msg"]?.ToString() : null;
                return BadRequest(new 
                { 
                    error = "获取 access_token 失败",
                    code = code,
                    msg = msg,
                    sub_msg = subMsg,
                    response = responseContent
                });
            }
        }
        
        // 尝试解析 err_no 格式响应
        if (result.ContainsKey("err_no"))
        {
            // A missing or null err_no value makes errNo null, which is not "0", so the request
            // fails in the else branch below.
            var errNo = result["err_no"]?.ToString();
            // Unlike the code branch, the else here also catches err_no 0 without data, so that
            // shape never reaches the later checks.
            if (errNo == "0" && result.ContainsKey("data"))
            {
                var data = result["data"];
                if (data is Newtonsoft.Json.Linq.JObject dataObj)
                {
                    var accessToken = dataObj["access_token"]?.ToString();
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        _douyinService.SetAccessToken(accessToken, dataObj["expires_in"]?.ToString());
                        return Ok(new { message = "Access Token 获取成功", accessToken = accessToken });
                    }
                }
            }
            else
            {
                // msg and sub_msg names mirror the code branch, but this shape reports its text
                // under err_tips.
                var errTips = result.ContainsKey("err_tips") ? result["err_tips"]?.ToString() : "未知错误";
                var subMsg = result.ContainsKey("sub_msg") ? result["sub_msg"]?.ToString() : null;
                return BadRequest(new 
                { 
                    error = "获取 access_token 失败",
                    err_no = errNo,
                    err_tips = errTips,
                    sub_msg = subMsg,
                    response = responseContent
                });
            }
        }
        
        // 尝试直接解析 access_token（可能响应格式不同）
        if (result.ContainsKey("access_token"))
        {
            // GetValueOrDefault and the ContainsKey check below both yield null when expires_in is
            // absent.
            var accessToken = result["access_token"]?.ToString();
            if (!string.IsNullOrEmpty(accessToken))
            {
                _douyinService.SetAccessToken(accessToken, result.GetValueOrDefault("expires_in")?.ToString());
                var expiresIn = result.ContainsKey("expires_in") ? result["expires_in"]?.ToString() : null;
                return Ok(new 
                { 
                    message = "Access Token 获取成功",
                    accessToken = accessToken,
                    expiresIn = expiresIn
                });
            }
        }
        
        // 尝试嵌套的 data 格式
        if (result.ContainsKey("data"))
        {
            // Only reached when neither code nor err_no produced a result, so this handles a bare
            // wrapper with data alone.
            var data = result["data"];
            if (data is Newtonsoft.Json.Linq.JObject dataObj)
            {
                var accessToken = dataObj["access_token"]?.ToString();
                if (!string.IsNullOrEmpty(accessToken))
                {
                    _douyinService.SetAccessToken(accessToken, dataObj["expires_in"]?.ToString());
                    return Ok(new { message = "Access Token 获取成功", accessToken = accessToken });
                }
            }
        }
        
        // 如果所有格式都不匹配，返回错误
        return BadRequest(new 
        { 
            error = "获取 access_token 失败，响应格式不符合预期", 
            response = responseContent,
            suggestion = "请查看抖音电商开放平台文档 https://op.jinritemai.com/docs/api-docs/162/1600 确认正确的响应格式"
        });
    }

    /// <summary>
    /// 手动设置 Access Token（用于测试）
    /// </summary>
    [HttpPost("set-token")]
    public ActionResult SetToken([FromBody] SetTokenRequest request)
    {
        try
        {
            // No expiry is passed, so the token is stored with whatever default SetAccessToken
            // applies; an empty string is forwarded unchanged.
            _douyinService.SetAccessToken(request.AccessToken);
            return Ok(new { message = "Access Token 设置成功" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "设置 Access Token 失败");
            return StatusCode(500, new { error = "设置 Access Token 失败", message = ex.Message });
        }
    }
}

/// <summary>
/// JSON body for set-token; a body that omits accessToken binds to the empty-string default.
/// </summary>
public class SetTokenRequest
{
    public string AccessToken { get; set; } = string.Empty;
}
