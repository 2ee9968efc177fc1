using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JsaServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace SafetyJSA.Tests.Server;

/// <summary>
/// The rules of the server stand-in (stubs/JsaServer) that the app's jobs rest on, called the way RestService calls them.
/// Each test starts the server in-process on a free loopback port with a fresh data folder.
/// </summary>
public class ServerRulesTests : IAsyncLifetime
{
    const string Key = "YOUR_SYSKEY";
    readonly string dir = Path.Combine(Path.GetTempPath(), "jsa-server-" + Guid.NewGuid().ToString("N"));
    readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false });
    WebApplication app = null!;
    string Host => app.Urls.First();
    Db Db => app.Services.GetRequiredService<Store>().Db;

    public async Task InitializeAsync()
    {
        app = JsaApp.Create("http://127.0.0.1:0", dir);
        await app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await app.DisposeAsync();
        Directory.Delete(dir, true);
    }

    /// <summary>Posts a form like RestService and reads the payload out of the ASMX string envelope.</summary>
    async Task<(HttpStatusCode Status, string Reason, string Body)> Call(string method, string token, params (string Key, string Value)[] fields)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{Host}/jsa.asmx/{method}") { Content = new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Key, f.Value))) };
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        using var response = await http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, response.ReasonPhrase, response.IsSuccessStatusCode ? XDocument.Parse(text).Root!.Value : text);
    }

    Task<(HttpStatusCode Status, string Reason, string Body)> Login(string username, string password, string uuid, string accessCode = "") =>
        Call("UserLogin", null, ("username", username), ("password", password), ("uuid", uuid), ("accessCode", accessCode), ("tablet", "0"), ("syskey", Key));

    static JsonElement User(string body) => JsonDocument.Parse(body).RootElement[0];

    /// <summary>Logs in and returns the session token with the base fields [B] that RestService sends.</summary>
    async Task<(string Token, (string, string)[] B)> Session(string username, string password, string uuid)
    {
        var user = User((await Login(username, password, uuid)).Body);
        return (user.GetProperty("sessionToken").GetString()!, [("accountId", user.GetProperty("a").GetString()!), ("syskey", Key), ("jsaUserId", user.GetProperty("j").GetString()!), ("uuid", uuid)]);
    }

    string LastMail() => File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "outbox"), "*.txt").Order().Last());

    [Fact]
    public async Task DataCallsNeedTheBearerSessionAndAreScopedToItsAccount()
    {
        var noSession = await Call("GetMenu", null, ("accountId", "1"), ("syskey", Key), ("jsaUserId", "1"), ("uuid", "a"));
        Assert.Equal((HttpStatusCode.Unauthorized, "Your session has expired. Please log back in."), (noSession.Status, noSession.Reason));
        Assert.Equal(HttpStatusCode.Unauthorized, (await Call("GetMenu", "forged", ("syskey", Key))).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Call("UserLogin", null, ("username", Store.SeedUser), ("password", Store.SeedPassword), ("syskey", "other"))).Status);

        var (demo, b) = await Session(Store.SeedUser, Store.SeedPassword, "phone-1");
        Assert.Contains("\"a\":\"manageusers\"", (await Call("GetMenu", demo, b)).Body);
        var topic = (await Call("CreateJSATopic", demo, [.. b, ("jsonObj", """[{"tid":"0","name":"Pour slab","number":"","loc":"","div":"","proj":"","rl":"0","hl":"0","tl":"0","fl":"0","s":"1,2","fpb":"N,N"}]""")])).Body;
        Assert.True(int.Parse(topic) > 0);

        // A registered (free) account sees none of account 1's JSAs and cannot change them; bank JSAs it may read, not copy.
        var registration = await Call("CreateJSAAccount", null, ("syskey", Key), ("jsonObj", """[{"fn":"Ann","ln":"Lee","e":"ann@lee.example","co":"Lee Roofing","ao":"","at":"","c":"","s":"TX","z":"","cp":"","ce":"ann@lee.example"}]"""));
        Assert.Contains("\"ResponseCode\":\"200\"", registration.Body);
        var password = Regex.Match(LastMail(), "Password: (\\S+)").Groups[1].Value;
        var (ann, annB) = await Session("ann@lee.example", password, "phone-9");
        Assert.True(int.Parse(annB[0].Item2) >= 100000);
        Assert.Equal("[]", (await Call("GetJSATopics", ann, [.. annB, ("jsaTopicId", topic), ("searchText", "")])).Body);
        Assert.Equal("[]", (await Call("GetJSATopics", ann, [.. annB, ("jsaTopicId", "0"), ("searchText", "")])).Body);
        Assert.Equal(HttpStatusCode.NotFound, (await Call("DeleteJSATopic", ann, [.. annB, ("jsaTopicId", topic)])).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Call("UpdateJSATask", ann, [.. annB, ("jsaTopicId", topic), ("taskId", "0"), ("taskName", "x"), ("taskNumber", "0")])).Status);
        var bank = Db.Topics.First(t => t.Type == 2).Id.ToString();
        Assert.Contains($"\"topicId\":{bank}", (await Call("GetJSATopics", ann, [.. annB, ("jsaTopicId", bank), ("searchText", "")])).Body);
        Assert.Equal(HttpStatusCode.Forbidden, (await Call("CreateJSATopicFromBank", ann, [.. annB, ("jsonObj", $$"""[{"tid":"{{bank}}","name":"Roof","s":"","fpb":""}]""")])).Status);
        Assert.Contains("Pour slab", (await Call("GetJSATopics", demo, [.. b, ("jsaTopicId", "0"), ("searchText", "slab")])).Body);
    }

    [Fact]
    public async Task ANewDeviceIsBoundOnlyWithTheMailedAccessCode()
    {
        var (first, b) = await Session(Store.SeedUser, Store.SeedPassword, "phone-1");

        var newDevice = User((await Login(Store.SeedUser, Store.SeedPassword, "phone-2")).Body);
        Assert.Equal("New Device", newDevice.GetProperty("u").GetString());
        var pending = newDevice.GetProperty("uuid").GetString()!;
        var code = Regex.Match(LastMail(), "access code (\\d+)").Groups[1].Value;
        Assert.Equal("Invalid Access Code", User((await Login(Store.SeedUser, Store.SeedPassword, pending, code == "000000" ? "111111" : "000000")).Body).GetProperty("u").GetString());
        Assert.Equal("Invalid", User((await Login(Store.SeedUser, "wrong", pending, code)).Body).GetProperty("u").GetString());
        Assert.Equal(pending, User((await Login(Store.SeedUser, Store.SeedPassword, pending, code)).Body).GetProperty("uuid").GetString());

        // The first phone is no longer bound: its session and its start-up check fail.
        var old = await Call("GetMenu", first, b);
        Assert.Equal((HttpStatusCode.Unauthorized, "Your account has been used on another device"), (old.Status, old.Reason));
        Assert.Equal("Invalid", (await Call("VerifyUUID", null, ("username", Store.SeedUser), ("uuid", "phone-1"), ("tablet", "0"), ("syskey", Key))).Body);
        Assert.Equal("Valid", (await Call("VerifyUUID", null, ("username", Store.SeedUser), ("uuid", pending), ("tablet", "0"), ("syskey", Key))).Body);
    }

    [Theory]
    [InlineData("H", 30, "Account On Hold")]
    [InlineData("A", -1, "Expired Account")]
    public async Task AHeldOrExpiredAccountIsAnsweredAsSuch(string status, int daysLeft, string marker)
    {
        var (token, b) = await Session(Store.SeedUser, Store.SeedPassword, "phone-1");
        (Db.Accounts[0].Status, Db.Accounts[0].Expires) = (status, DateTime.Today.AddDays(daysLeft));

        Assert.Equal(marker, User((await Login(Store.SeedUser, Store.SeedPassword, "phone-1")).Body).GetProperty("u").GetString());
        var call = await Call("GetJSATopics", token, [.. b, ("jsaTopicId", "0"), ("searchText", "")]);
        Assert.Equal((HttpStatusCode.Unauthorized, marker), (call.Status, call.Reason));
        Assert.Contains("Invalid", (await Call("VerifyUUID", null, ("username", Store.SeedUser), ("uuid", "phone-1"), ("tablet", "0"), ("syskey", Key))).Body);
    }

    [Fact]
    public async Task AnExpiredFreeAccountIsAnsweredExpired()
    {
        await Call("CreateJSAAccount", null, ("syskey", Key), ("jsonObj", """[{"fn":"Bo","ln":"Kim","e":"bo@kim.example","co":"Kim Co","ce":"bo@kim.example"}]"""));
        Db.Accounts.Last().Expires = DateTime.Today.AddDays(-1);
        var password = Regex.Match(LastMail(), "Password: (\\S+)").Groups[1].Value;
        Assert.Equal("Expired", User((await Login("bo@kim.example", password, "phone-1")).Body).GetProperty("u").GetString());
    }

    [Fact]
    public async Task TheSignInStandInsTokensMapToTheSeededUser()
    {
        var authorize = await http.GetAsync($"{Host}/common/oauth2/authorize?client_id=YOUR_AZURE_CLIENT_ID&response_type=code&redirect_uri=safetyjsa://auth&scope=openid&state=12345&response_mode=query");
        var location = authorize.Headers.Location!.OriginalString;
        Assert.StartsWith("safetyjsa://auth?code=", location);
        var code = Regex.Match(location, "code=(\\w+)").Groups[1].Value;

        async Task<(HttpStatusCode, JsonElement?)> Token(params (string Key, string Value)[] form)
        {
            var response = await http.PostAsync($"{Host}/common/oauth2/token", new FormUrlEncodedContent(form.Select(f => KeyValuePair.Create(f.Key, f.Value))));
            return (response.StatusCode, response.IsSuccessStatusCode ? JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement : null);
        }
        (string, string)[] exchange = [("grant_type", "authorization_code"), ("client_id", "YOUR_AZURE_CLIENT_ID"), ("code", code), ("redirect_uri", "safetyjsa://auth")];
        var (_, tokens) = await Token(exchange);
        Assert.Equal(HttpStatusCode.BadRequest, (await Token(exchange)).Item1);

        var payload = tokens!.Value.GetProperty("id_token").GetString()!.Split('.')[1];
        var user = User((await Call("processloginToken", null, ("syskey", Key), ("token", payload))).Body);
        Assert.Equal((Store.SeedUser, "1"), (user.GetProperty("un").GetString(), user.GetProperty("a").GetString()));
        Assert.Equal("[]", (await Call("processloginToken", null, ("syskey", Key), ("token", Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"upn\":\"nobody@x.example\",\"exp\":9999999999}"))))).Body);

        (string, string)[] refresh = [("grant_type", "refresh_token"), ("client_id", "YOUR_CLIENT_ID"), ("refresh_token", tokens.Value.GetProperty("refresh_token").GetString()!)];
        var (status, renewed) = await Token(refresh);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.NotEqual(tokens.Value.GetProperty("refresh_token").GetString(), renewed!.Value.GetProperty("refresh_token").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await Token(refresh)).Item1);
    }
}
