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
            listener.Prefixes.Add("http://127.0.0.1:80/");
            listener.Start();
            _logger.LogInformation("Blockseiten-Server läuft auf http://127.0.0.1:80/.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Blockseiten-Server konnte nicht gestartet werden (Port 80 evtl. belegt).");
            return;
        }

        using (listener)
        using (stoppingToken.Register(() => listener.Stop()))
        {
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
                    continue;
                }

                _ = HandleRequestAsync(context);
            }
        }
    }

    private Task HandleRequestAsync(HttpListenerContext context)
    {
        try
        {
            string host = context.Request.UserHostName;
            string displayHost = string.IsNullOrWhiteSpace(host) ? "diese Seite" : host;
            LastBlockedEvent.Write(displayHost);

            try
            {
                BlockStats.RecordBlock();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Statistik-Zaehlung fehlgeschlagen (unkritisch).");
            }

            if (!string.IsNullOrWhiteSpace(host))
            {
                try
                {
                    BlockerConfig config = ConfigStore.Load();
                    string language = !string.IsNullOrEmpty(config.Language)
                        ? config.Language
                        : Localization.DetectSystemLanguage();
                    _ = TrustedContactNotifier.NotifyAsync("site_blocked", config.TrustedContactEmail, language, host);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Vertrauensperson-Benachrichtigung (Blockseite) fehlgeschlagen (unkritisch).");
                }
            }

            string html = BlockedPageHtml.Render(displayHost, null);
            byte[] body = Encoding.UTF8.GetBytes(html);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.OutputStream.Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fehler beim Beantworten einer Blockseiten-Anfrage.");
        }

        return Task.CompletedTask;
    }
}
