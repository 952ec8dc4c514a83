using System.Runtime.Versioning;

namespace TaldaDor.Core.Parsing;

/// <summary>Facts for new Outlook.</summary>
public sealed record NewOutlookFacts
{
    /// <summary>
    /// Read together with PackageFullName and SettingsFilePresent when reporting new Outlook.
    /// </summary>
    public bool Installed { get; init; }

    /// <summary>Full package name including the version.</summary>
    public string? PackageFullName { get; init; }

    /// <summary>Raw <c>user_settings.json</c>.</summary>
    public string? UserSettingsJson { get; init; }

    /// <summary>
    /// Set from the file's presence on disk, independent of whether its JSON was read.
    /// </summary>
    public bool SettingsFilePresent { get; init; }
}
