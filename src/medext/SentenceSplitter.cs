/*
 * Groups a stream of [token, tag] pairs into sentences. split starts a new sentence at every token
 * that contains a CRLF, and it leaves out the newline tokens themselves. alternativeSplit ends
 * sentences at blank lines, at ".", "!" and "?", and before a capitalised or dash token that
 * follows a newline. A lowercase token that comes right after a "?" is put back into that
 * sentence. The WithoutType variants keep only the token texts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sybevel
{
  class SentenceSplitter
  {
    /// <summary>
    /// Matches any token that contains a CRLF anywhere.
    /// </summary>
    private static Regex NEWLINE_RE = new Regex(@"(\r\n)", RegexOptions.Compiled);
    /// <summary>
    /// Matches only a token made entirely of two or more CRLFs, that is, a blank line.
    /// </summary>
    private static Regex MULTIPLE_NEWLINES_RE = new Regex(@"^(\r\n){2,}$", RegexOptions.Compiled);

    private static string[] QUOTE_START_CHARS = { "-", "–" };
    private static string[] PUNCTUATION = { ".", "!", "?" };

    internal List<List<List<string>>> alternativeSplit(List<List<string>> tokens, bool includeMultipleNewlines = true)
    {
      List<List<string>> sentence = new List<List<string>>();
      List<List<List<string>>> sentences = new List<List<List<string>>>();

      // Starting at true lets the first capitalised token after a newline start a new sentence,
      // but the check also needs a non-empty current sentence.
      bool newLineOccurredBefore = true;

      foreach (List<string> tokenWithTag in tokens)
      {
        var token = tokenWithTag[0];
        string tag = tokenWithTag[1];

        // A blank line closes the open sentence and, if asked, the blank-line token goes at its
        // end. With no open sentence, the token is added to the last sentence, or it starts the
        // first sentence.
        if (MULTIPLE_NEWLINES_RE.Match(token).Success)
        {
          if (sentence.Count > 0)
          {
            if (includeMultipleNewlines)
              sentence.Add(new List<string> { token, tag });
            sentences.Add(sentence);
            sentence = new List<List<string>>();
          }
          else
            if (includeMultipleNewlines)
              if (sentences.Count > 0)
                sentences[sentences.Count - 1].Add(new List<string> { token, tag });
              else
                sentences = new List<List<List<string>>>() { new List<List<string>>(){new List<string>(){token, tag}}};

          newLineOccurredBefore = true;
        }
        else
        {
          // After a newline, a token that starts with an uppercase letter or equals "-" or "–"
          // begins a new sentence.
          if (sentence.Count > 0 && newLineOccurredBefore &&
            (char.IsUpper(token[0]) || QUOTE_START_CHARS.Any(c => c == token)))
          {
            sentences.Add(sentence);
            sentence = new List<List<string>>();
          }
          sentence.Add(new List<string> { token, tag });

          // A whole-token ".", "!" or "?" ends the sentence after it has been added.
          if (sentence.Count > 0 && PUNCTUATION.Any(c => c == token))
          {
            sentences.Add(sentence);
            sentence = new List<List<string>>();
          }
          // Join "?" and text going after it
          else if (sentence.Count == 1 && char.IsLower(token[0]) && sentences.Count > 0 &&
            sentences[sentences.Count - 1][sentences[sentences.Count - 1].Count - 1][0] == "?")
          {
            var sentenceOriginal = sentence.ToList();
            sentence = sentences[sentences.Count-1];
            sentence.AddRange(sentenceOriginal);
            // GetRange drops the reopened sentence from the list, because it is again the current
            // sentence.
            sentences = sentences.GetRange(0, sentences.Count - 1);
          }

          // Single newline tokens go into the sentence, and they only set the flag used by the
          // capital-letter check.
          newLineOccurredBefore = NEWLINE_RE.Match(token).Success;
        }
      }

      if (sentence.Count > 0)
        sentences.Add(sentence);

      // Blank-line handling can leave empty sentences, and they are removed here.
      List<List<List<string>>> nonEmptySentences = sentences.Where(s => s.Count > 0).ToList();

      return nonEmptySentences;
    }

    internal List<List<string>> alternativeSplitWithoutType(List<List<string>> tokens)
    {
      List<List<string>> tokenListList = new List<List<string>>();

      foreach (List<List<string>> s in alternativeSplit(tokens))
        tokenListList.Add(s.Select(o => o[0]).ToList());

      return tokenListList;
    }

    internal List<List<List<string>>> split(List<List<string>> tokens)
    {
      List<List<List<string>>> sentences = new List<List<List<string>>>();
      List<List<string>> sentence = new List<List<string>>();

      foreach (List<string> tokenWithTag in tokens)
      {
        var token = tokenWithTag[0];
        string tag = tokenWithTag[1];

        if (NEWLINE_RE.Match(token).Success)
        {
          // The sentence is added even when empty, so consecutive newlines give empty lists.
          sentences.Add(sentence);
          sentence = new List<List<string>>();
        }
        else
          sentence.Add(new List<string>() { token, tag });
      }

      if (sentence.Count > 0)
        sentences.Add(sentence);

      return sentences;
    }

    internal List<List<string>> splitWithoutType(List<List<string>> tokens)
    {
      List<List<string>> tokenListList = new List<List<string>>();

      foreach (List<List<string>> s in split(tokens))
        tokenListList.Add(s.Select(o => o[0]).ToList());

      return tokenListList;
    }
  }
}
