using System.Runtime.Versioning;

namespace TaldaDor.Core.Parsing;

/// <summary>Facts for classic Outlook.</summary>
public sealed record ClassicOutlookFacts
{
    public bool Installed { get; init; }
    /// <summary>
    /// Null when no version was found, which can happen even when Installed is set.
    /// </summary>
    public string? Version { get; init; }

    /// <summary>The default profile's subkey name, or <c>null</c> if none.</summary>
    public string? DefaultProfile { get; init; }

    /// <summary>
    /// Starts empty rather than null, so callers can enumerate it without a check.
    /// </summary>
    public List<ClassicAccountEntry> Accounts { get; init; } = new();

    /// <summary><c>UseNewOutlook</c> value of the default profile, or <c>null</c> if absent.</summary>
    public int? UseNewOutlook { get; init; }
}
