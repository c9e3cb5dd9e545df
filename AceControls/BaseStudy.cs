using System;
using System.Collections.Generic;
using System.Drawing;
using Easychart.Finance;

namespace Solvelin.Ace.UI;

/// <summary>
/// يصف دراسة
/// </summary>
public class BaseStudy
{
    #region used variables

    /// <summary>
    /// الدراسة في مكتبة ايزي تشارت
    /// </summary>
    private FormulaBase m_FormulaBase;
    /// <summary>
    /// اقلام الدراسة, كل قلم طريقة رسم الدراسة
    /// </summary>
    private PenMapperList m_Pens;
    /// <summary>
    /// معادلة فيها خطا بسبب عدم وجود مكتبة في بيئة التشغيل
    /// </summary>
    private bool m_IsError;

    /// <summary>
    /// اسم الدراسة
    /// </summary>
    private string m_Name;
    /// <summary>
    /// معاملات الدراسة
    /// </summary>
    private List<FormulaParam> m_Params;
    /// <summary>
    /// عرض الدراسة على المحور العمودي الخارجي
    /// </summary>
    private bool m_ShowInSecondAxisY;

    private bool m_Visible = true;

    /// <summary>
    /// عنوان الدراسة الظاهر في المنطقة الخاصة بها
    /// </summary>
    private string m_Text;

    /// <summary>
    /// One converter shared by all studies, created on first use.
    /// </summary>
    private static ColorConverter m_ColorConverter;

    #endregion

    #region Constructors

    /// <summary>
    /// A name ending in "!" places the study on the second Y axis regardless of other settings.
    /// </summary>
    public BaseStudy(string name)
    {
        InitValues(false);
        InitStudy(name);
    }

    public BaseStudy(string name, bool showInSecondYAxis)
    {
        InitValues(showInSecondYAxis);
        InitStudy(name);
    }
    #endregion

    public bool SuspendEvents { get; set; }

    #region events

    /// <summary>
    /// خاصية استعلامية عند تغير قيمة اي متغير في الدراسة، ولكنها لا تستدعى اذا تغيرت قيم المعاملات بالطرق المخصصة لتغيير قيم المعاملات
    /// </summary>
    public event EventHandler PropertyChanged;

    /// <summary>
    /// خاصية استعلامية عند تغير قيم المتغيرات بالطرق المخصصة لتغيير قيم المعاملات
    /// </summary>
    public event StudyParamEventHandler ValueChanged;

    #endregion

    #region Event raisers

