using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ServiceModel.Web;
using Lanralin.Wcf;

namespace Lanralin.Core
{
    public partial class NorvaNoServer
    {
        /// <summary>
        /// Serves every WebGet operation of the core's services on the HTTP JSON server too, at the
        /// same path as its WCF HTTP endpoint ("Lanralin/Core/LanralinRT/getdata?s=..."), with the
        /// template's query names mapped to the method's parameters. The session and info services
        /// answer without the API permission, so that a client can log in first.
        /// </summary>
        private void InitializeServiceMethods()
        {
            var services = new List<WcfServiceInfo>(m_Services.Values);
            services.Add(new WcfServiceInfo(LanralinInfo.Name, LanralinInfo.Instance, typeof(LanralinInfo), typeof(ILanralinInfo), 0, 0, false));
            foreach (WcfServiceInfo info in services)
            {
                Lanralin.Collections.DSi<WebGetAttribute> attrs;
                CollectWebAttributes(info.Contract, out attrs);
                bool needPerms = info.Contract != typeof(ILanralinSession) && info.Contract != typeof(ILanralinInfo);
                foreach (var method in info.Contract.GetMethods())
                {
                    WebGetAttribute webGet;
                    if (!attrs.TryGetValue(method.Name, out webGet) || webGet.UriTemplate == null)
                        continue;
                    string template = webGet.UriTemplate;
                    int q = template.IndexOf('?');
                    string id = info.Name + "/" + (q < 0 ? template : template.Substring(0, q));
                    try
                    {
                        var types = method.GetParameters().Select(p => p.ParameterType).Concat(new[] { method.ReturnType }).ToArray();
                        var del = Delegate.CreateDelegate(Expression.GetDelegateType(types), info.Instance, method);
                        // the template names the contract's parameters, which the implementation (the delegate's
                        // method, whose names the server reads) may call otherwise (p={name}: pname)
                        var mapping = MapWebGetParams(template);
                        var implNames = new Lanralin.Collections.DSi<string>();
                        foreach (var p in method.GetParameters())
                            implNames[p.Name] = del.Method.GetParameters()[p.Position].Name;
                        foreach (var alias in mapping.Keys.ToList())
                            mapping[alias] = implNames.TryGetValue(mapping[alias], out string implName) ? implName : mapping[alias];
                        foreach (var p in implNames)
                            if (!mapping.ContainsKey(p.Key))
                                mapping[p.Key] = p.Value;
                        m_HttpServer.Listen(id, del, method.Name, mapping, needPerms);
                    }
                    catch (Exception ex)
                    {
                        AceLogger.WriteException(ex, "failed to serve " + id + " over http");
                    }
                }
            }
        }
    }
}
