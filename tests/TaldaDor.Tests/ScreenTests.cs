using System.Diagnostics;
using System.Windows.Forms;
using TaldaDor.Core.Model;

/// <summary>The window as Program starts it, driven through its buttons under a display (Xvfb here).</summary>
public sealed class ScreenTests : IDisposable
{
    /// <summary>
    /// The constructor installs a WinForms context on the test thread; this one is put back in
    /// Dispose.
    /// </summary>
    private readonly SynchronizationContext? _previous = SynchronizationContext.Current;
    private readonly MainForm _form;
    private readonly List<string> _saved = new();
    /// <summary>
    /// One second earlier, so reports written in the same second as construction still pass the
    /// timestamp filter despite coarse file times.
    /// </summary>
    private readonly DateTime _started = DateTime.UtcNow.AddSeconds(-1);

    public ScreenTests()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        _form = new MainForm();
        _form.Show();
        Pump(() => _form.Visible);
    }

    /// <summary>
    /// Depth first, with each control listed before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    private T Shown<T>() where T : Control => All(_form).OfType<T>().Single();

    private bool IsShown<T>() => All(_form).OfType<T>().Any();

    /// <summary>
    /// Buttons are found by their localized text, so a change in Loc's wording changes what this
    /// finds.
    /// </summary>
    private Button Button(string key) => All(_form).OfType<Button>().Single(b => b.Text == Loc.Text(key));

    /// <summary>Runs the window's messages until <paramref name="done"/> holds.</summary>
    private static void Pump(Func<bool> done)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            // A three-minute cap makes a hung screen fail the test instead of blocking the run.
            Assert.True(clock.Elapsed < TimeSpan.FromMinutes(3), "the window never got there");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private void Start(string name)
    {
        Assert.True(IsShown<SearchPanel>());
        All(Shown<SearchPanel>()).OfType<TextBox>().Single().Text = name;
        Button("welcome.action.start").PerformClick();
        Assert.True(IsShown<ProgressPanel>());
        Pump(IsShown<BrowserListPanel>);
    }

    /// <summary>Save the report and return the text report, from the folder the screen names.</summary>
    private string Export(string key, Func<string> message)
    {
        Button(key).PerformClick();
        // Dropping the {0} placeholder leaves the fixed prefix; what follows it in the message is
        // the folder.
        string prefix = Loc.Text("export.saved").Replace("{0}", "");
        Assert.StartsWith(prefix, message());
        // Reports older than this test are left out, since the folder may hold earlier runs.
        string[] files = Directory.GetFiles(message().Substring(prefix.Length), "PC-Checkup_*").Where(f => File.GetLastWriteTimeUtc(f) >= _started).ToArray();
        _saved.AddRange(files);
        Assert.Equal(new[] { ".html", ".json", ".txt" }, files.Select(Path.GetExtension).Distinct().OrderBy(e => e));
        // If several text reports match, the newest one is read.
        return File.ReadAllText(files.Where(f => f.EndsWith(".txt")).OrderBy(File.GetLastWriteTimeUtc).Last());
    }

    private string Message() =>
        All(Shown<BrowserListPanel>()).OfType<Label>().Select(l => l.Text).Single(t => t.StartsWith(Loc.Text("export.saved").Replace("{0}", "")));

    [Fact]
    public void Start_scans_with_progress_then_results_export_send_and_done()
    {
        Start("Ana Example");

        ListView sections = All(_form).OfType<ListView>().First();
        Assert.Equal(SectionCatalog.InventoryItems.Select(i => i.Label),
            sections.Items.Cast<ListViewItem>().Select(i => i.Text.Replace(" (" + Loc.Text("result.otherAccount") + ")", "")));
        ListBox details = Shown<ListBox>();
        Assert.Contains(details.Items.Cast<string>(), l => l.StartsWith("Computer name: "));
        // Selecting another section replaces the details, so the computer-name line must be gone.
        sections.Items[9].Selected = true;
        Assert.NotEmpty(details.Items);
        Assert.DoesNotContain(details.Items.Cast<string>(), l => l.StartsWith("Computer name: "));

        Assert.Contains("Client: Ana Example", Export("result.action.export", Message));

        Button("result.action.send").PerformClick();
        Pump(IsShown<SummaryPanel>);
        // Sending is expected to fail to reach the internet here and to fall back to the saved
        // report.
        Assert.Contains(All(_form).OfType<Label>(), l => l.Text.StartsWith("Couldn't reach the internet. Your report was saved"));

        Button("summary.action.done").PerformClick();
        // Done either closes or hides the window; both count.
        Pump(() => _form.IsDisposed || !_form.Visible);
    }

    [Fact]
    public void An_empty_name_still_scans_and_the_report_names_no_client()
    {
        Start("   ");

        Assert.DoesNotContain("Client:", Export("result.action.export", Message));
    }

    public void Dispose()
    {
        if (!_form.IsDisposed)
            _form.Close();
        foreach (string file in _saved)
            File.Delete(file);
        SynchronizationContext.SetSynchronizationContext(_previous);
    }
}
