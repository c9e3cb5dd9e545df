/*
 * Holds the saveable settings for a quick order: a normal and a larger amount for ILS values, Maof
 * option quantities and bond values, plus the action chosen for a double-click. Each setter
 * returns early when the value is unchanged and otherwise only stores it. No setter raises events,
 * validates input or links one property to another. Attributes give each property its category,
 * display name and, for the larger amounts, a description, and every property is marked Saveable.
 */
using System;
namespace Solvelin.Ace.UI
{
	[Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.log.png;Mzi")]
	[Solvelin.Ace.SaveAsElement]
	public class FastOrderOptions : Solvelin.Ace.MziObject
	{
		#region members
		/// <summary>
		/// The int backing fields start at zero, so a new instance has all six amounts at 0 until
		/// they are set.
		/// </summary>
		private int m_IlsValue;
		private int m_IlsLargeValue;
		private int m_MaofOptionQuantity;
		private int m_MaofOptionLargeQuantity;
		private int m_BondValue;
		private int m_BondLargeValue;	

		#endregion members		

		#region Overrides
		public override string ToString()
		{
			// The label comes from Util.Locale and not from any field, so every instance shows the
			// same text.
			return Util.Locale.GetString("פקודה מהירה");
		}
			
		#endregion
		
		public override String Caption
		{
			get{return this.ToString();}
			// The setter discards the assigned value, so Caption always reads back the localized
			// ToString text.
			set{}
		}

		#region Properties

		#region ILSValue
		
		#region שווי בש"ח
		[Solvelin.Ace.GlobalizedCategory("Properties")]
		[Solvelin.Ace.GlobalizedDisplayName("שווי בש\"ח")]
		[Saveable()]
		public int ILSValue
		{
			get{return m_IlsValue;}
			set
			{
				// The early return is the setter's only logic, so there is no range check and
				// negative or zero amounts are stored as given.
				if( m_IlsValue == value )
					return;
				
				m_IlsValue = value;
			}
        }
        #endregion שווי בש"ח
        #region שווי בש"ח מוגדל
        [Solvelin.Ace.GlobalizedCategory("Properties")]
		[Solvelin.Ace.GlobalizedDisplayName("שווי בש\"ח מוגדל")]
		[Solvelin.Ace.GlobalizedDescription("השווי מוגדל ע\"י לחיצה כפולה + Shift")]
		[Saveable()]
		public int ILSLargeValue
		{
			get{return m_IlsLargeValue;}
			set
			{
				if( m_IlsLargeValue == value )
					return;
				
				m_IlsLargeValue = value;
			}
        }
        #endregion שווי בש"ח מוגדל

        #endregion ILSValue		
		#region MaofOptionsQuantity
		[Solvelin.Ace.GlobalizedCategory("Properties")]
		[Solvelin.Ace.GlobalizedDisplayName("כמות אופציות מעוף")]
		[Saveable()]
		public int MaofOptionsQuantity
		{
			get{return m_MaofOptionQuantity;}
			set
			{
				if( m_MaofOptionQuantity == value )
					return;
				
				m_MaofOptionQuantity = value;
			}
        }

        [Solvelin.Ace.GlobalizedCategory("Properties")]
        [Solvelin.Ace.GlobalizedDisplayName("כמות אופציות מעוף מוגדלת")]
        [Solvelin.Ace.GlobalizedDescription("הכמות מוגדלת ע\"י לחיצה כפולה + Shift")]
        [Solvelin.Ace.Saveable]
        public int MaofOptionsLargeQuantity
        {
            get { return m_MaofOptionLargeQuantity; }
            set
            {
                if (m_MaofOptionLargeQuantity == value)
                    return;

                m_MaofOptionLargeQuantity = value;
            }
        }
        #region Agax - BondValue
        [Solvelin.Ace.GlobalizedCategory("Properties")]
        [Solvelin.Ace.GlobalizedDisplayName("שווי אגח")]
        [Solvelin.Ace.Saveable]
        public int BondValue
        {
            get{return m_BondValue;}
            set
            {
                if( m_BondValue == value )
                    return;
                
                m_BondValue = value;
            }
        }
        #endregion Agax - BondValue
        #region Agax - BondValue2
        [Solvelin.Ace.GlobalizedCategory("Properties")]
        [Solvelin.Ace.GlobalizedDisplayName("שווי אגח מוגדל")]
        [Solvelin.Ace.GlobalizedDescription("השווי מוגדל ע\"י לחיצה כפולה + Shift")]
        [Solvelin.Ace.Saveable]
        public int BondLargeValue
        {
            get { return m_BondLargeValue; }
            set
            {
                if (m_BondLargeValue == value)
                    return;

                m_BondLargeValue = value;
            }
        }
        #endregion Agax - BondValue2
        #region קביעת התנהגות
        /// <summary>
        /// Default is declared last, so its underlying value is 4 and not 0, while a zero value
        /// maps to TransmitFastOrder.
        /// </summary>
        public enum DoubleClickBehavior
        {
            [Solvelin.Ace.GlobalizedDescription("פקודה מהירה ומיידית")]
            TransmitFastOrder,
            [Solvelin.Ace.GlobalizedDescription("מסך העברת פקודה")]
            OpenOrderFeedSmallControl,
            [Solvelin.Ace.GlobalizedDescription("מסך העברת פקודה מורחב")]
            OpenOrderFeedControl,
            [Solvelin.Ace.GlobalizedDescription("מסך פרטי נייר")]
            OpenDetailsControl,
            [Solvelin.Ace.GlobalizedDescription("ברירת מחדל")]
            Default,
        }

        [Solvelin.Ace.GlobalizedDisplayName("התנהגות לחיצה כפולה")]
        [Solvelin.Ace.GlobalizedCategory("Properties")]
        [Solvelin.Ace.Saveable]
        [System.ComponentModel.DefaultValue(FastOrderOptions.DoubleClickBehavior.Default)]
        public DoubleClickBehavior doubleClickBehavior
        {
            get { return m_DoubleClickBehavior; }
            set
            {
                if( m_DoubleClickBehavior == value )
                    return;

                m_DoubleClickBehavior = value;
            }
        }

        /// <summary>
        /// Without this initializer the field would start at 0, which is TransmitFastOrder rather
        /// than Default.
        /// </summary>
        private DoubleClickBehavior m_DoubleClickBehavior = DoubleClickBehavior.Default;
        #endregion 
        #endregion MaofOptionsQuantity

        #endregion
		
	}
}
