/*
 * Loads a medication list from XML into LiBMedication objects and writes such a list back out as
 * XML. The XML constructor strips the "vi" prefix and namespace declarations, then reads one
 * medication from each "libItem" child of the root. ToXMLString wraps each medication's own XML in
 * a "lib" root. ToInputXMLString uses "libItem" as the item name, so its output can be parsed
 * again by the XML constructor.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Sybevel
{
  class LiB
  {
    private List<LiBMedication> libMedications;
    internal LiB(string xml)
    {
      // Removes the "vi:" prefix from opening and closing tags, so "<vi:libItem>" becomes
      // "<libItem>" and "</vi:libItem>" becomes "</libItem>".
      xml = Regex.Replace(xml, @"\<(/?)vi:", "<$1");
      // Dropping the xmlns and xmlns:vi declarations leaves unqualified names, which lets the
      // plain-string Element lookups below match.
      xml = Regex.Replace(xml, @" xmlns(:vi)?=""[^""]*?""", "");

      XElement root = XElement.Parse(xml);

      libMedications = new List<LiBMedication>();

      foreach (XElement element in root.Elements("libItem"))
      {
        // "medication" is read without a null check, so an item without it throws; every other
        // missing child becomes "".
        libMedications.Add(new LiBMedication(
          element.Element("medication").Value,
          (element.Element("atcCode") != null ? element.Element("atcCode").Value : ""),
          (element.Element("dosageValue") != null ? element.Element("dosageValue").Value : ""),
          (element.Element("dosageUnit") != null ? element.Element("dosageUnit").Value : ""),
          (element.Element("frequency") != null ? element.Element("frequency").Value : ""),
        (element.Element("epjId") != null ? element.Element("epjId").Value : ""),
        (element.Element("dssn") != null ? element.Element("dssn").Value : ""),
        (element.Element("bruk") != null ? element.Element("bruk").Value : "")));
      }
    }

    internal LiB(List<LiBMedication> libMedications)
    {
      this.libMedications = libMedications;
    }

    /// <summary>
    /// name sets the element name of each item, while the root is always "lib".
    /// </summary>
    internal string ToXMLString(string name = "medicationLiB")
    {
      XElement root = new XElement("lib");

      foreach (LiBMedication med in libMedications)
      {
        root.Add(med.ToXML(name));
      }

      XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", "no"), root);

      // XDocument.ToString leaves out the declaration, so the declaration is written out and put
      // first by hand.
      return doc.Declaration.ToString() + doc.ToString();
    }

    internal string ToInputXMLString()
    {
      return ToXMLString("libItem");
    }

    internal List<LiBMedication> LiBMedications
    {
      get { return libMedications; }
    }
  }
}
