/*
 * Hosts an HTML properties page for one AceRTControlBase and lets the page's script read and write
 * that control's properties by reflection. The page raises notifications such as
 * getpropertyvalue(...), getpropertyinfo(...) and setpropertyvalue(...). browser__HTMLNotify
 * dispatches these to command methods, whose JSON replies go back through Send with a running
 * message id. Before a property is first written, its old value is recorded in
 * m_ChangedProperties, and Cancel and Reset write those values back. The template is sent once the
 * HTML is ready, and the hosting form is closed through ParentForm.
 */
namespace Solvelin.Ace.UI
{
	using System;
	using System.Collections.Generic;
	using System.Windows.Forms;
	using System.ComponentModel;
	using System.Drawing.Design;
	using Solvelin.AIEBrowser;
	using Lanralin;
	using System.Reflection;
	using System.Drawing;
	using fastJSON;

	///////////////////////////////////////////////////////////////////////////
	/////
	[MziControlAttribute("PropertyControl", "PropertyControl", "__PropertyControl.png", MziControlUsage.All, "PropertyControl" )]
	[TypeConverter(typeof(MziControlTypeConverter))]
    public class PropertyControl : HtmlCtrlBase
	{
		/// <summary>
		/// Template sent to the page by OnHtmlReady.
		/// </summary>
		private string m_TemplateName;
		/// <summary>
		/// Control whose properties are read and written; when null, navigation is skipped.
		/// </summary>
		private AceRTControlBase m_AceControl;
		/// <summary>
		/// Static, so message ids keep counting across all PropertyControl instances.
		/// </summary>
		private static int m_MsgId;
		/// <summary>
		/// Property name to value before the first edit, filled by AddToUndo and replayed by
		/// PerformUndo.
		/// </summary>
		private Dictionary<string, object> m_ChangedProperties = new Dictionary<string, object>();

		/////////////////////////////////////////////////////////////////////////
		///	 cons
		public PropertyControl(AceRTControlBase control, string propsTemplate)
            : base(AceBase.ApplicationOptions.PropsControl)
		{
			m_AceControl = control;
			m_TemplateName = propsTemplate;

			m_SupportAccount = false;
			m_SupportItems = false;
            OrdenaryClose = false;
		}

		///////////////////////////////////////////////////////////////////////////
		///	 public
		public Form ParentForm { get; set; }
        /// <summary>
        /// Set to true before ParentForm.Close runs, so it is already true while the form's closing
        /// events fire.
        /// </summary>
        public bool OrdenaryClose { get; set; } // call close from pressing Close Button (or via API)

        ///////////////////////////////////////////////////////////////////////////
        ///	protected
        protected override void DoItemNavigate(Lanralin.Core.Item it)
        {
            if (m_AceControl == null)
                return;

			// Falls back to the wrapped control's active item, then to a placeholder item, so the
			// base never receives null.
			Lanralin.Core.Item item = it ?? m_AceControl.GetActiveItem() ?? new Lanralin.Core.Item("dummyitem");
			base.DoItemNavigate(item);
		}

		public void StartNavigate()
		{
			if (m_AceControl == null)
				return;

			// Uses this control's own GetActiveItem, not the wrapped control's; DoItemNavigate may
			// still substitute another item.
			Lanralin.Core.Item item = GetActiveItem() ?? new Lanralin.Core.Item("dummyitem");
			DoItemNavigate( item );
		}


		void Send( string message, object data = null )
		{
			// Post-increment, so the first message sent carries id "0" and each later one is one
			// higher.
			Send( message, (m_MsgId++).ToString(), data );
		}
	
