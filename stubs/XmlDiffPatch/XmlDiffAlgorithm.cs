namespace Microsoft.XmlDiffPatch
{
    /// <summary>
    /// Auto is zero and is therefore the default when no algorithm is set.
    /// </summary>
    public enum XmlDiffAlgorithm
    {
        Auto,
        Fast,
        Precise
    }
}
