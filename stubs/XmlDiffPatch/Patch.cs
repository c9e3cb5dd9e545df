/*
 * A patch root whose Apply only applies its child operations to the parent.
 */
using System.Xml;


namespace Microsoft.XmlDiffPatch
{
	internal class Patch : XmlPatchParentOperation
	{
		internal XmlNode _sourceRootNode;

		internal Patch(XmlNode sourceRootNode)
		{
			_sourceRootNode = sourceRootNode;
		}

		internal override void Apply(XmlNode parent, ref XmlNode currentPosition)
		{
			ApplyChildren(parent);
		}
	}
}
