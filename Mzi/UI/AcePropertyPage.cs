/*
 * Declares property-page controls that edit one selected object, and an attribute that names which
 * page type applies to a class or property. The attribute rejects a null type or a type that does
 * not derive from AcePropertyPage when it is constructed. Setting SelectedObject checks the value
 * against IMziObject and the allowed type, stores it and calls OnSelectedObjectChanged. The base
 * OnSelectedObjectChanged, ContainsProperty and SelectedProperty throw AceMustOverrideException,
 * so a derived page must override them before it is used.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using Lanralin;

namespace Solvelin.Ace.UI
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = false)]
    public class AcePropertyPageAttribute : Attribute
    {
        private readonly Type m_AcePropertyPageType;

        /// <summary>
        /// Both checks run when the attribute is constructed, so a wrong page type fails as soon as
        /// the attribute is read, not when the page is shown.
        /// </summary>
        public AcePropertyPageAttribute(Type acePropertyPageType)
        {
            if (acePropertyPageType == null) throw new AceException("acePropertyPageType shouldn't be null.");
            if (!typeof(AcePropertyPage).IsAssignableFrom(acePropertyPageType))
                throw new AceException("{0} is not an AcePropertyPage.", acePropertyPageType.FullName);
            m_AcePropertyPageType = acePropertyPageType;
        }

        public Type AcePropertyPageType
        {
            get { return m_AcePropertyPageType; }
        }
    }

    public class AcePropertyPage : UserControl
    {
        protected object m_SelectedObject;
        private readonly Type m_AllowedObjectType;

        public AcePropertyPage()
        {
            this.BorderStyle = BorderStyle.FixedSingle;
        }

        public AcePropertyPage(Type allowedObjectType)
            : this()
        {
            m_AllowedObjectType = allowedObjectType;
        }

        protected virtual void OnSelectedObjectChanged()
        {
            throw new AceMustOverrideException();
        }

        public virtual bool ContainsProperty(PropertyInfo pi)
        {
            throw new AceMustOverrideException();
        }

        /// <summary>
        /// Reselecting the same reference does nothing. A non-null value must implement IMziObject
        /// and match the allowed type, or an AceException is thrown before the field changes.
        /// </summary>
        public object SelectedObject
        {
            get { return m_SelectedObject; }
            set
            {
                if (m_SelectedObject == value)
                    return;
                if (value != null && !typeof(IMziObject).IsAssignableFrom(value.GetType()))
                    throw new AceException("{0} isn't assignable from {1}", typeof(IMziObject).FullName, value.GetType().FullName);
                if (value != null && !m_AllowedObjectType.IsAssignableFrom(value.GetType()))
                    throw new AceException("{0} isn't assignable from {1}", m_AllowedObjectType.FullName, value.GetType().FullName);
                m_SelectedObject = value;
                // The derived page is notified only after the new object is stored, so it can read
                // SelectedObject.
                OnSelectedObjectChanged();
            }
        }

        public virtual PropertyInfo SelectedProperty
        {
            get { throw new AceMustOverrideException(); }
            set { throw new AceMustOverrideException(); }
        }
    }

    /// <summary>
    /// Thrown by base members that only derived pages implement.
    /// </summary>
    public class AceMustOverrideException : AceException
    {
        public AceMustOverrideException()
            : base("You must override this method in order to use it.")
        { }
    }
}
