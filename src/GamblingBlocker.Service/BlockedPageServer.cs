/*
 * Serves a block page over plain HTTP on port 80 for whatever host name a request carries, so any
 * redirected domain gets the page. ExecuteAsync starts the listener and accepts requests in a
 * loop. It hands each request to HandleRequestAsync. Cancellation stops the listener, which ends
 * the loop. BuildBlockedPage is also used by the HTTPS server. It records the blocked host,
 * updates the statistics, notifies the trusted contact and returns the rendered HTML as UTF-8
 * bytes.
 */
namespace GamblingBlocker.Service;

using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GamblingBlocker.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Liefert die lokale Blockseite über HTTP auf 127.0.0.1:80 aus.
/// </summary>
public class BlockedPageServer : BackgroundService
{
    private readonly ILogger<BlockedPageServer> _logger;

    public BlockedPageServer(ILogger<BlockedPageServer> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        HttpListener listener = null;
        try
        {
            listener = new HttpListener();
            // The "+" wildcard matches any Host header, so a request for any domain that resolves
            // to this machine is answered with the same block page.
            listener.Prefixes.Add("http://+:80/"); // jeder Host-Header: gesperrte Domains zeigen auf 127.0.0.1
            listener.Start();
            _logger.LogInformation("Blockseiten-Server läuft auf http://127.0.0.1:80/.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Blockseiten-Server konnte nicht gestartet werden (Port 80 evtl. belegt).");
            // A failed start only ends this background service. The listener is not retried.
            return;
        }

        using (listener)
        using (stoppingToken.Register(() => listener.Stop()))
        {
            // Stopping the listener on cancellation makes the pending GetContextAsync throw. The
            // filtered catch below then treats that as a normal exit rather than an error.
            while (!stoppingToken.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (stoppingToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Fehler beim Annehmen einer Blockseiten-Anfrage.");
                    // Other accept errors are logged and skipped, so one bad request does not stop
                    // the server.
                    continue;
                }

                // HandleRequestAsync does all its work synchronously. The response is therefore
                // written before the loop accepts the next request.
                _ = HandleRequestAsync(context);
            }
        }
    }

    private Task HandleRequestAsync(HttpListenerContext context)
    {
        try
        {
            // UserHostName comes from the Host header and may include a port.
            string host = context.Request.UserHostName;
            byte[] body = BuildBlockedPage(host, _logger);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            // Closing the output stream completes and sends the response. ContentLength64 must
            // match the bytes written.
            context.Response.OutputStream.Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fehler beim Beantworten einer Blockseiten-Anfrage.");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Gemeinsam mit <see cref="HttpsBlockedPageServer"/>: letztes Blockereignis, Statistik,
    /// Benachrichtigung der Vertrauensperson und die gerenderte Blockseite.
    /// </summary>
    internal static byte[] BuildBlockedPage(string? host, ILogger logger)
    {
        // The fallback text is only for display. Statistics are still counted, but no notification
        // is sent without a real host.
        string displayHost = string.IsNullOrWhiteSpace(host) ? "diese Seite" : host;
        LastBlockedEvent.Write(displayHost);

        try
        {
            BlockStats.RecordBlock();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Statistik-Zaehlung fehlgeschlagen (unkritisch).");
        }

        if (!string.IsNullOrWhiteSpace(host))
        {
            try
            {
                BlockerConfig config = ConfigStore.Load();
                string language = !string.IsNullOrEmpty(config.Language)
                    ? config.Language
                    : Localization.DetectSystemLanguage();
                // The notification task is not awaited, so this catch only covers synchronous
                // failures such as loading the config.
                _ = TrustedContactNotifier.NotifyAsync("site_blocked", config.TrustedContactEmail, language, host);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Vertrauensperson-Benachrichtigung (Blockseite) fehlgeschlagen (unkritisch).");
            }
        }

        string html = BlockedPageHtml.Render(displayHost, null);
        return Encoding.UTF8.GetBytes(html);
    }
}
