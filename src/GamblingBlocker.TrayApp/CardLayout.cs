using System.Windows.Forms;

namespace GamblingBlocker.TrayApp;

/// <summary>
/// Выровненная вертикальная верстка содержимого карточки: единый отступ слева и сверху, колонки
/// фикс. ширины, строки ввода одной высоты.
/// </summary>
internal class CardLayout
{
    /// <summary>
    /// Shared by every control, so everything in a card lines up on one left edge.
    /// </summary>
    private const int PaddingX = 20;   // отступ слева — единый для заголовка, текста, строк ввода
    private const int PaddingTop = 18; // отступ сверху до первого заголовка
    private const int PaddingBottom = 20;

    private readonly int _contentWidth;
    private int _y;

    public Panel Panel { get; }

    /// <summary>width — ширина всей карточки целиком (внешние отступы учтены ниже).</summary>
    public CardLayout(int width)
    {
        // Example: a width of 520 gives a content width of 480, with 20 on each side.
        _contentWidth = width - PaddingX * 2;
        Panel = new Panel { BackColor = UiTheme.CardBackground, Width = width };
        _y = PaddingTop;
    }

    /// <summary>Рабочая ширина колонки содержимого (без внешних отступов).</summary>
    public int ContentWidth => _contentWidth;

    public CardLayout AddTitle(string text)
    {
        var label = UiTheme.Label(text, false, UiTheme.FontHeading);
        label.SetBounds(PaddingX, _y, _contentWidth, 26);
        Panel.Controls.Add(label);
        // A 26 px title plus a 6 px gap, matching the gap AddText leaves.
        _y += 32;
        return this;
    }

    public CardLayout AddText(string text, bool dim = true, int height = 20)
    {
        var label = UiTheme.Label(text, dim);
        label.SetBounds(PaddingX, _y, _contentWidth, height);
        Panel.Controls.Add(label);
        _y += height + 6;
        return this;
    }

    /// <summary>Контрол на всю ширину содержимого с фиксированной высотой.</summary>
    public CardLayout Add(Control control, int rowHeight, int? width = null, int gapAfter = 10)
    {
        control.SetBounds(PaddingX, _y, width ?? _contentWidth, rowHeight);
        Panel.Controls.Add(control);
        // Each Add moves the cursor down, so controls appear in call order.
        _y += rowHeight + gapAfter;
        return this;
    }

    /// <summary>Два контрола в одну строку (напр., поле + кнопка) одной высоты.</summary>
    public CardLayout AddRow(Control left, int leftWidth, Control right, int rightWidth, int height)
    {
        left.SetBounds(PaddingX, _y, leftWidth, height);
        // Right control starts 12 px after the left one; leftWidth + 12 + rightWidth should not
        // exceed ContentWidth.
        right.SetBounds(PaddingX + leftWidth + 12, _y, rightWidth, height);
        Panel.Controls.Add(left);
        Panel.Controls.Add(right);
        _y += height + 10;
        return this;
    }

    public CardLayout AddSpace(int height = 8)
    {
        _y += height;
        return this;
    }

    /// <summary>Итоговая высота содержимого; карточку растягиваем ровно под него.</summary>
    public Panel Build()
    {
        // Call only after the last Add; controls added later do not resize the panel.
        Panel.Height = _y + PaddingBottom;
        return Panel;
    }
}
