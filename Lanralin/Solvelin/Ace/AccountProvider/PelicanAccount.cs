/*
 * Describes a bank account whose Id is built from bank, branch and account numbers. The account
 * holds balance fields. Orders and executions are fetched through the PelicanAccountManager given
 * at construction.
 */
using System;
using Lanralin;
using Lanralin.Core;
using System.Collections.Generic;

namespace Solvelin.Ace.AccountProvider
{
	public class PelicanAccount : AceAccountBase
	{
		public int Bank { get; set; }
		public int Branch { get; set; }
		public int Account { get; set; }
		public string AccountName { get; set; }

		public double ValueNis { get; set; }
		public double Credit { get; set; }
		public double Margins { get; set; }
		public double MarginsOverdrawPerc { get; set; }
		public int InvestPolicy { get; set; }
		public int PfKind { get; set; }

		public DateTime UpdateTime { get; set; }

		/// <summary>
		/// These lists back Orders and Executions; GetOrders and GetExecutions ask the manager
		/// instead.
		/// </summary>
		private List<AceOrder> m_AceOrders = new List<AceOrder>();
		private List<AceExecution> m_AceExecutions = new List<AceExecution>();
		private PelicanAccountManager m_AccountManager;

		public List<AceOrder> Orders { get { return m_AceOrders; } }
		public List<AceExecution> Executions { get { return m_AceExecutions; } }

		public PelicanAccount(PelicanAccountManager manager)
		{
			m_AccountManager = manager;
		}

		public PelicanAccount(PelicanAccountManager manager, string id) : this(manager)
		{
			// Takes an id such as "12-345-6789" and sets Bank 12, Branch 345 and Account 6789.
			// With fewer than three parts all three stay 0, so Id becomes "0-0-0". Parts after the
			// third are ignored, and a non-numeric part makes int.Parse throw.
			var parts = id.Split('-');

			if (parts.Length < 3)
				return;

			Bank = int.Parse(parts[0]);
			Branch = int.Parse(parts[1]);
			Account = int.Parse(parts[2]);
		}

		public override string Id
		{
			// Rebuilds the id from the numbers each time, so leading zeros in the parsed id are
			// lost: "012-3-4" gives "12-3-4".
			get { return string.Format("{0}-{1}-{2}", Bank, Branch, Account); }
		}

		public override string Name
		{
			get { return AccountName; }
			set { AccountName = value; }
		}

		public override AceOrder[] GetOrders()
		{
			var orders = m_AccountManager.GetAccountOrders(this);

			// A null from the manager is turned into an empty array.
			if (orders != null)
				return orders;
			else
				return new AceOrder[0];
		}

		public override AceExecution[] GetExecutions()
		{
			var executions = m_AccountManager.GetAccountExecutions(this);

			if (executions != null)
				return executions;
			else
				return new AceExecution[0];
		}
	}
}
