/*
 * Declares the operations for merging a medication list given as XML with free medication text,
 * for managing custom medication names, and for inspecting extraction and tokenization. The Guid
 * attribute gives the interface a fixed identity for COM interop.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Sybevel
{
  [Guid("85927343-9A7C-48B2-AA53-CC5613115827")]
  public interface IMedExt
  {
    string mergeLiBWithText(string xml, string medicationText, string festVersion = null);
    string mergeLiBWithTextSX(string xml, string medicationText, string festVersion = null);
    string mergeLiBWithTextAlt(string xml, string medicationText, string festVersion = null);
    bool addNewMedication(string medicationName);
    bool removeNewMedication(string medicationName);
    string[] dumpNewMedications();
    bool restoreNewMedications(string[] medicationNames);
    /// <summary>
    /// Each inner list holds five strings for one parsed medication, in the order that
    /// MedExt.testExtraction builds them.
    /// </summary>
    List<List<string>> testExtraction(string medicationText);
    List<string> tokenize(string medicationText);
  }
}
