/*
 * Defines data contracts that serialize in the empty XML namespace, plus helpers for login info
 * and tokens. LoginInfo stores its services as an array of id/url pairs for serialization and
 * converts them to and from a dictionary. Its TypeConverter turns the whole object into and out of
 * a JSON string with fastJSON. CoreToken writes its fields as a '!'-separated string and parses
 * '!' or '-' separated strings back. When asked, it checks the trailing code as a salted SHA1 hash
 * of the leading fields plus the shared PassKey.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using fastJSON;

namespace Lanralin.Core
{
    #region stance

    [DataContract(Namespace = "")]
    public class Stance
    {
        [DataMember]
        public StanceType Type;
        [DataMember]
        public string CompareField;

        /// <summary>
        /// The parameterless constructor gives StanceType.None with an empty compare field, never a
        /// null one.
        /// </summary>
        public Stance() : this(StanceType.None, "") {}

        public Stance(StanceType st, string f)
        {
            Type = st;
            CompareField = f;
        }
    }

    public static class StanceValueExtension
    {
        /// <summary>
        /// Returns null for the default StanceValue and the ToString text for any other value.
        /// </summary>
        public static string StyleString(this StanceValue sv)
        {
            if (sv == default(StanceValue)) return null;
            return sv.ToString();
        }
    }

    #endregion

    #region responses

    [DataContract(Namespace = "")]
    public class ArrayResponse
    {
        [DataMember]
        public StringArray Values;
        [DataMember]
        public string Error = string.Empty;
    }

    [CollectionDataContract(Namespace = "")]
    public class StringArray : List<string>
    {
    }

    [DataContract(Namespace = "")]
    public class ClusterSearchResponse
    {
        [DataMember]
        public string ClusterId;
        [DataMember]
        public int RowIndex;

        /// <summary>
        /// RowIndex starts at -1 rather than 0, so an instance built without a row can be told
        /// apart from one pointing at row 0.
        /// </summary>
        public ClusterSearchResponse()
        {
            RowIndex = -1;
        }

        public ClusterSearchResponse(string cid, int row)
        {
            ClusterId = cid;
            RowIndex = row;
        }
    }

    public enum ExecutionType
    {
        Regular,
        Simulation
    }

    #endregion

    #region aocsession

    [DataContract(Namespace = "")]
    public class SessionUser
    {
        [DataMember]
        public string Name;
        [DataMember]
        public string Software;
        [DataMember]
        public string Version;
        [DataMember]
        public string Ip;
        [DataMember]
        public DateTime StartTime;
        [DataMember]
        public DateTime LastUpdate;
    }
    

	[TypeConverter(typeof(LoginInfoTypeConverter))]
	[DataContract(Namespace="")]
	public class LoginInfo
	{
		[DataMember]
		public string Token;
		[DataMember]
		public TokenServiceInfo[] Services;
		
		/// <summary>
		/// Returns null when no services are set. ToDictionary throws if two entries share an Id or
		/// an Id is null.
		/// </summary>
		public Dictionary<string, string> GetServices()
		{
			if (Services == null) return null;
			return Services.ToDictionary(x => x.Id, x=> x.Url);
		}
		
		/// <summary>
		/// A null dictionary clears Services; otherwise each key/value pair becomes one
		/// TokenServiceInfo in enumeration order.
		/// </summary>
		public void SetServices(Dictionary<string, string> services)
		{
			if (services == null) { Services = null; return; }
			Services = services.Select(x => new TokenServiceInfo() {Id = x.Key, Url = x.Value}).ToArray();
		}
	}
	
	[DataContract(Namespace="")]
	public class TokenServiceInfo
	{
		[DataMember]
		public string Id;
		[DataMember]
		public string Url;
	}
    
	public class LoginInfoTypeConverter : System.ComponentModel.TypeConverter  
	{  
	    public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)  
	    {  
	        if (sourceType == typeof(string))  
	            return true;  
	        return base.CanConvertFrom(context, sourceType);  
	    }  
	  
	    /// <summary>
	    /// A string that fastJSON cannot parse, or that parses to null, falls through to the base
	    /// converter, which throws NotSupportedException for strings.
	    /// </summary>
	    public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value) 
	    {  
	        string str = value as string;  
	        if (str != null)  
	        {  
	            try  
	            {  
	                LoginInfo res = fastJSON.json.ToObject<LoginInfo>(str);  
	                if (res != null)  
	                    return res;  
	            }  
	            catch {}
	        }
	        return base.ConvertFrom(context, culture, value);  
	    }  
	  
	    /// <summary>
	    /// Only a LoginInfo going to string is written as JSON. Serialization errors and every
	    /// other case go to the base conversion.
	    /// </summary>
	    public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType) 
	    {  
	        if (destinationType == typeof(string))  
	        {  
	            LoginInfo ci = value as LoginInfo;  
	            if (ci != null)  
	            {  
	                try  
	                {  
	                    return fastJSON.json.stringify(ci);  
	                }  
	                catch {}
	            }
	        }  
	        return base.ConvertTo(context, culture, value, destinationType);  
	    }  
	} 
    #endregion
    
    #region token
	// methods to help token management
	public class CoreToken
	{
		public bool Valid = false;
		public string ServerId = "", CoreId = "", UserId = "", Software = "", FullSoftware = "", Version = "", Machine = "";
		public DateTime ExpiresAt = DateTime.MinValue;
        /// <summary>
        /// Static and shared by every token. When non-empty, it is appended to the hashed fields
        /// before the code is checked.
        /// </summary>
        public static string PassKey = "";
        
        /// <summary>
        /// ToString writes with the first format only; TryParseExact accepts any of the three.
        /// </summary>
        static string[] DateFormats = {"yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss.ff", "dd/MM/yyyy HH:mm:ss.ff"};
        

		public CoreToken() {}
		
		public CoreToken(string server, string user, string core, string software, string version, string machine, DateTime expire) 
		{
		    ServerId = server;
		    UserId = user;
		    CoreId = core;
			Software = software;
			Version = version;
			Machine = machine;
		    ExpiresAt = expire;
		}

        /// <summary>
        /// Field order is server, user, full software, version, core, machine, expiry, code. The
        /// full software name is written, so the part after ':' survives a round trip through
        /// TryParse. The code is the fixed placeholder "0000".
        /// </summary>
        public string ToString(bool secure)
		{
            if (secure) throw new NotImplementedException("FIXME ADDME add hashcode");
			string code = "0000";
            string sdt = ExpiresAt.ToString(DateFormats[0], System.Globalization.CultureInfo.InvariantCulture);
            return String.Format("{0}!{1}!{2}!{3}!{4}!{5}!{6}!{7}", ServerId, UserId, FullSoftware, Version, CoreId, Machine, sdt, code);
		}

		public static bool TryParse(string s, out CoreToken tok, bool secure, bool validate)
		{
			// Group 1 spans the seven leading fields and is the text that gets hashed. Groups 2 to
			// 8 are the fields, which cannot contain the separator. Group 9 takes everything after
			// the eighth separator as the code. The separator switches to '!' only when a '!'
			// appears after position 0.
			string pattern = "(([^-]*)-([^-]*)-([^-]*)-([^-]*)-([^-]*)-([^-]*)-([^-]*))-(.+)";
            if (s.IndexOf("!") > 0)
                pattern = pattern.Replace('-', '!');
                
            // tok stays null only when the pattern fails. Later failures return false with tok
            // already filled in.
            tok = null;
			if (!s.RxMatch(pattern))
			{
				Logger.WriteError("Error Parse Token \"{0}\"", s);
				return false;
			}
			
			string combo = RE.D1;
			tok = new CoreToken();
			tok.ServerId = RE.D2;
            tok.UserId = RE.D3;
            tok.FullSoftware = RE.D4;
            // Drops everything from the first ':' that has text after it, e.g. "app:pro" gives
            // Software "app", while "app:" is left as is.
            tok.Software = Regex.Replace(tok.FullSoftware, @":.+$", "");
            tok.Version = RE.D5;
			tok.CoreId = RE.D6;
			tok.Machine = RE.D7;

            string strexpire = RE.D8;
            string code = RE.D9;
			
			// A failed hash check rejects the token only in secure mode or when the code is not
			// "0000". A non-secure caller therefore still accepts an unsigned "0000" token.
			if (validate)
			{
				if (!ValidatePassword(combo, code))
				{
					if (secure || code != "0000")
						return false;
				}
			}
			
			// Valid is true only when validation ran and a real code passed the hash check. Tokens
			// parsed without validation, or carrying "0000", are never marked valid.
			tok.Valid = validate && code != "0000";
            // The expiry must match one of DateFormats exactly in the invariant culture, or the
            // parse fails.
            if (!DateTime.TryParseExact(strexpire, DateFormats,
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out tok.ExpiresAt))
                return false;
			
			return true;
		}
		
		/// <summary>
		/// The code must be longer than 24 characters: its last 24 are the salt and the rest the
		/// expected hash. "0000" therefore always fails. HashPasswordForStoringInConfigFile gives
		/// uppercase hex, and the ordinal-free CompareTo is case-sensitive, so the stored hash must
		/// use the same case.
		/// </summary>
		private static bool ValidatePassword(string password, string saltedHash)
		{
			if (saltedHash.Length <= 24) return false;
			string salt = saltedHash.Substring(saltedHash.Length - 24);
			string hash = saltedHash.Substring(0, saltedHash.Length - 24);
            
            if (!string.IsNullOrEmpty(PassKey)) password += PassKey;
            
			string srcHash = password + salt;
			srcHash = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(srcHash, "SHA1");
			return hash.CompareTo(srcHash) == 0;

		}
	}
    #endregion
}
