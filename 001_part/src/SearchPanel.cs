using System.Linq;
using TaldaDor.Core;
using TaldaDor.Core.Model;

/// <summary>Step 1: explain what the tool does, set expectations, start the scan.</summary>
internal sealed partial class SearchPanel : UserControl
{
    private readonly TextBox _nameBox;

    public event EventHandler<string>? ContinueRequested;

    public SearchPanel()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.ContrastColor;
        Padding = new Padding(40, 6, 40, 24);
        AutoScroll = true;

        // Top-down with no wrapping keeps one column; AutoSize plus the panel's AutoScroll lets a
        // long list scroll.
        FlowLayoutPanel panel = new()
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Dock = DockStyle.Top
        };
        panel.Controls.Add(Theme.MakeLabel(Loc.Text("welcome.heading"), Theme.HeadingFont));

        Label intro = Theme.MakeLabel(Loc.Text("welcome.intro"), Theme.BodyFont, Theme.MutedColor);
        // Width 0 in MaximumSize leaves height free, so the intro wraps at 820 pixels and grows
        // downward.
        intro.MaximumSize = new Size(820, 0);
        // Extra breathing room under the intro before the card below.
        intro.Margin = new Padding(0, 4, 0, 16);
        panel.Controls.Add(intro);

        TableLayoutPanel lists = new()
        {
            ColumnCount = 2,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 16)
        };
        // Two fixed 420-pixel columns keep the two cards equal width whatever their text.
        lists.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420F));
        lists.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420F));
        // The checked list comes from SectionCatalog.InventoryItems, the same source ProgressPanel
        // uses for its rows.
        lists.Controls.Add(
            MakeCheckCard(Loc.Text("welcome.checksCard.title"), SectionCatalog.InventoryItems.Select(static (item, _) => item.Label)),
            0,
            0);
        // The not-checked list is fixed text; it does not follow the catalog.
        lists.Controls.Add(MakeCheckCard(Loc.Text("welcome.notCheckedCard.title"), new[]
        {
            Loc.Text("welcome.notChecked.passwords"),
            Loc.Text("welcome.notChecked.emails"),
            Loc.Text("welcome.notChecked.browsingHistory"),
            Loc.Text("welcome.notChecked.files"),
            Loc.Text("welcome.notChecked.internet"),
            Loc.Text("welcome.notChecked.network")
        }), 1, 0);
        panel.Controls.Add(lists);

        panel.Controls.Add(Theme.MakeLabel(Loc.Text("welcome.representative.youToo"), Theme.BodyLargeFont));
        // MaxLength caps the name at 120 characters; the same label text doubles as the screen
        // reader name.
        _nameBox = new TextBox
        {
            Font = Theme.BodyFont,
            Width = 420,
            MaxLength = 120,
            Margin = new Padding(0, 4, 0, 4),
            AccessibleName = Loc.Text("welcome.representative.youToo")
        };
        panel.Controls.Add(_nameBox);

        Label disclaimer = Theme.MakeLabel(Loc.Text("welcome.representative.supportDisclaimer"), Theme.SmallFont, Theme.MutedColor);
        disclaimer.Margin = new Padding(0, 0, 0, 20);
        panel.Controls.Add(disclaimer);

        Button continueButton = Theme.CreatePillButton(Loc.Text("welcome.action.start"));
        continueButton.Click += OnContinueClick;
        panel.Controls.Add(continueButton);

        Controls.Add(panel);
    }

    /// <summary>A titled card listing one line per item.</summary>
    private static Control MakeCheckCard(string title, IEnumerable<string> lines)
    {
        FlowLayoutPanel card = new()
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(12),
            Margin = new Padding(0, 0, 16, 0)
        };
        Label heading = Theme.MakeLabel(title, Theme.ButtonFont, Theme.PrimaryColor);
        heading.Margin = new Padding(0, 0, 0, 6);
        card.Controls.Add(heading);
        foreach (string line in lines)
            card.Controls.Add(Theme.MakeLabel("\u2022 " + line, Theme.BodyFont));
        return card;
    }

    private void OnContinueClick(object? sender, EventArgs e)
    {
        ContinueRequested?.Invoke(this, _nameBox.Text.Trim());
    }
}
