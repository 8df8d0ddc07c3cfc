/*
 * Registers the configuration objects, HTTP client factory, database client and services, then
 * runs the web app with its controllers mapped. Each of the four config sections binds to an empty
 * default object when the section is missing. The Douyin and SF services are singletons, while the
 * database client and OrderService are created per request.
 */
using DouyinLogistics.API.Models;
using DouyinLogistics.API.Services;
using SqlSugar;

var builder = WebApplication.CreateBuilder(args);

// 配置在首次使用时读取，测试里追加的配置也能生效
builder.Services.AddSingleton(sp => sp.GetRequiredService<IConfiguration>().GetSection("Douyin").Get<DouyinConfig>() ?? new DouyinConfig());
builder.Services.AddSingleton(sp => sp.GetRequiredService<IConfiguration>().GetSection("SfExpress").Get<SfConfig>() ?? new SfConfig());
builder.Services.AddSingleton(sp => sp.GetRequiredService<IConfiguration>().GetSection("Sender").Get<SenderConfig>() ?? new SenderConfig());
builder.Services.AddSingleton(sp => sp.GetRequiredService<IConfiguration>().GetSection("ErpApi").Get<ErpApiConfig>() ?? new ErpApiConfig());

builder.Services.AddHttpClient();
// DouyinService 持有 AuthController 设置的 Access Token，必须是单例
builder.Services.AddSingleton<DouyinService>();
builder.Services.AddSingleton<SfService>();
// A missing "Default" connection string becomes an empty string here instead of failing at
// registration.
builder.Services.AddScoped<ISqlSugarClient>(sp => new SqlSugarClient(new ConnectionConfig
{
    ConnectionString = sp.GetRequiredService<IConfiguration>().GetConnectionString("Default") ?? string.Empty
}));
// OrderService is scoped because it takes the scoped ISqlSugarClient, which a singleton should not
// hold across requests.
builder.Services.AddScoped<OrderService>();

builder.Services.AddControllers();

var app = builder.Build();
app.MapControllers();
app.Run();
