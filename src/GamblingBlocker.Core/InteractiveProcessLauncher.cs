using System.Runtime.InteropServices;

namespace GamblingBlocker.Core;

/// <summary>
/// Startet ein Programm aus dem Dienst (Session 0) heraus in der Sitzung des angemeldeten Benutzers.
/// </summary>
public static class InteractiveProcessLauncher
{
    /// <summary>
    /// This is the value WTSGetActiveConsoleSessionId returns when no session is attached to the
    /// console.
    /// </summary>
    private const uint NoSession = 0xFFFFFFFF;

    /// <returns>false, wenn kein Benutzer angemeldet ist oder der Start fehlschlägt.</returns>
    public static bool TryLaunchInActiveSession(string exePath)
    {
        IntPtr userToken = IntPtr.Zero;
        try
        {
            uint sessionId = WTSGetActiveConsoleSessionId();
            // WTSQueryUserToken only succeeds for a LocalSystem caller. In any other context it
            // fails, and this method returns false.
            if (sessionId == NoSession || !WTSQueryUserToken(sessionId, out userToken)) return false;

            // cb must hold the struct size. lpDesktop selects the interactive desktop so the
            // window appears for the user.
            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            // commandLine is null, so the program gets no arguments. Its working directory is its
            // own folder.
            if (!CreateProcessAsUser(userToken, exePath, null, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero,
                    Path.GetDirectoryName(exePath), ref startup, out var process))
            {
                return false;
            }
            // Closing the handles only drops this process's references; the launched program keeps
            // running.
            CloseHandle(process.hProcess);
            CloseHandle(process.hThread);
            return true;
        }
        catch (Exception)
        {
            return false; // z.B. kein Windows
        }
        finally
        {
            // The token is closed on every path, including failures after it was obtained.
            if (userToken != IntPtr.Zero) CloseHandle(userToken);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string? commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
        IntPtr environment, string? currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// The layout must match the native STARTUPINFOW. Unicode marshals the string fields as wide
    /// strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }
}
