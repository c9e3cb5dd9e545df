/*
 * Builds an object's command list by reflection. Each method declared on the object's own type
 * that carries AceCommandAttribute and takes no parameters becomes a MethodBasedCommand, which
 * invokes that method on the object. If the type is a view, its base object's commands are
 * collected the same way and appended. The object's own GetCurrentCommands(null) result is
 * appended last. MethodBasedCommand takes caption, image and toolbar name from the attribute,
 * reports itself enabled and visible, and cannot be undone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace;
    using Solvelin.Ace.Util;

    internal class AceCommandsLoader
    {
        internal class MethodBasedCommand: Solvelin.Ace.ICommand
        {
            IMziObject m_AceObject;
            MethodInfo m_MethodInfo;
            AceCommandAttribute m_AceCommandAttribute;

            internal MethodBasedCommand(IMziObject aceObject, MethodInfo methodInfo)
            {
                this.m_AceObject = aceObject;
                this.m_MethodInfo = methodInfo;
                // The attribute is looked up again rather than passed in. The assert expects only
                // methods that carry it, which is what GetCommands passes.
                this.m_AceCommandAttribute = Reflection.GetAttribute(typeof(AceCommandAttribute), methodInfo) as AceCommandAttribute;
                Trace.Assert(this.m_AceCommandAttribute != null);
            }

            public bool Enabled
            {
                get { return true; }
            }

            public event EventHandler EnabledChanged;

            public bool Visible
            {
                get { return true; }
            }

            public event EventHandler VisibleChanged;

            public string Caption
            {
                get { return this.m_AceCommandAttribute.Caption; }
            }

            public System.Drawing.Image Image
            {
                get { return this.m_AceCommandAttribute.Image; }
            }

            public void Execute()
            {
                // The empty argument array matches only parameterless methods, which is why
                // GetCommands filters the others out. An exception thrown by the target method
                // comes out of Invoke wrapped in TargetInvocationException.
                this.m_MethodInfo.Invoke(this.m_AceObject, new object[] { });
            }

            public void UnExecute()
            {
                throw new Lanralin.AceException("UnExecute is not implemented for this command");
            }

            public bool CanUndo
            {
                get { return false; }
            }

            public List<ICommand> SubCommands
            {
                // Null means no sub-commands, so code that enumerates SubCommands has to test for
                // null first.
                get { return null; }
            }

            #region ICommand Members


            public string ToolbarName
            {
                get { return this.m_AceCommandAttribute.ToolbarName; }
            }

            #endregion
        }

        /// <summary>
        /// Returns null for a null object, otherwise a list that may be empty. The order is
        /// attributed methods in reflection order, then the base object's commands, then the
        /// special commands.
        /// </summary>
        internal static List<ICommand> GetCommands(IMziObject aceObject)
        {
            if (aceObject == null)
                return null;

            // With DeclaredOnly, attributed methods inherited from base classes are not found.
            // NonPublic lets private methods be commands too.
            MethodInfo[] methods = aceObject.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);


            List<ICommand> commands = new List<ICommand>();
            foreach (MethodInfo method in methods)
            {
                AceCommandAttribute aceCommandAttribute = Reflection.GetAttribute(typeof(AceCommandAttribute), method) as AceCommandAttribute;
                if (aceCommandAttribute == null)
                    continue;

                
                if (method.GetParameters().Length > 0)
                    continue;

                commands.Add(new MethodBasedCommand(aceObject, method));
            }

            // For a view type, the method recurses on the base object. A base object that is not
            // an IMziObject becomes null through the as cast, so GetCommands returns null and
            // nothing is added.
            if (AceViewAttribute.IsView(aceObject.GetType()))
            {
                List<ICommand> cmds = GetCommands(AceViewAttribute.GetBaseObject(aceObject) as IMziObject);
                if (cmds != null)
                {
                    foreach (ICommand cmd in cmds)
                    {
                        commands.Add(cmd);
                    }
                }
            }

            List<ICommand> specialCommands = null;
            // A throwing GetCurrentCommands is logged and treated as "no special commands", so the
            // reflected commands are still returned.
            try
            {
                specialCommands = aceObject.GetCurrentCommands(null);
            }
            catch (System.Exception e)
            {
                Lanralin.Logger.WriteError("GetCurrentCommands on {0} exception: {1}", aceObject.GetType().Name, e.Message);
            }

            if (specialCommands == null)
                return commands;

            commands.AddRange(specialCommands);
            return commands;
        }

    }
}
