using System.Net;
using System.Net.Http.Json;

namespace DouyinLogistics.API.Tests;

public class AuthTests : ApiTestBase
{
    [Fact]
    public async Task Authorize_ThenCallback_TradesTheCodeForATokenOnce()
    {
        var authorize = await Json(await Client.GetAsync("api/auth/authorize"));
        var authorizeUrl = authorize.GetProperty("authorizeUrl").GetString()!;
        Assert.StartsWith(StandInUrl + "/authorize?app_key=dev_app_key", authorizeUrl);

        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = await browser.GetAsync(authorizeUrl);
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        var callback = redirect.Headers.Location!;
        Assert.Equal("/api/auth/callback", callback.AbsolutePath);

        var granted = await Client.GetAsync(callback.PathAndQuery);
        Assert.Equal(HttpStatusCode.OK, granted.StatusCode);
        Assert.False(string.IsNullOrEmpty((await Json(granted)).GetProperty("accessToken").GetString()));

        // The same callback a second time must fail with "state 无效", so a state is accepted only
        // once.
        var replayed = await Client.GetAsync(callback.PathAndQuery);
        Assert.Equal(HttpStatusCode.BadRequest, replayed.StatusCode);
        Assert.Equal("state 无效", (await Json(replayed)).GetProperty("error").GetString());

        var freshState = (await Json(await Client.GetAsync("api/auth/authorize"))).GetProperty("state").GetString()!;
        var state = System.Web.HttpUtility.ParseQueryString(callback.Query)["state"]!;
        // Swapping in a state the program did issue gets past the state check, so the 400 must now
        // come from the already used code, with invalid_grant in the response text.
        var reused = await Client.GetAsync(callback.PathAndQuery.Replace(state, freshState));
        Assert.Equal(HttpStatusCode.BadRequest, reused.StatusCode);
        Assert.Contains("invalid_grant", (await Json(reused)).GetProperty("response").GetString());
    }

    [Fact]
    public async Task Callback_WithAStateThisServiceNeverIssued_IsRefused()
    {
        var callbackUrl = Uri.EscapeDataString("http://localhost/api/auth/callback");
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var forged = (await browser.GetAsync($"{StandInUrl}/authorize?app_key=dev_app_key&redirect_uri={callbackUrl}&state=forged")).Headers.Location!;

        var response = await Client.GetAsync(forged.PathAndQuery);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("state 无效", (await Json(response)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Sync_AfterTheTokenExpires_RequestsANewOne()
    {
        // With a one-second token lifetime and a 1.5 s wait, the token from the first sync has
        // expired by the time clear-and-resync runs.
        await RestartStandInsAsync("--TokenLifetimeSeconds=1");
        await SyncAsync();
        await Task.Delay(1500);

        var resync = await Json(await Client.PostAsync("api/orders/clear-and-resync", null));
        // The test expects 8 orders deleted and 7 listed afterwards; orders coming back at all
        // shows the resync fetched a new token.
        Assert.Equal(8, resync.GetProperty("deletedCount").GetInt32());
        Assert.Equal(7, (await Json(await Client.GetAsync("api/orders"))).GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Authorize_WithThePlaceholderCallbackOfAppsettings_IsRefused()
    {
        // A second program in the Production environment, where authorize is expected to report
        // the callback address as not configured.
        var (_, production) = Start(environment: "Production");
        var response = await production.GetAsync("api/auth/authorize");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("回调地址未配置", (await Json(response)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task GetToken_UsesTheShopIdOfTheSettings_AndReportsAWrongShop()
    {
        var response = await Client.PostAsync("api/auth/get-token", null);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.False(string.IsNullOrEmpty((await Json(response)).GetProperty("accessToken").GetString()));

        // shopId 999 is expected to give a 400 whose body has code "50002" and msg "调用失败".
        var wrongShop = await Client.PostAsync("api/auth/get-token?shopId=999", null);
        Assert.Equal(HttpStatusCode.BadRequest, wrongShop.StatusCode);
        var body = await Json(wrongShop);
        Assert.Equal("50002", body.GetProperty("code").GetString());
        Assert.Equal("调用失败", body.GetProperty("msg").GetString());
    }

    [Fact]
    public async Task SetToken_ReplacesTheTokenThatTheOrderSyncUses()
    {
        await InitDatabaseAsync();
        var response = await Client.PostAsJsonAsync("api/auth/set-token", new { accessToken = "not-issued-by-douyin" });
        Assert.Equal("Access Token 设置成功", (await Json(response)).GetProperty("message").GetString());

        (await Client.PostAsync("api/orders/sync", null)).EnsureSuccessStatusCode();
        Assert.Equal(0, (await Json(await Client.GetAsync("api/orders"))).GetProperty("total").GetInt32());
    }
}
