/*
 * Loads XML files into XmlDocument instances or ISaveable objects after checking the arguments and
 * that the file exists, then hands the root element to the loader.
 */
using System.Xml;
using System.IO;

using Lanralin;

namespace Solvelin.Ace.Util
{
	public static class XmlFileLoader
	{
        public static void Load(string fileName, XmlDocument doc)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new AceNullParameterException("fileName");
            if (doc == null)
                throw new AceNullParameterException("doc");

            if (!File.Exists(fileName))
                throw new AceException("File {0} not found", fileName);

            Logger.WriteVerbose("Loading Xml File {0}", fileName);
            doc.Load(fileName);
        }

		public static XmlDocument Load(string fileName)
		{
			XmlDocument doc = new XmlDocument();
			// Disables resolution of external resources such as DTDs; this applies only to
			// documents created here, not to one passed in by a caller.
			doc.XmlResolver = null;
			Load(fileName, doc);
		    return doc;
		}

        public static void Load(string fileName, ISaveable saveable)
        {
            if (saveable == null)
                throw new AceNullParameterException("saveable");

            XmlDocument doc = Load(fileName);

            // The object loads from the root element only.
            saveable.LoadFromElement(doc.DocumentElement);
        }

	}
}
