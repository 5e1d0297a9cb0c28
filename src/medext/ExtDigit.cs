/*
 * Regex fragments for whole numbers, decimals with a comma or point, and numbers with an optional
 * trailing point.
 */
using System;

namespace Sybevel
{
  static class ExtDigit
  {
    internal static string DIGIT_PATTERN = @"\d+";
    internal static string DIGIT_FRACTION_PATTERN = @"\d+([,.]\d+)?";
    internal static string DIGIT_ORD_PATTERN = @"\d+\.?";
  }
}
