/*
 * Stores three boolean alert settings, each tagged SaveableAttribute, set together by the
 * three-argument constructor or given defaults by the parameterless one.
 */
using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
    [SaveAsElementAttribute]
    public class DesktopAlertBehaviour : MziObjectNoId
    {
        public DesktopAlertBehaviour(bool playSound, bool waitForOk, bool fadeOut)
        {
            PlaySound = playSound;
            WaitForOk = waitForOk;
            FadeOut = fadeOut;
        }

        /// <summary>
        /// Chains to the full constructor with sound off, no waiting for OK, and fade-out on.
        /// </summary>
        public DesktopAlertBehaviour() : this(false, false, true) { /* Void. */ }

        [SaveableAttribute]
        public bool PlaySound { get; set; }
        [SaveableAttribute]
        public bool WaitForOk { get; set; }
        [SaveableAttribute]
        public bool FadeOut { get; set; }
    }
}
