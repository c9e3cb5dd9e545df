/*
 * Keeps the ordered studies of one chart area and converts them to and from a string of study
 * strings joined by '#'. Every study that enters the list through the list helpers gets its
 * PropertyChanged and ValueChanged hooked, and the area re-raises them as its own events followed
 * by DataChanged, so listeners can watch the area alone. Two studies count as the same when their
 * study strings match, except item-compare studies, which match by the symbol in their first
 * parameter; this one test drives duplicate rejection, lookups and removal by name. Pen colours
 * are serialized separately, one '#' part per study in list order, and a symbol-keyed cache lets
 * GetPens hand earlier pens back to an item-compare study for the same symbol.
 */
using System;
using System.Collections.Generic;
using Easychart.Finance;

namespace Solvelin.Ace.UI;

///بيانات عن بلوك من الدراسات
///فالاصل ان كل بلوك يكون في بلوك خاص به، ولكن للتوافق مع الاصدارات السابقة التي كانت تستخدم
///نوعين من الدراسات STUDY1 و STUDY2 , قمت بعمل مثيل عام لكل مجموعة من الدراسات 
public class BaseStudyArea : System.Collections.IEnumerable
{
    #region used variables

    /// <summary>
    /// Returned by the index lookups when no study matches.
    /// </summary>
    private const int IdxNull = -1;
    private bool m_Visible = true;
    private List<BaseStudy> m_Studies;
    /// <summary>
    /// Pens per item-compare symbol, written and read only by GetPens. It outlives the studies, so
    /// a study added later for the same symbol gets the earlier pens back; only ResetItemPens and
    /// ResetPens clear it.
    /// </summary>
    private Dictionary<string, PenMapperList> m_ItemsPens = new Dictionary<string, PenMapperList>();

    #endregion

    #region Constructor

    public BaseStudyArea() : this(null) { }

    public BaseStudyArea(string AreaString)
    {
        InitValues();
        // A null or empty string leaves the area with no studies.
        if (!string.IsNullOrEmpty(AreaString))
        {
            BuildStudies(AreaString);
        }
    }

    #endregion

    #region Events

    /// <summary>
    /// Raised when Visible changes and whenever any study raises its own PropertyChanged.
    /// </summary>
    public event EventHandler PropertyChanged;

    /// <summary>
    /// Raised after each add, insert and remove and after every study property or value change; a
    /// Visible change or ReplaceStudyAtIndex does not raise it.
    /// </summary>
    public event EventHandler DataChanged;

    public event StudyEventHandler NewStudy;

    public event StudyEventHandler StudyRemoved;

    public event StudyParamEventHandler StudyValueChanged;

    #endregion

    #region Event raisers

    private void OnPropertyChanged()
    {
        if (PropertyChanged != null)
        {
            PropertyChanged(this, EventArgs.Empty);
        }
    }

