/*
 * Keeps the blocker present in the notification area. The constructor builds the tray icon and its
 * two-item menu, shows a welcome balloon and possibly an update balloon, then starts two UI-thread
 * timers. The 5-second timer polls the last blocked event and shows a warning balloon for each
 * newer one. The 10-second timer applies a changed display language and sets the tooltip from the
 * Windows service state. Requests to open the settings window come from the menu, from a
 * double-click on the icon, or from a signaled wait handle on another thread, and all of them
 * reuse one settings form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using GamblingBlocker.Core;
using Timer = System.Windows.Forms.Timer;

namespace GamblingBlocker.TrayApp;

public class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;
    // Der zuletzt angewendete Anzeige-Sprachcode. Wird im 10-Sekunden-Tick gegen
    // die effektive Sprache geprüft, damit ein Sprachwechsel auch im Tray-Icon-Menü ankommt.
    private string _lastAppliedLanguage = Localization.CurrentLanguage;
    private readonly ToolStripMenuItem _openSettingsMenuItem;
    private readonly ToolStripMenuItem _exitMenuItem;
    private readonly Timer _blockedEventTimer;
    private readonly Timer _statusTimer;
    private DateTime _lastSeenEventUtc = DateTime.MinValue;
    private RegisteredWaitHandle? _openSettingsRegistration;
    private SettingsForm? _settingsForm;
    /// <summary>
    /// Hidden, zero-size form that is never shown; it only gives thread-pool callbacks a window to
    /// marshal onto the UI thread through BeginInvoke.
    /// </summary>
    private readonly Form _invokeTarget = new() { ShowInTaskbar = false, Opacity = 0, Size = new Size(0, 0) };

    public TrayContext(EventWaitHandle openSettingsEvent)
    {
        // Reading Handle forces the window handle to be created now, because BeginInvoke on a
        // control without a handle throws.
        _ = _invokeTarget.Handle;
        // The callback runs on a thread-pool thread every time the event is signaled, with no
        // timeout and no limit on repeats, and hands OpenSettings to the UI thread.
        _openSettingsRegistration = ThreadPool.RegisterWaitForSingleObject(
            openSettingsEvent,
            (_, _) => _invokeTarget.BeginInvoke(new Action(OpenSettings)),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);

        _openSettingsMenuItem = new ToolStripMenuItem(Localization.T("trayMenuOpenSettings"));
        _openSettingsMenuItem.Click += (_, _) => OpenSettings();

        _exitMenuItem = new ToolStripMenuItem(Localization.T("trayMenuExit"));
        _exitMenuItem.Click += (_, _) => ExitThread();

        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add(_openSettingsMenuItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(_exitMenuItem);

        _trayIcon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!,
            Text = "Gambling-Blocker",
            Visible = true,
            ContextMenuStrip = contextMenu,
        };

        _trayIcon.DoubleClick += (_, _) => OpenSettings();

        _trayIcon.ShowBalloonTip(4000, "Gambling-Blocker", Localization.T("trayBalloonWelcomeText"), ToolTipIcon.Info);

        CheckForUpdateBalloon();

        // Seeds the watermark with the event that already exists, so a block from before startup
        // does not raise a balloon on the first tick.
        var existing = LastBlockedEvent.TryRead();
        if (existing is not null)
            _lastSeenEventUtc = existing.TimestampUtc;

        // Windows Forms timers tick on the UI thread, so the handlers can touch the icon and the
        // menu directly.
        _blockedEventTimer = new Timer { Interval = 5000 };
        _blockedEventTimer.Tick += (_, _) => SafeInvoke(CheckForNewBlockedEvent);
        _blockedEventTimer.Start();

        _statusTimer = new Timer { Interval = 10000 };
        _statusTimer.Tick += (_, _) => SafeInvoke(RefreshTrayTooltip);
        _statusTimer.Start();
        // Runs once right away, so the tooltip does not keep its fixed default text for the first
        // 10 seconds.
        RefreshTrayTooltip();
    }

    // Fehler im Timer-Tick dürfen die Tray-App nicht beenden.
    private static void SafeInvoke(Action action)
    {
        try { action(); }
        catch { }
    }

    private void RefreshTrayTooltip()
    {
        // Sprachwechsel aus dem Einstellungsfenster im Tray-Menü nachziehen.
        var effective = Localization.ReadEffectiveLanguage();
        // Menu texts are rebuilt only when the language has actually changed, not on every tick.
        if (effective != _lastAppliedLanguage)
        {
            Localization.SetLanguage(effective);
            _lastAppliedLanguage = effective;
            _openSettingsMenuItem.Text = Localization.T("trayMenuOpenSettings");
            _exitMenuItem.Text = Localization.T("trayMenuExit");
        }
        // A missing service or any query failure counts as not running, so the tooltip shows
        // inactive.
        bool running = IsServiceRunning("GamblingBlockerService");
        _trayIcon.Text = running
            ? Localization.T("trayTooltipActive")
            : Localization.T("trayTooltipInactive");
    }

    private static bool IsServiceRunning(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            return false;
        }
    }

    private void CheckForUpdateBalloon()
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
            var currentVersion = info.FileVersion;
            // Without a file version nothing is written, and no balloon is shown.
            if (string.IsNullOrEmpty(currentVersion)) return;

            bool previousExisted = File.Exists(Paths.LastTrayVersionFile);
            string? previousVersion = previousExisted
                ? File.ReadAllText(Paths.LastTrayVersionFile).Trim()
                : null;

            Directory.CreateDirectory(Paths.DataDirectory);
            File.WriteAllText(Paths.LastTrayVersionFile, currentVersion);

            if (previousExisted && previousVersion != currentVersion)
            {
                _trayIcon.ShowBalloonTip(
                    6000,
                    "Gambling-Blocker",
                    Localization.T("trayBalloonUpdatedFormat", currentVersion),
                    ToolTipIcon.Info);
            }
        }
        catch { /* best effort: Update-Ballon darf den Tray-Start nicht blockieren */ }
    }

    private void CheckForNewBlockedEvent()
    {
        var e = LastBlockedEvent.TryRead();
        if (e is null) return;
        // Only a strictly newer timestamp is reported, so the same event read again on later ticks
        // stays silent.
        if (e.TimestampUtc <= _lastSeenEventUtc) return;
        _lastSeenEventUtc = e.TimestampUtc;

        _trayIcon.ShowBalloonTip(
            6000,
            "Gambling-Blocker",
            Localization.T("trayBalloonBlockedFormat", e.Hostname),
            ToolTipIcon.Warning);
    }

    private void OpenSettings()
    {
        // Reuses a live form, restoring it from minimized; a closed and disposed form is replaced
        // by a new one.
        if (_settingsForm is { IsDisposed: false })
        {
            _settingsForm.WindowState = FormWindowState.Normal;
            _settingsForm.Activate();
            return;
        }
        _settingsForm = new SettingsForm();
        _settingsForm.Show();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The wait is unregistered first, so no late callback calls BeginInvoke on the invoke
            // target after it has been disposed.
            _openSettingsRegistration?.Unregister(null);
            _blockedEventTimer.Dispose();
            _statusTimer.Dispose();
            // Hiding the icon before disposal removes it from the notification area at once.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _invokeTarget.Dispose();
        }
        base.Dispose(disposing);
    }
}
