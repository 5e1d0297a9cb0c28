using System;

namespace Sybevel
{
  struct Token
  {
    private string text;
    private int line;
    private int pos;

    /// <summary>
    /// The start and end markers are the same character, so Parse splits on that one character and
    /// takes index 1.
    /// </summary>
    internal static string TOKEN_START = "±";
    internal static string TOKEN_END = "±";
    internal static string TOKEN_SEPARATOR = ":";

    internal Token(string text, int line, int pos)
    {
      this.text = text;
      this.line = line;
      this.pos = pos;
    }

    internal string Describe()
    {
      return TOKEN_START + line + TOKEN_SEPARATOR + pos + TOKEN_SEPARATOR + text + TOKEN_END;
    }

    internal static Token Parse(string reprText)
    {
      var innerReprText = reprText.Split(TOKEN_START.ToCharArray())[1];
      var components = innerReprText.Split(TOKEN_SEPARATOR.ToCharArray(), 3);
      return new Token(components[2], Convert.ToInt32(components[0]), Convert.ToInt32(components[1]));
    }

    internal string Text
    {
      get { return text; }
    }

    internal int Line
    {
      get { return line; }
    }

    internal int Pos
    {
      get { return pos; }
    }
  }
}
