using TaldaDor.Core;
using TaldaDor.Core.Model;

/// <summary>Step 2: progress while the (fail-soft) scan runs.</summary>
internal sealed partial class ProgressPanel : UserControl
{
    private readonly Dictionary<string, Label> _dots = new();
    private readonly ProgressBar _overall;

    public ProgressPanel()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.ContrastColor;
        Padding = new Padding(40, 6, 40, 24);

        FlowLayoutPanel panel = new()
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Dock = DockStyle.Top
        };
        panel.Controls.Add(Theme.MakeLabel(Loc.Text("scan.heading"), Theme.HeadingFont));

        Label status = Theme.MakeLabel(Loc.Text("scan.status"), Theme.BodyFont, Theme.MutedColor);
        status.Margin = new Padding(0, 4, 0, 16);
        panel.Controls.Add(status);

        _overall = new ProgressBar
        {
            Width = 520,
            Height = 10,
            Maximum = SectionCatalog.InventoryItems.Count,
            Style = ProgressBarStyle.Continuous,
            Margin = new Padding(0, 0, 0, 16)
        };
        panel.Controls.Add(_overall);

        // Each row is keyed by item name; names must be unique or a later row's dot replaces the
        // earlier one in the map.
        foreach ((string name, string label) in SectionCatalog.InventoryItems)
        {
            FlowLayoutPanel row = new()
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 2, 0, 2)
            };
            Label dot = Theme.MakeLabel(Loc.Text("scan.row.dot.queued"), Theme.ButtonFont, Theme.MutedColor);
            // A fixed minimum width keeps the labels aligned when the dot glyph changes with the
            // state.
            dot.MinimumSize = new Size(28, 0);
            _dots[name] = dot;
            row.Controls.Add(dot);
            row.Controls.Add(Theme.MakeLabel(label, Theme.BodyFont));
            panel.Controls.Add(row);
        }

        Controls.Add(panel);
    }

    /// <summary>Every dot back to queued and the bar to zero, for a new scan.</summary>
    public void Reset()
    {
        foreach (Label dot in _dots.Values)
        {
            dot.Text = Loc.Text("scan.row.dot.queued");
            dot.ForeColor = Theme.MutedColor;
        }
        _overall.Value = 0;
    }

    /// <summary>A finished item: its dot shows how it came out, and the bar steps on.</summary>
    public void Report(ProfileIdentity item)
    {
        if (_dots.TryGetValue(item.Name, out Label? dot))
        {
            dot.Text = Loc.Text("scan.row.dot." + item.Status);
            // The report's chip colours: blue collected, amber partial, red unavailable.
            dot.ForeColor = item.Status switch
            {
                "collected" => Theme.PrimaryColor,
                "partial" => ColorTranslator.FromHtml("#9a5b00"),
                _ => ColorTranslator.FromHtml("#a4262c")
            };
        }
        _overall.Value = Math.Min(_overall.Maximum, _overall.Value + 1);
    }
}
