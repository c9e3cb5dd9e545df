// Stand-in for XmlDiff of the XmlDiffPatch assembly, which no package registry serves: it compares
// two XML files through System.Xml.Linq and tells whether they are the same. No diffgram is written.
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.XmlDiffPatch
{
    [Flags]
    public enum XmlDiffOptions
    {
        IgnoreComments = 1,
        IgnoreWhitespace = 2,
    }

    public class XmlDiff
    {
        readonly XmlDiffOptions m_Options;

        public XmlDiff(XmlDiffOptions options)
        {
            m_Options = options;
        }

        /// <summary>
        /// Every algorithm gives the same answer here.
        /// </summary>
        public XmlDiffAlgorithm Algorithm { get; set; }

        /// <summary>
        /// True when the two XML files hold the same document: the same elements in the same order,
        /// the same attributes in any order, the same text, processing instructions and (unless
        /// ignored) comments; with IgnoreWhitespace, whitespace between and around texts is ignored.
        /// </summary>
        public bool Compare(string sourceFile, string changedFile, bool bFragments, XmlWriter diffgramWriter)
        {
            if (bFragments)
                throw new NotSupportedException("XmlDiff stand-in: fragments are not compared");
            if (diffgramWriter != null)
                throw new NotSupportedException("XmlDiff stand-in: no diffgram is written");
            LoadOptions lo = Has(XmlDiffOptions.IgnoreWhitespace) ? LoadOptions.None : LoadOptions.PreserveWhitespace;
            return Same(XDocument.Load(sourceFile, lo).Root, XDocument.Load(changedFile, lo).Root);
        }

        bool Has(XmlDiffOptions o)
        {
            return (m_Options & o) != 0;
        }

        bool Same(XNode a, XNode b)
        {
            if (a.NodeType != b.NodeType)
                return false;
            var ea = a as XElement;
            if (ea == null)
            {
                if (a is XText && Has(XmlDiffOptions.IgnoreWhitespace))
                    return ((XText)a).Value.Trim() == ((XText)b).Value.Trim();
                return XNode.DeepEquals(a, b);
            }
            var eb = (XElement)b;
            if (ea.Name != eb.Name)
                return false;
            var attrs = ea.Attributes().ToDictionary(x => x.Name, x => x.Value);
            if (attrs.Count != eb.Attributes().Count()
                || eb.Attributes().Any(x => !attrs.ContainsKey(x.Name) || attrs[x.Name] != x.Value))
                return false;
            var ca = Children(ea);
            var cb = Children(eb);
            return ca.Length == cb.Length && ca.Zip(cb, Same).All(s => s);
        }

        XNode[] Children(XElement e)
        {
            return e.Nodes().Where(n => !(n is XComment && Has(XmlDiffOptions.IgnoreComments))).ToArray();
        }
    }
}
