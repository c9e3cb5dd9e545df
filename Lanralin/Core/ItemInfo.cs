/*
 * Holds item identities and trade snapshots as data-contract types. ItemInfo extends the base Item
 * with a name, an item type and a chain flag. Its equality checks only that the other object is an
 * ItemInfo and then defers to the base key. TradeInfoEx records one trade of an ItemInfo with
 * rate, volume, change, bid and ask values; its constructors seed Volume from the average volumes,
 * and the longer overload replaces them. TradeInfoEx and its list both clone member by member.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Lanralin.Core
{
	[DataContract(Namespace = "")]
	public class ItemInfo : Item
	{
		[DataMember]
		public string Name;
		[DataMember]
		public ItemType ItemType;
		[DataMember]
		public bool IsChain;

		/// <summary>
		/// Shared sentinel with an empty symbol and name and no item type.
		/// </summary>
		[XmlIgnore]
		public static readonly ItemInfo Empty = new ItemInfo("", "", ItemType.None);

		/// <summary>
		/// Parameterless form for serializers, keyed by an empty symbol.
		/// </summary>
		public ItemInfo() : base("") { }
		public ItemInfo(string symbol, string name) : this(symbol, name, ItemType.None) { }
		public ItemInfo(string symbol, string name, ItemType type) : base(symbol)
		{
			Name = name;
			ItemType = type;
			IsChain = false;
		}

		/// <summary>
		/// Copies the full symbol, name and type through the main constructor, then copies the
		/// chain flag, which that constructor resets to false.
		/// </summary>
		public ItemInfo(ItemInfo ii) : this(ii.FullSymbol, ii.Name, ii.ItemType) { IsChain = ii.IsChain; }

		/// <summary>
		/// Builds from a plain Item using its Symbol rather than its FullSymbol, with an empty
		/// name, and carries over ViewType.
		/// </summary>
		public ItemInfo(Item it) : this(it.Symbol, string.Empty) { ViewType = it.ViewType; }

		/// <summary>
		/// Rejects anything that is not an ItemInfo, then compares only the base key, so Name,
		/// ItemType and IsChain do not affect equality.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is ItemInfo))
				return false;
			return base.Equals(obj);
		}
	}
	public class ItemInfoList : List<ItemInfo>
	{
		public ItemInfoList()
		{ }

		public ItemInfoList(IEnumerable<ItemInfo> collection) : base(collection)
		{ }
	}

	[DataContract(Namespace = "")]
	public class TradeInfoEx : ICloneable
	{
		public TradeInfoEx()
		{ 
		}

		/// <summary>
		/// Volume and ExVolume start equal to the average volumes passed in. TotalVolume and
		/// TotalExVolume start at zero, and no constructor sets them.
		/// </summary>
		public TradeInfoEx(ItemInfo item, DateTime tradeTime, double rate, double tradeAvgVolume, double tradeAvgExVolume,
						 double rateChange, double prevRateChange, int trades, bool jumbo, bool block, TradeStage tradeStage,
						 double bid, double ask)
		{
			Item = item;
			Time = tradeTime;
			Rate = rate;
			AvgVolume = tradeAvgVolume;
			AvgExVolume = tradeAvgExVolume;
			Volume = tradeAvgVolume;
			ExVolume = tradeAvgExVolume;
			RateChange = rateChange;
			PrevRateChange = prevRateChange;
			Trades = trades;
			Jumbo = jumbo;
			Block = block;
			TradeStage = tradeStage;
			Bid = bid;
			Ask = ask;
			TotalVolume = 0;
			TotalExVolume = 0;
		}

		/// <summary>
		/// Runs the shorter constructor, then overwrites Volume and ExVolume with the explicit
		/// volume arguments and leaves the averages as given.
		/// </summary>
		public TradeInfoEx(ItemInfo item, DateTime tradeTime, double rate, double tradeAvgVolume, double tradeAvgExVolume,
						 double rateChange, double prevRateChange, int trades, bool jumbo, bool block, TradeStage tradeStage, double tradeTVolume, double tradeTExvolume,
						 double bid, double ask)
			: this(item, tradeTime, rate, tradeAvgVolume, tradeAvgExVolume,
				rateChange, prevRateChange, trades, jumbo, block, tradeStage, bid, ask)
		{
			Volume = tradeTVolume;
			ExVolume = tradeTExvolume;
		}

		#region Data Members
		[DataMember]
		public DateTime Time { get; set; }
		[DataMember]
		public ItemInfo Item { get; set; }
		[DataMember]
		public double Rate { get; set; }
		[DataMember]
		public double AvgVolume { get; set; }
		[DataMember]
		public double Volume { get; set; }
		[DataMember]
		public double ExVolume { get; set; }
		[DataMember]
		public double AvgExVolume { get; set; }
		[DataMember]
		public double TotalVolume { get; set; }
		[DataMember]
		public double TotalExVolume { get; set; }
		[DataMember]
		public double RateChange { get; set; }
		[DataMember]
		public double PrevRateChange { get; set; }
		[DataMember]
		public int Trades { get; set; }
		[DataMember]
		public bool Jumbo { get; set; }
		[DataMember]
		public bool Block { get; set; }
		[DataMember]
		public TradeStage TradeStage { get; set; }
		[DataMember]
		public double Bid { get; set; }
		[DataMember]
		public double Ask { get; set; }
		#endregion

		public bool IsRealTrade()
		{
			return IsRealTrade(TradeStage);
		}

		/// <summary>
		/// The stages BASE, THEORETIC and VOLCLOSE are not real trades, and every other stage is.
		/// The stage comes from the argument, not from this object.
		/// </summary>
		public bool IsRealTrade(TradeStage stage)
		{
			return stage != TradeStage.BASE && stage != TradeStage.THEORETIC && stage != TradeStage.VOLCLOSE;
		}

		object ICloneable.Clone()
		{
			return Clone();
		}

		/// <summary>
		/// Passes Volume and ExVolume to the longer constructor so they survive the copy, then
		/// copies the totals, which no constructor accepts. Item is the same ItemInfo instance, not
		/// a copy of it.
		/// </summary>
		public TradeInfoEx Clone()
		{
			var tie = new TradeInfoEx(Item, Time, Rate, AvgVolume, AvgExVolume,
				RateChange, PrevRateChange, Trades, Jumbo, Block, TradeStage, Volume, ExVolume, Bid,
				Ask);
			tie.TotalVolume = TotalVolume;
			tie.TotalExVolume = TotalExVolume;
			return tie;
		}
	}
	[CollectionDataContract(Namespace = "")]
	public class TradeInfoExList : List<TradeInfoEx>, ICloneable
	{
		public TradeInfoExList()
		{ }

		object ICloneable.Clone()
		{ return Clone(); }

		/// <summary>
		/// Clones each trade in index order into a new list.
		/// </summary>
		public TradeInfoExList Clone()
		{
			var res = new TradeInfoExList();
			for (var i = 0; i < Count; i++)
				res.Add(this[i].Clone());
			return res;
		}
	}
}
