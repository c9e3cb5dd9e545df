/*
 * Keeps an ordered list of chart study areas and raises the areas' study events again as its own,
 * so callers can watch one object. Areas come from a semicolon-separated string, each segment
 * giving one area, and can be written back to that form along with their pens. Whenever items,
 * areas or a study's first parameter change, studies tied to the main item or to an item index
 * have their ITEM and CAP parameters forced to that item. Overlay item studies in the first area
 * switch between the ITEMC and ITEMCP forms, using per-symbol base rates. Each event handler
 * raises the public event first and then updates BaseStudyHelper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Easychart.Finance;
using Lanralin;
using Lanralin.Core;





namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Area index 0 is treated as the main area: percent view, item pens and AddItemToArea work
	/// only on it.
	/// </summary>
	public class StudiesManager : IEnumerable
	{
		/// <summary>
		/// Area order is the display and serialization order; pen strings and area indexes passed
		/// by callers are matched against it by position.
		/// </summary>
		private List<BaseStudyArea> m_StudiesAreas;

		/// <summary>
		/// First entry of ItemList, or null when the list is null or empty; studies that depend on
		/// the main item take their ITEM and CAP from it.
		/// </summary>
		private ItemInfo m_MainItem;
		private List<ItemInfo> m_ItemList;

		/// <summary>
		/// Picks ITEMCP over ITEMC for item overlay studies in AddItemToArea and
		/// UpdateMainAreaView.
		/// </summary>
		private bool m_PercentView;
		/// <summary>
		/// Set only while ForceSetParamValue runs in TryUpdateAceStudy; while it is true, any
		/// nested TryUpdateAceStudy call returns false at once instead of forcing the parameters
		/// again.
		/// </summary>
		private bool m_OnUpdateAceStudy;
		private FormulaPenMapperCollection m_ItemsPens;

		public BaseStudyHelper BaseStudyHelper { get; private set; }

		public StudiesManager()
			: this(null)
		{
		}

		/// <summary>
		/// Base rates keyed by symbol, kept in two tables: this one for isHist false, the next one
		/// for isHist true. The rate becomes the second argument of an ITEMCP study.
		/// </summary>
		private Dictionary<string, double> m_Item2BaseRate = new Dictionary<string, double>();
		private Dictionary<string, double> m_Item2BaseHistRate = new Dictionary<string, double>();

		/// <summary>
		/// The helper and the area list must exist before SetStudies, because it compares against
		/// AreaStudiesToString and refreshes the helper. A null string differs from the empty
		/// list's "", so it still clears the areas and runs a total refresh with no studies.
		/// </summary>
		public StudiesManager(string areasString)
		{
			BaseStudyHelper = new BaseStudyHelper();
			InitValues();
			SetStudies(areasString);
		}

		public event EventHandler DataChanged;
		public event EventHandler TotalDataChanged;
		public event StudyEventHandler NewStudy;
		public event StudyParamEventHandler StudyValueChanged;
		public event StudyEventHandler StudyRemoved;

		private void OnDataChanged()
		{
			if (DataChanged != null)
				DataChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Parameters are re-pointed before TotalDataChanged fires, so subscribers and the helper
		/// see current ITEM and CAP values. The helper then receives every study of every area,
		/// flattened in area order.
		/// </summary>
		private void OnTotalDataChanged()
		{
			UpdateStudiesItems();

			if (TotalDataChanged != null)
				TotalDataChanged(this, EventArgs.Empty);

			if(BaseStudyHelper != null)
			{
				var all = new List<BaseStudy>();
				for (var m=0; m<m_StudiesAreas.Count; ++m)
				{
					for(var l=0; l<m_StudiesAreas[m].Count; ++l)
					{
						all.Add(m_StudiesAreas[m][l]);
					}
				}
				BaseStudyHelper.TotalRefreshStudies(all);
			}
		}

		/// <summary>
		/// Forces the item parameters while SuspendEvents is set and before NewStudy is raised, so
		/// NewStudy subscribers and the helper receive the study already tied to its item.
		/// </summary>
		private void OnNewStudy(BaseStudy bs)
		{
			bs.SuspendEvents = true;
			TryUpdateAceStudy(bs);
			bs.SuspendEvents = false;

			if (NewStudy != null)
				NewStudy(this, new StudyEventArgs(bs));

			if(BaseStudyHelper != null) BaseStudyHelper.AddToRequiredTypes(bs);
		}

		/// <summary>
		/// Only a change to the first parameter of an ACE study leads to re-pointing; after that,
		/// subscribers and then the helper are told.
		/// </summary>
		private void OnStudyValueChanged(StudyParamEventArgs e)
		{
			TryUpdateAceStudy(e);

			if (StudyValueChanged != null)
				StudyValueChanged(this, e);

			if(BaseStudyHelper != null) BaseStudyHelper.ChangeRequiredTypeValue(e);
		}

		private void OnStudyRemoved(StudyEventArgs e)
		{
			if (StudyRemoved != null)
				StudyRemoved(this, e);

			if(BaseStudyHelper != null) BaseStudyHelper.RemoveFromRequiredTypes(e.Study);
		}

		/// <summary>
		/// 主图
		/// </summary>
		public static string MainStudyName { get { return "MAIN"; } }
		/// <summary>
		/// 派息
		/// </summary>
		public static string DividendStudyName { get { return "DIVIDEND"; } }
		/// <summary>
		/// 以现金方式派发的额外红利
		/// </summary>
		public static string DivsStudyName { get { return "DIVS"; } }
		/// <summary>
		/// 比较
		/// </summary>
		public static string CompareStudyName { get { return "COMPARE"; } }
		/// <summary>
		/// 叠加品种
		/// </summary>
		public static string ItemCStudyName { get { return "ITEMC"; } }
		/// <summary>
		/// 叠加品种百分比
		/// </summary>
		public static string ItemCPStudyName { get { return "ITEMCP"; } }
		/// <summary>
		/// 溢价率 (价格/原始正股价格 - 1) * 100
		/// </summary>
		public static string RateStudyName { get { return "RATES"; } }
		/// <summary>
		/// 收益率
		/// </summary>
		public static string YieldStudyName { get { return "YIELD"; } }
		/// <summary>
		/// 隐含波动率
		/// </summary>
		public static string IVStudyName { get { return "IV"; } }
		/// <summary>
		/// 扩展数据
		/// </summary>
		public static string ExtraDataStudyName { get { return "EXTRADATA"; } }
		/// <summary>
		/// 原始正股价格
		/// </summary>
		public static string OrgRateStudyName { get { return "ORGRATE"; } }

		/// <summary>
		/// 久期
		/// </summary>
		public static string DurationStudyName { get { return "DURATION"; } }

		/// <summary>
		/// 历史利差
		/// </summary>
		public static string HistSpreadStudyName { get { return "HISTSPREAD"; } }

		/// <summary>
		/// 基金净值
		/// </summary>
		public static string ValueStudyName { get { return "VALUE"; } }
		/// <summary>
		/// 基金市值
		/// </summary>
		public static string MarketValueStudyName { get { return "MARKETVALUE"; } }

		/// <summary>
		/// 市盈率
		/// </summary>
		public static string PERatioStudyName { get { return "PERATIO"; } }
		/// <summary>
		/// 市净率
		/// </summary>
		public static string PBVRatioStudyName { get { return "PBVRATIO"; } }

		/// <summary>
		/// 申购费
		/// </summary>
		public static string NavRateStudyName { get { return "NAV"; } }
		/// <summary>
		/// 赎回费
		/// </summary>
		public static string RedempRateStudyName { get { return "REDEMPRATE"; } }

		/// <summary>
		/// 聪明钱主
		/// </summary>
		public static string SmartMonyTStudyName { get { return "SMARTMONEYT"; } }
		/// <summary>
		/// 聪明钱中
		/// </summary>
		public static string SmartMonyMStudyName { get { return "SMARTMONEYM"; } }
		/// <summary>
		/// 聪明钱小
		/// </summary>
		public static string SmartMonyFStudyName { get { return "SMARTMONEYF"; } }
		/// <summary>
		/// 聪明钱成交量比率
		/// </summary>
		public static string SmartMonyPStudyName { get { return "SMARTMONEYP"; } }
		/// <summary>
		/// 聪明钱成交量额比率
		/// </summary>
		public static string SmartMonyEStudyName { get { return "SMARTMONEYE"; } }
		/// <summary>
		/// 聪明钱净成交量
		/// </summary>
		public static string SmartMonyNStudyName { get { return "SMARTMONEYN"; } }

		/// <summary>
		/// 融券余额占流通A股比例
		/// </summary>
		public static string ShortWeekBalanceNisKStudyName { get { return "SHORTNIS"; } }

		/// <summary>
		/// Gets/Sets the item list of the studies.
		/// </summary>
		public List<ItemInfo> ItemList
		{
			get { return m_ItemList; }
			// The first item becomes the main item, and every study in every area is then
			// re-pointed. With a null or empty list the main item is null, so studies that depend
			// on the main item are left unchanged.
			set
			{
				m_ItemList = value;
				if (m_ItemList != null && m_ItemList.Count > 0)
				{
					FML.ItemC.AddSymbolsName(m_ItemList.ToArray());
					m_MainItem = m_ItemList[0];
				}

				else
					m_MainItem = null;

				UpdateStudiesItems();
			}
		}

		/// <summary>
		/// Gets the area in the manager at the indicated index.
		/// </summary>
		/// <param name="Index">Index of the area</param>
		public BaseStudyArea this[int Index]
		{
			get { return m_StudiesAreas[Index]; }
		}

		/// <summary>
		/// Gets the count of areas in the studies manager.
		/// </summary>
		public int Count
		{
			get { return m_StudiesAreas.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return m_StudiesAreas.GetEnumerator();
		}

		/// <summary>
		/// Stores the flag and rewrites the main area's overlay studies with historical or live
		/// base rates, as chosen by isHist.
		/// </summary>
		public void SetPercentView(bool isPerc, bool isHist=true)
		{
			m_PercentView = isPerc;
			UpdateMainAreaView(isHist);
		}

		public void SetItemBaseRate(Item item, double d, bool isHist=true)
		{
			if (item == null)
				return;

			SetItemBaseRate(item.Symbol, d, isHist);
		}

		/// <summary>
		/// Overwrites any rate already stored for the symbol; a null symbol throws from Dictionary.
		/// </summary>
		public void SetItemBaseRate(string symbol, double d, bool isHist=true)
		{
			if(isHist) m_Item2BaseHistRate[symbol] = d;
			else m_Item2BaseRate[symbol] = d;
		}

		/// <summary>
		/// d is NaN when item is null; on a missed lookup, TryGetValue leaves it 0.
		/// </summary>
		public bool TryGetItemBaseRate(Item item, out double d, bool isHist = true)
		{
			d = double.NaN;
			if (item == null)
				return false;

			return TryGetItemBaseRate(item.Symbol, out d, isHist);
		}

		public bool TryGetItemBaseRate(string symbol, out double d, bool isHist=true)
		{
			if(isHist) return m_Item2BaseHistRate.TryGetValue(symbol, out d);
			return m_Item2BaseRate.TryGetValue(symbol, out d);
		}
		
		/// <summary>
		/// Clears only the table chosen by isHist; the other one keeps its rates.
		/// </summary>
		public void ResetBaseRates(bool isHist=true)
		{
			if(isHist) m_Item2BaseHistRate.Clear();
			else m_Item2BaseRate.Clear();
		}

		//--------------------------------------------------
		private void InitValues()
		{
			m_StudiesAreas = new List<BaseStudyArea>();
		}

		/// <summary>
		/// Every area gets the manager's handlers as it is added, so its events come back up
		/// through this class.
		/// </summary>
		private void AddNewAreaToList(BaseStudyArea bsa)
		{
			m_StudiesAreas.Add(bsa);

			AddStudyAreaEvents(bsa);
		}

		/// <summary>
		/// Empty segments still make areas: "MAIN;;VOL" splits into three parts and builds three
		/// areas, the middle one from "".
		/// </summary>
		private void BuildAreas(string areasString)
		{
			m_StudiesAreas.Clear();
			string[] studyAreas = areasString.Split(';');

			for (int i = 0; i < studyAreas.GetLength(0); i++)
				AddNewAreaToList(new BaseStudyArea(studyAreas[i]));
		}

		/// <summary>
		/// PropertyChanged and DataChanged on an area both end in the manager's DataChanged event.
		/// </summary>
		private void AddStudyAreaEvents(BaseStudyArea bsa)
		{
			bsa.PropertyChanged += AreaDataChanged;
			bsa.DataChanged += AreaDataChanged;
			bsa.NewStudy += AddNewStudy;
			bsa.StudyRemoved += RemoveStudy;
			bsa.StudyValueChanged += ItemValueChanged;
		}

		private void ItemValueChanged(object sender, StudyParamEventArgs e)
		{
			OnStudyValueChanged(e);
			OnDataChanged();
		}

		/// <summary>
		/// After any removal, each area is checked, and one left with no studies is removed before
		/// StudyRemoved is raised.
		/// </summary>
		private void RemoveStudy(object sender, StudyEventArgs e)
		{
			for (int i = 0; i < m_StudiesAreas.Count; i++)
				TryCleanEmptyArea(i);

			OnStudyRemoved(e);
			OnDataChanged();
		}

		/// <summary>
		/// A null argument is passed on as a null study.
		/// </summary>
		private void AddNewStudy(object sender, StudyEventArgs e)
		{
			BaseStudy bs = null;

			if (e != null)
				bs = e.Study;

			OnNewStudy(bs);
			OnDataChanged();
		}

		private void AreaDataChanged(object sender, EventArgs e)
		{
			OnDataChanged();
		}

		/// <summary>
		/// Any exception, such as a bad index, gives false instead of propagating.
		/// </summary>
		private bool TryCleanEmptyArea(int areaIdx)
		{
			try
			{
				if (m_StudiesAreas[areaIdx].Count == 0)
					return RemoveStudyArea(areaIdx);
			}
			catch
			{
				return false;
			}

			return false;
		}

		/// <summary>
		/// Continues only for an ACE study with at least one parameter, when the changed parameter
		/// has the same name as its first one.
		/// </summary>
		private bool TryUpdateAceStudy(StudyParamEventArgs e)
		{
			if (e.Study == null ||
				!e.Study.IsAceStudy ||
				e.Param == null ||
				e.Study.Params.Count==0)
				return false;

			if (e.Study.Params[0].Name != e.Param.Name)
				return false;
			
			return TryUpdateAceStudy(e.Study);
		}

		/// <summary>
		/// Only area 0 is examined. Studies that need rewriting are replaced in place, and one
		/// total refresh runs if at least one changed.
		/// </summary>
		public void UpdateMainAreaView(bool isHist=true)
		{
			bool showPercent = m_PercentView;

			if (m_StudiesAreas.Count == 0)
				return;

			BaseStudyArea bsa = m_StudiesAreas[0];
			bool isChanged = false;
			for (int i = 0; i < bsa.Count; i++)
			{
				BaseStudy fixedBs;
				if (UpdateMainAreaView(bsa[i], showPercent, isHist, out fixedBs))
				{
					bsa.ReplaceStudyAtIndex(i, fixedBs);
					isChanged = true;
				}
			}

			if (isChanged)
				OnTotalDataChanged();
		}

		/// <summary>
		/// ITEMCP contains ITEMC, so isDupItemC is true for percent studies. ITEMC with percent off
		/// is left alone; ITEMCP with percent off becomes ITEMC(sym); with percent on, both become
		/// ITEMCP(sym,rate). A missing or NaN rate gives 0, for example "ITEMCP(X,0)", and a rate
		/// of 1.5 gives "ITEMCP(X,1.5)" with an invariant decimal point. The result is true only
		/// when the rebuilt study string differs, so an unchanged rate causes no replacement. It is
		/// false when ItemList was never set.
		/// </summary>
		private bool UpdateMainAreaView(BaseStudy bs, bool showPercent, bool isHist, out BaseStudy fixedBs)
		{
			fixedBs = null;
			if (bs == null || m_ItemList == null)
				return false;

			string name = bs.Name.ToUpper();
			bool isDupItemC = name.Contains(ItemCPStudyName);

			if (!name.Contains(ItemCStudyName) && !isDupItemC)
				return false;

			if (!isDupItemC && !showPercent)
				return false;

			string symbol = bs.GetParamValue(0);

			var newName = StudiesManager.ItemCStudyName;
			var newVals = "";
			if (showPercent)
			{
				newName = StudiesManager.ItemCPStudyName;

				double d;
				if (!TryGetItemBaseRate(symbol, out d, isHist) || double.IsNaN(d))
					d = 0.0;

				newVals = d.ToString(System.Globalization.CultureInfo.InvariantCulture);
			}
			var newStudy = $"{newName}({symbol})";
			if(!string.IsNullOrEmpty(newVals))
			{
				newStudy = $"{newName}({symbol},{newVals})";
			}
			fixedBs = new BaseStudy(newStudy);

			return bs.StudyString() != fixedBs.StudyString();
		}

		/// <summary>
		/// Skips studies that neither depend on the main item nor name an item index above 0. An
		/// in-range index selects that item; an out-of-range one falls back to the main item. For
		/// example, index 2 with three items uses item 2, and with two items it uses the main item.
		/// The CAP call comes first in its &amp;&amp; so it always runs, and the result is true
		/// only if both ITEM and CAP were set.
		/// </summary>
		private bool TryUpdateAceStudy(BaseStudy bs)
		{
			if (m_OnUpdateAceStudy || bs == null || m_ItemList == null || (!bs.IsDependOnMain && bs.DependOnItemAtIndex <= 0))
				return false;

			bool updated = false;
			ItemInfo item = m_MainItem;
			int dependId = bs.DependOnItemAtIndex;

			if (!bs.IsDependOnMain && dependId >= 0 && dependId < m_ItemList.Count)
				item = m_ItemList[dependId];

			if (item != null)
			{
				m_OnUpdateAceStudy = true;
				updated = bs.ForceSetParamValue("ITEM", item.Symbol);
				updated = bs.ForceSetParamValue("CAP", item.Name) && updated;
				m_OnUpdateAceStudy = false;
			}

			return updated;
		}

		private void UpdateStudiesItems()
		{
			for (int i = 0; i < m_StudiesAreas.Count; i++)
			{
				BaseStudyArea bsa = m_StudiesAreas[i];
				for (int j = 0; j < bsa.Count; j++)
					TryUpdateAceStudy(bsa[j]);
			}
		}


		/// <summary>
		/// The pens of each area are added to one collection in area order.
		/// </summary>
		public FormulaPenMapperCollection GetPens()
		{
            FormulaPenMapperCollection coll = new FormulaPenMapperCollection();
			for (int i = 0; i < m_StudiesAreas.Count; i++)
				coll.Add(m_StudiesAreas[i].GetPens());

			return coll;
		}

		public void ResetItemPens()
		{
			if (m_StudiesAreas.Count == 0)
				return;

			m_StudiesAreas[0].ResetItemPens();
		}

		/// <summary>
		/// Does nothing when the string equals the current serialization, which leaves out hidden
		/// and empty areas. A null or empty string leaves no areas. TotalDataChanged is raised
		/// before DataChanged.
		/// </summary>
		public void SetStudies(string areasString)
		{
			if (areasString == AreaStudiesToString())
				return;

			m_StudiesAreas.Clear();

			if (!string.IsNullOrEmpty(areasString))
				BuildAreas(areasString);

			OnTotalDataChanged();
			OnDataChanged();
		}

		public static BaseStudy GetBaseStudy(string fullStudyName)
		{
			return new BaseStudy(fullStudyName);
		}

		/// <summary>
		/// Only the upper bound is checked; a negative index throws.
		/// </summary>
		public BaseStudy GetExistStudy(int areaIdx, string fullStudyName)
		{
			if (areaIdx >= m_StudiesAreas.Count)
				return null;

			return m_StudiesAreas[areaIdx].GetStudy(fullStudyName);
		}

		/// <summary>
		/// Returns -1 when no area holds the study.
		/// </summary>
		public int GetStudyAreaIndex(BaseStudy bs)
		{
			for (int i = 0; i < m_StudiesAreas.Count; ++i)
			{
				if (m_StudiesAreas[i].StudyExist(bs))
					return i;
			}

			return -1;
		}

		/// <summary>
		/// The area is registered before the study is added, so the area's NewStudy event reaches
		/// the manager and the study gets re-pointed.
		/// </summary>
		public BaseStudy AddNewStudyArea(string fullStudyName)
		{
			BaseStudyArea bsa = new BaseStudyArea();
			AddNewAreaToList(bsa);

			return bsa.AddStudy(fullStudyName);
		}

		/// <summary>
		/// Of the AddNewStudyArea overloads, only this one raises DataChanged itself.
		/// </summary>
		public void AddNewStudyArea(BaseStudyArea bsa)
		{
			AddNewAreaToList(bsa);
			OnDataChanged();
		}

		public void AddNewStudyArea(BaseStudy bs)
		{
			BaseStudyArea bsa = new BaseStudyArea();
			AddNewAreaToList(bsa);
			bsa.AddStudy(bs);
		}

		/// <summary>
		/// An index outside the current areas appends the new area at the end.
		/// </summary>
		public void AddNewStudyArea(int recommendIndex, BaseStudy bs)
		{
			if (recommendIndex >= 0 && recommendIndex < m_StudiesAreas.Count)
			{
                BaseStudyArea bsa = new BaseStudyArea();
				m_StudiesAreas.Insert(recommendIndex, bsa);
				AddStudyAreaEvents(bsa);
				bsa.AddStudy(bs);
			}
			else
				AddNewStudyArea(bs);
		}

		public BaseStudy AddStudyToArea(int areaIdx, string studyFullName)
		{
			if (areaIdx >= m_StudiesAreas.Count)
				return null;

			return m_StudiesAreas[areaIdx].AddStudy(studyFullName);
		}

		public BaseStudy AddStudyToArea(int areaIdx, BaseStudy bs)
		{
			if (areaIdx >= m_StudiesAreas.Count)
				return null;

			return m_StudiesAreas[areaIdx].AddStudy(bs);
		}

		/// <summary>
		/// The study is ITEMC(sym) or ITEMCP(sym), chosen by the percent view; the ITEMCP form has
		/// no rate until UpdateMainAreaView rebuilds it with the stored rate.
		/// </summary>
		public BaseStudy AddItemToArea(int areaIndex, Item item)
		{
			if (item == null)
				return null;

			var studyName = ItemCStudyName;

			if (m_PercentView)
				studyName = ItemCPStudyName;

			var bs = new BaseStudy($"{studyName}({item.Symbol})");
			return AddStudyToArea(0, bs);
		}

		public bool RemoveItemAtArea(int areaIdx, Item item)
		{
			if (areaIdx >= m_StudiesAreas.Count)
				return false;

			if (item == null)
				return false;

			// -1 means the area has no study for this item.
			var index = m_StudiesAreas[areaIdx].ItemStudyIndex(item);
			if (index != -1)
			{
				m_StudiesAreas[areaIdx].RemoveStudy(index);
				return true;
			}

			return false;
		}

		public bool RemoveItemStudies(int areaIdx)
		{
			if (areaIdx >= m_StudiesAreas.Count)
				return false;

			return m_StudiesAreas[areaIdx].RemoveItemStudies();
		}

		public BaseStudy InsertStudyAtArea(int areaIdx, int index, string studyFullName)
		{
			if (areaIdx >= m_StudiesAreas.Count)
				return null;

			return m_StudiesAreas[areaIdx].InsertStudyAt(index, studyFullName);
		}

		/// <summary>
		/// An out-of-range index is logged and gives false; DataChanged is raised only after a
		/// successful removal.
		/// </summary>
		public bool RemoveStudyArea(int areaIdx)
		{
			try
			{
				m_StudiesAreas.RemoveAt(areaIdx);
			}
			catch (ArgumentOutOfRangeException e)
			{
				Logger.WriteVerbose("StudiesManager.RemoveStudyArea: " + e.Message);
				return false;
			}

			OnDataChanged();
			return true;
		}

		public bool RemoveStudyAtArea(int areaIdx, string studyFullName)
		{
			if (areaIdx >= m_StudiesAreas.Count)
				return false;

			return m_StudiesAreas[areaIdx].RemoveStudy(studyFullName);
		}

		public bool RemoveStudyAtArea(int areaIdx, BaseStudy bs)
		{
			if (areaIdx >= m_StudiesAreas.Count)
				return false;

			int idx = m_StudiesAreas[areaIdx].StudyIndex(bs);
			return RemoveStudyAtArea(areaIdx, idx);
		}

		public bool RemoveStudyAtArea(int areaIdx, int studyIdx)
		{
			if (areaIdx >= m_StudiesAreas.Count)
				return false;

			return m_StudiesAreas[areaIdx].RemoveStudy(studyIdx);
		}

		/// <summary>
		/// Removes the study only from the first area that contains it.
		/// </summary>
		public bool RemoveStudy(BaseStudy bs)
		{
			for (int i = 0; i < m_StudiesAreas.Count; ++i)
			{
				if (m_StudiesAreas[i].StudyExist(bs))
					return m_StudiesAreas[i].RemoveStudy(bs);
			}

			return false;
		}

		public bool StudyExist(BaseStudy bs)
		{
			if (bs == null)
				return false;

			for (int i = 0; i < m_StudiesAreas.Count; ++i)
			{
				if (m_StudiesAreas[i].StudyExist(bs))
					return true;
			}

			return false;
		}

		public bool ItemExist(int areaIdx, Item item)
		{
			if (areaIdx >= m_StudiesAreas.Count)
				return false;

			return m_StudiesAreas[areaIdx].ItemExist(item);
		}

		public bool HasCompareStudy(int areaIdx)
		{
			if (areaIdx >= m_StudiesAreas.Count)
				return false;

			return m_StudiesAreas[areaIdx].HasCompareStudy();
		}

		/// <summary>
		/// Hidden and empty areas are skipped, and separators go only between the areas that are
		/// included. With three areas where the second is hidden, the result is "a;c".
		/// </summary>
		public string AreaStudiesToString()
		{
			bool isFirst = true;
			string areasStringRepresentation = "";

			for (int i = 0; i < m_StudiesAreas.Count; i++)
			{
				if (m_StudiesAreas[i].Visible && !m_StudiesAreas[i].IsEmptyArea)
				{
					if (!isFirst)
						areasStringRepresentation += ";";

					areasStringRepresentation += m_StudiesAreas[i].StudiesToString();
					isFirst = false;
				}
			}

			return areasStringRepresentation;
		}

		/// <summary>
		/// Every area is written, even hidden or empty ones, so segment i always belongs to area i,
		/// as StringToAreasPens expects.
		/// </summary>
		public string AreasPensToString()
		{
			bool isFirst = true;
			string areasStringRepresentation = "";

			for (int i = 0; i < m_StudiesAreas.Count; i++)
			{
				if (!isFirst)
					areasStringRepresentation += ";";

				areasStringRepresentation += m_StudiesAreas[i].StudiesPensToString();
				isFirst = false;
			}

			return areasStringRepresentation;
		}

		public void ResetPens()
		{
			for (int i = 0; i < m_StudiesAreas.Count; i++)
				m_StudiesAreas[i].ResetPens();
		}

		/// <summary>
		/// Null or empty resets all pens. Otherwise segments are applied by position up to the
		/// shorter of the two counts, so extra segments or extra areas are left unchanged.
		/// </summary>
		public void StringToAreasPens(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				ResetPens();
				return;
			}
			string[] areaPens = s.Split(';');

			for (int i = 0; i < areaPens.Length && i < m_StudiesAreas.Count; i++)
				m_StudiesAreas[i].StringToStudiesPens(areaPens[i]);
		}
	}


	//##################################################
	/// <summary>
	/// Argument class for a study event.
	/// </summary>
	public class StudyEventArgs
	{
		private BaseStudy m_bs;

		/// <summary>
		/// Constructor of the that event argument class accepting the
		/// study of the event.
		/// </summary>
		/// <param name="bs">Study of the event.</param>
		public StudyEventArgs(BaseStudy bs)
		{
			m_bs = bs;
		}

		/// <summary>
		/// Study of the event.
		/// </summary>
		public BaseStudy Study { get { return m_bs; } }
	}
	//##################################################
	/// <summary>
	/// Argument class for a study param event.
	/// </summary>
	public class StudyParamEventArgs
	{
		/// <summary>
		/// Parameter of the event.
		/// </summary>
		public FormulaParam Param { get; private set; }
		/// <summary>
		/// Old value of the parameter of the event.
		/// </summary>
		public string OldValue { get; private set; }
		/// <summary>
		/// The study of the param event.
		/// </summary>
		public BaseStudy Study { get; private set; }

		/// <summary>
		/// Constructor of the that event argument class accepting the param
		/// and oldValue of the event.
		/// </summary>
		/// <param name="bs">Study of the event.</param>
		/// <param name="param">Parameter of the event</param>
		/// <param name="oldVal">Old value of the parameter.</param>
		public StudyParamEventArgs(BaseStudy bs, FormulaParam param, string oldVal)
		{
			// OldValue keeps the parameter's value from before the change; Param carries the
			// parameter itself.
			Param = param;
			OldValue = oldVal;
			Study = bs;
		}
	}
}
