using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using FensaVio;
using Lanralin;
using Lanralin.Core;
using Lanralin.Core.Curve;
using Lanralin.CoreClient;
using Lanralin.FinMath.Bond;

namespace Solvelin.Ace.UI
{
	/// <summary>A point of a yield curve: X the duration (years), Y the yield.</summary>
	public class CurvePoint
	{
		public CurvePoint(double x, double y)
		{
			XValue = x;
			YValue = y;
		}

		public double XValue { get; set; }
		public double YValue { get; set; }
	}

	/// <summary>The points of one series of a yield curve graph.</summary>
	public class CurvePointList : List<CurvePoint>
	{
		public CurvePointList(string id, string caption)
		{
			Id = id;
			Caption = caption;
		}

		public string Id { get; private set; }
		public string Caption { get; private set; }
	}

	/// <summary>
	/// The yield curve of a group of bonds: fitted from their trades (TradeMath) when the period is
	/// the trade curve, else the group's historical curve of the period (HistMath). Its points are
	/// the fitted curve over the durations it covers and, for the trade curve, the bonds' trades.
	/// </summary>
	[Serializable]
	public class GroupCurveMath : MziObjectNoId
	{
		private static int s_Count;
		private readonly string m_MathId;
		private TradeCurveMath m_TradeMath;
		private HistCurveMath m_HistMath;
		private CurveYieldKind m_YieldKind = CurveYieldKind.Gross;
		private string m_Period = CurveDataManager.YieldCurveGraph;
		private readonly List<CurvePointList> m_CurvePoints = new List<CurvePointList>();

		/// <summary>Points of the curve drawn between its first and last duration.</summary>
		public const int CurvePointsCount = 50;

		public GroupCurveMath()
		{
			m_MathId = "curve" + (++s_Count);
		}

		public GroupCurveMath(long gcode)
			: this()
		{
			GroupCode = gcode;
		}

		public event EventHandler DataChanged;

		/// <summary>The id of the curve's series (its trades' series adds "_").</summary>
		public string MathId
		{
			get { return m_MathId; }
		}

		[Saveable]
		public long GroupCode { get; set; }

		[Saveable]
		public override string Caption { get; set; }

		[Saveable]
		public CurveYieldKind YieldKind
		{
			get { return m_YieldKind; }
			set
			{
				m_YieldKind = value;
				if (m_TradeMath != null)
					m_TradeMath.YieldKind = value;
				if (m_HistMath != null)
					m_HistMath.YieldKind = value;
			}
		}

		/// <summary>The trade curve (CurveDataManager.YieldCurveGraph) or a historical period.</summary>
		[Saveable]
		public string Period
		{
			get { return m_Period; }
			set
			{
				m_Period = value;
				if (m_HistMath != null && value != CurveDataManager.YieldCurveGraph)
					m_HistMath.Period = value;
				OnDataChanged(this, EventArgs.Empty);
			}
		}

		[Saveable]
		public TradeCurveMath TradeMath
		{
			get { return m_TradeMath; }
			set
			{
				if (m_TradeMath != null)
					m_TradeMath.DataChanged -= OnDataChanged;
				m_TradeMath = value;
				if (m_TradeMath != null)
					m_TradeMath.DataChanged += OnDataChanged;
			}
		}

		[Saveable]
		public HistCurveMath HistMath
		{
			get { return m_HistMath; }
			set
			{
				if (m_HistMath != null)
					m_HistMath.DataChanged -= OnDataChanged;
				m_HistMath = value;
				if (m_HistMath != null)
					m_HistMath.DataChanged += OnDataChanged;
			}
		}

		/// <summary>The math of the curve shown: the trade curve's or the period's.</summary>
		public ICurveMath CurveMath
		{
			get { return m_Period == CurveDataManager.YieldCurveGraph || m_HistMath == null ? m_TradeMath : m_HistMath; }
		}

		public List<CurvePointList> CurvePoints
		{
			get { return m_CurvePoints; }
		}

		/// <summary>The first duration the curve covers (NaN without a curve).</summary>
		public double FirstValue
		{
			get { return CurveMath == null ? double.NaN : CurveMath.CurveFormula.MinValue; }
		}

