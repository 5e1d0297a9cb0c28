/*
 * Collects medication pairs in the order they were added and turns them into an XML document
 * string. Each pair becomes a mergedMedication element with its match type as an attribute. That
 * element contains the LiB element followed by the extracted element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Sybevel
{
  class MergedMedications
  {
    private List<MergedMedicationPair> pairs = new List<MergedMedicationPair>();

    internal void AddPair(MergedMedicationPair pair)
    {
      pairs.Add(pair);
    }

    internal void AddPair(LiBMedication libMedication, ExtractedMedication extractedMedication)
    {
      AddPair(new MergedMedicationPair(libMedication, extractedMedication));
    }

    internal List<MergedMedicationPair> Pairs
    {
      get { return pairs; }
    }

    internal string ToXMLString(string festVersion = null)
    {
      XElement root = new XElement("mergedMedications");

      // The festVersion attribute is left out when the value is null or empty.
      if (!string.IsNullOrEmpty(festVersion))
        root.Add(new XAttribute("festVersion", festVersion));

      foreach (MergedMedicationPair pair in pairs)
      {
        root.Add(new XElement("mergedMedication",
                   new XAttribute("matchType", pair.MatchType),
                   pair.LiBMedication.ToXML(),
                   pair.ExtractedMedication.ToXML()));
      }

      XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", "no"), root);

      // XDocument.ToString leaves out the declaration, so it is added in front here.
      return doc.Declaration.ToString() + doc.ToString();
    }
  }
}
