/*
 * Calls the spread service over HTTP. Each method finds its own registered func by its runtime
 * name, so renaming a method changes which func is looked up. The arguments are sent in order, and
 * the reply is expected to carry the value under a key formed from the method name plus Result,
 * which is unwrapped and deserialized.
 */
using System.Web;
using Lanralin;
using Lanralin.Collections;
using System.ServiceModel.Web;
using System.Reflection;

namespace Lanralin.CoreClient.Http
{
    public class SpreadHttpServiceClient : BaseHttpServiceClient, Lanralin.Core.ISpreadService
    {
        public SpreadHttpServiceClient(string url) : base(url, "aocspread", typeof(Lanralin.Core.ISpreadService)) { 
        }

        public string Rtd(string sid, string topic, string cellContext, string[] args)
        {
            string name = System.Reflection.MethodBase.GetCurrentMethod().Name;
            // args is passed as one value, so it becomes the second argument and, being an array,
            // is sent as JSON text.
            string fname = GetFuncResult(name, sid, args);
            fname = fname + (rx)(@"\{""" + name + @"Result"":(.*)\}$") / "$1";
            return fastJSON.json.ToObject<string>(fname);
        }

        public string[] RtdList(string sid, Lanralin.Core.SpreadFuncInfo[] funcs)
        {
            return null;
        }

        public string[] RtdListEx(string sid, Lanralin.Core.SpreadFuncRequest req)
        {
            string name = System.Reflection.MethodBase.GetCurrentMethod().Name;
            // The explicit object array becomes the params array itself, so sid and req are the
            // two POST arguments.
            string fname = GetPostFuncResult(name, new object[] { sid, req });
            fname = fname + (rx)(@"\{""" + name + @"Result"":(.*)\}$") / "$1";
            return fastJSON.json.ToObject<string[]>(fname);
        }

        public string GetStatus(string sid)
        {
            string name = System.Reflection.MethodBase.GetCurrentMethod().Name;
            string fname = GetFuncResult(name, sid);
            fname = fname + (rx)(@"\{""" + name + @"Result"":(.*)\}$") / "$1";
            return fastJSON.json.ToObject<string>(fname);
        }
    }
}
