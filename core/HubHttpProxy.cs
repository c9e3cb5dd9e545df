using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Web;
using Lanralin;
using fastJSON;

namespace Lanralin.Core
{
    /// <summary>
    /// Abstract base that relays HTTP GET and POST requests received on an HttpListener to the
    /// address in ProxyUrl and returns the upstream body. Subclasses decide how text is written
    /// back (ResponseWrite) and when the proxy is ready (IsValid).
    /// </summary>
    public abstract class HubHttpProxy {
        /// <summary>
        /// Base address that the incoming raw URL is appended to; both ProcessRequest overloads
        /// pass it as proxyUrl.
        /// </summary>
        public virtual string ProxyUrl { get; set; }

        public string Name { get; protected set; }

        public HubHttpProxy() { Name = "HubHttpProxy"; }

        /// <summary>
        /// Only subclasses set it, and nothing in this class reads it.
        /// </summary>
        public bool IsInit { get; protected set; }

        /// <summary>
        /// Listener path for GET: forwards RawUrl (path plus query) and copies the status from the
        /// string overload before writing the body. If anything here throws, the response is just
        /// closed with no body.
        /// </summary>
        public virtual void HandleGetWebResponse(string proxyUrl, HttpListenerContext context) {
            var request = context.Request;
            var response = context.Response;
            string url = request.RawUrl;

            try {
                System.Net.HttpStatusCode status;
                string responseString = this.HandleGetWebResponse(proxyUrl, url, HubDownloadsServ.GetReqClientIP(context.Request), out status);
                response.StatusCode = (int) status;
                this.ResponseWrite(response, responseString);
            }
            catch (System.Exception ex) {
                Lanralin.AceLogger.WriteException(ex);
                response.Close();
            }            
        }

        public virtual string HandleGetWebResponse(string proxyUrl, string url, string fromAddress, out HttpStatusCode statusCode) {
            string action = proxyUrl + url;
            Lanralin.Logger.WriteVerbose("<{0}> redirect <{1}> GET request {1}: {2}", Name, fromAddress, action);


            try {
                HttpWebRequest webRequest = Lanralin.Web.Http.GetHttpWebRequest(action, null);
                if (webRequest == null) {
                    statusCode = System.Net.HttpStatusCode.NotFound;
                    return "Error not found " + url;
                }
                
                // HttpWebRequest.GetResponse throws WebException for upstream error codes, so
                // those arrive as 500 from the catch below, not as the upstream status.
                System.IO.StreamReader reader = new StreamReader(webRequest.GetResponse().GetResponseStream());
                string content = reader.ReadToEnd();
                reader.Close();

                statusCode = System.Net.HttpStatusCode.OK;
                return content;
            }
            catch (System.Exception ex) {
                Lanralin.AceLogger.WriteException(ex);
                statusCode = System.Net.HttpStatusCode.InternalServerError;
                return @"Error Exception " + ex.Message;
            }
        }

        /// <summary>
        /// Hook checked before each POST coming from the listener; false yields 403 with a fixed
        /// message. The base version permits every URL.
        /// </summary>
        protected virtual bool IsAllowed(string url) {
            return true;
        }

        /// <summary>
        /// POST counterpart: reads the whole client body, tags it with FixUrlPostData, then
        /// forwards it unless IsAllowed rejects the RawUrl.
        /// </summary>
        public virtual void HandlePostWebResponse(string proxyUrl, HttpListenerContext context) {
            var request = context.Request;
            var response = context.Response;
            string url = request.RawUrl;

            try {
                string postData;
                using (StreamReader reader = new StreamReader(request.InputStream)) {
                    postData = reader.ReadToEnd();
                }
                
                // Tagging runs before the IsAllowed check, so it also happens for requests that
                // end up forbidden.
                postData = FixUrlPostData(postData);
                string responseString;
                System.Net.HttpStatusCode status;
                if (!IsAllowed(url)) {
                    status = System.Net.HttpStatusCode.Forbidden;
                    responseString = "Action is not allowed";
                } else {
                    responseString = this.HandlePostWebResponse(proxyUrl, url, postData, context.Request.ContentType,
                                                                HubDownloadsServ.GetReqClientIP(context.Request), out status);
                }               
                response.StatusCode = (int) status;
                this.ResponseWrite(response, responseString);
            }
            catch (System.Exception ex) {
                Lanralin.AceLogger.WriteException(ex);
                response.Close();
            }
        }

