// Stand-in fuer den Update- und Benachrichtigungsserver https://updates.example (127.0.0.2:443).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

// Serves files from the folder named by the first argument over HTTPS with a freshly made
// self-signed certificate, whose PEM it writes into that folder, and appends each notify request
// as a plain-text mail to mailbox.txt there.
if (args.Length < 1) { Console.Error.WriteLine("Aufruf: UpdateServer <Ordner>"); return 1; }
var root = Path.GetFullPath(args[0]);
Directory.CreateDirectory(root);

// Selbstsigniertes Zertifikat fuer updates.example, als PEM abgelegt (SSL_CERT_FILE).
using var rsa = RSA.Create(2048);
var req = new CertificateRequest("CN=updates.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddDnsName("updates.example");
req.CertificateExtensions.Add(san.Build());
req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
using var tmp = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
var cert = X509CertificateLoader.LoadPkcs12(tmp.Export(X509ContentType.Pfx), null);
var pem = Path.Combine(root, "updates.example.pem");
File.WriteAllText(pem, tmp.ExportCertificatePem() + "\n");

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Parse("127.0.0.2"), 443, o => o.UseHttps(cert)));
var app = builder.Build();

// Liefert eine Datei unterhalb des Ordners; nichts ausserhalb davon.
IResult Serve(string rel)
{
    var full = Path.GetFullPath(Path.Combine(root, rel));
    if (!full.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(full)) return Results.NotFound();
    return Results.File(full, full.EndsWith(".json") ? "application/json" : "application/octet-stream");
}

app.MapGet("/domains.json", () => Serve("domains.json"));
app.MapGet("/downloads/{**path}", (string path) => Serve(Path.Combine("downloads", path)));

var mailLock = new object();
app.MapPost("/api/notify", async (HttpRequest r) =>
{
    Notify? n;
    try { n = await JsonSerializer.DeserializeAsync<Notify>(r.Body, new JsonSerializerOptions(JsonSerializerDefaults.Web)); }
    catch (JsonException) { return Results.BadRequest(); }
    if (string.IsNullOrWhiteSpace(n?.Email)) return Results.BadRequest();
    var body = n.Language == "de"
        ? $"Auf diesem Rechner wurde der Aufruf der Glücksspielseite {n.Host} blockiert."
        : $"An attempt to open the gambling site {n.Host} was blocked on this computer.";
    var mail = $"To: {n.Email}\nLanguage: {n.Language}\nEvent: {n.Event}\nHost: {n.Host}\nDate: {DateTime.UtcNow:u}\n\n{body}\n\n";
    lock (mailLock) File.AppendAllText(Path.Combine(root, "mailbox.txt"), mail);
    app.Logger.LogInformation("Benachrichtigung an {Email} in mailbox.txt geschrieben.", n.Email);
    return Results.Ok();
});

app.Logger.LogInformation("Lausche auf https://127.0.0.2:443, Zertifikat: {Pem}", pem);
app.Run();
return 0;

record Notify(string? Event, string? Email, string? Language, string? Host);
