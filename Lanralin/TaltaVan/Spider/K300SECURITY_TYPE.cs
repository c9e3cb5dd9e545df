namespace TaltaVan.Spider
{
    /// <summary>
    /// Security type codes of the derivatives market's security definition (FAMessage.SecurityType);
    /// the provider maps each to its own item type 16..21.
    /// </summary>
    public static class K300SECURITY_TYPE
    {
        public const int EQUITY = 1;
        public const int BOND = 2;
        public const int CALL_OPTION = 3;
        public const int PUT_OPTION = 4;
        public const int INDEX_FUTURE = 5;
        public const int FOREIGN_INDEX_FUTURE = 6;
    }
}
