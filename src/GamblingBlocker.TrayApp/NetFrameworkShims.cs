using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    /// <summary>Nachbau des .NET-Enums für net48 (dort fehlt Application.SetHighDpiMode).</summary>
    internal enum HighDpiMode
    {
        /// <summary>
        /// Values follow declaration order, so reordering members changes their numbers.
        /// </summary>
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled,
    }
}

/// <summary>
/// Mitglieder neuerer .NET-Versionen, die net48 fehlt und die die Dateien nutzen
/// (C#-14-Erweiterungsmitglieder im globalen Namensraum, damit die Aufrufer unverändert bleiben).
/// </summary>
internal static class NetFrameworkShims
{
    extension(Application)
    {
        /// <summary>Schaltet DPI-Bewusstsein des Prozesses ein; false, wo user32 fehlt (z.B. Mono).</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            try
            {
                // DpiUnaware returns true without a call. Every other mode maps to
                // SetProcessDPIAware, which gives system-wide awareness only.
                return mode == HighDpiMode.DpiUnaware || SetProcessDPIAware();
            }
            catch (Exception)
            {
                // Covers a missing user32 or entry point; the caller gets false instead of an
                // exception.
                return false;
            }
        }
    }

    extension(Environment)
    {
        /// <summary>Pfad des laufenden Programms (unter Mono die .exe, nicht mono selbst).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(TextBox box)
    {
        /// <summary>Hinweistext, gedimmt angezeigt, solange das Feld leer ist; wird nie zu Text.</summary>
        public string PlaceholderText
        {
            // The hint is a child Label found by name, so setting the text again reuses it instead
            // of adding handlers twice.
            get => box.Controls["placeholder"]?.Text ?? string.Empty;
            set
            {
                if (box.Controls["placeholder"] is not Label hint)
                {
                    // The label sits over the box, so clicking it forwards focus to the TextBox.
                    hint = new Label { Name = "placeholder", AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                }
                hint.Text = value;
                // Set immediately, because TextChanged only fires on later edits.
                hint.Visible = box.TextLength == 0;
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();
}
