// Stand-in for the Live servers the SkyDrive client calls: sign-in at https://oauth.live.com
// (one user, consent always given) and SkyDrive storage at https://apis.live.net/v5.0, over
// HTTPS with a certificate made here for those two names and written as PEM.
// Settings (arguments or environment): port (443), data (./live-data: items.json, file bytes,
// live.pem and live.key), cert (DATA/live.pem).
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

// Serves a local imitation of Live sign-in and SkyDrive storage over HTTPS on the loopback
// address. Its certificate is loaded from the PEM and key files, or made and written there when
// they are missing or expire within a day. /authorize issues one-use codes, and /token trades a
// code or a known refresh token for an access token valid 3600 seconds plus a new refresh token;
// codes and tokens live only in memory, under the lock on codes. Every /v5.0 request goes through
// Storage, which checks the token, maps me/skydrive onto folder.root, then reads or changes the
// item table under the lock on items. Each change rewrites items.json through Save, and file bytes
// sit under files, named by item id.
const string Api = "https://apis.live.net/v5.0/";
const string Desktop = "https://oauth.live.com/desktop";
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
int port = int.Parse(builder.Configuration["port"] ?? "443");
string data = Path.GetFullPath(builder.Configuration["data"] ?? "live-data");
string certFile = Path.GetFullPath(builder.Configuration["cert"] ?? Path.Combine(data, "live.pem"));
Directory.CreateDirectory(Path.Combine(data, "files"));
var cert = LoadOrMakeCertificate(certFile, Path.ChangeExtension(certFile, ".key"));
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));

var codes = new HashSet<string>();
var refreshTokens = new HashSet<string>();
var accessTokens = new Dictionary<string, DateTime>();
string index = Path.Combine(data, "items.json");
var items = File.Exists(index) ? JsonSerializer.Deserialize<Dictionary<string, Item>>(File.ReadAllText(index)) : new Dictionary<string, Item>();
if (!items.ContainsKey("folder.root"))
{
    items["folder.root"] = new Item { Id = "folder.root", Name = "SkyDrive", Type = "folder", Created = DateTime.UtcNow, Updated = DateTime.UtcNow };
}

var app = builder.Build();
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine(ctx.Request.Method + " " + ctx.Request.Host + ctx.Request.Path + " " + ctx.Response.StatusCode);
});

// Sign-in: consent is always given, so the code goes straight back to the desktop address.
app.MapGet("/authorize", (HttpRequest r) =>
{
    if (r.Query["response_type"] != "code" || r.Query["redirect_uri"] != Desktop || string.IsNullOrEmpty(r.Query["client_id"]))
    {
        return Results.BadRequest("invalid_request");
    }
    string code = Guid.NewGuid().ToString("N");
    lock (codes) codes.Add(code);
    return Results.Redirect(Desktop + "?code=" + code);
});
app.MapGet("/desktop", () => Results.Content("<html><body>Signed in.</body></html>", "text/html"));

// The client sends its parameters in the query, by GET.
app.Map("/token", (HttpRequest r) =>
{
    // Any HTTP method reaches this handler and only the query is read, whereas the OAuth 2.0 token
    // endpoint is defined to take a POST with a form-encoded body.
    string grant = r.Query["grant_type"];
    bool ok;
    lock (codes)
    {
        ok = grant == "authorization_code" ? codes.Remove(r.Query["code"].ToString())
            : grant == "refresh_token" && refreshTokens.Contains(r.Query["refresh_token"].ToString());
        if (ok)
        {
            string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
            accessTokens[access] = DateTime.UtcNow.AddSeconds(3600);
            refreshTokens.Add(refresh);
            return Results.Json(new { token_type = "bearer", expires_in = 3600, access_token = access, refresh_token = refresh });
        }
    }
    return Results.Json(new { error = "invalid_grant", error_description = "The code or refresh token is not valid." }, statusCode: 400);
});

// A shared read link opens without a token.
app.MapGet("/redir", (string resid) =>
{
    lock (items)
    {
        Item item;
        return items.TryGetValue(resid ?? "", out item) && item.Shared && item.Type == "file"
            ? Results.File(Path.Combine(data, "files", item.Id), "application/octet-stream", item.Name) : Results.NotFound();
    }
});

app.Map("/v5.0/{**path}", async (HttpContext ctx) => await (await Storage(ctx)).ExecuteAsync(ctx));
app.Start();
Console.WriteLine("Live stand-in on https://oauth.live.com:" + port + " and https://apis.live.net:" + port + ", certificate " + certFile);
app.WaitForShutdown();

