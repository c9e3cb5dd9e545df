using System.Collections.Generic;

namespace Lanralin.Core
{
    /// <summary>
    /// Parameter values by lower-case parameter id. Two sets are equal when they hold the same ids
    /// with equal values, whatever the order they were added in, so a set can key a cache.
    /// </summary>
    public class ParamsValues : Dictionary<string, object>
    {
        public ParamsValues()
        { }

        public ParamsValues(IDictionary<string, object> values) : base(values)
        { }

        public ParamsValues Clone()
        {
            return new ParamsValues(this);
        }

        public override bool Equals(object obj)
        {
            ParamsValues that = obj as ParamsValues;
            if (that == null || that.Count != Count)
                return false;
            if (ReferenceEquals(this, that))
                return true;
            foreach (KeyValuePair<string, object> kv in this)
            {
                object v;
                if (!that.TryGetValue(kv.Key, out v) || !Equals(kv.Value, v))
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            int hash = Count;
            foreach (KeyValuePair<string, object> kv in this)
                hash ^= kv.Key.GetHashCode() * 31 + (kv.Value == null ? 0 : kv.Value.GetHashCode());
            return hash;
        }
    }
}
