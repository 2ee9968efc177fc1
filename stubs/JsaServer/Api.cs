// The stand-in's transport (ASMX <string> envelope, bearer session, syskey), the session and account calls,
// the Microsoft sign-in stand-in and the file routes, as 001_SafetyJSA/src/Services/RestService.cs calls them.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

namespace JsaServer;

class Fail(int status, string reason) : Exception(reason) { public int Status => status; }

/// <summary>One call as a handler sees it: its fields (form, query or header), the caller and the store.</summary>
class Req(HttpContext ctx, IFormCollection? form, Store store)
{
    public readonly Store Store = store;
    public Db Db => Store.Db;
    public HttpContext Ctx => ctx;
    public User Me = null!;
    public Account Acct = null!;
    public string this[string key] => form?[key].FirstOrDefault() ?? ctx.Request.Query[key].FirstOrDefault() ?? ctx.Request.Headers[key].FirstOrDefault() ?? "";
    public int I(string key) => int.TryParse(this[key], out var v) ? v : 0;
    public IFormFile? File => form?.Files.GetFile("img");
    public string Url(string rel) => rel == "" ? "" : $"{ctx.Request.Scheme}://{ctx.Request.Host}/{rel}";
}

public partial class Api
{
    static readonly string Syskey = Environment.GetEnvironmentVariable("JSA_SYSKEY") ?? "YOUR_SYSKEY";
    const int FreeFrom = 100000;
    static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;
    static readonly HashSet<string> Public = new(Ci) { "UserLogin", "processloginToken", "VerifyUUID", "ResetPassword", "LoginHelp", "CreateJSAAccount", "GetAds", "GetActiveSafetyDocs" };
    static readonly HashSet<string> NoSyskey = new(Ci) { "DeleteAccount", "LoginHelp" };
    static readonly byte[] SignKey = RandomNumberGenerator.GetBytes(32);
    readonly Store store;
    readonly Dictionary<string, Func<Req, string>> handlers;

    public Api(Store store)
    {
        this.store = store;
        handlers = new(Ci)
        {
            ["UserLogin"] = UserLogin, ["processloginToken"] = ProcessLoginToken, ["VerifyUUID"] = VerifyUuid, ["ResetPassword"] = ResetPassword,
            ["LoginHelp"] = LoginHelp, ["CreateJSAAccount"] = CreateAccount, ["DeleteAccount"] = DeleteAccount, ["GetMenu"] = GetMenu,
        };
        AddJsaHandlers();
    }

    static string J(object? o) => JsonSerializer.Serialize(o);

    public async Task Handle(HttpContext ctx, string service, string method)
    {
        var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
        string payload;
        try
        {
            var docs = service.Equals("SafetyDocs", StringComparison.OrdinalIgnoreCase);
            if (!handlers.TryGetValue(method, out var handler) || !docs && !service.Equals("jsa", StringComparison.OrdinalIgnoreCase)
                || docs != method.Equals("GetActiveSafetyDocs", StringComparison.OrdinalIgnoreCase))
                throw new Fail(404, "Not Found");
            lock (store)
            {
                var r = new Req(ctx, form, store);
                if (!NoSyskey.Contains(method) && r["syskey"] != Syskey) throw new Fail(403, "Invalid system key");
                if (!Public.Contains(method)) Authenticate(r);
                payload = handler(r);
                if (!method.StartsWith("Get", StringComparison.OrdinalIgnoreCase)) store.Save();
            }
        }
        catch (Fail f)
        {
            ctx.Response.StatusCode = f.Status;
            ctx.Features.Get<IHttpResponseFeature>()!.ReasonPhrase = f.Message;
            return;
        }
        ctx.Response.ContentType = "text/xml; charset=utf-8";
        await ctx.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<string xmlns=\"http://tempuri.org/\">"
            + payload.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</string>");
    }

    /// <summary>The bearer session: its user must still exist, its device must still be bound, its account in good standing.</summary>
    static void Authenticate(Req r)
    {
        var auth = r.Ctx.Request.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ") ? auth[7..] : "";
        var s = r.Db.Sessions.FirstOrDefault(x => token != "" && x.Token == token);
        var u = s == null ? null : r.Db.Users.FirstOrDefault(x => x.Id == s.UserId && !x.Deleted);
        if (s == null || u == null) throw new Fail(401, "Your session has expired. Please log back in.");
        if (s.Uuid != "" && s.Uuid != u.Uuid && s.Uuid != u.Tuuid) throw new Fail(401, "Your account has been used on another device");
        var a = r.Db.Accounts.First(x => x.Id == u.AccountId);
        if (State(a) is { } state) throw new Fail(401, state);
        r.Me = u;
        r.Acct = a;
    }

