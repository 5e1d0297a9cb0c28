/*
 * Tests the parts below MedExt one at a time: the tokenizer from UtilsFactory, MedicationLiBMerger
 * pairing, the Token text round trip, the match flags of MergedMedicationPair, and Equals on the
 * medication classes. The extracted helper fixes every positional argument, so only the five
 * medication fields differ between cases.
 */
using System.Collections.Generic;
using System.Linq;
using Sybevel;
using Xunit;

namespace MedExt.Tests
{
  public class RuleTests
  {
    private static ExtractedMedication extracted(string name, string atcCode, string dosageValue, string dosageUnit, string frequency)
    {
      return new ExtractedMedication(name, atcCode, 0, 0, 1, 0, dosageValue, dosageUnit, frequency, 1, 1);
    }

    /// <summary>
    /// Abbreviations such as "pr." and "2.", dates and the decimal comma in "7,5" stay whole, but
    /// "s.c." before a capitalised word loses its final stop as a separate token.
    /// </summary>
    [Theory]
    [InlineData("Paracet 500mg 1 tbl. x 4 pr. dag", "Paracet|500|mg|1|tbl.|x|4|pr.|dag")]
    [InlineData("hver 2. dag fra 01.02.2024, 7,5 mg/ml.", "hver|2.|dag|fra|01.02.2024|,|7,5|mg|/|ml|.")]
    [InlineData("gis s.c. Neste dag m/ mat", "gis|s.c|.|Neste|dag|m/|mat")]
    [InlineData("a\r\n\nb \nc", "a|\r\n\r\n|b|\r\n|c")]
    [InlineData("(1+1) [2]; µg: ok?", "(|1|+|1|)|[|2|]|;|µg|:|ok|?")]
    public void TokenizerSplitsTokens(string text, string tokens)
    {
      // Passing true keeps the line-break tokens; the test below passes false and they are
      // dropped.
      Assert.Equal(tokens.Split('|'), UtilsFactory.tokenizer.tokenizeWithoutType(text, true));
    }

    [Fact]
    public void TokenizerNamesTheKindAndDropsNewlinesOnRequest()
    {
      // Element 1 of each token is its kind: "Albyl-E" is one word despite the hyphen, and "2.5"
      // is one number.
      Assert.Equal(new[] { "word", "number", "newline", "punctuation" }, UtilsFactory.tokenizer.tokenize("Albyl-E 2.5\n.").Select(t => t[1]));
      Assert.Equal(new[] { "a", "b" }, UtilsFactory.tokenizer.tokenizeWithoutType("a\nb\n", false));
    }

    [Fact]
    public void MergerPairsByAtcCodeOrNameClosestFirst()
    {
      var lib = new List<LiBMedication> {
        new LiBMedication("Paracet", "N02BE01", "1", "g", "x 4", "1"),
        new LiBMedication("Panodil", "N02BE01", "500", "mg", "x 2", "2"),
        new LiBMedication("Seretide", "", "1", "dose", "x 2", "3"),
        new LiBMedication("Zocor", "C10AA01", "20", "mg", "", "4") };
      var text = new List<ExtractedMedication> {
        extracted("Paracet", "N02BE01", "500", "mg", "x 2"),
        extracted("Seretide Diskus", "R03AK06", "1", "dose", "x 2"),
        extracted("Ibux", "M01AE01", "400", "mg", "") };

      // Both Paracet and Panodil share the ATC code, and the text Paracet goes to Panodil, whose
      // 500 mg x 2 matches its dosage and frequency exactly; Seretide, with no ATC code, pairs by
      // name with "Seretide Diskus", and Ibux, unpaired, comes last.
      var pairs = new MedicationLiBMerger().Merge(lib, text).Pairs;

      Assert.Equal(new[] { "Paracet=", "Panodil=Paracet", "Seretide=Seretide Diskus", "Zocor=", "=Ibux" },
        pairs.Select(p => p.LiBMedication.Name + "=" + p.ExtractedMedication.Name));
    }

    [Fact]
    public void MergerPairsEmptyAtcCodesOnlyByName()
    {
      var lib = new List<LiBMedication> {
        new LiBMedication("Calogen", "", "5", "mg", "x 2", "1"),
        new LiBMedication("Nevropro forte", "", "5", "mg", "x 2", "2"),
        new LiBMedication("Nevropro", "", "5", "mg", "x 2", "3") };

      // Calogen has identical dosage and an equally empty ATC code yet stays unpaired, and the
      // exact name Nevropro wins over "Nevropro forte".
      var pairs = new MedicationLiBMerger().Merge(lib, new List<ExtractedMedication> { extracted("Nevropro", "", "5", "mg", "x 2") }).Pairs;

      Assert.Equal(new[] { "Calogen=", "Nevropro forte=", "Nevropro=Nevropro" },
        pairs.Select(p => p.LiBMedication.Name + "=" + p.ExtractedMedication.Name));
    }

    [Fact]
    public void TokenParseReadsWhatDescribeWrote()
    {
      // Only the text and the third constructor argument, read back as Pos, are checked after the
      // round trip.
      Token token = Token.Parse(new Token(":", 1, 2).Describe());

      Assert.Equal(":", token.Text);
      Assert.Equal(2, token.Pos);
    }

    [Fact]
    public void MatchTypeFlagsEqualFieldsIgnoringCase()
    {
      var lib = new LiBMedication("paracet", "N02BE01", "1", "G", "x 3", "1");

      // Name and unit match despite differing case, frequency differs, and the ATC code adds no
      // flag.
      Assert.Equal(MatchType.NameMatch | MatchType.DosageValueMatch | MatchType.DosageUnitMatch,
        new MergedMedicationPair(lib, extracted("Paracet", "N02BE01", "1", "g", "x 4")).MatchType);
      // An empty medication on either side gives NoMatch even where the other fields would agree.
      Assert.Equal(MatchType.NoMatch, new MergedMedicationPair(lib, new ExtractedMedication()).MatchType);
      Assert.Equal(MatchType.NoMatch, new MergedMedicationPair(new LiBMedication(), extracted("Paracet", "", "1", "g", "x 3")).MatchType);
    }

    [Fact]
    public void EqualsComparesTypeAndFields()
    {
      var lib = new LiBMedication("Ibux", "M01AE01", "400", "mg", "x 3", "1");

      Assert.True(lib.Equals(new LiBMedication("Ibux", "M01AE01", "400", "mg", "x 3", "1")));
      // The epjId alone makes two otherwise equal LiB items unequal.
      Assert.False(lib.Equals(new LiBMedication("Ibux", "M01AE01", "400", "mg", "x 3", "2")));
      Assert.False(lib.Equals(new LiBMedication("Ibux", "M01AE01", "200", "mg", "x 3", "1")));
      // Equal fields are not enough when the types differ.
      Assert.False(lib.Equals(extracted("Ibux", "M01AE01", "400", "mg", "x 3")));
      // These two compare equal although the ATC code and every positional argument differ.
      Assert.True(extracted("Ibux", "M01AE01", "400", "mg", "x 3").Equals(new ExtractedMedication("Ibux", "", 3, 1, 4, 9, "400", "mg", "x 3", 2, 3)));
    }
  }
}
