namespace TaldaDor.Core.Parsing;

public enum UninstallHive { LocalMachine, CurrentUser }

public enum RegistryViewKind { Native, Registry32 }

/// <summary>
/// Scope and Architecture are free-form strings that are not tied to Hive or View by type.
/// </summary>
public sealed record UninstallRoot(
    UninstallHive Hive,
    RegistryViewKind View,
    string Scope,
    string Architecture,
    string Path);
