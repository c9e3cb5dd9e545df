/*
 * Lists the inflation sets the core returns and lets the user add one by id and header, or remove
 * the selected one, each through the core's inflation-set command. Each entry is a comma-separated
 * string parsed into an InflationSet. The list is read when the dialog is built and again after
 * every command, whatever its result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The user's inflation sets (the inflation assumptions the bond calculations use), as the core
    /// lists them ("id,header", ", true" marks the current one): adds a set by id and header and
    /// removes the selected one.
    /// </summary>
    public class InflationSetDialog : MziForm
    {
        private readonly ListBox m_Sets = new ListBox();
        private readonly TextBox m_Id = new TextBox();
        private readonly TextBox m_Header = new TextBox();
        private readonly Button m_Add = new Button();
        private readonly Button m_Remove = new Button();
        private readonly Button m_Close = new Button();

        public InflationSetDialog()
        {
            Text = "סטים של אינפלציה";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(320, 300);
            m_Sets.Bounds = new Rectangle(10, 10, 300, 180);
            var idLabel = new Label { Text = "מזהה", Bounds = new Rectangle(250, 200, 60, 20) };
            m_Id.Bounds = new Rectangle(90, 198, 150, 20);
            var headerLabel = new Label { Text = "כותרת", Bounds = new Rectangle(250, 226, 60, 20) };
            m_Header.Bounds = new Rectangle(90, 224, 150, 20);
            m_Add.Text = "הוסף";
            m_Add.Bounds = new Rectangle(10, 210, 70, 24);
            m_Remove.Text = "מחק";
            m_Remove.Bounds = new Rectangle(240, 262, 70, 26);
            m_Close.Text = "סגור";
            m_Close.Bounds = new Rectangle(10, 262, 70, 26);
            // With DialogResult set and CancelButton pointing at it, the close button or Esc
            // closes the dialog when it is shown modally.
            m_Close.DialogResult = DialogResult.Cancel;
            CancelButton = m_Close;
            Controls.AddRange(new Control[] { m_Sets, idLabel, m_Id, headerLabel, m_Header, m_Add, m_Remove, m_Close });
            // Id and header are trimmed before sending, and Run ignores an empty id.
            m_Add.Click += (s, e) => Run(m_Id.Text.Trim(), m_Header.Text.Trim(), "add");
            m_Remove.Click += (s, e) =>
            {
                var set = m_Sets.SelectedItem as InflationSet;
                if (set != null)
                    Run(set.Id, set.Header, "remove");
            };
            // The list is filled from the core as soon as the dialog is built.
            LoadSets();
        }

        private void LoadSets()
        {
            m_Sets.Items.Clear();
            string[] sets = CoreClient.Instance.GetInflationSets();
            if (sets == null)
                return;
            foreach (string s in sets)
            {
                // "7, Base, true" gives id "7", header "Base" and marks the set current. An entry
                // with fewer than two parts is skipped, and only a third part equal to "true"
                // after trimming marks the current set.
                string[] parts = s.Split(',');
                if (parts.Length < 2)
                    continue;
                var set = new InflationSet(parts[0].Trim(), parts[1].Trim(), parts.Length > 2 && parts[2].Trim() == "true");
                m_Sets.Items.Add(set);
                // The current set is preselected. If several are marked, the last one stays
                // selected.
                if (set.Current)
                    m_Sets.SelectedItem = set;
            }
        }

        private void Run(string id, string header, string cmd)
        {
            if (string.IsNullOrEmpty(id))
                return;
            // An empty header is sent as the id. A non-empty returned string is an error and is
            // shown to the user. The list is reloaded either way so it reflects the core's state.
            string err = CoreClient.Instance.InflationSetCmd(id, string.IsNullOrEmpty(header) ? id : header, cmd);
            if (!string.IsNullOrEmpty(err))
                AceMessageBox.Show(this, Text, err);
            LoadSets();
        }

        private class InflationSet
        {
            public InflationSet(string id, string header, bool current)
            {
                Id = id;
                Header = header;
                Current = current;
            }

            public string Id { get; private set; }
            public string Header { get; private set; }
            public bool Current { get; private set; }

            public override string ToString()
            {
                // The list box shows this text, so the current set reads as its header followed by
                // an asterisk, e.g. "Base *".
                return Current ? Header + " *" : Header;
            }
        }
    }
}
