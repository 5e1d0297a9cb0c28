/*
 * Holds one medication's name, ATC code, dosage value, dosage unit and frequency as read-only
 * strings, and renders them as XML. A null name marks an empty entry: the parameterless
 * constructor creates one, ToXML then emits only the named element, and the subclass checks the
 * same condition. Equality compares the runtime type, name, dosage and frequency, but not the ATC
 * code. Hashing uses the name alone, so objects that are equal also hash alike.
 */
using System;
using System.Xml.Linq;

namespace Sybevel
{
  class Medication
  {
    private string name;
    private string atcCode;
    private string dosageValue;
    private string dosageUnit;
    private string frequency;

    internal Medication(string name, string atcCode, string dosageValue, string dosageUnit, string frequency)
    {
      this.name = name;
      this.atcCode = atcCode;
      this.dosageValue = dosageValue;
      this.dosageUnit = dosageUnit;
      this.frequency = frequency;
    }

    /// <summary>
    /// Only the name is null; the other fields are empty strings.
    /// </summary>
    internal Medication() : this(null, "", "", "", "") {}

    internal string Name
    {
      get { return name; }
    }

    internal string ATCCode
    {
      get { return atcCode; }
    }

    internal string DosageValue
    {
      get { return dosageValue; }
    }

    internal string DosageUnit
    {
      get { return dosageUnit; }
    }

    internal string Frequency
    {
      get { return frequency; }
    }

    internal virtual XElement ToXML(string elemName)
    {
      if (Name == null)
        return new XElement(elemName);

      return new XElement(elemName,
                      new XElement("medication", Name),
                      new XElement("atcCode", ATCCode),
                      new XElement("dosageValue", DosageValue),
                      new XElement("dosageUnit", DosageUnit),
                      new XElement("frequency", Frequency));
    }

    public override bool Equals(object obj)
    {
      var other = obj as Medication;
      // The comparison is exact and case-sensitive, unlike the case-insensitive matching done in
      // MergedMedicationPair.
      return other != null && other.GetType() == this.GetType() && other.Name == this.Name &&
        other.DosageValue == this.DosageValue && other.DosageUnit == this.DosageUnit && other.Frequency == this.Frequency;
    }

    public override int GetHashCode()
    {
      // A null name hashes the same as an empty string.
      return (name ?? "").GetHashCode();
    }
  }
}
