using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace GamblingBlocker.Core;

/// <summary>
/// Serialized as numbers, so the client and the service must agree on the order of members.
/// </summary>
public enum IpcRequestType
{
    GetState,
    GetStatus,
    SetLanguage,
    SetPassword,
    RemovePassword,
    SetPermanentLock,
    SetTrustedContact,
    AddDomain,
    RemoveDomain,
    PauseForHelper,
    Uninstall,
}

public class IpcRequest
{
    public IpcRequestType Type { get; set; }
    public string? Language { get; set; }
    public string? Password { get; set; }
    public string? OldPassword { get; set; }
    public string? NewPassword { get; set; }
    public string? Hostname { get; set; }
    public string? TrustedContactEmail { get; set; }
}

public class IpcResponse
{
    public bool Ok { get; set; }
    /// <summary>Fehlercode (z.B. WRONG_PASSWORD); null, wenn der Dienst nicht erreichbar war.</summary>
    public string? Error { get; set; }
    public string? Language { get; set; }
    public LockMode LockMode { get; set; }
    public int CuratedCount { get; set; }
    public List<string> CustomDomains { get; set; } = new();
    public int RemoteDomainsCount { get; set; }
    public DateTime? RemoteDomainsFetchedAtUtc { get; set; }
    public long TotalBlocked { get; set; }
    public long BlockedThisMonth { get; set; }
    public string? TrustedContactEmail { get; set; }
}

/// <summary>
/// Client für die Named Pipe des Hauptdienstes: je Verbindung eine JSON-Zeile hin, eine zurück.
/// Wirft nie: ist der Dienst nicht erreichbar, kommt Ok = false mit Error = null zurück.
/// </summary>
public static class IpcClient
{
    public const string PipeName = "GamblingBlockerService.Ipc";
    private const int ConnectTimeoutMs = 3000;
    /// <summary>
    /// No byte order mark, so the bytes sent are exactly the JSON text.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    public static async Task<IpcResponse> SendAsync(IpcRequest request)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // If the service is not listening, this throws after 3 s and ends in the catch below.
            await pipe.ConnectAsync(ConnectTimeoutMs).ConfigureAwait(false);
            // AutoFlush sends the line at once; otherwise it would stay buffered while the client
            // waits for the reply.
            var writer = new StreamWriter(pipe, Utf8) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(request)).ConfigureAwait(false);
            string? line = await new StreamReader(pipe, Utf8).ReadLineAsync().ConfigureAwait(false);
            // A pipe closed without a reply, or a reply of "null", gives the same result as an
            // unreachable service: Ok = false and Error = null.
            return (line is null ? null : JsonSerializer.Deserialize<IpcResponse>(line)) ?? new IpcResponse();
        }
        catch (Exception)
        {
            // Timeouts, missing service and malformed replies all end here, and callers cannot
            // tell them apart.
            return new IpcResponse();
        }
    }
}
