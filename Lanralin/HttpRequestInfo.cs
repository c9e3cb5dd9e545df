/*
 * Captures an ASP.NET request as preformatted text when the object is built, so later GetSummary
 * calls read only stored strings and do not touch the request again. The constructor fills each
 * field from the request or from a helper. The header helper masks Authorization and Cookie
 * values, the cookie helper masks non-empty cookie values, and the browser helper lists capability
 * flags. GetSummary stacks these pieces under fixed headings.
 */
using System;
using System.Text;
using System.Web;


namespace Lanralin
{
	public class HttpRequestInfo
	{
		public HttpRequestInfo(HttpRequest request)
		{
			this.host				= request.Url.Host;
			this.url				= request.Url.AbsoluteUri;
			// Date and time come from the server's local clock at construction, not from the
			// request, so they record when the snapshot was taken.
			this.date				= DateTime.Now.Date.ToShortDateString();
			this.time				= DateTime.Now.ToShortTimeString();
			this.headerDetails		= this.GetHeaderDetails(request);
			this.requestTypes		= request.RequestType;
			// TotalBytes is the request body length; the suffix makes the summary line read, for
			// example, "Total Bytes: 512 bytes".
			this.totalBytes			= request.TotalBytes.ToString() + " bytes";
			this.browserDetails		= this.GetBrowserDetails(request);
			this.cookies			= this.GetCookieDetails(request);
		}

		public string GetSummary()
		{
			StringBuilder b = new StringBuilder();
			b.AppendLine("== Request info: ==");
			b.AppendFormat("Url: {0}", this.url); b.AppendLine();
			b.AppendFormat("Date: {0} {1}", this.date, this.time); b.AppendLine();
			b.AppendFormat("Type: {0}", this.requestTypes); b.AppendLine();
			b.AppendFormat("Total Bytes: {0}", this.totalBytes); b.AppendLine();
			b.AppendLine("Browser Details:");
			// The browser and cookie blocks end without a newline, so AppendLine closes them. When
			// there are headers, the header block already ends with a newline, so the summary ends
			// with a blank line.
			b.AppendLine(this.browserDetails);
			b.AppendLine("Cookie Details:");
			b.AppendLine(this.cookies);
			b.AppendLine("Request Headers:");
			b.AppendLine(this.headerDetails);

			return b.ToString();
		}


		#region Helper methods

		private string GetHeaderDetails(HttpRequest request)
		{
			StringBuilder b = new StringBuilder();
			foreach (string h in request.Headers.Keys)
			{
				// A header sent more than once yields several values, which are joined with
				// commas: two Accept lines "a" and "b" give "a,b".
				string v = string.Join(",", request.Headers.GetValues(h));
				// The comparison ignores case, so "authorization" is masked too, and the mask
				// replaces the whole joined value.
				if (string.Equals(h, "Authorization", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(h, "Cookie", StringComparison.OrdinalIgnoreCase))
					v = "***";
				b.AppendFormat("\t{0}: {1}", h, v);
				b.AppendLine();
			}
			return b.ToString();
		}


		private string GetBrowserDetails(HttpRequest request)
		{
			StringBuilder b = new StringBuilder();

			HttpBrowserCapabilities bc = request.Browser;
			b.AppendFormat("\tType: {0}", bc.Type); b.AppendLine();
			b.AppendFormat("\tName: {0}", bc.Browser); b.AppendLine();
			b.AppendFormat("\tVersion: {0}", bc.Version); b.AppendLine();
			b.AppendFormat("\tMajor Version: {0}", bc.MajorVersion.ToString()); b.AppendLine();
			b.AppendFormat("\tMinor Version: {0}", bc.MinorVersion.ToString()); b.AppendLine();
			b.AppendFormat("\tPlatform: {0}", bc.Platform.ToString()); b.AppendLine();
			b.AppendFormat("\tBeta: {0}", bc.Beta); b.AppendLine();
			b.AppendFormat("\tCrawler: {0}", bc.Crawler); b.AppendLine();
			b.AppendFormat("\tAOL: {0}", bc.AOL); b.AppendLine();
			b.AppendFormat("\tWin 16: {0}", bc.Win16); b.AppendLine();
			b.AppendFormat("\tWin 32: {0}", bc.Win32); b.AppendLine();
			b.AppendFormat("\tSupports Frames: {0}", bc.Frames); b.AppendLine();
			b.AppendFormat("\tSupports Tables: {0}", bc.Tables); b.AppendLine();
			b.AppendFormat("\tSupports Cookies: {0}", bc.Cookies); b.AppendLine();
			b.AppendFormat("\tSupports Java Applets: {0}", bc.JavaApplets); b.AppendLine();
			b.AppendFormat("\tSupports ActiveX Controls: {0}", bc.ActiveXControls); b.AppendLine();
			b.AppendFormat("\tEcmaScriptVersion: {0}", bc.EcmaScriptVersion.ToString()); b.AppendLine();
			b.AppendFormat("\tCDF: {0}", bc.CDF);

			return b.ToString();
		}

		private string GetCookieDetails(HttpRequest request)
		{
			StringBuilder b = new StringBuilder();

			HttpCookieCollection col = request.Cookies;
			string[] keys = col.AllKeys;

			for (int i = 0; i < keys.Length; i++)
			{
				string key = keys[i];
				HttpCookie cookie = col[key];
				// Numbering starts at 1; a null or empty value is printed as it is, and any other
				// value shows as ***.
				b.AppendFormat("\t{0})\tName: {1}\tExpires: {2}\tSecure: {3}\tValue: {4}",
							   i + 1,
							   cookie.Name, cookie.Expires.ToShortDateString(),
							   cookie.Secure ? "yes;" : "no",
							   string.IsNullOrEmpty(cookie.Value) ? cookie.Value : "***");
				// Newlines go only between entries, so the block has no trailing newline, and a
				// request with no cookies gives an empty string.
				if (i < keys.Length - 1)
					b.AppendLine();
			}
			return b.ToString();
		}

		#endregion Helper methods

		#region Private fields

		private string		host;
		private string		url;
		private string		date;
		private string		time;
		private string		requestTypes;
		private string		totalBytes;
		private string		cookies;
		private string		browserDetails;
		private string		headerDetails;

		#endregion Private fields
	}
}
