/*
 * Base for the checks: a subclass constructor sets the component name, the requirement and the
 * ignore flag, and RunCheck sets Found.
 */
using System;

namespace AceCheck
{
    public class ComponentToCheck : IComponentToCheck
    {
        /// <summary>
        /// Values are objects, so each check stores its own type, such as string, Version or int;
        /// Found stays null until RunCheck assigns it.
        /// </summary>
        protected object m_found;
        protected string m_component;
        protected object m_required;
        protected bool m_Ignore;
        protected bool m_IsCritical;

        /// <summary>
        /// Each concrete check must override this, because calling it on the base throws.
        /// </summary>
        public virtual CheckResult RunCheck(){throw new NotSupportedException();}

        public string Component { get { return m_component; } }
        public object Required { get { return m_required; } }
        public object Found { get { return m_found; } }
        public bool Ignore { get { return m_Ignore; } }
        public bool IsCritical { get { return m_IsCritical; } }
    }
}
