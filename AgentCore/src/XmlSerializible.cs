/*
 * Base class for XML round-tripping. Serialize passes this object to an XmlSerializer for T, so it
 * succeeds only when the object is a T. The Deserialize overloads return a T or null.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace AgentCore
{
    /// <summary>
    /// Сериализация объекта в XML и обратно; текст другого типа читается как null
    /// </summary>
    public class XmlSerializible<T> where T : class
    {
        public string Serialize()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, this);
                return writer.ToString();
            }
        }

        public static T Deserialize(string xml)
        {
            // A null or empty string returns null without logging.
            if (string.IsNullOrEmpty(xml))
                return null;
            using (var reader = new StringReader(xml))
                return Deserialize(reader);
        }

        public static T Deserialize(Stream stream)
        {
            // With leaveOpen set to true the caller's stream stays open. With encoding detection
            // on, a byte order mark overrides UTF-8.
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
                return Deserialize(reader);
        }

        private static T Deserialize(TextReader reader)
        {
            try
            {
                // XmlSerializer reports malformed XML and a wrong root element as
                // InvalidOperationException, so both give null after a debug log. Any other
                // exception propagates.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
            catch (System.InvalidOperationException e)
            {
                AnLogger.Debug($"Ошибка чтения {typeof(T).Name}: {e.Message}");
                return null;
            }
        }
    }
}
