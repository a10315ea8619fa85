// Stand-in for the Sunshine/Apollo host's web API (the streaming host is not rebuilt), on
// https://localhost:47990 with a self-signed certificate made at start. It keeps the paired clients
// and the PINs that streaming clients wait on (POST /client/pair plays the client's side).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Quavimex.Stubs;

public static class SunshineStub
{
    public record Login(string Username, string Password);
    public record PinRequest(string Pin, string Name);
    public record Client(string Uuid, string Name, long Perm);

    public static WebApplication Build(string user, string pass)
    {
        var builder = WebApplication.CreateBuilder();
        var cert = SelfSigned();
        builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(47990, l => l.UseHttps(cert)));
        var app = builder.Build();

        var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass));
        var waiting = new Dictionary<string, string>();
        var clients = new List<Client>();

        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path;
            if (path.StartsWithSegments("/api") && path != "/api/login" &&
                ctx.Request.Headers.Authorization != basic && ctx.Request.Cookies["session"] != session)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapPost("/api/login", (Login l, HttpResponse res) =>
        {
            if (l.Username != user || l.Password != pass)
                return Results.Unauthorized();
            res.Cookies.Append("session", session, new CookieOptions { HttpOnly = true, Secure = true });
            return Results.Json(new { status = true });
        });
        app.MapPost("/client/pair", (PinRequest p) =>
        {
            lock (clients) waiting[p.Pin] = p.Name;
            return Results.Json(new { status = true });
        });
        app.MapPost("/api/pin", (PinRequest p) =>
        {
            lock (clients)
            {
                if (!waiting.Remove(p.Pin))
                    return Results.Json(new { status = false });
                clients.Add(new Client(Guid.NewGuid().ToString(), p.Name, 0));
                return Results.Json(new { status = true });
            }
        });
        app.MapGet("/api/clients/list", () =>
        {
            lock (clients) return Results.Json(new { named_certs = clients.ToArray() });
        });
        app.MapPost("/api/clients/update", (Client c) =>
        {
            lock (clients)
            {
                var i = clients.FindIndex(x => x.Uuid == c.Uuid);
                if (i < 0)
                    return Results.NotFound();
                clients[i] = c;
                return Results.Json(new { status = true });
            }
        });
        return app;
    }

    private static X509Certificate2 SelfSigned()
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }
}
