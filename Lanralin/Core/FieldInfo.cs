/*
 * Describes one field: its key symbol (held by the base Field), display name, header, source, data
 * type, formatter, width, alignment, aggregation and editing flags, all serializable as data
 * members. The constructors funnel into two full protected constructors. They differ only in how
 * the base key is built: from a full symbol, or from a symbol plus a namespace. Both fill in
 * defaults for an empty header or internal id. Fields built with the light constructors are
 * completed later by SetMissingProps, which CanConvertFrom also calls on demand. Equality and
 * hashing start from the base key and then take in further members.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Drawing;
using System.Reflection;
using System.ComponentModel;

using FensaVio;

namespace Lanralin.Core
{
	[DataContract(Namespace = "")]
	[TypeConverter(typeof(CustomJsonTypeConverter<FieldInfo>))]
	public class FieldInfo : Field, ICloneable
	{
		/// <summary>
		/// Copies every member declared here by passing them to the full-symbol constructor, and
		/// Clone relies on it. A member added to FieldInfo must also be threaded through this call.
		/// </summary>
		public FieldInfo(FieldInfo fi) : this(fi.FullSymbol, fi.Name, fi.Header, fi.Source, fi.DataType, fi.Formatter, fi.InternalId,
			fi.IsInternal, fi.IsEditable, fi.Width, fi.Stance, fi.RightToLeft, fi.Align, fi.AggFunc, fi.WavgField, fi.IsChain)
		{
		}

		/// <summary>
		/// Chains through the overloads below to the symbol-plus-namespace constructor. The
		/// defaults it ends with are a null internal id (which then becomes the symbol), not
		/// internal, not editable, width 0, a new Stance, left-to-right, right alignment, no
		/// aggregation and no weighted-average field.
		/// </summary>
		public FieldInfo(string symbol, string nameSpace, string name, string header, string source, 
			Type datatype, Formatter formatter) : this(symbol, nameSpace, name, header, source, datatype, formatter, null, false) { }
		public FieldInfo(string symbol, string nameSpace, string name, string header, string source, 
			Type datatype, Formatter formatter, string internalId, bool isInternal) : this(symbol, nameSpace, name, header, source, datatype, formatter, internalId, isInternal, false, 0) { }
		protected FieldInfo(string symbol, string nameSpace, string name, string header, string source, Type datatype, Formatter formatter,
			string internalId, bool isInternal, bool isEditable, int width) : this(symbol, nameSpace, name, header, source, datatype, formatter,
			internalId, isInternal, isEditable, width, new Stance(), false, FieldAlignment.Right, AggFunc.none, null, false) { }

		/// <summary>
		/// The initializer gives right alignment to objects built by the parameterless and light
		/// constructors; the full constructors overwrite it with their align argument.
		/// </summary>
		[DataMember]
		public FieldAlignment Align = FieldAlignment.Right;

		/// <summary>
		/// Full constructor keyed by a full symbol, with the base building the key. A null or empty
		/// internalId falls back to the base's Symbol, and a null or empty header falls back to the
		/// name, so a null header with name "Price" gives Header "Price".
		/// </summary>
		protected FieldInfo(string fullSymbol, string name, string header, string source, Type datatype, Formatter formatter, 
			string internalId, bool isInternal, bool isEditable, int width, Stance stance, bool rtl, FieldAlignment align, AggFunc agg, Field wavg, bool isChain) : base(fullSymbol)
		{
			IsInternal = isInternal;
			Name = name;
			Source = source;
			DataType = datatype;
			Formatter = formatter;
			if (string.IsNullOrEmpty(internalId))
				InternalId = Symbol;
			else
				InternalId = internalId;
			Width = width;
			Header = header;
			if (string.IsNullOrEmpty(header))
				Header = name;
			IsEditable = isEditable;
			this.Stance = stance;
			RightToLeft = rtl;
			Align = align;
			AggFunc = agg;
			WavgField = wavg;
			IsChain = isChain;
		}

		/// <summary>
		/// Makes the same assignments as the full-symbol constructor, but the key comes from symbol
		/// and namespace. An empty internal id falls back to the symbol argument rather than to the
		/// base's Symbol.
		/// </summary>
		protected FieldInfo(string symbol, string nameSpace, string name, string header, string source, Type datatype,
			Formatter formatter, string internalId, bool isInternal, bool isEditable, int width, Stance stance, bool rtl, FieldAlignment align, AggFunc agg, Field wavg, bool isChain) : base(symbol, nameSpace)
		{
			IsInternal = isInternal;
			Name = name;
			Source = source;
			DataType = datatype;
			Formatter = formatter;
			if (string.IsNullOrEmpty(internalId))
				InternalId = symbol;
			else
				InternalId = internalId;
			Width = width;
			Header = header;
			if (string.IsNullOrEmpty(header))
				Header = name;
			IsEditable = isEditable;
			this.Stance = stance;
			RightToLeft = rtl;
			Align = align;
			AggFunc = agg;
			WavgField = wavg;
			IsChain = isChain;
		}

		/// <summary>
		/// Light constructors set only the key, name, source and header. DataType, Formatter and
		/// InternalId stay null until something fills them, such as SetMissingProps.
		/// </summary>
		public FieldInfo(string fullSymbol, string name) : this(fullSymbol, name, null) { }
		public FieldInfo(string fullSymbol, string name, string source) : this(fullSymbol, name, source, null) { }
		public FieldInfo(string fullSymbol, string name, string source, string header) : base(fullSymbol)
		{
			Name = name;
			Source = source;
			Header = header;
		}

		/// <summary>
		/// Parameterless form for serializers; every member keeps its default, with Align right.
		/// </summary>
		public FieldInfo() { }

		[DataMember]
		public bool IsInternal;
		[DataMember]
		public bool IsEditable;

		[DataMember]
		public string Name;
		[DataMember]
		public string Source;
		[DataMember]
		public string Header;
		[DataMember]
		public Formatter Formatter;
		[DataMember]
		public bool RightToLeft;
		[DataMember]
		public bool IsChain;
		[DataMember]
		public AggFunc AggFunc;
		[DataMember]
		public Field WavgField;

		/// <summary>
		/// Backing fields kept in step by the two properties below: setting either one recomputes
		/// the other. The string form is the one that gets serialized, since XmlSerializer ignores
		/// DataType.
		/// </summary>
		private string m_DataTypeString;
		private Type m_DataType;
		[DataMember]
		public string DataTypeString
		{
			get { return m_DataTypeString; }
			set
			{
				// Returning early on an unchanged value avoids resolving the type again.
				// Type.GetType returns null for a name it cannot resolve, which leaves the string
				// set and DataType null. A null value makes it throw, and the catch then stores an
				// empty string.
				if (m_DataTypeString == value)
					return;
				m_DataTypeString = value;
				try
				{
					m_DataType = Type.GetType(m_DataTypeString);
				}
				catch // exception - no namespace to handle
				{
					m_DataTypeString = "";
					m_DataType = null;
				}
			}
		}
		[XmlIgnore]
		public Type DataType
		{
			get { return m_DataType; }
			set
			{
				if (m_DataType == value)
					return;
				// Stores the namespace-qualified name from Type.ToString, for example
				// "System.Double", which is the form the DataTypeString setter passes to
				// Type.GetType.
				m_DataType = value;
				if (m_DataType == null)
					m_DataTypeString = "";
				else
					m_DataTypeString = m_DataType.ToString();
			}
		}

		[DataMember]
		public Stance Stance;

		[DataMember]
		public string InternalId;
		[DataMember]
		public int Width;

		/// <summary>
		/// Shared sentinel with an empty symbol, string type and a default Formatter. It is a
		/// single instance with public fields, so changing them affects every place that uses it.
		/// </summary>
		[XmlIgnore]
		static public readonly FieldInfo Empty = new FieldInfo("", null, null, null, null, typeof (string), new Formatter());

		/// <summary>
		/// Maps the field alignment to a drawing alignment and mirrors the two sides for
		/// right-to-left text. Left with RightToLeft true gives Far, Right with RightToLeft true
		/// gives Near, and Center stays Center; any other enum value throws.
		/// </summary>
		[XmlIgnore]
		public StringAlignment StringAlign
		{
			get
			{
				switch (Align)
				{
					case FieldAlignment.Center: return StringAlignment.Center;
					case FieldAlignment.Left: return RightToLeft ? StringAlignment.Far : StringAlignment.Near;
					case FieldAlignment.Right: return RightToLeft ? StringAlignment.Near : StringAlignment.Far;
				}
				throw new AceException("unexpected field alignment {0}", Align);
			}
		}

		public override string ToString()
		{
			return FullSymbol.ToString();
		}

		/// <summary>
		/// Fills gaps in place. An empty Name takes the Symbol. A missing DataType becomes Double
		/// when there is no formatter or no format string, otherwise the formatter's own type. Only
		/// after that does a missing Formatter get the default for that DataType, so the order of
		/// these steps matters.
		/// </summary>
		public virtual void SetMissingProps()
		{
			if (string.IsNullOrEmpty(Name))
				this.Name = this.Symbol;
			if (DataType == null)
			{
				if(Formatter==null || Formatter.FormatString== null)
					DataType = typeof(Double);
				else
					DataType = Formatter.GetDataType();
			}
			if(Formatter==null)
				Formatter = Core.Formatter.GetDefault(DataType);
		}

		/// <summary>
		/// Answers whether a value fits the field's type. Null always fits. With no type yet, it
		/// first runs SetMissingProps, which changes this field, and still accepts the value if no
		/// type results. An exact runtime type match skips the conversion attempt; otherwise a
		/// trial conversion decides, and its converted value is discarded.
		/// </summary>
		public bool CanConvertFrom(object val)
		{
			if (val == null)
				return true;
			if (m_DataType == null)
			{
				SetMissingProps();
				if (m_DataType == null)
					return true;
			}
			Type tv = val.GetType();
			if (m_DataType == tv)
				return true;
			object newVal;
			return FensaVio.Misc.TryCangeType(val, m_DataType, out newVal);
		}

		/// <summary>
		/// Two fields clash when they share the base key or when their names match ignoring case,
		/// for example "Price" and "PRICE" under different symbols.
		/// </summary>
		public bool Conflicts(FieldInfo field)
		{
			if (base.Equals(field)) // field symbols is the key
				return true;
			return String.Compare(field.Name, Name, true) == 0;
		}

		/// <summary>
		/// Requires an equal base key and an object of this type, then compares member by member.
		/// Name is compared ignoring case, Header and InternalId case-sensitively, the others by
		/// value or by their own Equals, and WavgField with the != operator. Source, IsEditable and
		/// IsChain are not compared.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!base.Equals(obj)) // FullSymbol is the key
				return false;
			var fld = obj as FieldInfo;
			if (fld == null)
				return false;
			if (IsInternal != fld.IsInternal)
				return false;
			if ((DataType == null && fld.DataType != null) || (DataType != null && !DataType.Equals(fld.DataType)))
				return false;
			if ((Formatter == null && fld.Formatter != null) || (Formatter != null && !Formatter.Equals(fld.Formatter)))
				return false;
			if (String.Compare(Name, fld.Name, true) != 0)
				return false;
			if (String.Compare(Header, fld.Header) != 0)
				return false;
			if (String.Compare(InternalId, fld.InternalId) != 0)
				return false;
			if ((Stance == null && fld.Stance != null) || (Stance != null && !Stance.Equals(fld.Stance)))
				return false;
			if (Width != fld.Width)
				return false;
			if (RightToLeft != fld.RightToLeft)
				return false;
			if (Align != fld.Align)
				return false;
			if (AggFunc != fld.AggFunc) 
				return false;
			if (WavgField != fld.WavgField) 
				return false;
			return true;
		}
		/// <summary>
		/// Starts from the base key's hash and XORs in the hash of each non-null member.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = base.GetHashCode(); // FullSymbol is the key
			hash ^= IsInternal.GetHashCode();
			if (DataType != null)
				hash ^= DataType.GetHashCode();
			if (Formatter != null)
				hash ^= Formatter.GetHashCode();
			if (Name != null)
				hash ^= Name.GetHashCode();
			if (Header != null)
				hash ^= Header.GetHashCode();
			if (InternalId != null)
				hash ^= InternalId.GetHashCode();
			if (Stance != null)
				hash ^= Stance.GetHashCode();
			hash ^= RightToLeft.GetHashCode();
			hash ^= Align.GetHashCode();
			hash ^= Width.GetHashCode();
			hash ^= AggFunc.GetHashCode();
			if (WavgField != null)
				hash ^= WavgField.GetHashCode();
			return hash;
		}

		public object Clone() { return new FieldInfo(this); }
	}

	/// <summary>
	/// List whose Clone builds a new list by cloning each element in order.
	/// </summary>
	[CollectionDataContract(Namespace = "")]
	public class FieldInfoList : List<FieldInfo>, ICloneable
	{
		public FieldInfoList() { }

		public object Clone()
		{
			var ret = new FieldInfoList();
			foreach (var v in this)
				ret.Add(v.Clone() as FieldInfo);
			return ret;
		}
	}
}
