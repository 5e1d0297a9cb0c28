/*
 * A regex group listing dosage unit spellings, meant to be built into larger patterns.
 */
using System;

namespace Sybevel
{
  static class ExtDosageUnit
  {
    internal static string DOSAGE_UNIT_PATTERN = @"(mg|g|µg|mikrog|mcg|ml|mmol|IE|E|dose|doser|dråper|stk|puff)";
  }
}
