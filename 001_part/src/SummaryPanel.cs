using System.Diagnostics;
using TaldaDor.Core.Send;

/// <summary>Step 4: how sending went, the job settings that went with it, and what to do next.</summary>
internal sealed class SummaryPanel : UserControl
{
    private readonly Label _message;
    private readonly Label _detail;
    private readonly Label _settings;
    private readonly LinkLabel _link;
    private readonly Label _status;

    public event EventHandler? DoneRequested;
    public event EventHandler? RecheckRequested;
    public event EventHandler? ExportRequested;

    public SummaryPanel()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.ContrastColor;
        Padding = new Padding(40, 6, 40, 24);

        // The panel is top-docked and auto-sized, so it grows with its contents instead of filling
        // the control.
        FlowLayoutPanel panel = new()
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Dock = DockStyle.Top
        };
        panel.Controls.Add(Theme.MakeLabel(Loc.Text("summary.heading"), Theme.HeadingFont));
        _message = Theme.MakeLabel("", Theme.BodyLargeFont);
        _detail = Theme.MakeLabel("", Theme.SmallFont, Theme.MutedColor);
        _settings = Theme.MakeLabel("", Theme.BodyFont);
        _link = new LinkLabel { AutoSize = true, Font = Theme.BodyFont, LinkColor = Theme.PrimaryColor, Text = Loc.Text("summary.link") };
        // The URL is read from Tag at click time, so it follows the latest SetOutcome.
        _link.LinkClicked += (_, _) => Open((string)_link.Tag);
        _status = Theme.MakeLabel("", Theme.BodyFont, Theme.MutedColor);
        // LinkLabel derives from Label, so the link gets the same width cap and margins.
        foreach (Label label in new[] { _message, _detail, _settings, _link, _status })
        {
            // Height 0 leaves height unlimited, and the 900 width cap makes long auto-sized text
            // wrap instead of widening the panel.
            label.MaximumSize = new Size(900, 0);
            label.Margin = new Padding(0, 8, 0, 4);
            panel.Controls.Add(label);
        }

        FlowLayoutPanel buttons = new() { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
        Button done = Theme.CreatePillButton(Loc.Text("summary.action.done"));
        done.Click += (_, _) => DoneRequested?.Invoke(this, EventArgs.Empty);
        Button recheck = Theme.CreatePillButton(Loc.Text("summary.action.recheck"));
        recheck.Click += (_, _) => RecheckRequested?.Invoke(this, EventArgs.Empty);
        Button export = Theme.CreatePillButton(Loc.Text("summary.action.export"));
        export.Click += (_, _) => ExportRequested?.Invoke(this, EventArgs.Empty);
        // The buttons appear left to right in this order.
        buttons.Controls.AddRange(new Control[] { done, recheck, export });
        panel.Controls.Add(buttons);

        Controls.Add(panel);
    }

    /// <summary>The outcome's message as it is, its detail muted, the job settings when there are any, and the disposition link.</summary>
    public void SetOutcome(SendOutcome outcome, SendSettings2? settings, string dispositionBaseUrl)
    {
        _message.Text = outcome.Message;
        _detail.Text = outcome.Detail ?? "";
        // Visibility follows null and not blankness, so an empty Detail still takes up a line.
        _detail.Visible = outcome.Detail != null;
        // With no settings the previous job text stays in the label, only hidden.
        _settings.Visible = settings != null;
        if (settings != null)
        {
            _settings.Text = string.Join(Environment.NewLine,
                Loc.Text("summary.job.id") + " " + settings.Id,
                Loc.Text("summary.job.coveringAction") + " " + settings.CoveringAction,
                Loc.Text("summary.job.deployMethod") + " " + settings.DeployMethod,
                Loc.Text("summary.job.coveringReachable") + " " + settings.CoveringReachable);
        }
        // The job id is appended to the base URL as is. With no settings, the link is the base URL
        // alone.
        _link.Tag = dispositionBaseUrl + settings?.Id;
        // Only the base URL decides visibility, so a blank base hides the link even when there is
        // a job id.
        _link.Visible = !string.IsNullOrWhiteSpace(dispositionBaseUrl);
        // Clears a status left from an earlier outcome, such as an export path.
        _status.Text = "";
    }

    /// <summary>A line under the outcome, such as where an export was saved.</summary>
    public void SetStatus(string text) => _status.Text = text;

    private static void Open(string url)
    {
        // A PC with no browser to open the link leaves it shown but unopened.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
