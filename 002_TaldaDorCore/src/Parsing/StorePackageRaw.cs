namespace TaldaDor.Core.Parsing;

/// <summary>
/// Fields stay as read. Version is a string and is not parsed here.
/// </summary>
public sealed record StorePackageRaw(
    string Name,
    string PackageFullName,
    string PackageFamilyName,
    string Publisher,
    string Version,
    string Architecture,
    bool IsFramework,
    bool IsResourcePackage,
    string ManifestXml);
