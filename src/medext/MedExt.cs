/*
 * Implements the public operations by joining the tokenizer, the SentenceSplitter,
 * MedicationParser and MedicationLiBMerger. Text is tokenized and split into sentences, either one
 * per line or by punctuation and capitals. MedicationParser then extracts medications from the
 * sentences, and the merger pairs them with the entries parsed from the XML. The three merge
 * methods differ in how they split the text and how they write the result. The custom-medication
 * methods pass straight through to the static MedicationParser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Sybevel
{
  /// <summary>
  /// Flags values can be combined, for example NameMatch | FrequencyMatch gives 9.
  /// </summary>
  [Flags]
  public enum MatchType { NoMatch = 0, NameMatch = 1, DosageValueMatch = 2, DosageUnitMatch = 4, FrequencyMatch = 8 };

  [Guid("3C1D6F0A-5B8E-4E27-9D41-7A2F0C6B9E13")]
  public class MedExt : IMedExt
  {
    public MedExt() {}

    public string mergeLiBWithText(string xml, string medicationText, string festVersion = null)
    {
      // festVersion becomes the element name of each merged item in the output.
      return merge(xml, splitByLine(medicationText)).ToXMLString(festVersion);
    }

    public string mergeLiBWithTextAlt(string xml, string medicationText, string festVersion = null)
    {
      // Splits the text by punctuation, blank lines and capitalised line starts rather than by
      // line.
      return merge(xml, new SentenceSplitter().alternativeSplitWithoutType(UtilsFactory.tokenizer.tokenize(medicationText))).ToXMLString(festVersion);
    }

    public string mergeLiBWithTextSX(string xml, string medicationText, string festVersion = null)
    {
      List<LiBMedication> libMedications = new List<LiBMedication>();

      foreach (MergedMedicationPair pair in merge(xml, splitByLine(medicationText)).Pairs)
      {
        LiBMedication lib = pair.LiBMedication;
        ExtractedMedication extracted = pair.ExtractedMedication;

        // A pair with no extracted side keeps the LiB entry as it is. An extracted-only pair
        // becomes a new entry with an empty epjId. When both sides exist, name and ATC code come
        // from the text, each dosage field falls back to the LiB value when the text gave "", and
        // the identifiers come from the LiB entry. For example, extracted dose "" with LiB dose
        // "500" keeps "500".
        if (extracted.Name == null)
          libMedications.Add(lib);
        else if (lib.Name == null)
          libMedications.Add(new LiBMedication(extracted.Name, extracted.ATCCode, extracted.DosageValue, extracted.DosageUnit, extracted.Frequency, ""));
        else
          libMedications.Add(new LiBMedication(extracted.Name, extracted.ATCCode,
            extracted.DosageValue != "" ? extracted.DosageValue : lib.DosageValue,
            extracted.DosageUnit != "" ? extracted.DosageUnit : lib.DosageUnit,
            extracted.Frequency != "" ? extracted.Frequency : lib.Frequency,
            lib.EpjId, lib.DSSN, lib.Bruk));
      }

      // The "libItem" item name makes this output usable as the xml input of the merge methods.
      return new LiB(libMedications).ToInputXMLString();
    }

    public bool addNewMedication(string medicationName)
    {
      return MedicationParser.AddCustomMedication(medicationName, "");
    }

    public bool removeNewMedication(string medicationName)
    {
      return MedicationParser.RemoveCustomMedication(medicationName, "");
    }

    public string[] dumpNewMedications()
    {
      return MedicationParser.DumpCustomMedications();
    }

    public bool restoreNewMedications(string[] medicationNames)
    {
      return MedicationParser.RestoreCustomMedications(medicationNames);
    }

    public List<List<string>> testExtraction(string medicationText)
    {
      // Returns, for each parsed medication, its name, ATC code, dosage value, dosage unit and
      // frequency.
      return MedicationParser.Parse(splitByLine(medicationText))
        .Select(m => new List<string> { m.Name, m.ATCCode, m.DosageValue, m.DosageUnit, m.Frequency }).ToList();
    }

    public List<string> tokenize(string medicationText)
    {
      return UtilsFactory.tokenizer.tokenizeWithoutType(medicationText, true);
    }

    private List<List<string>> splitByLine(string medicationText)
    {
      // The tokenizer output is a list of [token, tag] pairs, and the result keeps only the token
      // texts, one list per line.
      return new SentenceSplitter().splitWithoutType(UtilsFactory.tokenizer.tokenize(medicationText));
    }

    private MergedMedications merge(string xml, List<List<string>> sentences)
    {
      LiB lib = new LiB(xml);
      // The XML is parsed again on every call, so no state is kept between calls.
      return new MedicationLiBMerger().Merge(lib.LiBMedications, MedicationParser.Parse(sentences));
    }
  }
}
