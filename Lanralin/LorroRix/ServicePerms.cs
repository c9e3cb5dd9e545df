/*
 * Turns a comma-separated list of service entries into a lookup of per-service permission levels.
 * ServicePermsDictionary.ParseServices splits the list and hands each entry to ServicePerms.Parse.
 * Parse separates the service name from a colon-separated permission list, which ParsePerms reads.
 * Lookups through either class return -1 when the service or the permission is absent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.Text.RegularExpressions;
using Lanralin;

namespace LorroRix {
   public class ServicePerms {
      static char m_PermsSplitter = ':';
      public string ServiceName { get; private set; }
      public string PermsString { get; private set; }
      public Dictionary<string, int> Perms = new Dictionary<string, int>();

      public static ServicePerms Parse(string s) {
         var sp = new ServicePerms();
         sp.PermsString = s;
         // An entry such as "svc:2read:write" gives the name "svc" and Perms {read=2, write=1}; an
         // entry without a colon keeps the default empty Perms and uses the whole string as the
         // name.
         var match = Regex.Match(s, @"^(\w+):(.*?)$");
         if( match.Success ) {
            sp.ServiceName = match.Groups[1].Value;
            sp.Perms = ParsePerms(match.Groups[2].Value);
         } else {
            sp.ServiceName = s;
         }
         return sp;
      }
      static Dictionary<string, int> ParsePerms( string s ) {
         Dictionary<string, int> d = new Dictionary<string, int>();
         foreach ( var ss in s.Split( m_PermsSplitter ) ) {
            string sss = ss;
            int num = 1;
            // A leading run of digits is the level and the rest is the name; with no digits the
            // level stays 1. "12" yields perm "2" at level 1, because the name part needs at least
            // one character.
            var match = Regex.Match(sss, @"^(\d+)(.+)");
            if( match.Success ) {
               sss = match.Groups[2].Value;
               num = int.Parse(match.Groups[1].Value);
            }
            // Add throws on a repeated permission name, and an entry like "svc:" adds an empty
            // name at level 1.
            d.Add(sss, num);
         }
         return d;
      }

      public int GetPermission(string perm) {
         if( string.IsNullOrEmpty(perm) ) {
            return -1;
         }
         if (Perms.TryGetValue(perm, out var i)) {
            return i;
         }
         return -1;
      }
   }

   public class ServicePermsDictionary : Dictionary<string, ServicePerms> {
      static char m_ServiceSplitter = ',';
      /// <summary>
      /// this is the raw string that was parsed. 
      /// a list of services with a list of perms each.
      /// the string was never touched.
      /// </summary>
      public string PermsString { get; private set;  }
      public static ServicePermsDictionary ParseServices(string s) {
         var spd = new ServicePermsDictionary();
         spd.PermsString = s;

         foreach ( var ss in s.Split(m_ServiceSplitter) ) { 
            var sp = ServicePerms.Parse(ss);
            // Add throws when two entries share a service name.
            spd.Add(sp.ServiceName, sp);
         }
         return spd;
      }
      public string GetServicesIds() {
         var sb = "";
         foreach ( var k in Keys ) {
            if( sb!="" ) {
               sb += m_ServiceSplitter;
            }
            sb += k;
         }
         return sb;
      }
      public int GetPermission(string service, string perm) {
         if( string.IsNullOrEmpty(service) ) {
            return -1;
         }
         if (TryGetValue(service, out var i)) {
            return i.GetPermission(perm);
         }
         return -1;
      }
      public string GetServicePermissions(string service) {
         string p = GetStringPerms(service);
         string pattern = @"^" + service + ":";
         // Unknown or empty service names start from an empty string here.
         return (p - (rx_i)pattern / "").Trim();
      }
      public string GetStringPerms( string service ) {
         if (string.IsNullOrEmpty(service) || !TryGetValue(service, out var i) ) {
            return "";
         }
         return i.PermsString;
      }

   }
}
