/*
 * Shows the application's message boxes. The text is passed through string.Format only when
 * arguments follow it, and every box reads and aligns right to left. The shorter Show overloads
 * fill in defaults and end in the full Show, which maps the button set to the WinForms one, picks
 * the default button by its position, and maps the dialog result back. When button texts are
 * given, a small right-to-left form is built instead, with one button for each result of the set.
 * ShowAnnoying shows a similar form with a checkbox; when it is checked, the message's hash joins
 * the application options and the message is skipped from then on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    public enum AceMessageBoxButtons
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel,
    }

    /// <summary>
    /// The button the user pressed (or the one pressed by default); Ok and NONE are the same
    /// values as OK and None.
    /// </summary>
    public enum AceMessageBoxResult
    {
        /// <summary>
        /// The result when no button is pressed or the dialog result has no match here.
        /// </summary>
        None,
        OK,
        Cancel,
        Yes,
        No,
        /// <summary>
        /// Ok and NONE are aliases with the same values as OK and None, so a comparison written
        /// with either name matches the same result.
        /// </summary>
        Ok = OK,
        NONE = None,
    }

    /// <summary>
    /// The messages the user chose not to see again, by the hash code of their caption and text.
    /// </summary>
    [SaveAsElement]
    public class AceMessageBoxHashCodes : AnonymousAceCollection<int>
    {
    }

    /// <summary>
    /// The application's message boxes: right to left, captioned, the text a format when arguments
    /// follow it.
    /// </summary>
    public static class AceMessageBox
    {
        public static AceMessageBoxResult Show(string caption, string text, params object[] args)
        {
            // An OK-only box with no owner, OK as the default button.
            return Show(null, AceMessageBoxButtons.OK, AceMessageBoxResult.OK, caption, text, args);
        }

        public static AceMessageBoxResult Show(IWin32Window owner, string caption, string text, params object[] args)
        {
            return Show(owner, AceMessageBoxButtons.OK, AceMessageBoxResult.OK, caption, text, args);
        }

        public static AceMessageBoxResult Show(AceMessageBoxButtons buttons, AceMessageBoxResult defaultResult, string caption, string text, params object[] args)
        {
            return Show(null, buttons, defaultResult, caption, text, args);
        }

        public static AceMessageBoxResult Show(IWin32Window owner, AceMessageBoxButtons buttons, AceMessageBoxResult defaultResult, string caption, string text, params object[] args)
        {
            // Formatting comes first, so the message shown and the caption stay separate values.
            string message = Format(text, args);
            MessageBoxButtons b = ToButtons(buttons);
            // The default is picked by position, e.g. YesNoCancel with a Cancel default becomes
            // Button3.
            MessageBoxDefaultButton def = DefaultButton(buttons, defaultResult);
            // Every box uses right alignment and right-to-left reading, whatever the caller asks
            // for.
            MessageBoxOptions rtl = MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;
            // With no owner, the overload without a window is used.
            DialogResult r = owner == null
                ? MessageBox.Show(message, caption, b, MessageBoxIcon.None, def, rtl)
                : MessageBox.Show(owner, message, caption, b, MessageBoxIcon.None, def, rtl);
            return FromDialogResult(r);
        }

        /// <summary>
        /// A message box whose buttons show the given texts, in the order of the buttons.
        /// </summary>
        public static AceMessageBoxResult Show(IWin32Window owner, AceMessageBoxButtons buttons, string[] buttonTexts, AceMessageBoxResult defaultResult, string caption, string text, params object[] args)
        {
            // The order of this array sets which text labels which result: buttonTexts[i] becomes
            // the button for results[i], e.g. YesNo with texts {"a", "b"} gives Yes for "a".
            AceMessageBoxResult[] results;
            switch (buttons)
            {
                case AceMessageBoxButtons.OKCancel: results = new[] { AceMessageBoxResult.OK, AceMessageBoxResult.Cancel }; break;
                case AceMessageBoxButtons.YesNo: results = new[] { AceMessageBoxResult.Yes, AceMessageBoxResult.No }; break;
                case AceMessageBoxButtons.YesNoCancel: results = new[] { AceMessageBoxResult.Yes, AceMessageBoxResult.No, AceMessageBoxResult.Cancel }; break;
                // OK, and any value outside the enum, gets a single OK button.
                default: results = new[] { AceMessageBoxResult.OK }; break;
            }
            // With no texts, or fewer texts than buttons, the standard box is shown instead; extra
            // texts past the button count are ignored.
            if (buttonTexts == null || buttonTexts.Length < results.Length)
                return Show(owner, buttons, defaultResult, caption, text, args);

            // Stays None unless a button is clicked, for example when the form is closed from its
            // title bar.
            AceMessageBoxResult chosen = AceMessageBoxResult.None;
            using (Form f = new Form())
            {
                f.Text = caption;
                f.RightToLeft = RightToLeft.Yes;
                f.RightToLeftLayout = true;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.MinimizeBox = f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                // Each button takes 120 pixels plus margins, with 360 as the minimum width: three
                // buttons need 3*120+16 = 376, while two would need only 256 and get 360.
                f.ClientSize = new Size(Math.Max(360, results.Length * 120 + 16), 110);
                // The label is docked at the top and is 70 high, so the buttons at Top 78 sit
                // below it.
                f.Controls.Add(new Label { Text = Format(text, args), Dock = DockStyle.Top, Height = 70, Padding = new Padding(8) });
                for (int i = 0; i < results.Length; i++)
                {
                    // Declared inside the loop so each click delegate captures its own result, not
                    // the last one.
                    AceMessageBoxResult r = results[i];
                    // Buttons are 112 wide, 120 apart, starting at 8: lefts of 8, 128 and 248.
                    Button b = new Button { Text = buttonTexts[i], Left = 8 + i * 120, Top = 78, Width = 112 };
                    b.Click += delegate { chosen = r; f.Close(); };
                    f.Controls.Add(b);
                    // Enter presses the default result's button; if the default is not in this
                    // set, no accept button is set.
                    if (r == defaultResult)
                        f.AcceptButton = b;
                }
                if (owner == null)
                    f.ShowDialog();
                else
                    f.ShowDialog(owner);
            }
            // Closing without a click counts as OK for an OK-only box and as Cancel otherwise.
            if (chosen == AceMessageBoxResult.None)
                chosen = buttons == AceMessageBoxButtons.OK ? AceMessageBoxResult.OK : AceMessageBoxResult.Cancel;
            return chosen;
        }

        /// <summary>
        /// A message the user may ask not to see again; once asked, it is not shown.
        /// </summary>
        public static void ShowAnnoying(string caption, string text, params object[] args)
        {
            ShowAnnoying(null, caption, text, args);
        }

        public static void ShowAnnoying(IWin32Window owner, string caption, string text, params object[] args)
        {
            string message = Format(text, args);
            // Caption and message are hashed together, so the same text under a different caption
            // is tracked on its own.
            int hash = (caption + "\n" + message).GetHashCode();
            // With no application there is no list: the message is always shown and never
            // recorded.
            AceMessageBoxHashCodes annoying = MziGui.Application == null ? null : MziGui.Application.Options.AnnoyingMessages;
            if (annoying != null && annoying.Contains(hash))
                return;

            using (Form f = new Form())
            {
                f.Text = caption;
                f.RightToLeft = RightToLeft.Yes;
                f.RightToLeftLayout = true;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.MinimizeBox = f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                // Taller than the button form, to make room for the checkbox row between the label
                // and the OK button.
                f.ClientSize = new Size(360, 130);
                Label l = new Label { Text = message, Dock = DockStyle.Top, Height = 70, Padding = new Padding(8) };
                CheckBox again = new CheckBox { Text = "אל תציג הודעה זו שוב", Left = 8, Top = 74, AutoSize = true };
                // The button's DialogResult closes the modal form when clicked.
                Button ok = new Button { Text = "אישור", DialogResult = DialogResult.OK, Left = 272, Top = 98, Width = 80 };
                f.Controls.Add(l);
                f.Controls.Add(again);
                f.Controls.Add(ok);
                f.AcceptButton = ok;
                f.ShowDialog(owner);
                // The hash is recorded only when the box is checked and the list exists; Dirty is
                // then set after the options change.
                if (again.Checked && annoying != null)
                {
                    annoying.Add(hash);
                    MziGui.Dirty = true;
                }
            }
        }

        private static string Format(string text, object[] args)
        {
            // A null text shows as an empty message.
            if (text == null)
                return string.Empty;
            // Without arguments the text is left as it is, so braces in it are shown and not read
            // as format items; e.g. "{0}" with no arguments appears literally.
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }

        private static MessageBoxButtons ToButtons(AceMessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case AceMessageBoxButtons.OKCancel: return MessageBoxButtons.OKCancel;
                case AceMessageBoxButtons.YesNo: return MessageBoxButtons.YesNo;
                case AceMessageBoxButtons.YesNoCancel: return MessageBoxButtons.YesNoCancel;
                default: return MessageBoxButtons.OK;
            }
        }

        /// <summary>
        /// The position, among the buttons shown, of the button of the default result.
        /// </summary>
        private static MessageBoxDefaultButton DefaultButton(AceMessageBoxButtons buttons, AceMessageBoxResult result)
        {
            // Stays 0, the first button, for an OK-only set and for any result that is not in the
            // set.
            int i = 0;
            switch (buttons)
            {
                case AceMessageBoxButtons.OKCancel:
                    i = result == AceMessageBoxResult.Cancel ? 1 : 0;
                    break;
                case AceMessageBoxButtons.YesNo:
                    i = result == AceMessageBoxResult.No ? 1 : 0;
                    break;
                case AceMessageBoxButtons.YesNoCancel:
                    i = result == AceMessageBoxResult.No ? 1 : (result == AceMessageBoxResult.Cancel ? 2 : 0);
                    break;
            }
            // Maps position 0, 1, 2 to Button1, Button2, Button3.
            return i == 0 ? MessageBoxDefaultButton.Button1 : (i == 1 ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button3);
        }

        private static AceMessageBoxResult FromDialogResult(DialogResult r)
        {
            switch (r)
            {
                case DialogResult.OK: return AceMessageBoxResult.OK;
                case DialogResult.Cancel: return AceMessageBoxResult.Cancel;
                case DialogResult.Yes: return AceMessageBoxResult.Yes;
                case DialogResult.No: return AceMessageBoxResult.No;
                // Any other dialog result maps to None.
                default: return AceMessageBoxResult.None;
            }
        }
    }
}
