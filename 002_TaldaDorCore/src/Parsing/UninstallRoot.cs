namespace TaldaDor.Core.Parsing;

public sealed record UninstallRoot(
    UninstallHive Hive,
    RegistryViewKind View,
    string Scope,
    string Architecture,
    string Path);