async Task<IResult> Storage(HttpContext ctx)
{
    string token = ctx.Request.Query["access_token"];
    string auth = ctx.Request.Headers.Authorization.ToString();
    if (string.IsNullOrEmpty(token) && auth.StartsWith("Bearer "))
    {
        token = auth.Substring(7);
    }
    lock (codes)
    {
        DateTime expires;
        if (token == null || !accessTokens.TryGetValue(token, out expires) || expires < DateTime.UtcNow)
        {
            return Error(401, "request_token_invalid", "The access token isn't valid.");
        }
    }
    // The client URL-encodes names and some ids (a space as '+'), so the raw path is decoded here.
    string raw = ctx.Features.Get<IHttpRequestFeature>().RawTarget.Split('?')[0];
    string path = WebUtility.UrlDecode(raw.Substring("/v5.0/".Length)).TrimEnd('/');
    if (path == "me/skydrive" || path.StartsWith("me/skydrive/"))
    {
        path = "folder.root" + path.Substring("me/skydrive".Length);
    }
    string[] p = path.Split('/', 3);
    string method = ctx.Request.Method;
    byte[] body;
    using (var ms = new MemoryStream())
    {
        await ctx.Request.Body.CopyToAsync(ms);
        body = ms.ToArray();
    }
    lock (items)
    {
        Item item;
        if (!items.TryGetValue(p[0], out item))
        {
            return Error(404, "resource_not_found", "The resource '" + p[0] + "' doesn't exist.");
        }
        string op = p.Length > 1 ? p[1] : "";
        string file = Path.Combine(data, "files", item.Id);
        if (op == "" && method == "GET")
        {
            return Results.Json(item.ToJson(), statusCode: 200);
        }
        if (op == "" && (method == "PUT" || method == "POST"))
        {
            Dictionary<string, JsonElement> props;
            try
            {
                props = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(body);
            }
            catch (JsonException)
            {
                return Error(400, "request_body_invalid", "The request body isn't valid JSON.");
            }
            string name = props.TryGetValue("name", out var n) ? n.GetString() : null;
            string description = props.TryGetValue("description", out var d) ? d.GetString() : null;
            string parent = method == "POST" ? item.Id : item.ParentId;
            if (method == "POST" && (item.Type != "folder" || string.IsNullOrWhiteSpace(name)))
            {
                return Error(400, "request_parameter_invalid", "A folder needs a name and a parent folder.");
            }
            if (name != null && items.Values.Any(i => i.ParentId == parent && i.Name == name && i != item))
            {
                return Error(400, "resource_already_exists", "The name '" + name + "' is already in use.");
            }
            if (method == "POST")
            {
                item = new Item { Id = "folder." + Guid.NewGuid().ToString("N").Substring(0, 16), ParentId = parent, Type = "folder", Created = DateTime.UtcNow };
                items[item.Id] = item;
            }
            item.Name = name ?? item.Name;
            item.Description = description ?? item.Description;
            item.Updated = DateTime.UtcNow;
            Save();
            return Results.Json(item.ToJson(), statusCode: method == "POST" ? 201 : 200);
        }
        if (op == "files" && p.Length == 2 && method == "GET")
        {
            return Results.Json(new { data = items.Values.Where(i => i.ParentId == item.Id).OrderBy(i => i.Name).Select(i => i.ToJson()) });
        }
        if (op == "files" && p.Length == 3 && method == "PUT" && item.Type == "folder" && p[2] != "")
        {
            Item f = items.Values.FirstOrDefault(i => i.ParentId == item.Id && i.Name == p[2]);
            if (f != null && f.Type != "file")
            {
                return Error(400, "resource_already_exists", "The name '" + p[2] + "' is already in use.");
            }
            if (f == null)
            {
                f = new Item { Id = "file." + Guid.NewGuid().ToString("N").Substring(0, 16), Name = p[2], ParentId = item.Id, Type = "file", Created = DateTime.UtcNow };
                items[f.Id] = f;
            }
            File.WriteAllBytes(Path.Combine(data, "files", f.Id), body);
            f.Size = body.Length;
            f.Updated = DateTime.UtcNow;
            Save();
            return Results.Json(new { id = f.Id, name = f.Name, source = Api + f.Id + "/content/" }, statusCode: 201);
        }
        if (op == "content" && method == "GET" && item.Type == "file")
        {
            return Results.Bytes(File.ReadAllBytes(file), "application/octet-stream");
        }
        if (op == "shared_read_link" && method == "GET" && item.Type == "file")
        {
            item.Shared = true;
            Save();
            return Results.Json(new { link = item.Link });
        }
        return Error(400, "request_url_invalid", "The URL or method isn't supported for this item.");
    }
}

IResult Error(int status, string code, string message)
{
    return Results.Json(new { error = new { code, message } }, statusCode: status);
}

void Save()
{
    File.WriteAllText(index, JsonSerializer.Serialize(items));
}

// A self-signed certificate for both host names, CA-style so that it can stand in the trust
// store as its own root; kept across starts so that a trusting process stays valid.
static X509Certificate2 LoadOrMakeCertificate(string pem, string key)
{
    if (File.Exists(pem) && File.Exists(key))
    {
        var old = X509Certificate2.CreateFromPemFile(pem, key);
        if (old.NotAfter > DateTime.Now.AddDays(1))
        {
            return old;
        }
    }
    using RSA rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=Live stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("oauth.live.com");
    names.AddDnsName("apis.live.net");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
    Directory.CreateDirectory(Path.GetDirectoryName(pem));
    File.WriteAllText(pem, cert.ExportCertificatePem() + "\n");
    File.WriteAllText(key, rsa.ExportPkcs8PrivateKeyPem() + "\n");
    return cert;
}

class Item
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string ParentId { get; set; }
    public string Type { get; set; }
    public long Size { get; set; }
    public bool Shared { get; set; }
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
    public string Link { get { return "https://apis.live.net/redir?resid=" + Id; } }

    // The item in the v5.0 JSON shape: the fields SkydriveClient reads.
    public Dictionary<string, object> ToJson()
    {
        var json = new Dictionary<string, object>
        {
            ["id"] = Id, ["name"] = Name, ["description"] = Description, ["parent_id"] = ParentId,
            ["size"] = Size,
            ["comments_count"] = 0, ["comments_enabled"] = false, ["is_embeddable"] = true,
            ["link"] = Link, ["type"] = Type,
            ["created_time"] = Created.ToString("yyyy-MM-dd'T'HH:mm:ss'+0000'"),
            ["updated_time"] = Updated.ToString("yyyy-MM-dd'T'HH:mm:ss'+0000'"),
        };
        if (Type == "file")
        {
            json["source"] = "https://apis.live.net/v5.0/" + Id + "/content/";
        }
        else
        {
            json["upload_location"] = "https://apis.live.net/v5.0/" + Id + "/files/";
        }
        return json;
    }
}
