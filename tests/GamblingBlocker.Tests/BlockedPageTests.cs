/*
 * Starts the full service and requests the blocked page over plain HTTP and over HTTPS on the
 * loopback address, with a gambling host in the Host header. It checks that the page names the
 * host, that the last blocked event read back names it and that the blocked count has risen by
 * exactly one.
 */
using GamblingBlocker.Core;

namespace GamblingBlocker.Tests;

/// <summary>Die Blockseite über HTTP (Port 80) und HTTPS (Port 443), wie der Dienst sie startet.</summary>
public class BlockedPageTests : TestEnvironment
{
    [Theory]
    [InlineData("http://127.0.0.1/")]
    [InlineData("https://127.0.0.1/")]
    public async Task BlockedPage_NamesTheHostAndIsRecorded(string url)
    {
        await StartServiceAsync();
        long before = (await IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.GetStatus })).TotalBlocked;
        // The callback accepts every server certificate, so the HTTPS case does not fail on
        // certificate validation.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });

        HttpResponseMessage page;
        // The exception filter catches only attempts 1 to 49, so at most 49 waits of 200 ms (about
        // ten seconds) pass before the 50th failure propagates and fails the test.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                page = await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Host = "casino.example" } });
                break;
            }
            catch (HttpRequestException) when (attempt < 50)
            {
                await Task.Delay(200); // der Server erzeugt beim ersten Start noch sein Zertifikat
            }
        }

        Assert.Contains("<strong>casino.example</strong>", await page.Content.ReadAsStringAsync());
        Assert.Equal("casino.example", LastBlockedEvent.TryRead()?.Hostname);
        Assert.Equal(before + 1, (await IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.GetStatus })).TotalBlocked);
    }
}
