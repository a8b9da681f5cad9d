using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Xml;
using Galdezo.PList;

internal static class PListXmlCodec
{
    #region Read

    /// <summary>
    /// Reads the value element the reader stands on: dict (a PList at the root, else a dictionary), array (a list),
    /// string, integer, real, true, false, date or data.
    /// </summary>
    internal static object ParseXmlRaw(XmlReader xml, bool root)
    {
        xml.MoveToContent();
        string name = xml.LocalName;

        if (xml.IsEmptyElement)
        {
            xml.Read();
            switch (name)
            {
                case "dict": return root ? new PList() : new Dictionary<string, object>();
                case "array": return new List<object>();
                case "string": return string.Empty;
                case "data": return new byte[0];
                case "true": return true;
                case "false": return false;
                default: throw new FormatException("Empty <" + name + "> element in plist.");
            }
        }

        switch (name)
        {
            case "dict":
                {
                    Dictionary<string, object> dict = root ? new PList() : new Dictionary<string, object>();
                    xml.Read();
                    while (xml.MoveToContent() == XmlNodeType.Element)
                    {
                        if (xml.LocalName != "key")
                        {
                            throw new FormatException("<key> expected in plist <dict>, found <" + xml.LocalName + ">.");
                        }

                        string key = xml.ReadElementContentAsString();
                        xml.MoveToContent();
                        dict[key] = ParseXmlRaw(xml, false);
                    }
                    xml.ReadEndElement();
                    return dict;
                }
            case "array":
                {
                    List<object> list = new List<object>();
                    xml.Read();
                    while (xml.MoveToContent() == XmlNodeType.Element)
                    {
                        list.Add(ParseXmlRaw(xml, false));
                    }
                    xml.ReadEndElement();
                    return list;
                }
            case "string":
                return xml.ReadElementContentAsString();
            case "integer":
                {
                    string text = xml.ReadElementContentAsString().Trim();
                    return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : (object)BigInteger.Parse(text, CultureInfo.InvariantCulture);
                }
            case "real":
                return double.Parse(xml.ReadElementContentAsString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            case "date":
                return DateTime.Parse(xml.ReadElementContentAsString().Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            case "data":
                return Convert.FromBase64String(xml.ReadElementContentAsString());
            case "true":
                xml.Skip();
                return true;
            case "false":
                xml.Skip();
                return false;
            default:
                throw new FormatException("Unknown plist element <" + name + ">.");
        }
    }

    #endregion

    #region Write

    /// <summary>
    /// Writes a value as its plist element.
    /// </summary>
    internal static void WriteXmlRaw(XmlWriter xml, object value)
    {
        switch (value)
        {
            case string text:
                xml.WriteElementString("string", text);
                break;
            case bool flag:
                xml.WriteStartElement(flag ? "true" : "false");
                xml.WriteEndElement();
                break;
            case byte or sbyte or short or ushort or int or uint or long or ulong or BigInteger:
                xml.WriteElementString("integer", ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
                break;
            case char character:
                xml.WriteElementString("integer", ((int)character).ToString(CultureInfo.InvariantCulture));
                break;
            case float or double:
                xml.WriteElementString("real", ((IFormattable)value).ToString("R", CultureInfo.InvariantCulture));
                break;
            case DateTime date:
                xml.WriteElementString("date", date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
                break;
            case byte[] data:
                xml.WriteElementString("data", Convert.ToBase64String(data));
                break;
            case Uri uri:
                xml.WriteElementString("string", uri.ToString());
                break;
            case PListUID uid:
                xml.WriteStartElement("dict");
                xml.WriteElementString("key", "CF$UID");
                xml.WriteElementString("integer", uid.Value.ToString(CultureInfo.InvariantCulture));
                xml.WriteEndElement();
                break;
            case IDictionary<string, object> dict:
                xml.WriteStartElement("dict");
                foreach (KeyValuePair<string, object> entry in dict)
                {
                    if (entry.Value == null)
                    {
                        continue;
                    }

                    xml.WriteElementString("key", entry.Key);
                    WriteXmlRaw(xml, entry.Value);
                }
                xml.WriteEndElement();
                break;
            case IEnumerable list:
                xml.WriteStartElement("array");
                foreach (object element in list)
                {
                    WriteXmlRaw(xml, element);
                }
                xml.WriteEndElement();
                break;
            default:
                throw new ArgumentException("unsupported type in PList:" + value?.GetType().Name + ".");
        }
    }

    #endregion
}
