using System.Globalization;
using TaldaDor.Core.Envelope;
using TaldaDor.Core.Model;
using TaldaDor.Core.Report;

public class ReportTests
{
    [Fact]
    public void Html_report_shows_every_section_encoded_with_its_checklist()
    {
        string html = ReportHtmlRenderer.Render(Sample.Snapshot());

        // The client note is HTML-encoded here but printed raw in the text report.
        Assert.Contains("<b>Client:</b> Ana &lt;Ops&gt; &amp; co", html);
        Assert.DoesNotContain("<Ops>", html);
        Assert.Contains("Join the domain: contoso.local", html);
        Assert.Contains("<span class=\"bad\">Looks OFF - export manually</span>", html);
        Assert.Contains("<span class=\"chip partial\">partial</span>", html);
        Assert.Contains("elevated session: saved mappings only", html);
        Assert.Contains("<tr><th style=\"width:30%\">User items</th><td>trusted</td></tr>", html);
        // The badge appears only when the run is under another account.
        Assert.DoesNotContain("Other account", html);
        Assert.Contains("Other account", ReportHtmlRenderer.Render(Sample.Snapshot(otherAccount: true)));
    }

    [Fact]
    public void Text_report_numbers_sections_with_status_summary_and_reason()
    {
        string text = ReportTextRenderer.Render(Sample.Snapshot(otherAccount: true));

        Assert.Contains("Client: Ana <Ops> & co", text);
        Assert.Contains("NOTE: run under another account", text);
        Assert.Contains("3. Work or school connection [collected]" + Environment.NewLine + "   Domain, contoso.local", text);
        Assert.Contains("8. Mapped drives [partial] [Other account]" + Environment.NewLine + "   1 mapped drive" + Environment.NewLine
            + "   Reason: elevated session: saved mappings only", text);
        // The sample fills ten sections, so numbering stops at 10.
        Assert.DoesNotContain("11.", text);
    }

    [Fact]
    public void Reports_are_dated_alike_whatever_the_culture_of_the_pc()
    {
        CultureInfo previous = CultureInfo.CurrentCulture;
        // The Thai culture uses the Buddhist calendar, so culture-sensitive formatting would print
        // 2569 instead of 2026.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            Snapshot s = Sample.Snapshot();
            Assert.Contains("Collected 2026-12-01 09:30 UTC", ReportHtmlRenderer.Render(s));
            Assert.Contains("Collected 2026-12-01 09:30 UTC", ReportTextRenderer.Render(s));
            Assert.Equal("PC-Checkup_PC-0042_20261201-093000", ReportFiles.BaseName(s.ComputerName, s.CollectedAtUtc));
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public void Json_report_reads_back_as_it_was_written()
    {
        Snapshot s = Sample.Snapshot();
        s.Envelope = new ReportEnvelope { JobId = "JOB-7", CoveringAction = "none" };
        string json = ReportJson.Serialize(s);

        Snapshot back = ReportJson.Deserialize(json);

        // The round trip is checked on the serialized text, so any field lost on reading shows up
        // as a difference.
        Assert.Equal(json, ReportJson.Serialize(back));
        Assert.Contains("\"job_id\": \"JOB-7\"", json);
        Assert.Contains("\"scope\": \"user\"", json);
        // Envelope fields come out in snake case while item fields keep their property names.
        Assert.Contains("\"DisplayName\": \"Editor\"", json);
    }

    [Fact]
    public void Section_details_list_what_was_recorded()
    {
        Snapshot s = Sample.Snapshot();

        Assert.Equal(new[] { "Computer name: PC-0042", "Make and model: Contoso Book 14", "Windows: Windows 11 Pro 24H2 (build 26100)", "Memory: 16 GB" },
            SectionDetails.For("this_pc", s));
        Assert.Equal(new[] { "Note: elevated session: saved mappings only", @"S: \\fs01\shared (disconnected)" }, SectionDetails.For("mapped_drives", s));
        Assert.Equal(new[] { @"C:\Mail\old.pst (missing), open in Outlook" }, SectionDetails.For("outlook_data_files", s).Where(l => l.Contains("pst")));
        // An empty section yields a single "Nothing found." line rather than no lines.
        Assert.Equal(new[] { "Nothing found." }, SectionDetails.For("server_roles", new Snapshot { ServerRoles = new ServerRolesSection() }));
    }
}
