namespace Microsoft.XmlDiffPatch
{
    /// <summary>
    /// Values are sequential from zero, so Move is the default value.
    /// </summary>
    internal enum XmlDiffDescriptorType
    {
        Move,
        PrefixChange,
        NamespaceChange
    }
}
