/*
 * Calls HTTP services described by a service type. The constructor reflects over that type and,
 * for each public instance method carrying WebGetAttribute, records the argument names from its
 * UriTemplate in order. GetUri maps positional arguments to those names and builds either a query
 * string or a JSON body. GetFuncResultInternal sends the request and returns the response text,
 * and the generic variants deserialize it with fastJSON.
 */
using System;
using System.Reflection;
using Lanralin.Collections;
using Lanralin.Core;
using System.ServiceModel.Web;
using System.Net;
using System.IO;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Web;
using System.ComponentModel;
using System.Collections.Generic;

namespace Lanralin.CoreClient.Http
{
	public class BaseHttpServiceClient
	{
		protected class HttpServiceFunc
		{
			public string Name;
			public DSi<string> Args = new DSi<string>();
			/// <summary>
			/// Maps argument position 0, 1, 2... to its name in template order; GetUri relies on it
			/// to place positional arguments.
			/// </summary>
			public Dictionary<int, string> ArgsIndexes = new Dictionary<int, string>();
		}

		protected string m_BaseUrl;
		protected string m_ServiceName;
		protected Type m_ServiceType;
		protected DSi<HttpServiceFunc> m_Funcs;

		public BaseHttpServiceClient(string url, string service, Type type)
		{
			m_BaseUrl = url;
			m_ServiceName = service;
			m_ServiceType = type;
			m_Funcs = CollectFuncs(type);
		}

		/// <summary>
		/// Keyed by method name, so overloads collapse into one entry and the last WebGet attribute
		/// seen wins.
		/// </summary>
		protected static DSi<HttpServiceFunc> CollectFuncs(Type type)
		{
			DSi<HttpServiceFunc> res = new DSi<HttpServiceFunc>();
			var members = type.GetMethods(BindingFlags.Instance|BindingFlags.Public);
			foreach (var member in members)
			{
				object[] atts = member.GetCustomAttributes(true);
				if (atts == null)
					continue;
				foreach (var att in atts)
				{
					WebGetAttribute getAtt = att as WebGetAttribute;
					if (getAtt != null)
					{
						string uritemp = getAtt.UriTemplate;
						res[member.Name] = MapWebGetParams(member.Name, uritemp);
					}
				}
			}
			return res;
		}

