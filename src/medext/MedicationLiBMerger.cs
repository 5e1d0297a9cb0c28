/*
 * Pairs medications from the LiB list with medications extracted from text. Every LiB and
 * extracted pair whose names overlap, or whose ATC codes agree, becomes a candidate ranked by an
 * edit distance over its normalised fields. Candidates are accepted greedily from the lowest rank,
 * and each medication on either side is used at most once. The result lists every LiB entry in its
 * input order, with its match or an empty ExtractedMedication, followed by the unmatched extracted
 * medications, each paired with an empty LiBMedication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Sybevel
{
  class MedicationLiBMerger
  {
    /// <summary>
    /// The order here fixes the order in which fields are joined into the strings that
    /// CompareMedications compares.
    /// </summary>
    private string[] PROPERTY_NAMES = new string[] { "Name", "DosageValue", "DosageUnit", "Frequency" };

    internal MergedMedications Merge(List<LiBMedication> libMedications, List<ExtractedMedication> extractedMedications)
    {
      MergedMedications mergedMedications = new MergedMedications();
      // These serve as sets of medications already used. Lookup goes through the key types' Equals
      // and GetHashCode.
      Dictionary<ExtractedMedication, bool> matchedExtractedMedsMap = new Dictionary<ExtractedMedication, bool>();
      Dictionary<LiBMedication, MergedMedicationPair> medPairToMergedPairMap = new Dictionary<LiBMedication, MergedMedicationPair>();
      List<MatchCandidate> matchCandidates = new List<MatchCandidate>();

      foreach (LiBMedication lib in libMedications)
      {
        foreach (ExtractedMedication extracted in extractedMedications)
        {
          if (IsNameOverlap(lib, extracted))
            matchCandidates.Add(new MatchCandidate(CompareMedications(lib, extracted), extracted, lib));
        }
      }

      // OrderBy is a stable sort, so candidates with equal rank keep their order, LiB entry first
      // and then extracted entry.
      foreach (MatchCandidate matchCandidate in matchCandidates.OrderBy(o => o.Rank))
      {
        if (!matchedExtractedMedsMap.ContainsKey(matchCandidate.ExtractedMedication) &&
          !medPairToMergedPairMap.ContainsKey(matchCandidate.LiBMedication))
        {
          medPairToMergedPairMap[matchCandidate.LiBMedication] =
            new MergedMedicationPair(matchCandidate.LiBMedication, matchCandidate.ExtractedMedication);
          matchedExtractedMedsMap[matchCandidate.ExtractedMedication] = true;
        }
      }

      foreach (LiBMedication lib in libMedications)
      {
        if (medPairToMergedPairMap.ContainsKey(lib))
        {
          mergedMedications.AddPair(medPairToMergedPairMap[lib]);
        }
        else
        {
          mergedMedications.AddPair(lib, new ExtractedMedication());
        }
      }

      foreach (ExtractedMedication extracted in extractedMedications)
      {
        if (!matchedExtractedMedsMap.ContainsKey(extracted))
          mergedMedications.AddPair(new LiBMedication(), extracted);
      }

      return mergedMedications;
    }

    private bool IsNameOverlap(Medication med1, Medication med2)
    {
      // A non-empty LiB ATC code that matches ignoring case is enough, whatever the names are.
      if (med1.ATCCode != "" && med1.ATCCode.ToLower() == med2.ATCCode.ToLower())
        return true;

      // Calculate overlap between med names
      string[] words1 = med1.Name.Split();
      // Split() with no arguments splits on whitespace. Only the first min(n, m) words are
      // compared, ignoring case, so "Albyl E" overlaps "albyl" but not "Albyl F".
      string[] words2 = med2.Name.Split();

      int minLength = Math.Min(words1.Length, words2.Length);

      for (int i = 0; i < minLength; i++)
      {
        if (words1[i].ToLower() != words2[i].ToLower())
          return false;
      }

      return true;
    }

    private int CompareMedications(Medication libMed, Medication extMed)
    {
      StringBuilder libMedSb = new StringBuilder();
      StringBuilder extMedSb = new StringBuilder();

      foreach (string propertyName in PROPERTY_NAMES)
      {
        // When the ATC codes match, Name and Frequency are skipped, so only the dosage value and
        // dosage unit affect the rank.
        if (propertyName == "Name" || propertyName == "Frequency")
          if (libMed.ATCCode != "" && libMed.ATCCode.ToLower() == extMed.ATCCode.ToLower())
            continue;

        // NonPublic is included so internal properties are also found by name.
        var libProp = libMed.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
        var libPropValue = libProp.GetValue(libMed, null);

        var extProp = extMed.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
        var extPropValue = extProp.GetValue(extMed, null);

        // The tokenizer splits and rejoins each value with single spaces, so spacing alone does
        // not change the distance.
        string libPropValueStr = string.Join(" ", UtilsFactory.tokenizer.tokenizeWithoutType((string)libPropValue, false).ToArray());
        string extPropValueStr = string.Join(" ", UtilsFactory.tokenizer.tokenizeWithoutType((string)extPropValue, false).ToArray());

        // Padding both values to the same width keeps each field in the same columns. With "500"
        // against "1000", both take width 4 ("500 " and "1000"), so the next field starts at the
        // same offset in both strings.
        int length = Math.Max(libPropValueStr.Length, extPropValueStr.Length);

        libMedSb.Append(libPropValueStr.PadRight(length));
        extMedSb.Append(extPropValueStr.PadRight(length));
      }

      // A lower distance means a closer match, and the candidate loop accepts candidates in order
      // of increasing distance.
      return Utils.LevenshteinDistance(libMedSb.ToString(), extMedSb.ToString());
    }

    struct MatchCandidate
    {
      internal int Rank;
      internal ExtractedMedication ExtractedMedication;
      internal LiBMedication LiBMedication;

      internal MatchCandidate(int rank, ExtractedMedication extractedMedication, LiBMedication libMedication)
      {
        this.Rank = rank;
        this.ExtractedMedication = extractedMedication;
        this.LiBMedication = libMedication;
      }
    }

    /// <summary>
    /// Returns the word prefixes of name, longest first: "A B C" gives "A B C", "A B" and "A".
    /// </summary>
    private List<string> GenerateAlternativeRepresentations(string name)
    {
      List<string> alternatives= new List<string>();
      StringBuilder sb= new StringBuilder();
      var words = name.Split(' ');

      for (int i = words.Length; i >= 1; i--)
      {
        foreach (var word in words.Take(i))
        {
          if (sb.Length > 0)
            sb.Append(" ");
          sb.Append(word);
        }

        alternatives.Add(sb.ToString());

        // Setting Length to 0 clears the builder for the next, shorter prefix.
        sb.Length = 0;
      }

      return alternatives;
    }
  }
}
