/*
 * Finds medication mentions in tokenized sentences and extracts each name with its category,
 * dosage value and unit, and a combined frequency text. The static constructor reads two embedded
 * resources: medication names grouped under quoted category headers, and prescription method
 * phrases. BuildModel then compiles these, together with fixed Norwegian phrase patterns for
 * dosages, schedules, durations and tapering, into medicationRegex and dosageRegex. Parse turns
 * each sentence into Token descriptions joined by single spaces and runs medicationRegex over that
 * string. It then maps the named groups back to word text and positions through BuildMatchResult.
 * The custom medication methods change customMedicationNames and call BuildModel again, so later
 * Parse calls use the rebuilt regexes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Sybevel {
    internal static class MedicationParser {
        /// <summary>
        /// First words that may not stand alone as a one-word match. A name beginning with one of
        /// them yields only prefixes of two or more words, and a one-word name equal to one of them
        /// yields no pattern at all.
        /// </summary>
        private static List<string> NOT_UNARY_MEDICATION_STARTS = new List<string> {
            "Glukose", "Medisinsk"
        };
        /// <summary>
        /// Maps each medication name from the resource, including its translated spelling, to its
        /// category header text. Names read before the first header are skipped, and a few names
        /// are added with an empty category.
        /// </summary>
        internal static Dictionary<string, string> medicationNames;
        /// <summary>
        /// Maps every word prefix that BuildModel turns into a pattern to the category or custom
        /// code of the full name it came from. Parse looks matched names up here, and
        /// StringDictionary compares keys without regard to case.
        /// </summary>
        private static StringDictionary tokenizedMedicationNames;
        /// <summary>
        /// Holds the same entries with the keys lowered before insertion. Unlike
        /// tokenizedMedicationNames, it is visible to the rest of the assembly.
        /// </summary>
        internal static StringDictionary tokenizedMedicationNamesLower;
        /// <summary>
        /// Holds one word list per line of the method resource. Each word is already a regex
        /// fragment after the METHOD_TRANSLATE_RE rewrites, and BuildModel wraps each word with
        /// TRP.
        /// </summary>
        private static List<List<string>> tokenizedMethodNames = new List<List<string>>();
        /// <summary>
        /// Holds names added at run time, mapped to the code given to AddCustomMedication, or to an
        /// empty string after RestoreCustomMedications. BuildModel merges them with
        /// medicationNames.
        /// </summary>
        private static Dictionary<string, string> customMedicationNames = new Dictionary<string, string>();

        /// <summary>
        /// Words in method lines that are rewritten into regex fragments accepting shortened
        /// spellings.
        /// </summary>
        private static Regex METHOD_TRANSLATE_RE = new Regex(@"(tablett|injeksjon|infusjon|\ til\ )", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Words in medication names that get a second, abbreviated spelling stored next to the
        /// original.
        /// </summary>
        private static Regex MEDICATION_TRANSLATE_RE = new Regex(@"(diskus|\ med\ )", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex NORWEGIAN_CHAR_RE = new Regex(@"[ÆØÅæøå]", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// BuildModel builds these and replaces both on each rebuild. medicationRegex finds
        /// mentions in a sentence string, and dosageRegex splits one matched dosage into value and
        /// unit.
        /// </summary>
        private static Regex medicationRegex;
        private static Regex dosageRegex;

        /// <summary>
        /// This must fill medicationNames and tokenizedMethodNames before calling BuildModel, which
        /// reads both.
        /// </summary>
        static MedicationParser() {
            medicationNames = new Dictionary<string, string>();
            tokenizedMedicationNames = new StringDictionary();
            tokenizedMedicationNamesLower = new StringDictionary();
            // Each non-empty line is either a quoted category header or a medication name
            // belonging to the latest header.
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Sybevel.Resources.meds_fest_23_v2.txt");
            StreamReader sr = new StreamReader(stream);
            string s = sr.ReadLine();
            string category = "";
            while (s != null) {
                if (s.Length > 0) {
                    // A line wrapped in double quotes sets the category for the lines after it,
                    // with the quotes stripped.
                    if (s.StartsWith("\"") && s.EndsWith("\"")) {
                        category = s.Substring(1, s.Length - 2);
                    } else {
                        if (category.Length > 0)
                            medicationNames[s] = category;
                    }

                    // When a name contains 'diskus' or ' med ', the line is rewritten and not
                    // advanced, so the loop runs again on the new text and stores it under the
                    // same category. Example: 'X diskus' is stored, then 'X disc.' is stored, and
                    // since 'disc.' no longer matches, the next pass reads the following line.
                    if (!s.StartsWith("\"") && MEDICATION_TRANSLATE_RE.Match(s).Success) {
                        s = MEDICATION_TRANSLATE_RE.Replace(s, m => {
                            // The match text is lowered before the switch, so 'Diskus' is
                            // rewritten as well.
                            string v = m.ToString().ToLower();
                            switch (v) {
                                case "diskus": return "disc.";
                                case " med ": return " m/ ";
                                default: return v;
                            }
                        });
                    }
                    else {
                        s = sr.ReadLine();
                    }
                }
                else
                    s = sr.ReadLine();
            }
            sr.Close();

            // These names are set after the file is read, with an empty category.
            medicationNames["Betolac mixtur"] = "";
            medicationNames["Nevropro"] = "";
            medicationNames["Calogen"] = "";

            // Load method names
            stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Sybevel.Resources.med_forskrivningsmetoder.txt");
            sr = new StreamReader(stream);
            s = sr.ReadLine();
            while (s != null) {
                if (s.Length > 0) {
                    // Lowering first lets the lowercase keys in the replacement switch match
                    // whatever case the resource uses.
                    s = s.ToLower();
                    // Example: 'tablett' becomes 'ta?bl?(ett?)?\.?', which accepts 'tablett',
                    // 'tablet', 'tab' and 'tbl.'. ' til ' becomes ' t(il)?\.? ', which is a
                    // separate word once the line is split.
                    s = METHOD_TRANSLATE_RE.Replace(s, m => {
                        string v = m.ToString();
                        switch (v) {
                            case "tablett": return "ta?bl?(ett?)?\\.?";
                            case "injeksjon": return @"inje(ksjon)?\.?";
                            case "infusjon": return @"infu(sjon)?\.?";
                            case " til ": return @" t(il)?\.? ";
                            default: return v;
                        }
                    });
                    // Split() with no arguments splits on any whitespace, so each word becomes its
                    // own token pattern later.
                    tokenizedMethodNames.Add(s.Split().ToList());
                }
                s = sr.ReadLine();
            }
            sr.Close();

            BuildModel();
        }

        /// <summary>
        /// Recompiles both regexes from the built-in names, custom names, method phrases and fixed
        /// phrase patterns. Every fragment is wrapped with TRP so it matches one token description,
        /// and fragments are joined with \s because Parse joins descriptions with single spaces.
        /// IgnorePatternWhitespace makes the template layout spaces ignored and '# ...' a regex
        /// comment. Quantifiers like {0,2} are passed as format arguments, since string.Format
        /// would read braces in a template as placeholders.
        /// </summary>
        private static void BuildModel() {
            string[] sortedMedications = medicationNames.Keys.ToArray();
            // A custom name equal to a built-in one appears twice here; the category lookups below
            // prefer the built-in value.
            sortedMedications = sortedMedications.Concat(customMedicationNames.Keys).ToArray();
            // Sorting then reversing puts a name before any shorter name that is its prefix, e.g.
            // 'Abc forte' before 'Abc'. When both write the same prefix key, the shorter full name
            // writes last and keeps its own category.
            Array.Sort(sortedMedications);
            Array.Reverse(sortedMedications);

            StringBuilder sb = new StringBuilder();
            StringBuilder tokenizedBuilder = new StringBuilder();
            List<string> patterns = new List<string>();
            foreach (string name in sortedMedications) {
                // If the medication name starts with a word that is not a medication on its own,
                // require at least two words, e.g. "Glukose Fresenius"
                string[] words = name.Split(' ');
                // Example: 'Abc forte 10' with n = 1 gives patterns for 'Abc forte 10', 'Abc
                // forte' and 'Abc', each mapped to the full name's category. With n = 2 the
                // one-word prefix is dropped.
                int n = NOT_UNARY_MEDICATION_STARTS.Contains(words[0]) ? 2 : 1;

                for (int i = words.Length; i >= n; --i) {
                    sb.Append("(?:");
                    foreach (string word in words.Take(i)) {
                        // The builder holds just '(?:', three characters, before the first word,
                        // so \s and a space go only between words.
                        if (sb.Length > 3) {
                            sb.Append(@"\s");
                            tokenizedBuilder.Append(" ");
                        }
                        // Regex.Escape makes characters such as '.' or '+' in a name match
                        // literally.
                        sb.Append(TRP(Regex.Escape(word)));
                        tokenizedBuilder.Append(word);
                    }
                    sb.Append(")");
                    patterns.Add(sb.ToString());
                    // Keys are the prefix words joined by single spaces, the same form
                    // BuildMatchResult produces for a matched name.
                    tokenizedMedicationNames[tokenizedBuilder.ToString()] = medicationNames.ContainsKey(name) ? medicationNames[name] : customMedicationNames[name];
                    tokenizedMedicationNamesLower[tokenizedBuilder.ToString().ToLower()] = medicationNames.ContainsKey(name) ? medicationNames[name] : customMedicationNames[name];
                    // Both builders are reset so the next prefix starts empty, which the length
                    // check above relies on.
                    sb.Length = 0;
                    tokenizedBuilder.Length = 0;
                }
            }
            // Regex alternation tries alternatives from left to right, so this order decides which
            // name is tried first when several can match at the same token. The first one that
            // lets the whole pattern succeed is kept.
            patterns.Sort();
            patterns.Reverse();

            StringBuilder methodPattern = new StringBuilder();
            List<string> mpatterns = new List<string>();
            // Each method phrase becomes a sequence of token patterns, and all phrases go into one
            // capturing alternation.
            foreach (List<string> words in tokenizedMethodNames) {
                mpatterns.Add(string.Join(@"\s", words.Select(s => TRP(s)).ToArray()));
            }
            methodPattern.Append("(");
            methodPattern.Append(string.Join("|", mpatterns.ToArray()));
            methodPattern.Append(")");

            // MEDICATION captures the name tokens. An optional method phrase, 'til' or 'økes til'
            // may follow; it belongs to the match but not to the group.
            string medicationPattern = string.Format(CultureInfo.InvariantCulture, @"
                    (?<MEDICATION>
                        {0}
                    )
                    (
                        \s
                        (
                            {1}
                        )
                    )?
                ", string.Join("|", patterns.ToArray()), string.Join("|", new string[] { methodPattern.ToString(), "(" + TRP(@"økes") + @"\s)?" + TRP("til") }));

            // Alternatives for a dosage value, from forms with a slash or dash inside one token to
            // a plain number. The third accepts two values as separate tokens joined by a '-' or
            // '/' token.
            string dosageValuePattern = string.Join("|", new string[] {TRP(ExtDigit.DIGIT_PATTERN + "/" + ExtDigit.DIGIT_PATTERN),
                                                                       TRP(ExtDigit.DIGIT_FRACTION_PATTERN + "-" + ExtDigit.DIGIT_FRACTION_PATTERN),
                                                                       TRP(ExtDigit.DIGIT_FRACTION_PATTERN) + @"(\s" + TRP("[-/]") + @"\s" + TRP(ExtDigit.DIGIT_FRACTION_PATTERN) + @")?" ,
                                                                       TRP(ExtDigit.DIGIT_PATTERN) });
            // A unit is either one token from ExtDosageUnit, or a 'm', 'u' or 'µ' token followed
            // by a 'g' or 'l' token.
            string simpleDosageUnitPattern = "(" + string.Join("|", new string[] {TRP(ExtDosageUnit.DOSAGE_UNIT_PATTERN),
                                                                                 TRP(@"[muµ]") + @"\s" + TRP(@"[gl]")}) + ")";
            string dosageUnitOnlyPattern = "(" + string.Join("|", new string[] {simpleDosageUnitPattern + @"(\s" + TRP(@"/") + @"\s" + simpleDosageUnitPattern + ")?"}) + ")";
            // A unit, optionally followed by '/ unit', and then optionally by 'per dose' or one of
            // a fixed set of short letter tokens.
            string dosageUnitPattern = string.Join("|", new string[] {dosageUnitOnlyPattern + @"(\s(" + TRP("per") +  @"\s" + TRP("dose") + "|" + TRP(@"(he?|li|b[er]?|c[adlrou]?|n[beai]?|o|fe?|m[gno]|a[glrs]|s[eicr]?|pd?|kr?|t[ic]|v|z[nr]|g[ae]|r[buh]|y)") + @"))?"});
            // This is anchored at both ends because Parse applies it to the text of one DOSAGE
            // capture, not to a sentence. It needs both a value and a unit, so a unit alone or
            // several amounts joined by '+' do not match.
            string dosagePattern = string.Format(CultureInfo.InvariantCulture, @"^
                    (?<DOSAGE_VALUE>
                        {0}
                    )
                    (
                        \s
                        (?<DOSAGE_UNIT>
                            {1}
                        )
                    )
                $", dosageValuePattern, dosageUnitPattern);

            // A date as two digits, a dot, two digits, a dot and four digits, inside one token.
            string datePattern = @"\d\d\.\d\d\.\d{4}";
            // Three kinds of instruction phrase: a modal verb with a verb such as 'skal ta'; a
            // change such as 'reduseres til' with one or two value-and-unit amounts; and 'fra og
            // med' or 'til og med' with an optional 'den' and a date.
            string tapering = "(" + string.Join("|", new string[] { TRP(@"(skal|bør|må|burde|behøver|vil)") + @"\s" + TRP(@"(ha|få|ta|bruke|drikke|forsøke)"),
                                                                    TRP("(økes|reduseres|senkes)") + @"\s" + TRP(@"(fra|til|med)") + @"\s(" + dosageValuePattern + @")\s" + TRP(ExtDosageUnit.DOSAGE_UNIT_PATTERN) + @"(\s" + TRP(@"(fra|til|med)") + @"\s(" + dosageValuePattern + @")\s" + TRP(ExtDosageUnit.DOSAGE_UNIT_PATTERN) + @")?",
                                                                    TRP(@"(fra|til)") + @"\s" + TRP(@"og") + @"\s" + TRP(@"med") + @"(\s" + TRP("den") + @")?\s" + TRP(datePattern)}) + ")";
            // One such phrase, optionally followed by a ',', '/' or '.' token and a second phrase.
            string noisePattern = string.Format(CultureInfo.InvariantCulture, @"
                    {0}
                    (
                        \s
                        {1}
                        \s
                        {0}
                    )?
                ", tapering, TRP("(,|/|\\.)"));

            // A weekday token such as 'mandag' or 'tirsdager', optionally between tokens that may
            // be round brackets; this is captured by PREFREQUENCY.
            string timePrefix = "(" + string.Join("|", new string[] {
                                                      "(" + TRP(@"\(?") + @"\s)?" + TRP("(man|tirs|ons|tors|fre|lør|søn)dag(e[nr])?") +  @"(\s" + TRP(@"\)?") + ")?"
                                                      }) + ")";
            string preFrequencyPattern = string.Format(CultureInfo.InvariantCulture, @"
                    (?<PREFREQUENCY>
                        (
                            {0}
                        )
                    )
                ", timePrefix);

            // Time words with inflected and shortened forms, e.g. 'dag', 'daglig', 'dgl.',
            // 'kveld', 'uke' and 'uka'.
            string timePattern = TRP(@"(vesp(er|\.)|aften(en)?|kveld(en)?|da?g(lig|e[nr]|l?\.)?|døgn(et)?|ettermiddag(en)?|mor(nin)?g[eo]n(en)?|måned(e[nr])?|time[nr]?|uk(a|e[nr]?))");
            string timeLimitationPattern = TRP(@"(kun|bare|minst|ihvertfall|inntil|min(imum)|maks(imalt)|opptil)");
            // An optional 'i' or 'hver', an optional limit word, then a token matching
            // ExtDigit.DIGIT_ORD_PATTERN and a time word.
            string timeFrequencyPattern = @"(" + TRP("(i|hver)") +  @"\s)?(" + timeLimitationPattern + @"\s)?" + TRP(ExtDigit.DIGIT_ORD_PATTERN) + @"\s" + timePattern;
            // Either a single digit with 'x', 'ganger' or 'ggr', or 'x' with a digit, or 'kl' with
            // one number or two joined by 'og'. Any of these may follow 'inntil'.
            string atTimePattern = @"(" + TRP(@"inntil") + @"\s)?(" + TRP(@"\d") + @"\s" + TRP(@"(x|ganger|ggr\.?)") + @"|" + TRP(@"x") + @"\s" + TRP(@"\d") + @"|" + TRP(@"kl") + @"\s" + TRP(@"\d+") + @"(\s" + TRP(@"og") + @"\s" + TRP(@"\d+") + @")?)";
            string frequencyPattern = atTimePattern + "(\\s" + TRP(@"(hver|per|pr\.?)") + "(\\s" + TRP(ExtDigit.DIGIT_ORD_PATTERN) + @")?)?(\s" + timePattern + "(\\s" + TRP(@"og") + @"\s" + timePattern + ")?)?";
            string dayPattern = TRP(@"\d") + @"\s" + TRP(@"(kveld|morg([eo]n)?|(etter)?middag)");
            string timesPattern = "(" + TRP(@"\d") + @"\s)?" + TRP(@"x") + @"\s" + TRP(@"\d");
            string onTimePattern = "(" + TRP(@"(i|om|per)") + @"\s)?" + timePattern;
            // One schedule item, optionally after a route or form word such as 's.c.' or 'fast',
            // which itself may follow 'tynt lag' and the like. Alternatives include a digit scheme
            // such as '[ 1 - 0 - 1 ]' with two to four digits and '2 x 3', optionally after hours.
            // Others are an amount with a unit and optional frequency, times of day, 'ved' plus a
            // word, 'kort bruk' and 'seponert'.
            string frequencyItemPattern = "(" + string.Join("|", new string[] { @"(" + TRP("(tynt|tykt|lite)") + @"\s" + TRP("lag") + @"\s)?" + TRP(@"(fast|ma(ks|x)\.?|sub(cutant|lingualt?)|intracutant|intramuskulært|s\.?c\.?|i\.?c\.?|i\.?m\.?|påsmøres)") }) + @"\s)?(" +
                                                string.Join("|", new string[] { @"(" + TRP(@"[\[\(]") + @"\s)?" + TRP(@"\d") + @"\s" + TRP(@"[-+]") + @"\s" + TRP(@"\d") + @"(\s" + TRP(@"[-+]") + @"\s" + TRP(@"\d") + @"){0,2}(\s" + TRP(@"[\]\)]") + @")?",
                                                                                                  @"(" + TRP(@"\d+") + @"\s" + TRP(@"timer?") + @"\s)?" + timesPattern + @"(\s" + onTimePattern + @")?",
                                                                                                  "(" + dosageValuePattern + @")\s" + TRP(ExtDosageUnit.DOSAGE_UNIT_PATTERN) + @"(\s(" + frequencyPattern + @"|" + timeFrequencyPattern + @"))?",
                                                                                                  frequencyPattern,
                                                                                                  TRP(@"\d") + @"\s" + TRP(@"(kveld(er)?|morg(en)?(er)?)") + @"\s" + onTimePattern + @"(\s" + TRP(@"fast") + @")?",
                                                                                                  dayPattern + @"(\s(" + TRP(",") + @"\s)?" + dayPattern + ")?",
                                                                                                  timePattern + @"(\s" + TRP(@"og") + @"\s" + timePattern + ")?",
                                                                                                  timeFrequencyPattern,
                                                                                                  TRP(@"ved") + @"\s" + TRP(@"\w+") + @"(\s" + TRP(@"(epileptiske|anfall)") + "){0,2}(\\s" + atTimePattern + ")?",
                                                                                                  TRP(@"(midt|sent|tidlig|først)") + @"\s" + TRP(@"(på|om)") + @"\s" + timePattern,
                                                                                                  TRP(@"kort") + @"\s" + TRP(@"bruk"),
                                                                                                  TRP(@"seponert")
                                                                                              }) + ")";
            // FREQUENCY holds one item and any number of further items, each optionally preceded
            // by a ',', '/' or ';' token. '{0}' appears twice in the template, and both places get
            // the same item pattern.
            string frequencyDurationPattern = string.Format(CultureInfo.InvariantCulture, @"
                    (?<FREQUENCY>
                        (
                            {0}
                        )
                        (
                            (
                                \s
                                {1}
                            )?
                            (
                                \s
                                {0}
                            )
                        )*
                    )
                ", frequencyItemPattern, TRP(@"[,/;]"));
            // DURATION reuses timeFrequencyPattern as a trailing phrase after the frequency.
            string durationPattern = string.Format(CultureInfo.InvariantCulture, @"
                    (?<DURATION>
                        (
                            {0}
                        )
                    )
                ", timeFrequencyPattern);

            // Every part opens with \s because it follows earlier tokens separated by single
            // spaces. The parts are: optional punctuation, optional method phrases joined by ',',
            // 'og', '/' or '-', optional punctuation, an optional 'DSSN' token and an optional
            // noise phrase. A required FREQUENCY and an optional DURATION come last, so this part
            // never matches without a schedule.
            string methodFrequencyPattern = string.Format(CultureInfo.InvariantCulture, @"
                    (?:
                        \s
                        {0}
                    )?
                    (?:
                        \s
                        {1} # methodPattern
                        (
                            \s
                            {6}
                            \s
                            {1} # methodPattern
                        )*
                    )?
                    (?:
                        \s
                        {0}
                    )?
                    (?:
                        \s
                        {4}
                    )?
                    (?:
                        \s
                        {5} # noisePattern
                    )?
                    (?:
                        \s
                        {2} # frequencyDurationPattern
                    )
                    (?:
                        \s
                        {3} # durationPattern
                    )?
                ", TRP(@"[,/\(\)]"), methodPattern.ToString(), frequencyDurationPattern, durationPattern, TRP("DSSN"), noisePattern, TRP("(,|og|/|-)"));

            // Three alternatives follow the name. The first is a DOSAGE of one or more amounts
            // joined by '+' or '/' tokens, each an optional value with a required unit, then
            // optionally a method-and-frequency part or a duration. The second is a
            // method-and-frequency part alone, and the third is a bare value as DOSAGE followed by
            // a method-and-frequency part.
            string postMedicationPattern = string.Format(CultureInfo.InvariantCulture, @"
                    (?:
                        \s
                        {6} # noisePattern
                    )?
                    (?:
                        \s
                        {0} # preFrequencyPattern
                    )?
                    (?:
                        (?:
                            \s
                            (?<DOSAGE>
                                (
                                    ({1}) # dosageValuePattern
                                    \s
                                )?
                                {2} # dosageUnitPattern
                                (
                                    \s
                                    {3}
                                    \s
                                    (
                                        ({1}) # dosageValuePattern
                                        \s
                                    )?
                                    {2} # dosageUnitPattern
                                )*
                            )
                        )
                        (?:
                            {4} # methodFrequencyPattern
                            |
                            \s
                            ({5}) # durationPattern
                        )?
                    |
                        {4} # methodFrequencyPattern
                    |
                        \s
                        (?<DOSAGE>
                            {1} # dosageValuePattern
                        )
                        {4} # methodFrequencyPattern
                    )
                ", preFrequencyPattern, dosageValuePattern, dosageUnitPattern, TRP(@"[\+/]"), methodFrequencyPattern, durationPattern, noisePattern);

            // The whole mention is an optional 'seponert' token as SEPONERT, the name and method,
            // optional details, and an optional EXTRA. EXTRA is 'og' or 'á' with a second details
            // part. In that second copy the named groups become non-capturing, so its dosage or
            // frequency appears only inside EXTRA and cannot replace the first part's captures.
            string medicationMentionPattern = string.Format(CultureInfo.InvariantCulture, @"
                    (?<SEPONERT>
                        {0}             
                        \s
                    )?
                    {1} # medicationPattern
                    (
                        {2} # postMedicationPattern
                    )?
                    (
                        \s
                        (?<EXTRA>
                            {3}
                            {4}
                        )
                    )?
                ", TRP(@"seponert"), medicationPattern, postMedicationPattern, TRP("(og|á)"), postMedicationPattern.Replace("(?<DOSAGE>", "(?:").Replace("(?<FREQUENCY>", "(?:").Replace("(?<PREFREQUENCY>", "(?:").Replace("(?<DURATION>", "(?:").Replace("(?<SEPONERT>", "(?:"));
            // IgnorePatternWhitespace is required by the multi-line templates, and
            // CultureInvariant keeps IgnoreCase independent of the current culture.
            medicationRegex = new Regex(medicationMentionPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

            dosageRegex = new Regex(dosagePattern, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Returns one ExtractedMedication per match of medicationRegex, in sentence order and then
        /// match order; no sentences give an empty list. Matches within one sentence string do not
        /// overlap, since Regex.Matches continues after the end of each match.
        /// </summary>
        internal static List<ExtractedMedication> Parse(List<List<string>> sentences) {
            List<ExtractedMedication> retVal = new List<ExtractedMedication>();
            int sentenceNo = 0;
            // Each sentence becomes Token descriptions joined by single spaces, the form every TRP
            // fragment and \s joint expects.
            foreach (List<Token> sentenceTokenized in GenerateInternalRepresentation(sentences)) {
                StringBuilder sb = new StringBuilder();
                foreach (Token s in sentenceTokenized) {
                    sb.Append(s.Describe());
                    sb.Append(" ");
                }
                string sentence = sb.ToString().Trim();
                MatchCollection mc = medicationRegex.Matches(sentence);
                foreach (Match m in mc) {
                    if (m.Success) {
                        string medicationName = m.Groups["MEDICATION"].Value;
                        string frequency = m.Groups["FREQUENCY"].Value;
                        string prefrequency = m.Groups["PREFREQUENCY"].Value;
                        string duration = m.Groups["DURATION"].Value;
                        string dosage = m.Groups["DOSAGE"].Value;
                        string seponert = m.Groups["SEPONERT"].Value;
                        string extra = m.Groups["EXTRA"].Value;

                        // The two '-1' values remain when no dosage is found; otherwise they hold
                        // the dosage's first and last word positions.
                        int extractedMedicationPosBegin = -1;
                        int extractedMedicationPosEnd = -1;
                        string extractedDosageValue = "";
                        string extractedDosageUnit = "";
                        string extractedFrequency = "";
                        string extractedPrefrequency = "";
                        string extractedDuration = "";
                        string extractedDosageFullText = "";
                        string extractedSeponert = "";
                        string extractedExtra = "";

                        // startIndex and endIndex start as the name's span and are widened by
                        // every part found, giving the first and last position of the whole
                        // mention. Example: a name at 3..4, a dosage at 5..6 and a frequency at
                        // 7..9 give 3..9.
                        MatchResult medicationMatch = BuildMatchResult(medicationName);
                        int startIndex = medicationMatch.StartPos;
                        int endIndex = medicationMatch.EndPos;

                        if (!dosage.Equals("")) {
                            MatchResult dosageMatch = BuildMatchResult(dosage);
                            startIndex = Math.Min(startIndex, dosageMatch.StartPos);
                            endIndex = Math.Max(endIndex, dosageMatch.EndPos);
                            extractedMedicationPosBegin = dosageMatch.StartPos;
                            extractedMedicationPosEnd = dosageMatch.EndPos;
                            extractedDosageFullText = dosageMatch.Text;
                            // When dosageRegex fails, for example on a unit without a value or on
                            // amounts joined with '+', the whole dosage text goes to the value and
                            // the unit stays empty.
                            MatchCollection dosageMatches = dosageRegex.Matches(dosage);
                            if (dosageMatches.Count == 0) {
                                extractedDosageValue = extractedDosageFullText;
                            }
                            else {
                                // The pattern is anchored, so there is at most one match here.
                                foreach (Match dm in dosageMatches) {
                                    if (dm.Success) {
                                        string dosageValue = dm.Groups["DOSAGE_VALUE"].Value;
                                        string dosageUnit = dm.Groups["DOSAGE_UNIT"].Value;
                                        if (!dosageValue.Equals("")) {
                                            MatchResult dosageValueMatch = BuildMatchResult(dosageValue);
                                            startIndex = Math.Min(startIndex, dosageValueMatch.StartPos);
                                            endIndex = Math.Max(endIndex, dosageValueMatch.EndPos);
                                            extractedDosageValue = dosageValueMatch.Text;
                                        }
                                        if (!dosageUnit.Equals("")) {
                                            MatchResult dosageUnitMatch = BuildMatchResult(dosageUnit);
                                            startIndex = Math.Min(startIndex, dosageUnitMatch.StartPos);
                                            endIndex = Math.Max(endIndex, dosageUnitMatch.EndPos);
                                            extractedDosageUnit = dosageUnitMatch.Text;
                                        }
                                    }
                                }
                            }
                        }

                        if (!frequency.Equals("")) {
                            MatchResult frequencyMatch = BuildMatchResult(frequency);
                            startIndex = Math.Min(startIndex, frequencyMatch.StartPos);
                            endIndex = Math.Max(endIndex, frequencyMatch.EndPos);
                            extractedFrequency = frequencyMatch.Text;
                        }

                        if (!prefrequency.Equals("")) {
                            MatchResult prefrequencyMatch = BuildMatchResult(prefrequency);
                            startIndex = Math.Min(startIndex, prefrequencyMatch.StartPos);
                            endIndex = Math.Max(endIndex, prefrequencyMatch.EndPos);
                            extractedPrefrequency = prefrequencyMatch.Text;
                        }

                        if (!duration.Equals("")) {
                            MatchResult durationMatch = BuildMatchResult(duration);
                            startIndex = Math.Min(startIndex, durationMatch.StartPos);
                            endIndex = Math.Max(endIndex, durationMatch.EndPos);
                            extractedDuration = durationMatch.Text;
                        }

                        // A 'seponert' prefix takes the place of the frequency only when no
                        // frequency was captured, and in that case the duration is dropped.
                        if (!seponert.Equals("")) {
                            MatchResult seponertMatch = BuildMatchResult(seponert);
                            startIndex = Math.Min(startIndex, seponertMatch.StartPos);
                            endIndex = Math.Max(endIndex, seponertMatch.EndPos);
                            extractedSeponert = seponertMatch.Text;
                            if (extractedSeponert != "" && extractedFrequency == "") {
                                extractedFrequency = extractedSeponert;
                                extractedDuration = "";
                            }
                        }

                        // The prefrequency goes in front and the duration at the end, with single
                        // spaces only between non-empty parts. Example: prefrequency 'P',
                        // frequency 'F' and duration 'D' give 'P F D'; with no frequency they give
                        // 'P D'.
                        if (extractedPrefrequency.Length > 0) {
                            if (extractedFrequency.Length > 0)
                                extractedFrequency = " " + extractedFrequency;
                            extractedFrequency = extractedPrefrequency + extractedFrequency;
                        }

                        if (extractedDuration.Length > 0) {
                            if (extractedFrequency.Length > 0)
                                extractedFrequency += " ";
                            extractedFrequency += extractedDuration;
                        }

                        if (!extra.Equals("")) {
                            MatchResult extraMatch = BuildMatchResult(extra);
                            startIndex = Math.Min(startIndex, extraMatch.StartPos);
                            endIndex = Math.Max(endIndex, extraMatch.EndPos);
                            extractedExtra = extraMatch.Text;
                        }

                        // With an EXTRA part, value, unit, frequency and extra are joined into the
                        // frequency, and value and unit are emptied. Example: '5', 'mg', 'F' and
                        // 'og X' give the frequency '5 mg F og X'.
                        if (extractedExtra.Length > 0) {
                            List<string> frequencyParts = new List<string>();
                            if (extractedDosageValue.Length > 0)
                                frequencyParts.Add(extractedDosageValue);
                            if (extractedDosageUnit.Length > 0)
                                frequencyParts.Add(extractedDosageUnit);
                            if (extractedFrequency.Length > 0)
                                frequencyParts.Add(extractedFrequency);
                            frequencyParts.Add(extractedExtra);
                            extractedDosageValue = ""; extractedDosageUnit = "";
                            extractedFrequency = string.Join(" ", frequencyParts.ToArray());
                        }

                        // The category or custom code is looked up by the matched name's word
                        // text, and is empty when that text is not a stored key.
                        retVal.Add(new ExtractedMedication(medicationMatch.Text,
                                                           tokenizedMedicationNames.ContainsKey(medicationMatch.Text) ? tokenizedMedicationNames[medicationMatch.Text] : "",
                                                           medicationMatch.Line, startIndex, endIndex, sentenceNo,
                                                           extractedDosageValue, extractedDosageUnit, extractedFrequency,
                                                           extractedMedicationPosBegin, extractedMedicationPosEnd));

                    }
                }
                // sentenceNo grows by the token count, so it holds the number of words in all
                // earlier sentences. Example: sentences of 5 and 7 words give 0 for the first and
                // 5 for the second.
                sentenceNo += sentenceTokenized.Count();
            }
            return retVal;
        }

        /// <summary>
        /// Adding a name again replaces its code. Each call rebuilds all regexes from the full name
        /// list, so loading many names costs one rebuild per name, against a single rebuild in
        /// RestoreCustomMedications. It returns true in every case.
        /// </summary>
        internal static bool AddCustomMedication(string medicationName, string atcCode) {
            customMedicationNames[medicationName] = atcCode;
            BuildModel();
            return true;
        }

        /// <summary>
        /// Returns false and skips the rebuild when the name is unknown; atcCode takes no part in
        /// the lookup.
        /// </summary>
        internal static bool RemoveCustomMedication(string medicationName, string atcCode) {
            if (customMedicationNames.ContainsKey(medicationName)) {
                customMedicationNames.Remove(medicationName);
                BuildModel();
                return true;
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// Only the names are returned, sorted, without codes, so restoring this array gives every
        /// name an empty code.
        /// </summary>
        internal static string[] DumpCustomMedications() {
            return customMedicationNames.Keys.OrderBy(o => o).ToArray();
        }

        /// <summary>
        /// Replaces all custom names at once with empty codes and rebuilds once; names repeated in
        /// the array collapse to one entry. Inside this method the parameter hides the static
        /// medicationNames field.
        /// </summary>
        internal static bool RestoreCustomMedications(string[] medicationNames) {
            customMedicationNames = new Dictionary<string, string>();
            foreach (string medicationName in medicationNames)
                customMedicationNames[medicationName] = "";
            BuildModel();
            return true;
        }

        /// <summary>
        /// Holds the text, first and last word position, and line of one matched group, as read
        /// back from its token descriptions.
        /// </summary>
        private struct MatchResult {
            string text;
            int startPos;
            int endPos;
            int line;
            internal MatchResult(string text, int startPos, int endPos, int line) {
                this.text = text;
                this.startPos = startPos;
                this.endPos = endPos;
                this.line = line;
            }
            internal string Text { get { return text; } }
            internal int StartPos { get { return startPos; } }
            internal int EndPos { get { return endPos; } }
            internal int Line { get { return line; } }
        }

        /// <summary>
        /// Splits the group text on single spaces, parses each token description and joins the word
        /// texts with single spaces. Start and line come from the first token and end from the
        /// last. Example: tokens at positions 4, 5 and 6 give start 4 and end 6.
        /// </summary>
        private static MatchResult BuildMatchResult(string matchText) {
            string[] matchTextWords = matchText.Trim().Split(' ');
            StringBuilder matchTextBuilder = new StringBuilder();
            int startPos = -1;
            int endPos = -1;
            int line = -1;
            foreach (string word in matchTextWords) {
                Token tokenizedWord = Token.Parse(word);
                if (matchTextBuilder.Length > 0) {
                    matchTextBuilder.Append(" ");
                }
                matchTextBuilder.Append(tokenizedWord.Text);
                if (line < 0)
                    line = tokenizedWord.Line;
                if (startPos < 0)
                    startPos = tokenizedWord.Pos;
                endPos = tokenizedWord.Pos;
            }
            return new MatchResult(matchTextBuilder.ToString(), startPos, endPos, line);
        }

        /// <summary>
        /// Wraps each word in a Token with its sentence index as line and its index within the
        /// sentence as position, both counted from 0. Example: [['a','b'],['c']] gives a at 0/0, b
        /// at 0/1 and c at 1/0.
        /// </summary>
        private static List<List<Token>> GenerateInternalRepresentation(List<List<string>> sentences) {
            List<List<Token>> retVal = new List<List<Token>>();
            int nLine = -1;
            foreach (List<string> sentence in sentences) {
                nLine++;
                int nPos = -1;
                List<Token> sentenceTokenized = new List<Token>();
                foreach (string word in sentence) {
                    nPos++;
                    sentenceTokenized.Add(new Token(word, nLine, nPos));
                }
                retVal.Add(sentenceTokenized);
            }
            return retVal;
        }

        /// <summary>
        /// Wraps a fragment so it matches one whole token description: the escaped start marker,
        /// two runs of digits each followed by the separator, the fragment, then the escaped end
        /// marker. The fragment goes in as regex text, so callers escape literal names themselves,
        /// as BuildModel does with Regex.Escape.
        /// </summary>
        private static string TRP(string regexpPattern) {
            return @"\" + Token.TOKEN_START + @"\d+" + Token.TOKEN_SEPARATOR + @"\d+" + Token.TOKEN_SEPARATOR + regexpPattern + @"\" + Token.TOKEN_END;
        }
    }
}
