using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using GamblingBlocker.Core;

namespace GamblingBlocker.Service;

/// <summary>
/// Named-Pipe-Server für Einstellungsfenster und Deinstallationsprogramm: je Verbindung eine
/// JSON-Zeile Anfrage, eine JSON-Zeile Antwort. Die Konfiguration wird nach jeder Änderung gespeichert.
/// </summary>
public class PipeServer : BackgroundService
{
    /// <summary>
    /// Must be at least the number of ListenAsync loops, or creating one of the pipe instances
    /// fails.
    /// </summary>
    private const int MaxInstances = 2;
    private const int MinPasswordLength = 6;
    /// <summary>
    /// Changing this value invalidates stored hashes, because the count is not saved with them.
    /// </summary>
    private const int Pbkdf2Iterations = 100_000;
    /// <summary>
    /// Covers reading the request and writing the reply, but not waiting for a connection.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    /// <summary>
    /// Handle runs under this lock, so the two pipe instances never load and save config.json at
    /// the same time. Without it, one change could overwrite the other.
    /// </summary>
    private readonly object _sync = new();
    private readonly BlockerEngine _engine;
    private readonly ILogger<PipeServer> _logger;

    public PipeServer(BlockerEngine engine, ILogger<PipeServer> logger)
    {
        _engine = engine;
        _logger = logger;
    }

    // Zwei Instanzen lauschen, damit eine bereitsteht, während die andere antwortet.
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(ListenAsync(stoppingToken), ListenAsync(stoppingToken));

    private async Task ListenAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new instance on every loop, disposed after one request, so each connection
                // carries exactly one request line.
                await using var pipe = CreatePipe();
                await pipe.WaitForConnectionAsync(stoppingToken);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                timeout.CancelAfter(RequestTimeout);

                // A client that closes without sending anything yields null and gets BAD_REQUEST.
                // Invalid JSON throws, is logged below, and gets no reply.
                string? line = await new StreamReader(pipe).ReadLineAsync(timeout.Token);
                var request = line is null ? null : JsonSerializer.Deserialize<IpcRequest>(line);
                IpcResponse response;
                lock (_sync) response = request is null ? Fail("BAD_REQUEST") : Handle(request);

