/*
 * Discovers calculator classes in the executing assembly by reflection, creates them, and routes
 * each field request to the calculator that owns the field's full symbol. Initialize builds the
 * tables once and starts a one-second timer that forces every calculator to recalc; later rebuilds
 * go only through ReBuildCalculatorDictionary. The field table, the ordered calculator list with
 * its index map and the two id tables are filled and emptied together by AddNewCalculator,
 * RemoveCalculator and ClearCalculators under lock(this). DependencySortCalculators reorders the
 * list by dependencies and marks calculators that close a cycle, and GetData refuses those and
 * tracks nested evaluation to stop runaway recursion.
 */
namespace Lanralin.Core.Calculator
{
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.Timers;
using System.Xml;
using Lanralin;

public class CalculatorsProvider: ILanralinDataProvider, ICoreNotify
{
    /// <summary>
    /// Keyed by each calculated field's FullSymbol with the default case-sensitive comparer;
    /// AddNewCalculator uses Add, so two calculators exposing the same full symbol make
    /// registration throw.
    /// </summary>
    private Dictionary<string, BaseCalculator> m_Fields2Calculator = new Dictionary<string, BaseCalculator>();

    /// <summary>
    /// Registration order until DependencySortCalculators replaces it with an order where each
    /// calculator comes after those it depends on.
    /// </summary>
    private List<BaseCalculator> m_Calculators = new List<BaseCalculator>();
    /// <summary>
    /// Position of each calculator in m_Calculators; rebuilt from scratch after every dependency
    /// sort.
    /// </summary>
    private Dictionary<BaseCalculator, int> m_CalculatorIndex= new Dictionary<BaseCalculator, int>();
    /// <summary>
    /// Keyed by full Id, ignoring case; the indexer is used, so a later calculator with the same Id
    /// overwrites the earlier one.
    /// </summary>
    private Dictionary<string, BaseCalculator> m_CalculatorDictionary = new Dictionary<string, BaseCalculator>(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// Keyed by IdWithoutNamespace the same way; GetCalculatorById consults it only after the
    /// full-Id table misses.
    /// </summary>
    private Dictionary<string, BaseCalculator> m_CalculatorDictionary2 = new Dictionary<string, BaseCalculator>(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Calculators whose GetData call is still in progress, used to detect a calculator being asked
    /// for its own output again.
    /// </summary>
    private HashSet<BaseCalculator> m_DebugCalcStack = new HashSet<BaseCalculator>();
    private bool m_CalculatedFieldNotifyMode = true;
    /// <summary>
    /// Starts true so the first DependencySortCalculators call performs a sort.
    /// </summary>
    private bool m_CalcDependencyChanged = true;
    /// <summary>
    /// Current nesting depth of GetData calls.
    /// </summary>
    private int m_RecurseCount;
    
	public string GetAttribute()
	{
		return null;
	}

	/// <summary>
	/// Pairs a discovered calculator type with its public parameterless constructor so
	/// BuildCalculatorDictionary can invoke it after LoadFrom finds it.
	/// </summary>
	class CalcTypeInfo
	{
		private Type m_Type;
		public Type Type
		{
			get { return m_Type; }
		}

		private System.Reflection.ConstructorInfo m_ConstructorInfo;
		public System.Reflection.ConstructorInfo ConstructorInfo
		{
			get { return m_ConstructorInfo; }
		}

		public CalcTypeInfo(Type type, System.Reflection.ConstructorInfo constructorInfo)
		{
			m_Type = type;
			m_ConstructorInfo = constructorInfo;
		}
	}

	/// <summary>
	/// Must run before AvailableCalculators is read; a second call throws because
	/// BuildCalculatorDictionary() refuses a rebuild that was not requested explicitly.
	/// </summary>
	public bool Initialize(ICoreServer server)
	{
		CoreServ = server;
		Stopwatch globalWatch = new Stopwatch();
		Lanralin.Logger.WriteInfo("Start initialize {0}", GetName());
		globalWatch.Start();
		BuildCalculatorDictionary();

		m_Timer = new System.Timers.Timer(1000);
		m_Timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
		m_Timer.Start();

		long elapsed = globalWatch.ElapsedMilliseconds;
		Lanralin.Logger.WriteInfo("Finish initialized {0}  in {1} msec.", GetName(), elapsed);
		return true;
	}

    public ICoreServer CoreServ
    {
        get;
        private set;
    }

    private List<CalcTypeInfo> m_CalculatorTypes;

	public List<BaseCalculator> AvailableCalculators
	{
		get
		{
			// m_CalculatorTypes is only set by BuildCalculatorDictionary, so this detects use
			// before Initialize.
			if (m_CalculatorTypes == null)
			{
				throw new AceException("uninitialized calc table");
			}
			// Returns the internal list; DependencySortCalculators later swaps in a new list, so a
			// held reference keeps the old order.
			return m_Calculators;
		}
	}

	

	System.Timers.Timer m_Timer;

    public string GetName()
    {
        return "calculators";
    }

    /// <summary>
    /// Does not support parameter-less field query, like ytd_consumption.  
    /// Should include symbol override, eg ytd_consumptoin.electric
    /// </summary>
    public virtual bool SupportParmLess
    {
        get { return false; }
    }

    public XmlElement GetStatus(string userId, XmlDocument doc)
    {
        return null;
    }

	public void BuildCalculatorDictionary()
	{
		BuildCalculatorDictionary(false);
	}

	void Timer_Elapsed(object sender, ElapsedEventArgs e)
	{
		// Stopping first keeps a slow pass from overlapping the next tick, since
		// System.Timers.Timer raises Elapsed on pool threads; finally restarts it even if a
		// ForceRecalc throws.
		m_Timer.Stop();

		try
		{
			// Taking the provider lock keeps the sweep from interleaving with GetData or with list
			// changes made under the same lock.
			lock (this)
			{
				foreach (BaseCalculator calc in m_Calculators)
				{
					calc.ForceRecalc();
				}
			}
		}
		finally
		{
			m_Timer.Start();
		}
	}

    public void ReBuildCalculatorDictionary()
    {
		BuildCalculatorDictionary(true);
    }

	private void BuildCalculatorDictionary(bool rebuild)
	{
		// The first call creates the type list, an explicit rebuild empties it, and any other
		// repeat call throws.
		if (m_CalculatorTypes == null)
		{
			m_CalculatorTypes = new List<CalcTypeInfo>();
		}
		else if (rebuild)
		{
			m_CalculatorTypes.Clear();
		}
		else
		{
			throw new AceException("calc dict attempted rebuilt without explicit request");
		}

		System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
		if (assembly != null)
		{
			LoadFrom(assembly);
		}

		// Old tables must be emptied before re-adding, because AddNewCalculator uses
		// Dictionary.Add for field symbols and would throw on symbols already registered.
		if (rebuild)
		{
			ClearCalculators();
		}
		OnCalculatedFieldListChangedNotifyMode(false);

		foreach (CalcTypeInfo calcTypeInfo in m_CalculatorTypes)
		{
			string name = calcTypeInfo.Type.FullName.ToLower();
			// A type marked with AutoCreateCalculatorAttribute whose AutoCreate is false stays in
			// m_CalculatorTypes but is not instantiated here; unmarked types are created.
			object[] attributes = calcTypeInfo.Type.GetCustomAttributes(typeof(AutoCreateCalculatorAttribute), false);
			if (attributes.Length != 0)
			{
				AutoCreateCalculatorAttribute auto = attributes[0] as AutoCreateCalculatorAttribute;
				if ((auto != null) && !auto.AutoCreate)
				{
					continue;
				}
			}

			// A fresh instance, separate from the probe made in LoadFrom; Initialize(this) must
			// run first because AddNewCalculator rejects uninitialized calculators.
			BaseCalculator calc = (BaseCalculator)calcTypeInfo.ConstructorInfo.Invoke(new object[] { }); 
			calc.Initialize(this);
			AddNewCalculator(calc);
		}
		OnCalculatedFieldListChangedNotifyMode(true);
	}

    /// <summary>
    /// Collects every concrete BaseCalculator subtype with a public parameterless constructor,
    /// appends it to m_CalculatorTypes and returns how many were added.
    /// </summary>
    int LoadFrom(System.Reflection.Assembly assembly)
    {
        Type[] types = assembly.GetTypes();
        int found = 0;
        foreach (Type type in types)
        {
            if (type.IsAbstract)
            {
                continue;
            }
            if (!typeof(BaseCalculator).IsAssignableFrom(type))
            {
                continue;
            }
			// A type with no parameterless constructor (TorenCalculator takes its manager) is
			// created by its owner, not here.
			System.Reflection.ConstructorInfo constructorInfo = type.GetConstructor(Type.EmptyTypes);
			if (constructorInfo == null)
			{
				continue;
			}
			// Trial construction: a type whose constructor throws is logged and skipped, so it
			// never reaches BuildCalculatorDictionary; the instance itself is discarded.
			BaseCalculator instance = null;
			try
			{
				instance = constructorInfo.Invoke(new object[] { }) as BaseCalculator;
				Trace.Assert(instance != null);
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex, string.Format("Failed to create an instance of {0}.", type.FullName));
				continue;
			}

			m_CalculatorTypes.Add(new CalcTypeInfo( type, constructorInfo));
            found++;
        }
        if (found > 0)
        {
            Lanralin.Logger.WriteInfo("{0} calculators found", found);
        }
        return found;
    }

    /// <summary>
    /// Clears the four calculator tables and m_Fields2Calculator.
    /// </summary>
    internal void ClearCalculators()
    {
        lock (this)
        {
            m_Fields2Calculator.Clear();
            m_Calculators.Clear();
            m_CalculatorIndex.Clear();
            m_CalculatorDictionary.Clear();
            m_CalculatorDictionary2.Clear();
        }
    }
	
	/// <summary>
	/// Each field's FullSymbol must be new across all calculators and the same instance cannot be
	/// added twice, since Dictionary.Add throws otherwise; symbols added earlier in the loop stay
	/// registered when that happens.
	/// </summary>
	public void AddNewCalculator(BaseCalculator calc)
	{
		if(calc == null)
		{
			throw new ArgumentNullException("calc");
		}
		if(!calc.Initialized)
		{
			throw new AceException("Calculator not initialized");
		}

		lock(this)
		{
			foreach(CalculatedField cf in calc.CalcFields)
			{
				m_Fields2Calculator.Add(cf.FullSymbol, calc);
			}

			// The new calculator's index is the list length before it is appended, e.g. 0 for the
			// first one.
			m_CalculatorIndex.Add(calc, m_Calculators.Count);
			m_Calculators.Add(calc);
			m_CalculatorDictionary[calc.Id] = calc;
			m_CalculatorDictionary2[calc.IdWithoutNamespace] = calc;
		}
	}

	public bool RemoveCalculator(BaseCalculator calc)
	{
		if(calc == null)
		{
			throw new NullReferenceException("calc");
		}

		// The calculator can decline removal, in which case no table is touched.
		if (!calc.Removing())
		{
			return false;
		}


		lock (this)
		{
			foreach (CalculatedField cf in calc.CalcFields)
			{
				m_Fields2Calculator.Remove(cf.FullSymbol);
			}
			
			m_CalculatorIndex.Remove(calc);
			m_Calculators.Remove(calc);
			m_CalculatorDictionary.Remove(calc.Id);
			m_CalculatorDictionary2.Remove(calc.IdWithoutNamespace);
		}
		return true;
	}

    /// <summary>
    /// Looks up the full Id first, then the Id without namespace, both ignoring case under the
    /// current culture; null or empty input gives null.
    /// </summary>
    internal BaseCalculator GetCalculatorById(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        BaseCalculator tmp = null;
        if (m_CalculatorDictionary.TryGetValue(id, out tmp))
        {
            return tmp;
        }
        if (m_CalculatorDictionary2.TryGetValue(id, out tmp))
        {
            return tmp;
        }
        return null;
    }

	public void OnCalculatedFieldListChangedNotifyMode(bool notify)
	{
		m_CalculatedFieldNotifyMode = notify;
	}

    /// <summary>
    /// Only sets the flag; the reorder happens on the next DependencySortCalculators call.
    /// </summary>
    public void CalcDependencyChanged()
    {
        m_CalcDependencyChanged = true;
    }

    /// <summary>
    /// Two-step lookup: FullSymbol finds the owning calculator, then the short Symbol finds the
    /// field inside it.
    /// </summary>
    internal CalculatedField GetCalcField(Field field) {
        lock (this)
        {
            BaseCalculator calc;

            if (m_Fields2Calculator.TryGetValue(field.FullSymbol, out calc))
            {
                return calc.GetCalcField(field.Symbol);
            }
            return null;
        }
    }

	/// <summary>
	/// Topological sort by depth-first search: each calculator is appended after the calculators it
	/// depends on. E.g. with A depending on B and B on C, the list [A, B, C] becomes [C, B, A] and
	/// the index maps C=0, B=1, A=2.
	/// </summary>
	public void DependencySortCalculators()
	{
		if (!m_CalcDependencyChanged)
		{
			return;
		}

		lock (this)
		{
            m_CalcDependencyChanged = false;
			foreach (BaseCalculator calc in m_Calculators)
			{
				// Marks are reset for every calculator so Visited states from a previous sort
				// don't skip nodes.
				calc.DependendsDfsAssist = BaseCalculator.DfsInfo.Clean;
			}

			m_NewCalculators = new List<BaseCalculator>();
			foreach (BaseCalculator calc in m_Calculators)
			{
				if (calc.DependendsDfsAssist == BaseCalculator.DfsInfo.Clean)
				{
					DFS(calc);
				}
			}

		// Each registered calculator is appended exactly once, so a larger count means DFS reached
		// a dependency that is not in m_Calculators.
		if (m_NewCalculators.Count != m_Calculators.Count)
		{
			throw new Lanralin.Die();
		}

		m_Calculators = m_NewCalculators;
		m_CalculatorIndex.Clear();
		for (int i = 0; i < m_Calculators.Count; i++)
		{
			m_CalculatorIndex.Add(m_Calculators[i], i);
		}
			
	}
}

	private List<BaseCalculator> m_NewCalculators;

	/// <summary>
	/// A dependency found still Visiting is on the current path, so it closes a cycle and is marked
	/// Cyclic; the mark sticks because the last step only promotes Visiting to Visited. E.g. A
	/// depends on B and B on A: DFS(A) enters DFS(B), B sees A Visiting and marks it Cyclic, B ends
	/// Visited; the order is [B, A] and only A is Cyclic.
	/// </summary>
	private void DFS(BaseCalculator calc)
	{
		calc.DependendsDfsAssist = BaseCalculator.DfsInfo.Visiting;

		foreach (BaseCalculator depenedentCalc in calc.DependsOnCalcs)
		{
			if (depenedentCalc.DependendsDfsAssist == BaseCalculator.DfsInfo.Clean)
			{
				DFS(depenedentCalc);
			}
			if (depenedentCalc.DependendsDfsAssist == BaseCalculator.DfsInfo.Visiting)
			{
				depenedentCalc.DependendsDfsAssist = BaseCalculator.DfsInfo.Cyclic;
			}
		}
		if (calc.DependendsDfsAssist == BaseCalculator.DfsInfo.Visiting)
		{
			calc.DependendsDfsAssist = BaseCalculator.DfsInfo.Visited;
		}

		m_NewCalculators.Add(calc);
	}

	public void ForceRecalc(BaseCalculator bs)
	{
		lock (this)
		{
			bs.ForceRecalc();
		}
	}

	public void ForceRecalcAll()
	{
		lock (this)
		{
			foreach (BaseCalculator bs in m_Calculators)
			{
				bs.ForceRecalc();
			}
		}
	}
    /// <summary>
    /// Context-aware calculators get the context; plain calculators are recalculated only when the
    /// context is null.
    /// </summary>
    public void ForceRecalc(Context context)
    {
        lock (this)
        {
            foreach (BaseCalculator bs in m_Calculators)
            {
                var bsc = bs as BaseCalculatorWithContext;
                if (bsc != null)
                {
                    bsc.ForceRecalc(context);
                    continue;
                }
                else
                {
                    if (context == null)
                    {
                        bs.ForceRecalc();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns either the FieldInfo or a CoreResult code; any exception from the calculator's
    /// lookup is reported as NotFound.
    /// </summary>
    public object GetFieldInfo(string sid, Field field)
	{
		if(field == null)
		{
			return CoreResult.InvalidParameters;
		}
		BaseCalculator bs;
		if (!m_Fields2Calculator.TryGetValue(field.FullSymbol, out bs))
		{
			return CoreResult.NotFound;
		}

		if(bs == null || bs.IsRemoved || !bs.Initialized)
		{
			return CoreResult.CalcError;
		}

		FieldInfo fi = null;
		try
		{
			fi = bs.GetCalcField(field.Symbol);
		}
		catch
		{
			fi = null;
		}
		if(fi == null)
		{
			return CoreResult.NotFound;
		}
		return fi;
	}

	public object GetData(string sid, Item item, Field field, Context context = null)
	{
        // Returns null rather than a CoreResult while the logger reports it is inside an assert.
        if (Logger.InsideAssert)
        {
            return null;
        }
		lock (this)
		{
			BaseCalculator bs;
			if (!m_Fields2Calculator.TryGetValue(field.FullSymbol, out bs))
			{
				return CoreResult.NotFound;
			}

			if (bs == null || bs.IsRemoved || !bs.Initialized)
			{
				return CoreResult.CalcError;
			}

			if (bs.DependendsDfsAssist == BaseCalculator.DfsInfo.Cyclic)
			{
				return CoreResult.CyclicError;
			}

			// Nested calls on the same thread re-enter the lock, since Monitor is reentrant. Depth
			// cannot exceed the calculator count without some calculator repeating, and the stack
			// catches a direct repeat; e.g. with three calculators a fourth nested GetData returns
			// CyclicError.
			m_RecurseCount++;

			if (
				(m_RecurseCount > m_Calculators.Count) 
				|| m_DebugCalcStack.Contains(bs)
				)
			{
				m_RecurseCount--;
				return CoreResult.CyclicError;
			}

			m_DebugCalcStack.Add(bs);

			object result;

			try
			{
                var bss = bs as BaseCalculatorWithContext;
                if(bss != null)
                {
                    // The context is stored on the calculator before GetOutput, so it applies to
                    // this call.
                    bss.Context = context;
                }

				CalculatedField cf = bs.GetCalcField(field.Symbol);

				result = bs.GetOutput(sid, item, cf);

				// A null output becomes NotAvailable, so callers can tell it apart from a missing
				// field.
				if (result == null)
				{
					result = CoreResult.NotAvailable;
				}
			}
			finally
			{
				// Pops the stack and depth even when GetOutput throws; the exception still
				// propagates to the caller.
				m_DebugCalcStack.Remove(bs);
				m_RecurseCount--;
			}

			return result;
		}
	}

	public BaseCalculator GetFieldCalculator(string fieldSymbol)
	{
		lock (this)
		{
			BaseCalculator bs;
			if (!m_Fields2Calculator.TryGetValue(fieldSymbol, out bs))
			{
				return null;
			}
			return bs;
		}
	}

	/// <summary>
	/// Fields come out in the current m_Calculators order, each calculator's CalcFields in their
	/// own order.
	/// </summary>
	public FieldInfoList GetAllFields(string sid)
	{
		FieldInfoList result = new FieldInfoList();
		foreach (BaseCalculator calc in m_Calculators)
		{
		    List<CalculatedField> fields = calc.CalcFields;
			result.AddRange(fields.ToArray());
		}
		return result;
	}

	public ItemInfo GetItemInfo(string sid, string symbol)
	{
		return null;
	}

	public ItemInfoList GetAllItems(string sid)
	{
		return null;
	}

	public void OnNotification(string msg)
	{
	}

	public void Close()
	{
		// Nulling the timer lets a repeated Close skip the dispose.
		if (m_Timer != null)
		{
			m_Timer.Dispose();
			m_Timer = null;
		}
	}

	public string GetParams(string userId)
	{
		return null;
	}

	public string SetParams(string userId, XmlDocument doc)
	{
		// Any non-null document is accepted without being read.
		if (doc == null)
		{
			return CoreResult.InvalidParameters.ToString();
		}

		return string.Empty;
	}

	public XmlElement GetParamsStatus(string userId, XmlDocument doc)
	{
		return null;
	}

	public string Name
	{
		get { return "userformula"; }
	}

	public System.Xml.Linq.XElement GetUserMetadata(string symbol, UserActionType actionType)
	{
		throw new NotImplementedException();
	}

    public string SetUserMetadata(UserActionType actionType, string metadata)
	{
		throw new NotImplementedException();
	}

    public void OnUserLogin(string user, string software, string version)
    {
    }

    public void OnUserLogoff(string user, string token)
    {
    }
}
}
