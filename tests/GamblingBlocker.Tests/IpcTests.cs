/*
 * Most tests start the full service and send requests through IpcClient over the real pipe, then
 * check the responses, the saved config, the hosts file and the uninstall token. They cover status
 * and language, setting and removing a password, the permanent lock, the trusted contact, custom
 * domains and uninstall, plus the error codes for a wrong or short password, a permanent lock and
 * an invalid e-mail. The last test starts nothing, to see how an unreachable service is reported.
 */
using GamblingBlocker.Core;

namespace GamblingBlocker.Tests;

/// <summary>Die Aufträge des Einstellungsfensters und der Deinstallation über die echte Pipe.</summary>
public class IpcTests : TestEnvironment
{
    /// <summary>
    /// Nine characters, longer than the five-character password that ShortPassword_IsRefused
    /// expects to be refused.
    /// </summary>
    private const string Password = "geheim123";

    /// <summary>
    /// Fills only type, password and hostname; requests that need other fields, such as NewPassword
    /// or TrustedContactEmail, build their IpcRequest directly.
    /// </summary>
    private static Task<IpcResponse> Send(IpcRequestType type, string? password = null, string? hostname = null) =>
        IpcClient.SendAsync(new IpcRequest { Type = type, Password = password, Hostname = hostname });

