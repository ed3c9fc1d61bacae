/*
 * Holds the look of the settings window, a dark theme with a red accent, as shared static colors
 * and fonts, plus factory methods that build buttons, text boxes, labels and card panels already
 * styled with them, so callers only add text, size and position.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GamblingBlocker.TrayApp;

/// <summary>
/// Style-Konstanten für das Einstellungsfenster (und ggf. künftige
/// Fenster): dunkles Theme, roter Akzent.
/// </summary>
internal static class UiTheme
{
    /// <summary>
    /// Each color is parsed once from its HTML hex string when the class is first used.
    /// </summary>
    public static readonly Color Background = ColorTranslator.FromHtml("#16181c");
    public static readonly Color CardBackground = ColorTranslator.FromHtml("#22252b");
    public static readonly Color InputBackground = ColorTranslator.FromHtml("#1b1d22");
    public static readonly Color Accent = ColorTranslator.FromHtml("#d64545");
    public static readonly Color ButtonSecondary = ColorTranslator.FromHtml("#3a3d44");
    public static readonly Color TextPrimary = ColorTranslator.FromHtml("#eeeeee");
    public static readonly Color TextDim = ColorTranslator.FromHtml("#9aa0a6");
    public static readonly Color Success = ColorTranslator.FromHtml("#5fc97a");
    public static readonly Color Warning = ColorTranslator.FromHtml("#e0b23a");
    public static readonly Color Danger = ColorTranslator.FromHtml("#e05b5b");

    /// <summary>
    /// One Font instance per style is shared by every control that the factory methods create.
    /// </summary>
    public static readonly Font FontRegular = new("Segoe UI", 9.5f);
    public static readonly Font FontBold = new("Segoe UI", 9.5f, FontStyle.Bold);
    public static readonly Font FontHeading = new("Segoe UI", 11.5f, FontStyle.Bold);
    public static readonly Font FontTitle = new("Segoe UI", 15f, FontStyle.Bold);
    public static readonly Font FontSmall = new("Segoe UI", 8.5f);
    public static readonly Font FontStatusDot = new("Segoe UI", 12f);

    /// <summary>
    /// Builds a flat button with no border; the text is white unless a foreground color is given.
    /// </summary>
    public static Button Button(string text, Color background, Color? foreColor = null)
    {
        var b = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = background,
            ForeColor = foreColor ?? Color.White,
            Font = FontBold,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
        };
        // FlatAppearance is a sub-object of the button, so its border size is set after
        // construction.
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    /// <summary>
    /// The password flag masks input with the system character; the placeholder is set only when
    /// one is given.
    /// </summary>
    public static TextBox TextBox(bool password = false, string? placeholder = null)
    {
        var tb = new TextBox
        {
            BackColor = InputBackground,
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            Font = FontRegular,
            UseSystemPasswordChar = password,
        };
        if (placeholder is not null) tb.PlaceholderText = placeholder;
        return tb;
    }

    /// <summary>
    /// AutoSize is off, so the caller must size the label. An explicit font wins over the small
    /// flag, and the small flag wins over the regular font.
    /// </summary>
    public static Label Label(string text, bool dim = false, Font? font = null, bool small = false) =>
        new()
        {
            Text = text,
            AutoSize = false,
            ForeColor = dim ? TextDim : TextPrimary,
            Font = font ?? (small ? FontSmall : FontRegular),
            BackColor = Color.Transparent,
        };

    /// <summary>
    /// A plain panel with the card color; the caller sets its size, padding and children.
    /// </summary>
    public static Panel Card() => new()
    {
        BackColor = CardBackground,
    };
}
