/*
 * Runs the uninstall over IPC in a fixed order: it fetches state, then sends a pause request, then
 * branches on the lock mode. A permanent lock refuses, no lock uninstalls at once, and a password
 * lock prompts up to three times. After a successful uninstall, or when state cannot be fetched, a
 * localized feedback page opens in the default browser. The exit code is 0 on those paths and 1 on
 * every other path.
 */
using GamblingBlocker.Core;

namespace GamblingBlocker.Uninstaller;

internal static class Program
{
    static void OpenUninstallFeedback(IpcResponse state)
    {
        try
        {
            // The state's language is used only if it is in the supported list; otherwise the
            // detected system language is used.
            var lang = !string.IsNullOrEmpty(state.Language)
                && Array.IndexOf(Localization.SupportedLanguages, state.Language) >= 0
                ? state.Language!
                : Localization.DetectSystemLanguage();
            // German gets no path segment, while any other language gets one, e.g. "en" becomes
            // "en/".
            var prefix = lang == "de" ? "" : lang + "/";
            // The version stays empty if the executable path or its file version is unavailable,
            // and it is escaped before going into the query string.
            var version = "";
            try
            {
                var processPath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(processPath))
                {
                    version = System.Diagnostics.FileVersionInfo.GetVersionInfo(processPath).FileVersion ?? "";
                }
            }
            catch { /* ignore */ }
            var url = "https://feedback-site.example/" + prefix + "uninstall-feedback.html?v=" + Uri.EscapeDataString(version);
            // UseShellExecute lets the URL open with the default browser instead of being run as a
            // program. Any failure is swallowed, so the exit code is unaffected.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch { /* ignore */ }
    }

    [STAThread]
    static int Main()
    {
        ApplicationConfiguration.Initialize();
        Localization.Initialize();

        // Main blocks on each IPC call because it is synchronous and must stay on the STA thread
        // for WinForms.
        var state = IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.GetState }).GetAwaiter().GetResult();
        if (!state.Ok)
        {
            OpenUninstallFeedback(state);
            return 0;
        }
        if (!string.IsNullOrEmpty(state.Language))
        {
            Localization.SetLanguage(state.Language);
        }

        // The result of this request is not checked.
        IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.PauseForHelper }).GetAwaiter().GetResult();

        // A permanent lock returns 1 without ever sending an uninstall request.
        if (state.LockMode == LockMode.Permanent)
        {
            System.Windows.Forms.MessageBox.Show(Localization.T("uninstallPermanentText"), Localization.T("uninstallPermanentTitle"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return 1;
        }
        if (state.LockMode == LockMode.None)
        {
            var res = IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.Uninstall }).GetAwaiter().GetResult();
            if (res.Ok) { OpenUninstallFeedback(state); return 0; }
            return 1;
        }

        // Password lock
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // The first attempt shows the first-prompt text and attempts two and three show the
            // retry text.
            var pw = PasswordPrompt.Ask(attempt == 0
                ? Localization.T("uninstallPasswordPromptFirst")
                : Localization.T("uninstallPasswordPromptRetry"));
            if (pw == null) return 1; // User canceled

            var res = IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.Uninstall, Password = pw }).GetAwaiter().GetResult();
            if (res.Ok) { OpenUninstallFeedback(state); return 0; }
            // Only a wrong password uses up an attempt. Any other error is shown and ends with
            // exit code 1.
            if (res.Error != "WRONG_PASSWORD")
            {
                System.Windows.Forms.MessageBox.Show(Localization.T("errorGenericFormat", res.Error ?? "?"), "Gambling-Blocker", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return 1;
            }
        }
        // Reached only after three wrong passwords in a row.
        System.Windows.Forms.MessageBox.Show(Localization.T("uninstallTooManyAttempts"), "Gambling-Blocker", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        return 1;
    }
}
