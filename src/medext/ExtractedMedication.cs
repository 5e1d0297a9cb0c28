/*
 * Describes a medication found in free text, together with where it was found: line, start and end
 * position, sentence number, and the span of its dosage. The parameterless constructor yields an
 * empty entry with a null name. Its XML is then just the bare element. Otherwise the base fields
 * come first, followed by the six position elements.
 */
using System;
using System.Xml.Linq;

namespace Sybevel
{
  class ExtractedMedication : Medication
  {
    private int line;
    private int startPos;
    private int endPos;
    private int sentenceNo;
    private int dosagePosBegin;
    private int dosagePosEnd;

    internal ExtractedMedication(string name, string atcCode, int line, int startPos, int endPos, int sentenceNo,
      string dosageValue, string dosageUnit, string frequency, int dosagePosBegin, int dosagePosEnd)
      : base(name, atcCode, dosageValue, dosageUnit, frequency)
    {
      this.line = line;
      this.startPos = startPos;
      this.endPos = endPos;
      this.sentenceNo = sentenceNo;
      this.dosagePosBegin = dosagePosBegin;
      this.dosagePosEnd = dosagePosEnd;
    }

    internal ExtractedMedication() : base() {}

    /// <summary>
    /// The default element name lets callers such as MergedMedications call ToXML() with no
    /// argument.
    /// </summary>
    internal override XElement ToXML(string elemName = "medicationExtracted")
    {
      XElement element = base.ToXML(elemName);

      // The base has already returned a bare element for an empty entry, so the position elements
      // are left out as well.
      if (Name == null)
        return element;

      element.Add(new XElement("line", line),
                  new XElement("startPos", startPos),
                  new XElement("endPos", endPos),
                  new XElement("sentenceNo", sentenceNo),
                  new XElement("dosagePosBegin", dosagePosBegin),
                  new XElement("dosagePosEnd", dosagePosEnd));

      return element;
    }
  }
}
