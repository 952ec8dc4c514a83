using GraphStandIn;
using TaldaDor.Core.Model;
using TaldaDor.Core.Report;
using TaldaDor.Core.Send;

/// <summary>Sending through the Microsoft Graph stand-in on the port the test configuration names.</summary>
public class SendTests
{
    /// <summary>
    /// The server listens on the port from the same configuration the sender reads its base URL
    /// from.
    /// </summary>
    private static readonly int Port = new Uri(System.Configuration.ConfigurationManager.AppSettings["Graph.BaseUrl"]).Port;
    private static readonly SendSettings2 Settings = new("JOB-42", "replace", "intune", "yes");

    private static async Task<SendOutcome> SendAsync(Snapshot snapshot)
    {
        try
        {
            return await GraphMailSender.SendAsync(snapshot, AccountKey.For(snapshot), Settings, CancellationToken.None);
        }
        finally
        {
            // The saved copy goes too; each run leaves nothing behind.
            string name = ReportFiles.BaseName(snapshot.ComputerName, snapshot.CollectedAtUtc);
            // Every candidate folder is cleared, since the test doesn't depend on which one
            // received the saved copy.
            foreach (string dir in ReportFiles.CandidateDirectories(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Path.GetTempPath()))
                foreach (string ext in new[] { ".html", ".json", ".txt" })
                    File.Delete(Path.Combine(dir, name + ext));
        }
    }

    [Fact]
    public async Task Send_mails_the_reports_with_the_job_settings()
    {
        using Seeds seeds = new();
        using GraphServer graph = new(Port, "test-client", "test-secret", seeds.Folder);
        Snapshot snapshot = Sample.Snapshot();

        SendOutcome outcome = await SendAsync(snapshot);

        Assert.Equal((true, SendFailureKind.None), (outcome.Sent, outcome.Failure));
        // Each accepted message lands in its own subfolder of seeds.Folder.
        string message = Assert.Single(Directory.GetDirectories(seeds.Folder));
        string name = ReportFiles.BaseName("PC-0042", snapshot.CollectedAtUtc);
        // Only the HTML and JSON reports travel with the message; ordinal sorting keeps the order
        // stable.
        Assert.Equal(new[] { name + ".html", name + ".json", "message.json" }, Directory.GetFiles(message).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        Assert.Equal("JOB-42", ReportJson.Deserialize(File.ReadAllText(Path.Combine(message, name + ".json"))).Envelope!.JobId);
        Assert.Equal(ReportHtmlRenderer.Render(snapshot), File.ReadAllText(Path.Combine(message, name + ".html")));
        string mail = File.ReadAllText(Path.Combine(message, "message.json"));
        // The backslash is escaped once by JSON and again by the C# literal.
        Assert.Contains("\"subject\":\"PC Checkup report: PC-0042 (CONTOSO\\\\ana)\"", mail);
        Assert.Contains("desk@contoso.example", mail);
    }

    [Fact]
    public async Task Send_failures_are_told_apart()
    {
        using Seeds seeds = new();
        using (new GraphServer(Port, "test-client", "rotated-secret", seeds.Folder))
            Assert.Equal(SendFailureKind.AuthRejected, (await SendAsync(Sample.Snapshot())).Failure);

        // With no server listening, the failure must be reported as no network.
        Assert.Equal(SendFailureKind.NoNetwork, (await SendAsync(Sample.Snapshot())).Failure);

        // A 1000-byte request cap makes the report too large to accept.
        using (new GraphServer(Port, "test-client", "test-secret", seeds.Folder, maxRequestBytes: 1000))
        {
            SendOutcome tooLarge = await SendAsync(Sample.Snapshot());
            Assert.Equal(SendFailureKind.TooLarge, tooLarge.Failure);
            Assert.Contains("Your report was saved", tooLarge.Message);
        }
        // Rejected sends must leave no message folder behind.
        Assert.Empty(Directory.GetDirectories(seeds.Folder));
    }
}
