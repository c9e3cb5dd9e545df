/*
 * Maps URL paths to registered delegates and turns query-string or JSON request values into the
 * argument arrays those delegates are invoked with. Listen wraps each delegate in an HttpRPC
 * stored under its id. FindRpcAndParseArgs splits a URL into rpc name and query, looks the entry
 * up, and has it parse either the POST JSON or the query string. Parsing matches each incoming key
 * against parameter names and aliases, converts the text through the shared static Converters
 * table or a TypeDescriptor converter, and places the value at the parameter's position. A value
 * under the key or parameter named sid is also resolved to a user id through the security manager.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Collections.Specialized;

using Lanralin;
using Lanralin.Collections;
using Lanralin.Core;
using LorroRix;

using fastJSON;

namespace htqp {
  using _V = Func<string, object>;
  using E = Lanralin.E;

  //------------------------------------------------------------

  public class HttpAccess {

    //------------------------------------------------------------
    [DebuggerDisplay("HttpRPC:{Name}")]
    public class HttpRPC {
      public readonly string Name;
      public readonly string ResultName;
    
      public readonly Delegate Function;
      public readonly ParameterInfo[] Args;
      public readonly bool NeedPerms = true;

      /// <summary>
      /// Parameter names and aliases, each pointing at its ParameterInfo; filled in the constructor
      /// and only read afterwards.
      /// </summary>
      DSi<ParameterInfo> ArgsMap = new DSi<ParameterInfo>();

      //------------------------------------------------------------

      public HttpRPC(string name, Delegate _del, string resName = null, DSi<string> mapping = null, bool needPerms = true) {
        Name = name + (rx)@"^.*/([^/]+)$" / "$1";

        // With no resName the result name equals Name, which WrapWcf then uses as the JSON
        // property prefix.
        ResultName = resName ?? Name;

        Function = _del;
        Args = Function.Method.GetParameters();
        // Each parameter is registered under its own name, and names within one method are
        // distinct, so these adds never collide.
        for (int i = 0; i < Args.Length; i++) {
          var p = Args[i];
          ArgsMap.Add(p.Name, p);
        }
        // An alias is added only when its target parameter exists and the alias is not already
        // taken, so mapping {"id": "userId"} lets ?id=5 fill userId but never shadows a real
        // parameter name.
        if (mapping != null) {
          foreach (var al in mapping) {
            var alias = al.Key;
            var name1 = al.Value;

            if (ArgsMap.ContainsKey(name1)) {
              if (!ArgsMap.ContainsKey(alias)) {
                ArgsMap.Add(alias, ArgsMap[name1]);
              }
            }
          }
        }

        NeedPerms = needPerms;
      }

      //------------------------------------------------------------

      public object[] ParseQueryArgs(string query, out string user) {
        NameValueCollection uriArgs = HttpUtility.ParseQueryString(query);

        // ParseQueryString files values that have no key, such as a bare ?flag, under a null key;
        // those are dropped before the dictionary is built.
        return ParseQueryArgs(uriArgs.AllKeys.Where(x => x != null).ToDictionary(k => k, k => uriArgs[k]), out user);
      }

      public object[] ParseQueryJsonArgs(string json, out string user) {
        // The POST body must deserialize to a string-to-string dictionary; each value is then
        // converted exactly like a query-string value.
        System.Collections.Generic.Dictionary<string, string> dict = fastJSON.json.ToObject<System.Collections.Generic.Dictionary<string, string>>(json);

        return ParseQueryArgs(dict, out user);
      }

      //------------------------------------------------------------

      private object[] ParseQueryArgs(System.Collections.Generic.IDictionary<string, string> uriArgs, out string user) {
        // Parameters absent from the request keep null in their slot; MethodInfo.Invoke passes a
        // null slot for a value-type parameter as that type's default.
        object[] param = new object[Args.Length];
        user = null;

        foreach (var _k in uriArgs.Keys) {
          if (_k != null) {
            string k = _k;
            string _v = uriArgs[k];

            // The text null or undefined is treated like a missing value, so the parameter keeps
            // its null slot.
            if (_v == null || _v.ToString() == (rx_i)@"^(null|undefined)$") {
              _v = null;
            }

            ParameterInfo q;
            // Keys that match neither a parameter name nor an alias are ignored.
            if (ArgsMap.TryGetValue(k, out q)) {
              object v = null;
              if (_v != null) {
                _V C;
                // Converters is keyed by the short type name, e.g. Int32 for int, so "42" becomes
                // 42 through int.Parse; a parse failure there throws straight out of this method,
                // while a failed TypeDescriptor conversion is reported as unsupported type.
                if (Converters.TryGetValue(q.ParameterType.Name, out C)) {
                  v = C(_v);
                } else if (!TryConvertParam(q.ParameterType, _v, out v)) {
                  throw (E)("unsupported type " + q.ParameterType.Name);
                }
                // Position is the parameter's index in the signature, so arguments land in call
                // order whatever order the keys arrive in.
                param[q.Position] = v;

                // A session id, sent under the key sid or under an alias of a parameter named sid,
                // sets user only when the token resolves and carries no app id; otherwise user
                // stays null.
                if (k == "sid" || q.Name == "sid") {
                  if (v != null) {
                    string appId;
                    var token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(v.ToString(), out appId);
                    if (token != null && String.IsNullOrEmpty(appId)) {
                      user = token.UserId;
                    }
                  }
                }
              }
            }
          }
        }
        return param;
      }

      //------------------------------------------------------------

      private bool TryConvertParam(Type type, string sval, out object val) {
        val = null;
        // Handles types outside the Converters table, such as enums, through their component-model
        // converter; conversion exceptions become a false return.
        TypeConverter converter = TypeDescriptor.GetConverter(type);
        if (converter == null || !converter.CanConvertFrom(typeof(string))) {
          return false;
        }
        try {
          val = converter.ConvertFromString(sval);
          return true;
        } catch (Exception) {
          return false;
        }
      }

      //------------------------------------------------------------
      private static DSi<bool> cacheIsNullable = new DSi<bool>();

      private static bool IsNullable(System.Type type) {
        bool rs = false;
        if (!cacheIsNullable.TryGetValue(type.Name, out rs)) {
          rs = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
          cacheIsNullable[type.Name] = rs;
        }
        return rs;
      }

      //------------------------------------------------------------

      public object DoInvoke(object[] args) {
        // Invokes through reflection on the delegate's target, so exceptions thrown by the handler
        // reach the caller wrapped in TargetInvocationException.
        return Function.Method.Invoke(Function.Target, args);
      }

      //------------------------------------------------------------

      public string WrapWcf(string result) {
        // Example: ResultName getUser and result {"a":1} give {"getUserResult":{"a":1}}.
        result = "{\"" + ResultName + "Result\":" + result + "}";
        return result;
      }

      //------------------------------------------------------------
      //------------------------------------------------------------

    }

    //------------------------------------------------------------
    public static DSi<_V> Converters;
    public static _V asStr;

    /// <summary>
    /// Fills the converter table once per type load; its keys are the Type.Name values compared in
    /// ParseQueryArgs.
    /// </summary>
    static HttpAccess() {
      asStr = s => s;
      asInt = s => int.Parse(s);
      asDouble = s => double.Parse(s);
      asDecimal = s => decimal.Parse(s);
      asDateTime = s => DateTime.Parse(s);
      // Only the text true, in any letter case, gives true; "1" or "yes" give false rather than an
      // error.
      asBool = s => s.ToLower() == "true";
      Converters = new DSi<_V> {
        { "String", asStr },
        { "Int32", asInt },
        { "Double", asDouble },
        { "Decimal", asDecimal },
        { "DateTime", asDateTime },
        { "Boolean", asBool }
      };
    }

    //------------------------------------------------------------
    public static _V asInt;
    public static _V asDouble;
    public static _V asDecimal;
    public static _V asDateTime;
    public static _V asBool;

    //------------------------------------------------------------

    public DSi<HttpRPC> RPC = new DSi<HttpRPC>();

    /// <summary>
    /// The id is also the name FindRpcAndParseArgs must extract from the URL to find this entry.
    /// </summary>
    public void Listen(string id, Delegate del, string resName = null, DSi<string> mapping = null, bool needPerms = true) {
      RPC.Add(id, new HttpRPC(id, del, resName, mapping, needPerms));
    }
    //------------------------------------------------------------

    public HttpRPC FindRpcAndParseArgs(string url, string postData, out object[] args, out string user) {
      // Outputs start empty so every early return leaves them defined.
      args = new object[] {};
      user = null;

      // Favicon requests from browsers yield null instead of an error.
      if (url == (rx)@"\/?favicon") {
        return null;
      }
      
      string rpc = null, _qs = null;
      // With a ?, the name comes from the text before it minus its first character and the query
      // from the rest; otherwise the URL must be a single segment such as /getUser, and anything
      // else throws bad url pattern.
      if (url == (rx)@"\?") {
        rpc = rx.Pre.Substring(1);
        _qs = rx.Post;
      } else if (url == (rx)@"/[^/]+$") {
        rpc = url.Substring(1);

      } else {
        throw (E)"bad url pattern";
      }

      HttpRPC C = null;
      if (!RPC.TryGetValue(rpc, out C)) {
        return null;
      }

      // A non-empty POST body takes precedence, and the query string is then ignored.
      if (!String.IsNullOrEmpty(postData)) {
        args = C.ParseQueryJsonArgs(postData, out user);
      } else {
        args = C.ParseQueryArgs(_qs ?? "", out user);
      }

      return C;
    }
      
    //------------------------------------------------------------

    public object Invoke(string url) {

      object[] args;
      string user;
      // Only the URL is used here, so no POST body is read and the resolved user is discarded.
      HttpRPC rpc = FindRpcAndParseArgs(url, null, out args, out user);
      if (rpc == null) {
        throw (E)("unknown rpc: " + url);
      }

      return rpc.DoInvoke(args);
      
    }
    //------------------------------------------------------------

  }

}
