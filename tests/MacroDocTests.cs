/*
 * The tests drive MacroDoc through its path constructor, LoadSource, ExtractMacroHeader and
 * InsertIncludes, checking the return values, the MacroStatus text and the header properties. Each
 * test writes its macro and include files into the same temporary folder through Write, so include
 * names such as "lib.js" sit beside the macro file. The constructor given a path is expected to
 * load the file and read its header straight away, which is why MacroSource and MacroName are
 * checked without calling LoadSource first.
 */
using System;
using System.IO;
using Xunit;

namespace QuickViewHL7.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test and calls Dispose after it, so each test gets a
    /// fresh folder.
    /// </summary>
    public class MacroDocTests : IDisposable
    {
        // Each test writes its macro files into a folder of its own, removed when the test ends.
        private readonly string _dir = Directory.CreateTempSubdirectory("macrodoc").FullName;

        public void Dispose()
        {
            // The recursive flag is needed because the folder still holds the files the test
            // wrote.
            Directory.Delete(_dir, true);
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void LoadsTheMacroFileGivenToTheConstructor()
        {
            string text = "<html><body>hi</body></html>\n";
            MacroDoc doc = new MacroDoc(Write("m.qvm", text));

            Assert.Equal(text, doc.MacroSource);
            // Calling LoadSource again replaces the status the constructor left, so the next
            // assert sees the load message.
            Assert.True(doc.LoadSource());
            // The text is 29 characters long, so the expected status is "Source loaded,
            // length=29".
            Assert.Equal("Source loaded, length=" + text.Length, doc.MacroStatus);
        }

        [Fact]
        public void LoadSourceFailsForAMissingFileNoPathAndAnEmptyFile()
        {
            MacroDoc missing = new MacroDoc(Path.Combine(_dir, "none.qvm"));
            Assert.False(missing.LoadSource());
            Assert.Equal("File not found", missing.MacroStatus);

            MacroDoc noPath = new MacroDoc();
            Assert.False(noPath.LoadSource());
            Assert.Equal("No file pathname", noPath.MacroStatus);

            // An empty file still fails to load, yet MacroSource is set to the empty string rather
            // than left unset.
            MacroDoc empty = new MacroDoc();
            empty.MacroSourcePath = Write("empty.qvm", "");
            Assert.False(empty.LoadSource());
            Assert.Equal("", empty.MacroSource);
        }

        private const string Header = "<qvm:header>\n  <macroName>Show PID</macroName>\n  <purpose>Lists PID fields</purpose>\n  <errorTrapping>b</errorTrapping>\n</qvm:header>\n";
        private const string Includes = "<qvm:includes>\n  <include name=\"lib.js\" type=\"js\" />\n  <include name=\"s.css\" type=\"css\" />\n</qvm:includes>";
        private const string Macro = "<html>\n" + Header + Includes + "\n<body>hi</body>\n</html>\n";

        [Fact]
        public void ReadsTheHeaderSettings()
        {
            MacroDoc doc = new MacroDoc(Write("m.qvm", Macro));

            Assert.Equal("Show PID", doc.MacroName);
            Assert.Equal("Lists PID fields", doc.Purpose);
            // The lowercase "b" in the header comes back in uppercase.
            Assert.Equal("B", doc.ErrorTrapping);
            Assert.Equal("Header ok", doc.MacroStatus);
        }

        [Fact]
        public void ReadsAHeaderAtTheStartOrSetDirectlyAndMapsErrorTrapping()
        {
            // A header that opens the file and carries a namespace attribute on its tag must still
            // parse.
            MacroDoc first = new MacroDoc(Write("m.qvm", Header.Replace("<qvm:header>", "<qvm:header xmlns:qvm=\"urn:x\">")));
            Assert.Equal("Header ok", first.MacroStatus);
            Assert.Equal("Show PID", first.MacroName);

            MacroDoc doc = new MacroDoc();
            doc.MacroSource = Header.Replace(">b<", ">i<");
            Assert.True(doc.ExtractMacroHeader());
            Assert.Equal("I", doc.ErrorTrapping);

            doc.MacroSource = Header.Replace(">b<", ">x<");
            Assert.True(doc.ExtractMacroHeader());
            // A code other than b or i, here "x", falls back to "C".
            Assert.Equal("C", doc.ErrorTrapping);
        }

        [Fact]
        public void ExtractMacroHeaderReportsEachFailure()
        {
            // Each row pairs a source with its expected status. An empty source reports "No macro
            // source" and never gets the "Failed;" prefix.
            string[,] cases =
            {
                { "<html></html>", "Failed; No qvm:header section found" },
                { "<html><qvm:header><macroName>a</macroName>", "Failed; The qvm:header section is not terminated correctly" },
                { "<html><qvm:header>a</qvm:header>", "Failed; The qvm:header section is not well formed" },
                { "", "No macro source" },
            };

            for (int i = 0; i < cases.GetLength(0); i++)
            {
                MacroDoc doc = new MacroDoc();
                doc.MacroSource = cases[i, 0];
                Assert.False(doc.ExtractMacroHeader());
                Assert.Equal(cases[i, 1], doc.MacroStatus);
            }
        }

        [Fact]
        public void InlinesTheJsAndCssFiles()
        {
            Write("lib.js", "var a = 1;");
            Write("s.css", "p { color: red; }");
            MacroDoc doc = new MacroDoc(Write("m.qvm", Macro));

            // The includes block is replaced by one script and one style element, each wrapped in
            // newlines, while the header stays in place.
            Assert.Equal("<html>\n" + Header
                + "\n<script type=\"text/javascript\">\nvar a = 1;\n</script>\n"
                + "\n<style type=\"text/css\">\np { color: red; }\n</style>\n"
                + "\n<body>hi</body>\n</html>\n", doc.InsertIncludes());
        }

        [Fact]
        public void AppendsOtherTypesSkipsMissingFilesAndKeepsASourceWithoutIncludes()
        {
            Write("a.txt", "plain");
            MacroDoc doc = new MacroDoc(Write("m.qvm", "<qvm:includes><include name=\"a.txt\" type=\"txt\" /><include name=\"none.js\" type=\"js\" /></qvm:includes>rest"));
            // Content of the "txt" type is pasted in raw, and the include for the missing js file
            // is dropped without an error.
            Assert.Equal("plainrest", doc.InsertIncludes());

            doc.MacroSource = Header + "<body>hi</body>";
            // A source with no includes section comes back unchanged.
            Assert.Equal(Header + "<body>hi</body>", doc.InsertIncludes());
        }
    }
}
