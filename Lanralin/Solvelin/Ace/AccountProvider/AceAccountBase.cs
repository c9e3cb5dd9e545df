/*
 * Stores simulated trades for an account in the manager's shared simulations XML, reads them back,
 * and forwards holdings lookups to the manager by user. Each write or delete to the simulations
 * tree happens under a lock on that tree and is followed by a save, then a holdings or cache
 * refresh. Account equality and hashing depend only on Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Lanralin;
using Lanralin.Core;

namespace Solvelin.Ace.AccountProvider
{
	public abstract class AceAccountBase : IAceAccount
	{
		public virtual string Id
		{
			// Subclasses must override Id, since equality, hashing and every simulation query
			// filter on it.
			get { throw new NotImplementedException(); }
		}

		public virtual string Name
		{
			get { throw new NotImplementedException(); }
			// The value is discarded here; a subclass decides whether a name is stored.
			set { }
		}

		public AceAccountHoldings AccountHoldings
		{
			get { return m_AccountHoldings; }
			set { m_AccountHoldings = value; }
		}

		/// <summary>
		/// Looks up the holdings the manager keeps for this user and account, not
		/// m_AccountHoldings, and returns null when there are none or the item is absent.
		/// </summary>
		public virtual AceHolding GetItemHoldings(string userId, Item item)
		{
			AceAccountHoldings accountHoldings = AccountProvider.Manager.GetHoldings(userId, this);
			if (accountHoldings != null && accountHoldings.ContainsKey(item))
				return accountHoldings[item];

			return null;
		}

		public virtual Item[] GetHoldings(string userId)
		{
			AceAccountHoldings accountHoldings = AccountProvider.Manager.GetHoldings(userId, this);

			if (accountHoldings != null)
				return accountHoldings.Keys.ToArray();

			// An empty array rather than null, so callers can enumerate the result directly.
			return new Item[0];
		}

		public AceExecution[] GetItemSimulationTrades(Item item)
		{
			// The query is deferred, so nothing is read until ToArray runs under the lock below;
			// matching Account elements with the same Id are all scanned.
			var trans =    from x in AccountProvider.Manager.m_Simulations.Elements("Account")
						   where x.Attribute("Id").Value == Id
						   from y in x.Elements("Item")
						   where y.Attribute("Id").Value == item.Symbol
						   from z in y.Elements("Trans")
						   select z;

			var simulations =  from z in trans
							   select new AceExecution(item)
							   {
								   // A Commission attribute may be absent and then counts as zero;
								   // Amount, Price, Time and TradeID are parsed from their
								   // attributes.
								   Amount = double.Parse(z.Attribute("Amount").Value ?? "0.0"),
								   Price = double.Parse(z.Attribute("Price").Value ?? "0.0"),
								   Commission = double.Parse((z.Attribute("Commission") != null ? z.Attribute("Commission").Value : "0.0")),
								   TradeTime = DateTime.Parse(z.Attribute("Time").Value ?? DateTime.MinValue.ToString()),
								   TradeID = int.Parse(z.Attribute("TradeID").Value),
								   Type = ExecutionType.Simulated
							   };
			try
			{
				lock (AccountProvider.Manager.m_Simulations)
				{
					AceExecution[] simulationArr = simulations.ToArray();

					if (simulationArr.Length != 0)
						return simulationArr;
				}
			}
			catch (Exception ex)
			{
				// Any parse failure is logged and the method falls through to an empty array.
				AceLogger.WriteException(ex, "GetItemSimulationTrades failure");
			}

			return new AceExecution[0];
		}

		/// <summary>
		/// Each call appends a fresh Account/Item/Trans element, so one account can own several
		/// Account elements in the tree. The trade id is the manager's highest id after
		/// incrementing it; for example 41 becomes 42.
		/// </summary>
		public void AddSimulation(Item item, decimal amount, decimal price, decimal commission, DateTime time)
		{
			//Add new trade
			var element = new XElement("Account", new XAttribute("Id", Id),
												  new XElement("Item", new XAttribute("Id", item.Symbol),
																	   new XElement("Trans",
																					new XAttribute("Time", time.ToString()),
																					new XAttribute("Amount", amount.ToString()),
																					new XAttribute("Price", price.ToString()),
																					new XAttribute("Commission", commission.ToString()),
																					new XAttribute("TradeID", (++AccountProvider.Manager.m_HighestSimulationTradeID).ToString()))));
			var atm = AccountProvider.Manager;
			lock (atm.m_Simulations)
			{
				atm.m_Simulations.Add(element);
				atm.SaveSimulations();
			}

			// Holdings are recomputed for this item after the lock is released.
			atm.UpdateAccountSimulationHoldings(this, item);
		}

		public bool DeleteSimulation(int simulationTradeID)
		{
			lock (AccountProvider.Manager.m_Simulations)
			{
				var element = (from x in AccountProvider.Manager.m_Simulations.Elements("Account")
							   where x.Attribute("Id").Value == Id
							   from y in x.Elements("Item")
							   from z in y.Elements("Trans")
							   where z.Attribute("TradeID").Value == simulationTradeID.ToString()
							   select z);

				// Zero matches or duplicate trade ids both return false and leave the tree
				// unchanged.
				if (element == null || element.Count() != 1)
					return false;

				// The symbol is read before removal, because a removed Trans no longer has an Item
				// ancestor.
				var itemStr = element.Ancestors("Item").FirstOrDefault().Attribute("Id").Value;
				element.Remove();

				if (!String.IsNullOrEmpty(itemStr))
					AccountProvider.Manager.UpdateAccountSimulationHoldings(this, new Item(itemStr));

				AccountProvider.Manager.SaveSimulations();

				return true;
			}
		}

		public void DeleteSimulationsForItem(Item item)
		{
			var element = (from x in AccountProvider.Manager.m_Simulations.Elements("Account")
						   where x.Attribute("Id").Value == Id
						   from y in x.Elements("Item")
						   where y.Attribute("Id").Value == item.Symbol
						   select y);

			// Removes the whole Item element, with all of its trades for this account.
			DeleteAndRefreshSimulationsCache(element);
		}

		public void DeleteAllAccountSimulations()
		{
			var element = from x in AccountProvider.Manager.m_Simulations.Elements("Account")
						  where x.Attribute("Id").Value == Id
						  select x;

			DeleteAndRefreshSimulationsCache(element);
		}

		/// <summary>
		/// Calling Remove enumerates the deferred query inside the lock, so the elements are found
		/// and removed under the same lock. The cache refresh and the change notification run after
		/// the save.
		/// </summary>
		private void DeleteAndRefreshSimulationsCache(IEnumerable<XElement> ien)
		{
			lock (AccountProvider.Manager.m_Simulations)
			{
				if (ien != null)
					ien.Remove();

				AccountProvider.Manager.SaveSimulations();
			}
			
			AccountProvider.Manager.RefreshSimulationsInCache(this);
			AccountProvider.Manager.OnAccountChanged(this);
		}

		public override int GetHashCode()
		{
			// Hashes Id to stay consistent with Equals; a null Id hashes to 0.
			return (Id == null) ? 0 : Id.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			// Any IAceAccount implementation compares equal when its Id matches, including two
			// null Ids.
			IAceAccount account = obj as IAceAccount;

			if (account == null)
				return false;

			return ((Id == null) && (account.Id == null)) ||
					((Id != null) && (Id.Equals(account.Id)));
		}

		protected AceAccountHoldings m_AccountHoldings = new AceAccountHoldings();

		public virtual void SubmitOrder(Item item, object op)
		{
			throw new NotImplementedException();
		}

		public virtual void DeleteOrder(object ID)
		{
			throw new NotImplementedException();
		}

		public virtual void UpdateOrder(object ID, object op)
		{
			throw new NotImplementedException();
		}

		public virtual AceOrder[] GetOrders()
		{
			// Accounts without an order source report no orders rather than throwing.
			return new AceOrder[0];
		}

		public virtual AceOrder GetOrder(object id)
		{
			throw new NotImplementedException();
		}

		public virtual AceExecution[] GetExecutions()
		{
			return new AceExecution[0];
		}
	}
}