    private void OnPropertyChanged()
    {
        if (PropertyChanged != null)
        {
            PropertyChanged(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// ValueChanged always reaches listeners here. PropertyChanged follows only when events are not
    /// suspended.
    /// </summary>
    private void OnValueChanged(FormulaParam param, string oldVal)
    {
        if (ValueChanged != null)
        {
            ValueChanged(this, new StudyParamEventArgs(this, param, oldVal));
        }

        if (!SuspendEvents)
        {
            OnPropertyChanged();
        }
    }

    #endregion

    /// <summary>
    /// اعداد القيم الافتراضية
    /// </summary>
    private void InitValues(bool showInSecondAxisY)
    {
        SuspendEvents = false;
        m_ShowInSecondAxisY = showInSecondAxisY;
        m_Params = new List<FormulaParam>();
    }

    /// <summary>
    /// تعيين قيم للمتغيرات تبعا الى شكل الدراسة
    /// </summary>
    /// <param name="name0">الاسم المكتوب في عنوان الدراسة مع قيم المعاملات</param>
    private void InitStudy(string name0)
    {
        string name = name0;
        // The trailing "!" is removed before the formula lookup, so "MA(10)!" looks up "MA(10)".
        if (name.EndsWith("!"))
        {
            m_ShowInSecondAxisY = true;
            name = name.Remove(name.Length - 1, 1);
        }

        m_FormulaBase = FormulaBase.GetFormulaByName(name);
        m_Name = m_FormulaBase.TypeName.ToUpper();
        // An unknown formula keeps the given name, uppercased, and ends here, so it has no
        // parameters and an empty pen list.
        if (m_Name.IndexOf("ERROR") != -1)
        {
            m_Name = name0.ToUpper();
            m_IsError = true;
            InitPens();
            return;
        }

        // The parameters are the formula's own objects, so changing one affects both lists.
        for (int i = 0; i < m_FormulaBase.Params.Count; i++)
        {
            m_Params.Add(m_FormulaBase.Params[i]);
        }

        SetAceStudy();
        InitPens();
    }

    /// <summary>
    /// اعدادات اقلام هذه الدراسة
    /// </summary>
    private void InitPens()
    {
        m_Pens = new PenMapperList();
    }

    private void SetAceStudy()
    {
        if (m_FormulaBase is FML.IAceFormulaBase afb)
        {
            IsAceStudy = true;
            IsDependOnMain = afb.IsDependOnMain;
            DependOnItemAtIndex = afb.DependOnItemAtIndex;
            IsEditable = afb.IsEditable;
            IsInternal = afb.IsInternal;
        }
        else
        {
            IsAceStudy = false;
            IsDependOnMain = false;
            // int.MinValue marks that the study depends on no item index.
            DependOnItemAtIndex = int.MinValue;
            IsEditable = true;
            IsInternal = false;
        }
    }

    /// <summary>
    /// تحويل قيم المعاملات الى سلسلة
    /// </summary>
    /// <param name="addParamName">إضافة اسماء المتغيرات في السلسلة</param>
    private string GetParamsString(bool addParamName)
    {
        // Gives "(14,3)", or "(N=14,M=3)" with names. It is empty when there are no parameters or
        // the formula is in error.
        if (m_IsError || m_Params.Count == 0)
        {
            return string.Empty;
        }

        string retStr = "";
        retStr = "(";
        bool IsFirstAdd = true;

        for (int i = 0; i < m_Params.Count; i++)
        {
            if (!IsFirstAdd)
            {
                retStr += ",";
            }
            if (addParamName)
            {
                retStr += m_Params[i].Name + "=" + m_Params[i].Value;
            }
            else
            {
                retStr += m_Params[i].Value;
            }

            IsFirstAdd = false;
        }
        retStr += ")";
        return retStr;

    }

    #region properties

    /// <summary>
    /// أعادة الدراسة
    /// </summary>
    public FormulaBase FormulaBase => m_FormulaBase;

    /// <summary>
    /// اللاقلام المستخدمة في الدراسة
    /// </summary>
    public PenMapperList Pens
    {
        get { return m_Pens; }
        set { m_Pens = value; }
    }

    public bool IsError => m_IsError;

    /// <summary>
    /// اعادة او تعيين اسم الدراسة
    /// </summary>
    public string Name
    {
        get
        {
            // Error studies get an "Error." prefix, so they never match a real study name.
            if (IsError)
            {
                return "Error." + m_Name.ToUpper();
            }
            else
            {
                return m_Name.ToUpper();
            }
        }
    }

    /// <summary>
    /// معاملات الدراسة
    /// </summary>
    public List<FormulaParam> Params => m_Params;

    /// <summary>
    /// اعادة او تعيين عرض المعاملات على المحور الخارجي
    /// </summary>
    public bool ShowInSecondAxisY
    {
        get { return m_ShowInSecondAxisY; }
        set
        {
            if (m_ShowInSecondAxisY == value)
            {
                return;
            }

            m_ShowInSecondAxisY = value;
            if (!SuspendEvents)
            {
                OnPropertyChanged();
            }
        }
    }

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
            if (!SuspendEvents)
            {
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// عنوان الدراسة الظاهر في منطقة الدراسات
    /// </summary>
    public string Text
    {
        get
        {
            // An empty Text falls back to the Ace formula's text, or to Name.
            if (string.IsNullOrEmpty(m_Text))
            {
                if (IsAceStudy)
                {
                    return ((FML.IAceFormulaBase)m_FormulaBase).Text;
                }
                return Name;
            }
            else
            {
                return m_Text;
            }
        }
        set
        {
            if (m_Text == value)
            {
                return;
            }

            m_Text = value;
            if (!SuspendEvents)
            {
                OnPropertyChanged();
            }
        }
    }

    public bool IsAceStudy { get; private set; }

    public bool IsDependOnMain { get; private set; }

    public int DependOnItemAtIndex { get; private set; }

    public bool IsEditable { get; private set; }

    public bool IsInternal { get; private set; }

    public bool IsMain => Name == StudiesManager.MainStudyName;

    #endregion


    #region Methods

    /// <summary>
    /// Tries To Set The Value
    /// </summary>
    private bool TrySetParamValue(FormulaParam p, string newVal)
    {
        // Non-Int values are set without checks. Int values must parse and lie within min..max
        // inclusive, or nothing changes.
        if (p == null)
        {
            return false;
        }

        if (p.ParamType != FormulaParamType.Int)
        {
            m_FormulaBase.SetParam(p.Name, newVal);
            p.Value = newVal;

            return true;
        }


        if (!double.TryParse(newVal, out double val))
        {
            return false;
        }

        if (!double.TryParse(p.MinValue, out double min) ||
            !double.TryParse(p.MaxValue, out double max))
        {
            return false;
        }

        if (val > max || val < min)
        {
            return false;
        }

        m_FormulaBase.SetParam(p.Name, newVal);
        p.Value = newVal;

        return true;
    }

    /// <summary>
    /// تعيين قيمة لمتغير محدد بالاسم
    /// </summary>
    /// <param name="p">اسم المتغير</param>
    /// <param name="val">القيمة المراد تعيينها</param>
    /// <param name="force">إجبار الكود في البحث عن المتغير وتعيين قيمة</param>
    private bool SetParamValue(string p, string val, bool force)
    {
        // Names are matched case-sensitively. Returns false when the name is missing or the value
        // is rejected.
        for (int i = 0; i < m_Params.Count; i++)
        {
            if (m_Params[i].Name == p)
            {
                // An unchanged value returns true with no event unless forced.
                if (!force && m_Params[i].Value == val)
                {
                    return true;
                }

                string oldVal = m_Params[i].Value;
                if (!TrySetParamValue(m_Params[i], val))
                {
                    return false;
                }

                if (!SuspendEvents)
                {
                    OnValueChanged(m_Params[i], oldVal);
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// تعيين قيمة لمتغير محدد بالاسم مع اجبار الدالة للبحث عن المتغير وتعيين قيمته
    /// </summary>
    /// <param name="p">اسم المتغير</param>
    /// <param name="val">القيمة المراد تعيينها</param>
    public bool ForceSetParamValue(string p, string val)
    {
        return SetParamValue(p, val, true);
    }

    /// <summary>
    /// تعيين قيمة لمتغير محدد بالاسم
    /// </summary>
    /// <param name="p">اسم المتغير</param>
    /// <param name="val">القيمة المراد تعيينها</param>
    public bool SetParamValue(string p, string val)
    {
        return SetParamValue(p, val, false);
    }

    /// <summary>
    /// تعيين قيمة لمتغير عن طريق ترتيبه في الدالة
    /// </summary>
    /// <param name="idx">ترتيب المتغير في الدالة</param>
    /// <param name="val">القيمة المراد تعيينها</param>
    public bool SetParamValue(int idx, string val)
    {
        // A negative index throws. An index past the end returns false.
        if (idx < m_Params.Count)
        {
            if (m_Params[idx].Value == val)
            {
                return true;
            }
            string oldVal = m_Params[idx].Value;
            if (!TrySetParamValue(m_Params[idx], val))
            {
                return false;
            }

            if (!SuspendEvents)
            {
                OnValueChanged(m_Params[idx], oldVal);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    ///اعادة قيمة المتغير من خلال الاسم
    /// </summary>
    public string GetParamValue(string p)
    {
        for (int i = 0; i < m_Params.Count; i++)
        {
            if (m_Params[i].Name == p)
            {
                return m_Params[i].Value;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// اعادة قيمة المتغير من خلال ترتيبه في الدالة
    /// </summary>
    public string GetParamValue(int idx)
    {
        // An index past the end gives an empty string.
        if (idx < m_Params.Count)
        {
            return m_Params[idx].Value;
        }
        return string.Empty;
    }


    /// <summary>
    /// The result parses back through InitStudy, for example "MA(10)!".
    /// </summary>
    public string StudyString()
    {
        if (m_IsError)
        {
            return m_Name;
        }

        string retStr = m_Name + GetParamsString(false);
        if (ShowInSecondAxisY)
        {
            retStr += "!";
        }

        return retStr;
    }

    /// <summary>
    /// تحويل الدراسة الى سلسلة بجميع المتغيرات مع اسماءها
    /// </summary>
    public string StudyWithParamString()
    {
        if (m_IsError)
        {
            return m_Name;
        }

        return m_Name + GetParamsString(true);
    }

    /// <summary>
    /// تحويل مجموعة الاقلام الى نص وذلك لاغراض تحفظ الاقلام واسترجاعها
    /// </summary>
    public string StudyPensString()
    {
        // Colours are separated by '&'. A missing pen leaves an empty slot, for example
        // "Red&&Blue".
        string s = string.Empty;
        string sum = "&";
        for (int i = 0; i < m_Pens.Count; i++)
        {
            string tp = string.Empty;
            if (m_Pens[i] != null)
            {
                tp = ColorToString(m_Pens[i].Color);
            }

            if (i != 0)
            {
                s += sum;
            }
            s += tp;
        }
        return s;
    }

    /// <summary>
    /// Keeps the pen count and clears each slot.
    /// </summary>
    public void ResetPens()
    {
        for (int i = 0; i < m_Pens.Count; i++)
        {
            m_Pens[i] = null;
        }
    }

    public void StringToStudyPens(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            ResetPens();
            return;
        }

        string[] penStrings = s.Split('&');

        // The list is rebuilt to exactly the number of entries. An unreadable colour throws from
        // the converter.
        m_Pens.Clear();
        m_Pens.AddNullValues(penStrings.Length);

        for (int i = 0; i < penStrings.Length && i < m_Pens.Count; i++)
        {
            if (string.IsNullOrEmpty(penStrings[i]))
            {
                m_Pens[i] = null;
            }
            else
            {
                Color color = ColorFromString(penStrings[i]);
                m_Pens[i] = new PenMapper(color);
            }
        }
    }

    /// <summary>
    /// Invariant-culture conversion keeps the saved text the same on every locale.
    /// </summary>
    public static ColorConverter ColorConverter => m_ColorConverter ??= new ColorConverter();

    public static string ColorToString(Color c)
    {
        return ColorConverter.ConvertToInvariantString(c);
    }

    public static Color ColorFromString(string s)
    {
        return (Color)ColorConverter.ConvertFromInvariantString(s);
    }

    /// <summary>
    /// Returns false with Color.Empty on any parse failure instead of throwing.
    /// </summary>
    public static bool TryParseColorFromString(string s, out Color c)
    {
        c = Color.Empty;
        try
        {
            c = (Color)ColorConverter.ConvertFromInvariantString(s);
            return true;
        }
        catch { return false; }
    }

    #endregion

    #region Static Methods

    /// <summary>
    /// عدد الاقلام المناظرة لدراسة
    /// </summary>
    public static FormulaPackage GetStudyPackagesInfo(string studyName)
    {
        // Runs the formula once on generated random data of 10 points to learn how many output
        // lines it produces. Returns null for an unknown formula or if the run fails.
        FormulaBase fb = FormulaBase.GetFormulaByName(studyName);
        if (fb.TypeName.ToUpper().IndexOf("ERROR") != -1)
        {
            return null;
        }

        Easychart.Finance.DataProvider.IDataProvider ip;
        Easychart.Finance.DataProvider.RandomDataManager rdm = new Easychart.Finance.DataProvider.RandomDataManager(false, 10);
        ip = rdm["MSFT"];

        try
        {
            return fb.Run(ip);
        }
        catch
        {
            return null;
        }
        finally
        {
            ip = null;
        }
    }

    /// <summary>
    /// Gives 0 when the study cannot be resolved or run.
    /// </summary>
    public static int GetStudyLinesCount(string studyName)
    {
        FormulaPackage pack = GetStudyPackagesInfo(studyName);
        if (pack == null)
        {
            return 0;
        }
        return pack.Count;
    }

    #endregion
}
