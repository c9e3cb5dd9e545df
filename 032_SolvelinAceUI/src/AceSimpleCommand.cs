using System;
using System.Drawing;
using System.Reflection;

using Lanralin;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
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

        public AceSimpleCommand(string caption, Image image, object obj, string methodName, params object[] parameters)
            : base(caption, image)
        {
            m_Object = obj;
            m_MethodName = methodName;
            m_Parameters = parameters;
        }

        public AceSimpleCommand(string caption, string imageLocation, object obj, string methodName, params object[] parameters)
            : this(caption, ImageLoader.Load(imageLocation), obj, methodName, parameters)
        {
            m_ImageLocation = imageLocation;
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
