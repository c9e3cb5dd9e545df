/*
 * Copies per-column display settings (frozen state, width, visibility, header text and display
 * order) between a DataGridView and a collection of ColumnSettings. GetPropertiesFromDataGridView
 * captures a grid into a new collection, and ApplyPropertiesToDataGridView writes a collection
 * back onto a grid, matching columns by name.
 */
using System.Windows.Forms;
using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
	[SaveAsElement]
	public class DataGridViewColumnSettings : AceCollection<ColumnSettings>
	{
		public DataGridViewColumnSettings() : base() {}

		public override string ToString()
		{
			return "עמודות";
		}

		public void ApplyPropertiesToDataGridView(DataGridView dgv)
		{
			if (dgv == null)
				return;
            // Layout is suspended so the five property writes per column don't each relay out the
            // grid; ResumeLayout(true) then lays it out once.
            dgv.SuspendLayout();
            foreach (ColumnSettings colS in this)
            {
                // Each saved Name must match a column already in the grid, since every property is
                // set through the grid's name lookup.
                dgv.Columns[colS.Name].Frozen = colS.Frozen;
				dgv.Columns[colS.Name].Width = colS.Width;
				dgv.Columns[colS.Name].Visible = colS.Visible;
				dgv.Columns[colS.Name].HeaderText = colS.HeaderText;
				dgv.Columns[colS.Name].DisplayIndex = colS.DisplayIndex;
            }
            dgv.ResumeLayout(true);
        }

		/// <summary>
		/// Neither reads nor changes this instance; it returns a new collection with one item per
		/// grid column, in the grid's collection order.
		/// </summary>
		public DataGridViewColumnSettings GetPropertiesFromDataGridView(DataGridView dgv)
		{
			DataGridViewColumnSettings dgvSettings = new DataGridViewColumnSettings();

			foreach (DataGridViewColumn column in dgv.Columns)
				dgvSettings.Add(new ColumnSettings()
				{
					Name = column.Name,
                    Frozen = column.Frozen,
					Width = column.Width,
					Visible = column.Visible,
					HeaderText = column.HeaderText,
					DisplayIndex = column.DisplayIndex
				});
			return dgvSettings;
		}
	}
}