                var writer = new StreamWriter(pipe) { AutoFlush = true };
                await writer.WriteLineAsync(JsonSerializer.Serialize(response).AsMemory(), timeout.Token);
                // Waits until the client has read the reply before the pipe is disposed.
                // WaitForPipeDrain is only supported on Windows.
                if (OperatingSystem.IsWindows()) pipe.WaitForPipeDrain();
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only a service stop ends the loop. A request timeout also throws
                // OperationCanceledException, but it falls to the general catch and the loop
                // continues.
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Fehlerhafte oder abgebrochene IPC-Anfrage verworfen.");
            }
        }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(IpcClient.PipeName, PipeDirection.InOut, MaxInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        // Der Dienst läuft als LocalSystem; Tray und Deinstallation laufen als angemeldeter Benutzer.
        var security = new PipeSecurity();
        // Any authenticated user may read and write the pipe. Protected requests rely on the lock
        // mode checks in Handle.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // The zeros request default buffer sizes.
        return NamedPipeServerStreamAcl.Create(IpcClient.PipeName, PipeDirection.InOut, MaxInstances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, security);
    }

    private IpcResponse Handle(IpcRequest request)
    {
        // Loaded fresh for every request, so changes made to config.json outside the service take
        // effect.
        var config = ConfigStore.Load();
        // Verweigerung für geschützte Änderungen; SetPassword prüft das alte Passwort.
        string? Refusal() => config.LockMode switch
        {
            LockMode.Permanent => "PERMANENT_LOCK",
            LockMode.Password when !VerifyPassword(config,
                request.Type == IpcRequestType.SetPassword ? request.OldPassword : request.Password) => "WRONG_PASSWORD",
            _ => null,
        };

        switch (request.Type)
        {
            // Under Permanent, every request listed here is refused; under Password, the password
            // must match. AddDomain, SetLanguage, SetPermanentLock and PauseForHelper are never
            // checked.
            case IpcRequestType.SetPassword or IpcRequestType.RemovePassword or IpcRequestType.RemoveDomain or IpcRequestType.Uninstall
                or IpcRequestType.SetTrustedContact
                when Refusal() is { } refusal:
                return Fail(refusal);
            case IpcRequestType.GetState:
            case IpcRequestType.GetStatus:
                return Status(config);
            case IpcRequestType.SetLanguage:
                // An empty value clears the setting and returns to the system language.
                // Unsupported values are stored as given.
                config.Language = string.IsNullOrEmpty(request.Language) ? null : request.Language;
                break;
            case IpcRequestType.SetPassword:
                if ((request.NewPassword?.Length ?? 0) < MinPasswordLength) return Fail("PASSWORD_TOO_SHORT");
                // A new 16-byte salt is created on every password change.
                config.PasswordSalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                config.PasswordHash = Hash(request.NewPassword!, config.PasswordSalt);
                // From None, no old password is required. From Permanent, the request was already
                // refused above.
                config.LockMode = LockMode.Password;
                break;
            case IpcRequestType.RemovePassword:
                config.LockMode = LockMode.None;
                // With hash and salt cleared, VerifyPassword fails for every input until a new
                // password is set.
                config.PasswordHash = config.PasswordSalt = null;
                break;
            case IpcRequestType.SetPermanentLock:
                config.LockMode = LockMode.Permanent;
                // No request handled here leaves Permanent once it is set.
                config.PasswordHash = config.PasswordSalt = null;
                break;
            case IpcRequestType.SetTrustedContact:
                string email = request.TrustedContactEmail?.Trim() ?? "";
                // An empty value clears the trusted contact.
                if (email.Length > 0 && !EmailPattern.IsMatch(email)) return Fail("INVALID_EMAIL");
                config.TrustedContactEmail = email.Length > 0 ? email : null;
                break;
            case IpcRequestType.AddDomain:
                string host = request.Hostname?.Trim().ToLowerInvariant() ?? "";
                if (Uri.CheckHostName(host) != UriHostNameType.Dns) return Fail("INVALID_DOMAIN");
                if (!config.CustomDomains.Contains(host)) config.CustomDomains.Add(host);
                break;
            case IpcRequestType.RemoveDomain:
                // Removal needs an exact match. Unlike AddDomain, the hostname is not trimmed or
                // lowercased here.
                config.CustomDomains.Remove(request.Hostname ?? "");
                break;
            case IpcRequestType.PauseForHelper:
                // Kept only in memory and not saved, so a restart ends the pause.
                _engine.PauseForHelper();
                return new IpcResponse { Ok = true };
            case IpcRequestType.Uninstall:
                // Token zuerst: danach startet keiner der Dienste den anderen neu.
                Directory.CreateDirectory(Paths.DataDirectory);
                // The token is written before the section is removed, so Reassert, which checks
                // for it, does not restore the section.
                File.WriteAllText(Paths.UninstallTokenFile, DateTime.UtcNow.ToString("O"));
                _engine.RemoveSection();
                _logger.LogInformation("Deinstallation freigegeben.");
                return new IpcResponse { Ok = true };
            default:
                return Fail("UNKNOWN_REQUEST");
        }

        ConfigStore.Save(config);
        // Only domain changes affect the hosts section.
        if (request.Type is IpcRequestType.AddDomain or IpcRequestType.RemoveDomain) _engine.ApplyBlockList();
        return new IpcResponse { Ok = true };
    }

    private IpcResponse Status(BlockerConfig config) => new()
    {
        Ok = true,
        Language = config.Language,
        LockMode = config.LockMode,
        CuratedCount = _engine.CuratedCount,
        CustomDomains = config.CustomDomains,
        RemoteDomainsCount = _engine.RemoteDomainsCount,
        RemoteDomainsFetchedAtUtc = _engine.RemoteDomainsFetchedAtUtc,
        TotalBlocked = BlockStats.TotalBlocked,
        BlockedThisMonth = BlockStats.BlockedThisMonth,
        TrustedContactEmail = config.TrustedContactEmail,
    };

    private static IpcResponse Fail(string error) => new() { Ok = false, Error = error };

    /// <summary>
    /// 32 bytes of PBKDF2-SHA256 output, stored as Base64.
    /// </summary>
    private static string Hash(string password, string salt) => Convert.ToBase64String(
        Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(salt), Pbkdf2Iterations, HashAlgorithmName.SHA256, 32));

    /// <summary>
    /// A null password or a missing hash or salt gives false. FixedTimeEquals takes the same time
    /// no matter where the bytes differ.
    /// </summary>
    private static bool VerifyPassword(BlockerConfig config, string? password) =>
        password is not null && config.PasswordHash is not null && config.PasswordSalt is not null &&
        CryptographicOperations.FixedTimeEquals(
            Convert.FromBase64String(Hash(password, config.PasswordSalt)), Convert.FromBase64String(config.PasswordHash));
}
