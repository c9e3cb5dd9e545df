/*
 * Backs the user-defined-field spreadsheet functions and stores their settings and definitions in
 * a UDFieldsGroup exposed to callers. AceEnv configures the group once per group: after a
 * successful call, later calls return the namespace without changing anything. It reads either
 * positional arguments or a "name=value;..." string handled by SetEnv. NewField registers each
 * field once and afterwards only updates its value. AceList normalises the cache timeout in the
 * group before delegating to the base implementation.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Lanralin.SpreadSheet;
using FarPoint.CalcEngine;


using Lanralin;


namespace Lanralin.Core.SpreadSheet
{
    public class SpreadFuncsExecuter4Calc : SpreadFuncsExecuter
    {
        private UDFieldsGroup m_UDFGroup;

        public SpreadFuncsExecuter4Calc(ICoreServer coreServer, string userId)
            : base(coreServer, userId)
        {
            m_UDFGroup = new UDFieldsGroup();
        }

        #region Public Properties
        public UDFieldsGroup UDFieldsGroup
        {
            get { return m_UDFGroup; }
        }

        #endregion
        /// <summary>
        /// Arguments: namespace, then either an environment string or a cache timeout, then min
        /// calc interval, the parameter-less flag, and a cluster spec. Any parse error or missing
        /// first argument lands in the outer catch and returns NotAvailable. IsEnvRegistered then
        /// stays false, so the next call tries again. Settings applied before the failure stay in
        /// the group.
        /// </summary>
        public override object AceEnv(string cellContext, object[] args)
        {
            try
            {
                string ns = args[0].ToString();
                if (m_UDFGroup.IsEnvRegistered)
                    return ns;

                // An empty namespace keeps the group's current one.
                if (ns != "" && ns != m_UDFGroup.NameSpace)
                    m_UDFGroup.NameSpace = ns;
                if (args.Length > 1)
                {
                    string strEnv = args[1].ToString();
                    if (!string.IsNullOrEmpty(strEnv))
                    {
                        // An environment string containing "=" takes over completely: args 2 to 4
                        // are ignored.
                        if (strEnv.Contains("="))
                        {
                            SetEnv(strEnv);
                            m_UDFGroup.IsEnvRegistered = true;
                            return ns;
                        }
                        int cacheTimeout = Int32.Parse(strEnv);
                        m_UDFGroup.CacheTimeout = cacheTimeout;
                    }
                }

                if (args.Length > 2)
                {
                    string s = args[2].ToString();
                    if (!string.IsNullOrEmpty(s))
                    {
                        int minCalcInterval = Int32.Parse(s);
                        m_UDFGroup.MinCalcInterval = minCalcInterval;
                    }
                }

                if (args.Length > 3)
                {
                    string s = args[3].ToString();
                    if (!string.IsNullOrEmpty(s))
                    {
                        bool b = Boolean.Parse(s);
                        m_UDFGroup.IsParamLess = b;
                    }
                }
                if (args.Length > 4)
                {
                    string s = args[4].ToString();

                    // A cluster spec that fails to parse is logged and clears the cluster instead
                    // of failing the whole call.
                    Cluster c = new Cluster(CoreServ, UserId);
                    try
                    {
                        c.Parse(s);
                        m_UDFGroup.Cluster = c;
                    }
                    catch (Exception ex)
                    {
                        AceLogger.WriteException(ex, "failed to set cluster to UDF");
                        m_UDFGroup.Cluster = null;
                    }
                }

                m_UDFGroup.IsEnvRegistered = true;
                return ns;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
                return CalcError.NotAvailable;
            }
        }

        /// <summary>
        /// Splits on ";" and then on "=". An entry without exactly one "=" is skipped. Names are
        /// lowercased before matching. "cache=30;params=yes" sets CacheTimeout to 30 and
        /// IsParamLess to false. A numeric value that does not parse throws out to AceEnv's catch.
        /// </summary>
        private void SetEnv(string s)
        {
            foreach (string sEnv in s.Split(';'))
            {
                string[] arr = sEnv.Split('=');
                if (arr.Length != 2)
                    continue;
                string paramName = arr[0].FastToLower();
                string paramValue = arr[1];
                switch (paramName)
                {
                    case "cache":
                        m_UDFGroup.CacheTimeout = Int32.Parse(paramValue);
                        continue;
                    case "mincalc":
                        m_UDFGroup.MinCalcInterval = Int32.Parse(paramValue);
                        continue;
                    case "maxcalc":
                        m_UDFGroup.MaxCalcInterval = Int32.Parse(paramValue);
                        continue;
                    case "qsize":
                        m_UDFGroup.QueueFactor = Double.Parse(paramValue);
                        continue;
                    case "calcmult":
                        m_UDFGroup.CalcTimeMult = Int32.Parse(paramValue);
                        continue;
                    case "params":
                        // Only a value starting with "y" or "Y" means the field takes parameters.
                        // Anything else, including an empty value, makes it parameter-less.
                        m_UDFGroup.IsParamLess = !Regex.IsMatch(paramValue, "^y", RegexOptions.IgnoreCase);
                        continue;
                    case "nic":
                        // NicIfAny stays true unless the value starts with "n" or "N".
                        m_UDFGroup.NicIfAny = !Regex.IsMatch(paramValue, "^n", RegexOptions.IgnoreCase);
                        continue;
                    case "cluster":
                        Cluster c = new Cluster(CoreServ, UserId);
                        try
                        {
                            c.Parse(paramValue);
                            m_UDFGroup.Cluster = c;
                        }
                        catch (Exception ex)
                        {
                            AceLogger.WriteException(ex, "failed to set cluster to UDF");
                            m_UDFGroup.Cluster = null;
                        }
                        continue;



                    default:
                        AceLogger.WriteError("unknown AceEnv param: {0}", paramName);
                        break;
                }
            }
        }

        /// <summary>
        /// Field names must be non-empty and free of spaces, and are lowercased, so "Foo" and "foo"
        /// are the same field. On a repeat call, only the value from args[1] is updated, and the
        /// stored registration result is returned.
        /// </summary>
        public override object NewField(string cellContext, object[] args)
        {
            string fieldName = args[0].ToString();
            if (string.IsNullOrEmpty(fieldName) || fieldName.Contains(" "))
                return CalcError.Null;
            fieldName = fieldName.ToLower();


            object defaultValue = args[1];
            object result;
            CellLocation cell = ParseCellContext(cellContext);
            if (m_UDFGroup.IsRegistered(fieldName, out result))
            {
                m_UDFGroup.SetValue(fieldName, defaultValue);
                return result;
            }

            // Defaults chain: caption falls back to the name, description to the caption, and
            // stance to "None".
            string fieldCaption = args.Length > 2 ? args[2].ToString() : fieldName;
            string fieldDescription = args.Length > 3 ? args[3].ToString() : fieldCaption;

            string formatter = args.Length > 4 ? args[4].ToString() : null;
            string stance = args.Length > 5 ? args[5].ToString() : "None";
            bool rightToLeft = args.Length > 6 ? args[6].ToString().FastToLower() == "true" : false;

            bool cluster = false;
            // The field is marked as clustered only when a cluster is configured and a field of
            // the same name already exists with a Name different from its Symbol.
            if (m_UDFGroup.Cluster != null)
            {
                FieldInfo fieldInfo = CoreServ.GetFieldInfo(fieldName, "");
                if (fieldInfo != null && fieldInfo.Name != fieldInfo.Symbol)
                    cluster = true;
            }

            string nameSpace = m_UDFGroup.NameSpace;

            Formatter aceFormatter = null;
            // An empty format string gives a Formatter with no format. A null one gives no
            // formatter. Any other string is tried in the old format first, then used to build a
            // new Formatter.
            if (formatter == "") //no format
                aceFormatter = new Formatter(formatter);
            else if (formatter != null && !Formatter.TryParseOldFormatter(formatter, out aceFormatter))
                aceFormatter = new Formatter(formatter);


            string preStance = null;
            // The stance splits at the first colon. "X:Y" gives stance "X" and pre-stance "Y". A
            // stance name the enum does not accept falls back to None.
            int colon = stance.IndexOf(':');
            if (colon >= 0)
            {
                preStance = stance.Substring(colon + 1);
                stance = stance.Substring(0, colon);
            }
            StanceType outStance;
            if (!Enum.TryParse<StanceType>(stance, out outStance))
                outStance = StanceType.None;
            FieldInfo udf;
            try
            {
                udf = new FieldInfo(fieldName, nameSpace, fieldCaption,
                                fieldDescription,
                                "userformula", null, aceFormatter);
                udf.Stance = new Stance(outStance, preStance);
                udf.RightToLeft = rightToLeft;
            }
            catch (Exception)
            {
                return CalcError.Null;
            }
            udf.SetMissingProps();

            // The group receives the definition together with the cluster flag, in that order.
            return m_UDFGroup.Register(cell, new object[] { udf, cluster });
        }

        public override object AceList(object[] args)
        {
            // A negative cache timeout is made positive, and zero becomes 60. For example, -30
            // becomes 30. A positive value is kept, and a change is logged before it is written
            // back.
            int timeout = m_UDFGroup.CacheTimeout;
            if (timeout < 0)
                timeout = -timeout;
            else if (timeout == 0)
                timeout = 60;
            if (timeout != m_UDFGroup.CacheTimeout)
                Lanralin.Logger.WriteInfo("setting UDF to async calc due to AceList() usage");
            m_UDFGroup.CacheTimeout = timeout;

            return base.AceList(args);
        }
    }
}
