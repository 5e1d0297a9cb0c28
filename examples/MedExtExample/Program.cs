using System;
using System.IO;
using Sybevel;

// The host's part: creates MedExt as the patient record program does through COM,
// and prints the merge of a LiB XML file with a prescription text file.
IMedExt medExt = new MedExt();
Console.WriteLine(medExt.mergeLiBWithText(File.ReadAllText(args[0]), File.ReadAllText(args[1])));
