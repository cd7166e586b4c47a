// Stand-in for the QuabeRia API server and Microsoft's sign-in service, on https://127.0.0.1 with a self-signed certificate.
// Usage: dotnet run --project stubs/Server -- --port N --cert-file PATH [--seed PATH]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using QuabeRia.Stubs.Server;

string Arg(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

int port = int.Parse(Arg("--port", "0"));
string certFile = Arg("--cert-file", null) ?? throw new ArgumentException("--cert-file PATH is required");
string seedPath = Arg("--seed", Path.Combine(AppContext.BaseDirectory, "seed.json"));

var store = new Store(seedPath);
// Microsoft's sign-in service presents a certificate that chains to a public root, but this one is
// self-signed and made anew on each start, valid from a day back to a year ahead; its PEM is
// written to --cert-file so that a client can choose to trust it.
var cert = MakeCertificate();
File.WriteAllText(certFile, cert.ExportCertificatePem() + "\n");

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(cert)));
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
builder.Services.AddRequestDecompression();
builder.Services.Configure<RouteOptions>(o => o.LowercaseUrls = false);

var app = builder.Build();
app.UseRequestDecompression();
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path;
    if (path.StartsWithSegments(Routes.Base, StringComparison.OrdinalIgnoreCase)
        && !path.Equals(Routes.Base + "/" + Routes.TokenExchange, StringComparison.OrdinalIgnoreCase))
    {
        string auth = ctx.Request.Headers.Authorization;
        bool ok = auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase);
        lock (store.Lock) ok = ok && store.AccessTokens.Contains(auth[7..].Trim());
        if (!ok)
        {
            ctx.Response.StatusCode = 401;
            return;
        }
    }
    await next();
});
Api.Map(app, store);
SignIn.Map(app, store);
Admin.Map(app, store);

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
Console.WriteLine($"LISTENING https://127.0.0.1:{new Uri(address).Port}/");
await app.WaitForShutdownAsync();

static X509Certificate2 MakeCertificate()
{
    using var key = RSA.Create(2048);
    var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddIpAddress(IPAddress.Loopback);
    san.AddDnsName("localhost");
    req.CertificateExtensions.Add(san.Build());
    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
}
