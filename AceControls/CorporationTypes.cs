using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Lanralin;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
	/// <summary>The kinds of company controls.</summary>
	public enum CorpControlType
	{
		None,
		FinancialReport
	}

	/// <summary>Marks a control of the company links (the controls showing a company's data).</summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public sealed class CorporationLinkControlAttribute : Attribute
	{
	}

	/// <summary>
	/// A control showing the data of a company: the company of its item (by the item's issuer), read
	/// in the background by GetData and given to OnDataReceived, which binds it. The company is found
	/// again when the financial statements provider has loaded or changed.
	/// </summary>
	public class CorporationCompanyControl : AceRTControlBase, ISADataProviderListener
	{
		protected Item m_Item;
		private Company m_Company;
		private BackgroundWorker m_Worker;
		private readonly object m_WorkLock = new object();
		private bool m_HasPending;
		private object m_PendingArgument;

		public CorporationCompanyControl()
		{
			IsSingleItem = true;
		}

		[Browsable(false)]
		public CorpControlType ControlType { get; protected set; }

		/// <summary>The company shown; setting it reads its data when the control is active.</summary>
		[Browsable(false)]
		public Company Company
		{
			get { return m_Company; }
			set
			{
				m_Company = value;
				if (ActiveStatus)
					BeginGettingData(value);
			}
		}

		/// <summary>The company of the item's issuer (core field issuer_num); null while the provider has not loaded.</summary>
		protected virtual Company GetItemCompany(Item item)
		{
			if (item == null || CoreClient == null)
				return null;
			double issuer = FensaVio.Misc.ConvertToDouble(CoreClient.GetData(item.Symbol, "issuer_num"));
			if (double.IsNaN(issuer))
				return null;
			SADataProvider sa = SADataProvider.Instance;
			int id = sa.GetCompanyId((int)issuer);
			if (id < 0)
				return null;
			return new Company(id, sa.GetCompanyName(id), sa.GetCompanyFullName(id), null);
		}

		protected override bool SetActiveItem(Item item)
		{
			bool changed = base.SetActiveItem(item);
			if (!changed && m_Item != null && item != null && m_Item.Symbol == item.Symbol)
				return false;
			m_Item = item;
			// a control made from the tools after the login has not joined the provider in
			// OnConnectToCore: it hears the provider's first load, which this lookup may start
			SADataProvider.Instance.AddListener(this);
			Company = GetItemCompany(item);
			return true;
		}

		/// <summary>
		/// The item of a cluster the control was loaded with (its layout) is known once the core
		/// answers with it: its company is found then (on the UI thread).
		/// </summary>
		public override void OnClusterItemsChanged()
		{
			var bar = MziGui.Application.AceBar;
			if (bar != null && bar.InvokeRequired)
			{
				bar.BeginInvoke(new Action(OnClusterItemsChanged));
				return;
			}
			base.OnClusterItemsChanged();
			Item item = GetActiveItem();
			if (IsDisposed || item == null || (m_Item != null && m_Item.Symbol == item.Symbol))
				return;
			m_Item = item;
			Company = GetItemCompany(item);
		}

		protected override bool OnConnectToCore()
		{
			if (!base.OnConnectToCore())
				return false;
			SADataProvider.Instance.AddListener(this);
			if (m_Item == null)
				m_Item = GetActiveItem();
			return true;
		}

		/// <summary>Reads the data of the argument (the company) in the background; a call while reading reads again after it.</summary>
		protected void BeginGettingData(object argument)
		{
			lock (m_WorkLock)
			{
				if (m_Worker == null)
				{
					m_Worker = new BackgroundWorker { WorkerSupportsCancellation = true };
					m_Worker.DoWork += Worker_DoWork;
					m_Worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
				}
				if (m_Worker.IsBusy)
				{
					m_HasPending = true;
					m_PendingArgument = argument;
					m_Worker.CancelAsync();
					return;
				}
				m_Worker.RunWorkerAsync(argument);
			}
		}

		private void Worker_DoWork(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = (BackgroundWorker)sender;
			e.Result = GetData(e.Argument, worker, e);
			if (worker.CancellationPending)
				e.Cancel = true;
		}

		private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			object next;
			lock (m_WorkLock)
			{
				if (m_HasPending)
				{
					m_HasPending = false;
					next = m_PendingArgument;
					m_PendingArgument = null;
					BeginGettingData(next);
					return;
				}
			}
			if (e.Error != null)
			{
				AceLogger.WriteException(e.Error, "company control: failed to read the data of " + (m_Company == null ? "no company" : m_Company.Name));
				return;
			}
			if (e.Cancelled || IsDisposed)
				return;
			OnDataReceived(e.Result);
		}

		/// <summary>Reads the data of the argument; runs in the background.</summary>
		protected virtual object GetData(object argument, BackgroundWorker worker, DoWorkEventArgs e)
		{
			return null;
		}

		protected virtual void OnDataReceived(object data)
		{
			BindData(data);
		}

		protected virtual void BindData(object data)
		{
		}

		/// <summary>The provider's data changed (or it loaded): the item's company is found again and its data read.</summary>
		public virtual void SAProviderDataChanged()
		{
			Company = GetItemCompany(m_Item);
		}

		public virtual void SAProviderFinishInitialize()
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				SADataProvider.Instance.RemoveListener(this);
				if (m_Worker != null)
				{
					m_Worker.CancelAsync();
					m_Worker.DoWork -= Worker_DoWork;
					m_Worker.RunWorkerCompleted -= Worker_RunWorkerCompleted;
					m_Worker.Dispose();
				}
			}
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// The chart of a financial statements field over the quarters (the repfieldchart page), for the
	/// field chosen in the financial report it is bridged to.
	/// </summary>
	[MziControl("גרף שדה דוח", "גרף שדה מהדוח הכספי", "__FieldsGraph.png", MziControlUsage.Never, "מידע לנייר בודד")]
	[TypeConverter(typeof(MziControlTypeConverter))]
	[AceBridge(AceBridgeType.Follow)]
	public class RepFieldChartControl : HtmlDetailsBase
	{
		public RepFieldChartControl()
			: base(AceBase.ApplicationOptions.RepFieldChartPage)
		{
		}

		/// <summary>The report field last chosen.</summary>
		public ReportDragItem? ReportField { get; private set; }

		protected override void OnAddBridgeToMe(IMziControl sourceControl)
		{
			base.OnAddBridgeToMe(sourceControl);
			SyncManager.AddSync(AceBase.FinReportSyncName, sourceControl, this, false);
			SyncManager.ReSyncMe(AceBase.FinReportSyncName, this);
		}

		public override void SetSyncValue(string kind, object val)
		{
			if (kind == AceBase.FinReportSyncName)
			{
				if (!(val is ReportDragItem))
					return;
				ReportField = (ReportDragItem)val;
				Send("repfield", ReportField.Value.FieldName, fastJSON.JSON.ToJSON(ReportField.Value, jsonParams));
				return;
			}
			base.SetSyncValue(kind, val);
		}
	}

	/// <summary>How a RadioButtonsControl lays out its buttons.</summary>
	public enum Direction
	{
		Horizontal,
		Vertical
	}

	/// <summary>A row (or column) of radio buttons, each named by its tag; tells when the user picks one.</summary>
	public class RadioButtonsControl : FlowLayoutPanel
	{
		private Direction m_Direction;
		private bool m_Selecting;

		public event EventHandler SelectedRadioButtonChanged;

		public RadioButtonsControl()
		{
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			WrapContents = false;
			Direction = Direction.Horizontal;
		}

		public Direction Direction
		{
			get { return m_Direction; }
			set
			{
				m_Direction = value;
				FlowDirection = value == Direction.Vertical ? FlowDirection.TopDown : FlowDirection.LeftToRight;
			}
		}

		public RadioButton SelectedRadioButton
		{
			get { return Controls.OfType<RadioButton>().FirstOrDefault(r => r.Checked); }
		}

		/// <summary>Adds a button named tag; a button without text shows its tag.</summary>
		public RadioButton AddRadioButton(string text, string tag)
		{
			RadioButton rb = new RadioButton
			{
				Name = tag,
				Text = string.IsNullOrEmpty(text) ? tag : text,
				AutoSize = true,
				Appearance = Appearance.Button
			};
			rb.CheckedChanged += RadioButton_CheckedChanged;
			Controls.Add(rb);
			return rb;
		}

		public void Clear()
		{
			RadioButton[] buttons = Controls.OfType<RadioButton>().ToArray();
			Controls.Clear();
			foreach (RadioButton rb in buttons)
			{
				rb.CheckedChanged -= RadioButton_CheckedChanged;
				rb.Dispose();
			}
		}

		/// <summary>Checks the button of the name (none when no button has it), without telling.</summary>
		public void SelectRadioButton(string name)
		{
			m_Selecting = true;
			try
			{
				foreach (RadioButton rb in Controls.OfType<RadioButton>())
					rb.Checked = rb.Name == name;
			}
			finally
			{
				m_Selecting = false;
			}
		}

		private void RadioButton_CheckedChanged(object sender, EventArgs e)
		{
			if (m_Selecting || !((RadioButton)sender).Checked)
				return;
			if (SelectedRadioButtonChanged != null)
				SelectedRadioButtonChanged(this, EventArgs.Empty);
		}
	}
}
