/*
 * Keeps one security's feed values in a field-keyed dictionary. Between StartUpdate and EndUpdate
 * it also records each changed field, so the change set can be emitted as a compact binary delta.
 * SetValue derives extra fields (change, percentage, previous trade count) and decodes trend
 * values, while InternalSetValue stores into both the current values and any pending delta;
 * loading from a stream skips the derivation. Snapshots and deltas use a byte field count, a byte
 * field id per entry and HubTablesManager for each value, and most accesses lock on the values
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Lanralin;
using TaltaVan.Types;

namespace Lanralin.Core.K300 {

	/// <summary>
	/// This class holds Security data and provides serialize/deserialize ff
	/// </summary>
	class SecRow : ICloneable {
		/// <summary>Only those fields will remain after ClearData</summary>
		private static TAFeedField[] Fields2Keep = new TAFeedField[] { 
			TAFeedField.SecCode ,
			TAFeedField.NameHeb ,
			TAFeedField.SymbHeb ,
			TAFeedField.NameEnglish ,
			TAFeedField.SymbEnglish ,
			TAFeedField.name ,
			TAFeedField.names_full ,
			TAFeedField.Ordinal ,
			TAFeedField.MarketID ,
			TAFeedField.Type ,
			TAFeedField.SubType ,
			TAFeedField.Sector ,
			TAFeedField.SubSector ,
			TAFeedField.DerivativeType ,
			TAFeedField.NewOptionIndicator ,
			TAFeedField.UnderlyingAssetCode ,
			TAFeedField.UnderlyingAssetType ,
			TAFeedField.InTA125 ,
			TAFeedField.InTA35 ,
			TAFeedField.CurrencyType ,
			TAFeedField.CompanyNumber ,
			TAFeedField.UnderlyingAssetId ,
			TAFeedField.ISINCode ,
			TAFeedField.UnderlyingAssetSymbol,
			TAFeedField.ExchangeCode
		 };
		/// <summary>
		/// Pending change set; null means no update is in progress, which GetUpdateItem, EndUpdate
		/// and ApplyUpdates all check.
		/// </summary>
		private Dictionary<TAFeedField, object> m_UpdVals;
		private int m_UpdItem;
		private Dictionary<TAFeedField, object> m_Vals = new Dictionary<TAFeedField, object>();

		/// <summary>SecRow constructor</summary>
		public SecRow() {
		}
		#region << ICloneable Members >>
		/// <summary>Clone all except the members</summary>
		public object Clone() {
			// Shallow copy: the clone shares the same value and pending-update dictionaries as
			// this row.
			SecRow sr = (SecRow)this.MemberwiseClone();
			return sr;
		}
		/// <summary>Deep clone all including the members</summary>
		public SecRow DeepClone() {
			// Copies both dictionaries so later changes to the clone do not reach this row; the
			// stored values themselves are shared.
			SecRow sr = (SecRow)this.MemberwiseClone();
			lock (m_Vals) {
				if (m_Vals != null)
					sr.m_Vals = new Dictionary<TAFeedField, object>(this.m_Vals);
				if (m_UpdVals != null) 
					sr.m_UpdVals = new Dictionary<TAFeedField, object>(this.m_UpdVals);
			}
			return sr;
		}
		#endregion
		#region << Updates >>
		/// <summary>Update item number</summary>
		public int GetUpdateItem() {
			// Reports 0 whenever no update is open, even if an item number was set earlier.
			if (this.m_UpdVals == null)
				return(0);
			return(this.m_UpdItem);
		}
		/// <summary>Initialize update process</summary>
		public void StartUpdate(uint item) {
			this.StartUpdate((int)item);
		}
		/// <summary>Initialize update process</summary>
		public void StartUpdate(int item) {
			this.m_UpdItem = item;
			// Starting again discards any changes collected since the previous StartUpdate.
			this.m_UpdVals = new Dictionary<TAFeedField, object>();
		}
		/// <summary>Terminate update process and acquire the update result</summary>
		public byte[] EndUpdate() {
			if (this.m_UpdVals == null)
				return (null);

			// Delta layout: an Int32 item number, one byte with the changed-field count, then a
			// byte id and a value for each field.
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8);
			bw.Write(this.m_UpdItem);
			bw.Write((byte)this.m_UpdVals.Keys.Count);
			byte [] data;
			lock (this.m_Vals) {
				foreach (TAFeedField ff in this.m_UpdVals.Keys) {
					object o = null;
					if (this.m_UpdVals.TryGetValue(ff, out o)) {
						byte b = (byte)ff;
						bw.Write(b);

						//In case of one of these K300-weak-numeric-fields, put hard validation by the current data-type:
						if (ff == TAFeedField.TrendRateVsBook) {
							if (o is string)
								o = K300Provider.EncodeTrendRateVsBook((string)o);
						}
						else if (ff == TAFeedField.TrendBook) {
							if (o is string)
								o = K300Provider.EncodeTrendBook((string)o);
						}
						else if (ff == TAFeedField.TrendRate) {
							if (o is string)
								o = K300Provider.EncodeTrendRate((string)o);
						}

						WriteObject(bw, o);
					}
				}
				data = ms.ToArray();
			}
			bw.Close();
			// Clearing the change set ends the update, so a second EndUpdate returns null.
			this.m_UpdVals = null;
			return (data);
		}
		public void ApplyUpdates(SecRow sr) {
			// Merges another row's pending changes only when this row has no update of its own
			// open. The copied change set stays open here, so a later EndUpdate on this row emits
			// the same delta.
			if (m_UpdVals != null)
				return;
			if (sr.m_UpdVals == null)
				return;
			lock (m_Vals) {
				this.m_UpdItem = sr.m_UpdItem;
				this.m_UpdVals = new Dictionary<TAFeedField, object>(sr.m_UpdVals);
				foreach (TAFeedField ff in m_UpdVals.Keys) {
					object o = null;
					if (this.m_UpdVals.TryGetValue(ff, out o))
						m_Vals[ff] = o;
				}
			}
			return;
		}
		#endregion
		#region << Serialization >>
		internal void Write(BinaryWriter bw) {
			lock (this.m_Vals) {
				// Full snapshot in the same per-field layout as the delta, without the item
				// number.
				bw.Write((byte)this.m_Vals.Keys.Count);
				foreach (TAFeedField ff in this.m_Vals.Keys) {
					object o = this.GetValue(ff);
					byte b = (byte)ff;
					bw.Write(b);
					WriteObject(bw, o);
				}
			}
		}
		internal void Read(BinaryReader br) {
			int l = br.ReadByte();
			this.m_Vals.Clear();
			for (int i = 0; i < l; i++) {
				int id = br.ReadByte();
				TAFeedField ff = (TAFeedField)id;
				object o = ReadObject(br);
				// Passing isLoading as true stores raw values, so Change, the percentage and
				// PrevTradesNumber are not recomputed from stored data.
				SetValue(ff, o, true);
			}
		}
		#endregion
		#region << Data management >>
		/// <summary>Dump all fields except those in Fields2Keep</summary>
		public void ClearData() {
			// Builds a fresh dictionary holding only the Fields2Keep entries that are present,
			// then swaps it in, dropping all other values.
			Dictionary<TAFeedField, object> vals = new Dictionary<TAFeedField, object>();
			lock (this.m_Vals) {
				foreach (TAFeedField ff in SecRow.Fields2Keep) {
					object o;
					if (this.m_Vals.TryGetValue(ff, out o))
						vals[ff] = o;
				}
			}
			this.m_Vals = vals;
		}
		#endregion
		#region << Get/Set Value >>
		internal Dictionary<TAFeedField, object> GetAllData() {
			lock (m_Vals)
				return new Dictionary<TAFeedField, object>(m_Vals);
		}
		public bool Exist(TAFeedField ff) {
			lock (this.m_Vals)
				return(this.m_Vals.ContainsKey(ff));
		}
		public void ClearValue(TAFeedField ff) {
			lock (m_Vals)
				m_Vals.Remove(ff);
		}
		public object GetValue(TAFeedField ff) {
			object o = null;
			lock (this.m_Vals) {
				if (this.m_Vals.TryGetValue(ff, out o))
					return (o);
			}
			// Absent fields return CoreResult.NotAvailable rather than null, so callers can tell a
			// missing field from a stored null.
			return (CoreResult.NotAvailable);
		}
		public void SetValue(TAFeedField ff, object o, bool isLoading=false) {
			if (isLoading == false)
				if (ff == TAFeedField.Last) {
					// A new Last price recomputes Change against Base and also ChangePercentage;
					// e.g. Base 100 and Last 105 give 5 and 5. The percentage stays 0 when Base is
					// 0 or negative.
					double d = K300Provider.GetDoubleOr0(this.GetValue(TAFeedField.Base));
					double change = K300Provider.GetDoubleOr0(o) - d;
					this.InternalSetValue(TAFeedField.Change, change);
					double chgpct = 0;
					if ((change != 0) && (d > 0))
						chgpct = change / d * 100;
					this.InternalSetValue(TAFeedField.ChangePercentage, chgpct);
				}
				else if (ff == TAFeedField.TradesNumber) {
					// The current count is copied to PrevTradesNumber before the new count
					// overwrites it.
					this.InternalSetValue(TAFeedField.PrevTradesNumber, this.GetValue(TAFeedField.TradesNumber));
				}
				else if (ff == TAFeedField.TrendRateVsBook && o is uint) {
					o = K300Provider.DecodeTrendRateVsBook((uint)o);
				}
				else if (ff == TAFeedField.TrendBook && o is uint) {
					o = K300Provider.DecodeTrendBook((uint)o);
				}
				else if (ff == TAFeedField.TrendRate && o is uint) {
					o = K300Provider.DecodeTrendRate((uint)o);
				}
			this.InternalSetValue(ff, o);
		}
		private void InternalSetValue(TAFeedField ff, object o) {
			// CoreError values are dropped, leaving any existing value for the field in place.
			if (o is CoreError)
				return;
			lock (this.m_Vals) {
				// TASE decimal values are stored as double in both the current values and the
				// pending change set.
				if (o is TASEDecimalBase) {
					decimal d = (decimal)(o as TASEDecimalBase);
					this.m_Vals[ff] = (double)d;
					if (this.m_UpdVals != null) {
						this.m_UpdVals[ff] = (double)d;
					}
				}
				else {
					this.m_Vals[ff] = o;
					if (this.m_UpdVals != null) {
						this.m_UpdVals[ff] = o;
					}
				}
			}
		}
		#endregion
		internal static void WriteObject(BinaryWriter bw, object o) {
			HubTablesManager.WriteObject(bw, o);
		}
		internal static object ReadObject(BinaryReader br) {
			return(HubTablesManager.ReadObject(br));
		}
	}
	#region << Internal Types >>
	/// <summary>
	/// Carries one security code, field and value, set only through the constructor and read-only
	/// afterwards.
	/// </summary>
	[Serializable]
	public struct CellData
	{
		private int m_Seccode;
		public int Seccode
		{
			get
			{
				return m_Seccode;
			}
		}
		private TAFeedField m_Field;
		public TAFeedField Field
		{
			get
			{
				return m_Field;
			}
		}
		private object m_Data;
		public object Data
		{
			get
			{
				return m_Data;
			}
		}
		public CellData(int seccode, TAFeedField field, object data)
		{
			m_Seccode = seccode;
			m_Field = field;
			m_Data = data;
		}
	}
	/// <summary>
	/// Attribute carrying a string id that is set when the attribute is applied.
	/// </summary>
	class FieldIdAttr : Attribute {
		internal FieldIdAttr(string id) {
			this.id = id;
		}
		public string id {
			get;
			private set;
		}
	}
	#endregion
}