		protected override void browser__HTMLNotify(aieBrowserEventArgs e)
		{
			Logger.WriteLine("browser__HTMLNotify: {0}", e.Url );
	
			// Reads the property named in the notification and replies with a JSON {name, val}
			// object.
			if (e.Url == (rx_i)@"getpropertyvalue\((.*)\)")
			{
				string result = GetPropertyValueCmd(rx.D1);
				Send("ongetpropertyvalue", result);
			}
			else if (e.Url == (rx_i)@"getpropertyinfo\((.*)\)")
			{
				// Replies with "{}" when the property does not exist.
				string result = GetPropertyInfoCmd(rx.D1);
				Send("ongetpropertyinfo", result);
			}
			else if (e.Url == (rx_i)@"setpropertyvalue\((.*)\)")
			{
				// Sends no reply; success or failure is visible only in the log.
				SetPropertyValueCmd( rx.D1 );
			}
			else if (e.Url == "Close")
			{
				// Immediate close, which skips the "onclose" round trip that Close() with no
				// argument makes.
				Close( true );
			}
			else if (e.Url == "Cancel")
			{
				Cancel();
			}
			else if (e.Url == "Reset")
			{
				Reset();
			}
			else if (e.Url == "Advance")
			{
				ShowAdvancePropertiesDialog();
			}
            else if (e.Url.StartsWith("log:"))
            {
                // Returns without calling the base, so log messages are only written here.
                Logger.WriteLine("JS {0}", e.Url);
                return;
            }
			else
				base.browser__HTMLNotify(e);
		}

		/////////////////////////////////////////////////////////////////////////
		///	externals
		//
		public bool Close( bool Immediate = false)
		{
			// Without Immediate, only the page is told; the form closes when a later Close(true)
			// runs, for example on a "Close" notification.
			if (!Immediate)
			{
				Send("onclose", null);
				return true;
			}
            else
            {
                OrdenaryClose = true;

                Form f = ParentForm;
                if (f == null)
                    return false;
                f.Close();
                return true;
            }
		}

		public bool Cancel()
		{
            // Edits are reverted before the form closes; undoJs is false because the page is going
            // away and needs no "onreset".
            OrdenaryClose = true;
            PerformUndo( false );

			Form f = ParentForm;
			if (f == null)
				return false;
			f.Close();
			return true;
		}

		public void Reset()
		{
			PerformUndo( true );
		}

		public void ShowAdvancePropertiesDialog()
		{
			MziGui.Application.ShowPropertiesForObject( m_AceControl );
			// Cancel reverts this page's edits and closes its form after the other properties view
			// has been opened.
			this.Cancel();
		}

		/////////////////////////////////////////////////////////////////////////
		///	 privates
		///	 handlers
		protected override void OnHtmlReady()
		{
			base.OnHtmlReady();
			// Must follow base.OnHtmlReady so the template goes to a page that is ready.
			this.TrySendTemplate(m_TemplateName);
		}

		private string GetPropertyValueCmd(string prop)
		{
			prop = prop.Trim();
			object val = GetPropertyValue( m_AceControl, prop );
			// A null property value or an unknown property both produce val "".
			PropertyValueJs o = new PropertyValueJs { name = prop, val = val != null ? val.ToString() : "" };
			return ToJson(o);
		}

		private string GetPropertyInfoCmd( string prop )
		{
			prop = prop.Trim();
			PropertyInfoJs info = GetPropertyInfoJs( prop );
			if (info == null)
				return "{}";
			return ToJson(info);
		}

		private bool SetPropertyValueCmd( string prop )
		{
			// Only the first comma separates name from value; for "Text, a,b" the name is "Text"
			// and the value, rejoined and trimmed, is "a,b".
			string[] props = prop.Split( new char[] { ',' } );
			string val = null;
			if (props.Length < 2)
				return false;
			prop = props[0];
			if (props.Length == 2)
			{
				val = props[1];
			}
			else
			{
				List<string> l = new List<string>( props );
				l.RemoveAt( 0 );
				val = string.Join( ",", l );
			}
			prop = prop.Trim();
			val = val.Trim();
			return SetPropertyValueCmd( prop, val );
		}

