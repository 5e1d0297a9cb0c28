using System;

namespace Sybevel
{
  [Flags]
  public enum MatchType { NoMatch = 0, NameMatch = 1, DosageValueMatch = 2, DosageUnitMatch = 4, FrequencyMatch = 8 };
}