		/// <summary>The last duration the curve covers (NaN without a curve).</summary>
		public double LastValue
		{
			get { return CurveMath == null ? double.NaN : CurveMath.CurveFormula.MaxValue; }
		}

		public string GetCurveString()
		{
			return CurveMath == null ? string.Empty : CurveMath.GetCurveString();
		}

		public void UnRegisterCluster()
		{
			if (m_TradeMath != null)
				m_TradeMath.UnRegisterCluster();
		}

		/// <summary>
		/// The curve a + b ln(x) over its durations and, for the trade curve when its trade points
		/// are shown, the bonds' yields at their durations.
		/// </summary>
		public void CalculatePoints()
		{
			m_CurvePoints.Clear();
			if (CurveMath == null)
				return;
			CurveFormulaInfo formula = CurveMath.CurveFormula;
			var curve = new CurvePointList(MathId, Caption);
			double from = formula.MinValue, to = formula.MaxValue;
			if (!double.IsNaN(formula.aCurv) && !double.IsNaN(formula.bCurv) && to > from && from > 0)
				for (int i = 0; i <= CurvePointsCount; i++)
				{
					double x = from + (to - from) * i / CurvePointsCount;
					curve.Add(new CurvePoint(x, formula.aCurv + formula.bCurv * Math.Log(x)));
				}
			m_CurvePoints.Add(curve);
			if (CurveMath != m_TradeMath || !m_TradeMath.DisplayTradePoints)
				return;
			var trades = new CurvePointList(MathId + "_", Caption);
			foreach (CurveTradeItemInfo point in m_TradeMath.TradePoints)
				trades.Add(new TradeCurvePoint(point.XValue, point.Yield) { ItemName = point.Name, Item = point.Item });
			m_CurvePoints.Add(trades);
		}

		private void OnDataChanged(object sender, EventArgs e)
		{
			if (DataChanged != null)
				DataChanged(this, e);
		}
	}

	/// <summary>The curves of a yield curve graph.</summary>
	[Serializable]
	[SaveAsElement]
	public class CurveMathCollection : AnonymousAceCollection<GroupCurveMath>
	{
	}

	/// <summary>
	/// The yield curves' shared state: tells when the curve groups' data changes, and maps the
	/// volume weightings to the volume fields of the curve data.
	/// </summary>
	public class AceCurveMathManager
	{
		public static readonly AceCurveMathManager Instance = new AceCurveMathManager();

		private AceCurveMathManager()
		{
			CurveDataManager.Instance.DataUpdated += (s, e) =>
			{
				if (DataChanged != null)
					DataChanged(this, e);
			};
		}

		public event EventHandler DataChanged;

		public Field VolumeKindToField(CurveVolumeKind kind)
		{
			CurveDataManager data = CurveDataManager.Instance;
			switch (kind)
			{
				case CurveVolumeKind.Today: return data.VolumeTodayField;
				case CurveVolumeKind.Yesterday: return data.VolumeYesterdayField;
				case CurveVolumeKind.Week: return data.VolumeWeekField;
				case CurveVolumeKind.Month: return data.VolumeMonthField;
				default: return null;
			}
		}

		public CurveVolumeKind FieldToVolumeKind(Field field)
		{
			if (field == null)
				return CurveVolumeKind.None;
			foreach (CurveVolumeKind kind in Enum.GetValues(typeof(CurveVolumeKind)))
			{
				Field f = VolumeKindToField(kind);
				if (f != null && f.Symbol == field.Symbol)
					return kind;
			}
			return CurveVolumeKind.None;
		}
	}

	/// <summary>
	/// The Nelson-Siegel groups of the core's parameters: every element of the parameters' XML
	/// that carries tau, beta0, beta1 and beta2 is a group (its Name and Caption attributes name
	/// it); its users are told when the groups are read again.
	/// </summary>
	public class ParamTreeHelper
	{
		public static readonly ParamTreeHelper Instance = new ParamTreeHelper();

		private readonly List<IParamTreeListener> m_Users = new List<IParamTreeListener>();
		private List<NssGroup> m_Groups = new List<NssGroup>();

