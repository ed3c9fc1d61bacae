/*
 * Shows a modal, always-on-top dialog with a masked text box and returns what was typed, or null
 * if the user cancels.
 */
using System.Windows.Forms;

namespace GamblingBlocker.Uninstaller;

internal static class PasswordPrompt
{
    public static string? Ask(string message)
    {
        using var form = new Form
        {
            Width = 420,
            Height = 170,
            Text = "Gambling-Blocker",
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            TopMost = true,
        };
        var label = new Label { Left = 16, Top = 16, Width = 380, Height = 40, Text = message };
        var textBox = new TextBox { Left = 16, Top = 60, Width = 370, UseSystemPasswordChar = true };
        var okButton = new Button { Text = GamblingBlocker.Core.Localization.T("promptOkButton"), Left = 210, Width = 80, Top = 95, DialogResult = DialogResult.OK };
        var cancelButton = new Button { Text = GamblingBlocker.Core.Localization.T("promptCancelButton"), Left = 300, Width = 90, Top = 95, DialogResult = DialogResult.Cancel };
        form.Controls.Add(label);
        form.Controls.Add(textBox);
        form.Controls.Add(okButton);
        form.Controls.Add(cancelButton);
        // Enter triggers OK and Esc triggers Cancel. Closing the window from the title bar also
        // yields Cancel.
        form.AcceptButton = okButton;
        form.CancelButton = cancelButton;
        // An empty entry returns an empty string, not null, so only Cancel, Esc or closing the
        // window count as cancellation to the caller.
        return form.ShowDialog() == DialogResult.OK ? textBox.Text : null;
    }
}
