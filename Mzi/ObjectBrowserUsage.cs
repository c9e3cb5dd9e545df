namespace Solvelin.Ace
{
    /// <summary>
    /// Controls how an object appears in the object browser: shown normally, shown with its
    /// children, or hidden.
    /// </summary>
    public enum ObjectBrowserUsage
    {
        Standard,
        ShowChildren,
        Hidden,
        Never,
        ChildOnly,
        Chooser,
        OnClauseOnly,
        InIgnoreList
    }

    /// <summary>
    /// How the object browser treats the objects of a class or the value of a property.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Property)]
    public class ObjectBrowserUsageAttribute : System.Attribute
    {
        private ObjectBrowserUsage m_Usage;

        public ObjectBrowserUsageAttribute(ObjectBrowserUsage usage)
        {
            m_Usage = usage;
        }

        public ObjectBrowserUsage Usage
        {
            get { return m_Usage; }
        }
    }

}
