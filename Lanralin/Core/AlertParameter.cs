/*
 * Holds one alert parameter: id, kind, caption, formula, properties and a value whose runtime type
 * depends on the kind. Item holds an Item, ItemInfo or string; Field holds a Field or FieldInfo;
 * Operator holds an AceOperator; Bool holds a bool, Number a decimal and Text a string. FieldValue
 * holds a double, a string or the formatter's type. Values arrive as text through GetParseValue,
 * either from XML or through SValue. Data contracts carry Item and Field values through
 * ItemInfoVal and FieldInfoVal, each accessor acting only for its own kinds. Values leave through
 * FormattedValue for display, Value4Sheet for sheets and GetAsXmlElement for XML.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using FensaVio;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Lanralin.Core
{
    [DataContract( Namespace = "" )]
	public class AlertParameter
	{
        /// <summary>
        /// Filled from Id on first read and never reset, so a later change of Id does not reach
        /// CellLocation.
        /// </summary>
        private String m_CellLocation = null;
        private object m_Value;
        
        /// <summary>
        /// An empty caption is replaced by a default chosen by kind. GetDefaultCaption throws for
        /// kinds without a default, such as FieldValue, so those kinds need a caption here.
        /// </summary>
        public AlertParameter(String id, AlertParamKind paramKind, object value, String caption,
            String formula, Dictionary<String, String> props)
		{
			Id = id;
			ParameterKind = paramKind;
            m_Value = value;
            if (!String.IsNullOrEmpty(caption))
                Caption = caption;
            else 
                Caption = GetDefaultCaption();

			ValueReadOnly = true;
            // DependentProps is true when the kind's numeric value is below 31. The XML
            // constructor applies the same test.
            DependentProps = ((int)paramKind < 31);
            Formula = formula;
            Properties = props;

		}
        #region Construction from XML
        /// <summary>
        /// Requires Id, Kind and Value attributes. A missing one returns null from the indexer and
        /// throws on .Value. An unknown Kind makes Enum.Parse throw. Caption, Formula and
        /// Properties are not read, so Caption stays null rather than taking its default.
        /// </summary>
        public AlertParameter(XmlElement el)
        {
            /*
             * <Param Id="C1" Kind="Item" Value="Bond" />
             */
            Trace.Assert(el.Name == "Param");

            Id = el.Attributes["Id"].Value;

            String sKind = el.Attributes["Kind"].Value;
            ParameterKind = (AlertParamKind)Enum.Parse(typeof(AlertParamKind), sKind);

            String sVal = el.Attributes["Value"].Value;
            // GetAsXmlElement writes DataType only for FieldValue parameters, and it restores the
            // original runtime type. Without it, parsing goes by kind. Formatter is still null
            // here, so a FieldValue value becomes a double or stays a string.
            if (el.HasAttribute("DataType"))
            {
                String sType = el.Attributes["DataType"].Value;
                m_Value = GetParseValue(sVal, sType); //Number, FieldValue וכד
            }
            else
            {
                m_Value = GetParseValue(sVal, ParameterKind);
            }

            DependentProps = ((int)ParameterKind < 31);
            ValueReadOnly = true;
        }
        #endregion

        #region Properties
        [DataMember]
		public String Id { get; set; }
        [DataMember]
		public AlertParamKind ParameterKind { get; set; }
        [DataMember]
        public bool DependentProps { get; set; }
        [DataMember]
        public String Formula { get; set; }
        [DataMember]
        public Formatter Formatter { get; set; }
        [DataMember]
        public bool ValueReadOnly { get; set; }
        [DataMember]
		public String Caption { get; set; }
        [DataMember]
        public Dictionary<String, String> Properties { get; set; }
        
        [XmlIgnore]
        public String CellLocation
        {
            get
            {
                if (m_CellLocation == null)
                    m_CellLocation = Id; 
                return m_CellLocation;
            }
        }       
		[XmlIgnore]
        public object Value
		{
			get
			{
				return m_Value;
			}
            set
            {
                if (m_Value == value)
                    return;

                m_Value = value;
            }
		}

        /// <summary>
        /// Members without Order, including ParameterKind and Formatter, are handled before these
        /// three. Their setters therefore already know the kind and formatter during
        /// deserialization.
        /// </summary>
        [DataMember(Order = 0)]
        public String SValue
        {
            get
            {
                // Field and Item values travel through FieldInfoVal and ItemInfoVal instead. For
                // Operator this yields the enum name, which the setter parses back to the same
                // AceOperator.
                if (ParameterKind == AlertParamKind.Field ||
                    ParameterKind == AlertParamKind.Item)
                    return null;

                if (m_Value == null) return null;
                return m_Value.ToString();
            }
            set
            {
                if (ParameterKind == AlertParamKind.Field ||
                    ParameterKind == AlertParamKind.Item)
                    return;

                // Parses by kind. For example, Number "12.5" becomes decimal 12.5 through
                // Decimal.Parse under the current culture.
                m_Value = GetParseValue(value, ParameterKind);
            }
        }
        [DataMember(Order = 1)]
        public FieldInfo FieldInfoVal
        {
            get
            {
                // A Field is converted to a FieldInfo built from its FullSymbol and Symbol. Any
                // other value type yields null.
                if (ParameterKind != AlertParamKind.Field) return null;
                if (m_Value == null) return null;
                if (m_Value is FieldInfo) return m_Value as FieldInfo;
                var @field = m_Value as Field;
                if (@field == null) return null;
                return new FieldInfo(@field.FullSymbol, @field.Symbol);
            }
            set
            {
                if (ParameterKind != AlertParamKind.Field) return;
                if (value == null) { m_Value = null; return; }
                // Stores a FieldInfo built from the incoming one, not the incoming instance.
                m_Value = new FieldInfo(value);

            }
        }
        [DataMember(Order = 2)]
        public ItemInfo ItemInfoVal
        {
            get
            {
                // An ItemInfo is returned as is and an Item is wrapped. A non-empty string is used
                // as both constructor arguments. Anything else yields null.
                if (ParameterKind != AlertParamKind.Item) return null;
                if (m_Value is ItemInfo) return m_Value as ItemInfo;
                if (m_Value is Item) return new ItemInfo(m_Value as Item);
                if (!(m_Value is String)) return null;
                var sVal = m_Value as String;
                if (String.IsNullOrEmpty(sVal)) return null;
                return new ItemInfo(sVal, sVal);
            }
            set
            {
                if (ParameterKind != AlertParamKind.Item) return;
                // Stored as given, including null.
                m_Value = value;                
            }
        }
		[XmlIgnore]
        public String FormattedValue
		{
			get
			{
				if( Value == null ) return String.Empty;

				String s = null;

				switch( ParameterKind )
				{
					case AlertParamKind.Bool:
					case AlertParamKind.Number:
					case AlertParamKind.Text:
					case AlertParamKind.FieldValue:
                    {
                        // Uses the value's runtime type so the formatter can pick a matching
                        // format.
                        if (Formatter != null)
                            s = Formatter.ToString(Value, m_Value.GetType(), 100);
                        else
                            s = Value.ToString();
                    } 
                    break;
					case AlertParamKind.Item:
						{
                            // Returns the name directly.
                            if (Value is ItemInfo) return ((ItemInfo)Value).Name;
							s = Value.ToString();
						} break;
					case AlertParamKind.Field:
						{
                            if (Value is FieldInfo) s = ((FieldInfo)Value).Name;
                            else s = Value.ToString();
						} break;
					case AlertParamKind.Operator:
						{
							// The cast throws if the value is not an AceOperator. List and any
							// unhandled kinds reach the default branch and throw.
							s = ((AceOperator)Value).HebName;
						} break;
					default:
						throw new ArgumentException("bad or unhandle type " + ParameterKind.ToString());
				}

				return s;
			}
		}
        [XmlIgnore]
        public object Value4Sheet
        {
            get 
            {
                // Item and Field reduce to their Symbol, and an operator becomes its enum name.
                // ItemInfo, FieldInfo and all other values pass through unchanged.
                switch (ParameterKind)
                {
                    case AlertParamKind.Item:
                        if (m_Value is Item)
                            return ((Item)m_Value).Symbol;
                        break;
                    case AlertParamKind.Field:
                        if (m_Value is Field)
                            return ((Field)m_Value).Symbol;
                        break;
                    case AlertParamKind.Operator:
                        if (m_Value is AceOperator)
                            return m_Value.ToString();
                        break;
                    default:
                        break;
                }
                return m_Value;
            } 
        }
        #endregion

        public String GetProperty( String key )
		{
			if( Properties == null || String.IsNullOrEmpty( key ) ) return null;
			
			String s;
			// The key is lowercased before lookup, so it matches only keys stored in lowercase
			// unless the dictionary's comparer ignores case. A miss returns null because
			// TryGetValue sets s to null.
			String kl = key.ToLower();
			if( Properties.TryGetValue( kl, out s ) )
				return s;

			return s;
		}
        private String GetDefaultCaption()
        {
            switch (ParameterKind)
            {
                case AlertParamKind.Bool:
                    return "כן/לא";
                case AlertParamKind.Number:
                    return "מספר";                
                case AlertParamKind.Text:
                    return "טקסט";                
                case AlertParamKind.Item:
                    return "נייר";
                case AlertParamKind.Field:
                    return "שדה";
                case AlertParamKind.Operator:
                    return "אופרטור";
                case AlertParamKind.List:
                    return "רשימה";
                
                default:
                    throw new ArgumentException("bad or unhandle type " + ParameterKind.ToString());
            }
        }

        public object GetParseValue(String sval, String stype)
        {
            //используется в процессе xml десериализации
             //которая возвращает стринги

            if (String.IsNullOrEmpty(sval)) return null;
            
            // Type text containing "field", "item" or "aceoperator" in any case goes to kind-based
            // parsing. These checks run in that order before any type lookup, so a type name
            // containing "item" never reaches Type.GetType.
            String ltype = stype.ToLower();                    
            if (ltype.Contains("field"))
            {
                return GetParseValue(sval, AlertParamKind.Field);                    
            }
            else if (ltype.Contains("item"))
            {
                return GetParseValue(sval, AlertParamKind.Item);                    
            }
            else if (ltype.Contains("aceoperator"))
            {
                return GetParseValue(sval, AlertParamKind.Operator); 
            } 
            
            // Example: DataType "System.Double" with "3.5" gives double 3.5. An unknown type
            // throws AceException, and text that fails to convert throws from ChangeType.
            Type type = Type.GetType(stype, false, false);
            if (type == null) throw new AceException("Alerts - bad parameter datatype " + stype);
            return Convert.ChangeType(sval, type);            
        }
        public object GetParseValue(String sval, AlertParamKind pKind)
        {
            if(String.IsNullOrEmpty(sval)) return null;
            if (pKind == AlertParamKind.Text) return sval; //не парсим текст!
            
            switch (pKind)
            {
                case AlertParamKind.Item:
                    return new Item(sval);
                case AlertParamKind.Field:
                    return new Field(sval);
                case AlertParamKind.Operator:
                    return AceOperator.Parse(sval);
                // With a format string, the text is converted to the formatter's data type, and
                // any failure yields null. Otherwise the text becomes a double when TryParseBlind
                // succeeds and stays a string when it does not.
                case AlertParamKind.FieldValue: 
                    //если установлен формат строки - то преобразуем - иначе пытаемся как double
                    if (Formatter != null 
                        && Formatter.FormatString != null)
                    {
                        try
                        {
                            return Convert.ChangeType(sval, Formatter.GetDataType());
                        }
                        catch
                        {
                            return null; 
                        }
                    }
                    else
                    {
                        double d;
                        if (FensaVio.Misc.TryParseBlind(sval, out d)) return d;
                        return sval;
                    }
                case AlertParamKind.Bool:
                    // Bool and Number throw on malformed text.
                    return Boolean.Parse(sval);
                case AlertParamKind.Number:
                    return Decimal.Parse(sval);
                default:
                    throw new ArgumentException("bad or unhandle type " + pKind.ToString());
            }            
        }
        
        /// <summary>
        /// Copies everything except Id and the cached cell location. Properties and Formatter are
        /// shared by reference.
        /// </summary>
        public void CopyTo(AlertParameter ap)
        {
            ap.Properties = Properties;
            ap.ParameterKind = ParameterKind;
            ap.Caption = Caption;
            ap.ValueReadOnly = ValueReadOnly;
            ap.DependentProps = DependentProps;
            ap.Formula = Formula;
            ap.Formatter = Formatter;
            ap.Value = Value;

        }
        #region XML output
        public XmlElement GetAsXmlElement(XmlDocument doc)
        {
            String val;
            // Field and Item are written through their own ToString. An operator writes its enum
            // name, which AceOperator.Parse reads back.
            if (Value == null) val = String.Empty;            
            else if (Value is Field) val = ((Field)Value).ToString();
            else if (Value is Item) val = ((Item)Value).ToString();            
            else val = Value.ToString();

            XmlElement el = doc.CreateElement("Param");
            el.SetAttribute("Id", Id);
            el.SetAttribute("Kind", ParameterKind.ToString());
            // DataType records the runtime type name, for example "System.Double", so the XML
            // constructor restores the same type. Caption, Formula and Properties are not written.
            if ((ParameterKind == AlertParamKind.FieldValue) && (Value != null))
                el.SetAttribute("DataType", Value.GetType().ToString());
            el.SetAttribute("Value", val);
            return el;
        }
        #endregion

        #region Public Methods
        public override bool Equals(object obj)
        {
            // The default comparison includes the value and the property contents.
            return Equals(obj, true);
        }
        /// <summary>
        /// Without withValue, it compares only the definition: id, kind, caption, formula, and
        /// whether Properties exist and how many entries they hold. Id must be non-null on this
        /// instance.
        /// </summary>
        public virtual bool Equals(object obj, bool withValue)
        {            
            AlertParameter ap = obj as AlertParameter;
            if (ap == null) return false;

            if (!Id.Equals(ap.Id)) return false;
            if (ParameterKind != ap.ParameterKind) return false;
            if ((Caption == null) && (ap.Caption != null)) return false;
            if ((Caption != null) && !Caption.Equals(ap.Caption)) return false;
            if (!String.Equals(Formula, ap.Formula)) return false;

            if ((Properties == null) != (ap.Properties == null)) return false;
            if ((Properties != null) && (ap.Properties != null) &&
                (Properties.Count != ap.Properties.Count)) return false;

            if (withValue)
            {
                // Values are compared with the runtime type's Equals. AceOperator values match by
                // reference, which holds because parsing returns shared instances.
                if ((m_Value == null) != (ap.Value == null)) return false;
                if ((m_Value != null) && !m_Value.Equals(ap.Value)) return false;

                if (!Properties.EqualsTo(ap.Properties)) return false;
            }
            return true;
        }        
        #endregion
    }
}
