/*
 * Adds a chain mode to the single-item details control. When a chain node is set, the caption
 * becomes a row of link buttons naming the current item, a direction phrase, the field and the
 * chain; otherwise the base caption is used. Chain, Field and Item are saveable state that Caption
 * reads directly. Filter chooses whether larger or smaller values win, and both CompareVal and the
 * cached direction phrase follow it. FindExtremeValuedItemUpdated walks the updated items, skips
 * NaN values, and runs FindExtremeValuedItem when the current item no longer beats its stored
 * value.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Lanralin.Core;
using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
	// ********************************************************************
	/// <summary>
	/// Single Instrument Details Common
	/// </summary>
	[MziControl("פרטים לנייר","הצגת פרטים לנייר ", "__DetailsIcon.png",MziControlUsage.All,  "מידע לנייר בודד")]
	[TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [NeededTool("Solvelin.Ace.UI.FieldChooser")]
    [NeededTool("Solvelin.Ace.UI.ParamChooser")]
    [AceBridge(AceBridgeType.Queries)]
    public partial class LTRTDetails : LTRTDetailsBasic
	{
		/// <summary>
		/// Mirrors whether m_Chain is non-null; Caption branches on it, and both search methods
		/// return at once while it is false.
		/// </summary>
		private bool m_IsChain;
		private bool m_NeedUpdate = true;
		private FilterDirection m_FilterDirection;

		private Lanralin.Core.ChainNode m_Chain;
		private Lanralin.Core.FieldInfo m_Field;
		private string m_SDirection;
		private Lanralin.Core.ItemInfo m_CurrentItem;
		/// <summary>
		/// The set FindExtremeValuedItemUpdated iterates, reading m_Field for each member through
		/// CoreClient.GetData.
		/// </summary>
		private Set<Lanralin.Core.Item> m_UpdatedItems = new Set<Lanralin.Core.Item>();
		/// <summary>
		/// Stored m_Field value of m_CurrentItem, used as the reference that fresh values are
		/// compared against.
		/// </summary>
		private double m_CurrentValue;

		public LTRTDetails()
		{
			IsSingleItem = true;
			// Derived from the filter direction the same way the Filter setter does it, so Caption
			// has a phrase before Filter is ever assigned.
			m_SDirection = (m_FilterDirection == FilterDirection.Maximal) ? "מוביל ב" : "אחרון ב";			
		}
		
		
		private void HandleBranchesChanged(object sender, EventArgs e)
		{
			FindExtremeValuedItem();
		}
	



        [Saveable]
		public ChainNode Chain
		{
			get {return m_Chain;}
			// Setting a non-null chain switches the control into chain mode. Setting null later
			// switches it back, so Caption uses the base caption again.
			set 	
    			{
					m_Chain = value;
						// if Chain into which Instrument fell changed 
					m_IsChain = (m_Chain != null);
				}
		}
		[Saveable]
		public FieldInfo Field
		{
			get { return m_Field;}
			set 	
			{ 
				m_Field = value;
			}
		}
        [Saveable]
		public ItemInfo Item
		{
			get { return m_CurrentItem;}
			set { m_CurrentItem = value;}
		}
		[MziProperty, Saveable, GlobalizedDisplayName("הצג נייר בעל ערך"), GlobalizedCategory("Properties"),
				 DefaultValue(FilterDirection.Maximal)]
		public FilterDirection Filter
		{
			get { return m_FilterDirection;}
			set  
			{ 
				m_FilterDirection = value; 
				m_SDirection = (m_FilterDirection == FilterDirection.Maximal) ? "מוביל ב" : "אחרון ב";
				// Changing the direction re-runs the search, which returns at once outside chain
				// mode.
				FindExtremeValuedItem();
			}
		}
		public override string Caption
		{
			get
			{
				// Chain mode dereferences both m_Field and Chain to build the field and chain
				// links, so Field is expected to be set along with Chain.
				if(m_IsChain)
				{
					DrawStyle style = MziGui.Application.GetDrawStyle("ArticleTitleLink");
							
					// Each link is a btn markup string whose id is a kind prefix plus a key, with
					// the ArticleTitleLink draw style's fore colour. For example, a field with
					// FullSymbol X and Name Y gives id Field-X showing Y; the chain link's id uses
					// Chain.Name and its text shows Chain.Symbol.
					String str = String.Format("<btn id={0} color={2} style=Underline>{1}</btn> ",
						"Field-" + m_Field.FullSymbol, m_Field.Name,  MziControlHelper.Color2LinkString(style.ForeColor));
							
					String chainStr = String.Format("<btn id={0} color={2} style=Underline>{1}</btn> ",
						"Chain-" + this.Chain.Name, this.Chain.Symbol,  MziControlHelper.Color2LinkString(style.ForeColor));

					if(m_CurrentItem != null)
					{
						string Name = "";
						Name += String.Format("<btn id={0} color={2} style=Underline>{1}</btn> ",
							"Item-" + m_CurrentItem.Symbol, m_CurrentItem.Name,  MziControlHelper.Color2LinkString(style.ForeColor));
									
						// The order is item link, direction phrase, field link, a fixed separator
						// word, then chain link; with no current item only the chain link is
						// returned.
						return (Name + m_SDirection + str + " מתוך " + chainStr);
					}
					else
												
						return chainStr;
							
				}
				else		
					return base.Caption;
			}
		}

		protected override void Dispose( bool disposing )
		{		
			base.Dispose(disposing);
		}

		// ********************************************************************
		private void ResetChain()
		{
		}

		// ********************************************************************
		private void FindExtremeValuedItem()
		{
            if (!m_IsChain)
				return;
		}

		// ********************************************************************
        private void FindExtremeValuedItemUpdated()
		{
            if (!m_IsChain)
				return;

			double resultVal = m_CurrentValue;

			foreach(Lanralin.Core.ItemInfo WorkItem in m_UpdatedItems)
			{  
				
				// Values are cast to double, and NaN values are skipped so they never take part in
				// a comparison.
				double currentVal = (double)CoreClient.GetData(WorkItem, m_Field);
				if(double.IsNaN(currentVal))
					continue;

				// Items are matched by Symbol, not by reference.
				if(m_CurrentItem != null && WorkItem.Symbol == m_CurrentItem.Symbol)
				{
					// If the current item's new value no longer strictly beats its stored value, a
					// full search runs and the loop stops. For example, Maximal with stored 10 and
					// new 10 gives CompareVal(10, 10) false, so the search runs.
					if (!CompareVal(currentVal, m_CurrentValue))
					{
						FindExtremeValuedItem();
						break;
					}
				}
				else
				{
					// Other items replace resultVal when they beat it; for example, Minimal
					// starting at 5 with values 7 and then 3 leaves 3.
					if(CompareVal(currentVal, resultVal))
						resultVal = currentVal;
				}
			}
		}


		// ********************************************************************
		private bool NeedChangeItem(Lanralin.Core.ItemInfo newItem)
						
					
		{
			// Adopts newItem and returns true when there is no current item or its Symbol differs;
			// the same Symbol keeps the current item and returns false.
			if(m_CurrentItem == null)
			{
				m_CurrentItem = newItem;
				return true;
			}
			else
			{
				if (newItem.Symbol != m_CurrentItem.Symbol)
				{
					m_CurrentItem =  newItem;
					return true;
				}
				return false;
			}
		}

		// ********************************************************************
		private bool CompareVal(double x, double y)
		{
			// The comparison is strict, so an equal value never counts as better in either
			// direction.
			return (m_FilterDirection == FilterDirection.Maximal ? (x > y) : (x < y));
		}


	}
}
