/// <summary>Reads the server roles, features, shares and virtual machines.</summary>
internal static partial class ServerRolesCollector
{
    /// <summary>
    /// Read once per process on first use; later calls reuse the cached text.
    /// </summary>
    private static readonly Lazy<string> CachedServerInfo = new(ReadServerInfo);
}
