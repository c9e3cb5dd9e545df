/*
 * Event data carrying a property name and value, fixed at construction by private setters; the
 * parameterless form leaves both null.
 */
using System;

namespace Solvelin.Ace.UI
{
    public class PropertyEventArgs : EventArgs
    {
        public PropertyEventArgs() {}

        public PropertyEventArgs(string name, object value)
        {
            Name = name;
            Value = value;
        }
        public string Name { get; private set; }
        public object Value { get; private set; }
    }
}
