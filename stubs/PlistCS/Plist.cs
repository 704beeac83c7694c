// Stand-in for the PlistCS library (not a served package): Plist.readPlist(path) and
// Plist.writeXml(object, path), the two members DMGTool calls, for Apple XML property lists
// (plist 1.0). dict is read as Dictionary<string, object>, array as List<object>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace PlistCS
{
    public static class Plist
    {
        public static object readPlist(string path)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            var doc = new XmlDocument();
            using (XmlReader reader = XmlReader.Create(path, settings))
                doc.Load(reader);
            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != "plist")
                throw new FormatException(path + " is not an XML property list");
            XmlElement value = root.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            if (value == null)
                throw new FormatException(path + " holds an empty property list");
            return Parse(value);
        }

        static object Parse(XmlElement e)
        {
            switch (e.Name)
            {
                case "dict":
                    var dict = new Dictionary<string, object>();
                    XmlElement[] items = e.ChildNodes.OfType<XmlElement>().ToArray();
                    for (int i = 0; i + 1 < items.Length; i += 2)
                    {
                        if (items[i].Name != "key")
                            throw new FormatException("dict entry without a key: <" + items[i].Name + ">");
                        dict[items[i].InnerText] = Parse(items[i + 1]);
                    }
                    return dict;
                case "array":
                    return e.ChildNodes.OfType<XmlElement>().Select(Parse).ToList();
                case "string":
                    return e.InnerText;
                case "integer":
                    long l = long.Parse(e.InnerText.Trim(), CultureInfo.InvariantCulture);
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case "real":
                    return double.Parse(e.InnerText.Trim(), CultureInfo.InvariantCulture);
                case "true":
                    return true;
                case "false":
                    return false;
                case "date":
                    return DateTime.Parse(e.InnerText.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                case "data":
                    return Convert.FromBase64String(new string(e.InnerText.Where(c => !char.IsWhiteSpace(c)).ToArray()));
                default:
                    throw new FormatException("unknown property list element <" + e.Name + ">");
            }
        }

        public static void writeXml(object value, string path)
        {
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = new UTF8Encoding(false) };
            using (XmlWriter w = XmlWriter.Create(path, settings))
            {
                w.WriteStartDocument();
                w.WriteDocType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null);
                w.WriteStartElement("plist");
                w.WriteAttributeString("version", "1.0");
                Write(w, value);
                w.WriteEndElement();
                w.WriteEndDocument();
            }
        }

        static void Write(XmlWriter w, object value)
        {
            if (value is string)
                w.WriteElementString("string", (string)value);
            else if (value is bool)
            {
                w.WriteStartElement((bool)value ? "true" : "false");
                w.WriteEndElement();
            }
            else if (value is byte[])
                w.WriteElementString("data", Convert.ToBase64String((byte[])value));
            else if (value is DateTime)
                w.WriteElementString("date", ((DateTime)value).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            else if (value is int || value is long || value is short || value is byte || value is uint || value is sbyte || value is ushort)
                w.WriteElementString("integer", Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
            else if (value is double || value is float || value is decimal)
                w.WriteElementString("real", Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture));
            else if (value is IDictionary)
            {
                w.WriteStartElement("dict");
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    w.WriteElementString("key", entry.Key.ToString());
                    Write(w, entry.Value);
                }
                w.WriteEndElement();
            }
            else if (value is IEnumerable)
            {
                w.WriteStartElement("array");
                foreach (object item in (IEnumerable)value)
                    Write(w, item);
                w.WriteEndElement();
            }
            else
                throw new NotSupportedException("cannot write a " + (value == null ? "null" : value.GetType().FullName) + " into a property list");
        }
    }
}
