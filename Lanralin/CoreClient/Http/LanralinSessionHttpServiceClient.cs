/*
 * Implements the session operations of ILanralinSession over HTTP. Each call goes to the inherited
 * GetFuncResult under the calling method's own name, and the reply is reduced to its result value
 * and deserialized with fastJSON. The base class receives the URL, the name "aocsession" and the
 * interface type. All five methods follow the same three steps.
 */
using Lanralin.Core;
using System.Reflection;
using System.ServiceModel;
using fastJSON;

namespace Lanralin.CoreClient.Http
{
    public class LanralinSessionHttpServiceClient : BaseHttpServiceClient, ILanralinSession
    {
        public LanralinSessionHttpServiceClient(string  url)
            : base(url, "aocsession", typeof(Lanralin.Core.ILanralinSession))
        { 
        }


        public string Login(string userid, string token)
        {
            // Reflection yields the running method's name, here Login, so both the remote
            // operation name and the expected result key follow the method. Renaming a method
            // changes what is requested.
            string strMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            string jsonobj = GetFuncResult(strMethodName, new object[] { userid,token });
            // For Login the pattern is \{"LoginResult":(.*)\}$, whose first group is the value
            // inside the reply's single-key wrapper object.
            jsonobj += (rx)("\\{\"" + strMethodName + "Result\":(.*)\\}$") / "$1";
            return fastJSON.json.ToObject<string>(jsonobj);
        }

        public string LoginExt(string userid, LoginInfo info)
        {
            string strMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            string jsonobj = GetFuncResult(strMethodName, new object[] { userid, info });
            jsonobj += (rx)("\\{\"" + strMethodName + "Result\":(.*)\\}$") / "$1";
            return fastJSON.json.ToObject<string>(jsonobj);
        }

        public string RenewToken(string sid, string token)
        {
            string strMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            string jsonobj = GetFuncResult(strMethodName, new object[] { sid, token });
            jsonobj += (rx)("\\{\"" + strMethodName + "Result\":(.*)\\}$") / "$1";
            return fastJSON.json.ToObject<string>(jsonobj);
        }


        public string Disconnect(string sid)
        {
            string strMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            string jsonobj = GetFuncResult(strMethodName, new object[] { sid});
            jsonobj += (rx)("\\{\"" + strMethodName + "Result\":(.*)\\}$") / "$1";
            return fastJSON.json.ToObject<string>(jsonobj);
        }

        public Lanralin.Core.SessionUser[]  GetSessions()
        {
            string strMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            string jsonobj = GetFuncResult(strMethodName, new object[] {});
            jsonobj += (rx)("\\{\"" + strMethodName + "Result\":(.*)\\}$") / "$1";
            // Follows the same steps as the string-returning methods, but the extracted value is
            // deserialized as an array of SessionUser.
            return fastJSON.json.ToObject<Lanralin.Core.SessionUser[]>(jsonobj);
        }
    }
}
