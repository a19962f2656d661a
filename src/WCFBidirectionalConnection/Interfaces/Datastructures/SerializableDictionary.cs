using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace WCFBidirectionalConnection.Interfaces.Datastructures
{
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue>
    : Dictionary<TKey, TValue>, IXmlSerializable
    {
        /// <summary>
        /// since no schemadefinition is availbale. 
        /// use .NET TypeConverte/TypeDescritor to customize serialization
        /// </summary>
        /// <returns>null</returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// generates an object from its XML representation.
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Must be read before Read(), which moves past the element; an empty element means no
            // entries.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            // Entries sit inside a wrapper element, matching what WriteXml writes. An empty wrapper
            // has no end element of its own.
            reader.MoveToContent();
            bool wrapperWasEmpty = reader.IsEmptyElement;
            reader.ReadStartElement("SerializableDictionary");
            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                // Add throws on a duplicate key, so XML with a repeated key fails to load.
                this.Add(key, value);
                // Skips whitespace so the loop test sees the next key or the closing wrapper
                // element.
                reader.MoveToContent();
            }
            // Closes the wrapper, then the dictionary's own element.
            if (!wrapperWasEmpty)
                reader.ReadEndElement();
            reader.ReadEndElement();
        }

        /// <summary>
        /// Converts an object into its XML representation
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(XmlWriter writer)
        {
            // The serializers are created on every call, once per key type and value type.
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            writer.WriteStartElement("SerializableDictionary");
            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                TValue value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
