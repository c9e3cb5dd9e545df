// Stand-in for Add-in Express's XLL module (AddinExpress.MSO, not served by any package registry):
// only the members the add-in calls. Excel, the host program, is not rebuilt: the module stands for
// the add-in loaded in it, and CallWorksheetFunction(RTD, ...) does what Excel's RTD function does
// (RtdServerHost.cs). There is no COM: the RTD server is the class of the program whose ProgId
// attribute or full name is the one asked for. Registering the XLL with Excel does nothing here.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace AddinExpress.MSO
{
    /// <summary>Excel's error values (the codes of Excel's CVErr), as a worksheet function returns them.</summary>
    public enum ADXExcelError
    {
        xlErrorNull = 2000,
        xlErrorDiv0 = 2007,
        xlErrorValue = 2015,
        xlErrorRef = 2023,
        xlErrorName = 2029,
        xlErrorNum = 2036,
        xlErrorNA = 2042
    }

    /// <summary>Excel's worksheet functions that the add-in calls.</summary>
    public enum ADXExcelWorksheetFunction
    {
        RTD
    }

    public class ADXXLLModule : Component
    {
        readonly Dictionary<string, RtdServerHost> m_RtdServers = new Dictionary<string, RtdServerHost>();

        public ADXXLLModule()
        {
            CurrentInstance = this;
        }

        /// <summary>The module of the add-in that the host loaded last.</summary>
        public static ADXXLLModule CurrentInstance { get; private set; }

        public string AddinName { get; set; }

        /// <summary>The host's application object; null, since Excel is not there.</summary>
        public object HostApplication { get; protected set; }

        public virtual IContainer GetContainer()
        {
            return null;
        }

        public static void RegisterXLLInternal(Type t)
        {
        }

        public static void UnregisterXLLInternal(Type t)
        {
        }

        /// <summary>
        /// RTD(progId, server, topic1, ...): the value of the topic, which the RTD server of progId
        /// gives; the server is started at the first call. Topics are passed as text, a missing one
        /// as "". An unknown server gives #N/A.
        /// </summary>
        public object CallWorksheetFunction(ADXExcelWorksheetFunction function, params object[] args)
        {
            string progId = TopicText(args[0]);
            string[] topics = args.Skip(2).Select(TopicText).ToArray();
            RtdServerHost host;
            lock (m_RtdServers)
            {
                if (!m_RtdServers.TryGetValue(progId, out host))
                {
                    host = RtdServerHost.Start(progId);
                    if (host == null)
                        return ADXExcelError.xlErrorNA;
                    m_RtdServers[progId] = host;
                }
            }
            return host.GetValue(topics);
        }

        static string TopicText(object o)
        {
            if (o == null || o is System.Reflection.Missing)
                return "";
            return Convert.ToString(o, CultureInfo.CurrentCulture);
        }

        /// <summary>Unloading the add-in ends its RTD servers, as closing Excel does.</summary>
        protected override void Dispose(bool disposing)
        {
            lock (m_RtdServers)
            {
                foreach (RtdServerHost host in m_RtdServers.Values)
                    host.Terminate();
                m_RtdServers.Clear();
            }
            if (CurrentInstance == this)
                CurrentInstance = null;
            base.Dispose(disposing);
        }
    }

    public class ADXExcelFunctionCategory : Component
    {
        public ADXExcelFunctionCategory(IContainer container)
        {
            container.Add(this);
        }

        public string CategoryName { get; set; }

        public List<ADXExcelFunctionDescriptor> FunctionDescriptors { get; } = new List<ADXExcelFunctionDescriptor>();
    }

    public class ADXExcelFunctionDescriptor : Component
    {
        public ADXExcelFunctionDescriptor(IContainer container)
        {
            container.Add(this);
        }

        public string FunctionName { get; set; }

        public bool IsVolatile { get; set; }

        public List<ADXExcelParameterDescriptor> ParameterDescriptors { get; } = new List<ADXExcelParameterDescriptor>();
    }

    public class ADXExcelParameterDescriptor : Component
    {
        public ADXExcelParameterDescriptor(IContainer container)
        {
            container.Add(this);
        }

        public string ParameterName { get; set; }
    }
}
