/// <summary>Loads and refreshes the PC snapshot shown by the main window.</summary>
internal static partial class SnapshotService
{
    /// <summary>Per-section collection timeout.</summary>
    public static readonly TimeSpan SnapshotTimeout = TimeSpan.FromSeconds(45);
}
