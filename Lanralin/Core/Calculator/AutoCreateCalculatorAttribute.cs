/*
 * Class-level attribute holding one AutoCreate flag, set by its constructor and changeable later
 * through the property.
 */
using System;

namespace Lanralin.Core.Calculator
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AutoCreateCalculatorAttribute : Attribute
    {
        private bool m_AutoCreate = true;

        public AutoCreateCalculatorAttribute(bool autoCreate)
        {
            m_AutoCreate = autoCreate;
        }

        public bool AutoCreate
        {
            set { m_AutoCreate = value; }
            get { return m_AutoCreate; }
        }
    }
}
