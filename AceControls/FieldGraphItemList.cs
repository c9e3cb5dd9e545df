using System;
using System.Collections.Generic;

using Lanralin;
using Lanralin.Core;


namespace Solvelin.Ace.UI
{
    /// <summary>
    /// List of FieldsGraphItem
    /// </summary>
    [Serializable]
    public class FieldGraphItemList : List<FieldsGraphItem>, ICloneable
    {
        /// <summary>
        /// ctor
        /// </summary>
        public FieldGraphItemList()
        {
        }

        /// <summary>
        /// Clone (copy following items)
        /// </summary>
        /// <returns>Clone of FieldGraphItemList</returns>
        public object Clone()
        {
            // Each item is cloned, so changes to the copy's values do not reach this list.
            FieldGraphItemList ret = new FieldGraphItemList();
            for (int i = 0; i < this.Count; i++)
            {
                ret.Add(this[i].Clone() as FieldsGraphItem);
            }
            return ret;
        }
    }
}
