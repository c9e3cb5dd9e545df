using System;
using System.Diagnostics;

using Lanralin;
using Lanralin.Core;


namespace Solvelin.Ace.UI
{
    /// <summary>
    /// מחזיק אינדקטס (שורה) בגרף אינדקטסים
    /// </summary>
    [DebuggerDisplay("{Item} = [{XValue},{YValue}]")]
    public class FieldsGraphItem : IComparable, ICloneable
    {
        /// <summary>
        /// אינדקטס
        /// </summary>
        public ItemInfo Item;
        /// <summary>
        /// מחזיק את ערך ה-X
        /// </summary>
        public double XValue;
        /// <summary>
        /// מחזיק את ערך ה-Y
        /// </summary>
        public double YValue;
        /// <summary>
        /// מחזיק את ערך ה-Y2
        /// </summary>
        public double Y2Value;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="item"></param>
        public FieldsGraphItem(ItemInfo item)
        {
            Item = item;
        }

        /// <summary>
        /// השוואה
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual int CompareTo(object obj)
        {
            // Non-items sort after items. Only X is compared, so points with equal X may end up in
            // either order.
            if (obj == null || !(obj is FieldsGraphItem))
            {
                return 1;
            }
            FieldsGraphItem item = obj as FieldsGraphItem;
            if (XValue > item.XValue)
            {
                return 1;
            }
            if (XValue < item.XValue)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// שכפול
        /// </summary>
        /// <returns>FieldsGraphItem</returns>
        public virtual object Clone()
        {
            // Shallow copy: the clone refers to the same ItemInfo.
            return new FieldsGraphItem(Item)
            {
                XValue = this.XValue,
                YValue = this.YValue,
                Y2Value = this.Y2Value,
            };
        }
    }
}
