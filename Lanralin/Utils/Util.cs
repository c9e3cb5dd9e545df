/*
 * Static helpers that show composite-formatted text in a message box, return that text as a
 * string, or play the system beep sound.
 */
using System.Windows.Forms;
using System.Media;

namespace Lanralin.Utils
{
    public class Util
    {
        public static void Mboxf(string f, params object[] s)
        {
            // Throws FormatException when f names an index beyond s.
            MessageBox.Show(string.Format(f, s));
        }

        /// <summary>
        /// Applies the same formatting as Mboxf but returns the text instead of showing it.
        /// </summary>
        public static string Format(string f, params object[] s)
        {
            return string.Format(f, s);
        }

        public static void Beep()
        {
            SystemSounds.Beep.Play();
        }
    }
}
