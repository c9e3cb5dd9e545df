using System;
using System.Drawing;
using System.Windows.Forms;

using Lanralin;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A form of the application: right to left, and opened in the middle of the screen its
    /// GetScreenId names (by default the screen of the application's bar).
    /// </summary>
    public class MziForm : Form
    {
        public MziForm()
        {
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.Manual;
        }

        /// <summary>
        /// The index in Screen.AllScreens of the screen the form opens on.
        /// </summary>
        protected virtual int GetScreenId()
        {
            IApplication app = MziGui.Application;
            int id = app != null && app.AceBar != null ? app.AceBar.GetScreenId() : 0;
            return id >= 0 && id < Screen.AllScreens.Length ? id : 0;
        }

        protected override void OnLoad(EventArgs e)
        {
            if (StartPosition == FormStartPosition.Manual && Location == Point.Empty)
            {
                Rectangle area = Screen.AllScreens[GetScreenId()].WorkingArea;
                Location = new Point(area.Left + Math.Max(0, (area.Width - Width) / 2), area.Top + Math.Max(0, (area.Height - Height) / 2));
            }
            base.OnLoad(e);
        }
    }

    /// <summary>
    /// A dialog opened by its type name (MziDialogLoader), given its input as properties.
    /// </summary>
    public abstract class MziDialog : MziForm
    {
        public abstract void SetProperties(params object[] props);

        public abstract object[] GetProperties();
    }

    /// <summary>
    /// Opens a dialog of the application or of an assembly it loaded, by the full name of its type.
    /// </summary>
    public static class MziDialogLoader
    {
        public static DialogResult Open(string typeName, params object[] props)
        {
            return Open(null, typeName, props);
        }

        /// <summary>
        /// Shows the dialog modally over the owner; Abort when no dialog has that name.
        /// </summary>
        public static DialogResult Open(IWin32Window owner, string typeName, params object[] props)
        {
            Type t = Reflection.TypeFromFullName(typeName);
            if (t == null || !typeof(MziDialog).IsAssignableFrom(t))
            {
                Logger.WriteWarning("MziDialogLoader: no dialog {0}", typeName);
                return DialogResult.Abort;
            }
            using (MziDialog dialog = (MziDialog)Activator.CreateInstance(t))
            {
                dialog.SetProperties(props);
                return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            }
        }
    }

    /// <summary>
    /// Starts a drag from a lightweight control, made by a real control (the ancestor), when the
    /// mouse moves far enough with a button down on the lightweight control.
    /// </summary>
    public class DragSourceHelperLT : DragSourceHelper
    {
        public DragSourceHelperLT(Control ancestor, LTControlWithEvents control)
        {
            if (ancestor == null)
                throw new AceNullParameterException("ancestor");
            if (control == null)
                throw new AceNullParameterException("control");
            m_Control = ancestor;
            m_DoDragDrop = ancestor.GetType().GetMethod("DoDragDrop");
            control.MouseDown += HandleMouseDown;
            control.MouseMove += HandleMouseMove;
            control.MouseUp += delegate { Abort(); };
            ancestor.GiveFeedback += HandleGiveFeedback;
        }
    }
}
