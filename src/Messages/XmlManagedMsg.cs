/*
 * Converts between text and objects. The XML and JSON readers build a new object of the target's
 * type and give null on malformed input, and an XML writer serializes any object.
 */
using System.Text.Json;
using System.Xml.Serialization;

namespace XmlManagedMsg
{
    public class XMLDecoder
    {
        /// <summary>
        /// target supplies only its runtime type and is not filled in.
        /// </summary>
        public static object ReadXml(string xml, object target)
        {
            try
            {
                // XmlSerializer wraps parse errors in InvalidOperationException, which becomes
                // null here.
                return new XmlSerializer(target.GetType()).Deserialize(new StringReader(xml));
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }

    public class XMLHelper : XMLDecoder
    {
    }

    public static class JsonDecoder
    {
        public static object ReadJson(string json, object target)
        {
            try
            {
                // Malformed or empty JSON raises JsonException and gives null. The literal null
                // also gives null.
                return JsonSerializer.Deserialize(json, target.GetType());
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    public static class XMLEncoder
    {
        public static string encode(object value)
        {
            // StringWriter reports UTF-16, so the XML declaration names utf-16.
            var writer = new StringWriter();
            new XmlSerializer(value.GetType()).Serialize(writer, value);
            return writer.ToString();
        }
    }
}
