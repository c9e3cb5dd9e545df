/*
 * Loads upgrade limits from an XML document: an optional minimum and maximum program version and a
 * target platform. The file overload loads the XML and hands it to the XmlDocument overload. Both
 * overloads log failures and return false instead of throwing. Callers then read MinVersion,
 * MaxVersion and Platform.
 */
using System;
using System.IO;
using System.Xml;

namespace Lanralin
{
  public class UpgradeData
  {
    public UpgradeData()
    { }

    public Version MinVersion { get; set; }

    public Version MaxVersion { get; set; }

    public UpgradePlatform Platform { get; set; }

    public bool ReadUpgradeInfoFile(string fname)
    {
      if (string.IsNullOrEmpty(fname) || !File.Exists(fname))
      {
        Logger.WriteInfo("no upgrade Info file ({0})", fname ?? "null");
        return false;
      }

      try
      {
        XmlDocument doc = new XmlDocument();
        doc.Load(fname);

        return ReadUpgradeInfoFile(doc);
      }
      catch (Exception e)
      {
        AceLogger.WriteException(e, string.Format("could not read upgrade file {0}", fname));
        return false;
      }
    }

    public virtual bool ReadUpgradeInfoFile(XmlDocument doc)
    {
      if (doc == null)
      {
        Logger.WriteInfo("no upgrade Info xml");
        return false;
      }
      // Platform is reset to All on every read, but MinVersion and MaxVersion keep their earlier
      // values when their attributes are absent.
      Platform = UpgradePlatform.All;
      try
      {
        // If the root has no "version" child, group is null, and the exception that follows is
        // caught below so the method returns false.
        XmlNode group = doc.DocumentElement.SelectSingleNode("version");
        bool bRes = true;
        for (int i = 0; i < group.Attributes.Count; i++)
        {
          XmlAttribute can = group.Attributes[i];
          // Attribute names match case-insensitively. An unparsable value makes the result false,
          // but reading continues, and the platform is still read.
          if (string.Compare(can.Name, "MinimumVersion", true) == 0)
          {
            Version v;
            if (TryParseVersion(can.Value, out v))
            {
              MinVersion = v;
            }
            else
            {
              AceLogger.WriteError("UpgradeInfoFile: Invalid {0}={1}", can.Name, can.Value);
              bRes = false;
            }
          }
          if (string.Compare(can.Name, "MaximumVersion", true) == 0)
          {
            Version v;
            if (TryParseVersion(can.Value, out v))
            {
              MaxVersion = v;
            }
            else
            {
              AceLogger.WriteError("UpgradeInfoFile: Invalid {0}={1}", can.Name, can.Value);
              bRes = false;
            }
          }
        }
        XmlNode pf = doc.DocumentElement.SelectSingleNode("platform");
        if (pf != null)
        {
          for (int i = 0; i < pf.Attributes.Count; i++)
          {
            XmlAttribute pfAtt = pf.Attributes[i];
            if (string.Compare(pfAtt.Name, "Value", true) == 0)
            {
              // Only the first attribute named Value is checked; any value other than "64" or "32"
              // leaves Platform as All.
              if (pfAtt.Value == "64")
              {
                Platform = UpgradePlatform.Bit64;
                break;
              }
              else if (pfAtt.Value == "32")
              {
                Platform = UpgradePlatform.Bit32;
                break;
              }
              else
              {
                break;
              }
            }
          }
        }
        return bRes;
      }
      catch (Exception e)
      {
        AceLogger.WriteException(e, "fail to read upgrade file info");
        return false;
      }
    }

    private bool TryParseVersion(string ver, out Version v)
    {
      try
      {
        if (ver.StartsWith("v"))
        {
          // Trim removes 'v' characters from both ends, so "v2.1" becomes "2.1".
          ver = ver.Trim("v".ToCharArray());
        }
        // Version needs at least a major and a minor part, so "2" throws and is reported as false.
        v = new Version(ver);
        return true;
      }
      catch
      {
        v = null;
        return false;
      }
    }
  }
}
