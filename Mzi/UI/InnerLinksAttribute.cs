using System;

namespace Solvelin.Ace.UI
{
    /// <summary>
    ///		An attribute class that can be used with an AceObject to mark it as having inner links.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class )]
    public class InnerLinksAttribute : Attribute
    {
    }
}