		private bool SetPropertyValueCmd( string prop, string val )
		{
			var p = GetPropertyInfo( m_AceControl, prop );
			if (p == null)
				return false;
			if (!p.CanWrite)
				return false;

			try
			{
				// The old value is recorded before any conversion is tried, so a failed set still
				// leaves an undo entry.
				AddToUndo( prop );
				string typeName = GetPropTypeName( p );

				if (typeName == "String")
				{
 					p.SetValue( m_AceControl, val, null );
					return false;
				}
				if (typeName == "DateTime")
				{
					DateTime dt;
					// If parsing fails, control falls through to the TypeConverter attempt below.
					if (DateTimeParser.TryParseExact(val, out dt))
					{
						p.SetValue(m_AceControl, dt, null);
						return false;
					}
				}
				else if (typeName == "Object")
				{
					if (m_AceControl.SetStringProperty( prop, val ))
						return true;
					return Util.Reflection.SetProperty(m_AceControl, prop, val);
				}

				// try get TypeConverter
				TypeConverter tc = TypeDescriptor.GetConverter( p.PropertyType );
				// ConvertFromInvariantString parses independently of the current culture; a
				// conversion error is caught and logged below.
				if (tc != null && tc.CanConvertFrom(typeof(string)))
				{
					p.SetValue( m_AceControl, tc.ConvertFromInvariantString( val ), null );
					return true;
				}
			}
			catch (Exception ex)
			{
				Logger.WriteVerbose("{0}: Fail to set property value {1}={2}", ex.Message, prop, val ?? "null");
			}

			return false;
		}

		private object GetPropertyValue(object obj, string prop)
		{
			var p = GetPropertyInfo( obj, prop );
			if (p == null)
				return null;

			return p.GetValue( obj, null );
		}

