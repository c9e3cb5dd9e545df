namespace Lanralin.Core.TBufProvider
{
    /// <summary>
    /// Marks of the values the TBuf providers are given.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// A value set to this text is stored as null (the core's debug popup shows a null value as "NULL").
        /// </summary>
        public const string PRX_NULL = "NULL";
    }
}
