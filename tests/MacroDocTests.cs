using System;
using System.IO;
using QuickViewHL7;
using Xunit;

namespace QuickViewHL7.Tests
{
    public class MacroDocTests : IDisposable
    {
        // Each test writes its macro files into a folder of its own, removed when the test ends.
        private readonly string _dir = Directory.CreateTempSubdirectory("macrodoc").FullName;

        public void Dispose()
        {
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
            Assert.True(doc.LoadSource());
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

            MacroDoc empty = new MacroDoc();
            empty.MacroSourcePath = Write("empty.qvm", "");
            Assert.False(empty.LoadSource());
            Assert.Equal("", empty.MacroSource);
        }
    }
}
