using System;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Represents a text item on the <see cref="AceTicker"/> control.
	/// </summary>
	public class TextTickerItem : TickerItemBase
	{
		string m_From;
		string m_Title;
		string m_Description;
		AceMessage m_Message;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="from">From</param>
		/// <param name="title"></param>
		/// <param name="descr"></param>
		/// <param name="msg"> </param>
		public TextTickerItem(string from, string title, string descr, AceMessage msg)
		{
			// msg is dereferenced here before anything else, so a null msg throws; the display
			// strings below rest on its Received time.
			UpdTime = msg.Received;

			m_Message = msg;

			title = title == null ? String.Empty : title;
			from = from == null ? String.Empty : from;

			// From carries the received timestamp, so two messages from the same source at
			// different seconds give different From strings and never compare equal.
			m_From = String.Format(" {0}   {1} ", UpdTime.ToString("dd.MM.yyyy HH:mm:ss"), from);
			m_Title = " " + title + " ";
			m_Description = descr;

			// String.Format never returns null, so this and the title check below never fire; From
			// and Title are always non-null here.
			if (m_From == null)
				m_From = "???";
			if (m_Title == null)
				m_Title = "Without title";
		}

		/// <summary>
		/// Get the display string of the item source.
		/// </summary>
		public string From
		{
			get { return m_From; }
		}
		/// <summary>
		/// Get the display string of the title of the item.
		/// </summary>
		public string Title
		{
			get { return m_Title; }
		}
		/// <summary>
		/// Get the <see cref="AceMessage"/> instance which the item is built from.
		/// </summary>
		public AceMessage AceMessage
		{
			get { return m_Message; }
		}

		/// <summary>
		/// Checks if the obj is equal to this <see cref="TextTickerItem"/> instance.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			TextTickerItem item = obj as TextTickerItem;
			if (item == null) return false;

			// Equality uses only From and Title; description and message are ignored. GetHashCode
			// is not overridden, so hashed collections will not match equal items.
			if (From == item.From && Title == item.Title) return true;

			return false;
		}
	}
}
