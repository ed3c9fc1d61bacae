using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using GamblingBlocker.Core;

namespace GamblingBlocker.TrayApp;

internal static class Program
{
    private const string MutexName = "Global\\GamblingBlockerTray_SingleInstance";
    private const string OpenSettingsEventName = "Global\\GamblingBlockerTray_OpenSettings";

    [STAThread]
    private static void Main()
    {
        // The using keeps the mutex held until Main returns; the Global prefix makes this one
        // instance across all user sessions.
        using var mutex = new Mutex(true, MutexName, out bool createdNew);
        if (!createdNew)
        {
            // Второй запуск (например, двойной щелчок по ярлыку): не плодим копию, а открываем настройки в уже запущенном экземпляре.
            try
            {
                using var existing = EventWaitHandle.OpenExisting(OpenSettingsEventName);
                existing.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Событие недоступно (экземпляр почти завершился) — тихо выходим.
            }
            return;
        }

        // AutoReset: каждый сигнал ловится ровно одним ожиданием.
        using var openSettingsSignal = new EventWaitHandle(false, EventResetMode.AutoReset, OpenSettingsEventName);

        Localization.Initialize();
        // Must be set before any window is created, so UI-thread exceptions go to the
        // ThreadException handler and get logged instead of the default dialog.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => LogUnhandled(e.Exception);
        // Covers non-UI threads; ExceptionObject may not be an Exception, and then null is logged.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogUnhandled(e.ExceptionObject as Exception);
        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext(openSettingsSignal));
    }

    private static void LogUnhandled(Exception? ex)
    {
        try
        {
            File.AppendAllText(Path.Combine(Paths.DataDirectory, "tray-error.log"), $"{DateTime.Now:O} {ex}\n\n");
        }
        catch
        {
            // журнал не должен ронять само приложение
        }
    }
}
