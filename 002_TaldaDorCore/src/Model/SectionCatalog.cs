namespace TaldaDor.Core.Model;

/// <summary>The client sections a scan reads, as keys and titles, in report order.</summary>
public static class SectionCatalog
{
    public static IReadOnlyList<(string Name, string Label)> InventoryItems { get; } =
        new Snapshot().OrderedSections().Select(x => (x.Key, x.Title)).ToList();
}

/// <summary>Which inventory item the scan has just finished, and how it came out.</summary>
public sealed record ProfileIdentity(string Name, string Status);
