using System;
using System.Reflection;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    public class ZoneEventArgs : EventArgs
    {
        public ZoneEventArgs(MziZone oldZone)
        {
            OldZone = oldZone;
        }

        /// <summary>
        /// The zone selected before.
        /// </summary>
        public MziZone OldZone { get; private set; }
    }

    public delegate void ZoneEventHandler(object sender, ZoneEventArgs e);

    public delegate void NewControlClickEventHandler(object sender, NewControlClickEventArgs e);

    public delegate void DragSourceHelperEventHandler(object sender, DragSourceHelperEventArgs e);

    /// <summary>
    /// How many levels of base classes a control's properties are looked for in (AutoCopy
    /// properties); -1 for all. Without the attribute, the control's own class and its base.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class DiscoveryLevelAttribute : Attribute
    {
        public DiscoveryLevelAttribute(int level)
        {
            Level = level;
        }

        public int Level { get; private set; }

        public static int GetLevel(Type t)
        {
            object[] attrs = t == null ? new object[0] : t.GetCustomAttributes(typeof(DiscoveryLevelAttribute), true);
            return attrs.Length == 0 ? 1 : ((DiscoveryLevelAttribute)attrs[0]).Level;
        }
    }

    /// <summary>
    /// A property of a control that is copied to the copies made of it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class AutoCopyAttribute : Attribute
    {
    }

    /// <summary>
    /// Whether an assembly holds parts of the application: the window framework itself and every
    /// assembly built on it.
    /// </summary>
    public static class AceAssembly
    {
        public static bool IsAceAssembly(Assembly assembly)
        {
            if (assembly == null)
                return false;
            Assembly mzi = typeof(MziGui).Assembly;
            if (assembly == mzi)
                return true;
            string name = mzi.GetName().Name;
            foreach (AssemblyName referenced in assembly.GetReferencedAssemblies())
            {
                if (referenced.Name == name)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// What the system the application runs on can do.
    /// </summary>
    public class AceEnvironment
    {
        private static readonly AceEnvironment m_Instance = new AceEnvironment();

        public static AceEnvironment Instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// Windows XP (5.1) or later, whose windows can fade in.
        /// </summary>
        public bool XpOrHigher
        {
            get
            {
                OperatingSystem os = Environment.OSVersion;
                return os.Platform == PlatformID.Win32NT && os.Version >= new Version(5, 1);
            }
        }
    }

    /// <summary>
    /// Tells when the Escape key is pressed in any window of the application. The client hooks the
    /// keys (Initialize) when its options ask for it, and unhooks them (Dispose) when it ends.
    /// </summary>
    public static class InterceptKeys
    {
        private const int WM_KEYDOWN = 0x100;
        private static readonly EscapeFilter m_Filter = new EscapeFilter();

        public static event EventHandler EscapeKeyDown;

        static InterceptKeys()
        {
            Initialize();
        }

        public static bool IsInitialized { get; private set; }

        public static void Initialize()
        {
            if (IsInitialized)
                return;
            Application.AddMessageFilter(m_Filter);
            IsInitialized = true;
        }

        public static void Dispose()
        {
            Application.RemoveMessageFilter(m_Filter);
            IsInitialized = false;
        }

        private class EscapeFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == WM_KEYDOWN && (Keys)(int)m.WParam == Keys.Escape && EscapeKeyDown != null)
                    EscapeKeyDown(null, EventArgs.Empty);
                return false;
            }
        }
    }
}

namespace Solvelin.Ace.UI.Properties
{
    /// <summary>
    /// Hebrew texts of the property views.
    /// </summary>
    internal static class Heb
    {
        internal const string ToolStripItemDisplayStyleNone = "ללא";
        internal const string ToolStripItemDisplayStyleText = "טקסט";
        internal const string ToolStripItemDisplayStyleImage = "תמונה";
        internal const string ToolStripItemDisplayStyleImageAndText = "תמונה וטקסט";
    }
}

namespace Lanralin
{
    public static class AceConstants
    {
        /// <summary>
        /// A caption the user set by hand, which is kept as it is.
        /// </summary>
        public const string UserEditCaptionSign = "!$";
    }
}