		public class NssGroup
		{
			public NssGroup(string name, string caption, NSParms parms)
			{
				Name = name;
				Caption = caption;
				Parms = parms;
			}

			public NssGroup(NssGroup other)
				: this(other.Name, other.Caption, other.Parms)
			{
			}

			public string Name { get; set; }
			public string Caption { get; set; }
			public NSParms Parms { get; set; }
		}

		public int NssGroupsCount
		{
			get { return m_Groups.Count; }
		}

		public NssGroup GetNssGroup(int index)
		{
			return index >= 0 && index < m_Groups.Count ? m_Groups[index] : null;
		}

		public NssGroup GetNssGroup(string name)
		{
			return m_Groups.Find(g => g.Name == name);
		}

		public void RegisterUser(IParamTreeListener user)
		{
			lock (m_Users)
				if (!m_Users.Contains(user))
					m_Users.Add(user);
		}

		public void UnRegisterUser(IParamTreeListener user)
		{
			lock (m_Users)
				m_Users.Remove(user);
		}

		/// <summary>Reads the groups from the core's parameters and tells the users.</summary>
		public void UpdateCoreClientParams()
		{
			if (CoreClient.Instance.GetConnectionStatus() != ConnectionStatus.Online)
				return;
			SetParams(CoreClient.Instance.GetParams());
		}

		/// <summary>Takes the groups of a parameters' XML and tells the users.</summary>
		public void SetParams(string xml)
		{
			var groups = new List<NssGroup>();
			var doc = new XmlDocument();
			try
			{
				doc.LoadXml(xml);
			}
			catch (XmlException)
			{
				return;
			}
			foreach (XmlElement e in doc.SelectNodes("//*[@tau and @beta0 and @beta1 and @beta2]"))
			{
				string name = e.HasAttribute("Name") ? e.GetAttribute("Name") : e.Name;
				groups.Add(new NssGroup(name, e.HasAttribute("Caption") ? e.GetAttribute("Caption") : name,
					new NSParms(Number(e, "tau"), Number(e, "beta0"), Number(e, "beta1"), Number(e, "beta2"))));
			}
			m_Groups = groups;
			IParamTreeListener[] users;
			lock (m_Users)
				users = m_Users.ToArray();
			foreach (IParamTreeListener user in users)
				user.RefreshParamsTree(true);
		}

		private static double Number(XmlElement e, string attribute)
		{
			double d;
			return double.TryParse(e.GetAttribute(attribute), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
		}
	}

	/// <summary>Writes a yield curve graph's series to a CSV file (one X and Y column pair a series) and opens it.</summary>
	public class YieldCurveExcelExport
	{
		private readonly System.Windows.Forms.DataVisualization.Charting.Chart m_Chart;

		public YieldCurveExcelExport(System.Windows.Forms.DataVisualization.Charting.Chart chart)
		{
			m_Chart = chart;
		}

		public string GetText()
		{
			var sb = new StringBuilder();
			int rows = 0;
			foreach (Series s in m_Chart.Series)
			{
				sb.Append((s.LegendText ?? s.Name).ToCsvValue()).Append(",,");
				rows = Math.Max(rows, s.Points.Count);
			}
			sb.Append("\r\n");
			for (int i = 0; i < rows; i++)
			{
				foreach (Series s in m_Chart.Series)
				{
					if (i < s.Points.Count)
						sb.Append(s.Points[i].XValue.ToString(CultureInfo.InvariantCulture)).Append(',')
							.Append(s.Points[i].YValues[0].ToString(CultureInfo.InvariantCulture)).Append(',');
					else
						sb.Append(",,");
				}
				sb.Append("\r\n");
			}
			return sb.ToString();
		}

		public void Export()
		{
			var sfd = new SaveFileDialog { DefaultExt = "csv", Filter = "Object File(*.csv)|*.csv",
				FileName = FieldGraphHelper.GetDefaultFileName("yieldcurve", null, ".csv") };
			if (sfd.ShowDialog() != DialogResult.OK)
				return;
			File.WriteAllText(sfd.FileName, GetText(), Encoding.Default);
			Misc.RunProcess(sfd.FileName, false);
		}
	}
}
