using System.ComponentModel;
using System.Diagnostics;
using TaldaDor.Core;
using TaldaDor.Core.Model;
using TaldaDor.Core.Send;

/// <summary>The main window: header, then name → scan → result → send.</summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Holds whichever step panel is current; ShowStep swaps its content, so the header never
    /// moves.
    /// </summary>
    private readonly Panel _host;
    private readonly SearchPanel _search = new();
    private readonly ProgressPanel _progress = new();
    private readonly BrowserListPanel _browsers = new();
    private readonly SummaryPanel _summary = new();
    /// <summary>
    /// One token for the window's lifetime: closing cancels any scan or send still running, and
    /// later steps reuse it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Snapshot? _snapshot;
    private AccountKey? _accountKey;
    private SendSettings2? _sendSettings;

    public MainForm()
    {
        Text = "TORTALIX PC Inventory — Launch Manager";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.BodyFont;
        BackColor = Theme.ContrastColor;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1060, 800);
        MinimumSize = new Size(860, 620);
        string? exePath = Environment.ProcessPath;
        // ProcessPath can be null, and extracting the icon can throw; either way the default icon
        // stays.
        if (exePath != null)
        {
            try { Icon = Icon.ExtractAssociatedIcon(exePath); }
            catch (Exception ex) when (ex is ArgumentException or IOException) { }
        }

        Panel header = new()
        {
            Dock = DockStyle.Top,
            Height = 84,
            Padding = new Padding(40, 12, 40, 4),
            BackColor = Theme.ContrastColor
        };
        // Without an embedded logo the header shows the window title as text instead.
        Image? logo = EmbeddedPayload.LoadLogo();
        if (logo != null)
        {
            header.Controls.Add(new PictureBox
            {
                Image = logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Left,
                Width = 142,
                AccessibleName = Loc.Text("logo.accessibleName"),
                TabStop = false
            });
        }
        else
        {
            Label fallback = Theme.MakeLabel(Loc.Text("app.window.title"), Theme.TitleFont, Theme.PrimaryColor);
            fallback.Dock = DockStyle.Left;
            header.Controls.Add(fallback);
        }

        _host = new Panel { Dock = DockStyle.Fill, BackColor = Theme.ContrastColor };
        // Docking is applied in reverse order of adding, so the header added last claims the top
        // and the host fills what is left.
        Controls.Add(_host);
        Controls.Add(header);

        _search.ContinueRequested += OnContinueRequested;
        _browsers.ScanAgainRequested += OnScanAgainRequested;
        _browsers.SendRequested += OnSendRequested;
        _browsers.RecheckRequested += OnRecheckRequested;
        _browsers.ManifestExportRequested += OnManifestExportRequested;
        _summary.DoneRequested += OnDoneRequested;
        _summary.RecheckRequested += OnSummaryRecheckRequested;
        _summary.ExportRequested += OnExportRequested;

        ShowStep(_search);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancel before the base call so awaits in ScanAsync and SendReportAsync see cancellation
        // and return early without touching the UI.
        _cts.Cancel();
        base.OnFormClosing(e);
    }

    private async Task ScanAsync(string source)
    {
        _progress.Reset();
        ShowStep(_progress);
        try
        {
            Progress<ProfileIdentity> progress = new(_progress.Report);
            _snapshot = await SnapshotService.LoadAsync(source, progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // window closed during the scan — nothing to show
            return;
        }

        // A new snapshot invalidates any account key or job settings from an earlier send.
        ResetSendState();
        _browsers.LoadSnapshot(_snapshot!, GraphMailSender.LoadConfiguration().IsConfigured);
        ShowStep(_browsers);
    }

    /// <summary>
    /// async void is needed for an event handler; OpenReportAsync catches nothing beyond the
    /// browser start, so a failed refresh surfaces as an unhandled exception.
    /// </summary>
    private async void OnSummaryRecheckRequested(object? sender, EventArgs e)
    {
        ShowStep(_browsers);
        await OpenReportAsync();
    }

    private async void OnSendRequested(object? sender, EventArgs e)
    {
        await SendReportAsync();
    }

    private async Task SendReportAsync()
    {
        // Sending needs both a snapshot and an account key; with either missing the click does
        // nothing.
        if (_snapshot == null || _accountKey == null)
            return;

        _browsers.SetBusy(true, Loc.Text("send.progress.sending"));
        SendOutcome outcome;
        try
        {
            // With no job settings the report goes out with an empty Id and the localized
            // "none"/"no" answers.
            SendSettings2 settings = _sendSettings ?? new SendSettings2
            (
                string.Empty,
                Loc.Text("result.job.coveringAction.none"),
                Loc.Text("result.job.deployMethod.none"),
                Loc.Text("result.job.coveringReachable.no")
            );
            outcome = await GraphMailSender.SendAsync
            (
                _snapshot,
                _accountKey,
                settings,
                _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // window closed during upload
            return;
        }
        finally
        {
            // The form may already be disposed when cancellation ends the await, so the busy state
            // is only cleared on a live form.
            if (!IsDisposed)
                _browsers.SetBusy(false, string.Empty);
        }

        // Passes the possibly null _sendSettings, not the defaulted settings used for sending.
        _summary.SetOutcome(outcome, _sendSettings, GraphMailSender.DispositionBaseUrl());
        ShowStep(_summary);
    }

    private async void OnRecheckRequested(object? sender, EventArgs e)
    {
        await OpenReportAsync();
    }

    private async void OnContinueRequested(object? sender, string source)
    {
        await ScanAsync(source);
    }

    private async Task OpenReportAsync()
    {
        if (_snapshot == null)
            return;

        try
        {
            // Failure to open the browser is ignored; the prompt below still lets the user
            // re-check.
            Process.Start(new ProcessStartInfo("https://checkup.example/") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
        }

        if (MessageBox.Show
            (
                this,
                Loc.Text("recheck.prompt.text"),
                Loc.Text("recheck.prompt.title"),
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information
            ) != DialogResult.OK)
            return;

        _browsers.SetBusy(true, Loc.Text("recheck.progress.reading"));
        try
        {
            // Refreshes the existing snapshot in place, so the same instance is reloaded into the
            // list.
            await SnapshotService.RefreshAsync(_snapshot);
            ResetSendState();
            _browsers.LoadSnapshot(_snapshot, GraphMailSender.LoadConfiguration().IsConfigured);
        }
        finally
        {
            // Runs even when the refresh throws, so the list is never left stuck busy.
            _browsers.SetBusy(false, null);
        }
    }

    /// <summary>Swaps the host's content for <paramref name="step"/>; the header stays put.</summary>
    private void ShowStep(Control step)
    {
        _host.Controls.Clear();
        _host.Controls.Add(step);
    }

    /// <summary>A new or re-read snapshot gets its own account key and no job settings yet.</summary>
    private void ResetSendState()
    {
        _accountKey = AccountKey.For(_snapshot!);
        _sendSettings = null;
    }

    private async void OnScanAgainRequested(object? sender, EventArgs e)
    {
        await ScanAsync(_snapshot?.ClientNote ?? string.Empty);
    }

    private void OnManifestExportRequested(object? sender, EventArgs e)
    {
        _browsers.SetBusy(false, ExportReport());
    }

    private void OnExportRequested(object? sender, EventArgs e)
    {
        _summary.SetStatus(ExportReport());
    }

    /// <summary>Saves the report and says where, or why it couldn't.</summary>
    private string ExportReport()
    {
        try
        {
            return string.Format(Loc.Text("export.saved"), Path.GetDirectoryName(ReportSaver.Save(_snapshot!)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Format(Loc.Text("export.failed"), ex.Message);
        }
    }

    private void OnDoneRequested(object? sender, EventArgs e)
    {
        Close();
    }
}
