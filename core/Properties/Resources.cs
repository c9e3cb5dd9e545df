// The strongly typed access to Resources.resx, as the resource designer writes it.
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace Lanralin.Core.Properties {

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        /// <summary>
        /// Created on the first read of ResourceManager and reused after that. It looks resources
        /// up in this assembly under the base name given.
        /// </summary>
        private static ResourceManager resourceMan;
        /// <summary>
        /// Null until Culture is set; while it is null, each lookup uses the current thread's UI
        /// culture.
        /// </summary>
        private static CultureInfo resourceCulture;

        internal static ResourceManager ResourceManager {
            get {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("Lanralin.Core.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>
        /// A name absent from every culture gives null, which the cast to Icon passes through as
        /// null.
        /// </summary>
        internal static Icon Core { get { return (Icon)ResourceManager.GetObject("Core", resourceCulture); } }
        internal static Icon redcore { get { return (Icon)ResourceManager.GetObject("redcore", resourceCulture); } }
        internal static Icon yellowcore { get { return (Icon)ResourceManager.GetObject("yellowcore", resourceCulture); } }
    }
}
