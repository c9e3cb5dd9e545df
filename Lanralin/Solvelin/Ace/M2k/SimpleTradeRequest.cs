/*
 * Identifies a trade request by security code alone. Equals and GetHashCode ignore Item, so two
 * requests for one code with different ItemInfo are equal in sets and dictionaries.
 */
using Lanralin.Core;

namespace Solvelin.Ace.M2k
{
	public class SimpleTradeRequest
	{
		public SimpleTradeRequest(ItemInfo item, int seccode)
		{
			this.SecCode = seccode;
			this.Item = item;
		}
		public int SecCode { get; private set; }
		public ItemInfo Item { get; private set; }

		public override int GetHashCode()
		{
			return this.SecCode.GetHashCode();
		}
		public override bool Equals(object obj)
		{
			SimpleTradeRequest item = obj as SimpleTradeRequest;
			if(item == null)
				return false;
			return item.SecCode == this.SecCode;
		}
	}
}
