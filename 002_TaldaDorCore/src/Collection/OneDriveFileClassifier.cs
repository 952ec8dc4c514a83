/*
 * Tells from a file's attributes whether its data is held only in the cloud, so that only locally
 * held files count toward local size.
 */
namespace TaldaDor.Core.Collection;

public static class OneDriveFileClassifier
{
    public const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// <summary>
    /// Either flag alone is enough to make a file cloud-only.
    /// </summary>
    public static bool IsCloudOnly(FileAttributes attributes) =>
        ((attributes & FileAttributes.Offline) != 0) ||
        ((attributes & RecallOnDataAccess) != 0);

    public static bool CountsTowardLocalSize(FileAttributes attributes) => !IsCloudOnly(attributes);
}
