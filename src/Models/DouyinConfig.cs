/*
 * Settings for the order platform API: app key and secret, shop id, callback address and API base,
 * plus sender address fields that may be left null.
 */
namespace DouyinLogistics.API.Models;

public class DouyinConfig
{
    public string AppKey { get; set; } = string.Empty;
    public string AppSecret { get; set; } = string.Empty;
    public long ShopId { get; set; }
    public string CallbackUrl { get; set; } = string.Empty;
    /// <summary>
    /// This default holds unless configuration binding overwrites it.
    /// </summary>
    public string ApiBaseUrl { get; set; } = "https://openapi-fxg.jinritemai.com";

    // 发件人信息
    public string? SenderName { get; set; }
    public string? SenderPhone { get; set; }
    public string? SenderAddress { get; set; }
    public string? SenderProvince { get; set; }
    public string? SenderCity { get; set; }
    public string? SenderDistrict { get; set; }
    public string? SenderStreet { get; set; }
}
