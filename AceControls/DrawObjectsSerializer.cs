/*
 * Converts a collection of chart drawing objects to and from an XmlElement. The collection is
 * wrapped in a DrawObjectsSerializer holder, and every call goes through one shared XmlSerializer.
 * ObjectsToXml writes the holder into a memory stream and loads the result into a new XmlDocument.
 * XmlToObjects reads the element's XML back into a holder and returns the holder's collection.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Easychart.Finance.Win;

using Easychart.Finance.Objects;

namespace Solvelin.Ace.UI
{
	[Serializable]
	public class DrawObjectsSerializer
	{
		private ObjectCollection m_Objects;
		/// <summary>
		/// Built on first use and then shared by every later call in the process.
		/// </summary>
		private static XmlSerializer m_ObjectsSerializer;
		
		public DrawObjectsSerializer()
		{
			m_Objects = new ObjectCollection();
		}

		public DrawObjectsSerializer(ObjectCollection objects)
		{
			m_Objects = objects;
		}

		public ObjectCollection Objects
		{
			get{return m_Objects;}
			set{m_Objects = value;}
		}

		public static XmlSerializer ObjectsSerializer
		{
			get
			{
				// The extra types from ObjectManager.AllTypes let the serializer read and write
				// the concrete object subclasses held in the collection.
				if (m_ObjectsSerializer == null)
					m_ObjectsSerializer = new XmlSerializer(typeof(DrawObjectsSerializer),
						ObjectManager.AllTypes.ToArray(typeof(Type)) as Type[]);
				return m_ObjectsSerializer;
			}
		}
		public static XmlElement ObjectsToXml(ObjectCollection objects)
		{
			XmlSerializer x = ObjectsSerializer;

			XmlDocument xd = new XmlDocument();

			using (MemoryStream ms = new MemoryStream())
			{
				DrawObjectsSerializer o = new DrawObjectsSerializer(objects);


				x.Serialize(ms,o, new XmlSerializerNamespaces(new XmlQualifiedName[0]));

				// The stream must be rewound, or Load would start reading at the end of what was
				// written.
				ms.Seek(0, SeekOrigin.Begin);

				xd.Load(ms);
			}

			return xd.DocumentElement;
		}
		
		public static ObjectCollection XmlToObjects(XmlElement element)
		{
			System.Xml.Serialization.XmlSerializer x = ObjectsSerializer;
			// The XML is turned into UTF-8 bytes before it is read back.
			MemoryStream ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(element.OuterXml));
			// The element's root must be the holder element that ObjectsToXml writes.
			return (x.Deserialize(ms) as DrawObjectsSerializer).Objects;
		}

	}
}
