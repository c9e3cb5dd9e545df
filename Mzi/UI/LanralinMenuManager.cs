/*
 * Loads a menu definition XML file into nested lookup tables, builds a right-to-left
 * ContextMenuStrip for a given object and component from those tables, and shows it as a blocking
 * call that returns the command of the clicked item. LoadMenus fills m_MenuDictionary through
 * BuildMenuDictionary, ParseMenuNodes, GetControlMenu, GetComponetMenuInfo and GetMenuInfo, and
 * splices in copied components along the way. GetObjectMenus turns each stored entry into
 * ToolStrip items through EvalMenuInfo, which resolves "$...$" tokens against the target object by
 * reflection and adds items produced by auto or code entries. ShowMenu shows the strip, pumps
 * messages until the Closed event fires, then detaches handlers and returns the recorded command.
 * PerformMenuClick must run after the GetObjectMenus call that built the menu, because it uses the
 * source manager created by that call.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.Xml;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using Solvelin.Ace.Util;
namespace Solvelin.Ace.UI
{
	/// <summary>
	/// One instance is created by the static constructor and exposed through Instance, but the
	/// constructor is public and each other instance keeps its own tables, strip and click state.
	/// </summary>
	public class LanralinMenuManager : IMessageFilter
	{
		/// <summary>
		/// Control whose components are being parsed; unqualified copy references resolve against
		/// it, and after loading it keeps pointing at the last parsed control.
		/// </summary>
		private LanralinMenuManager.ControlMenuInfo m_CurrentControlMenuInfo;
		/// <summary>
		/// One strip reused by every GetObjectMenus call; its items are detached and cleared before
		/// each rebuild.
		/// </summary>
		private ContextMenuStrip m_MenuList;
		/// <summary>
		/// Replaced on every GetObjectMenus call and bound to that call's object; PerformMenuClick
		/// uses whichever one was built last.
		/// </summary>
		private LanralinMenuSourceManager m_SourceCodeManager;
		private DrawStyle m_Ds;
		private DrawStyle m_CheckedDs;
		private DrawStyle m_SelectedDs;
		private DrawStyle m_BorderDs;
		private string m_MenuFileName;
		private static LanralinMenuManager m_Instance;
		/// <summary>
		/// Keyed by the controlname attribute; when a name repeats, the first definition in the
		/// file is kept.
		/// </summary>
		private Dictionary<string, LanralinMenuManager.ControlMenuInfo> m_MenuDictionary;
		/// <summary>
		/// Tag text of the last clicked leaf item, reset to "" at the start of each ShowMenu.
		/// </summary>
		private string m_ClickedCommand;
		/// <summary>
		/// Guards ShowMenu against re-entry while the wait loop is pumping messages.
		/// </summary>
		private bool m_InShowMenu;
		/// <summary>
		/// Strip of the menu now on screen, read by PreFilterMessage and CloseOpenedMenu and set to
		/// null once ShowMenu finishes.
		/// </summary>
		private ContextMenuStrip m_ContextMenuStrip;
		private bool m_WaitingForClosingMenu;
		/// <summary>
		/// Filled while loading and never cleared by LoadMenus, so a reload keeps earlier symbols
		/// and ignores new bindings for them.
		/// </summary>
		private Dictionary<string, string> m_SymbolToCommand;
		/// <summary>
		/// Win32 message ids: the keyboard message range, then the left, right and middle
		/// button-down messages.
		/// </summary>
		private const int WM_KEYFIRST = 0x100;
		private const int WM_KEYLAST = 0x109;
		private const int WM_LBUTTONDOWN = 0x201;
		private const int WM_RBUTTONDOWN = 0x204;
		private const int WM_MBUTTONDOWN = 0x207;

		static LanralinMenuManager()
		{
			LanralinMenuManager.m_Instance = new LanralinMenuManager();
		}

		/// <summary>
		/// All four draw styles start as new DrawStyle objects until SetDrawStyles replaces them.
		/// </summary>
		public LanralinMenuManager()
		{
			this.m_Ds = new DrawStyle();
			this.m_CheckedDs = new DrawStyle();
			this.m_SelectedDs = new DrawStyle();
			this.m_BorderDs = new DrawStyle();
			this.m_MenuFileName = "LanralinMenu.xml";
			this.m_MenuDictionary = new Dictionary<string, LanralinMenuManager.ControlMenuInfo>();
			this.m_SymbolToCommand = new Dictionary<string, string>();
		}

		public static LanralinMenuManager Instance
		{
			get
			{
				return LanralinMenuManager.m_Instance;
			}
		}

		public DrawStyle DrawStyle
		{
			get
			{
				return this.m_Ds;
			}
		}

		public DrawStyle CheckedDrawStyle
		{
			get
			{
				return this.m_CheckedDs;
			}
		}

		public DrawStyle SelectedDrawStyle
		{
			get
			{
				return this.m_SelectedDs;
			}
		}

		public DrawStyle BorderStyle
		{
			get
			{
				return this.m_BorderDs;
			}
		}

		/// <summary>
		/// Only the strip's renderer is rebuilt here; item colours come from m_Ds through
		/// SetItemDrawStyle when items are created, so the new colours show on the next build.
		/// </summary>
		public void SetDrawStyles(DrawStyle ds, DrawStyle check, DrawStyle selected, DrawStyle border)
		{
			this.m_Ds = ds;
			this.m_CheckedDs = check;
			this.m_SelectedDs = selected;
			this.m_BorderDs = border;
			if (this.m_MenuList != null)
			{
				this.m_MenuList.Renderer = this.CreateMenuRenderer();
			}
		}

		public string MenuFileName
		{
			get
			{
				return this.m_MenuFileName;
			}
			set
			{
				this.m_MenuFileName = value;
			}
		}

		private string MenuFullFileName
		{
			get
			{
				// Resolves to the "Menu" folder under the application data directory, e.g.
				// AceAppData\Menu\LanralinMenu.xml with the default name.
				return Path.Combine(Lanralin.AceFile.Instance.AceAppData, "Menu", this.MenuFileName);
			}
		}

		public bool LoadMenus()
		{
			Lanralin.Logger.WriteInfo("Loading Menus ...");
			// The tables and the compiler cache are cleared before the file check, so a missing or
			// broken file leaves no menus loaded at all.
			this.m_MenuDictionary.Clear();
			LanralinMenuSourceManager.ClearCompilerCache();
			string menuFullFileName = this.MenuFullFileName;
			if (!File.Exists(menuFullFileName))
			{
				Lanralin.AceLogger.WriteError("LanralinMenuManager: {0} is not found", new object[]
				{
					menuFullFileName
				});
				return false;
			}
			XmlDocument xmlDocument = new XmlDocument();
			// With no resolver, external DTDs and entities are not fetched while the file loads.
			xmlDocument.XmlResolver = null;
			bool result;
			try
			{
				xmlDocument.Load(menuFullFileName);
				// An exception from here, including the one BuildMenuDictionary throws for a
				// missing root, is logged and turned into a false return.
				this.BuildMenuDictionary(xmlDocument);
				Lanralin.Logger.WriteInfo("Menus loaded ok.");
				result = true;
			}
			catch (Exception ex)
			{
				Lanralin.AceLogger.WriteException(ex, string.Format("LanralinMenuManager: error on loading {0} file", menuFullFileName));
				result = false;
			}
			return result;
		}

		private void BuildMenuDictionary(XmlDocument doc)
		{
			XmlNode xmlNode = null;
			// Only top-level nodes are checked, and the first one named xmlmenu in any letter case
			// is used.
			for (int i = 0; i < doc.ChildNodes.Count; i++)
			{
				if (doc.ChildNodes[i].Name.ToLower() == "xmlmenu")
				{
					xmlNode = doc.ChildNodes[i];
					break;
				}
			}
			if (xmlNode == null)
			{
				Lanralin.AceLogger.WriteError("Error on loading Menu xml file", new object[0]);
				throw new Lanralin.AceException("Error on loading Menu xml file");
			}
			this.ParseMenuNodes(xmlNode);
		}

		/// <summary>
		/// Entity reference nodes are walked recursively so their menu elements count as if they
		/// were written inline.
		/// </summary>
		private void ParseMenuNodes(XmlNode XmlMenus)
		{
			for (int i = 0; i < XmlMenus.ChildNodes.Count; i++)
			{
				XmlNode xmlNode = XmlMenus.ChildNodes[i];
				if (xmlNode is XmlEntityReference)
				{
					this.ParseMenuNodes(xmlNode);
				}
				else
				{
					LanralinMenuManager.ControlMenuInfo controlMenu = this.GetControlMenu(xmlNode);
					// Nodes that are not "menu" or lack a controlname yield null and are skipped,
					// and a duplicate name is dropped.
					if (controlMenu != null && !this.m_MenuDictionary.ContainsKey(controlMenu.Name))
					{
						this.m_MenuDictionary.Add(controlMenu.Name, controlMenu);
					}
				}
			}
		}

		private LanralinMenuManager.ControlMenuInfo GetControlMenu(XmlNode node)
		{
			if (node.Name.ToLower() != "menu")
			{
				return null;
			}
			LanralinMenuManager.ControlMenuInfo controlMenuInfo = new LanralinMenuManager.ControlMenuInfo();
			// Set before the components are parsed so that copy references without a control
			// prefix can find components of this control that appear earlier in it.
			this.m_CurrentControlMenuInfo = controlMenuInfo;
			for (int i = 0; i < node.Attributes.Count; i++)
			{
				XmlAttribute xmlAttribute = node.Attributes[i];
				if (xmlAttribute.Name.ToLower() == "controlname")
				{
					controlMenuInfo.Name = xmlAttribute.Value;
					break;
				}
			}
			// A menu without a controlname is dropped before any of its components are read.
			if (string.IsNullOrEmpty(controlMenuInfo.Name))
			{
				return null;
			}
			for (int j = 0; j < node.ChildNodes.Count; j++)
			{
				LanralinMenuManager.ComponentMenuInfo componetMenuInfo = this.GetComponetMenuInfo(node.ChildNodes[j]);
				// Components are keyed by their name attribute, which defaults to empty; a
				// repeated name keeps the first one.
				if (componetMenuInfo != null && !controlMenuInfo.Components.ContainsKey(componetMenuInfo.Name))
				{
					controlMenuInfo.Components.Add(componetMenuInfo.Name, componetMenuInfo);
				}
			}
			return controlMenuInfo;
		}

		private LanralinMenuManager.ComponentMenuInfo GetComponetMenuInfo(XmlNode node)
		{
			if (node.Name.ToLower() != "component")
			{
				return null;
			}
			LanralinMenuManager.ComponentMenuInfo componentMenuInfo = new LanralinMenuManager.ComponentMenuInfo();
			for (int i = 0; i < node.Attributes.Count; i++)
			{
				XmlAttribute xmlAttribute = node.Attributes[i];
				if (xmlAttribute.Name.ToLower() == "name")
				{
					componentMenuInfo.Name = xmlAttribute.Value;
					break;
				}
			}
			for (int j = 0; j < node.ChildNodes.Count; j++)
			{
				LanralinMenuInfo menuInfo = this.GetMenuInfo(node.ChildNodes[j]);
				if (menuInfo != null)
				{
					// An entry with a component attribute is replaced by the entries of the
					// referenced component, and its other attributes are not used; an unresolved
					// reference adds nothing.
					if (!string.IsNullOrEmpty(menuInfo.Copy))
					{
						this.AddComponentMenus(menuInfo.Copy, componentMenuInfo.MenuInfoList);
					}
					else
					{
						componentMenuInfo.MenuInfoList.Add(menuInfo);
					}
				}
			}
			return componentMenuInfo;
		}

		/// <summary>
		/// Recognises item, autoitem, copyitem and codeitem in any letter case; copyitem builds a
		/// plain entry and acts only through its component attribute. Returns null for other node
		/// names.
		/// </summary>
		private LanralinMenuInfo GetMenuInfo(XmlNode node)
		{
			string nodeName = node.Name.ToLower();
			if (nodeName != "item" && nodeName != "autoitem" && nodeName != "copyitem" && nodeName != "codeitem")
			{
				return null;
			}
			LanralinMenuInfo lanralinMenuInfo;
			if (nodeName == "autoitem")
			{
				lanralinMenuInfo = new LanralinAutoMenuInfo();
			}
			else if (nodeName == "codeitem")
			{
				lanralinMenuInfo = new LanralinCodeMenuInfo();
			}
			else
			{
				lanralinMenuInfo = new LanralinMenuInfo();
			}
			// The symbol is held until the attribute loop ends, so it is bound to the command
			// whatever order the two attributes appear in.
			string symbol = null;
			for (int i = 0; i < node.Attributes.Count; i++)
			{
				XmlAttribute xmlAttribute = node.Attributes[i];
				string attributeValue = xmlAttribute.Value;
				string attributeName = xmlAttribute.Name.ToLower();
				switch (attributeName)
				{
				case "name":
					lanralinMenuInfo.Name = attributeValue;
					break;
				case "text":
					lanralinMenuInfo.Text = attributeValue;
					break;
				case "symbol":
					symbol = attributeValue;
					break;
				case "image":
					lanralinMenuInfo.Image = attributeValue;
					break;
				case "enabled":
					lanralinMenuInfo.Enabled = attributeValue;
					break;
				case "visible":
				// Both visible and available set Available; if both appear, the later attribute
				// wins.
				case "available":
					lanralinMenuInfo.Available = attributeValue;
					break;
				case "checked":
					lanralinMenuInfo.Checked = attributeValue;
					break;
				case "command":
					lanralinMenuInfo.Command = attributeValue;
					break;
				case "component":
					lanralinMenuInfo.Copy = attributeValue;
					break;
				// Call is only kept for autoitem nodes; on other kinds the attribute is ignored.
				case "call":
				{
					LanralinAutoMenuInfo lanralinAutoMenuInfo = lanralinMenuInfo as LanralinAutoMenuInfo;
					if (lanralinAutoMenuInfo != null)
					{
						lanralinAutoMenuInfo.Call = attributeValue;
					}
					break;
				}
				}
			}
			if (!string.IsNullOrEmpty(symbol))
			{
				this.SetSymbolCommand(symbol, lanralinMenuInfo.Command);
			}
			LanralinCodeMenuInfo lanralinCodeMenuInfo = lanralinMenuInfo as LanralinCodeMenuInfo;
			if (lanralinCodeMenuInfo != null)
			{
				// The source is read from a child element named exactly "code".
				XmlNode xmlNode = node.SelectSingleNode("code");
				if (xmlNode != null)
				{
					lanralinCodeMenuInfo.SourceCode = xmlNode.InnerText;
				}
				// A code item with no code element, or one holding only whitespace, gets the error
				// suffix on its text and is disabled.
				if (xmlNode == null || string.IsNullOrEmpty(lanralinCodeMenuInfo.SourceCode.Trim()))
				{
					lanralinCodeMenuInfo.SourceCode = "";
					lanralinCodeMenuInfo.Text += " שגיאה";
					lanralinCodeMenuInfo.Enabled = "false";
				}
				// Code items return here, so any nested item elements under them are not parsed.
				return lanralinCodeMenuInfo;
			}
			// Nested item elements become the entry's submenu, and copy references are expanded in
			// the same way as at component level.
			for (int j = 0; j < node.ChildNodes.Count; j++)
			{
				LanralinMenuInfo menuInfo = this.GetMenuInfo(node.ChildNodes[j]);
				if (menuInfo != null)
				{
					if (!string.IsNullOrEmpty(menuInfo.Copy))
					{
						this.AddComponentMenus(menuInfo.Copy, lanralinMenuInfo.Items);
					}
					else
					{
						lanralinMenuInfo.Items.Add(menuInfo);
					}
				}
			}
			return lanralinMenuInfo;
		}

		private LanralinMenuInfoList GetComponentMenuItems(string name)
		{
			LanralinMenuManager.ComponentMenuInfo componentMenuInfo;
			// A dotted name "Control.Component" looks in another control already loaded; a name
			// with more than one dot is logged and rejected.
			if (name.Contains("."))
			{
				string[] array = name.Split(new char[]
				{
					'.'
				});
				if (array.Length != 2)
				{
					Lanralin.AceLogger.WriteError("LanralinMenuManager: CopyItem component {0} not exist", new object[]
					{
						name
					});
					return null;
				}
				string key = array[0];
				name = array[1];
				LanralinMenuManager.ControlMenuInfo controlMenuInfo;
				if (!this.m_MenuDictionary.TryGetValue(key, out controlMenuInfo))
				{
					// An unknown control or component returns null without logging, so the copy
					// quietly adds nothing.
					return null;
				}
				if (!controlMenuInfo.Components.TryGetValue(name, out componentMenuInfo))
				{
					return null;
				}
			}
			else if (!this.m_CurrentControlMenuInfo.Components.TryGetValue(name, out componentMenuInfo))
			{
				return null;
			}
			// The Clone result is handed to MergeMenus, which appends its entries to the target
			// list one by one.
			return componentMenuInfo.MenuInfoList.Clone();
		}

		private void MergeMenus(LanralinMenuInfoList baseList, LanralinMenuInfoList list)
		{
			for (int i = 0; i < list.Count; i++)
			{
				baseList.Add(list[i]);
			}
		}

		private void AddComponentMenus(string componentName, LanralinMenuInfoList baseList)
		{
			LanralinMenuInfoList componentMenuItems = this.GetComponentMenuItems(componentName);
			if (componentMenuItems != null)
			{
				this.MergeMenus(baseList, componentMenuItems);
			}
		}

		public static string GetObjectShortTypeName(object obj)
		{
			string text;
			// Keeps the text after the last dot of the runtime type's name, e.g.
			// "Solvelin.Ace.UI.Foo" gives "Foo"; a name with no dot is returned whole.
			Match match = Regex.Match(text = obj.GetType().ToString(), "^.*?\\.([^\\.]+)$");
			if (match.Success)
			{
				text = match.Groups[1].ToString();
			}
			return text;
		}

		public ContextMenuStrip GetObjectMenus(object obj, string component)
		{
			string objectShortTypeName = LanralinMenuManager.GetObjectShortTypeName(obj);
			return this.GetObjectMenus(obj, objectShortTypeName, component);
		}

		/// <summary>
		/// Always returns the shared strip, which is empty when the control or component is
		/// unknown.
		/// </summary>
		public ContextMenuStrip GetObjectMenus(object obj, string controlName, string component)
		{
			if (this.m_MenuList == null)
			{
				this.m_MenuList = new ContextMenuStrip();
				this.m_MenuList.DropShadowEnabled = false;
				this.m_MenuList.Renderer = this.CreateMenuRenderer();
			}
			else
			{
				// Handlers come off before Clear so old items no longer raise OnMenuClick and
				// Closed is not subscribed twice.
				this.FreeMenusEvents(this.m_MenuList);
				this.m_MenuList.Items.Clear();
			}
			this.m_MenuList.RightToLeft = RightToLeft.Yes;
			// A new source manager per build collects the methods of code items for this object
			// only.
			this.m_SourceCodeManager = new LanralinMenuSourceManager(obj);
			LanralinMenuManager.ControlMenuInfo controlMenuInfo;
			LanralinMenuManager.ComponentMenuInfo componentMenuInfo;
			if (!this.m_MenuDictionary.TryGetValue(controlName, out controlMenuInfo) || !controlMenuInfo.Components.TryGetValue(component, out componentMenuInfo))
			{
				return this.m_MenuList;
			}
			// One stored entry can become several items, because an auto entry adds one item for
			// each row its call returns.
			for (int i = 0; i < componentMenuInfo.MenuInfoList.Count; i++)
			{
				LanralinMenuInfo minfo = componentMenuInfo.MenuInfoList[i];
				List<ToolStripItem> list = this.EvalMenuInfo(obj, minfo);
				for (int j = 0; j < list.Count; j++)
				{
					this.m_MenuList.Items.Add(list[j]);
				}
			}
			// Collected code-item source is finalised and written out only when at least one code
			// item added some.
			if (!this.m_SourceCodeManager.IsEmptySource)
			{
				this.m_SourceCodeManager.SetSourceEnd();
				this.m_SourceCodeManager.WriteSourceToFile();
			}
			return this.m_MenuList;
		}

		/// <summary>
		/// Detaches Click from menu items at every depth, along with the Closed handler that
		/// ShowMenu attached; separators are skipped.
		/// </summary>
		private void FreeMenusEvents(ContextMenuStrip cms)
		{
			for (int i = 0; i < cms.Items.Count; i++)
			{
				ToolStripMenuItem toolStripMenuItem = cms.Items[i] as ToolStripMenuItem;
				if (toolStripMenuItem != null)
				{
					this.FreeMenusClickEvents(toolStripMenuItem);
				}
			}
			cms.Closed -= this.OnContextMenuStripClosed;
		}

		private void FreeMenusClickEvents(ToolStripMenuItem mi)
		{
			if (mi == null)
			{
				return;
			}
			mi.Click -= this.OnMenuClick;
			for (int i = 0; i < mi.DropDownItems.Count; i++)
			{
				this.FreeMenusClickEvents(mi.DropDownItems[i] as ToolStripMenuItem);
			}
		}

		public ToolStripRenderer CreateMenuRenderer()
		{
			// The renderer takes the styles in the order checked, selected, normal, border.
			return new MenuToolStripRenderer(this.m_CheckedDs, this.m_SelectedDs, this.m_Ds, this.m_BorderDs);
		}

		private void SetItemDrawStyle(ToolStripItem item)
		{
			item.BackColor = this.m_Ds.BackColor;
			item.ForeColor = this.m_Ds.ForeColor;
		}

		private ToolStripMenuItem CreateNewItem()
		{
			// Images are drawn at their own size, not scaled to the item.
			ToolStripMenuItem toolStripMenuItem = new ToolStripMenuItem
			{
				ImageScaling = ToolStripItemImageScaling.None
			};
			this.SetItemDrawStyle(toolStripMenuItem);
			return toolStripMenuItem;
		}

		private ToolStripSeparator CreateNewSeparator()
		{
			ToolStripSeparator toolStripSeparator = new ToolStripSeparator();
			this.SetItemDrawStyle(toolStripSeparator);
			return toolStripSeparator;
		}

		/// <summary>
		/// Disabled placeholder whose text is the entry's raw text plus the error suffix.
		/// </summary>
		private ToolStripItem GetErrorMenu(LanralinMenuInfo minfo)
		{
			ToolStripMenuItem obj = this.CreateNewItem();
			obj.Text = minfo.Text + " שגיאה";
			obj.Enabled = false;
			return obj;
		}

		/// <summary>
		/// Picks the builder by the entry's runtime type: auto, code or plain.
		/// </summary>
		private List<ToolStripItem> EvalMenuInfo(object obj, LanralinMenuInfo minfo)
		{
			List<ToolStripItem> list = new List<ToolStripItem>();
			LanralinAutoMenuInfo lanralinAutoMenuInfo = minfo as LanralinAutoMenuInfo;
			LanralinCodeMenuInfo lanralinCodeMenuInfo = minfo as LanralinCodeMenuInfo;
			try
			{
				if (lanralinAutoMenuInfo != null)
				{
					list = this.EvalLanralinAutoMenuInfo(obj, lanralinAutoMenuInfo);
				}
				else if (lanralinCodeMenuInfo != null)
				{
					list.Add(this.EvalLanralinCodeMenuInfo(obj, lanralinCodeMenuInfo));
				}
				else
				{
					list.Add(this.EvalLanralinMenuInfo(obj, minfo));
				}
			}
			catch (Exception value)
			{
				// Any exception while building is logged and replaced by a single disabled error
				// item, so an auto entry that fails shows one error line, not its items.
				Lanralin.AceLogger.WriteException(value);
				list.Add(this.GetErrorMenu(minfo));
			}
			return list;
		}

		private ToolStripItem EvalLanralinCodeMenuInfo(object obj, LanralinCodeMenuInfo codemi)
		{
			ToolStripItem toolStripItem = this.EvalLanralinMenuInfo(obj, codemi);
			// The method is registered even when the check below fails; the returned hash becomes
			// the item's Tag, so a click reports the hash instead of the command text.
			string hashCode = this.m_SourceCodeManager.AddMethod(codemi.SourceCode, codemi.Command);
			if (!LanralinMenuSourceManager.SourceCodeCheckOk(obj, codemi.SourceCode))
			{
				toolStripItem = this.GetErrorMenu(codemi);
			}
			else if (toolStripItem != null)
			{
				toolStripItem.Tag = hashCode;
			}
			return toolStripItem;
		}

		private ToolStripItem EvalLanralinMenuInfo(object obj, LanralinMenuInfo minfo)
		{
			bool flag = false;
			// A text of exactly "-" makes a separator; its name is taken as written, and only
			// Available is evaluated for it.
			if (minfo.Text == "-")
			{
				ToolStripSeparator toolStripSeparator = this.CreateNewSeparator();
				toolStripSeparator.Name = minfo.Name;
				if (LanralinMenuManager.TryEvalBoolProperty(obj, minfo.Available, out flag))
				{
					toolStripSeparator.Available = flag;
				}
				return toolStripSeparator;
			}
			ToolStripMenuItem toolStripMenuItem = this.CreateNewItem();
			// Name, text and command may hold "$...$" tokens, which EvalProperty resolves against
			// the object.
			toolStripMenuItem.Name = LanralinMenuManager.EvalProperty(obj, minfo.Name);
			toolStripMenuItem.Text = LanralinMenuManager.EvalProperty(obj, minfo.Text);
			string text = LanralinMenuManager.EvalProperty(obj, minfo.Command);
			toolStripMenuItem.Image = this.EvalImageProperty(minfo.Image);
			// Items are available by default and enabled by default; each flag changes only when
			// its value evaluates to a boolean.
			toolStripMenuItem.Available = true;
			if (LanralinMenuManager.TryEvalBoolProperty(obj, minfo.Available, out flag))
			{
				toolStripMenuItem.Available = flag;
			}
			if (LanralinMenuManager.TryEvalBoolProperty(obj, minfo.Enabled, out flag))
			{
				toolStripMenuItem.Enabled = flag;
			}
			// Checked is applied only to enabled items, so a disabled item never shows a check
			// mark.
			if (toolStripMenuItem.Enabled && LanralinMenuManager.TryEvalBoolProperty(obj, minfo.Checked, out flag))
			{
				toolStripMenuItem.Checked = flag;
				toolStripMenuItem.CheckOnClick = true;
			}
			for (int i = 0; i < minfo.Items.Count; i++)
			{
				List<ToolStripItem> list = this.EvalMenuInfo(obj, minfo.Items[i]);
				for (int j = 0; j < list.Count; j++)
				{
					toolStripMenuItem.DropDownItems.Add(list[j]);
				}
			}
			// Only entries with no child entries get the command Tag and the click handler, even
			// if their children produced no items.
			if (minfo.Items.Count == 0)
			{
				toolStripMenuItem.Tag = text;
				toolStripMenuItem.Click += this.OnMenuClick;
			}
			return toolStripMenuItem;
		}

		/// <summary>
		/// Calls a zero-argument method, or a one-argument method given as "Name(arg)" whose inner
		/// text is passed as a single string. Returns null if the method is missing, its parameter
		/// count does not match, or invoking it throws.
		/// </summary>
		private static object InvokeMenuMethod(object obj, string methodName)
		{
			string d = null;
			// For "Load(a.xml)" the method name is "Load" and the argument is "a.xml"; for
			// "Load()" the argument is empty, so a parameterless method is required.
			Match argsMatch = Regex.Match(methodName, "\\s*\\((.*)\\)\\s*$");
			if (argsMatch.Success)
			{
				d = argsMatch.Groups[1].Value;
				methodName = methodName.Substring(0, argsMatch.Index);
			}
			MethodInfo method;
			try
			{
				// Overloaded names make GetMethod throw, and that is treated as not found.
				method = obj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			}
			catch
			{
				return null;
			}
			if (method == null)
			{
				return null;
			}
			object[] parameters;
			if (string.IsNullOrEmpty(d))
			{
				if (method.GetParameters().Length != 0)
				{
					return null;
				}
				parameters = new object[0];
			}
			else
			{
				if (method.GetParameters().Length != 1)
				{
					return null;
				}
				parameters = new object[]
				{
					d
				};
			}
			try
			{
				// A string argument passed to a method whose parameter is not a string fails in
				// Invoke and ends up as null.
				return method.Invoke(obj, parameters);
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// The Call result must be a LanralinAttribsList; null, any other type, or an empty list
		/// produces no items.
		/// </summary>
		private List<ToolStripItem> EvalLanralinAutoMenuInfo(object obj, LanralinAutoMenuInfo minfo)
		{
			List<ToolStripItem> list = new List<ToolStripItem>();
			LanralinAttribsList list2 = LanralinMenuManager.InvokeMenuMethod(obj, minfo.Call) as LanralinAttribsList;
			if (list2 == null || list2.Count == 0)
			{
				return list;
			}
			for (int i = 0; i < list2.Count; i++)
			{
				Dictionary<string, object> itemData = list2[i];
				ToolStripItem item = this.EvalAutoProperty(obj, itemData);
				list.Add(item);
			}
			return list;
		}

		/// <summary>
		/// A "call" key makes the entry an auto entry; name, text and command are required and
		/// non-null, and the other keys are optional strings.
		/// </summary>
		private bool DictionaryToLanralinMenuInfo(Dictionary<string, object> itemData, out LanralinMenuInfo minfo)
		{
			object value;
			if (itemData.TryGetValue("call", out value) && value != null)
			{
				minfo = new LanralinAutoMenuInfo
				{
					Call = value.ToString()
				};
			}
			else
			{
				minfo = new LanralinMenuInfo();
			}
			object name;
			object text;
			object command;
			// On false the entry is still assigned, but the caller throws and EvalMenuInfo turns
			// the whole auto entry into one error item.
			if (!itemData.TryGetValue("name", out name) || name == null || !itemData.TryGetValue("text", out text) || text == null || !itemData.TryGetValue("command", out command) || command == null)
			{
				return false;
			}
			minfo.Name = name.ToString();
			minfo.Text = text.ToString();
			minfo.Command = command.ToString();
			if (itemData.TryGetValue("available", out value) && value != null)
			{
				minfo.Available = value.ToString();
			}
			if (itemData.TryGetValue("enabled", out value) && value != null)
			{
				minfo.Enabled = value.ToString();
			}
			if (itemData.TryGetValue("checked", out value) && value != null)
			{
				minfo.Checked = value.ToString();
			}
			if (itemData.TryGetValue("image", out value) && value != null)
			{
				minfo.Image = value.ToString();
			}
			return true;
		}

		private ToolStripMenuItem EvalAutoProperty(object obj, Dictionary<string, object> itemData)
		{
			LanralinMenuInfo lanralinMenuInfo;
			if (!this.DictionaryToLanralinMenuInfo(itemData, out lanralinMenuInfo))
			{
				throw new Lanralin.AceException("LanralinMenuManager.EvalAutoProperty: missing name or text values");
			}
			ToolStripMenuItem toolStripMenuItem = this.CreateNewItem();
			// Name, text and command are resolved against the object, while the boolean flags
			// below use "$key" lookups in the row dictionary instead.
			toolStripMenuItem.Name = LanralinMenuManager.EvalProperty(obj, lanralinMenuInfo.Name);
			toolStripMenuItem.Text = LanralinMenuManager.EvalProperty(obj, lanralinMenuInfo.Text);
			string text = LanralinMenuManager.EvalProperty(obj, lanralinMenuInfo.Command);
			bool flag;
			if (this.TryEvalBoolAutoProperty(itemData, lanralinMenuInfo.Available, out flag))
			{
				toolStripMenuItem.Available = flag;
			}
			if (this.TryEvalBoolAutoProperty(itemData, lanralinMenuInfo.Enabled, out flag))
			{
				toolStripMenuItem.Enabled = flag;
			}
			// Unlike plain items, checked here is applied whether or not the item is enabled.
			if (this.TryEvalBoolAutoProperty(itemData, lanralinMenuInfo.Checked, out flag))
			{
				toolStripMenuItem.Checked = flag;
				toolStripMenuItem.CheckOnClick = true;
			}
			object imageValue = null;
			// The image may be an Image object used as is, or a string handed to ImageLoader.
			if (itemData.TryGetValue("image", out imageValue) && imageValue != null)
			{
				Image image = imageValue as Image;
				if (image != null)
				{
					toolStripMenuItem.Image = image;
				}
				else
				{
					toolStripMenuItem.Image = this.EvalImageProperty(imageValue.ToString());
				}
			}
			bool hasItems = false;
			LanralinAutoMenuInfo lanralinAutoMenuInfo = lanralinMenuInfo as LanralinAutoMenuInfo;
			// A row that has its own call fills its submenu by evaluating that call again on the
			// same object.
			if (lanralinAutoMenuInfo != null)
			{
				List<ToolStripItem> list = this.EvalMenuInfo(obj, lanralinMenuInfo);
				for (int i = 0; i < list.Count; i++)
				{
					toolStripMenuItem.DropDownItems.Add(list[i]);
				}
				hasItems = true;
			}
			object itemsValue;
			// An "items" value that is a LanralinMenuInfoList adds child entries; a value of any
			// other type is ignored.
			if (itemData.TryGetValue("items", out itemsValue))
			{
				LanralinMenuInfoList lanralinMenuInfoList = itemsValue as LanralinMenuInfoList;
				if (lanralinMenuInfoList != null)
				{
					for (int j = 0; j < lanralinMenuInfoList.Count; j++)
					{
						List<ToolStripItem> childItems = this.EvalMenuInfo(obj, lanralinMenuInfoList[j]);
						for (int k = 0; k < childItems.Count; k++)
						{
							toolStripMenuItem.DropDownItems.Add(childItems[k]);
						}
					}
					hasItems = true;
				}
			}
			// Items with a submenu get no click handler, even if that submenu ended up empty.
			if (!hasItems)
			{
				toolStripMenuItem.Tag = text;
				toolStripMenuItem.Click += this.OnMenuClick;
			}
			return toolStripMenuItem;
		}

		/// <summary>
		/// Replaces only the first "$key" token with the row value, with the key lowercased; e.g.
		/// "$enabled" with a row value false gives "False". An unknown key leaves the text
		/// unchanged.
		/// </summary>
		private string EvalAutoProperty(Dictionary<string, object> itemData, string val)
		{
			if (string.IsNullOrEmpty(val))
			{
				return string.Empty;
			}
			string text = val;
			Match match = Regex.Match(text, "\\x24(?<prop>[^\\s^\\(^\\)]+)");
			if (match.Success)
			{
				string key = match.Groups["prop"].Value.ToLower();
				string value = match.Groups[0].Value;
				object obj;
				if (itemData.TryGetValue(key, out obj))
				{
					text = text.Replace(value, obj.ToString());
				}
			}
			return text;
		}

		private bool TryEvalBoolAutoProperty(Dictionary<string, object> itemData, string val, out bool ret)
		{
			string s = this.EvalAutoProperty(itemData, val);
			return bool.TryParse(s, out ret);
		}

		/// <summary>
		/// Reads an instance property of any visibility; an empty name or a missing property gives
		/// null.
		/// </summary>
		public static object GetPropertyValue(object obj, string prop)
		{
			if (string.IsNullOrEmpty(prop))
			{
				return null;
			}
			PropertyInfo property = obj.GetType().GetProperty(prop, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (property == null)
			{
				return null;
			}
			return property.GetValue(obj, null);
		}

		/// <summary>
		/// Resolves one token per value: "$Prop$" reads a property, and when the token contains "("
		/// as in "$Method(arg)$" it calls a method instead. A leading "!" negates a boolean result.
		/// The surrounding text is kept, e.g. "Open $Name$" gives "Open Foo".
		/// </summary>
		private static string EvalProperty(object obj, string val)
		{
			if (string.IsNullOrEmpty(val))
			{
				return string.Empty;
			}
			string text = val;
			string propertyName = null;
			string methodName = null;
			string token = null;
			string negation = null;
			Match match = Regex.Match(text, "(?<not>!)?\\x24(?<prop>[^\\(]+)\\x24");
			if (match.Success)
			{
				propertyName = match.Groups["prop"].Value;
				negation = match.Groups["not"].Value;
				token = match.Groups[0].Value;
			}
			else
			{
				// Reached only when the property pattern fails, which happens when the token
				// contains "(".
				match = Regex.Match(text, "(!)?\\x24([^$]+)\\x24");
				if (match.Success)
				{
					methodName = match.Groups[2].Value;
					negation = match.Groups[1].Value;
					token = match.Groups[0].Value;
				}
			}
			object result = null;
			if (!string.IsNullOrEmpty(propertyName))
			{
				result = LanralinMenuManager.GetPropertyValue(obj, propertyName);
			}
			else if (!string.IsNullOrEmpty(methodName))
			{
				result = LanralinMenuManager.InvokeMenuMethod(obj, methodName);
			}
			// A null result, whether from a missing member, a failed call or a true null, leaves
			// the text unchanged, tokens included.
			if (result == null)
			{
				return text;
			}
			string resultText = result.ToString();
			// With IsLocked true, "!$IsLocked$" gives "False"; for non-boolean results the "!" is
			// put back, so "!$Count$" with 3 gives "!3".
			if (result is bool && !string.IsNullOrEmpty(negation))
			{
				resultText = (!(bool)result).ToString();
			}
			else
			{
				resultText = negation + resultText;
			}
			text = text.Replace(token, resultText);
			return text;
		}

		public static bool TryEvalBoolProperty(object obj, string val, out bool ret)
		{
			// Literal true or false in any letter case short-circuits; anything else, null
			// included, goes through EvalProperty, and the caller leaves the flag unchanged when
			// parsing fails.
			if (val != null && Regex.IsMatch(val, "^true$", RegexOptions.IgnoreCase))
			{
				ret = true;
				return true;
			}
			if (val != null && Regex.IsMatch(val, "^false$", RegexOptions.IgnoreCase))
			{
				ret = false;
				return true;
			}
			string s = LanralinMenuManager.EvalProperty(obj, val);
			return bool.TryParse(s, out ret);
		}

		private Image EvalImageProperty(string val)
		{
			return ImageLoader.Load(val);
		}

		/// <summary>
		/// Records the clicked item's Tag; ShowMenu returns it after the strip closes.
		/// </summary>
		private void OnMenuClick(object sender, EventArgs e)
		{
			ToolStripMenuItem toolStripMenuItem = sender as ToolStripMenuItem;
			if (toolStripMenuItem == null || toolStripMenuItem.Tag == null)
			{
				this.m_ClickedCommand = "";
				return;
			}
			this.m_ClickedCommand = toolStripMenuItem.Tag.ToString();
		}

		public string ShowMenu(object obj, string component, Point at)
		{
			string objectShortTypeName = LanralinMenuManager.GetObjectShortTypeName(obj);
			// These overloads use the object's short type name as the control name, and pass no
			// control, so the menu is positioned relative to obj if it is a Control.
			return this.ShowMenu(null, obj, objectShortTypeName, component, at);
		}

		public string ShowMenu(object obj, string controlName, string component, Point at)
		{
			return this.ShowMenu(null, obj, controlName, component, at);
		}

		public string ShowMenu(Control control, object obj, string component, Point at)
		{
			string objectShortTypeName = LanralinMenuManager.GetObjectShortTypeName(obj);
			return this.ShowMenu(control, obj, objectShortTypeName, component, at);
		}

		public string ShowMenu(Control control, object obj, string controlName, string component, Point at)
		{
			// A call made while a menu is already showing, for example from a message pumped by
			// the wait loop, returns "" at once.
			if (this.m_InShowMenu)
			{
				return "";
			}
			this.m_InShowMenu = true;
			this.m_ClickedCommand = "";
			ContextMenuStrip objectMenus = this.GetObjectMenus(obj, controlName, component);
			// Attached on every show and detached by FreeMenusEvents at the end, so handlers do
			// not pile up on the reused strip.
			objectMenus.Closed += this.OnContextMenuStripClosed;
			if (control == null)
			{
				control = (obj as Control);
			}
			this.m_ContextMenuStrip = objectMenus;
			// An empty menu is never shown and the call returns "".
			if (objectMenus.Items.Count > 0)
			{
				try
				{
					if (control == null)
					{
						objectMenus.Show(at.X, at.Y);
					}
					else
					{
						objectMenus.Show(control, at.X, at.Y);
					}
					this.WaitForClosingMenu();
				}
				catch
				{
					// A failure while showing or waiting is swallowed and the wait flag is reset;
					// the cleanup below still runs.
					this.m_WaitingForClosingMenu = false;
				}
			}
			this.m_InShowMenu = false;
			// The items are detached and cleared after closing, and the command recorded by the
			// click is returned, "" if the menu closed without one.
			this.FreeMenusEvents(this.m_ContextMenuStrip);
			this.m_ContextMenuStrip.Items.Clear();
			this.m_ContextMenuStrip = null;
			return this.m_ClickedCommand;
		}

		private void OnContextMenuStripClosed(object sender, ToolStripDropDownClosedEventArgs e)
		{
			this.m_WaitingForClosingMenu = false;
		}

		/// <summary>
		/// Pumps messages until the Closed handler clears the flag, so ShowMenu stays synchronous
		/// while clicks still reach OnMenuClick. Anything the pumped messages do, including
		/// re-entering this class, runs inside this loop.
		/// Mono's drop-down takes its keys and closes on a click outside it only in the main message
		/// loop, which DoEvents does not run: the message filter below does both while the menu waits.
		/// </summary>
		private void WaitForClosingMenu()
		{
			this.m_WaitingForClosingMenu = true;
			Application.AddMessageFilter(this);
			while (this.m_WaitingForClosingMenu)
			{
				Application.DoEvents();
			}
			Application.RemoveMessageFilter(this);
		}

		/// <summary>
		/// While the menu is open the keys go to its innermost open drop-down, and a button pressed
		/// outside its drop-downs closes it and goes no further.
		/// </summary>
		public bool PreFilterMessage(ref Message m)
		{
			if (!this.m_WaitingForClosingMenu)
			{
				return false;
			}
			if (m.Msg >= WM_KEYFIRST && m.Msg <= WM_KEYLAST)
			{
				// Starting at the root strip, restarting the scan at each visible submenu walks
				// down to the deepest open drop-down.
				ToolStripDropDown dropDown = this.m_ContextMenuStrip;
				for (int i = 0; i < dropDown.Items.Count; i++)
				{
					ToolStripMenuItem mi = dropDown.Items[i] as ToolStripMenuItem;
					if (mi != null && mi.HasDropDownItems && mi.DropDown.Visible)
					{
						dropDown = mi.DropDown;
						i = -1;
					}
				}
				// Retargets the key message to that drop-down and handles it there; returning true
				// keeps the original message from being dispatched.
				m.HWnd = dropDown.Handle;
				dropDown.PreProcessMessage(ref m);
				return true;
			}
			// Control.FromHandle is null for windows that are not controls, so presses on them
			// also close the menu.
			if ((m.Msg == WM_LBUTTONDOWN || m.Msg == WM_RBUTTONDOWN || m.Msg == WM_MBUTTONDOWN) && !(Control.FromHandle(m.HWnd) is ToolStripDropDown))
			{
				this.m_ContextMenuStrip.Close(ToolStripDropDownCloseReason.AppClicked);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Does nothing unless ShowMenu is waiting; closing raises Closed, which ends the wait
		/// loop.
		/// </summary>
		public void CloseOpenedMenu()
		{
			if (!this.m_InShowMenu)
			{
				return;
			}
			if (this.m_ContextMenuStrip != null && !this.m_ContextMenuStrip.IsDisposed)
			{
				this.m_ContextMenuStrip.Close();
			}
		}

		/// <summary>
		/// These overloads always show the menu through Instance, then hand the returned command to
		/// PerformMenuClick on this object.
		/// </summary>
		public virtual void ShowMenu(object obj, string component, Point at, LanralinMenuManager.MenuClickDelegate menuClickDelegate)
		{
			string cmd = LanralinMenuManager.Instance.ShowMenu(obj, component, at);
			this.PerformMenuClick(component, at, cmd, menuClickDelegate);
		}

		public virtual void ShowMenu(Control c, object obj, string component, Point at, LanralinMenuManager.MenuClickDelegate menuClickDelegate)
		{
			string cmd = LanralinMenuManager.Instance.ShowMenu(c, obj, component, at);
			this.PerformMenuClick(component, at, cmd, menuClickDelegate);
		}

		/// <summary>
		/// Splits "Cmd(arg)" into command and trimmed argument, then runs a registered code method
		/// or otherwise calls the delegate. An empty command, from a menu closed without a click,
		/// still reaches the delegate.
		/// </summary>
		public virtual void PerformMenuClick(string component, Point at, string cmd, LanralinMenuManager.MenuClickDelegate menuClickDelegate)
		{
			string parm = "";
			// The greedy match spans from the first "(" to the last ")", e.g. "Open(a(1).txt)"
			// gives command "Open" and argument "a(1).txt".
			Match match = Regex.Match(cmd, "\\((.*)\\)");
			if (match.Success)
			{
				parm = match.Groups[1].Value.Trim();
				string value = match.Groups[0].Value;
				cmd = cmd.Replace(value, "");
			}
			// Code-item methods run through the source manager and never reach the delegate; a
			// failed run is only logged.
			if (this.m_SourceCodeManager.IsMethodBelong(cmd))
			{
				if (!this.m_SourceCodeManager.InvokeMethodCode(cmd))
				{
					Lanralin.AceLogger.WriteError("Could not perform code", new object[0]);
				}
				return;
			}
			menuClickDelegate(component, cmd, parm);
		}

		/// <summary>
		/// Binds each comma-separated, trimmed symbol to the command; the first binding for a
		/// symbol wins and later ones are logged at verbose level and ignored. The command may be
		/// null when the item has no command attribute.
		/// </summary>
		private void SetSymbolCommand(string symbol, string cmd)
		{
			string[] array = symbol.Split(new char[]
			{
				','
			});
			for (int i = 0; i < array.Length; i++)
			{
				string text = array[i].Trim();
				if (!string.IsNullOrEmpty(text))
				{
					if (this.m_SymbolToCommand.ContainsKey(text))
					{
						Lanralin.Logger.WriteVerbose("Symbol {0} already exist, {1} ignored", new object[]
						{
							text,
							cmd
						});
					}
					else
					{
						this.m_SymbolToCommand[text] = cmd;
					}
				}
			}
		}

		/// <summary>
		/// Lookup uses the dictionary's default comparer, so symbols are matched case-sensitively.
		/// </summary>
		public bool TryGetSymbolCommand(string symbol, out string cmd)
		{
			return this.m_SymbolToCommand.TryGetValue(symbol, out cmd);
		}

		/// <summary>
		/// A named list of menu entries inside one control, also the unit that copy references
		/// splice in.
		/// </summary>
		private class ComponentMenuInfo
		{
			public ComponentMenuInfo()
			{
				this.Name = string.Empty;
				this.MenuInfoList = new LanralinMenuInfoList();
			}

			public string Name { get; set; }

			public LanralinMenuInfoList MenuInfoList { get; set; }
		}

		/// <summary>
		/// All components defined under one menu element, keyed by component name.
		/// </summary>
		private class ControlMenuInfo
		{
			public ControlMenuInfo()
			{
				this.Name = string.Empty;
				this.Components = new Dictionary<string, LanralinMenuManager.ComponentMenuInfo>();
			}

			public string Name { get; set; }

			public Dictionary<string, LanralinMenuManager.ComponentMenuInfo> Components { get; set; }
		}

		/// <summary>
		/// Receives the component name, the command without its parenthesised part, and that part's
		/// trimmed text.
		/// </summary>
		public delegate void MenuClickDelegate(string component, string cmd, string parm);
	}
}