		private System.Reflection.PropertyInfo GetPropertyInfo(object obj, string prop)
		{
			if (string.IsNullOrEmpty( prop ))
				return null;

			// Includes non-public instance properties, so the page can reach members that are not
			// public.
			return obj.GetType().GetProperty( prop, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
		}

		private string GetPropTypeName(System.Reflection.PropertyInfo propInfo)
		{
			if (propInfo == null)
				return null;

			// get type
			Type t = propInfo.PropertyType;

			// normalize name
			string name;
			// Enums map to "Enum" and every class except String to "Object"; structs keep their
			// type name, e.g. Color stays "Color" and Int32 becomes "Int".
			if (t.IsEnum)
				name = "Enum";
			else if (t.IsClass && t.Name != "String")
				name = "Object";
			else
			{
				name = t.Name;
				// normalize Int32 to Integer and Int64 to Long and Int16 to Short
				switch (name)
				{
					case "Int32": name = "Int"; break;
					case "Int64": name = "Long"; break;
					case "Int16": name = "Short"; break;
				}
			}

			return name;
		}

		private PropertyInfoJs GetPropertyInfoJs(string prop)
		{
			var p = GetPropertyInfo(m_AceControl, prop);
			if (p == null)
				return null;

			PropertyInfoJs r = new PropertyInfoJs();
			r.name = p.Name;
			r.type = GetPropTypeName( p );

			// Only enums get AvailableValues; for other types the field stays null and is left out
			// of the JSON.
			if (p.PropertyType.IsEnum)
				r.AvailableValues = GetEnumValues(p);

			object val = p.GetValue( m_AceControl, null );
			if (val != null)
			{
				if (r.type == "Color" && val is Color)
				{
					// Colors go out in HTML form, e.g. Color.FromArgb(255, 0, 0) becomes
					// "#FF0000".
					r.val = ColorTranslator.ToHtml((Color)val);
					return r;
				}
				if (r.type == "Object")
				{
					// ugly technique to serialize Json
					var t = val.ToString();
					t += ((rx)@"\r|\n" )/ " ";
					t += ((rx)"\"")/ @"\""";
					r.val = t;
					return r;
				}

				// simple value
				r.val = val.ToString();
			}

			// When the value is null, val stays null and ToJson drops it from the output.
			return r;
		}

		private string[] GetEnumValues(System.Reflection.PropertyInfo propInfo)
		{
			if (propInfo == null || !propInfo.PropertyType.IsEnum)
				return null;

			Array a = Enum.GetValues( propInfo.PropertyType );
			List<string> list = new List<string>();
			foreach (object o in a )
			{
				string s = o.ToString();
				// GetHebEnumValue falls back to the field name, so a value Left with no attribute
				// yields "Left@Left".
				string k = GetHebEnumValue( o );
				if (!string.IsNullOrEmpty( k ))
					s += "@" + k;
				list.Add( s );
			}
			return list.ToArray();
		}

		/// <summary>
		/// Returns the first text found, checking GlobalizedDescriptionAttribute, then
		/// EnumDisplayNameAttribute, then DescriptionAttribute, and otherwise the enum field's
		/// name.
		/// </summary>
		public static string GetHebEnumValue(object value)
		{
			Type type = value.GetType();
			FieldInfo info = type.GetField(Enum.GetName(type, value));

			object[] attr = info.GetCustomAttributes(typeof (GlobalizedDescriptionAttribute), false);

			if (attr.GetLength(0) > 0)
				return ((DescriptionAttribute)attr[0]).Description;

			attr = info.GetCustomAttributes(typeof (EnumDisplayNameAttribute), false);

			if (attr.GetLength(0) > 0)
				return ((EnumDisplayNameAttribute)attr[0]).EnumDisplayName;

			attr = info.GetCustomAttributes(typeof(DescriptionAttribute), false);

			if (attr.GetLength(0) > 0)
				return ((DescriptionAttribute)attr[0]).Description;

			return info.Name;
		}

		private void AddToUndo(string prop)
		{
			if (string.IsNullOrEmpty( prop ))
				return;
			// Only the first change of a property is recorded, so undo restores the value from
			// before the whole editing session.
			if (m_ChangedProperties.ContainsKey( prop ))
				return; // existing (only first time is add to Undo list)
			object val = GetPropertyValue( m_AceControl, prop );
			// A null original is stored as "" and written back as "" by PerformUndo.
			m_ChangedProperties[prop] = (val == null) ? "" : val;
		}

		public void PerformUndo( bool undoJs = false )
		{
			// Entries are not removed here, so a later Reset or Cancel restores the same original
			// values again.
			foreach (string prop in m_ChangedProperties.Keys )
			{
				var pinfo = GetPropertyInfo( m_AceControl, prop );
				if (pinfo == null)
					continue;
				object val = m_ChangedProperties[prop];
				try
				{
					pinfo.SetValue( m_AceControl, val, null );
				}
				catch (Exception ex)
				{
					// Catching per property lets one failed restore leave the others to run.
					Logger.WriteVerbose( "{0}: Fail to perform undo prop = {1}", ex.Message, prop );
				}
			}
			// Only Reset asks the page to refresh through "onreset".
			if (undoJs)
				Send("onreset", "");
		}


        /// <summary>
        /// convert object to json using fastJSON
        /// </summary>
        /// <param name="o">object to serialize</param>
        /// <param name="save2File">true NOT change ui view, false change ui to view</param>
        /// <returns></returns>
        public static string ToJson(object o, bool save2File = false)
        {
            JSONParameters param = new JSONParameters();
            // Null fields are omitted and UseExtensions is off, so the page receives plain JSON
            // without fastJSON type metadata.
            param.SerializeNullValues = false;
            param.UseExtensions = false;
            try
            {
                string json = JSON.ToJSON(o, param);

                // fastJson is not escape '\n' for string! escapy!!!

                if (!save2File) // for citaion
                    json += (rx)@"\\n" / @"\\n";

                return json;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "ChatControl: Fail to parse JSon object");
                // On a serialization error the caller receives null and passes it on as the
                // message data.
                return null;
            }
        }

	}

	/// <summary>
	/// Reply shape for getpropertyinfo; fastJSON uses the field names as JSON keys.
	/// </summary>
	public class PropertyInfoJs
	{
		public string name;
		public string val;
		public string type;
		public string[] AvailableValues;
	}

	/// <summary>
	/// Reply shape for getpropertyvalue.
	/// </summary>
	public class PropertyValueJs
	{
		public string name;
		public string val;
	}
}
