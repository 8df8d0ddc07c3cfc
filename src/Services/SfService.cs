/*
 * Creates a courier waybill for one Order and returns its tracking number. CreateWaybillAsync
 * checks the credentials, builds an SfWaybillRequest from the fixed SenderConfig and the order's
 * receiver and product fields, then serializes and Base64-encodes it. GenerateSign signs it with a
 * millisecond timestamp, and the wrapped body is posted. Only a response with code A1000 and at
 * least one waybill entry yields a value; every other outcome throws. The HttpClient is built once
 * per service instance, with ApiBaseUrl as its base.
 */
using DouyinLogistics.API.Models;
using Newtonsoft.Json;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace DouyinLogistics.API.Services;

public class SfService
{
    private readonly SfConfig _config;
    private readonly SenderConfig _senderConfig;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Takes a fresh client from the factory and fixes its base address; an invalid ApiBaseUrl
    /// makes the Uri constructor throw here.
    /// </summary>
    public SfService(SfConfig config, SenderConfig senderConfig, IHttpClientFactory httpClientFactory)
    {
        _config = config;
        _senderConfig = senderConfig;
        _httpClient = httpClientFactory.CreateClient();
        _httpClient.BaseAddress = new Uri(_config.ApiBaseUrl);
    }

    public async Task<string> CreateWaybillAsync(Order order)
    {
        // The config checks also run inside this try, so every failure, including a missing
        // credential, is logged with its stack and then rethrown.
        try
        {
            // 验证配置
            if (string.IsNullOrEmpty(_config.CustomerCode) || _config.CustomerCode == "your_customer_code")
            {
                Console.WriteLine("❌ 顺丰配置不完整：CustomerCode 未配置");
                throw new Exception("顺丰配置不完整，请先配置 CustomerCode");
            }
            // CheckWord feeds the digest in GenerateSign, so an empty value, or one equal to this
            // literal, stops the call before any network request.
            if (string.IsNullOrEmpty(_config.CheckWord) || _config.CheckWord == "your_check_word")
            {
                Console.WriteLine("❌ 顺丰配置不完整：CheckWord 未配置");
                throw new Exception("顺丰配置不完整，请先配置 CheckWord");
            }

            Console.WriteLine($"开始创建运单，订单号: {order.OrderId}");

            // 构建运单 JSON（纯字段，不含签名）
            var waybillRequest = new SfWaybillRequest
            {
                OrderId = order.OrderId,
                JContact = new SfContact
                {
                    Contact = _senderConfig.Name,
                    Tel = _senderConfig.Phone,
                    Address = _senderConfig.Address,
                    Province = _senderConfig.Province,
                    City = _senderConfig.City,
                    County = _senderConfig.District
                },
                DContact = new SfContact
                {
                    Contact = order.ReceiverName,
                    Tel = order.ReceiverPhone,
                    Address = order.ReceiverAddress,
                    Province = order.Province,
                    City = order.City,
                    County = order.District
                },
                CargoDetails = new List<SfCargoDetail>
                {
                    new SfCargoDetail
                    {
                        // Each order becomes a single cargo line. A null ProductName falls back to
                        // the literal, and a null ItemCount gives Count 1. Weight is fixed at 0.5
                        // whatever the order holds.
                        Name = order.ProductName ?? "商品",
                        Count = order.ItemCount ?? 1,
                        Weight = 0.5m
                    }
                }
            };

            // 1. 将运单 JSON 序列化为字符串
            var msgData = JsonConvert.SerializeObject(waybillRequest);

            // 2. 生成时间戳（毫秒）
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();

            // 3. msgData 进行 Base64 编码
            var msgDataBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(msgData));

            // 4. 生成 msgDigest：
            //    base64( sha256( base64(msgData) + timestamp + checkWord ) )
            var msgDigest = GenerateSign(msgDataBase64, timestamp);

            // msgData is posted in its Base64 form, the same string that was signed, and one
            // timestamp string goes into both the body and the digest, so changing either input
            // alters the hash. Anonymous property names serialize exactly as written, so their
            // casing is part of the wire format. requestID is a new Guid on each call.
            var requestBody = new
            {
                partnerID = _config.CustomerCode,
                requestID = Guid.NewGuid().ToString(),
                serviceCode = "EXP_RECE_CREATE_ORDER",
                timestamp = timestamp,
                msgData = msgDataBase64,
                msgDigest = msgDigest
            };

            // 5. 将请求数据转换为JSON字符串作为请求主体
            var content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");

            Console.WriteLine($"调用顺丰API: {_config.ApiBaseUrl}/sf-express-service/sfexpressService");
            // The leading slash resolves the path from the host root, so any path segment in
            // ApiBaseUrl is dropped.
            var response = await _httpClient.PostAsync("/sf-express-service/sfexpressService", content);
            // The HTTP status is not inspected; the outcome rests only on the parsed body.
            var result = await response.Content.ReadAsStringAsync();

            Console.WriteLine($"顺丰API响应: {result}");

            // An empty body deserializes to null, and the null-conditional reads below then fall
            // through to the error path with the default message.
            var waybillResponse = JsonConvert.DeserializeObject<SfWaybillResponse>(result);

            if (waybillResponse?.ApiResultCode == "A1000")
            {
                if (waybillResponse.ApiResultData?.WaybillNoInfoList != null && waybillResponse.ApiResultData.WaybillNoInfoList.Count > 0)
                {
                    // Only the first waybill number is returned, even if the list holds several.
                    var waybillNo = waybillResponse.ApiResultData.WaybillNoInfoList[0].WaybillNo;
                    Console.WriteLine($"✅ 运单创建成功: {waybillNo}");
                    return waybillNo;
                }
            }

            var errorMsg = waybillResponse?.ApiErrorMsg ?? "未知错误";
            Console.WriteLine($"❌ 运单创建失败: {waybillResponse?.ApiResultCode} - {errorMsg}");
            throw new Exception($"顺丰API返回错误: {waybillResponse?.ApiResultCode} - {errorMsg}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ 创建运单异常: {ex.Message}");
            Console.WriteLine($"堆栈跟踪: {ex.StackTrace}");
            // The bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }

    private string GenerateSign(string msgData, string timestamp)
    {
        // msgDigest = Base64( SHA256( msgData + timestamp + checkWord ) )
        var toEncrypt = msgData + timestamp + _config.CheckWord;
        // Input order is the Base64 text, then the timestamp, then CheckWord, hashed as UTF-8; for
        // example, msgData "abc" and timestamp "123" hash "abc123" followed by CheckWord. The
        // 32-byte digest always encodes to 44 Base64 characters.
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(toEncrypt));
        return Convert.ToBase64String(hash);
    }
}
