namespace Microsoft.XmlDiffPatch
{
    /// <summary>
    /// Yes is zero, so an uninitialized field reads as Yes, not DontKnown.
    /// </summary>
    enum TriStateBool
    {
        Yes,
        No,
        DontKnown
    }
}
