/*
 * Manages a session with a dealer HTTP service and keeps a local folder in step with its download
 * listings. GetToken first calls CheckVersion on "ext/version", then posts credentials to
 * "ext/login" through GetHttpPostResponse, copies the returned service URLs into the caller's
 * dictionary and returns the token, decoding it when it arrives encoded. RenewToken and CheckToken
 * work only after a version has been stored, and token failures come back as strings starting with
 * "!error!". ConnectionError, ConnectionErrorDetails and two LanralinServiceStatus objects record
 * the latest outcome. A timer polls the listings, compares each file's date and size with the
 * local copy and fetches changed files one at a time.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Threading;
using System.Web;
using System.Security.Cryptography;
using System.Globalization;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Lanralin.Web
{
	public class LanralinDealerHelper
	{
		public enum WebProxyMode { Default, None, DefaultCredentials, DefaultNetworkCredentials }

		/// <summary>
		/// Raw reply bodies of the latest version, login and renew calls. They are stored before
		/// parsing, so they keep the server text even when parsing fails or the reply carries an
		/// error.
		/// </summary>
		public string VersionResponse;
		public string LoginResponse;
		public string RenewResponse;

		/// <summary>
		/// Null until CheckVersion reads a reply with an empty error field. While it is null or
		/// empty, RenewToken and CheckToken return "!error!token!no version" without contacting the
		/// server.
		/// </summary>
		private string m_Version = null;
		/// <summary>
		/// True after a renew attempt fails. GetToken clears it, and so does a successful renew.
		/// RenewToken uses it so that the first transport failure after a good state is shown as
		/// "Ok" and only a repeated failure gets the real severity.
		/// </summary>
		private bool m_RenewFailed = false;
		/// <summary>
		/// Both status objects are updated by every call, but they are registered with
		/// LanralinSystemStatus only when the constructor receives addStatus = true.
		/// </summary>
		LanralinServiceStatus m_TokenStatus = new LanralinServiceStatus("dealer", "token", 1);
		LanralinServiceStatus m_FileDownloadStatus = new LanralinServiceStatus("dealer", "filedown", 3);
		
		public LanralinDealerHelper(bool addStatus = false)
		{
			if (addStatus)
			{
				LanralinSystemStatus.AddServiceStatus(m_TokenStatus);
				LanralinSystemStatus.AddServiceStatus(m_FileDownloadStatus);
			}
		}

		public static string DefaultEmptyDealerUrl
		{
			get { return FensaVio.Misc.DefaultCoreHubUrl; }
		}

		public string LoginUrl
		{
			get;
			private set;
		}

		public string Version
		{
			get { return m_Version; }
		}
        /// <summary>
        /// Short code in the form "!dealer!&lt;step&gt;!&lt;reason&gt;", plus a longer text that
        /// adds the URL and the posted data. Each failing call overwrites both, and success does
        /// not clear them.
        /// </summary>
        public string ConnectionError = "";
        public string ConnectionErrorDetails = "";

        public void CheckVersion(string url, string proxy = null)
		{
			// A null URL throws, while every network or parse failure below only sets m_Version to
			// null.
			if (url == null)
				throw new Exception("Dealer.CheckVersion - url is null");
			url = url.Trim();
			if (!url.EndsWith("/"))
				url += "/";
			url += "ext/version";
			try
			{
				var req = Http.GetHttpWebRequest(url, proxy);
				// A null request object is treated as a malformed URL and reported without any
				// network call.
				if (req == null)
				{
					ConnectionError = "!dealer!ver!bad url";
					ConnectionErrorDetails = $"{ConnectionError}\nfail to get dealer version. bad url {url}";
					m_Version = null;
					m_TokenStatus.SetStatus("Error", "אין חיבור", $"Failed to check dealer version in {url}");
					return;
				}
				StreamReader reader = new StreamReader(req.GetResponse().GetResponseStream());
				string str = reader.ReadToEnd();
				reader.Close();
				Logger.WriteVerbose("LanralinDealerHelper.CheckVersion got {0}", str);
                VersionResponse = str;
				VersionRespJs js;
				try
				{
					// A body that fastJSON cannot map to VersionRespJs is reported as a bad
					// response, and the raw text is copied into the details.
					js = fastJSON.json.ToObject<VersionRespJs>(str);
				}
				catch
				{
					ConnectionError = "!dealer!ver!bad response";
					ConnectionErrorDetails = $"{ConnectionError}\nfail to get dealer version. url {url}.\n server response:\n{str ?? "null"}";
					m_TokenStatus.SetStatus("Error", "אין חיבור", $"Error in dealer version from {url} (response {str})");
					m_Version = null;
					return;
				}
				// The version is accepted only when the error field is empty. If the version field
				// is also missing, m_Version stays null and GetToken treats that as a failed
				// version check.
				if (string.IsNullOrEmpty(js.error))
					m_Version = js.version;
                else
				{
					ConnectionError = "!dealer!ver!" + js.error;
					ConnectionErrorDetails = $"{ConnectionError}\nfail to get dealer version. url {url}.\n server response:\n{str ?? "null"}";
					m_TokenStatus.SetStatus("Error", "אין חיבור", $"Error in dealer version in {url} (error {js.error})");
					m_Version = null;
				}
			}
			catch (Exception ex)
			{
				ConnectionError = "!dealer!ver!" + ex.Message;
				ConnectionErrorDetails = $"{ConnectionError}\nfail to get dealer version. url {url}.\n exception:\n{ex.Message}";
				m_TokenStatus.SetStatus("Error", "אין חיבור", $"Failed to get dealer version in {url} (exception {ex.Message})");
				m_Version = null;
			}
		}


		/// <summary>
		/// Returns the session token, or a string starting with "!error!". On success each service
		/// key in the reply writes its URL into info, overwriting existing entries with the same
		/// key, and "DealerVersion" and "MinOSUpgTime" are added. CheckVersion must succeed first,
		/// because the login post is skipped when no version is known.
		/// </summary>
		public string GetToken(string url, string user, string password, string program, string machine, ref Dictionary<string, string> info, string proxy = null)
		{
			if (url == null)
				throw new Exception("Dealer.GetToken - url is null");
			// A fresh login resets the renew-failure flag, so the next renew failure is again
			// treated as the first one.
			m_RenewFailed = false;
			if (FensaVio.Misc.IsEmptyServiceUrl(url))
				url = DefaultEmptyDealerUrl;
			Logger.WriteInfo("Dealer login/gettoken to {0} user={1} software={2} proxymode={3} proxyurl={4} ver={5}", url, user ?? "null", program ?? "null", Http.ProxyMode, Http.ProxyUrl, Version);
			// LoginUrl keeps the URL after any default substitution, even when the login then
			// fails.
			LoginUrl = url;
			m_TokenStatus.SetStatus("Warning", "מתחבר", $"Login to {url}");
			CheckVersion(url, proxy);
			Logger.WriteInfo("Dealer Version = {0}", m_Version != null ? m_Version : "null");
			if (string.IsNullOrEmpty(m_Version))
			{
				AceLogger.WriteError("Dealer Error in getting version - {0}", ConnectionError);
				return "!error!login!version";
			}
			// Null arguments are sent as empty values, and each value is URL-encoded, so a '&'
			// inside a password cannot split the form.
			string postData = $"username={HttpUtility.UrlEncode(user ?? "")}&password={HttpUtility.UrlEncode(password ?? "")}&program={HttpUtility.UrlEncode(program ?? "")}&machine={HttpUtility.UrlEncode(machine ?? "")}";

			try
			{
				string err;
				string response = GetHttpPostResponse(url, "login", postData, out err, false, proxy);
				LoginResponse = response;
				if (!string.IsNullOrEmpty(err))
				{
					Logger.WriteVerbose("Dealer login to {0}: error= {1}", url, err);
					m_TokenStatus.SetStatus("Error", "אין חיבור", $"Error in dealer login to {url} (error {err})");
                    ConnectionError = "!dealer!login!" + err;
                    // Only the details text is masked, for example
                    // "username=a&password=x1&program=p" becomes
                    // "username=a&password=****&program=p". The request itself was already sent
                    // with the real value.
                    ConnectionErrorDetails = $"{ConnectionError}\nfail to login to dealer. url {url}.\n postdata:\n{Regex.Replace(postData, @"password=[^&|$]+", "password=****")}";
                    return "!error!" + err;
				}
				Logger.WriteVerbose("Dealer login response= {0}", response);
				TokenRespJs js = fastJSON.json.ToObject<TokenRespJs>(response);
				if (!string.IsNullOrEmpty(js.error))
				{
                    ConnectionError = "!dealer!login!" + js.error;
                    ConnectionErrorDetails = $"{ConnectionError}\nfail to login to dealer. url {url}.\n postdata:\n{Regex.Replace(postData, @"password=[^&|$]+", "password=****")}\nresponse: {response}";
					m_TokenStatus.SetStatus("Error", "שגיאה בחיבור", $"Error in dealer token from {url} (error {js.error})");
					return "!error!token!" + js.error;
				}
				int mrot = js.minOSUpgTime;
				if (mrot > 0 && mrot < 50000)
				{
					Utils.Security.MinLanralinCertificateIssueDate = new DateTime(2020, 1, 1).AddDays(mrot);
				}
				foreach (var k in js.services.Keys)
				{
					// Keys are trimmed before use, so " files " is stored as "files".
					string key = k.Trim();
					info[key] = js.services[k].url;
				}
				if (m_Version != null)
					info["DealerVersion"] = m_Version;
				info["MinOSUpgTime"] = Utils.Security.MinLanralinCertificateIssueDate.ToString("O");
				m_TokenStatus.SetStatus("Ok", "מחובר בהצלחה", $"Login successful to {url}");
				var loginToken = js.token;
				// A token that contains '!' is returned as it came. Any other non-null token is
				// treated as encoded and passed through DecodeEncryptedToken.
				if (loginToken != null && !loginToken.Contains("!"))
					loginToken = DecodeEncryptedToken(loginToken);
				return loginToken;
			}
			catch (Exception ex)
			{
                ConnectionError = "!dealer!login!" + ex.Message;
                ConnectionErrorDetails = $"{ConnectionError}\nfail to login to dealer. url {url}.\n postdata:\n{Regex.Replace(postData, @"password=[^&|$]+", "password=****")}\n exception: {ex.Message}";
                m_TokenStatus.SetStatus("Error", "שגיאת חיבור", $"Error in dealer login to {url} (exception {ex.Message})");
                return "!error!" + ex.Message;
			}
		}

		/// <summary>
		/// Posts the old token to "ext/renewtoken" and returns the new, decoded token or an
		/// "!error!" string. expireAt sets how loudly a failure is shown: with expireAt five
		/// seconds from now, the 10-second margin makes the severity "Error", while one minute
		/// ahead gives "Warning".
		/// </summary>
		public string RenewToken(string url, string otoken, DateTime expireAt)
		{
			if (url == null)
				throw new Exception("url is null");
			if (FensaVio.Misc.IsEmptyServiceUrl(url))
				url = DefaultEmptyDealerUrl;
			if (string.IsNullOrEmpty(m_Version))
				return "!error!token!no version";
			string sev = expireAt < DateTime.Now.AddSeconds(10) ? "Error" : "Warning";
			string desc = "תקלת חיבור";
			if (sev != "Error")
				desc = "חיבור לדילר";

			string postData = $"oldToken={(HttpUtility.UrlEncode(otoken ?? ""))}";

			try
			{
				string err;
				string response = GetHttpPostResponse(url, "renewtoken", postData, out err);
				RenewResponse = response;
				if (!string.IsNullOrEmpty(err))
				{
					Logger.WriteVerbose("Dealer renewtoken to {0}: error= {1}", url, err);
                    ConnectionError = "!dealer!token!" + err;
                    ConnectionErrorDetails = $"{ConnectionError}\nfail to renewtoken, dealer. url {url}.\n postdata:\n{postData}";
					// GetHttpPostResponse returns a null body with an error starting "bad http"
					// only when a WebException was caught. The first such failure after a good
					// state is shown as "Ok". A bad status code produces an error starting "http
					// request fail", which never takes this branch.
					if (response == null && err.StartsWith("bad http") && !m_RenewFailed)
					{
						sev = "Ok";
					}
					m_RenewFailed = true;
					Logger.WriteVerbose("Dealer renewtoken setting status to {0} ({1})", sev, desc);
					m_TokenStatus.SetStatus(sev, desc, $"Error in dealer renewtoken to {url} (error {err})");
					return "!error!token!" + err;
				}
				var js = fastJSON.json.ToObject<TokenRespJs>(response);
				if (!string.IsNullOrEmpty(js.error))
				{
					m_RenewFailed = true;
                    ConnectionError = "!dealer!token!" + js.error;
                    ConnectionErrorDetails = $"{ConnectionError}\nfail to renewtoken, dealer. url {url}.\n postdata:\n{postData}\n response: {response}";
					m_TokenStatus.SetStatus(sev, desc, $"dealer renewtoken to {url} returned error {js.error}");
					return "!error!token!" + js.error;
				}
				m_RenewFailed = false;
                m_TokenStatus.SetStatus("Ok", "מחובר", $"renewtoken successful to {url}");
				var renewToken = js.token;
				if (renewToken != null && !renewToken.Contains("!"))
					renewToken = DecodeEncryptedToken(renewToken);
				return renewToken;
			}
			catch (Exception ex)
			{
                ConnectionError = "!dealer!token!" + ex.Message;
                ConnectionErrorDetails = $"{ConnectionError}\nfail to renewtoken, dealer. url {url}.\n postdata:\n{postData}\n exception: {ex.Message}";
                Logger.WriteVerboseException(ex, $"Exception in RenewToken to {url}");
				m_TokenStatus.SetStatus(sev, desc, $"Exception in dealer renewtoken to {url} (error {ex.Message})");
				// Exceptions use the distinct prefix "!error!tokenex!", so callers can tell them
				// apart from errors reported by the server ("!error!token!").
				return "!error!tokenex!" + ex.Message;
			}
		}
		
		/// <summary>
		/// Best effort: after the null-URL check, failures are only logged and nothing is returned.
		/// A reply body other than empty or "{}" is logged as information.
		/// </summary>
		public void Logout(string url, string token)
		{
			if (url == null)
				throw new Exception("url is null");
			if (FensaVio.Misc.IsEmptyServiceUrl(url))
				url = DefaultEmptyDealerUrl;
			string postData = $"token={(HttpUtility.UrlEncode(token ?? ""))}";
			try
			{
				string err;
				string response = GetHttpPostResponse(url, "logout", postData, out err);
				if (!string.IsNullOrEmpty(err))
				{
					Logger.WriteWarning("Dealer logout from {0}: error= {1}", url, err);
				}
				if (!string.IsNullOrEmpty(response) && response != "{}")
					Logger.WriteInfo("Dealer logout from {0} returned {1}", url, response);
			}
			catch (Exception ex)
			{
				Logger.WriteVerboseException(ex, $"Exception in logout to {url}");			}
		}

		/// <summary>
		/// Asks the server to validate a token. Unlike GetToken and RenewToken, it returns the
		/// reply's token without decoding it and leaves the service status untouched.
		/// </summary>
		public string CheckToken(string url, string token)
		{
			if (url == null)
				throw new Exception("url is null");
			if (FensaVio.Misc.IsEmptyServiceUrl(url))
				url = DefaultEmptyDealerUrl;
			if (string.IsNullOrEmpty(m_Version))
				return "!error!token!no version";
			string postData = $"token={(HttpUtility.UrlEncode(token ?? ""))}";

			try
			{
				string err;
				string response = GetHttpPostResponse(url, "checktoken", postData, out err);
				if (!string.IsNullOrEmpty(err))
				{
					Logger.WriteVerbose("Dealer checktoken to {0}: error= {1}", url, err);
                    ConnectionError = "!dealer!token!" + err;
                    ConnectionErrorDetails = $"{ConnectionError}\nfail to checktoken, dealer. url {url}.\n postdata:\n{postData}";
                    return "!error!token!" + err;
				}
				var js = fastJSON.json.ToObject<TokenRespJs>(response);
				if (!string.IsNullOrEmpty(js.error))
				{
                    ConnectionError = "!dealer!token!" + js.error;
                    ConnectionErrorDetails = $"{ConnectionError}\nfail to checktoken, dealer. url {url}.\n postdata:\n{postData}\n response: {response}";
                    return "!error!token!" + js.error;
				}
				return js.token;
			}
			catch (Exception ex)
			{
                ConnectionError = "!dealer!token!" + ex.Message;
                ConnectionErrorDetails = $"{ConnectionError}\nfail to checktoken, dealer. url {url}.\n postdata:\n{postData}\n exception: {ex.Message}";
                return "!error!" + ex.Message;
			}
		}


		//===Password Change===

		public class ChangePassDataJs
		{
			/// <summary>
			/// These field names become the JSON keys sent to "changepass", because
			/// ChangeUserPassword serialises this object with fastJSON.
			/// </summary>
			[DataMember]
			public string username;
			[DataMember]
			public string password;
			[DataMember]
			public string newpassword;
			[DataMember]
			public string program;
			[DataMember]
			public string verificationcode;
		}

		/// <summary>
		/// One password-rule entry from the server. ChangeUserPassword shows its message, or its
		/// pattern when the message is null.
		/// </summary>
		public class ChangePassInfoJs
		{
			public string pattern;
			public string message;
			public bool ok;
		}

		/// <summary>
		/// First-pass shape of the reply, in which info arrives as a string holding JSON array
		/// text. ParseChangePassToObject parses that text a second time.
		/// </summary>
		public class ChangePassResJs_
		{
			public string error;
			public string info;
		}

		public class ChangePassResJs
		{
			public string error;
			public ChangePassInfoJs[] info;
		}

		/// <summary>
		/// Returns null when the change succeeded. Otherwise it returns a list of messages: the
		/// transport error, a fixed unknown-error text, one entry per rule in the reply, or the
		/// reply's error text when the reply has no rules.
		/// </summary>
		public List<string> ChangeUserPassword(string url, string user, string program, string password, string newPassword, string verifyCode)
		{
			var data1 = new ChangePassDataJs { username = user, password = password, newpassword = newPassword, program = program, verificationcode = verifyCode };
			var jsonStr = fastJSON.json.stringify(data1);

			// jsonData = true sends the body as JSON rather than form data. The default proxy
			// argument, null, is used.
			string err = null,
			response = GetHttpPostResponse(url, "changepass", jsonStr, out err, true);
			var res = new List<string>();
			if (!string.IsNullOrEmpty(err))
			{
				AceLogger.WriteError("failed to change user '{0}' password: err = {1}", user, "!error!chgpass!" + err);
				res.Add(err);
				return res;
			}
			ChangePassResJs chgRes;
			chgRes = ParseChangePassToObject(response);

			if (chgRes == null)
			{
				string err2 = "!error!chgpass!unknown error";
				AceLogger.WriteError("failed to change user '{0}' password: err = {1}, res={2}", user, err2, (response ?? ""));
				res.Add("שגיאה לא ידועה");
				return res;
			}

			// An empty error field counts as success even if rule entries are present.
			if (string.IsNullOrEmpty(chgRes?.error))
			{
				Logger.WriteInfo("change user '{0}' password: ok", user);
				return null;
			}
			// Rule entries replace the error text. Two rules, one with message "too short" and one
			// with a null message and pattern "[0-9]", produce ["too short", "[0-9]"].
			if (chgRes.info != null && chgRes.info.Length > 0)
			{
				for (int i = 0; i < chgRes.info.Length; i++)
				{
					ChangePassInfoJs passinfo = chgRes.info[i];
					string msg = passinfo.message ?? passinfo.pattern;
					res.Add(msg);
				}
			}
			else res.Add(chgRes.error);
			return res;
		}

		/// <summary>
		/// Parses the reply in two steps. An info string such as [{"ok":false,"message":"m"}] is
		/// wrapped as { "info" : ... } and parsed again, and the error field is copied from the
		/// first pass. When info is empty, the result's info array stays null.
		/// </summary>
		private ChangePassResJs ParseChangePassToObject(string responseData)
		{
			var changePass = fastJSON.json.ToObject<ChangePassResJs_>(responseData);
			var chgRes = new ChangePassResJs();
			if (!string.IsNullOrEmpty(changePass.info))
			{
				chgRes = fastJSON.json.ToObject<ChangePassResJs>("{ \"info\" : " + changePass.info + "  }");
			}
			chgRes.error = changePass.error;

			return chgRes;
		}


		//===FindMyPhone===
		public class FindMyPhoneDataJs
		{
			[DataMember]
			public string username;
			[DataMember]
			public string phonenumber;
			[DataMember]
			public string program;
		}

		public class FindMyPhoneRespJs
		{
			public string error;
		}

		/// <summary>
		/// Returns null when the server reports no error. Otherwise it returns the transport error
		/// or the server's error text as received, without the "!error!" prefix used by the token
		/// calls.
		/// </summary>
		public string FindMyPhone(string url, string user, string phone, string software)
		{
			var data1 = new FindMyPhoneDataJs { username = user, phonenumber = phone, program = software };
			var jsonStr = fastJSON.json.stringify(data1);

			string err = null,
			response = GetHttpPostResponse(url, "findme", jsonStr, out err, true);
			if (!string.IsNullOrEmpty(err))
			{
				AceLogger.WriteError("failed to find phone number '{0}' for user '{1}' err = {2}", phone, user, err);
				return err;
			}

			FindMyPhoneRespJs findMeRes;
			findMeRes = fastJSON.json.ToObject<FindMyPhoneRespJs>(response);
			if (string.IsNullOrEmpty(findMeRes?.error))
			{
				Logger.WriteInfo("FindMyPhone for phone number '{0}' and user '{1}' returned ok", phone, user);
				return null;
			}
			Logger.WriteWarning("FindMyPhone for phone number '{0}' and user '{1}' returned err = {2}", phone, user, findMeRes.error);
			return findMeRes.error;
		}

		//===VerifyPhone===
		public class VerifyPhoneDataJs
		{
			[DataMember]
			public string phonenumber;
			[DataMember]
			public string confirmCode;
		}

		public class VerifyPhoneRespJs
		{
			public string error;
		}

		/// <summary>
		/// Uses the same request and result pattern as FindMyPhone and posts the phone number with
		/// its confirmation code to "verify-phone".
		/// </summary>
		public string VerifyPhone(string url, string phone, string code)
		{
			var data1 = new VerifyPhoneDataJs { phonenumber = phone, confirmCode = code };
			var jsonStr = fastJSON.json.stringify(data1);

			string err = null,
			response = GetHttpPostResponse(url, "verify-phone", jsonStr, out err, true);
			if (!string.IsNullOrEmpty(err))
			{
				AceLogger.WriteError("failed to verify phone number '{0}' err = {1}", phone, err);
				return err;
			}

			VerifyPhoneRespJs verifyPhoneRes;
			verifyPhoneRes = fastJSON.json.ToObject<VerifyPhoneRespJs>(response);
			if (string.IsNullOrEmpty(verifyPhoneRes?.error))
			{
				Logger.WriteInfo("VerifyPhone for '{0}' returned ok", phone);
				return null;
			}
			return verifyPhoneRes.error;
		}

		/// <summary>
		/// Sent as the token query parameter by GetAvailableFiles. If it was never set, an empty
		/// token is sent.
		/// </summary>
		private string m_SavedToken;

		public void SaveToken(string token)		// save token for validty test
		{
			m_SavedToken = token;
		}

		/// <summary>
		/// Masks passwords for logging only, and the request receives the original postData. Form
		/// data such as "password=abc&amp;x=1" is logged as "password=****&amp;x=1". JSON such as
		/// "newpassword" : "abc" is logged as "newpassword":"****", where the regex group keeps the
		/// "new" prefix.
		/// </summary>
		public HttpWebRequest CreateDealerHttpPostRequest(string url, string postData, string contentType, string proxy, bool jsonData = false)
		{
			string logData = Regex.Replace(postData ?? "", @"password=[^&|$]+", "password=****");
			logData = Regex.Replace(logData, "\"(new)?password\"\\s*:\\s*\"[^\"]*\"", "\"$1password\":\"****\"");
			Logger.WriteVerbose("Start Http post from {0}.  postdata: {1}", url, logData);
			return Http.CreateHttpPostRequest(url, postData, contentType, proxy, jsonData);
		}

		/// <summary>
		/// Appends "ext/" and the topic to the base URL. There are three outcomes: status OK or
		/// Found returns the body with err null; another status, or a non-HTTP response, sets err
		/// and returns fixed error text; a WebException sets err to "bad http response: ..." and
		/// returns null. HttpWebRequest.GetResponse throws WebException for error status codes, so
		/// most server failures take that last path. Other exceptions reach the caller's own catch.
		/// </summary>
		public string GetHttpPostResponse(string url, string topic, string postData, out string err, bool jsonData = false, string proxy = null)
		{
			err = null;
			try
			{
				if (!url.EndsWith("/"))
					url += "/";
				url += "ext/" + topic;
				HttpWebRequest req = CreateDealerHttpPostRequest(url, postData, null, proxy, jsonData);
				WebResponse wr = req.GetResponse();

				HttpWebResponse webResp = wr as HttpWebResponse;

				if (webResp == null || (webResp.StatusCode != System.Net.HttpStatusCode.Found && webResp.StatusCode != System.Net.HttpStatusCode.OK))
				{
					string desc = "bad http response";
					if (webResp != null) {
						desc = string.Format(" Http error = ({0}) {1}", webResp.StatusCode, webResp.StatusDescription);
					}
					AceLogger.WriteError("http request fail to {0}. {1}", url, desc);
					err = "http request fail " + desc;
					return "{{\"error\":\"!error!http\"}}";
				}

				string response = new StreamReader(req.GetResponse().GetResponseStream()).ReadToEnd();
				wr.Close();
				return response;
			}
			catch (WebException wex)
			{
				err = $"bad http response: ex ({wex.Status}) {wex.Message}";
				return null;
			}
		}

		/// <summary>
		/// Probes the URLs in list order and returns the first one that Http.CheckUrlStatus
		/// accepts. If none pass, the first entry is still returned. An empty list returns null.
		/// </summary>
		public static string GetDealerUrl(List<string> dealers)
		{
			if (dealers.Count == 0)
			{
				AceLogger.WriteError("Dealer GetDealerUrl - list is empty!");
				return null;
			}
			foreach (string d in dealers)
			{
				bool isOk = Http.CheckUrlStatus(d);
				Logger.WriteInfo("Dealer URL '{0}' Status: '{1}'", d ?? "", isOk ? "OK" : "Not Available");
				if (isOk)
					return d;
			}
			AceLogger.WriteError("Dealer NO Valid URL found. Returning {0}", dealers[0]);
			return dealers[0];
		}

		/// <summary>
		/// Derives an alternate server address. For an IPv4-style host, the last number grows by
		/// 10, so a last part of 4 becomes 14, and the scheme and port are kept. Otherwise the
		/// number after the first host label grows by one: "dealer2" followed by a domain becomes
		/// "dealer3", and "dealer" with no digits becomes "dealer2". Text matching neither pattern
		/// is returned unchanged.
		/// </summary>
		public static string GetBackupDealer(string url)
		{
			Match m = Regex.Match(url ?? "", @"^(https?://)?([\d.]+\.)(\d+)(:\d+)?$", RegexOptions.IgnoreCase);
			if (m.Success)
			{
				string pfx = m.Groups[1].Value + m.Groups[2].Value, sfx = m.Groups[4].Value;
				int num;
				if (!int.TryParse(m.Groups[3].Value, out num)) num = 0;
				num += 10;
				return pfx + num + sfx;
			}
			m = Regex.Match(url ?? "", @"^(https?://)?([a-z\d]+?)(\d+)?(\..*)$", RegexOptions.IgnoreCase);
			if (m.Success)
			{
				string pfx = m.Groups[1].Value + m.Groups[2].Value, sfx = m.Groups[4].Value;
				int num;
				if (!int.TryParse(m.Groups[3].Value, out num)) num = 1;
				num++;
				return pfx + num + sfx;
			}
			return url;
		}

		/// <summary>
		/// Decodes a token in two steps: first it undoes the base64url encoding, then it reverses
		/// the XOR mask. A token containing '!' is refused with an internal-error string.
		/// </summary>
		private static string DecodeEncryptedToken(string token)
		{
			if (token.Contains("!"))
			{
				AceLogger.WriteError("DecodeEncryptedToken token contains invalid character: ${token}");
				return "!error!token!internal error";
			}
			return xor(base64UrlDecode(token));
		}

		/// <summary>
		/// The key is the text of sin(1) and cos(1), each formatted to 16 significant digits and
		/// joined. Each input character is XORed with the key character at position i modulo the
		/// key length. Applying the same function twice restores the input.
		/// </summary>
		private static string xor(string s)
		{
			string d = Math.Sin(1).ToString("G16") + Math.Cos(1).ToString("G16"), r = "";
			for (int i = 0, l = s.Length; i < l; i++)
			{
				r += (char)(s[i] ^ d[i % d.Length]);
			}
			return r;
		}

		/// <summary>
		/// Converts base64url text to standard base64 and pads it with '=' to a multiple of 4, so a
		/// 6-character input gets two '=' and becomes 8 characters. The decoded bytes are read as
		/// ASCII.
		/// </summary>
		private static string base64UrlDecode(string input)
		{
			input = input.Replace('-', '+');
			input = input.Replace('_', '/');
			for (; input.Length % 4 != 0; input += "=") ;
			byte[] data = Convert.FromBase64String(input);
			return System.Text.Encoding.ASCII.GetString(data);
		}

		#region File download

		/// <summary>
		/// One polled source: the listing URL, the local target folder, and a label that appears in
		/// the idle status.
		/// </summary>
		private class DownloadInfo
		{
			public string Url;
			public string User;
			public string LocalDir;
			public string info;
		}
		
		/// <summary>
		/// This object is also the lock that guards m_Timer and DownloadInfoList. StartDownloads
		/// fills it and places it first in the list.
		/// </summary>
		private DownloadInfo m_DownloadInfo = new DownloadInfo();
		private List<DownloadInfo> DownloadInfoList = new List<DownloadInfo>();

		/// <summary>
		/// Resets the source list to the single "downloads" listing under the given base URL and
		/// arms a one-shot timer that fires after 10 seconds. A second call while the timer exists
		/// throws, and DownloadTimer re-arms the timer after each pass.
		/// </summary>
		public void StartDownloads(string url, string user, string localdir)
		{
			lock (m_DownloadInfo)
			{
				if (m_Timer != null)
					throw new AceException("Cant start multiple downloads");
				if (url == null || !url.EndsWith("/"))
					url += @"/";
				m_DownloadInfo.Url = url + "downloads";
				m_DownloadInfo.User = user;
				m_DownloadInfo.LocalDir = localdir;
				m_DownloadInfo.info = "downloads";
				DownloadInfoList.Clear();
				DownloadInfoList.Add(m_DownloadInfo);
				m_FileDownloadStatus.SetStatus("Ok", "מאותחל", "initialize ok - downloads/");
				m_Timer = new System.Threading.Timer(DownloadTimer, null, 10 * 1000, System.Threading.Timeout.Infinite);
			}
		}

		/// <summary>
		/// Adds another listing to poll, keyed by urlPath. StartDownloads clears the list, so
		/// sources added before it are dropped.
		/// </summary>
		public void AddDownloadInfo(string baseUrl, string urlPath, string user, string localdir)
		{
			var info = new DownloadInfo();
			string url = baseUrl;
			if (url == null || !url.EndsWith("/"))
				url += @"/";
			info.Url = url + urlPath;
			info.User = user;
			info.LocalDir = localdir;
			info.info = urlPath;
			lock (m_DownloadInfo)
			{
				DownloadInfoList.Add(info);
			}
			m_FileDownloadStatus.SetStatus("Ok", "מאותחל", $"initialize ok - download from: downloads/, {urlPath}");
		}

		/// <summary>
		/// Stops polling and disposes the timer. It does nothing when polling never started. A pass
		/// already running finishes its work but does not re-arm, because m_Timer is null
		/// afterwards.
		/// </summary>
		public void EndDownloads()
		{
			lock (m_DownloadInfo)
			{
				if (m_Timer == null)
					return;
				m_FileDownloadStatus.SetStatus("Maintain", "הפסקת השירות", "end download service");
				m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
				m_Timer.Dispose();
				m_Timer = null;
			}
		}

		/// <summary>
		/// The timer is paused and the list copied under the lock, so network work runs outside the
		/// lock and passes cannot overlap. A file is skipped only when a local copy exists with
		/// exactly the listed time and size. Other files are downloaded one after another, and the
		/// next pass is scheduled 10 minutes after this one ends.
		/// </summary>
		private void DownloadTimer(object state)
		{
			DownloadInfo[] urls = null;
			lock (m_DownloadInfo)
			{
				if (m_Timer == null)
					return;
				m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
				urls = DownloadInfoList.ToArray();
			}
			Logger.WriteVerbose("Checking download files...");
			try
			{
				m_FileDownloadStatus.SetStatus("Maintain", "בודק קבצים", "check files to download");
				bool idle = true;
				string details = "";
				foreach (var info in urls)
				{
					if (info.info != null)
					{
						if (!string.IsNullOrEmpty(details))
							details += ',';
						details += $"[{info.info}]";
					}
					var files = GetAvailableFiles(info.Url, true);
					if (files != null)
					{
						foreach (var f in files)
						{
							string fileName = Path.GetFileName(f.Name);
							FileInfo fi = new FileInfo(Path.Combine(info.LocalDir, fileName));
							if (fi.Exists)
							{
								Logger.WriteVerbose("Check download file {0}: {1} vs {2}, {3} vs {4}", f.Name, f.Date, fi.LastWriteTime, f.Size, fi.Length);
								if (fi.LastWriteTime == f.Date && fi.Length == f.Size)
									continue;
							}
							idle = false;
							m_FileDownloadStatus.SetStatus("Maintain", "מוריד " + f.Name, "downloading " + f.Name);
							string url = info.Url;
							// Blocks until the file finishes or the download timeout passes, so
							// downloads within one pass never overlap.
							DoDownloadFile(url, f, info.LocalDir);
						}
					}
				}
				// Idle status is shown only when nothing was downloaded, and it lists the source
				// labels, for example "idle: [downloads],[extra]".
				if (idle)
					m_FileDownloadStatus.SetStatus("Ok", "בהמתנה", "idle" + (!string.IsNullOrEmpty(details) ? ": " + details : ""));
			}
			catch (Exception ex)
			{
				m_FileDownloadStatus.SetStatus("Error", "שגיאה בהורדת קבצים", "error downloading files");
				AceLogger.WriteException(ex, "error downloading files");
			}
			lock (m_DownloadInfo)
			{
				if (m_Timer != null)
					m_Timer.Change(10 * 60 * 1000, Timeout.Infinite);
			}
		}

		/// <summary>
		/// Milliseconds, 30 × 60 × 1000 = 1,800,000 by default. DoDownloadFile uses it whenever its
		/// timeout argument is below 10.
		/// </summary>
		public int DownloadTimeout { get; set; } = 30 * 60 * 1000;

		/// <summary>
		/// Null means polling is stopped. It is read and written only under the m_DownloadInfo
		/// lock.
		/// </summary>
		System.Threading.Timer m_Timer=null;

		public class DealerFileInfo
		{
			public DateTime Date;
			public long Size;
			public string Name;

		}

		/// <summary>
		/// Carries per-file context, meaning the listing entry, the temp file and the destination,
		/// to the completion and progress handlers, which receive this client as sender.
		/// </summary>
		public class DownloadWebClient: WebClient
		{
			Uri m_RemoteUri;
			string m_TempFile;
			public LanralinDealerHelper.DealerFileInfo DealerFileInfo { get; set; }
			public string DestDownloadDir { get; set; }
			public string DestFileName { get; set; }

			public DownloadWebClient(Uri uri, LanralinDealerHelper.DealerFileInfo dfi, string tempfile)
			{
				m_RemoteUri = uri;
				DealerFileInfo = dfi;
				m_TempFile = tempfile;
			}

			public Uri RemoteUri
			{
				get { return m_RemoteUri; }
			}
			public string TempFileName
			{
				get { return m_TempFile; }
			}
			public int ProgressPercentage { get; set; }
		}

		public class VersionRespJs
		{
			public string version;
			public string error;
		}

		public class ServiceInfoJs
		{
			public string id;
			public string url;
		}

		/// <summary>
		/// Of these fields, the code reads only token, error, services and minOSUpgTime.
		/// </summary>
		public class TokenRespJs
		{
			public string expire;
			public string token;
			public string error;
			public Dictionary<string, ServiceInfoJs> services;
			public string op;
			public bool isPwdAboutToExpire;
			public int pwdDaysLeft;
			public string serverTime;
			public int minOSUpgTime;
		}

		/// <summary>
		/// Returns null when the listing cannot be fetched, or a possibly empty list of parsed
		/// entries. The token is added as "?token=", so the URL must not already contain a query.
		/// </summary>
		public List<DealerFileInfo> GetAvailableFiles(string url, bool dispErr=true)
		{
			if (url == null)
				throw new AceException("url is null");
			url += $"?token={HttpUtility.UrlEncode(m_SavedToken ?? "")}";
			string ht = "";
			List<DealerFileInfo> files;
			try
			{
				StreamReader reader = new StreamReader(Http.GetHttpWebRequest(url).GetResponse().GetResponseStream());
				ht = reader.ReadToEnd();
				reader.Close();
			}
			catch (Exception ex)
			{
				if (dispErr)
					AceLogger.WriteException(ex, "bad GetAvailableFiles response for " + url);
				return null;
			}

			// Matches listing lines shaped "<br> date-text size <a href=...>name</a>". Group 1 is
			// the date text, group 2 the size digits and group 3 the link text.
			Regex r = new Regex(@"<br>\s*([^<>]*?)\s+(\d+)\s*<a href=[^>]+>([^<]+)</a?", RegexOptions.IgnoreCase);
			MatchCollection mc = r.Matches(ht);
			files = new List<DealerFileInfo>();
			foreach (Match m in mc)
			{
				string sdate = m.Groups[1].Value, 
				ssize = m.Groups[2].Value;
				DealerFileInfo fi = new DealerFileInfo();
				fi.Name = m.Groups[3].Value;
				// web.config entries are never listed, so they are never downloaded.
				if (Regex.IsMatch(fi.Name, @"\bweb\.config$", RegexOptions.IgnoreCase))
					continue;
				sdate = Regex.Replace(sdate, "  ", " ");
				// Double spaces are reduced first, so padded times match "M/d/yyyy h:mm tt". An
				// unparseable date becomes DateTime.MinValue and an unparseable size becomes 0.
				if (!DateTime.TryParseExact(sdate, "M/d/yyyy h:mm tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out fi.Date))
					fi.Date = DateTime.MinValue;
				if (!long.TryParse(ssize, out fi.Size))
					fi.Size = 0;
				files.Add(fi);
			}
			return files;
		}

		/// <summary>
		/// Downloads in a blocking call to a temp file, then moves the file into downDir with its
		/// time set to the listing date. It returns the move result, and any exception is logged
		/// and returns false.
		/// </summary>
		public bool DownLoadFile(string url, LanralinDealerHelper.DealerFileInfo dfi, string downDir)
		{
			if (url == null)
				throw new Exception("url is null");

			string fileName = dfi.Name;
			if (!url.EndsWith("/"))
				url += "/";

			url += fileName;

			try
			{
				WebClient webCli = new WebClient();
				var proxy = Http.CreateProxy(Http.ProxyUrl);
				if (proxy != null)
					webCli.Proxy = proxy;
				fileName = Path.GetFileName(fileName);
				string w = AceFile.Instance.GetTempFileName("", fileName);
				webCli.DownloadFile(url, w);
				string target = Path.Combine(downDir, fileName);
				return AceFile.MoveFileWithTime(w, target, dfi.Date);
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex, $"exception in download file {dfi.Name} from {url} to {downDir}");
				return false;
			}
		}

		/// <summary>
		/// True while an asynchronous download is in flight. Either the completion handler or the
		/// DoDownloadFile timeout clears it.
		/// </summary>
		public bool OnDownload { get; private set; } = false;

		/// <summary>
		/// Turns the asynchronous download into a blocking call by sleeping in steps of wait ms
		/// until the completion handler clears OnDownload. With wait 50 and the default timeout
		/// that is at most 36,000 sleeps. It returns true once the handler has run, even if the
		/// download was cancelled or failed. It returns false at once if another download is
		/// active, and false after a timeout.
		/// </summary>
		public bool DoDownloadFile(string url, LanralinDealerHelper.DealerFileInfo dfi, string downDir, int timeout = -1, int wait = 50)
		{
			if (OnDownload)
				return false;
			if (timeout < 10)
				timeout = DownloadTimeout;
			OnDownload = true;
			int ttime = 0;
			if (DownLoadFileSync(url, dfi, downDir) == null)
			{
				OnDownload = false;
				return false;
			}
			while (OnDownload)
			{
				Thread.Sleep(wait);
				ttime += wait;
				if (ttime >= timeout)
				{
					OnDownload = false;
					m_FileDownloadStatus.SetStatus("Maintain", "הורדה הופסקה", $"download {dfi.Name} canceled since timeout");
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Despite its name, this method only starts an asynchronous download into a temp file and
		/// returns the client at once. Exceptions while setting up return null, which
		/// DoDownloadFile treats as a failed start.
		/// </summary>
		private DownloadWebClient DownLoadFileSync(string url, LanralinDealerHelper.DealerFileInfo dfi, string downDir)
		{
			if (url == null)
				throw new Exception("url is null");
			string fileName = dfi.Name;
			if (!url.EndsWith("/"))
				url += "/";
			url += fileName;
			try
			{
				fileName = Path.GetFileName(fileName);
				string w = AceFile.Instance.GetTempFileName("", fileName);
				Uri uri = new Uri(url);
				DownloadWebClient webCli = new DownloadWebClient(uri, dfi, w); 
				webCli.DestDownloadDir = downDir; 
				webCli.DestFileName = fileName;
				var proxy = Http.CreateProxy(Http.ProxyUrl);
				if (proxy != null)
					webCli.Proxy = proxy;
				webCli.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebCli_DownloadProgressChanged);
				webCli.DownloadFileCompleted += new AsyncCompletedEventHandler(WebCli_DownloadFileCompleted);
				m_FileDownloadStatus.SetStatus("Maintain", "מוריד " + dfi.Name, "downloading " + dfi.Name);
				webCli.DownloadFileAsync(uri, w);
				return webCli;
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex, $"exception in download file {dfi.Name} from {url} to {downDir}");
				return null;
			}
		}

		/// <summary>
		/// A cancelled or failed transfer is reported and leaves the temp file where it is. A
		/// completed one is moved into place with the listing date as its time. The finally block
		/// always clears OnDownload, so a waiting DoDownloadFile returns.
		/// </summary>
		private void WebCli_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			try
			{
				var wc = sender as DownloadWebClient;
				if (wc == null)
				{
					AceLogger.WriteError("dealerHelper.download error: bad client"); ;
					return;
				}

				string fn = wc.DestFileName;
				if (e.Cancelled)
				{
					m_FileDownloadStatus.SetStatus("Warning", "ההורדה בוטלה " + fn, "calnceled download " + fn);
					AceLogger.WriteError("dealerHelper:download {0} canceled", fn);
					return;
				}
				if (e.Error != null)
				{
					m_FileDownloadStatus.SetStatus("Warning", "ההורדה נכשלה " + fn, "fail to download " + fn);
					AceLogger.WriteError("dealerHelper:download {0} error: {1}", fn, e.Error);
					return;
				}
				var dfi = wc.DealerFileInfo;
				string dfn = fn;

				string target = Path.Combine(wc.DestDownloadDir, dfn);
				if (!AceFile.MoveFileWithTime(wc.TempFileName, target, dfi.Date))
				{
					m_FileDownloadStatus.SetStatus("Ok", "ההורדה נכשלה " + fn, "fail to move file temp file to" + fn);
					AceLogger.WriteError("dealerHelper:download {0} failed to move file", fn);
				}
				m_FileDownloadStatus.SetStatus("Ok", "ירד בהצלחה", "downloaded ok: " + fn);
				AceLogger.WriteError("dealerHelper:download {0} finished", fn);
				return;
			}
			catch (Exception ex)
			{
				AceLogger.WriteError("dealerHelper:download err: {0} ", ex.Message);
				return;
			}
			finally
			{
				OnDownload = false;
			}

		}

		/// <summary>
		/// Keeps the percentage on the client and shows it twice: as "42%" in the short text and,
		/// for 42, as 0.42 formatted with two decimal places in the detail text.
		/// </summary>
		private void WebCli_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			var wc = sender as DownloadWebClient;
			if (wc == null)
			{
				AceLogger.WriteError("dealerHelper.download error: bad client"); ;
				return;
			}
			var fn = wc.DestFileName;
			wc.ProgressPercentage = e.ProgressPercentage;
			m_FileDownloadStatus.SetStatus("Maintain", $"{e.ProgressPercentage}% מוריד נתונים", $"Downloading {fn} file - {e.ProgressPercentage / 100.0:P2}");
		}
		#endregion
	}
}
