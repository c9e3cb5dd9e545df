using System;

namespace Solvelin.Ace.UI
{
    /// <summary>
    ///     An attribute class that marks a glass panel
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class GlassPanelAttribute : Attribute
    {
    }
}
