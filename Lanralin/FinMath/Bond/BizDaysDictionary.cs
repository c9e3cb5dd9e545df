/*
 * Loads named business-day calendars from one XML file and looks them up by name, returning a
 * fresh default calendar for unknown names.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Lanralin.FinMath.Bond
{
    #region BizDaysDictionary
    public class BizDaysDictionary : Dictionary<string, BizDays>
    {
        #region Load
        public void LoadFromFile(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            StreamReader sr = new StreamReader(fileName, Encoding.GetEncoding("ISO-8859-8-I"));
            string xml = sr.ReadToEnd();
            sr.Close();

            // The text is wrapped in a root element so a file with several top-level holidays
            // elements still parses as one document.
            xml = "<root>" + xml + "</root>";
            doc.LoadXml(xml);
            foreach (XmlNode node in doc.SelectNodes("root/holidays"))
            {
                if (node is XmlElement element)
                {
                    string name = element["name"].InnerText;
                    BizDays bizDays = new BizDays();
                    bizDays.Name = name;
                    bizDays.LoadFromXml(element);
                    // Each holidays element's name child is the key, so a repeated name makes Add
                    // throw.
                    Add(name, bizDays);
                }
            }
        }
        #endregion Load

        #region Functions
        public BizDays GetBizDays(string holiday)
        {
            // The fallback calendar is not stored, so each miss returns a new instance with all
            // weekdays as business days and no holidays.
            if (!ContainsKey(holiday))
            {
                return new BizDays();
            }
            return this[holiday];
        }

        public BizDays GetDefaultBizDays()
        {
            return GetBizDays("ISR_BIZ");
        }

        public BizDays GetDefaultTradeDays()
        {
            return GetBizDays("ISR_TRADE");
        }
        #endregion Functions
    }
    #endregion BizDaysDictionary
}
