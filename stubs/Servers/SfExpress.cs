// Stand-in for the SF Express order service: checks the partner code and the message digest,
// decodes msgData and issues a new waybill number from its own counter.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIns;

public class SfExpress
{
    private readonly SfData _data;
    private long _waybillSerial = 1500000000000;

    public SfExpress(SfData data) => _data = data;

    public void Map(WebApplication app)
    {
        app.MapPost("/sf-express-service/sfexpressService", (JsonObject body) =>
        {
            var msgData = (string?)body["msgData"] ?? "";
            var timestamp = (string?)body["timestamp"] ?? "";
            if ((string?)body["partnerID"] != _data.PartnerId) return Fail("A2001", "合作伙伴编码无效");
            if ((string?)body["serviceCode"] != "EXP_RECE_CREATE_ORDER") return Fail("A2004", "服务代码无效");
            var digest = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(msgData + timestamp + _data.CheckWord)));
            if ((string?)body["msgDigest"] != digest) return Fail("A2002", "数字签名无效");

            JsonNode? order;
            try { order = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(msgData))); }
            catch (FormatException) { return Fail("A2003", "msgData 不是有效的 Base64"); }
            var orderId = (string?)order?["orderId"];
            var receiver = order?["dContact"];
            if (string.IsNullOrEmpty(orderId) || string.IsNullOrEmpty((string?)receiver?["contact"])
                || string.IsNullOrEmpty((string?)receiver?["tel"]) || string.IsNullOrEmpty((string?)receiver?["address"]))
            {
                return Fail("A2003", "订单号、收件人、电话、地址不能为空");
            }
            var waybillNo = $"SF{Interlocked.Increment(ref _waybillSerial)}";
            return Results.Json(new
            {
                apiResultCode = "A1000",
                apiErrorMsg = "",
                apiResultData = new { waybillNoInfoList = new[] { new { waybillNo, orderId } } }
            });
        });
    }

    private static IResult Fail(string code, string message) => Results.Json(new { apiResultCode = code, apiErrorMsg = message });
}
