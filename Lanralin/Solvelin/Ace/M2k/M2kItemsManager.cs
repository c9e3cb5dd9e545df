/*
 * Loads a nested tree of chain and item elements from an XML file into one shared dictionary of
 * items keyed by lowercased symbol, and answers lookups by symbol or numeric security code.
 * Initialize reads the file and passes it to Init, which clears the dictionary, checks the root
 * element name, then has ChainInit walk child elements recursively and register items through
 * CreateItem. GetItem normalizes a symbol before looking it up, and FindSuitingItem uses it to
 * fall back across three code families. Each read or write of the dictionary inside this class
 * holds a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Lanralin;
using Lanralin.Core;
using FensaVio;

namespace Solvelin.Ace.M2k
{
	public class M2kItemsManager
	{
		/// <summary>
		/// The single shared instance, built by the static constructor; the private constructor
		/// keeps other code from creating more.
		/// </summary>
		public static readonly M2kItemsManager Instance;

		static M2kItemsManager()
		{
			Instance = new M2kItemsManager();
		}

		/// <summary>
		/// Keys are symbols lowercased by CreateItem, and the dictionary object itself is the lock
		/// used around every access here.
		/// </summary>
		private Dictionary<string, ItemInfo> m_ItemsDictionary = new Dictionary<string, ItemInfo>();

		private string m_RootChainSymbol = string.Empty;

		private M2kItemsManager()
		{
		}

		public bool Initialize()
		{
			string filename = "M2kChainsContent.ace";
			XmlDocument root = Misc.ReadFromFile(filename, false);

			// A null document from Misc.ReadFromFile is logged and reported as false, and the
			// dictionary keeps its earlier contents.
			if (root == null)
			{
				Logger.WriteInfo("M2kItemManager: cannot load items from {0}", filename);
				return false;
			}

			Init(root);
			Logger.WriteInfo("M2kItemsManager initialized with {0} items", m_ItemsDictionary.Keys.Count);

			return true;
		}

		public Dictionary<string, ItemInfo> ItemsDictionary
		{
			get { return m_ItemsDictionary; }
		}

		public void Init(XmlDocument doc)
		{
			// Clearing first makes a reload replace entries rather than merge them. It runs before
			// the root checks, so a rejected document leaves the dictionary empty.
			lock (m_ItemsDictionary)
				m_ItemsDictionary.Clear();

			XmlElement root = doc.DocumentElement;

			if (root == null)
				return;

			if (root.Name != "Solvelin.Ace.Finance.Chain")
			{
				AceLogger.WriteError("M2kItemsManager: ChainsContent document must have Chain as root element");
				return;
			}

			ChainNode chain = CreateChain(root);

			if (chain == null)
			{
				AceLogger.WriteError("M2kItemsManager: Failed to create root chain");
				return;
			}

			m_RootChainSymbol = chain.Symbol;
			// Chain nodes are not stored anywhere; the walk only collects items.
			ChainInit(chain, root);
		}

		public ChainNode CreateChain(XmlElement el)
		{
			if (el == null)
				return null;

			string symbol = el.GetAttribute("Symbol");
			string name = el.GetAttribute("Name");

			// An element needs a nonempty Symbol, and Name falls back to it, so Symbol "X" with no
			// Name gives the name "X".
			if (string.IsNullOrEmpty(symbol))
				return null;

			if (string.IsNullOrEmpty(name))
				name = symbol;

			return new ChainNode(symbol, name);
		}

		public ItemInfo CreateItem(XmlElement el)
		{
			if (el == null)
				return null;

			string symbol = el.GetAttribute("Symbol");
			string name = el.GetAttribute("Name");

			if (string.IsNullOrEmpty(symbol))
				return null;

			if (string.IsNullOrEmpty(name))
				name = symbol;

			// Lowercasing makes "ABC" and "abc" one entry, and an existing entry is returned
			// instead of adding a duplicate key.
			symbol = symbol.ToLower();

			lock (m_ItemsDictionary)
			{
				ItemInfo itemInfo;

				if (m_ItemsDictionary.TryGetValue(symbol, out itemInfo))
					return itemInfo;
			}

			ItemType itemType = ItemType.Unknown;
			string strType = el.GetAttribute("ItemType");
			if (!string.IsNullOrEmpty(strType))
			{
				// When the text doesn't parse, TryParse sets itemType to the enum's zero value,
				// which is Unknown only if Unknown is that value.
				Enum.TryParse(strType, out itemType);
			}

			ItemInfo item = new ItemInfo(symbol, name, itemType);

			lock (m_ItemsDictionary)
				m_ItemsDictionary.Add(symbol, item);

			return item;
		}

		public ItemInfo GetItem(string symbol)
		{
			// Lookups pass through FastToLower and M2kRTProvider.RemoveOldPrefix, so callers may
			// pass symbols that differ in case from the stored keys.
			symbol = symbol.FastToLower();
			symbol = M2kRTProvider.RemoveOldPrefix(symbol);

			lock (m_ItemsDictionary)
			{
				ItemInfo itemInfo;

				if (m_ItemsDictionary.TryGetValue(symbol, out itemInfo))
					return itemInfo;
			}

			return null;
		}

		/// <summary>
		/// The code as given is tried first, then codes derived for the other two families,
		/// returning the first hit; a Comstock code tries Reuters RT, then Reuters delay. Codes in
		/// none of the families get only the direct lookup.
		/// </summary>
		public ItemInfo FindSuitingItem(int seccode)
		{
			string strSeccode = seccode.ToString();
			ItemInfo itemInfo = GetItem(strSeccode);

			if (itemInfo != null)
				return itemInfo;

			if (M2kMisc.IsComstock(seccode))
			{
				ItemInfo itemInfo2 = GetReutersRT(strSeccode);

				if (itemInfo2 != null)
					return itemInfo2;

				ItemInfo itemInfo3 = GetReutersDelay(strSeccode);

				if (itemInfo3 != null)
					return itemInfo3;
			}
			else if (M2kMisc.IsReutersRT(seccode))
			{
				ItemInfo itemInfo2 = GetComstock(strSeccode);

				if (itemInfo2 != null)
					return itemInfo2;

				ItemInfo itemInfo3 = GetReutersDelay(strSeccode);

				if (itemInfo3 != null)
					return itemInfo3;
			}
			else if (M2kMisc.IsReutersDelay(seccode))
			{
				ItemInfo itemInfo2 = GetReutersRT(strSeccode);

				if (itemInfo2 != null)
					return itemInfo2;

				ItemInfo itemInfo3 = GetComstock(strSeccode);

				if (itemInfo3 != null)
					return itemInfo3;
			}

			return null;
		}

		private ItemInfo GetComstock(string seccode)
		{
			ItemInfo itemInfo = GetItem(M2kMisc.GetComStockSecCode(seccode));
			// A stored ItemInfo.Empty entry is turned into null, just like a miss.
			if (itemInfo == ItemInfo.Empty)
				return null;

			return itemInfo;
		}

		private ItemInfo GetReutersRT(string seccode)
		{
			ItemInfo itemInfo = GetItem(M2kMisc.GetReutersRTSecCode(seccode));
			if (itemInfo == ItemInfo.Empty)
				return null;

			return itemInfo;
		}

		private ItemInfo GetReutersDelay(string seccode)
		{
			ItemInfo itemInfo = GetItem(M2kMisc.GetReutersDelaySecCode(seccode));
			if (itemInfo == ItemInfo.Empty)
				return null;

			return itemInfo;
		}



		private void ChainInit(ChainNode me, XmlElement el)
		{
			if (el == null)
				return;

			// Recursion depth follows the nesting of chain elements, and elements with other names
			// or no Symbol are skipped.
			foreach (var node in el.ChildNodes)
			{
				var child = node as XmlElement;

				if (child == null)
					continue;

				string symbol = child.GetAttribute("Symbol");

				if (string.IsNullOrEmpty(symbol))
					continue;

				if (child.Name == "Solvelin.Ace.Finance.Chain")
				{
					ChainNode childChain = CreateChain(child);

					if (childChain != null)
						ChainInit(childChain, child);
				}
				else if (child.Name == "Solvelin.Ace.Finance.Item")
				{
					// Items listed under several chains are registered once.
					ItemInfo item = GetItem(symbol);

					if (item == null)
						item = CreateItem(child);
				}
			}
		}

		public ItemInfoList GetAllItems()
		{
			ItemInfoList itemInfoList = new ItemInfoList();
			lock (m_ItemsDictionary)
			{
				foreach (ItemInfo item in m_ItemsDictionary.Values)
				{
					// New ItemInfo objects are built under the lock, so the returned list does not
					// share entries with the dictionary.
					itemInfoList.Add(new ItemInfo(item.Symbol, item.Name, item.ItemType));
				}
			}
			return itemInfoList;
		}
	}
}