    static string? State(Account a) => a.Status == "H" ? "Account On Hold" : a.Expires < DateTime.Today ? (a.Id >= FreeFrom ? "Expired" : "Expired Account") : null;

    static string Marker(string marker) => J(new[] { new { u = marker } });

    static string Code(int digits) => string.Concat(Enumerable.Range(0, digits).Select(_ => RandomNumberGenerator.GetInt32(10)));

    /// <summary>Logs the user in: a new session, and the user as the client's JSAUser (u == j).</summary>
    static string LoggedIn(Req r, User u, string uuid)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        r.Db.Sessions.Add(new Session { Token = token, UserId = u.Id, Uuid = uuid });
        var a = r.Db.Accounts.First(x => x.Id == u.AccountId);
        return J(new[] { new { a = a.Id.ToString(), j = u.Id.ToString(), u = u.Id.ToString(), un = u.Username, e = u.Email, f = u.First, l = u.Last, uuid = u.Uuid, tuuid = u.Tuuid,
            aah = u.AddHazards, aac = u.AddControls, aud = u.Admin ? "Y" : "N", dt = a.DocTitle, ra = a.RequireApprovals, al = a.ApprovalLevel, ug = string.Join(",", u.Groups), sessionToken = token } });
    }

    static User? LoginUser(Req r, Func<User, bool> match) => r.Db.Users.FirstOrDefault(x => !x.Deleted && x.Username != null && match(x));

    string UserLogin(Req r)
    {
        var u = LoginUser(r, x => Ci.Equals(x.Username, r["username"]));
        if (u == null || u.Password != r["password"]) return Marker("Invalid");
        if (State(r.Db.Accounts.First(x => x.Id == u.AccountId)) is { } state) return Marker(state);
        var uuid = r["uuid"];
        var tablet = r["tablet"] == "1";
        var bound = tablet ? u.Tuuid : u.Uuid;
        if (uuid == "" || bound != "" && bound != uuid)
        {
            // A device other than the bound one: it gets a pending id, and the access code mailed to the user binds it.
            if (uuid != "" && uuid == u.PendingUuid && r["accessCode"] != "")
            {
                if (r["accessCode"] != u.PendingCode) return Marker("Invalid Access Code");
            }
            else
            {
                if (u.PendingUuid == "")
                {
                    u.PendingUuid = Guid.NewGuid().ToString();
                    u.PendingCode = Code(6);
                    store.Mail(u.Email, "Your SafetyJSA access code", $"Enter access code {u.PendingCode} in the app to use your account on the new device.");
                }
                return J(new[] { new { u = "New Device", uuid = u.PendingUuid, tuuid = u.PendingUuid } });
            }
        }
        if (tablet) u.Tuuid = uuid; else u.Uuid = uuid;
        u.PendingUuid = u.PendingCode = "";
        return LoggedIn(r, u, uuid);
    }

    /// <summary>Single sign-on: the id_token payload (base64url JSON) names the user by upn/email.</summary>
    string ProcessLoginToken(Req r)
    {
        JsonNode? claims;
        try
        {
            var p = r["token"].Replace('-', '+').Replace('_', '/');
            claims = JsonNode.Parse(Convert.FromBase64String(p.PadRight(p.Length + (4 - p.Length % 4) % 4, '=')));
        }
        catch (Exception e) when (e is FormatException or JsonException) { return "[]"; }
        var name = new[] { "upn", "email", "preferred_username", "unique_name" }.Select(k => claims?[k]?.ToString()).FirstOrDefault(x => !string.IsNullOrEmpty(x));
        var exp = claims?["exp"]?.GetValue<long>() ?? 0;
        var u = name == null || exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? null : LoginUser(r, x => Ci.Equals(x.Email, name));
        if (u == null) return "[]";
        if (State(r.Db.Accounts.First(x => x.Id == u.AccountId)) is { } state) return Marker(state);
        return LoggedIn(r, u, "");
    }

    static string VerifyUuid(Req r)
    {
        var u = LoginUser(r, x => Ci.Equals(x.Username, r["username"]));
        if (u == null) return "Invalid";
        if (State(r.Db.Accounts.First(x => x.Id == u.AccountId)) is { } state) return "Invalid: " + state;
        var bound = r["tablet"] == "1" ? u.Tuuid : u.Uuid;
        // Microsoft sign-in sends no device id, so an account signed in only that way has no device bound: nothing to contradict.
        return bound == "" || bound == r["uuid"] ? "Valid" : "Invalid";
    }

    string ResetPassword(Req r)
    {
        if (LoginUser(r, x => Ci.Equals(x.Username, r["username"])) is { } u)
        {
            u.Password = Code(8);
            store.Mail(u.Email, "Your SafetyJSA password was reset", $"Username: {u.Username}\nNew password: {u.Password}");
        }
        return J("Success");
    }

    string LoginHelp(Req r)
    {
        var users = r.Db.Users.Where(x => !x.Deleted && x.Username != null && Ci.Equals(x.Email, r["email"].Trim())).ToList();
        if (users.Count == 0) return J("error");
        store.Mail(users[0].Email, "Your SafetyJSA login", string.Join("\n", users.Select(x => $"Username: {x.Username}  Password: {x.Password}")));
        return J("Success");
    }

    /// <summary>Registration: a free account (id from 100000) on a 30-day trial, its "All Users" group and its admin login.</summary>
    string CreateAccount(Req r)
    {
        JsonNode? m;
        try { m = JsonNode.Parse(r["jsonObj"])?[0]; } catch (JsonException) { m = null; }
        string F(string k) => m?[k]?.ToString().Trim() ?? "";
        string Refuse(string message) => J(new { ResponseCode = "400", MessageHeader = "Registration", ResponseMessage = message, ResponseData = (object?)null });
        if (F("fn") == "" || F("ln") == "" || F("co") == "") return Refuse("First name, last name and company are required.");
        if (!F("e").Contains('@') || !Ci.Equals(F("e"), F("ce"))) return Refuse("The email addresses must match.");
        if (r.Db.Users.Any(x => !x.Deleted && (Ci.Equals(x.Email, F("e")) || Ci.Equals(x.Username, F("e"))))) return Refuse("This email address is already registered.");
        var a = new Account { Id = r.Db.FreeSeq++, Company = F("co"), Expires = DateTime.Today.AddDays(30) };
        var g = new Item { Id = r.Db.Next(), AccountId = a.Id, Name = "All Users" };
        var u = new User { Id = r.Db.Next(), AccountId = a.Id, Username = F("e"), Password = Code(8), Email = F("e"), First = F("fn"), Last = F("ln"), Admin = true, AddHazards = 1, AddControls = 1, Groups = [g.Id] };
        r.Db.Accounts.Add(a);
        r.Db.Groups.Add(g);
        r.Db.Users.Add(u);
        store.Mail(u.Email, "Welcome to SafetyJSA", $"Company: {a.Company}\nUsername: {u.Username}\nPassword: {u.Password}\nYour free account runs until {a.Expires:MM-dd-yyyy}.");
        return J(new { ResponseCode = "200", MessageHeader = "Account created", ResponseMessage = $"Your login details were sent to {u.Email}.", ResponseData = m });
    }

    static string DeleteAccount(Req r)
    {
        if (r.I("jsauserid") != r.Me.Id) throw new Fail(403, "Forbidden");
        r.Me.Deleted = true;
        r.Me.Username = r.Me.Password = null;
        r.Db.Sessions.RemoveAll(x => x.UserId == r.Me.Id);
        return J("Success");
    }

    static string GetMenu(Req r)
    {
        var menu = new List<object> { new { t = "JSAs", a = "jsa", au = 1, o = 1, oo = 0 } };
        if (r.Me.Admin) menu.Add(new { t = "Manage Users", a = "manageusers", au = 1, o = 2, oo = 1 });
        if (r.Db.Docs.Any(x => x.AccountId == r.Acct.Id)) menu.Add(new { t = "Safety Docs", a = "docs", au = 1, o = 3, oo = 1 });
        menu.Add(new { t = "Settings", a = "settings", au = 0, o = 4, oo = 0 });
        return J(menu);
    }

    // ---- Microsoft sign-in stand-in: /{tenant}/oauth2/authorize and /{tenant}/oauth2/token (v1 endpoints, no PKCE) ----

    /// <summary>Signs in the user named by login_hint, else the seeded user, and redirects to redirect_uri with a code.</summary>
    public IResult Authorize(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        string redirect = q["redirect_uri"].ToString(), client = q["client_id"].ToString(), hint = q["login_hint"].ToString();
        // Any client_id and redirect_uri are accepted here; Microsoft refuses a client that is not
        // registered and a redirect_uri that is not registered for that client.
        if (q["response_type"] != "code" || redirect == "" || client == "") return Results.BadRequest(new { error = "invalid_request" });
        lock (store)
        {
            var u = store.Db.Users.FirstOrDefault(x => !x.Deleted && x.Username != null && Ci.Equals(x.Email, hint == "" ? Store.SeedEmail : hint));
            if (u == null) return Results.Redirect($"{redirect}?error=access_denied&state={Uri.EscapeDataString(q["state"].ToString())}");
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            store.Db.Grants.Add(new Grant { Code = code, ClientId = client, Redirect = redirect, UserId = u.Id, Expires = DateTime.UtcNow.AddMinutes(10) });
            store.Save();
            return Results.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(q["state"].ToString())}");
        }
    }

    /// <summary>Redeems a code (authorization_code) or a refresh token (refresh_token) for access, refresh and id tokens.</summary>
    public async Task<IResult> Token(HttpContext ctx)
    {
        var f = await ctx.Request.ReadFormAsync();
        lock (store)
        {
            var db = store.Db;
            db.Grants.RemoveAll(x => x.Expires < DateTime.UtcNow);
            var grant = f["grant_type"].ToString() switch
            {
                "authorization_code" => db.Grants.FirstOrDefault(x => x.Code == f["code"] && x.Redirect == f["redirect_uri"] && x.ClientId == f["client_id"]),
                // Not bound to client_id: the app refreshes under another id than it signed in with (001_SafetyJSA/src/Services/IdentityService.cs).
                "refresh_token" => db.Grants.FirstOrDefault(x => x.Code == "r" + f["refresh_token"]),
                _ => null
            };
            var u = grant == null ? null : db.Users.FirstOrDefault(x => x.Id == grant.UserId && !x.Deleted && x.Username != null);
            if (grant == null || u == null) return Results.BadRequest(new { error = "invalid_grant" });
            db.Grants.Remove(grant);
            var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            db.Grants.Add(new Grant { Code = "r" + refresh, ClientId = grant.ClientId, UserId = u.Id, Expires = DateTime.UtcNow.AddDays(90) });
            store.Save();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Every token from this stub names the same tenant; Microsoft puts the signed-in
            // user's own tenant in iss and tid.
            const string tenant = "7f1c2d3e-0000-4000-8000-00000000a11e";
            static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The id_token is signed with HS256 under a key made at startup and never published,
            // so only this process could check it; Microsoft signs id_tokens with RS256 under keys
            // published for the tenant.
            var body = B64(JsonSerializer.SerializeToUtf8Bytes(new { typ = "JWT", alg = "HS256" })) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(new
            {
                aud = grant.ClientId, iss = $"https://sts.windows.net/{tenant}/", iat = now, nbf = now, exp = now + 3600, name = $"{u.First} {u.Last}",
                upn = u.Email, unique_name = u.Email, oid = $"00000000-0000-4000-8000-{u.Id:D12}", tid = tenant, ver = "1.0"
            }));
            return Results.Json(new
            {
                token_type = "Bearer", expires_in = "3599", access_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), refresh_token = refresh,
                id_token = body + "." + B64(HMACSHA256.HashData(SignKey, Encoding.ASCII.GetBytes(body)))
            });
        }
    }

    // ---- files: GET/HEAD data/files/..., tolerating the client's "//". No session: the browser opens the preview and the
    // offline copy probes with HEAD without one; the names are unguessable. ----

    public async Task<bool> ServeFile(HttpContext ctx)
    {
        var rel = ctx.Request.Path.Value?.TrimStart('/') ?? "";
        if (!rel.StartsWith("files/") || !HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method)) return false;
        var root = Path.Combine(store.Dir, "files") + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(store.Dir, rel));
        if (!full.StartsWith(root) || !File.Exists(full))
        {
            ctx.Response.StatusCode = 404;
            return true;
        }
        ctx.Response.ContentType = Path.GetExtension(full) switch
        {
            ".png" => "image/png", ".jpg" => "image/jpeg", ".html" => "text/html; charset=utf-8", ".pdf" => "application/pdf", ".doc" => "application/msword", _ => "application/octet-stream"
        };
        ctx.Response.ContentLength = new FileInfo(full).Length;
        if (HttpMethods.IsGet(ctx.Request.Method)) await ctx.Response.SendFileAsync(full);
        return true;
    }
}