    private void OnDataChanged()
    {
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnNewStudy(BaseStudy bs)
    {
        if (NewStudy != null)
        {
            NewStudy(this, new StudyEventArgs(bs));
        }
    }

    private void OnStudyRemoved(BaseStudy bs)
    {
        if (StudyRemoved != null)
        {
            StudyRemoved(this, new StudyEventArgs(bs));
        }
    }

    private void OnStudyValueChanged(StudyParamEventArgs e)
    {
        if (StudyValueChanged != null)
        {
            StudyValueChanged(this, e);
        }
    }

    #endregion

    #region study event handlers

    private void ItemValueChanged(object sender, StudyParamEventArgs e)
    {
        OnStudyValueChanged(e);
        //property(Values) change is the same as whole data(Studies) change
        OnDataChanged();
    }

    private void ItemPropertyChanged(object sender, EventArgs e)
    {
        OnPropertyChanged();
        //property(other than Values) change is the same as whole data(Studies) change
        OnDataChanged();
    }

    #endregion

    private void InitValues()
    {
        m_Studies = new List<BaseStudy>();
    }

    private void AddNewStudyToList(BaseStudy bs)
    {
        m_Studies.Add(bs);
        AddStudyEvents(bs);
    }

    private bool InsertStudyToList(int index, BaseStudy bs)
    {
        try
        {
            // Insert throws for an index below zero or above Count; the catch turns that into
            // false with nothing added and no events raised.
            m_Studies.Insert(index, bs);
            AddStudyEvents(bs);
            return true;
        }
        catch { return false; }
    }

    public bool ReplaceStudyAtIndex(int index, BaseStudy bs)
    {
        try
        {
            // The old study's pens move to the replacement so the colours at this slot stay the
            // same. No area events are raised, and an index out of range returns false.
            BaseStudy oldbs = m_Studies[index];
            if (oldbs != null && oldbs.Pens != null)
            {
                bs.Pens = oldbs.Pens;
            }
            m_Studies[index] = bs;
            AddStudyEvents(bs);
            return true;
        }
        catch { return false; }
    }

    private void BuildStudies(string AreaString)
    {
        m_Studies.Clear();

        // Each '#' part is one study string, for example "X(5)#Y(3,2)!".
        string[] all = AreaString.Split('#');


        for (int i = 0; i < all.GetLength(0); i++)
        {
            BaseStudy bs = new BaseStudy(all[i]);
            // Duplicates are dropped without notice, so "X(5)#X(5)#Y" gives two studies. A name
            // the library cannot resolve still becomes a study, flagged IsError. No events are
            // raised while building.
            if (!StudyExist(bs))
            {
                AddNewStudyToList(bs);
            }
        }
    }

    private void AddStudyEvents(BaseStudy bs)
    {
        bs.ValueChanged += ItemValueChanged;
        bs.PropertyChanged += ItemPropertyChanged;
    }

    public BaseStudy this[int Index] => m_Studies[Index];

    public int Count => m_Studies.Count;

    public System.Collections.IEnumerator GetEnumerator()
    {
        return m_Studies.GetEnumerator();
    }

    public bool IsEmptyArea
    {
        get
        {
            // True when no visible study adds text, for example an empty area or one whose studies
            // are all hidden.
            return StudiesToString() == string.Empty;
        }
    }

    /// <summary>
    /// يدلل هل هذا البلوك ظاهر ام لا
    /// ويفيد في اخفاء واظهار البلوكات اعادة ترتيب البلوكات
    /// </summary>
    public bool Visible
    {
        get { return m_Visible; }
        set
        {
            if (m_Visible == value)
            {
                return;
            }

            m_Visible = value;
            // Only PropertyChanged is raised here, not DataChanged.
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// اعادة تهيئة اقلام الدراسات خاصة بالعنصر
    /// </summary>
    public void ResetItemPens()
    {
        m_ItemsPens = new Dictionary<string, PenMapperList>();
    }

    /// <summary>
    /// أعادة مجموعة الأقلام المستخدمة في هذا البلوك
    /// </summary>
    public PenMapperPackage GetPens()
    {
        PenMapperPackage pm = new PenMapperPackage();
        for (int i = 0; i < m_Studies.Count; i++)
        {
            // For an item-compare study the first parameter is the symbol; pens cached for that
            // symbol replace the study's own, and the study's pens are cached back only when the
            // first pen is set, so an unset list never overwrites stored colours.
            if (m_Studies[i].Name.ToUpper().Contains(StudiesManager.ItemCStudyName))
            {
                string symbol = this[i].GetParamValue(0);
                if (m_ItemsPens.TryGetValue(symbol, out PenMapperList pens) && pens != null)
                {
                    m_Studies[i].Pens = pens;
                }

                PenMapperList ppens = (PenMapperList)m_Studies[i].Pens.Clone();
                if (ppens.Count > 0 && ppens[0] != null)
                {
                    m_ItemsPens[symbol] = ppens;
                }
            }

            // The package gets an entry only for studies whose Pens is not null, so such a study
            // shifts the later entries away from their study indices.
            if (m_Studies[i].Pens != null)
            {
                PenMapperList penmap = (PenMapperList)m_Studies[i].Pens.Clone();
                pm.Add(penmap);
            }
        }

        return pm;
    }

    /// <summary>
    /// البحث عن دراسة وفي حالة نجاح البحث، يعاد كائن الدراسة
    /// </summary>
    public BaseStudy GetStudy(string studyFullName)
    {
        // Uppercased to match the uppercased strings AddStudy and InsertStudyAt build from.
        int idx = StudyIndex(studyFullName.ToUpper());
        if (idx == IdxNull)
        {
            return null;
        }

        return m_Studies[idx];
    }

    /// <summary>
    /// البحث عن مكان الدراسة في هذا البلوك
    /// </summary>
    public int StudyIndex(string studyFullName)
    {
        // A temporary study parsed the same way makes the search compare normalized forms,
        // including the "!" second-axis suffix.
        BaseStudy bs = new BaseStudy(studyFullName);
        return StudyIndex(bs);
    }

    /// <summary>
    /// يطابق دراستين
    /// </summary>
    public static bool EqualStudies(BaseStudy bs1, BaseStudy bs2)
    {
        if (bs1 == null || bs2 == null)
        {
            return false;
        }

        // Two item-compare studies are equal when their symbols match, whatever their other
        // parameters or axis.
        if (bs1.Name.ToUpper().Contains(StudiesManager.ItemCStudyName) && bs2.Name.ToUpper().Contains(StudiesManager.ItemCStudyName))
        {
            return bs1.GetParamValue(0) == bs2.GetParamValue(0);
        }

        // Otherwise name, parameter values in order and the "!" suffix must all match, so NAME(10)
        // and NAME(10)! are different studies.
        return bs1.StudyString() == bs2.StudyString();
    }

    /// <summary>
    /// البحث عن دراسة في هذا البلوك
    /// </summary>
    public int StudyIndex(BaseStudy bs)
    {
        int idx = IdxNull;

        if (bs == null)
        {
            return idx;
        }

        for (int i = 0; i < m_Studies.Count; i++)
        {
            if (EqualStudies(bs, m_Studies[i]))
            {
                idx = i;
                // The first match wins.
                break;
            }
        }

        return idx;
    }

    public bool ItemExist(Lanralin.Core.Item item)
    {
        return ItemStudyIndex(item) != IdxNull;
    }

    public int ItemStudyIndex(Lanralin.Core.Item item)
    {
        if (item == null)
        {
            return IdxNull;
        }

        for (int i = 0; i < Count; i++)
        {
            if (this[i].Name.ToUpper().Contains(StudiesManager.ItemCStudyName))
            {
                // The symbol is compared to the first parameter with exact, case-sensitive string
                // equality.
                if (item.Symbol == this[i].GetParamValue(0))
                {
                    return i;
                }
            }
        }
        return IdxNull;
    }

    public bool HasCompareStudy()
    {
        for (int i = 0; i < Count; i++)
        {
            string studyName = this[i].Name.ToUpper();
            // Studies matching the ItemCP name also count here, unlike in the other item checks.
            if (studyName.Contains(StudiesManager.ItemCStudyName) || studyName.Contains(StudiesManager.ItemCPStudyName))
            {
                return true;
            }
        }

        return false;
    }

    public bool RemoveItemStudies()
    {
        bool isFound = false;
        for (int i = 0; i < Count; i++)
        {
            if (this[i].Name.ToUpper().Contains(StudiesManager.ItemCStudyName))
            {
                if (RemoveStudy(i))
                {
                    // Removal shifts the next study into slot i, so the index steps back to check
                    // that slot as well.
                    i--;
                }
                isFound = true;
            }
        }

        return isFound;
    }

    /// <summary>
    /// فحص وجود دراسة في هذا البلوك
    /// </summary>
    /// <param name="bs">دراسة</param>
    public bool StudyExist(BaseStudy bs)
    {
        if (bs == null)
        {
            return false;
        }

        for (int i = 0; i < m_Studies.Count; i++)
        {
            if (EqualStudies(bs, m_Studies[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// اضافة دراسة جديدة في البلوك
    /// </summary>
    /// <param name="studyFullName0">السلسلة التي تدل على الدراسة مع قيم المعاملات</param>
    public BaseStudy AddStudy(string studyFullName0)
    {
        BaseStudy bs = new BaseStudy(studyFullName0.ToUpper());
        // On a duplicate, a variant with a free Int parameter value is tried and replaces bs
        // through out; when none exists the add is refused with null.
        if (StudyExist(bs) && !TryGetStydyNotExistParams(bs, out bs))
        {
            return null;
        }

        AddNewStudyToList(bs);
        OnNewStudy(bs);
        OnDataChanged();
        return bs;
    }

    /// <summary>
    /// اضافة دراسة جديدة في البلوك
    /// </summary>
    /// <param name="bs">وصف الدراسة</param>
    public BaseStudy AddStudy(BaseStudy bs)
    {
        if (StudyExist(bs) && !TryGetStydyNotExistParams(bs, out bs))
        {
            return null;
        }

        AddNewStudyToList(bs);
        OnNewStudy(bs);
        OnDataChanged();

        return bs;
    }

    /// <summary>
    /// إضافة دراسة في مكان محدد في البلوك، اي ان الدراسات ترتب باي محتوى آخر
    /// </summary>
    /// <param name="index">مكان الادراج</param>
    /// <param name="studyFullName0">السلسلة التي تدل على الدراسة</param>
    public BaseStudy InsertStudyAt(int index, string studyFullName0)
    {
        BaseStudy bs = new BaseStudy(studyFullName0.ToUpper());
        if (StudyExist(bs) && !TryGetStydyNotExistParams(bs, out bs))
        {
            return null;
        }

        if (!InsertStudyToList(index, bs))
        {
            return null;
        }

        OnNewStudy(bs);
        OnDataChanged();

        return bs;
    }

    private bool TryGetStydyNotExistParams(BaseStudy orgbs, out BaseStudy outBs)
    {
        outBs = null;
        // Parameterless studies and Ace studies are never varied.
        if (orgbs.Params.Count == 0 || orgbs.IsAceStudy)
        {
            return false;
        }

        bool isFound = false;
        // Rebuilt from Name, which never ends in "!", so the variant starts from the formula's
        // default parameters and sits on the main axis.
        BaseStudy bs = new BaseStudy(orgbs.Name);
        for (int i = 0; i < bs.Params.Count; i++)
        {
            if (bs.Params[i].ParamType == FormulaParamType.Int)
            {
                if (!double.TryParse(bs.Params[i].Value, out _) ||
                    !double.TryParse(bs.Params[i].MinValue, out double minValue) ||
                    !double.TryParse(bs.Params[i].MaxValue, out double maxValue))
                {
                    return false;
                }

                // Tries each value from min up to but not including max. With min 1, max 5 and
                // studies at 1 and 2, it tries 1 and 2, finds 3 free and stops, leaving later
                // parameters at their defaults. A non-numeric value or bound ends the search with
                // false.
                for (double idx = minValue; idx < maxValue && !isFound; idx++)
                {
                    bs.Params[i].Value = idx.ToString();
                    isFound = !StudyExist(bs);
                }
            }
        }

        if (!isFound)
        {
            return false;
        }
        outBs = bs;

        return true;
    }

    /// <summary>
    /// ازالة دراسة من البلوك
    /// </summary>
    /// <param name="fullStudyName">اسم الدراسة الكامل مع قيم المعاملات</param>
    public bool RemoveStudy(string fullStudyName)
    {
        int idx = StudyIndex(fullStudyName.ToUpper());
        if (idx == IdxNull)
        {
            return false;
        }
        // idx came from a successful lookup, so its result is not checked.
        RemoveStudy(idx);

        return true;
    }

    /// <summary>
    /// ازالة دراسة من البلوك
    /// </summary>
    /// <param name="studyIdx">ترتيب الدراسة في البلوك</param>
    public bool RemoveStudy(int studyIdx)
    {
        try
        {
            BaseStudy bs = m_Studies[studyIdx];
            m_Studies.RemoveAt(studyIdx);
            // StudyRemoved fires after the list change, so handlers see the area without the
            // study.
            OnStudyRemoved(bs);
            OnDataChanged();

            return true;
        }
        catch (ArgumentOutOfRangeException e)
        {
            Lanralin.Logger.WriteVerbose("BaseStudyArea.RemoveStudy: " + e.Message);
            return false;
        }
    }

    public bool RemoveStudy(BaseStudy bs)
    {
        try
        {
            m_Studies.Remove(bs);
        }
        catch (ArgumentOutOfRangeException e)
        {
            Lanralin.Logger.WriteVerbose("BaseStudyArea.RemoveStudy: " + e.Message);
            return false;
        }

        OnStudyRemoved(bs);
        OnDataChanged();

        return true;
    }


    /// <summary>
    /// إعادة وصف للبلوك
    /// </summary>
    public string StudiesToString()
    {
        bool isFirstAdd = true;
        string AreaName = "";

        for (int i = 0; i < m_Studies.Count; i++)
        {
            // Hidden studies are left out, so the string holds only visible studies.
            if (m_Studies[i].Visible)
            {
                if (!isFirstAdd)
                {
                    AreaName += "#";
                }

                AreaName += m_Studies[i].StudyString();
                isFirstAdd = false;
            }
        }

        return AreaName;
    }

    /// <summary>
    /// إعادة وصف لاقلام البلوك
    /// </summary>
    public string StudiesPensToString()
    {
        bool isFirstAdd = true;
        string ret = "";

        // Every study, hidden ones included, gets a part; two studies with pens c1, c2 and none
        // give "c1&c2#".
        for (int i = 0; i < m_Studies.Count; i++)
        {
            if (!isFirstAdd)
            {
                ret += "#";
            }

            ret += m_Studies[i].StudyPensString();
            isFirstAdd = false;
        }

        return ret;
    }

    /// <summary>
    /// اعادة الاقلام الى مجموعة الاقلام المشتقة لهذا البلوك
    /// </summary>
    public void ResetPens()
    {
        ResetItemPens();
        for (int i = 0; i < m_Studies.Count; i++)
        {
            // Each study sets its pen slots to null and keeps their count.
            m_Studies[i].ResetPens();
        }
    }
    /// <summary>
    /// تحويل سلسلة الاقلام الى اقلام وتعيينها الى دراسات هذا البلوك
    /// </summary>
    /// <param name="s">سلسلة الاقلام</param>
    public void StringToStudiesPens(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            ResetPens();
            return;
        }

        string[] PensStrings = s.Split('#');

        // Parts are matched to studies by position in the full list; extra parts are ignored and
        // studies past the last part keep their pens.
        for (int i = 0; i < PensStrings.Length && i < m_Studies.Count; i++)
        {
            m_Studies[i].StringToStudyPens(PensStrings[i]);
        }
    }
}
