/*
 * Parses and checks access tokens: '!'-separated text carrying dealer, user, software, version,
 * services, machine, expiry and a signature, with an optional redirect prefix. GetDecryptedToken
 * undoes the URL-safe base64 and XOR encoding of strings that contain no '!'. Parse strips the
 * redirect with ParseRedirection and matches the current pattern, or the VER0 pattern when
 * allowed. It then fills the fields, hands the services part to ServicePermsDictionary, checks the
 * signature through ValidateSig and CalcSecret, and reads the expiry with the configured date
 * formats. Failures return null with a short error text, and the log line hides the token by
 * default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using Lanralin;

namespace LorroRix {
   public class Token {
      public static string IdPatten = "^(([^!]+)!([^!]+)?!([^!]+))";
      /// <summary>
      /// Current format: seven '!'-separated fields (dealer, user, software, version, services,
      /// machine, expiry), then '!' and the signature. The VER0 forms use '-' between fields and
      /// accept '!' or '-' before the signature.
      /// </summary>
      public static string TokenPattern = "^(([^!]*)!([^!]*)!([^!]*)!([^!]*)!([^!]*)!([^!]*)!([^!]*))!(.+)$";
      public static string IdPatten_VER0 = @"^((\w+)-(\w+)?-(\w+))";
      public static string TokenPattern_VER0 = @"^(([^-]*)-([^-]*)-([^-]*)-([^-]*)-([^-]*)-([^-]*)-([^-]*))[!-](.+)$";
      /// <summary>
      /// dont show the token in the log.
      /// used to avoid logging the token in secured enviroment (protecting connections against token theft)
      /// </summary>
      public static bool HideTokenInLog { get; set; } = true;
      public string DealerId = "";
      public virtual string UserId { get; set; } = "";
      public string Software { get; protected set; } = "";
      public string Version = "";
      public string Services { get; protected set; } = "";
      private string FullServices = "";
      public ServicePermsDictionary ServicesPerms = new ServicePermsDictionary();
      public string Machine = "";
      public string Ip = "";
      public DateTime ExpiresAt = DateTime.MinValue;
      internal string NoRedirectPart = "";
      internal string RedirectPart = "";
      private string id;
      private string description;
      private string signature;
      private HashSet<string> _services;
      public const string IntranetSignature = "0000";
      public bool IsIntranet = false;
      /// <summary>
      /// no UserID, local client.
      /// </summary>
      public bool IsAnonymous = false;
      /// <summary>
      /// the token was parsed with the old (VER0) format
      /// </summary>
      public bool IsVER0 = false;
      internal uint hash;
      public static Token Parse(string s, Security.Config options, out string error) {
         error = null;
         Token token = null;
         string redirect, s2;
         // A "a,b@" redirect prefix is removed before matching and kept for RedirectPart, so it is
         // not part of the signed description.
         if (ParseRedirection(s, out redirect, out s2)) { //without the redirect prefix
            s = s2;
         }

         //parsing the token
         bool old = false;
         bool valid = s == (rx)TokenPattern;
         // VER0 is tried only when BackwardCompability is set, and old then selects
         // BackwardDateFormat below.
         if (!valid && options.BackwardCompability) {
            valid = s == (rx)TokenPattern_VER0;
            old = valid;
         }
         if (!valid) {
            error = "malformed token";
            Log.Error("Error Parse Token \"{0}\"", GetForLog(s));
            return null;
         }

         var description = rx.D1;
         token = new Token();
         token.DealerId = rx.D2;
         token.UserId = rx.D3;
         token.Software = rx.D4;
         token.Version = rx.D5;
         token.ParseServices(rx.D6);
         var exp = rx.D8;
         // Spaces are replaced with '+' before validation, so a signature whose '+' characters
         // arrived as spaces still validates.
         string hash = rx.D9.Replace(" ", "+");

         //--- parse machine
         parseMachine(rx.D7, out token.Machine, out token.Ip);

         token.NoRedirectPart = s;
         if (redirect != null) {
            token.RedirectPart = redirect;
         }


         //validate hash
         if( !ValidateSig(description, hash, token.DealerId, options) ) {
            // A signature equal to IntranetSignature is accepted without a valid hash only when
            // options.Secured is false; the same test sets IsIntranet below.
            if (!options.Secured && hash == IntranetSignature) {
               //ok
            } else {
               error = "bad signature";
               Log.Error("parse token error: bad signature: {0}  with hash {1}", GetForLog(description), GetForLog(hash));
               return null;
            }
         }


         //validate date
         string format = options.TokenDateFormat;
         if( old ) {
            format = options.BackwardDateFormat;
         }
         // The format setting may list several formats separated by ';', and each is tried with
         // the invariant culture.
         var formats = format.Split(';');
         if (!DateTime.TryParseExact(exp, formats, System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.None, out token.ExpiresAt)) {
            error = "bad date format";
            Log.Error("parse token error: parse date failed with format: {0}. exp={1}", format, exp);
            return null;
         }


         token.description = description;
         token.signature = hash;
         token.IsIntranet = !options.Secured && hash == IntranetSignature;
         token.IsAnonymous = token.UserId == "" && Security.IsLocalClient(null);
         token.IsVER0 = old;
         return token;
      }

      public static string ParseId(string tokenstr, Security.Config options, out string error) {
         error = null;

         bool old = false;
         bool valid = tokenstr == (rx)IdPatten;
         if( !valid && options.BackwardCompability) {
            valid = tokenstr == (rx)IdPatten_VER0;
            old = true;
         }
         if( !valid ) {
            error = "malformed token";
            return null;
         }

         string id = rx.D1;
         // VER0 ids use '-' separators, and replacing them gives the same dealer!user!software
         // shape as Id.
         if (old)  id = id.Replace("-", "!");
         return id;
      }

      public static bool IsTokenString( string s, Security.Config options ) {
         // Runs the same format checks as Parse, but with no signature or date validation.
         s = StrippedRedirection(s);
         bool valid = s == (rx)TokenPattern;
         if( !valid && options.BackwardCompability) {
            valid = s == (rx)TokenPattern_VER0;
         }
         return valid;
      }

      public void ParseServices( string s ) {
         FullServices = s;
         ServicesPerms = ServicePermsDictionary.ParseServices(s);
         // Services ends up holding only the service names joined by ',', while ServicesPerms
         // keeps each entry's levels.
         Services = ServicesPerms.GetServicesIds();
      }

      public bool Expired {
         // Compared with local time from DateTime.Now.
         get { return ExpiresAt <= DateTime.Now; }
      }

      public virtual string Id {
         // Built on first access and cached, so later changes to DealerId, UserId or Software do
         // not change it.
         get { return id ?? (id = DealerId + "!" + UserId + "!" + Software); }
      }

      public virtual string DealerUser {
         get { return UserId + "@" + DealerId; }
      }

      /// <summary>
      /// used to save the token in hashes, used by the server to mark previous token, also the claims to mark if the token changed
      /// </summary>
      public virtual string GetAsKey() {
         // RedirectPart "a,b" with Id "d!u!s" gives "a,b@d!u!s".
         return RedirectPart == "" ? Id : RedirectPart + "@" + Id;
      }

      public bool ServiceExists(string svc) {
         // The set is built on the first call from Services as it is then, with names trimmed and
         // empty ones dropped; the invariant-culture comparer makes Contains case-sensitive.
         if (_services == null) {
            _services = new HashSet<string>(StringComparer.InvariantCulture);
            var services = from o in Services.Split(',')
                           select new { o, x = o.Trim() } into f
                           where f.x.Length > 0
                           select f.x;
            foreach (var s in services.Distinct())
               _services.Add(s);
         }
         return _services.Contains(svc);
      }

      public override string ToString() {
         // Rebuilds the token text from the signed description and signature, with the redirect
         // prefix put back in front.
         string s = description + "!" + signature;
         if (RedirectPart != "") {
            s = RedirectPart + "@" + s;
         }
         return s;
      }

      /// <summary>
      /// checking everything but the signature itself and the redirect
      /// </summary>
      public bool EqualsNoRedirect(object obj) {
         // obj must be a Token, because the cast throws otherwise. Version and services are not
         // compared.
         var t = (Token)obj;
         return DealerId == t.DealerId &&
            UserId == t.UserId &&
            Software == t.Software &&
            Machine == t.Machine &&
            Ip == t.Ip &&
            ExpiresAt == t.ExpiresAt;
      }
      public override bool Equals(object obj) {
         if (!EqualsNoRedirect(obj)) {
            return false;
         } else {
            return RedirectPart == ((Token)obj).RedirectPart;
         }
      }
      public override int GetHashCode() {
         // Anonymous tokens may return 0; any other token whose hash is 0 throws.
         if (hash == 0 && !IsAnonymous) {
            throw (E)"bad hash code = 0";
         }
         return (int)hash; //should be unique....
      }
      public static explicit operator string(Token token) {
         return token.ToString();
      }
      public static explicit operator uint(Token token) {
         return token.hash;
      }

      public static bool ValidateSig(string toknohash, string hashed, string dealerId, Security.Config options) {
         // The last 24 characters are a value mixed into the digest. The rest, lowercased, must
         // equal the lowercase hex SHA-1 of description + secret + that value. SHA-1 hex is 40
         // characters, so a matching signature is 64 characters long.
         if (hashed.Length <= 24)
            return false;
         string knownsec = hashed.Substring(hashed.Length - 24);
         string hash2 = hashed.Substring(0, hashed.Length - 24).ToLower();
         string secret = CalcSecret(options.Secret, dealerId);
         string src = toknohash + secret + knownsec;
         string hash1 = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(src))).Replace("-", "").ToLower();
         return hash2.CompareTo(hash1) == 0;
      }
      public static string CalcSecret( string secret, string dealerId ) {
         // A configured secret is used for every dealer. Only when it is null is one derived from
         // dealerId, with each character mapped to 'A' plus its low four bits, so "12" becomes
         // "BC".
         if( secret!=null ) {
            return secret;
         }
         char[] chars = dealerId.ToCharArray();
         for( var i = 0; i < chars.Length; ++i ) {
            chars[i] = (char)('A' + (chars[i] & 0x0F));
         }
         return new string(chars);
      }

      public static bool parseMachine( string s, out string machine, out string ip ) {
         machine = "";
         ip = "";
         // Expects "ip=" followed by the address and optionally a comma and a machine name. With
         // no match both outputs stay empty and false is returned, a result Parse ignores.
         if ( s != (rx_i)@"^\s*ip=\s*(.+?)\s*(,\s*(.+)\s*)?$" ) {
            return false;
         }
         machine = rx.D3;
         ip = rx.D1;
         return true;
      }


      /// <summary>
      /// detect redirect, return the redirect, and the chopped token.
      /// </summary>
      internal static bool ParseRedirection(string tokenstr, out string redirect, out string nonredirect) {
         redirect = null;
         nonredirect = null;
         // Only a prefix of two word-character runs joined by ',' and followed by '@' counts as a
         // redirect, as in "a,b@<token>".
         if (tokenstr != (rx_i)@"^(\w+,\w+)@(.+)$") {
            return false;
         } else {
            redirect = rx.D1;
            nonredirect = rx.D2;
            return true;
         }
      }

      public static string StrippedRedirection( string tokenstr ) {
         if( ParseRedirection(tokenstr, out var redirect, out var nonredirect) ) {
            return nonredirect;
         }
         return tokenstr;
      }


      public static string ParseRedirectFrom(string tokenstr) {
         if (ParseRedirection(tokenstr, out var redirect, out var nonredirect)) {
            return redirect;
         }
         return null;
      }
      public static string ParseId(string tokenstr) {
         // Accepts an optional redirect prefix and returns the dealer!user!software part, or null
         // when the start of the string does not fit.
         if (tokenstr != (rx_i)@"^((\w+,\w+)@)?((\w+)!(\w+)?!(\w+))") {
            return null;
         }
         return rx.D3;
      }

      public int GetPermission(string srv, string perm) {
         // Returns -1 when the service or the permission is unknown.
         return ServicesPerms?.GetPermission(srv, perm) ?? -1;
      }
      public string GetServicePermissions(string srv) {
         return ServicesPerms?.GetServicePermissions(srv)??"";
      }

      #region encrypt/decrypt
      /// <summary>
      /// call this method when you get a token from the client, and it might be encrypted.
      /// </summary>
      public static string GetDecryptedToken(string token) {
         // A '!' marks a plain token, so such strings and null pass through unchanged.
         if (token == null || token.Contains("!"))
            return token;
         return DecodeEncryptedToken(token);
      }
      /// <summary>
      /// called by the method above (GetDecryptedToken)
      /// </summary>
      public static string DecodeEncryptedToken(string token) {
         if( token.Contains("!") ) {
            Log.Error("DecodeEncryptedToken token contains invalid character: {0}", GetForLog(token));
            return null; //dont throw or validate.
            //If this is not an encrypted token, throwing exception might cause problems
            //and the validation (with all its dependents) is very long (seconds) and might cause deadlock.
         }
         // Reverses URL-safe base64, then XORs each character with a key repeated cyclically; XOR
         // with the same key undoes itself.
         return xor(base64UrlDecode(token));
      }
      private static string xor(string s) {
         string key = Math.Sin(1).ToString("G16") + Math.Cos(1).ToString("G16");
         string result = "";
         for (var i = 0; i < s.Length; i++)
            result += (char)(s[i] ^ key[i % key.Length]);
         return result;
      }
      private static string base64UrlDecode(string input) {
         // '-' and '_' are mapped back to '+' and '/', and '=' padding restores a length that is a
         // multiple of four. Convert.FromBase64String throws FormatException on any other invalid
         // input, and the bytes are read as ASCII.
         input = input.Replace('-', '+').Replace('_', '/');
         while (input.Length % 4 != 0)
            input += "=";
         var bytes = Convert.FromBase64String(input);
         return Encoding.ASCII.GetString(bytes);
      }
      #endregion encrypt

      internal static string GetForLog(string t) {
         // With HideTokenInLog, which defaults to true, every logged token becomes "***".
         return HideTokenInLog ? "***" : t;
      }
   }
}