		private static HttpServiceFunc MapWebGetParams(string fname, string template)
		{
			HttpServiceFunc res = new HttpServiceFunc() { Name = fname };

			if (template != (rx)"\\?")
				return res;
			template = rx.Post;
			var args = template.Split('&');
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] != (rx)"=")
					continue;
				var pre = rx.Pre;
				var post = rx.Post;
				if (post != (rx)"^{(.*)}$")
					continue;
				post = rx.D1;
				res.Args.Add(pre, post);
				res.ArgsIndexes.Add(res.ArgsIndexes.Count, pre);
			}

			return res;
		}

		/// <summary>
		/// Changes only the name used in the URL path; callers still look the function up by its
		/// original method name.
		/// </summary>
		protected void SetFuncTranslation(string origName, string httpName)
		{
			HttpServiceFunc f;
			if (!m_Funcs.TryGetValue(origName, out f))
			{
				AceLogger.WriteError("Unknown Func {0}.{1}", m_ServiceType, origName);
				return;
			}
			f.Name = httpName;
		}
		/// <summary>
		/// Null stays null, and types without a string converter fall back to ToString. Arrays with
		/// an ArrayConverter become JSON, and a converter that throws yields null.
		/// </summary>
		private string ConvertParam(object val)
		{
			if (val == null)
				return null;
			TypeConverter typeConverter = TypeDescriptor.GetConverter(val.GetType());
			if (typeConverter == null || !typeConverter.CanConvertTo(typeof(string)))
				return val.ToString();
			if (val.GetType().IsArray && typeConverter is ArrayConverter)
			{
				try
				{
					// If JSON serialization throws, the value falls through to the converter
					// below.
					return fastJSON.json.stringify(val);
				}
				catch (Exception)
				{
				}
			}
			try
			{
				return typeConverter.ConvertToString(val);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Only WebException, IOException and TimeoutException are logged and rewrapped as
		/// AceHttpServiceException; other exceptions pass through unchanged.
		/// </summary>
		protected string GetFuncResultInternal(string fname, bool post, params object[] args)
		{
			try
			{
				string postData;
				var uri = GetUri(fname, post, out postData, args);
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
				if (req == null)
				{
					AceLogger.WriteError("Http Service Func {0}.{1}: Cant Create Url {2}", m_ServiceType, fname, uri);
					return null;
				}
				// For POST, the JSON body from GetUri is written before the response is requested;
				// GET sends no body.
				if (post)
				{
					req.Method = "POST";
					StreamWriter streamWriter = new StreamWriter(req.GetRequestStream());
					streamWriter.Write(postData);
					streamWriter.Close();
				}
				var resp = req.GetResponse();
				StreamReader streamReader = new StreamReader(resp.GetResponseStream());
				var res = streamReader.ReadToEnd();
				streamReader.Close();
				return res;
			}
			catch (WebException e)
			{
				AceLogger.WriteException(e, string.Format("WebException in BaseHttpServiceClient.GetFuncResult For {0}.{1}", m_ServiceType, fname));
				throw new AceHttpServiceException(e.Message, e);
			}
			catch (IOException e)
			{
				AceLogger.WriteException(e, string.Format("IO Exception in BaseHttpServiceClient.GetFuncResult For {0}.{1}", m_ServiceType, fname));
				throw new AceHttpServiceException(e.Message, e);
			}
			catch (TimeoutException e)
			{
				AceLogger.WriteException(e, string.Format("Timeout Exception in BaseHttpServiceClient.GetFuncResult For {0}.{1}", m_ServiceType, fname));
				throw new AceHttpServiceException(e.Message, e);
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

		protected string GetRestFuncResult(string fname, params object[] args)
		{
			return GetFuncResultInternal(fname, false, args);
		}

		protected T GetFuncResultInternal<T>(string fname, bool post, params object[] args)
		{
			var res = GetFuncResultInternal(fname, post, args);
			// The pattern is built from the function name, so for Foo it refers to a FooResult key
			// in the response text before fastJSON turns it into T.
			var parsedRes = res + (rx)(@"\{""" + fname + @"Result"":(.*)\}$") / "$1";
			return fastJSON.json.ToObject<T>(parsedRes);
		}
		
		protected T GetFuncResult<T>(string fname, params object[] args)
		{
			return this.GetFuncResultInternal<T>(fname, false, args);
		}

		protected T GetRestFuncResult<T>(string fname, params object[] args)
		{
			return this.GetFuncResultInternal<T>(fname, false, args);
		}
		protected Uri GetUri(string fname, bool post, out string postData, params object[] args)
		{
			postData = null;
			HttpServiceFunc f;
			if (!m_Funcs.TryGetValue(fname, out f))
			{
				AceLogger.WriteError("Unknown Func {0}.{1}", m_ServiceType, fname);
				return null;
			}
			// The path is the base URL, the service name and the possibly translated function
			// name, e.g. m_BaseUrl + "/Svc/Get".
			UriBuilder uriBuilder = new UriBuilder(m_BaseUrl + "/" + m_ServiceName + "/" + f.Name);
			NameValueCollection query = HttpUtility.ParseQueryString("");
			HttpPostParams postParams = new HttpPostParams();
			postParams.Params = new Dictionary<string, object>();
			for (int i = 0; i < args.Length; i++)
			{
				string cur;
				// An argument position with no name in the template logs an error and returns
				// null; passing fewer arguments than names simply omits the rest.
				if (!f.ArgsIndexes.TryGetValue(i, out cur))
				{
					AceLogger.WriteError("Unknown Param #{0} in Func {1}.{2}", i, m_ServiceType, fname);
					return null;
				}
				// POST keeps the raw objects inside HttpPostParams for JSON serialization. GET
				// converts each one through ConvertParam, so arguments ("a", 5) for names x and y
				// give the query x=a&y=5.
				if (post)
					postParams.Params[cur] = args[i];
				else
					query[cur] = ConvertParam(args[i]);
			}
			if (post)
			{
				postData = fastJSON.json.stringify(postParams);
			}
			else
				uriBuilder.Query = query.ToString();
			return uriBuilder.Uri;
		}
	}
}
