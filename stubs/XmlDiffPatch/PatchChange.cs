/*
 * Holds one change from an XML diff and applies it to a matched node. Elements are rebuilt, with
 * attributes and children moved across. Attributes, processing instructions, entity references and
 * doctypes are replaced. Character data and the XML declaration are edited in place. A null name,
 * namespace, prefix or value mostly falls back to the old node's.
 */
using System;
using System.Xml;


namespace Microsoft.XmlDiffPatch
{
	internal class PatchChange : XmlPatchParentOperation
	{
		private XmlNode		_matchNode;
		private string		_name;
		private string		_ns;
		private string		_prefix;
		private string		_value;

		internal PatchChange(XmlNode matchNode, string name, string ns, string prefix, XmlNode diffChangeNode)
		{
			_matchNode = matchNode;
			_name = name;
			_ns = ns;
			_prefix = prefix;

			if (diffChangeNode == null)
			{
				_value = null;
				return;
			}

			switch (matchNode.NodeType)
			{
				case XmlNodeType.ProcessingInstruction:
					if (name == null)
					{
						_name = diffChangeNode.FirstChild.Name;
						_value = diffChangeNode.FirstChild.Value;
					}
					break;
				case XmlNodeType.Comment:
					_value = diffChangeNode.FirstChild.Value;
					break;
				default:
					_value = diffChangeNode.InnerText;
					break;
			}
		}

		internal override void Apply(XmlNode parent, ref XmlNode currentPosition)
		{
			switch (_matchNode.NodeType)
			{
				case XmlNodeType.Element:
				{
					XmlElement oldEl = (XmlElement)_matchNode;
					if (_name == null)
						_name = oldEl.LocalName;
					if (_ns == null)
						_ns = oldEl.NamespaceURI;
					if (_prefix == null)
						_prefix = oldEl.Prefix;

					XmlElement newEl = parent.OwnerDocument.CreateElement(_prefix, _name, _ns);

					XmlAttributeCollection attrs = _matchNode.Attributes;
					while (attrs.Count > 0)
					{
						XmlAttribute attr = (XmlAttribute)attrs.Item(0);
						attrs.RemoveAt(0);
						newEl.Attributes.Append(attr);
					}

					XmlNode child = _matchNode.FirstChild;
					while (child != null)
					{
						XmlNode next = child.NextSibling;
						_matchNode.RemoveChild(child);
						newEl.AppendChild(child);
						child = next;
					}

					parent.ReplaceChild(newEl, _matchNode);
					currentPosition = newEl;
					ApplyChildren(newEl);
					break;
				}
				case XmlNodeType.Attribute:
				{
					XmlAttribute oldAttr = (XmlAttribute)_matchNode;
					if (_name == null)
						_name = oldAttr.LocalName;
					if (_ns == null)
						_ns = oldAttr.NamespaceURI;
					if (_prefix == null)
						_prefix = oldAttr.Prefix;
					if (_value == null)
						_value = oldAttr.Value;

					XmlAttribute newAttr = parent.OwnerDocument.CreateAttribute(_prefix, _name, _ns);
					newAttr.Value = _value;
					parent.Attributes.Remove(oldAttr);
					parent.Attributes.Append(newAttr);
					break;
				}
				case XmlNodeType.Text:
				case XmlNodeType.CDATA:
				case XmlNodeType.Comment:
					((XmlCharacterData)_matchNode).Data = _value;
					currentPosition = _matchNode;
					break;
				case XmlNodeType.ProcessingInstruction:
				{
					if (_name != null)
					{
						if (_value == null)
							_value = ((XmlProcessingInstruction)_matchNode).Data;
						XmlProcessingInstruction newPi = parent.OwnerDocument.CreateProcessingInstruction(_name, _value);
						parent.ReplaceChild(newPi, _matchNode);
						currentPosition = newPi;
					}
					else
					{
						((XmlProcessingInstruction)_matchNode).Data = _value;
						currentPosition = _matchNode;
					}
					break;
				}
				case XmlNodeType.EntityReference:
				{
					XmlEntityReference newEr = parent.OwnerDocument.CreateEntityReference(_name);
					parent.ReplaceChild(newEr, _matchNode);
					currentPosition = newEr;
					break;
				}
				case XmlNodeType.XmlDeclaration:
				{
					XmlDeclaration decl = (XmlDeclaration)_matchNode;
					decl.Encoding = null;
					decl.Standalone = null;
					decl.InnerText = _value;
					break;
				}
				case XmlNodeType.DocumentType:
				{
					XmlDocumentType oldDt = (XmlDocumentType)_matchNode;
					if (_name == null)
						_name = oldDt.LocalName;

					if (_ns == null)
						_ns = oldDt.SystemId;
					else if (_ns == string.Empty)
						_ns = null;

					if (_prefix == null)
						_prefix = oldDt.PublicId;
					else if (_prefix == string.Empty)
						_prefix = null;

					if (_value == null)
						_value = oldDt.InternalSubset;

					XmlDocumentType newDt = _matchNode.OwnerDocument.CreateDocumentType(_name, _prefix, _ns, _value);
					_matchNode.ParentNode.ReplaceChild(newDt, _matchNode);
					break;
				}
				default:
					break;
			}
		}
	}
}
