using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;

using Lanralin;
using Solvelin.Ace.Util;
using Solvelin.Ace.UI;

namespace Solvelin.Ace
{
    /// <summary>
    /// A command that calls a named method of an object with fixed parameters. The image may be
    /// given as an image location string, which RefreshImage loads again (after a skin change).
    /// Without an object or method name Execute does nothing. It cannot be undone.
    /// </summary>
    public class AceSimpleCommand : BasicCommand
    {
        private object m_Object;
        private string m_MethodName;
        private object[] m_Parameters;
        private string m_ImageLocation;

        protected AceSimpleCommand()
        {
        }

        public AceSimpleCommand(string caption) : base(caption)
        {
        }

        public AceSimpleCommand(string caption, Image image) : base(caption, image)
        {
        }

        /// <summary>
        /// The image is an Image, an image location string (which RefreshImage loads again) or
        /// null.
        /// </summary>
        public AceSimpleCommand(string caption, object image, object obj, string methodName, params object[] parameters)
            : base(caption, image as Image ?? ImageLoader.Load(image as string))
        {
            m_ImageLocation = image as string;
            m_Object = obj;
            m_MethodName = methodName;
            m_Parameters = parameters;
        }

        /// <summary>
        /// A command that only holds sub commands (AddSubCommand), such as an export menu.
        /// </summary>
        public AceSimpleCommand(string caption, Image image, object obj)
            : this(caption, image, obj, null)
        {
        }

        private List<ICommand> m_SubCommands;

        /// <summary>
        /// The commands of its menu (an export button's forms); null until one is added.
        /// </summary>
        public override List<ICommand> SubCommands
        {
            get { return m_SubCommands; }
        }

        public void AddSubCommand(ICommand command)
        {
            if (m_SubCommands == null)
                m_SubCommands = new List<ICommand>();
            m_SubCommands.Add(command);
        }

        public object[] Parameters
        {
            get { return m_Parameters; }
            set { m_Parameters = value; }
        }

        public override bool CanUndo
        {
            get { return false; }
        }

        public void RefreshImage()
        {
            if (!string.IsNullOrEmpty(m_ImageLocation))
                Image = ImageLoader.Load(m_ImageLocation);
        }

        /// <summary>
        /// Calls the method whose parameters match the parameters given; a failure is logged.
        /// </summary>
        public override void Execute()
        {
            if (m_Object == null || string.IsNullOrEmpty(m_MethodName))
                return;

            object[] parameters = m_Parameters ?? new object[0];
            MethodInfo method = null;
            foreach (MethodInfo mi in m_Object.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (mi.Name == m_MethodName && Matches(mi.GetParameters(), parameters))
                {
                    method = mi;
                    break;
                }
            }
            if (method == null)
            {
                Logger.WriteWarning("AceSimpleCommand: {0} has no method {1} for {2} parameters", m_Object.GetType().FullName, m_MethodName, parameters.Length);
                return;
            }
            try
            {
                method.Invoke(m_Object, parameters);
            }
            catch (TargetInvocationException ex)
            {
                AceLogger.WriteException(ex.InnerException ?? ex, "AceSimpleCommand " + m_MethodName);
            }
        }

        private static bool Matches(ParameterInfo[] pis, object[] parameters)
        {
            if (pis.Length != parameters.Length)
                return false;
            for (int i = 0; i < pis.Length; i++)
            {
                if (parameters[i] == null)
                {
                    if (pis[i].ParameterType.IsValueType)
                        return false;
                }
                else if (!pis[i].ParameterType.IsInstanceOfType(parameters[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override void UnExecute()
        {
        }
    }

    /// <summary>
    /// A command that is on or off: executing it turns it over and calls its method with the new
    /// state. While on it shows CaptionTrue and ImageTrue when they are given.
    /// </summary>
    public class AceSimpleBoolCommand : AceSimpleCommand
    {
        private bool m_Checked;

        public AceSimpleBoolCommand(string caption, string captionTrue, Image image, Image imageTrue, bool isChecked, object obj, string methodName)
            : base(caption, image, obj, methodName, isChecked)
        {
            CaptionTrue = captionTrue;
            ImageTrue = imageTrue;
            m_Checked = isChecked;
        }

        public string CaptionTrue { get; private set; }
        public Image ImageTrue { get; private set; }

        public event EventHandler CheckedChanged;

        public bool Checked
        {
            get { return m_Checked; }
            set
            {
                if (m_Checked == value)
                    return;
                m_Checked = value;
                if (CheckedChanged != null)
                    CheckedChanged(this, EventArgs.Empty);
            }
        }

        public override void Execute()
        {
            Checked = !Checked;
            Parameters = new object[] { Checked };
            base.Execute();
        }
    }
}
