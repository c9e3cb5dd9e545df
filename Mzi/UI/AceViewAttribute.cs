using System;
using System.Reflection;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Marks a view class: an object that shows another object, which its property of the given
    /// name holds (a notebook view shows a notebook, a control view a control).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class AceViewAttribute : Attribute
    {
        public AceViewAttribute(string basePropertyName)
        {
            BasePropertyName = basePropertyName;
        }

        public string BasePropertyName { get; private set; }

        public static bool IsView(Type t)
        {
            return t != null && t.GetCustomAttributes(typeof(AceViewAttribute), true).Length > 0;
        }

        /// <summary>
        /// The object a view shows; the object itself when it is not a view.
        /// </summary>
        public static object GetBaseObject(object view)
        {
            if (view == null)
                return null;
            object[] attrs = view.GetType().GetCustomAttributes(typeof(AceViewAttribute), true);
            if (attrs.Length == 0)
                return view;
            PropertyInfo pi = view.GetType().GetProperty(((AceViewAttribute)attrs[0]).BasePropertyName);
            return pi == null ? null : pi.GetValue(view, null);
        }
    }
}
