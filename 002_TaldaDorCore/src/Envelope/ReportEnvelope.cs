namespace TaldaDor.Core.Envelope;

/// <summary>The job settings that went out with a sent report; set by the sender before the JSON is written.</summary>
public sealed class ReportEnvelope
{
    public string JobId { get; set; } = "";
    public string? CoveringAction { get; set; }
    public string? DeployMethod { get; set; }
    public string? CoveringReachable { get; set; }
}
