/*
 * Builds and parses a text token of eight fields (server, user, software, version, core, machine,
 * expiry and a trailing hash field) joined by '!' or '-'. ToString writes the fields in a fixed
 * order, and TryParse reads them back in the same order. When asked to, TryParse checks the
 * trailing field as a salted SHA1 hash, keyed by the shared static PassKey. The value "0000" in
 * that field is treated as an unsigned token.
 */
using System;
using System.Globalization;
using System.Web.Security;
using System.Text.RegularExpressions;

namespace Lanralin.Core {
    public class CoreToken {
        /// <summary>
        /// When not empty, this is appended to the password before hashing in ValidatePassword, so
        /// tokens must be checked with the same value they were made with.
        /// </summary>
        public static string PassKey = "";

        public bool Valid;
        public string ServerId = "";
        public string CoreId = "";
        public string UserId = "";
        public string Software = "";
        public string FullSoftware = "";
        public string Version = "";
        public string Machine = "";
        public DateTime ExpiresAt = DateTime.MinValue;

        public CoreToken() { }

        public CoreToken(string server, string user, string core, string software, string version, string machine, DateTime expire) {
            ServerId = server;
            UserId = user;
            CoreId = core;
            Software = software;
            FullSoftware = software;
            Version = version;
            Machine = machine;
            ExpiresAt = expire;
        }
        
        /// <summary>
        /// ToString writes only the first format. TryParseExact accepts any of the four.
        /// </summary>
        static string[] DateFormats = {
            "o",  //ISO 8601
            "yyyy-MM-dd HH:mm:ss",
            "yyyy/MM/dd HH:mm:ss.ff",
            "dd/MM/yyyy HH:mm:ss.ff",
        };

        public string ToString(bool secure) {
            if (secure) {
                throw new NotImplementedException("FIXME ADDME add hashcode");
            }
            // Non-secure tokens always end in "0000", which TryParse accepts as unsigned unless it
            // is asked for secure validation.
            string pass = "0000";
            string expire = ExpiresAt.ToString(DateFormats[0],
                CultureInfo.InvariantCulture
            );
            return string.Format("{0}!{1}!{2}!{3}!{4}!{5}!{6}!{7}",
                ServerId, UserId, FullSoftware, Version, CoreId, Machine, expire, pass
            );
        }

        public static bool TryParse(string s,
            out CoreToken tok, bool secure = false, bool validate = false)
        {
            // Eight separator-delimited fields. The first group wraps the first seven fields
            // together, and the last group takes everything after the seventh separator.
            string xp = "(([^-]*)-([^-]*)-([^-]*)-([^-]*)-([^-]*)-([^-]*)-([^-]*))-(.+)";
            // Uses '!' for every separator only when a '!' appears after the first character.
            // Otherwise '-' is kept.
            if (s.IndexOf("!") > 0) {
                xp = xp.Replace('-', '!');
            }

            tok = null;
            if (s != (rx)xp) {
                AceLogger.WriteError("Error Parse Token");
                return false;
            }
            
            string sPass = rx.D1;
            tok = new CoreToken();
            tok.ServerId = rx.D2;
            tok.UserId = rx.D3;
            tok.FullSoftware = rx.D4;
            // Cuts everything from the first ':' onward. For example, "app:extra" becomes "app".
            tok.Software = Regex.Replace(tok.FullSoftware, ":.+$", "");
            tok.Version = rx.D5;
            tok.CoreId = rx.D6;
            tok.Machine = rx.D7;
            string sExpire = rx.D8;
            string saltedHash = rx.D9;
            if (validate && !ValidatePassword(sPass, saltedHash)) {
                // A failed check still passes for a "0000" token, unless secure is set.
                if (secure || saltedHash != "0000") return false;
            }
            // Only a validated token with a real hash is marked Valid. Unsigned tokens, or tokens
            // parsed without validation, stay false.
            tok.Valid = validate && (saltedHash != "0000");
            
            // On a bad date this returns false, but tok has already been assigned and filled.
            if (!DateTime.TryParseExact(sExpire, DateFormats,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out tok.ExpiresAt))
            {
                return false;
            }
            
            return true;
        }
        
        private static bool ValidatePassword(string password, string saltedHash) {
            // saltedHash = SHA1(password + PassKey + salt) + salt
            
            const int SaltSize = 24;
            // Treats the last 24 characters as the salt and the rest as the hash. A SHA1 hex hash
            // has 40 characters, so a full value is 64 characters long.
            if (saltedHash.Length <= SaltSize) return false;
            string salt = saltedHash.Substring(saltedHash.Length - SaltSize);
            string hash = saltedHash.Substring(0, saltedHash.Length - SaltSize);
            
            if (!string.IsNullOrEmpty(PassKey)) {
                password += PassKey;
            }
            
            string clHash = FormsAuthentication.HashPasswordForStoringInConfigFile(
                password + salt, "SHA1"
            );
            // HashPasswordForStoringInConfigFile returns uppercase hex, so a hash stored in
            // lowercase does not match.
            return (hash.CompareTo(clHash) == 0);
        }            
    }
}
