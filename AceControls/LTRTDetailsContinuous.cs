using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
	// ********************************************************************
	/// <summary>
	/// The details of an item in continuous trading: the kind LTRTDetailsBasic shows for stocks,
	/// bonds, indexes and every type it has no other kind for. Its fields are those that
	/// LTRTDetailsOptions shows in its recent view, without a derivative's own (expiration, open
	/// positions, margins).
	/// </summary>
	public class LTRTDetailsContinuous : LTRTDetailsBase
	{
		/// <summary>
		/// A row a caption: its text, then the core fields of its values.
		/// </summary>
		static readonly string[][] s_Rows =
		{
			new[] { "שער בסיס", "Base" },
			new[] { "פתיחה", "Open", "open_pcg" },
			new[] { "גבוה", "High", "high_pcg" },
			new[] { "נמוך", "Low", "low_pcg" },
			new[] { "לפני קודם", "PrevPrevTrade", "last2_pcg" },
			new[] { "קודם", "PrevTrade", "last1_pcg" },
			new[] { "אחרון", "LastTrade", "PercentChange", "last_trans_size", "LastTradeTime" },
			new[] { "ממוצע", "average_rate", "average_rate_pcg" },
			new[] { "ג'מבו", "jumbo" },
			new[] { "קנייה", "Bid", "Bid2", "Bid3" },
			new[] { "כמות קנייה", "BidQ", "BidQ2", "BidQ3" },
			new[] { "מכירה", "Ask", "Ask2", "Ask3" },
			new[] { "כמות מכירה", "AskQ", "AskQ2", "AskQ3" },
			new[] { "מחזור", "Volume" },
			new[] { "מחזור כספי", "Value" },
			new[] { "עסקאות", "TradesCount" },
			new[] { "גודל פקודה ברציף", "min_size_rezef", "max_size_rezef" },
			new[] { "שלב מסחר", "trade_status_stage", "trade_status_break" },
			new[] { "שעת עדכון", "UpdateTime" },
		};

		readonly Dictionary<LTRTLabel, string> m_Fields = new Dictionary<LTRTLabel, string>();

		public LTRTDetailsContinuous()
		{
			// the size first: the rows are placed from the right edge of the panel that fills it
			Size = new Size(LTRTDetailsLayout.CaptionWidth + 4 * LTRTDetailsLayout.ValueWidth + 8, s_Rows.Length * LTRTDetailsLayout.RowHeight + 8);
			for (int row = 0; row < s_Rows.Length; row++)
			{
				var values = new LTRTLabel[s_Rows[row].Length - 1];
				for (int i = 0; i < values.Length; i++)
				{
					values[i] = new LTRTLabel();
					m_Fields[values[i]] = s_Rows[row][i + 1];
				}
				LTRTDetailsLayout.AddRow(LTPanel, row, 0, LTRTDetailsLayout.Caption(s_Rows[row][0]), values);
			}
		}

		public override void InitializeRTLables()
		{
			foreach (var f in m_Fields)
			{
				if (f.Key.Field == null)
					f.Key.Field = CoreClient.GetFieldInfo(f.Value, "");
			}
		}
	}

	// The kinds LTRTDetailsBasic picks for indexes, mutual funds, foreign securities and currencies:
	// nothing tells what they show beside the continuous kind, so they show what it shows.
	public class LTRTDetailsIndexes : LTRTDetailsContinuous
	{
	}

	public class LTRTDetailsMutualFunds : LTRTDetailsContinuous
	{
	}

	public class LTRTDetailsForeign : LTRTDetailsContinuous
	{
	}

	public class LTRTDetailsCurrencies : LTRTDetailsContinuous
	{
	}

	// ********************************************************************
	/// <summary>
	/// Lays out the labels of the details kinds, right to left: in each row a caption at the right
	/// and its values to the left of it.
	/// </summary>
	internal static class LTRTDetailsLayout
	{
		internal const int RowHeight = 18;
		internal const int CaptionWidth = 96;
		internal const int ValueWidth = 64;

		internal static LTLabel Caption(string text)
		{
			return new LTLabel { Text = text, TextAlign = ContentAlignment.MiddleRight };
		}

		/// <summary>
		/// Puts a panel in another: a real child, shown at its bounds, and a lightweight one, so
		/// that LTRTDetailsBase finds the labels in it.
		/// </summary>
		internal static void AddPanel(LTPanel parent, LTPanel panel, string name, int x, int y, int width, int height)
		{
			panel.Name = name;
			panel.Bounds = new Rectangle(x, y, width, height);
			parent.Controls.Add(panel);
			parent.LTControls.Add(panel);
		}

		/// <summary>
		/// A row of a panel, its caption (none when null) <paramref name="right"/> pixels from the
		/// panel's right edge.
		/// </summary>
		internal static void AddRow(LTPanel panel, int row, int right, LTLabel caption, params LTLabel[] values)
		{
			int y = 2 + row * RowHeight;
			int x = panel.Width - 2 - right - CaptionWidth;
			if (caption != null)
			{
				caption.Bounds = new Rectangle(x, y, CaptionWidth, RowHeight);
				panel.LTControls.Add(caption);
			}
			foreach (LTLabel value in values)
			{
				x -= ValueWidth;
				value.Bounds = new Rectangle(x, y, ValueWidth, RowHeight);
				panel.LTControls.Add(value);
			}
		}
	}
}
