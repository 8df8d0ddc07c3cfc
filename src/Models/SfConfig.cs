/*
 * Courier API settings: CustomerCode is sent as partnerID, CheckWord goes into the digest, and
 * ApiBaseUrl becomes the HttpClient base.
 */
namespace DouyinLogistics.API.Models;

public class SfConfig
{
    public string CustomerCode { get; set; } = string.Empty;
    public string CheckWord { get; set; } = string.Empty;
    public string ApiBaseUrl { get; set; } = "https://sf-api.sf-express.com";
    public string MonthlyAccount { get; set; } = string.Empty;
}
