/// <summary>The window's colours and fonts, in the report's family, and its two common controls.</summary>
internal static class Theme
{
    /// <summary>
    /// The background the panels sit on. The label colours are drawn over it.
    /// </summary>
    public static readonly Color ContrastColor = Color.White;
    public static readonly Color PrimaryColor = ColorTranslator.FromHtml("#0b3a75");
    public static readonly Color MutedColor = ColorTranslator.FromHtml("#5b6570");
    /// <summary>
    /// MakeLabel uses this when no colour is passed, because a default Color is Empty.
    /// </summary>
    public static readonly Color TextColor = ColorTranslator.FromHtml("#1b1f24");

    /// <summary>
    /// Each font is one shared instance for every control that uses it, so disposing it from one
    /// control would affect them all.
    /// </summary>
    public static readonly Font BodyFont = new("Segoe UI", 10F);
    public static readonly Font BodyLargeFont = new("Segoe UI", 12F);
    public static readonly Font SmallFont = new("Segoe UI", 8.5F);
    public static readonly Font HeadingFont = new("Segoe UI", 16F, FontStyle.Bold);
    public static readonly Font TitleFont = new("Segoe UI", 20F, FontStyle.Bold);
    public static readonly Font ButtonFont = new("Segoe UI", 10F, FontStyle.Bold);

    /// <summary>An auto-sized label; the default colour is the body text colour.</summary>
    public static Label MakeLabel(string text, Font font, Color color = default) => new()
    {
        Text = text,
        Font = font,
        ForeColor = color.IsEmpty ? TextColor : color,
        AutoSize = true,
        Margin = new Padding(0, 2, 0, 2)
    };

    /// <summary>A flat button in the primary colour.</summary>
    public static Button CreatePillButton(string text)
    {
        Button button = new()
        {
            Text = text,
            Font = ButtonFont,
            ForeColor = Color.White,
            BackColor = PrimaryColor,
            FlatStyle = FlatStyle.Flat,
            AutoSize = true,
            Padding = new Padding(14, 4, 14, 4),
            Margin = new Padding(0, 4, 12, 4),
            Cursor = Cursors.Hand
        };
        // A flat button still draws a border by default. Zero leaves a solid block of the primary
        // colour.
        button.FlatAppearance.BorderSize = 0;
        return button;
    }
}
