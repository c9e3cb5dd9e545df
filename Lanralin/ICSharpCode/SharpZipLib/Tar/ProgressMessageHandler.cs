namespace ICSharpCode.SharpZipLib.Tar
{
    /// <summary>
    /// Delegate invoked when a TarArchive entry is processed.
    /// </summary>
    public delegate void ProgressMessageHandler(TarArchive archive, TarEntry entry, string message);
}
