using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
	public class DataGridViewWithKeys : DataGridView
	{
		// the datagrid doesn't process End and Home keys - fix that, so user
		// could handle those
		public void DispatchKeyPress(KeyEventArgs e)
		{
			Keys keys = e.KeyCode;

			switch (keys)
			{
				case Keys.Home:
					// Home and End move to the first column of the first or last row; an empty
					// grid is left unchanged.
					if (Rows.Count > 0)
						CurrentCell = Rows[0].Cells[0];
					break;
				case Keys.End:
					if (Rows.Count > 0)
						CurrentCell = Rows[Rows.Count - 1].Cells[0];
					break;
				default:
					ProcessDataGridViewKey(e);
					break;
			}
		}

		// don't allow the return key to be eaten up - we need it!
		protected override void OnKeyDown(KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				// Return is kept from the grid so it is not used to move to the next row.
				case Keys.Return:
					return;
			}

			base.OnKeyDown(e);
		}
	}
}
