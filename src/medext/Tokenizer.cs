/*
 * Splits text into tokens tagged newline, number, word or punctuation, using one regex whose
 * alternatives are tried from left to right. A date such as 12.03.2020 is taken as one number. A
 * number or word keeps a trailing point only when that point does not end a sentence. For example,
 * in "5 mg." at the end of a line the tokens are "5", "mg" and ".". tokenizeWithoutType keeps only
 * the token strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sybevel
{
  class Tokenizer
  {
    // A "." followed by the end of the text, a line break, or a space and a capital letter ends a sentence
    private static string SENTENCE_END = @"(?=[ \t]*(\r?\n|\z)|[ \t]+\p{Lu})";

    private static Regex TOKEN_RE = new Regex(
      @"(?<newline>\r?\n([ \t]*\r?\n)*)" +
      @"|(?<number>\d\d\.\d\d\.\d{4}|\d+([,.]\d+)?(\.(?!" + SENTENCE_END + @"))?)" +
      @"|(?<word>\p{L}+([-.]\p{L}+)*(\.(?!" + SENTENCE_END + @")|/(?=\s|\z))?)" +
      @"|(?<punctuation>\S)", RegexOptions.Compiled);

    private static string[] TYPES = { "newline", "number", "word", "punctuation" };

    internal List<List<string>> tokenize(string text)
    {
      List<List<string>> tokens = new List<List<string>>();

      foreach (Match m in TOKEN_RE.Matches(text))
      {
        string type = TYPES.First(t => m.Groups[t].Success);
        string token = m.Value;

        // A run of blank lines becomes a single token with one CRLF for each line feed, so "\n \n"
        // becomes "\r\n\r\n".
        if (type == "newline")
          token = string.Concat(Enumerable.Repeat("\r\n", token.Count(c => c == '\n')));

        tokens.Add(new List<string> { token, type });
      }

      return tokens;
    }

    internal List<string> tokenizeWithoutType(string text, bool includeNewlines)
    {
      return tokenize(text).Where(t => includeNewlines || t[1] != "newline").Select(t => t[0]).ToList();
    }
  }
}
