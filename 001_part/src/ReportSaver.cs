using TaldaDor.Core.Model;
using TaldaDor.Core.Report;

/// <summary>Writes the HTML, JSON and text reports into the first candidate folder that accepts them.</summary>
internal static class ReportSaver
{
    /// <returns>The path of the three files written, without their extension.</returns>
    public static string Save(Snapshot snapshot)
    {
        string baseName = ReportFiles.BaseName(snapshot.ComputerName, snapshot.CollectedAtUtc);
        (string Extension, string Text)[] files =
        {
            (".html", ReportHtmlRenderer.Render(snapshot)),
            (".json", ReportJson.Serialize(snapshot)),
            (".txt", ReportTextRenderer.Render(snapshot))
        };
        Exception? last = null;
        foreach (string folder in ReportFiles.CandidateDirectories(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Path.GetTempPath()))
        {
            try
            {
                Directory.CreateDirectory(folder);
                foreach (var (extension, text) in files)
                    File.WriteAllText(Path.Combine(folder, baseName + extension), text);
                return Path.Combine(folder, baseName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // This folder refused the file; the next candidate is tried.
                last = ex;
            }
        }
        throw last ?? new IOException("No folder to save the report in.");
    }
}
