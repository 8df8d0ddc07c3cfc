/*
 * Holds an ERP API's base address and login values as settable properties, each starting with a
 * default.
 */
namespace DouyinLogistics.API.Services
{
    /// <summary>
    /// ERP API 配置
    /// </summary>
    public class ErpApiConfig
    {
        public string BaseUrl { get; set; } = "http://localhost:2011";
        public string Username { get; set; } = "admin";
        public string Password { get; set; } = "YOUR_PASSWORD";
        public string Secretkey { get; set; } = "";
    }
}
