using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using TaldaDor.Core.Model;
namespace TaldaDor.Core.Report;
public static class ReportJson
{
    /// <summary>
    /// Shared by Serialize and Deserialize so a saved file reads back with the same snake_case
    /// names and enum spellings it was written with.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        // A username or path can contain any Unicode. Keep it readable in
        // the saved file rather than escaped as \uXXXX.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };
    public static string Serialize(Snapshot snapshot)
        => JsonSerializer.Serialize(snapshot, Options);
    public static Snapshot Deserialize(string json)
        => JsonSerializer.Deserialize<Snapshot>(json, Options)!;
}
