/*
 * Pairs a LiB medication with an extracted one and works out once, in the constructor, which of
 * their fields agree. Each of name, dosage value, dosage unit and frequency that matches, ignoring
 * case, adds its flag to MatchType by bitwise OR. MatchType starts as NoMatch.
 */
using System;

namespace Sybevel
{
  class MergedMedicationPair
  {
    private LiBMedication libMedication;
    private ExtractedMedication extractedMedication;
    private MatchType matchType;

    internal MergedMedicationPair(LiBMedication libMedication, ExtractedMedication extractedMedication)
    {
      this.libMedication = libMedication;
      this.extractedMedication = extractedMedication;

      matchType = MatchType.NoMatch;
      // If either side is an empty entry, the pair stays NoMatch. Without this check, two entries
      // whose dosage strings are both empty would still get DosageValueMatch and DosageUnitMatch.
      if (libMedication.Name == null || extractedMedication.Name == null)
        return;

      if (isEqual(libMedication.Name, extractedMedication.Name))
        matchType |= MatchType.NameMatch;
      if (isEqual(libMedication.DosageValue, extractedMedication.DosageValue))
        matchType |= MatchType.DosageValueMatch;
      if (isEqual(libMedication.DosageUnit, extractedMedication.DosageUnit))
        matchType |= MatchType.DosageUnitMatch;
      if (isEqual(libMedication.Frequency, extractedMedication.Frequency))
        matchType |= MatchType.FrequencyMatch;
    }

    /// <summary>
    /// The comparison is ordinal and ignores case, so "MG" equals "mg". Two nulls also count as
    /// equal.
    /// </summary>
    private static bool isEqual(string a, string b)
    {
      return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    internal LiBMedication LiBMedication
    {
      get { return libMedication; }
    }

    internal ExtractedMedication ExtractedMedication
    {
      get { return extractedMedication; }
    }

    internal MatchType MatchType
    {
      get { return matchType; }
    }
  }
}
