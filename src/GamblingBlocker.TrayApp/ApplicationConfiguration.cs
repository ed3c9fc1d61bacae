/*
 * Sets process-wide WinForms visual style, text rendering and DPI defaults before any window is
 * created.
 */
using System.Windows.Forms;

/// <summary>
/// Инициализация WinForms-приложения (обычно wizard-сгенерированный файл).
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // This throws once any window exists, so Program calls Initialize before Application.Run.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
