/*
 * Holds the zones and tracks which one is selected. Changing the selection activates the new zone,
 * deactivates the old one and raises both SelectedZoneChanged and an application event. On every
 * property change of the collection, the selection is cleared if the selected zone is no longer in
 * it.
 */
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
	[AceObjectImage("Solvelin.Ace.UI.Resources.zones.png;Mzi")]
	public class MziZoneCollection : AceCollectionWithEvents<MziZone>
	{
		MziZone m_SelectedZone;

		#region Events

		public event ZoneEventHandler SelectedZoneChanged;
		#endregion
		#region Construction

		public MziZoneCollection()
		{
			PropertyChanged += HandlePropertyChanged;
		}

		/// <summary>
		/// When the selected zone has left the collection, InternalSetZone(null) removes its detail
		/// windows, clears the selection, deactivates it and raises SelectedZoneChanged.
		/// </summary>
		void HandlePropertyChanged(object sender, EventArgs e)
		{
			if (m_SelectedZone == null)
			{
				return;
			}

			bool found = false;
			foreach (MziZone zone in this)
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

		/// <summary>
		/// newIndex is an insertion point in the current order, so a forward move is reduced by one
		/// after removal shifts later items. Example: in A,B,C,D, moving A to 3 inserts at 2 and
		/// gives B,C,A,D; moving a zone to its own index or the next one does nothing. The
		/// selection is saved and restored around the move.
		/// </summary>
		public void RelocateZone(MziZone zone, int newIndex)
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

			if (oldIndex == -1 || oldIndex == newIndex || newIndex == -1 || oldIndex == newIndex - 1)
			{
				return;
			}

			if (oldIndex < newIndex)
			{
				newIndex--;
			}
			MziZone current = MziGui.Application.ZoneCollection.SelectedZone;
			base.Remove(zone);
			Insert(newIndex, zone);
			MziGui.Application.ZoneCollection.SelectedZone = current;
		}


		#region Properties

		/// <summary>
		/// Gets the zone selected if any
		/// </summary>
		[Saveable]
		[GlobalizedDisplayName("אזור נוכחי")]
		[GlobalizedCategory("Properties")]
		public MziZone SelectedZone
		{
			get
			{
				return m_SelectedZone;
			}
			// InternalSetZone activates the new zone while the old selection is still known, after
			// which the old zone's notebooks are set inactive and hidden, except those shared with
			// the new zone. Setting null skips InternalSetZone, so no SelectedZoneChanged event
			// fires, though the application event still does.
			set
			{
				if (m_SelectedZone == value)
				{
					return;
				}
				MziZone oldValue = m_SelectedZone;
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
				MziGui.OnAceApplicationEvent(AceApplicationEventType.SelectedZoneChanged, m_SelectedZone);

			}
		}

		/// <summary>
		/// With no prior selection, every zone is first deactivated. Otherwise the old zone's
		/// notebooks whose details type is not None and that are not in the new zone are removed
		/// before the switch.
		/// </summary>
		internal void InternalSetZone(MziZone zone)
		{
			if (m_SelectedZone == null)
			{
				foreach (var z in MziGui.Application.ZoneCollection)
				{
					z.Deactivate();
				}
			}
			else
			{
				var wins = new List<MziNotebookView>();
				foreach (var wiew in m_SelectedZone.WindowViewCollection)
				{
					var window = wiew.MziNotebook;
					if (window != null)
					{
						if (window.DetailsType != DetailsWindowType.None && !MziNotebook.IsInZone(window, zone))
						{
							wins.Add(wiew);
						}
					}
				}

				foreach (var wiew in wins)
				{
					wiew.InternalRemoveWindowView();
				}
			}
			MziZone oldZone = m_SelectedZone;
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
		/// Finds the notebook that contains the control and lists each zone with a view on it, once
		/// per matching view. A non-control, or a control outside a notebook, gives an empty list.
		/// </summary>
		public List<MziZone> GetContainingZones(object obj)
		{
			List<MziZone> zones = new List<MziZone>();

			Control control = obj as Control;

			if (control != null)
			{
				MziNotebook window = control.GetParent<MziNotebook>();
				if (window != null)
				{
					foreach (MziZone zone in this)
					{
						foreach (MziNotebookView awv in zone.WindowViewCollection)
						{
							if (awv.MziNotebook == window)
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
