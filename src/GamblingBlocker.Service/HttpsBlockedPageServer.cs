using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GamblingBlocker.Core;

namespace GamblingBlocker.Service;

/// <summary>
/// HTTPS-Gegenstück zu <see cref="BlockedPageServer"/>: liefert die Blockseite auf 127.0.0.1:443 aus,
/// mit einem selbstsignierten Zertifikat, das einmal erzeugt und im Datenverzeichnis abgelegt wird.
/// </summary>
public class HttpsBlockedPageServer : BackgroundService
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    private readonly ILogger<HttpsBlockedPageServer> _logger;

    public HttpsBlockedPageServer(ILogger<HttpsBlockedPageServer> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        TcpListener listener;
        X509Certificate2 certificate;
        try
        {
            certificate = LoadOrCreateCertificate();
            listener = new TcpListener(IPAddress.Loopback, 443);
            listener.Start();
            _logger.LogInformation("HTTPS-Blockseiten-Server läuft auf https://127.0.0.1:443/.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HTTPS-Blockseiten-Server konnte nicht gestartet werden (Port 443 evtl. belegt).");
            return;
        }

        using (certificate)
        using (stoppingToken.Register(listener.Stop))
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(stoppingToken);
                }
                catch (Exception) when (stoppingToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Fehler beim Annehmen einer HTTPS-Blockseiten-Anfrage.");
                    continue;
                }

                // Not awaited, so each client is handled on its own under its own timeout.
                _ = HandleClientAsync(client, certificate);
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, X509Certificate2 certificate)
    {
        using (client)
        using (var timeout = new CancellationTokenSource(RequestTimeout))
        {
            try
            {
                await using var ssl = new SslStream(client.GetStream());
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, timeout.Token);

                // Anfragekopf bis zur Leerzeile lesen; nur der Host-Header zählt.
                string? host = null;
                // An ASCII reader over the TLS stream. A request body, if there is one, is never
                // read.
                var reader = new StreamReader(ssl, Encoding.ASCII);
                // Stops at the empty line that ends the header, or at end of stream, where
                // ReadLineAsync returns null.
                for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync(timeout.Token));)
                {
                    // "Host:" is 5 characters long, so [5..] starts right after the colon. The
                    // value may keep a port, for example "example.com:443".
                    if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) host = line[5..].Trim();
                }

                byte[] body = BlockedPageServer.BuildBlockedPage(host, _logger);
                // Connection: close means one request per connection; the using block then
                // disposes the client.
                byte[] head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                await ssl.WriteAsync(head, timeout.Token);
                await ssl.WriteAsync(body, timeout.Token);
            }
            catch (Exception ex)
            {
                // Browser brechen den Handshake beim selbstsignierten Zertifikat oft ab: kein Fehler.
                _logger.LogDebug(ex, "HTTPS-Blockseiten-Anfrage abgebrochen.");
            }
        }
    }

    private static X509Certificate2 LoadOrCreateCertificate()
    {
        // Created once and reused. Deleting the file produces a new certificate on the next start.
        string path = Path.Combine(Paths.DataDirectory, "blockpage-cert.pfx");
        if (!File.Exists(path))
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Gambling-Blocker", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Valid from one day back, which tolerates clock skew, for ten years.
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            Directory.CreateDirectory(Paths.DataDirectory);
            // Exported with the private key and without a password, which is why it is loaded with
            // null.
            File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(path, null);
    }
}