        /// <summary>
        /// Appends a "hubproxy" field holding the internal core token while keeping the body's
        /// format. A body that parses as a flat string dictionary gains a JSON key; anything else
        /// gains a form field. For example, "a=1" becomes "a=1&amp;hubproxy=T", an empty body
        /// becomes "hubproxy=T", and {"a":"1"} becomes a JSON object with both keys. Any failure
        /// returns the original body unchanged.
        /// </summary>
        protected virtual string FixUrlPostData(string postData) {
            try {
                string postDataTrim = (postData ?? "").Trim();
                // With no token, the field is still added, with an empty value.
                string token = "";
                if (NorvaNoServer.Instance.SecurityManager.InternalCoreToken != null) {
                    token = NorvaNoServer.Instance.SecurityManager.InternalCoreToken?.ToString();
                }
                Dictionary<string, string> jsonDic = null;

                // A parse failure is swallowed so the body takes the form-encoded branch.
                try { jsonDic = fastJSON.json.ToObject<Dictionary<string, string>>(postDataTrim); }
                catch { jsonDic = null; }

                if (jsonDic != null) {
                    jsonDic.Add("hubproxy", token);
                    return fastJSON.json.ToJson(jsonDic);
                }
                if (postDataTrim != "") postDataTrim = postDataTrim + @"&";
                postDataTrim = postDataTrim + @"hubproxy=" + token;

                return postDataTrim;
            }
            catch  {
                return postData;
            }            
        }

        /// <summary>
        /// Sends data with the client's content type and reports the upstream HTTP status, or
        /// NotFound when the response is not an HttpWebResponse. Exceptions, including WebException
        /// for upstream error codes, map to 500 plus the message.
        /// </summary>
        public virtual string HandlePostWebResponse(string proxyUrl, string url, string data, string contentType, string fromAddress, out System.Net.HttpStatusCode status) {
            string action = proxyUrl + url;
            Lanralin.Logger.WriteVerbose("<{0}> redirect <{1}> POST request: {2} postData length: {3}", Name, fromAddress, action, data == null ? 0 : data.Length);

            try {
                HttpWebRequest webRequest = Lanralin.Web.Http.CreateHttpPostRequest(action, data, contentType, null, false);

                WebResponse webResponse = webRequest.GetResponse();
                HttpWebResponse webHttpResponse = webResponse as HttpWebResponse;

                status = webHttpResponse == null ? System.Net.HttpStatusCode.NotFound : webHttpResponse.StatusCode;

                if (webHttpResponse == null) {
                    webResponse.Close();
                    return "Error Not Found";
                }
                // respose answer
                var response = webRequest.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream());
                string responseString = reader.ReadToEnd();

                reader.Close();
                webResponse.Close();
                return responseString;
            }
            catch (System.Exception ex) {
                Lanralin.AceLogger.WriteException(ex);
                status = System.Net.HttpStatusCode.InternalServerError;
                return @"Error Exception " + ex.Message;
            }
        }

        /// <summary>
        /// Listener dispatcher: answers with a wait message until IsValid is true, then routes by
        /// HTTP method. Only GET and POST are forwarded; other methods get an error text with
        /// whatever status the response already has.
        /// </summary>
        public virtual void ProcessRequest(HttpListenerContext context) {
            if (!IsValid()) {
                this.ResponseWrite(context.Response, String.Format("error: wait for '{0}' server to init", Name));
                return;
            }
            var request = context.Request;
            var response = context.Response;

            string url = context.Request.RawUrl;

            Lanralin.Logger.WriteVerbose("<{0}>: req <{1}> {2}", Name, HubDownloadsServ.GetReqClientIP(context.Request), url);

            string method = request.HttpMethod;

            if (method == "GET") {
                HandleGetWebResponse(ProxyUrl, context);
                return;
            }
            if (method == "POST") {
                HandlePostWebResponse(ProxyUrl, context);
                return;
            }
            this.ResponseWrite(response, "error: not supported method: " + method);
        }

        /// <summary>
        /// Same routing for callers without an HttpListenerContext. status starts at 500, so the
        /// not-ready and unsupported-method cases report it. POST data here goes through neither
        /// FixUrlPostData nor IsAllowed.
        /// </summary>
        public string ProcessRequest(string method, string url, string data, string contentType, string fromAddress, out System.Net.HttpStatusCode status) {
            Lanralin.Logger.WriteVerbose("<{0}>: req <{1}> {2} {3} {4}", Name, fromAddress, method, url, data);
            status = System.Net.HttpStatusCode.InternalServerError;
            if (!IsValid()) { return "error: wait for server init"; }

            if (method == "GET") {
                return HandleGetWebResponse(ProxyUrl, url, fromAddress, out status);
            }
            if (method == "POST") {
                return HandlePostWebResponse(ProxyUrl, url, data, contentType, fromAddress, out status);
            }
            return "error: not supported method: " + method;
        }

        /// <summary>
        /// Subclasses decide how s is encoded and written to response; the listener paths call it
        /// after setting StatusCode.
        /// </summary>
        abstract public void ResponseWrite(HttpListenerResponse response, string s);
        /// <summary>
        /// Readiness gate checked at the start of both ProcessRequest overloads.
        /// </summary>
        abstract public bool IsValid();
    }
}
