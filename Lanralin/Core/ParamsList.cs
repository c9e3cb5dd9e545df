using System.Collections.Generic;

namespace Lanralin.Core
{
    /// <summary>
    /// The parameter ids a calculation reads, in order; an id may name its keys as "key/param".
    /// Two lists are equal when they hold the same ids in the same order, so a list can key a
    /// cache.
    /// </summary>
    public class ParamsList : List<string>
    {
        public ParamsList()
        { }

        public ParamsList(IEnumerable<string> collection) : base(collection)
        { }

        public override bool Equals(object obj)
        {
            ParamsList that = obj as ParamsList;
            if (that == null || that.Count != Count)
                return false;
            for (int i = 0; i < Count; i++)
            {
                if (this[i] != that[i])
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            int hash = Count;
            foreach (string p in this)
                hash = hash * 31 + (p == null ? 0 : p.GetHashCode());
            return hash;
        }
    }
}
