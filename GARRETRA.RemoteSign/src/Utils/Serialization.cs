/*
 * Converts objects to and from XML strings with XmlSerializer. The log and the connection settings
 * use it for their file contents.
 */
using System.Text;
using System.Xml.Serialization;

namespace GARRETRA.RemoteSign.Utils
{
    public static class Serialization
    {
        public static string Serialize<T>(T Obj)
        {
            // Uses the object's runtime type rather than T, so a derived object is written with
            // its own members.
            XmlSerializer vSerializer = new XmlSerializer(Obj.GetType());

            StringBuilder vXml = new StringBuilder();

            using (System.IO.StringWriter writer = new System.IO.StringWriter(vXml))
            {
                vSerializer.Serialize(writer, Obj);
            }

            return vXml.ToString();
        }

        public static T Deserialize<T>(string str)
        {
            // A null or empty string gives default(T), which is null for the list types used here,
            // and no exception.
            if (!string.IsNullOrEmpty(str))
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // The text is first parsed into an XmlDocument, and the serializer then reads the
                // document's root element through an XmlNodeReader.
                doc.LoadXml(str);
                using (System.Xml.XmlNodeReader reader = new System.Xml.XmlNodeReader(doc.DocumentElement))
                {

                    System.Xml.Serialization.XmlSerializer vSerializer = new System.Xml.Serialization.XmlSerializer(typeof(T));

                    return (T)vSerializer.Deserialize(reader);
                }
            }
            else
                return default(T);
        }
    }
}
