using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;

using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Represents a collection of zones.
	/// </summary>
	[SaveAsElement]
	[AceObjectImage("Solvelin.Ace.UI.Resources.zones.png;Ixnelix")]
	public class IxnelixZoneCollection : AceCollectionWithEvents<IxnelixZone>
	{
		IxnelixZone m_SelectedZone;

		#region Events

		public event ZoneEventHandler SelectedZoneChanged;
		#endregion
		#region Construction

		public IxnelixZoneCollection()
		{
			PropertyChanged += HandlePropertyChanged;
		}

		/// <summary>
		/// If the selected zone is no longer in the collection after a change, the selection is
		/// cleared.
		/// </summary>
		void HandlePropertyChanged(object sender, EventArgs e)
		{
			if (m_SelectedZone == null)
			{
				return;
			}

			bool found = false;
			foreach (IxnelixZone zone in this)
			{
				if (zone == m_SelectedZone)
				{
					found = true;
					break;
				}
			}
			if (!found)
			{
				InternalSetZone(null);
			}
		}

		public override string ToString()
		{
			return Locale.GetString("אזורים");
		}

		#endregion

		public void RelocateZone(IxnelixZone zone, int newIndex)
		{
			int oldIndex = -1;
			for (int i = 0; i < this.Count; i++)
			{
				if (this[i] == zone)
				{
					oldIndex = i;
					break;
				}
			}

			// An index equal to the zone's current index or one past it would leave the order
			// unchanged, so it is ignored.
			if (oldIndex == -1 || oldIndex == newIndex || newIndex == -1 || oldIndex == newIndex - 1)
			{
				return;
			}

			// When moving forward the index goes down by one, because removing the zone first
			// shifts the later items left.
			if (oldIndex < newIndex)
			{
				newIndex--;
			}
			// The selection is saved and set back in case removing and reinserting the zone
			// changes it.
			IxnelixZone current = IxnelixGui.Application.ZoneCollection.SelectedZone;
			base.Remove(zone);
			Insert(newIndex, zone);
			IxnelixGui.Application.ZoneCollection.SelectedZone = current;
		}


		#region Properties

		/// <summary>
		/// Gets the zone selected if any
		/// </summary>
		[Saveable]
		[GlobalizedDisplayName("אזור נוכחי")]
		[GlobalizedCategory("Properties")]
		public IxnelixZone SelectedZone
		{
			get
			{
				return m_SelectedZone;
			}
			set
			{
				if (m_SelectedZone == value)
				{
					return;
				}
				IxnelixZone oldValue = m_SelectedZone;
				// InternalSetZone runs while m_SelectedZone still holds the old zone, because it
				// removes that zone's detail windows that are not in the new zone. The old zone's
				// windows are then made inactive, except those shared with the new zone.
				if (value != null)
				{
					InternalSetZone(value);
				}
				m_SelectedZone = value;
				if (oldValue != null)
				{
					oldValue.SetActiveStatus(false);
					oldValue.Deactivate();
				}
				IxnelixGui.OnAceApplicationEvent(AceApplicationEventType.SelectedZoneChanged, m_SelectedZone);

			}
		}

		internal void InternalSetZone(IxnelixZone zone)
		{
			// With nothing selected every zone is deactivated first, so only windows of the new
			// zone remain shown.
			if (m_SelectedZone == null)
			{
				foreach (var z in IxnelixGui.Application.ZoneCollection)
				{
					z.Deactivate();
				}
			}
			else
			{
				var wins = new List<IxnelixNotebookView>();
				foreach (var wiew in m_SelectedZone.WindowViewCollection)
				{
					var window = wiew.IxnelixNotebook;
					if (window != null)
					{
						if (window.DetailsType != DetailsWindowType.None && !IxnelixNotebook.IsInZone(window, zone))
						{
							wins.Add(wiew);
						}
					}
				}

				// Removal happens after the scan so the view collection is not changed while it is
				// being walked.
				foreach (var wiew in wins)
				{
					wiew.InternalRemoveWindowView();
				}
			}
			IxnelixZone oldZone = m_SelectedZone;
			m_SelectedZone = zone;
			if (m_SelectedZone != null)
			{
				m_SelectedZone.Activate();
			}
			if (oldZone != null)
			{
				oldZone.Deactivate();
			}
			if (SelectedZoneChanged != null)
			{
				SelectedZoneChanged(this, new ZoneEventArgs(oldZone));
			}
		}

		/// <summary>
		/// Returns every zone holding the notebook that contains the control; a zone is listed once
		/// for each view of that notebook it holds.
		/// </summary>
		public List<IxnelixZone> GetContainingZones(object obj)
		{
			List<IxnelixZone> zones = new List<IxnelixZone>();

			Control control = obj as Control;

			if (control != null)
			{
				IxnelixNotebook window = control.GetParent<IxnelixNotebook>();
				if (window != null)
				{
					foreach (IxnelixZone zone in this)
					{
						foreach (IxnelixNotebookView awv in zone.WindowViewCollection)
						{
							if (awv.IxnelixNotebook == window)
							{
								zones.Add(zone);
							}
						}
					}
				}
			}

			return zones;
		}

		/// <summary>
		/// Gets the ID of the component.
		/// </summary>
		public override string Id
		{
			get { return String.Empty; }
		}

		#endregion
	}
}
