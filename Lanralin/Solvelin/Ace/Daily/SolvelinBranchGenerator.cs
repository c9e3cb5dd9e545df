/*
 * Builds an XML tree of chains and items from the acehier.ace hierarchy, naming and typing each
 * item by numeric code. FetchXmlElement first loads every code of the m2kbursa.anf branch file
 * into m_LoadedItems, then walks the hierarchy recursively: chain nodes are rebuilt and kept only
 * if non-empty, item nodes are copied, and sec-list nodes are expanded from the branch file they
 * name. Each symbol placed in the output goes into m_UsedItems. Afterwards, every loaded item not
 * recorded there is gathered under a trailing catch-all chain, so the traversal must finish before
 * that chain is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Data;
using FensaVio;
using Lanralin;
using Lanralin.Core;
using System.Threading;
using Solvelin.Ace.M2k;

namespace Solvelin.Ace.Daily
{
	public class SolvelinBranchGenerator
	{
		private readonly string m_M2kDir;
		private readonly string m_WorkingDir;

		/// <summary>
		/// Readers keyed by anf file name. Only readers whose file was copied and loaded are
		/// stored, so a file that failed is tried again on the next request.
		/// </summary>
		private Dictionary<string, BranchReader> m_BranchReaders = new Dictionary<string, BranchReader>();
		private XmlDocument m_AceHierXmlDoc = new XmlDocument();

		/// <summary>
		/// Holds one entry per code of the all-items file, keyed by numeric code. Its symbols are
		/// the decimal code strings, for example code 1234 gets symbol "1234".
		/// </summary>
		private Dictionary<int, ItemInfo> m_LoadedItems = new Dictionary<int, ItemInfo>();
		/// <summary>
		/// Matched against loaded items' symbols, so a hierarchy item counts as used only when its
		/// Symbol attribute equals the decimal code string exactly ("01234" would not match code
		/// 1234).
		/// </summary>
		private HashSet<string> m_UsedItems = new HashSet<string>();

		private readonly string m_AllItemsAnfFile = "m2kbursa.anf";

		public SolvelinBranchGenerator(string m2kDir, string workingDir)
		{
			m_M2kDir = m2kDir;
			m_WorkingDir = workingDir;

			//Load hier xml file
			string xmlFile = Path.Combine(m_WorkingDir, "acehier.ace");
			// XmlDocument.Load throws if the file is missing or not well-formed, so construction
			// fails instead of producing an empty hierarchy.
			m_AceHierXmlDoc.Load(xmlFile);
		}

		/// <summary>
		/// The returned element is created by doc but not attached to it, so the caller must append
		/// it. The root's Symbol and Name come from the hierarchy root, whose own element name is
		/// not checked.
		/// </summary>
		public XmlElement FetchXmlElement(XmlDocument doc)
		{
			FetchAllItems();
			XmlElement baseEl = m_AceHierXmlDoc.DocumentElement;

			XmlElement outputEl = doc.CreateElement("Solvelin.Ace.Finance.Chain");
			outputEl.SetAttribute("Symbol", baseEl.GetAttribute("Symbol"));
			outputEl.SetAttribute("Name", baseEl.GetAttribute("Name"));
			// Text and comment children become null through the as cast and are skipped by
			// AppendChildren.
			foreach(XmlNode xn in baseEl.ChildNodes)
			{
				AppendChildren(doc, xn as XmlElement, ref outputEl);
			}
			// Must come after the loop above, because it depends on m_UsedItems filled during the
			// traversal.
			XmlElement otherChainEl = GetOtherChainElement(doc);
			// Unlike nested chains, this chain is appended even when every loaded item was used
			// and it has no children.
			outputEl.AppendChild(otherChainEl);
			return outputEl;
		}

		private XmlElement GetOtherChainElement(XmlDocument doc)
		{
			//Now create component item for every item not in list.
			XmlElement otherChainEl = doc.CreateElement("Solvelin.Ace.Finance.Chain");
			otherChainEl.SetAttribute("Symbol", "^OTHER_");
			otherChainEl.SetAttribute("Name", "אחר");
			foreach(ItemInfo item in m_LoadedItems.Values)
			{
				if(!m_UsedItems.Contains(item.Symbol))
				{
					XmlElement el = doc.CreateElement("Solvelin.Ace.Finance.Item");
					el.SetAttribute("Symbol", item.Symbol);
					el.SetAttribute("Name", item.Name);
					el.SetAttribute("ItemType", item.ItemType.ToString());
					otherChainEl.AppendChild(el);
				}
			}
			return otherChainEl;
		}

		/// <summary>
		/// Codes already loaded are skipped, so repeated calls or duplicate codes in the list add
		/// each code once. An empty name falls back to the code string, and a field 203 value that
		/// is not a double, such as a boxed int, gives ItemType.None.
		/// </summary>
		private void FetchAllItems()
		{
			BranchReader reader = GetBranchReader(m_AllItemsAnfFile);
			List<int> allItemCodes = reader.GetAllCodes();
			foreach(int code in allItemCodes)
			{
				if(!m_LoadedItems.ContainsKey(code))
				{
					string name = Mgm.Instance.GetFieldValue(code, 1) as string;
					if(string.IsNullOrEmpty(name))
					{
						Logger.WriteInfo("SolveLinXmlGenerator: Failed to get name field for {0} - set code as name", code);
						name = code.ToString();
					}
					ItemType itemType = ItemType.None;
					object ot = Mgm.Instance.GetFieldValue(code, 203);
					if(ot != null && ot is double)
					{
						itemType = ItemTypeFromMF203((double)ot, code);
					}
					else
						itemType = ItemType.None;
					ItemInfo item = new ItemInfo(code.ToString(), name, itemType);
					m_LoadedItems.Add(code, item);
				}
			}
		}

		/// <summary>
		/// Reads a copy of the file in the working folder rather than the file in the m2k folder.
		/// When the file is missing or cannot be copied, it returns a new reader that was never
		/// loaded and not cached.
		/// </summary>
		private BranchReader GetBranchReader(string anfFile)
		{
			if(m_BranchReaders.ContainsKey(anfFile))
			{
				return m_BranchReaders[anfFile];
			}

			string anfPath = Path.Combine(m_M2kDir, anfFile);
			string orgAnfPath = Path.Combine(m_WorkingDir, anfFile);
			BranchReader reader = new BranchReader();

			if(!File.Exists(anfPath))
			{
				AceLogger.WriteError("'{0}' wasn't found.", anfPath);
				return reader;
			}

			bool copied = false;
			// Up to three copy attempts, with a 100 ms pause after each failure including the
			// last, so a total failure waits about 300 ms before logging.
			for(int retr = 0; retr < 3; retr++)
			{
				copied = AceUpdFilesCopier.TryCopyFile(anfPath, orgAnfPath);
				if(copied)
					break;
				Thread.Sleep(100);
			}
			if(!copied)
			{
				AceLogger.WriteError("Cannot copy '{0}' to {1} ", anfPath, orgAnfPath);
				return reader;
			}
			reader.Load(orgAnfPath);

			m_BranchReaders.Add(anfFile, reader);
			Logger.WriteVerbose("Solvelin hierarchy - Copy and read '{0}'", anfFile);
			return reader;
		}

		private void AppendChildren(XmlDocument outputDoc, XmlElement aceHierNode, ref XmlElement outputEl)
		{
			if(aceHierNode == null)
			{
				return;
			}

			string name = aceHierNode.Name;
			if(name == "Solvelin.Ace.Finance.Chain")
			{
				XmlElement newOutputEl = outputDoc.CreateElement("Solvelin.Ace.Finance.Chain");
				newOutputEl.SetAttribute("Symbol", aceHierNode.GetAttribute("Symbol"));
				newOutputEl.SetAttribute("Name", aceHierNode.GetAttribute("Name"));
				foreach(XmlNode xn in aceHierNode.ChildNodes)
				{
					AppendChildren(outputDoc, xn as XmlElement, ref newOutputEl);
				}
				// A chain whose children all vanished, for example sec lists naming an unknown
				// branch, is dropped, so nested chains in the output are never empty.
				if(newOutputEl.ChildNodes.Count != 0)
					outputEl.AppendChild(newOutputEl);
			}
			else if(name == "Solvelin.Ace.Finance.Item")
			{
				XmlElement itemEl = aceHierNode;
				if(itemEl == null)
					return;

				string symbol = itemEl.GetAttribute("Symbol");
				// An item with a missing or empty Symbol is left out and not marked used.
				if(string.IsNullOrEmpty(symbol))
				{
					AceLogger.WriteError("SolveLinXmlGenerator: item without symbol");
					return;
				}
				// The hierarchy node belongs to another document, which AppendChild rejects, so it
				// is copied into outputDoc first.
				outputEl.AppendChild(Misc.CopyXmlElement(aceHierNode, outputDoc));
				m_UsedItems.Add(symbol);
			}
			else if(name == "Solvelin.Ace.Daily.SecList")
			{
				TranslateSecList(outputDoc, aceHierNode, ref outputEl);
			}
		}

		/// <summary>
		/// Adds one item element per code of the named branch. A missing AnfFileName or Branch
		/// attribute, or an unknown branch, adds nothing.
		/// </summary>
		private void TranslateSecList(XmlDocument outputDoc, XmlElement secNode, ref XmlElement outputEl)
		{
			if(secNode == null)
				return;

			//Now search the belonging anf file
			string anfFileName = secNode.GetAttribute("AnfFileName");
			if(string.IsNullOrEmpty(anfFileName))
				return;

			string branch = secNode.GetAttribute("Branch");
			if(string.IsNullOrEmpty(branch))
				return;

			BranchReader reader = GetBranchReader(anfFileName);

			List<int> branchCodes = reader.GetBranchCodes(branch);
			if(branchCodes == null)
			{
				Logger.WriteVerbose("The Branch '{0}' wasn't found in '{1}' file.", branch, anfFileName);
				return;
			}
			foreach(int code in branchCodes)
			{
				string strCode = code.ToString();
				ItemInfo itemInfo = null;
				// Codes from the all-items file reuse their loaded info. Other codes are looked up
				// here and not stored in m_LoadedItems, so the same code in two sec lists is
				// looked up twice.
				if(m_LoadedItems.ContainsKey(code))
				{
					itemInfo = m_LoadedItems[code];
				}
				else
				{
					string name = Mgm.Instance.GetFieldValue(code, 1) as string;
					if(string.IsNullOrEmpty(name))
					{
						Logger.WriteInfo("SolveLinXmlGenerator: Failed to get name for code {0} - set code as name", code);
						name = code.ToString();
					}
					ItemType itemType = ItemType.None;
					object ot = Mgm.Instance.GetFieldValue(code, 203);
					if(ot != null && ot is double)
					{
						itemType = ItemTypeFromMF203((double)ot, code);
					}
					else
						itemType = ItemType.None;
					itemInfo = new ItemInfo(strCode, name, itemType);
				}

				XmlElement newItemEl = outputDoc.CreateElement("Solvelin.Ace.Finance.Item");
				newItemEl.SetAttribute("Symbol", itemInfo.Symbol);
				newItemEl.SetAttribute("Name", itemInfo.Name);
				newItemEl.SetAttribute("ItemType", itemInfo.ItemType.ToString());
				outputEl.AppendChild(newItemEl);
				// Recording the code keeps it out of the catch-all chain. A code in two sec lists
				// still yields two item elements.
				m_UsedItems.Add(strCode);
			}
		}

		/// <summary>
		/// Convert.ToInt32 rounds to the nearest integer, halves to even, so 20.6 maps like 21,
		/// while NaN or out-of-range values throw OverflowException. Unlisted values give
		/// ItemType.None.
		/// </summary>
		private ItemType ItemTypeFromMF203(double secType, int itemcode)
		{
			int tp = Convert.ToInt32(secType);
			switch(tp)
			{
				case 15: return ItemType.Currencies;
				case 55:
				case 26:
				case 20: return ItemType.IndicesOption;
				case 21:
				case 44:
				{
					// Codes 21 and 44 take a second lookup of the server's type_tase value.
					// Exactly 4.0 selects SingleStockTAOP; anything else, including null or a
					// non-double, selects SingleStock.
					object val = CoreBase.CoreServer.GetData(String.Empty, itemcode.ToString(), "type_tase", null);
					if(val != null && val is double && ((double)val) == 4.0)
						return  ItemType.SingleStockTAOP;
					else
					   return ItemType.SingleStock;
				}
				case 45: return ItemType.BillOfExchange;
				case 47: return ItemType.MemberNote;
				case 51:
				case 46:
				case 22: return ItemType.Bonds;
				case 53:
				case 49:
				case 43:
				case 35:
				case 23:
				case 52:
				case 57: return ItemType.Indices;
				case 50:
				case 24: return ItemType.SingleStockFutTAOP;
				case 41: return ItemType.SingleStockOption;
				case 42: return ItemType.Funds;
				case 56: return ItemType.MakamNote;
			}
			return ItemType.None;
		}
	}
}