    /// <summary>
    /// Sets the password with no OldPassword and asserts success, so a test stops right here if
    /// this first password is refused.
    /// </summary>
    private static async Task SetPasswordAsync() =>
        Assert.True((await IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.SetPassword, NewPassword = Password })).Ok);

    [Fact]
    public async Task Status_ReportsLockModeAndListCounts()
    {
        await StartServiceAsync();

        var status = await Send(IpcRequestType.GetStatus);

        Assert.True(status.Ok);
        // A fresh data folder starts unlocked, with curated domains but no custom ones.
        Assert.Equal(LockMode.None, status.LockMode);
        Assert.True(status.CuratedCount > 0);
        Assert.Empty(status.CustomDomains);
    }

    [Fact]
    public async Task Language_IsSavedAndFollowedByTheTray()
    {
        await StartServiceAsync();

        Assert.True((await IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.SetLanguage, Language = "de" })).Ok);

        Assert.Equal("de", (await Send(IpcRequestType.GetState)).Language);
        // The language is checked twice: in the state the service returns and through
        // Localization.ReadEffectiveLanguage, outside the pipe.
        Assert.Equal("de", Localization.ReadEffectiveLanguage());
    }

    [Fact]
    public async Task SetPassword_StoresOnlyAHashAndLocks()
    {
        await StartServiceAsync();

        await SetPasswordAsync();

        Assert.Equal(LockMode.Password, (await Send(IpcRequestType.GetStatus)).LockMode);
        // The plain password must not occur anywhere in the config file text.
        Assert.DoesNotContain(Password, File.ReadAllText(Paths.ConfigFile));
    }

    [Fact]
    public async Task RemovePassword_WithThePassword_Unlocks()
    {
        await StartServiceAsync();
        await SetPasswordAsync();

        Assert.True((await Send(IpcRequestType.RemovePassword, Password)).Ok);

        Assert.Equal(LockMode.None, (await Send(IpcRequestType.GetStatus)).LockMode);
    }

    [Fact]
    public async Task PermanentLock_IsSet()
    {
        await StartServiceAsync();

        Assert.True((await Send(IpcRequestType.SetPermanentLock)).Ok);

        Assert.Equal(LockMode.Permanent, (await Send(IpcRequestType.GetStatus)).LockMode);
    }

    [Fact]
    public async Task TrustedContact_IsSavedAndCleared()
    {
        await StartServiceAsync();

        await IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.SetTrustedContact, TrustedContactEmail = "hilfe@example.org" });
        Assert.Equal("hilfe@example.org", (await Send(IpcRequestType.GetStatus)).TrustedContactEmail);

        await IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.SetTrustedContact, TrustedContactEmail = "" });
        // An empty address clears the contact, and status then reports null rather than an empty
        // string.
        Assert.Null((await Send(IpcRequestType.GetStatus)).TrustedContactEmail);
    }

    [Fact]
    public async Task AddDomain_JoinsOnceAndReachesTheHostsFile()
    {
        await StartServiceAsync();

        await Send(IpcRequestType.AddDomain, hostname: "casino.example");
        // The second identical add must not create a duplicate entry; the hosts file must get both
        // the bare and the www name.
        await Send(IpcRequestType.AddDomain, hostname: "casino.example");

        Assert.Equal(new[] { "casino.example" }, (await Send(IpcRequestType.GetStatus)).CustomDomains);
        var hosts = File.ReadAllLines(HostsFile);
        Assert.Contains("127.0.0.1 casino.example", hosts);
        Assert.Contains("127.0.0.1 www.casino.example", hosts);
    }

    [Fact]
    public async Task RemoveDomain_InPasswordMode_LeavesListAndHostsFile()
    {
        await StartServiceAsync();
        await Send(IpcRequestType.AddDomain, hostname: "casino.example");
        await SetPasswordAsync();

        // In password mode the removal carries the password; with it the domain must leave both
        // the custom list and the hosts file.
        Assert.True((await Send(IpcRequestType.RemoveDomain, Password, "casino.example")).Ok);

        Assert.Empty((await Send(IpcRequestType.GetStatus)).CustomDomains);
        Assert.DoesNotContain("127.0.0.1 casino.example", File.ReadAllLines(HostsFile));
    }

    [Fact]
    public async Task Uninstall_WritesTokenAndRemovesTheSection()
    {
        await StartServiceAsync();
        await Send(IpcRequestType.PauseForHelper);

        Assert.True((await Send(IpcRequestType.Uninstall)).Ok);

        Assert.True(File.Exists(Paths.UninstallTokenFile));
        // After PauseForHelper and Uninstall the hosts file must hold exactly the two lines
        // TestEnvironment wrote, so the whole blocked section is gone and the foreign line stays.
        Assert.Equal(new[] { "127.0.0.1 localhost", ForeignLine }, File.ReadAllLines(HostsFile));
    }

    [Fact]
    public async Task WrongPassword_IsRefusedAndChangesNothing()
    {
        await StartServiceAsync();
        await SetPasswordAsync();

        Assert.Equal("WRONG_PASSWORD", (await Send(IpcRequestType.Uninstall, "falsch")).Error);
        // Uninstall with a wrong password and SetTrustedContact with none are refused alike, and
        // the final RemovePassword shows the original password still works.
        Assert.Equal("WRONG_PASSWORD", (await Send(IpcRequestType.SetTrustedContact)).Error);
        Assert.Equal("WRONG_PASSWORD", (await IpcClient.SendAsync(new IpcRequest
        {
            Type = IpcRequestType.SetPassword, OldPassword = "falsch", NewPassword = "anderes123",
        })).Error);

        // The refused uninstall must not have written the token file.
        Assert.False(File.Exists(Paths.UninstallTokenFile));
        Assert.True((await Send(IpcRequestType.RemovePassword, Password)).Ok);
    }

    [Fact]
    public async Task ShortPassword_IsRefused()
    {
        await StartServiceAsync();

        var response = await IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.SetPassword, NewPassword = "12345" });

        Assert.Equal("PASSWORD_TOO_SHORT", response.Error);
        Assert.Equal(LockMode.None, (await Send(IpcRequestType.GetStatus)).LockMode);
    }

    [Fact]
    public async Task PermanentLock_RefusesEveryLooseningButAllowsAddingDomains()
    {
        await StartServiceAsync();
        await Send(IpcRequestType.SetPermanentLock);

        // These requests carry no password and no hostname, yet the error is PERMANENT_LOCK rather
        // than WRONG_PASSWORD as in password mode.
        foreach (var type in new[] { IpcRequestType.SetPassword, IpcRequestType.RemovePassword, IpcRequestType.SetTrustedContact, IpcRequestType.RemoveDomain, IpcRequestType.Uninstall })
            Assert.Equal("PERMANENT_LOCK", (await Send(type)).Error);

        // Tightening stays allowed: AddDomain still succeeds under the permanent lock.
        Assert.True((await Send(IpcRequestType.AddDomain, hostname: "casino.example")).Ok);
    }

    [Fact]
    public async Task InvalidEmail_IsRefused()
    {
        await StartServiceAsync();

        // A string that is not an address is refused with INVALID_EMAIL.
        var response = await IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.SetTrustedContact, TrustedContactEmail = "keine-adresse" });

        Assert.Equal("INVALID_EMAIL", response.Error);
    }

    [Fact]
    public async Task UnreachableService_GivesNotOkWithoutError()
    {
        // No service runs here, so the request cannot reach the pipe; Ok false with a null Error
        // keeps this apart from a refusal that carries a code.
        var response = await Send(IpcRequestType.GetState);

        Assert.False(response.Ok);
        Assert.Null(response.Error);
    }
}
