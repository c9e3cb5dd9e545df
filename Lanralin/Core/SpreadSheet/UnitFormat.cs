namespace Lanralin.Core.SpreadSheet
{
    /// <summary>
    /// How much of a formatted value Formatter.ToString(value, type, width) gives, as its width
    /// argument.
    /// </summary>
    public static class UnitFormat
    {
        public static class FormatFlags
        {
            /// <summary>The whole value: no width limit.</summary>
            public const int Value = 0;
        }
    }
}
