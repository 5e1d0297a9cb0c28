/*
 * Exposes one shared Tokenizer; tokenize keeps no state between calls.
 */
using System;

namespace Sybevel
{
  static class UtilsFactory
  {
    internal static readonly Tokenizer tokenizer = new Tokenizer();
  }
}
