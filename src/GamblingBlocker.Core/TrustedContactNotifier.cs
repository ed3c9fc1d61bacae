using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace GamblingBlocker.Core;

/// <summary>
/// Meldet Ereignisse (z.B. site_blocked) an den Server des Herstellers, der die
/// Vertrauensperson per E-Mail benachrichtigt. Fehler werden verschluckt.
/// </summary>
public static class TrustedContactNotifier
{
    private const string NotifyUrl = "https://updates.example/api/notify";
    /// <summary>
    /// One shared client serves all notifications, with a 15 s limit per request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task NotifyAsync(string eventType, string? email, string language, string host)
    {
        // Without a trusted contact, nothing is sent.
        if (string.IsNullOrWhiteSpace(email)) return;
        try
        {
            // The host is sent as received from the request, port included if present.
            string json = JsonSerializer.Serialize(new Dictionary<string, string?>
            {
                ["event"] = eventType,
                ["email"] = email,
                ["language"] = language,
                ["host"] = host,
            });
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The response status is not inspected. Any HTTP reply counts as done; only exceptions
            // reach the catch.
            using var response = await Http.PostAsync(NotifyUrl, content).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // best effort: die Blockseite wartet nicht auf die Benachrichtigung
        }
    }
}
