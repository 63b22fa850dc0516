/*
 * Lookup helpers over LINQ to XML that return an element's or attribute's text, or null when it is
 * absent, and report whether it was found.
 */
using System.Xml.Linq;

namespace PelvaZa.Import.AppV
{
  public class XmlUtil
  {
    public static bool TryGetXElementValue(XElement parent, XNamespace ns, string name, out string value)
    {
      value = null;
      XElement valueElement = parent.Element(ns + name);
      if (valueElement != null)
      {
        value = valueElement.Value;
        return true;
      }
      return false;
    }
    /// <summary>
    /// Unlike the element lookup, the attribute name is not namespace-qualified.
    /// </summary>
    public static bool TryGetXElementAttribute(XElement parent, string name, out string value)
    {
      value = null;
      XAttribute valueAttribute = parent.Attribute(name);
      if (valueAttribute != null)
      {
        value = valueAttribute.Value;
        return true;
      }
      return false;
    }
  }
}
