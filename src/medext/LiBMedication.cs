/*
 * Holds one medication from the medication list, adding the epjId, dssn and bruk fields to the
 * base medication data. The parameterless constructor is used as the empty LiB side of a merged
 * pair. ToXML turns the object into an element with one child per field, and Equals also compares
 * ATC code and epjId.
 */
using System;
using System.Xml.Linq;

namespace Sybevel
{
  class LiBMedication : Medication
  {
    private string epjId;
    private string dssn;
    private string bruk;

    internal LiBMedication(string name, string atcCode, string dosageValue, string dosageUnit, string frequency, string epjId,
      string dssn = "", string bruk = "")
      : base(name, atcCode, dosageValue, dosageUnit, frequency)
    {
      this.epjId = epjId;
      this.dssn = dssn;
      this.bruk = bruk;
    }

    /// <summary>
    /// Used by MedicationLiBMerger as the placeholder LiB side for extracted medications that
    /// matched nothing.
    /// </summary>
    internal LiBMedication() : base() {}

    internal string EpjId
    {
      get { return epjId; }
    }

    internal string DSSN
    {
      get { return dssn; }
    }

    internal string Bruk
    {
      get { return bruk; }
    }

    internal override XElement ToXML(string elemName = "medicationLiB")
    {
      // A null Name marks the placeholder, which is written as an empty element with no children.
      if (Name == null)
        return new XElement(elemName);
      
      XElement element = new XElement(elemName,
                      new XElement("medication", Name),
                      new XElement("atcCode", ATCCode),
                      new XElement("dosageValue", DosageValue),
                      new XElement("dosageUnit", DosageUnit),
                      new XElement("frequency", Frequency),
                      new XElement("epjId", epjId));

      // dssn and bruk default to "" and are written only when set, while epjId is always written,
      // even when empty.
      if (dssn != "")
        element.Add(new XElement("dssn", dssn));
      
      if (bruk != "")
        element.Add(new XElement("bruk", bruk));
      
      return element;
    }

    public override bool Equals(object obj)
    {
      var other = obj as LiBMedication;
      // Two entries with equal base data but a different ATC code or epjId count as different.
      return base.Equals(obj) && other.ATCCode == this.ATCCode && other.EpjId == this.EpjId;
    }
  }
}
