using TaldaDor.Core.Model;
using TaldaDor.Core.Report;

/// <summary>Step 3: the result of the scan, a row per section with its details, and what to do next.</summary>
internal sealed class BrowserListPanel : UserControl
{
    private readonly ListView _sections;
    private readonly ListBox _details;
    private readonly ListView _profiles;
    private readonly Label _message;
    private readonly Button[] _buttons;
    private readonly Button _send;
    private Snapshot? _snapshot;
    private bool _canSend;

    public event EventHandler? ScanAgainRequested;
    public event EventHandler? RecheckRequested;
    public event EventHandler? ManifestExportRequested;
    public event EventHandler? SendRequested;

    public BrowserListPanel()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.ContrastColor;
        Padding = new Padding(40, 6, 40, 24);
        AutoScroll = true;

        FlowLayoutPanel panel = new()
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Dock = DockStyle.Top
        };
        panel.Controls.Add(Theme.MakeLabel(Loc.Text("result.heading"), Theme.HeadingFont));
        Label intro = Theme.MakeLabel(Loc.Text("result.intro"), Theme.BodyFont, Theme.MutedColor);
        // A zero height in MaximumSize lets the text wrap at 900 pixels and grow downwards.
        intro.MaximumSize = new Size(900, 0);
        intro.Margin = new Padding(0, 4, 0, 12);
        panel.Controls.Add(intro);

        // The column widths add up to 880 (240 + 100 + 540), just inside the list's width of 900.
        _sections = MakeList(240, (Loc.Text("result.column.section"), 240), (Loc.Text("result.column.status"), 100), (Loc.Text("result.column.summary"), 540));
        // This also fires when a row is deselected, so ShowDetails must cope with an empty
        // selection.
        _sections.SelectedIndexChanged += (_, _) => ShowDetails();
        panel.Controls.Add(_sections);

        panel.Controls.Add(Theme.MakeLabel(Loc.Text("result.details.title"), Theme.ButtonFont, Theme.PrimaryColor));
        // With IntegralHeight off, the box keeps exactly 110 pixels rather than snapping to whole
        // rows.
        _details = new ListBox { Width = 900, Height = 110, Font = Theme.BodyFont, IntegralHeight = false };
        panel.Controls.Add(_details);

        panel.Controls.Add(Theme.MakeLabel(Loc.Text("result.browsers.title"), Theme.ButtonFont, Theme.PrimaryColor));
        // These columns add up to 880 as well (110 + 200 + 300 + 270).
        _profiles = MakeList(100, (Loc.Text("result.browsers.column.browser"), 110), (Loc.Text("result.browsers.column.profile"), 200),
            (Loc.Text("result.browsers.column.account"), 300), (Loc.Text("result.browsers.column.sync"), 270));
        panel.Controls.Add(_profiles);

        _message = Theme.MakeLabel("", Theme.BodyFont, Theme.MutedColor);
        _message.MaximumSize = new Size(900, 0);
        panel.Controls.Add(_message);

        FlowLayoutPanel buttons = new() { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
        Button scanAgain = Theme.CreatePillButton(Loc.Text("result.action.scanAgain"));
        scanAgain.Click += (_, _) => ScanAgainRequested?.Invoke(this, EventArgs.Empty);
        Button recheck = Theme.CreatePillButton(Loc.Text("result.action.recheck"));
        recheck.Click += (_, _) => RecheckRequested?.Invoke(this, EventArgs.Empty);
        Button export = Theme.CreatePillButton(Loc.Text("result.action.export"));
        export.Click += (_, _) => ManifestExportRequested?.Invoke(this, EventArgs.Empty);
        _send = Theme.CreatePillButton(Loc.Text("result.action.send"));
        _send.Click += (_, _) => SendRequested?.Invoke(this, EventArgs.Empty);
        // SetBusy switches these four together; _send is also kept on its own so that it can
        // follow _canSend.
        _buttons = new[] { scanAgain, recheck, export, _send };
        buttons.Controls.AddRange(_buttons);
        panel.Controls.Add(buttons);

        Controls.Add(panel);
    }

    /// <summary>Shows a snapshot: a row per section, the first section's details, a row per browser profile.</summary>
    public void LoadSnapshot(Snapshot snapshot, bool canSend)
    {
        _snapshot = snapshot;
        // Kept so that SetBusy(false) cannot re-enable Send for a snapshot that may not be sent.
        _canSend = canSend;
        _send.Enabled = canSend;
        _message.Text = "";

        _sections.Items.Clear();
        foreach (var (key, title, section) in snapshot.OrderedSections())
        {
            string name = SnapshotFinalizer.ShowsOtherAccountBadge(key, snapshot) ? title + " (" + Loc.Text("result.otherAccount") + ")" : title;
            // The Tag holds the section key, which ShowDetails casts back to a string; newlines in
            // the summary become spaces to keep one line per row.
            _sections.Items.Add(new ListViewItem(new[] { name, Loc.Text("result.status." + section.Status), section.Summary.Replace('\n', ' ') }) { Tag = key });
        }

        _profiles.Items.Clear();
        foreach (BrowserProfile p in snapshot.Browsers.Profiles)
        {
            // The null-forgiving operator relies on a signed-in profile always carrying an email.
            string account = p.SignedIn ? p.AccountEmail! : Loc.Text("result.browsers.notSignedIn");
            // A profile without a name shows its directory instead.
            _profiles.Items.Add(new ListViewItem(new[] { p.Browser, p.Name ?? p.Directory, account, ReportHtmlRenderer.SyncWording(p.SyncState) }));
        }

        // This relies on OrderedSections giving at least one row; with none, Items[0] throws.
        _sections.Items[0].Selected = true;
        ShowDetails();
    }

    /// <summary>While busy the buttons are off and the message says what is happening.</summary>
    public void SetBusy(bool busy, string? message)
    {
        // Send comes back on only when not busy and sending was allowed at load time.
        foreach (Button button in _buttons)
            button.Enabled = !busy && (button != _send || _canSend);
        _message.Text = message ?? "";
        UseWaitCursor = busy;
    }

    private void ShowDetails()
    {
        _details.Items.Clear();
        // Before the first load there is no snapshot, and between a deselect and a select nothing
        // is selected.
        if (_snapshot == null || _sections.SelectedItems.Count == 0)
            return;
        foreach (string line in SectionDetails.For((string)_sections.SelectedItems[0].Tag, _snapshot))
            _details.Items.Add(line);
    }

    private static ListView MakeList(int height, params (string Title, int Width)[] columns)
    {
        // With MultiSelect off, ShowDetails only ever needs SelectedItems[0]; with HideSelection
        // off, the row stays marked while a button has focus.
        ListView list = new()
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            Width = 900,
            Height = height,
            Font = Theme.BodyFont,
            Margin = new Padding(0, 2, 0, 10)
        };
        foreach (var (title, width) in columns)
            list.Columns.Add(title, width);
        return list;
    }
}
