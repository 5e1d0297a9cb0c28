/*
 * Drives the public IMedExt calls end to end through one MedExt instance: three merge variants
 * that pair LiB XML items with medications found in free text, the calls that add, remove, list
 * and restore user-added medication names, and the extraction and tokenizer helpers. Merge output
 * is flattened by pairs into "matchType:LiB name=extracted name" strings so one assertion checks
 * both pairing and order. Tests that add names reset the list with an empty restoreNewMedications
 * in finally, so no added name reaches another test.
 */
using System.Linq;
using System.Xml.Linq;
using Sybevel;
using Xunit;

// MedicationParser is static: the tests that change its custom names must not run beside the others
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MedExt.Tests
{
  public class MedExtTests
  {
    /// <summary>
    /// Paracet carries every field, while Zocor has only name, ATC code and epjId, so the merges
    /// show how a sparse item comes out.
    /// </summary>
    internal const string LIB_XML = @"<vi:lib xmlns:vi=""urn:lib"">
      <vi:libItem><vi:medication>Paracet</vi:medication><vi:atcCode>N02BE01</vi:atcCode><vi:dosageValue>1</vi:dosageValue>
        <vi:dosageUnit>g</vi:dosageUnit><vi:frequency>x 4</vi:frequency><vi:epjId>1</vi:epjId><vi:bruk>fast</vi:bruk></vi:libItem>
      <vi:libItem><vi:medication>Zocor</vi:medication><vi:atcCode>C10AA01</vi:atcCode><vi:epjId>2</vi:epjId></vi:libItem>
    </vi:lib>";

    private IMedExt medExt = new Sybevel.MedExt();

    /// <summary>
    /// A side with no medication element gives null from FirstOrDefault, which concatenation turns
    /// into empty text, so unpaired items read "Zocor=" or "=Ibux".
    /// </summary>
    private static string[] pairs(string xml)
    {
      return XElement.Parse(xml).Elements("mergedMedication").Select(p => p.Attribute("matchType").Value + ":" +
        p.Element("medicationLiB").Elements("medication").Select(e => e.Value).FirstOrDefault() + "=" +
        p.Element("medicationExtracted").Elements("medication").Select(e => e.Value).FirstOrDefault()).ToArray();
    }

    [Fact]
    public void MergeLiBWithTextPairsByLineAndWritesFestVersion()
    {
      // The third argument comes back as the root festVersion attribute; the Alt merge below
      // writes none.
      string xml = medExt.mergeLiBWithText(LIB_XML, "Paracet 1 g x 4\nIbux 400 mg x 3", "23");

      Assert.StartsWith("<?xml", xml);
      Assert.Equal("23", XElement.Parse(xml).Attribute("festVersion").Value);
      // LiB items keep their order and unpaired text items follow; Paracet agrees on all four
      // fields, so every flag is listed, comma-separated.
      Assert.Equal(new[] { "NameMatch, DosageValueMatch, DosageUnitMatch, FrequencyMatch:Paracet=Paracet", "NoMatch:Zocor=", "NoMatch:=Ibux" }, pairs(xml));
      Assert.Equal("400", XElement.Parse(xml).Elements().Last().Element("medicationExtracted").Element("dosageValue").Value);
    }

    [Fact]
    public void MergeLiBWithTextAltSplitsAtSentenceEndsAndCapitalsAfterALineBreak()
    {
      // A full stop before a space ends the Zocor segment, so Ibux is read as its own medication.
      string xml = medExt.mergeLiBWithTextAlt(LIB_XML, "Zocor 20 mg om kvelden. Ibux 400 mg x 3");

      Assert.Null(XElement.Parse(xml).Attribute("festVersion"));
      Assert.Equal(new[] { "NoMatch:Paracet=", "NameMatch, FrequencyMatch:Zocor=Zocor", "NoMatch:=Ibux" }, pairs(xml));

      xml = medExt.mergeLiBWithTextAlt(LIB_XML, "Zocor 20 mg om kvelden\nIbux 400 mg x 3");
      Assert.Equal("1", XElement.Parse(xml).Elements().Last().Element("medicationExtracted").Element("line").Value);
    }

    [Fact]
    public void MergeLiBWithTextSXUpdatesTheLiB()
    {
      // SX returns the LiB itself: Paracet takes 500 mg from the text but keeps x 4, which the
      // text lacks, and Ibux is appended with its looked-up ATC code.
      XElement lib = XElement.Parse(medExt.mergeLiBWithTextSX(LIB_XML, "Paracet 500 mg\nIbux 400 mg x 3"));

      // Empty element values are dropped before joining, so Zocor's missing fields leave no gaps.
      Assert.Equal(new[] { "Paracet N02BE01 500 mg x 4 1 fast", "Zocor C10AA01 2", "Ibux M01AE01 400 mg x 3" },
        lib.Elements("libItem").Select(i => string.Join(" ", i.Elements().Select(e => e.Value).Where(v => v != ""))).ToArray());
    }

    [Fact]
    public void AddNewMedicationIsFoundInText()
    {
      // Before it is added, the name is not recognised at all.
      Assert.Empty(medExt.testExtraction("Nyomed 5 mg"));
      try
      {
        Assert.True(medExt.addNewMedication("Nyomed"));
        // The five fields are name, ATC code, dosage value, unit and frequency; a user-added name
        // has no ATC code.
        Assert.Equal(new[] { "Nyomed", "", "5", "mg", "" }, medExt.testExtraction("Nyomed 5 mg").Single());
      }
      finally
      {
        medExt.restoreNewMedications(new string[0]);
      }
    }

    [Fact]
    public void RemoveNewMedicationIsNoLongerFound()
    {
      medExt.addNewMedication("Nyomed");
      Assert.True(medExt.removeNewMedication("Nyomed"));
      Assert.Empty(medExt.testExtraction("Nyomed 5 mg"));
      // A second removal reports false because the name is already gone.
      Assert.False(medExt.removeNewMedication("Nyomed"));
    }

    [Fact]
    public void DumpNewMedicationsIsSorted()
    {
      try
      {
        medExt.addNewMedication("Zeta");
        medExt.addNewMedication("Alfa");
        // Names come back sorted, not in the order they were added.
        Assert.Equal(new[] { "Alfa", "Zeta" }, medExt.dumpNewMedications());
      }
      finally
      {
        medExt.restoreNewMedications(new string[0]);
      }
    }

    [Fact]
    public void RestoreNewMedicationsReplacesThem()
    {
      try
      {
        medExt.addNewMedication("Gammel");
        // Restore replaces the whole list, so the earlier name disappears.
        Assert.True(medExt.restoreNewMedications(new[] { "Nyomed" }));
        Assert.Equal(new[] { "Nyomed" }, medExt.dumpNewMedications());
        Assert.Equal("Nyomed", medExt.testExtraction("Nyomed 5 mg").Single()[0]);
      }
      finally
      {
        medExt.restoreNewMedications(new string[0]);
      }
    }

    [Fact]
    public void TestExtractionGivesNameAtcDosageAndFrequency()
    {
      // The line "Glukose 50 mg" yields nothing, giving three results from four lines, while the
      // longer name on the last line is found with a unit that spans "mg / ml".
      var found = medExt.testExtraction("Ibux 400 mg x 3 ved behov\nSeretide Diskus 1 dose x 2\nGlukose 50 mg\nGlukose Fresenius Kabi 50 mg / ml");

      Assert.Equal(new[] { "Ibux", "M01AE01", "400", "mg", "x 3 ved behov" }, found[0]);
      Assert.Equal(new[] { "Seretide Diskus", "R03AK06", "1", "dose", "x 2" }, found[1]);
      Assert.Equal(new[] { "Glukose Fresenius Kabi", "B05BA03", "50", "mg / ml", "" }, found[2]);
      Assert.Equal(3, found.Count);
    }

    [Fact]
    public void TokenizeKeepsNewlines()
    {
      // "75mg" splits into number and unit, the two line breaks become one "\r\n\r\n" token, and
      // "1-0-1." splits at each hyphen and the final stop.
      Assert.Equal(new[] { "Albyl-E", "75", "mg", "\r\n\r\n", "1", "-", "0", "-", "1", "." }, medExt.tokenize("Albyl-E 75mg\n\n1-0-1."));
    }
  }
}
