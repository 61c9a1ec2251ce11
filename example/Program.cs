using System;
using QuickViewHL7;

// Opens the macro file named on the command line, prints its header values, then its source with
// the included files inlined.
MacroDoc doc = new MacroDoc(args[0]);

Console.WriteLine("MacroStatus: " + doc.MacroStatus);
Console.WriteLine("MacroName: " + doc.MacroName);
Console.WriteLine("Purpose: " + doc.Purpose);
Console.WriteLine("ErrorTrapping: " + doc.ErrorTrapping);
Console.WriteLine(doc.InsertIncludes());
