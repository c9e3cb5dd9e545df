namespace FensaVio
{
    /// <summary>
    /// Marks of the text files the programs read.
    /// </summary>
    public static class Constants
    {
        public const string cDollarSign = "$";
        public const string cLeftSquaredBracket = "[";
    }
}
