using System;
using System.Globalization;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
	/// <summary>What a fields graph's point labels show besides the item's name.</summary>
	public enum LabelDataInfo { None, NameAxisX, NameAxisY, AllInfo }

	/// <summary>Which way a base line is drawn across a fields graph.</summary>
	public enum BaseLineDisplay { Horizontal, Vertical }

	/// <summary>
	/// A line across a fields graph at the value of an item's field (kept by the item's and
	/// field's symbols), followed as it changes.
	/// </summary>
	[Serializable]
	public class BaseLineInfo : MziObjectNoId
	{
		public BaseLineInfo()
		{
			Value = double.NaN;
		}

		public BaseLineInfo(FieldInfo field, Item item, BaseLineDisplay direction)
			: this()
		{
			FieldSymbol = field == null ? null : field.FullSymbol;
			ItemSymbol = item == null ? null : item.Symbol;
			FieldHeader = field == null ? null : field.Header;
			Formatter = field == null ? null : field.Formatter;
			ItemName = item is ItemInfo ? ((ItemInfo)item).Name : null;
			Direction = direction;
		}

		[Saveable]
		public string ItemSymbol { get; set; }

		[Saveable]
		public string FieldSymbol { get; set; }

		[Saveable]
		public BaseLineDisplay Direction { get; set; }

		public Item Item
		{
			get { return string.IsNullOrEmpty(ItemSymbol) ? null : new Item(ItemSymbol); }
		}

		public Field Field
		{
			get { return string.IsNullOrEmpty(FieldSymbol) ? null : new Field(FieldSymbol); }
		}

		public double Value { get; set; }
		public string ItemName { get; set; }
		public string FieldHeader { get; set; }
		public Formatter Formatter { get; set; }

		public bool IsValid()
		{
			return !string.IsNullOrEmpty(ItemSymbol) && !string.IsNullOrEmpty(FieldSymbol);
		}

		/// <summary>A field's value as a number, NaN when it is none (a percent sign is dropped).</summary>
		public static double ToDouble(string value)
		{
			double d;
			if (string.IsNullOrEmpty(value) || !double.TryParse(value.Replace("%", "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out d))
				return double.NaN;
			return d;
		}
	}

	[Serializable]
	[SaveAsElement]
	public class BaseLineInfoCollection : AnonymousAceCollection<BaseLineInfo>
	{
		/// <summary>One line a base line: its item's name and field's header.</summary>
		public string GetItemsCaption()
		{
			var lines = new System.Collections.Generic.List<string>();
			foreach (BaseLineInfo line in this)
				if (line != null && line.IsValid())
					lines.Add((line.ItemName ?? line.ItemSymbol) + " - " + (line.FieldHeader ?? line.FieldSymbol));
			return string.Join(Environment.NewLine, lines);
		}
	}
}
