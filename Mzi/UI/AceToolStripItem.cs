/*
 * Builds a ToolStripItem that edits one property of an object, choosing the item type by
 * reflection. GetToolStripItem reads the property's MziPropertyAttribute and uses the item type it
 * names. If it names none, GetDefaultToolStripItem picks a type from the property type, using a
 * static map filled once in the static constructor. CreateInstance then calls that type's
 * (IMziControl, PropertyInfo) constructor, so each editor type must declare one. A failure along
 * the way is logged or simply yields null instead of an exception.
 */
namespace Solvelin.Ace.UI
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Reflection;
    using System.Windows.Forms;

    using Solvelin.Ace;
    using Lanralin;

    public class AceToolStripItem
    {
        /// <summary>
        /// This is the one constructor signature that both IsAceToolStripItem and CreateInstance
        /// look for.
        /// </summary>
        private static Type[] ConstructorParameters = new Type[] { typeof(IMziControl), typeof(PropertyInfo) };

        private static Dictionary<Type, Type> m_ToolStripItemTypesDictionary;

        static AceToolStripItem()
        {
            m_ToolStripItemTypesDictionary = new Dictionary<Type,Type>();
            m_ToolStripItemTypesDictionary.Add(typeof(string), typeof(AceToolStripTextBox));
            m_ToolStripItemTypesDictionary.Add(typeof(bool), typeof(AceToolStripCheckBox));
            m_ToolStripItemTypesDictionary.Add(typeof(Font), typeof(AceToolStripFontPicker));
            m_ToolStripItemTypesDictionary.Add(typeof(Color), typeof(AceToolStripColorPicker));
            m_ToolStripItemTypesDictionary.Add(typeof(DateTime), typeof(AceToolStripDateTime));
            m_ToolStripItemTypesDictionary.Add(typeof(DashStyle), typeof(AceToolStripDashStylePicker));
            m_ToolStripItemTypesDictionary.Add(typeof(HatchStyle), typeof(AceToolStripHatchStylePicker));
        }

        public static bool IsAceToolStripItem(Type t)
        {
            if (!typeof(ToolStripItem).IsAssignableFrom(t))
            {
                return false;
            }
            // GetConstructor with a type array finds only public instance constructors, so a
            // ToolStripItem subclass without a public (IMziControl, PropertyInfo) constructor is
            // rejected.
            return (t.GetConstructor(ConstructorParameters) != null);
        }

        public static bool IsAceToolStripItem(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            return IsAceToolStripItem(obj.GetType());
        }


        public static ToolStripItem GetToolStripItem(IMziObject aceObject, PropertyInfo pi)
        {
            MziPropertyAttribute attr = Util.Reflection.GetAttribute(typeof(MziPropertyAttribute), pi) as MziPropertyAttribute;
            if (attr == null)
            {
                // A property without the attribute gets no editor at all.
                return null;
            }

            if (attr.ToolStripItemType == null)
            {
                return GetDefaultToolStripItem(aceObject, pi);
            }

            return CreateInstance(attr.ToolStripItemType, aceObject, pi);
        }

        private static ToolStripItem CreateInstance(Type toolStripItemType, IMziObject aceObject, PropertyInfo pi)
        {
            if (!(aceObject is IMziControl))
            {
                // A non-control object is swapped for its base object so the constructor receives
                // an IMziControl; if there is no such base object, there is no editor.
                IMziControl baseObject = AceViewAttribute.GetBaseObject(aceObject) as IMziControl;
                if (baseObject == null)
                {
                    Logger.WriteInfo("Given object is not a control and not a view");
                    return null;
                }
                aceObject = baseObject;
            }

            ConstructorInfo ci = toolStripItemType.GetConstructor(ConstructorParameters);
            Trace.Assert(ci != null);
            ToolStripItem tsi = null;
            try
            {
                // An exception from the constructor arrives here wrapped in
                // TargetInvocationException, so the logged message is the wrapper's. A type that
                // is not a ToolStripItem gives null through the cast, with no log entry.
                tsi = ci.Invoke(new object[] { aceObject, pi }) as ToolStripItem;
            }
            catch (Exception e)
            {
                Logger.WriteInfo("Failed to construct ToolStripItem for object {0} (property {1}). {2}", aceObject.Id, pi.Name, e.Message);
                return null;
            }
            return tsi;
        }

        public static ToolStripItem GetDefaultToolStripItem(IMziObject aceObject, PropertyInfo pi)
        {
            Type t = pi.PropertyType;
            if (t.IsEnum)
            {
                return CreateInstance(typeof(AceToolStripEnumDropDownButtonText), aceObject, pi);
            }
            // The lookup is by exact type, so a subclass of a mapped type is not matched and falls
            // through to the text box.
            if (m_ToolStripItemTypesDictionary.ContainsKey(pi.PropertyType))
            {
                return CreateInstance(m_ToolStripItemTypesDictionary[pi.PropertyType], aceObject, pi);
            }
            return CreateInstance(typeof(AceToolStripTextBox), aceObject, pi);
        }
    }
    
}
