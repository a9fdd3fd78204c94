// Stand-in for the backend: the scenery archive host. Serves https under the host name the
// program's downloader accepts, with a certificate made at the first start and kept beside the
// state file, and the archives from the scenery/ folder beside the state file at /scenery/NAME.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ValdaTec.Stubs.ApiServer;

public static class SceneryDownloads
{
    /// <summary>The one host the program's SceneryDownloader accepts.</summary>
    public const string Host = "downloads.example";

    /// <summary>
    /// Adds an https address on the http address's interface: port --downloadsPort, 5443 unless
    /// given (0 = any free one), its certificate named for <see cref="Host"/>.
    /// </summary>
    public static void UseHttps(WebApplicationBuilder builder, string stateDir)
    {
        var urls = builder.WebHost.GetSetting(WebHostDefaults.ServerUrlsKey)!;
        var bind = new Uri(urls.Split(';')[0]).Host;
        builder.WebHost.UseUrls($"{urls};https://{bind}:{builder.Configuration["downloadsPort"] ?? "5443"}");
        var cert = Certificate(stateDir);
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));
    }

    /// <summary>The certificate in DIR/downloads.example.pfx, made (with its .crt for the trust
    /// store) when there is none or it runs out within a day.</summary>
    static X509Certificate2 Certificate(string dir)
    {
        var pfx = Path.Combine(dir, Host + ".pfx");
        if (File.Exists(pfx) && X509CertificateLoader.LoadPkcs12FromFile(pfx, null) is var kept && kept.NotAfter > DateTime.Now.AddDays(1))
            return kept;
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + Host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(Host);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        var bytes = made.Export(X509ContentType.Pfx);
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(pfx, bytes);
        File.WriteAllText(Path.Combine(dir, Host + ".crt"), made.ExportCertificatePem());
        return X509CertificateLoader.LoadPkcs12(bytes, null);
    }

    /// <summary>GET /scenery/NAME: the archive NAME from the scenery/ folder beside the state file, with ranges.</summary>
    public static void Map(WebApplication app, Store store)
    {
        var dir = Path.Combine(Path.GetDirectoryName(store.StateFile)!, "scenery");
        app.MapGet("/scenery/{file}", (string file) =>
            Path.Combine(dir, Path.GetFileName(file)) is var path && File.Exists(path)
                ? Results.File(path, "application/zip", enableRangeProcessing: true)
                : Results.NotFound());
    }

    /// <summary>https://downloads.example:PORT, PORT being the one the https address listens on.</summary>
    internal static string Origin(HttpContext c) => $"https://{Host}:" + new Uri(c.RequestServices.GetRequiredService<IServer>()
        .Features.Get<IServerAddressesFeature>()!.Addresses.First(a => a.StartsWith("https:"))).Port;
}
