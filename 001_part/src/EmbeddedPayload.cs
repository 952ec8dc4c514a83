/// <summary>Files embedded in the program's build.</summary>
internal static class EmbeddedPayload
{
    /// <summary>The logo embedded in the build, or null when the build holds none.</summary>
    public static Image? LoadLogo()
    {
        Stream? stream = typeof(EmbeddedPayload).Assembly.GetManifestResourceStream("TaldaDor.logo.png");
        return stream == null ? null : Image.FromStream(stream);
    }
}
