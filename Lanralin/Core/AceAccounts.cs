/*
 * Holds per-item account data and an account stub. AceHolding is a snapshot of one item's position
 * values, with value equality over the item and every field so that two snapshots can be compared
 * for change. AceOrder records one order's details, and AceAccountHoldings maps items to holdings.
 * DummyAccount satisfies IAceAccount by answering its read queries with empty arrays or new zeroed
 * objects, so callers get well-formed results with no account data behind them.
 */
using System;
using System.Collections.Generic;


namespace Lanralin.Core
	{
	public class AceHolding
		{
		/// <summary>
		/// Starts every numeric value at 0, BalanceKind at 0 and Upd_dt at DateTime.MinValue;
		/// Currency is left null.
		/// </summary>
		public AceHolding(Item item)
			{
			m_Item = item;

			MorningAvgBuyRate = AvgBuyRate = CurrentParVal = MorningParVal = BankValue = BankRate = OpenBuyOrdersParVal = OpenSellOrdersParVal = SimAvgBuyRate = SimParVal = 0;
			BalanceKind = 0;
			Upd_dt = DateTime.MinValue;
			}

		/// <summary>
		/// Chains to the item constructor, so the new holding belongs to the given item and not to
		/// h.Item, then copies h's values field by field.
		/// </summary>
		public AceHolding(Item item, AceHolding h) : this(item)
			{
			MorningAvgBuyRate = h.MorningAvgBuyRate;
			AvgBuyRate = h.AvgBuyRate;
			CurrentParVal = h.CurrentParVal;
			MorningParVal = h.MorningParVal;
			BankValue = h.BankValue;
			BankRate = h.BankRate;
			OpenBuyOrdersParVal = h.OpenBuyOrdersParVal;
			OpenSellOrdersParVal = h.OpenSellOrdersParVal;
			SimAvgBuyRate = h.SimAvgBuyRate;
			SimParVal = h.SimParVal;
			BalanceKind = h.BalanceKind;
			Upd_dt = h.Upd_dt;
			}

		public Item Item
			{
			get { return m_Item; }
			}




		#region fields

		public virtual double MorningAvgBuyRate { get; set; }
		public virtual double AvgBuyRate { get; set; }
		public virtual double CurrentParVal { get; set; }
		public virtual double MorningParVal { get; set; }
		public double BankValue { get; set; }
		public double BankRate { get; set; }
		public string Currency { get; set; }
		public int BalanceKind { get; set; }
		public DateTime Upd_dt { get; set; }
		public virtual double OpenBuyOrdersParVal { get; set; }
		public virtual double OpenSellOrdersParVal { get; set; }
		public double SimAvgBuyRate { get; set; }
		public double SimParVal { get; set; }

		#endregion // fields

		/// <summary>
		/// Two holdings match only when their items are equal (or both null) and every value field,
		/// the currency string and the update time compare equal; the first difference returns
		/// false.
		/// </summary>
		public override bool Equals(object obj)
			{
			AceHolding h = obj as AceHolding;
			if (h == null)
				{
				return false;
				}

			if (Item == null && h.Item != null || Item != null && !Item.Equals(h.Item))
				{
				return false;
				}

			if (CurrentParVal != h.CurrentParVal)
				{
				return false;
				}

			if (MorningParVal != h.MorningParVal)
				{
				return false;
				}

			if (AvgBuyRate != h.AvgBuyRate)
				{
				return false;
				}

			if (MorningAvgBuyRate != h.MorningAvgBuyRate)
				{
				return false;
				}

			if (BankValue != h.BankValue)
				{
				return false;
				}

			if (BankRate != h.BankRate)
				{
				return false;
				}

			if (Currency != h.Currency)
				{
				return false;
				}

			if (BalanceKind != h.BalanceKind)
				{
				return false;
				}


			if (Upd_dt != h.Upd_dt)
				{
				return false;
				}

			if (OpenBuyOrdersParVal != h.OpenBuyOrdersParVal)
				{
				return false;
				}

			if (OpenSellOrdersParVal != h.OpenSellOrdersParVal)
				{
				return false;
				}

			if (SimAvgBuyRate != h.SimAvgBuyRate)
				{
				return false;
				}

			if (SimParVal != h.SimParVal)
				{
				return false;
				}

			// all matches
			return true;
			}

		/// <summary>
		/// XORs the hash of each field that Equals compares, skipping Item and Currency when null,
		/// so holdings that Equals calls equal get the same hash. The fields are settable, so a
		/// holding stored as a dictionary key or set member must not be changed while stored.
		/// </summary>
		public override int GetHashCode()
			{
			int h = 0;

			if (Item != null)
				{
				h ^= Item.GetHashCode();
				}

			h ^= CurrentParVal.GetHashCode();
			h ^= MorningParVal.GetHashCode();

			h ^= AvgBuyRate.GetHashCode();
			h ^= MorningAvgBuyRate.GetHashCode();

			h ^= BankValue.GetHashCode();
			h ^= BankRate.GetHashCode();
			if (Currency != null)
				{
				h ^= Currency.GetHashCode();
				}

			h ^= BalanceKind.GetHashCode();
			h ^= Upd_dt.GetHashCode();

			h ^= OpenBuyOrdersParVal.GetHashCode();
			h ^= OpenSellOrdersParVal.GetHashCode();
			h ^= SimAvgBuyRate.GetHashCode();
			h ^= SimParVal.GetHashCode();

			return h;
			}




		private Item m_Item;

		}


	/// <summary>
	/// Plain record of one order; the item is fixed at construction and everything else is set
	/// through properties.
	/// </summary>
	public class AceOrder
		{
		public AceOrder(Item item)
			{
			m_Item = item;
			}
		#region fields

		public Item Item
			{
			get { return m_Item; }
			}

		public Int32 OrderID { get; set; }
		public string OrderSource { get; set; }
		public double OrderAmount { get; set; }
		public double FilledAmount { get; set; }
		public string BuySell { get; set; }
		public string OrderType { get; set; }
		public double Price { get; set; }
		public DateTime OrderTime { get; set; }
		public string OrderState { get; set; }
		public Int32 TASEOrderID { get; set; }
		public string RejectMessage { get; set; }

		#endregion // fields


		#region data members
		private Item m_Item;
		#endregion // data members
		}


	/// <summary>
	/// Read methods return empty arrays or new zeroed objects, whatever the arguments.
	/// </summary>
	public class DummyAccount : IAceAccount
		{
		#region constructor
		public DummyAccount(string id, string name = "")
			{
			m_Id = id;
			Name = name;
			}
		#endregion // constructor

		#region fields
		public string Id
			{
			get { return m_Id; }
			}

		public string Name
			{
			get;set;
			}

		/// <summary>
		/// Each get builds a new, empty AceAccountHoldings, so entries added to the result are not
		/// kept; set discards the value.
		/// </summary>
		public AceAccountHoldings AccountHoldings
			{
				get { return new AceAccountHoldings(); }
				set { return ; }

				}
		#endregion // fields

		#region methods
		/// <summary>
		/// Returns a holding for the given item with all values zero, whatever the user.
		/// </summary>
		public AceHolding GetItemHoldings(string userId, Item item)
			{
			return new AceHolding(item);
			}

		public Item[] GetHoldings(string userId)
			{
			return new Item[] { };
			}

		public AceExecution[] GetItemSimulationTrades(Item item)
			{
			return new AceExecution[] { };
			}

		public void AddSimulation(Item item, decimal amount, decimal price, decimal commission, DateTime time)
			{
			throw new NotImplementedException();
			}

		public bool DeleteSimulation(int simulationTradeID)
			{
			throw new NotImplementedException();
			}

		public void DeleteSimulationsForItem(Item item)
			{
			throw new NotImplementedException();
			}



		public void DeleteAllAccountSimulations()
			{
			throw new NotImplementedException();
			}


		public void SubmitOrder(Item item, object op)
		{
			throw new NotImplementedException();
		}

		public void DeleteOrder(object ID)
		{
			throw new NotImplementedException();
		}

		public void UpdateOrder(object ID, object op)
		{
			throw new NotImplementedException();
		}

		public AceOrder[] GetOrders()
			{
			return new AceOrder[] { };
			}

		/// <summary>
		/// Ignores id and returns an order whose item is built from an empty symbol.
		/// </summary>
		public AceOrder GetOrder(Object id)
			{
			return new AceOrder(new Item(""));
			}

		public AceExecution[] GetExecutions()
			{
			return new AceExecution[] { };
			}

		#endregion // methods
		#region data members
		private string m_Id;
		#endregion // data members
		}





	/// <summary>
	/// Keyed by Item, so lookups depend on Item's own Equals and GetHashCode.
	/// </summary>
	public class AceAccountHoldings : Dictionary<Item, AceHolding>
		{
		public AceAccountHoldings()
			{
			}
		}
	}
