/*
 * Calls a web service over HTTP by reading its interface. The constructor reflects over the type's
 * public instance methods and, for each method with a WebGet attribute, records the query
 * parameters named in its UriTemplate. Subclasses pass a method name and positional arguments to
 * GetFuncResult or GetPostFuncResult. GetUri maps each argument to its parameter name and either
 * puts it in the query string or collects it into a JSON body, and GetFuncResultInternal sends the
 * request and returns the raw response text. Failures while building or sending a call are logged
 * and turned into a null result.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Net;
using Lanralin;
using Lanralin.Collections;
using System.ServiceModel.Web;
using System.Reflection;
using fastJSON;
using System.IO;
using System.ComponentModel;

namespace Lanralin.CoreClient.Http
{
    public class BaseHttpServiceClient
    {
        protected string m_BaseUrl;
        protected string m_ServiceName;
        protected Type m_ServiceType;
        /// <summary>
        /// Keyed by the interface method name; each entry holds the HTTP name and the argument
        /// order used by GetUri.
        /// </summary>
        DSi<HttpServiceFunc> m_Funcs;



        public BaseHttpServiceClient(string url, string service, Type type)
        {
            m_BaseUrl = url;
            m_ServiceName = service;
            m_ServiceType = type;
            m_Funcs = CollectFuncs(type);
        }

        /// <summary>
        /// Methods without a WebGet attribute get no entry, so calling them through GetUri logs an
        /// unknown func and yields null.
        /// </summary>
        static DSi<HttpServiceFunc> CollectFuncs(Type type)
        {

            DSi<HttpServiceFunc> funcs = new DSi<HttpServiceFunc>() { };

            MethodInfo[] mis = type.GetMethods(BindingFlags.Instance | BindingFlags.Public);
            foreach (MethodInfo info in mis)
            {
                var atts = info.GetCustomAttributes(true);
                if (atts != null)
                {
                    foreach (var att in atts)
                    {
                        WebGetAttribute webGet = att as WebGetAttribute;
                        if (webGet != null)
                        {
                            string template = webGet.UriTemplate;
                            funcs[info.Name] = MapWebGetParams(info.Name, template);
                        }
                    }
                }
            }
            return funcs;
        }


        /// <summary>
        /// When the template check fails, the returned func is named after the method and has no
        /// arguments, so such a method can only be called without arguments.
        /// </summary>
        static HttpServiceFunc MapWebGetParams(string fname, string template)
        {
            var func = new HttpServiceFunc() { Name = fname };
            if (template != (rx)@"\?")
                return func;

            template = rx.Post;
            string[] parts = template.Split('&');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                // A part without "=", or whose value is not wrapped in braces, is skipped and not
                // counted. ArgsIndexes therefore keys on a running count of arguments, not on the
                // part's position in the query.
                if (part == (rx)"=")
                {
                    string par = rx.Pre;
                    string label = rx.Post;
                    if (label == (rx)@"^{(.*)}$")
                    {
                        label = rx.D1;
                        func.Args.Add(par, label);
                        func.ArgsIndexes.Add(func.ArgsIndexes.Count, par);
                    }
                }
            }
            return func;
        }

        /// <summary>
        /// Changes only the last path segment used in the URL; lookups still use origName, so
        /// callers keep passing the interface method name.
        /// </summary>
        protected void SetFuncTranslation(string origName, string httpName)
        {
            HttpServiceFunc sc;
            if (!m_Funcs.TryGetValue(origName, out sc))
            {
                Logger.WriteError("Unknown Func {0}.{1}", m_ServiceType, origName);
                return;
            }
            sc.Name = httpName;
        }



        /// <summary>
        /// Chooses a query-string form for one argument. Null stays null, and a type whose
        /// converter cannot produce strings uses ToString. An array with an ArrayConverter becomes
        /// JSON text, such as ["a","b"] for new[]{"a","b"}, and anything else goes through the
        /// converter. If the JSON step throws, the converter is tried, and if that throws too the
        /// result is null.
        /// </summary>
        string ConvertParam(object val)
        {
            if (val == null)
                return null;
            var type = val.GetType();
            var conv = TypeDescriptor.GetConverter(type);
            if (conv == null || !conv.CanConvertTo(typeof(string)))
                return val.ToString();
            if (type.IsArray)
            {
                if (conv is ArrayConverter)
                {
                    try
                    {
                        return fastJSON.json.stringify(val);
                    }
                    catch (Exception )
                    {
                    }
                }
            }
            
            try
            {
                return conv.ConvertToString(val);
            }
            catch (Exception )
            {
            }
            return null;
        }

        protected string GetFuncResultInternal(string fname, bool post, params object[] args)
        {
            try
            {
                string postData;
                // A null Uri from GetUri makes the next line throw, and the catch below turns that
                // into a logged null result.
                Uri uri = GetUri(fname, post, out postData, args);
                Console.WriteLine("Calling Core http func: {0}", uri.ToString());

                var webRequest = (HttpWebRequest)HttpWebRequest.Create(uri);
                if (webRequest == null)
                {
                    Logger.WriteError("Http Service Func {0}.{1}: Cant Create Url {2}", m_ServiceType, fname, uri);
                    return null;
                }
                
                // The body has to be written and the stream closed before GetResponse is called;
                // without post the request keeps the default GET method and sends no body.
                if (post)
                {
                    webRequest.Method = "POST";
                    var sw = new StreamWriter(webRequest.GetRequestStream());
                    sw.Write(postData ?? "{}");
                    sw.Close();
                }

                var sr = new StreamReader(webRequest.GetResponse().GetResponseStream());
                var result = sr.ReadToEnd();
                sr.Close();
                Console.WriteLine("GetFuncResult({0}) Returned = {1}", fname, result);
                return result;
            }
            catch (Exception e)
            {
                Logger.WriteException(e, string.Format("Exception in BaseHttpServiceClient.GetFuncResult For {0}.{1}", m_ServiceType, fname));
                return null;
            }
        }

        protected string GetFuncResult(string fname, params object[] args)
        {
            return GetFuncResultInternal(fname, false, args);
        }
        protected string GetPostFuncResult(string fname, params object[] args)
        {
            return GetFuncResultInternal(fname, true, args);
        }

        /// <summary>
        /// Example: take base URL B, service S and an entry named F whose ArgsIndexes is {0:"sid"}.
        /// For GET, the call ("x") gives B/S/F?sid=x; for POST the URL stays B/S/F and postData
        /// becomes the JSON form of a PostParams whose Params holds sid = "x". Passing fewer
        /// arguments than placeholders leaves the rest out; passing more fails.
        /// </summary>
        protected Uri GetUri(string fname, bool post, out string postData, params object[] args)
        {
            postData = null;
            HttpServiceFunc func;
            if (!m_Funcs.TryGetValue(fname, out func))
            {
                Logger.WriteError("Unknown Func {0}.{1}", m_ServiceType, fname);
                return null;
            }
            var ub = new UriBuilder(m_BaseUrl + "/" + m_ServiceName + "/" + func.Name);
            var qs = HttpUtility.ParseQueryString("");
            var parms = new PostParams { Params = new Dictionary<string, object>() };
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                string label;
                // Argument i must line up with placeholder i of the template, so the arguments
                // follow the template's order.
                if (!func.ArgsIndexes.TryGetValue(i, out label))
                {
                    Logger.WriteError("Unknown Param #{0} in Func {1}.{2}", i, m_ServiceType, fname);
                    return null;
                }
                if (post)
                {
                    // POST keeps the raw argument object so the serializer can nest it, while GET
                    // needs the string from ConvertParam.
                    parms.Params[label] = arg;
                }
                else
                {
                    qs[label] = ConvertParam(arg);
                }
            }
            if (post)
            {
                postData = fastJSON.json.stringify(parms);
            }
            else
            {
                ub.Query = qs.ToString();
            }
            return ub.Uri;
        }

        /// <summary>
        /// Args maps each query parameter name to its brace placeholder label; ArgsIndexes maps
        /// argument position to query parameter name.
        /// </summary>
        class HttpServiceFunc
        {
            public string Name;
            public DSi<string> Args = new DSi<string>();

            public Dictionary<int, string> ArgsIndexes = new Dictionary<int, string>();
        }

        /// <summary>
        /// Wrapper serialized as the POST body, so the arguments arrive under a Params property.
        /// </summary>
        class PostParams
        {
            public Dictionary<string, object> Params { get; set; }
        }

    }
}
