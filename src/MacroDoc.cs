using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace QuickViewHL7
{
    /// <summary>
    /// This class loads and parses a QuickViewHL7 Macro file.
    /// A macro file contains a header section that provides information about the source file, and the execution context.
    /// The body of the macro file is schemantic-script that is interpreted by the macro executation engine at runtime.
    /// </summary>
    public class MacroDoc
    {
        private string _sourcePath;
        private string _sourceDir;
        private string _sourceDoc;

        // macro header properties
        public string MacroName { get; internal set; }
        public string Purpose { get; internal set; }
        public bool ShowInMacroMenu { get; internal set; }
        public bool ShowInContextMenu { get; internal set; }
        public string MacroStatus { get; internal set; }
        public string ErrorTrapping { get; set; }  // C = continue execution, B = break, I = ignore

        public string MacroSourcePath
        {
            get
            {
                return _sourcePath;
            }

            set
            {
                _sourcePath = value;

                if (!String.IsNullOrEmpty(_sourcePath))
                {
                    // Setting a path reloads the file and re-reads the header right away. The
                    // header is read only if the load returned true, meaning the file exists and
                    // is not empty.
                    if (LoadSource())
                        ExtractMacroHeader();
                }
            }
        }

        public string MacroSource
        {
            get
            {
                return _sourceDoc;
            }

            set
            {
                // Assigning the source directly does not re-parse the header. Call
                // ExtractMacroHeader afterwards if the header values are needed.
                _sourceDoc = value;
            }
        }

        public MacroDoc()
        {
            InitProperties();
        }

        public MacroDoc(string docPath)
        {
            // The defaults are set first, so a failed load still leaves them in place.
            InitProperties();
            _sourcePath = docPath;
                   
            if (LoadSource())
                ExtractMacroHeader();
            
        }

        private void InitProperties()
        {
            MacroName = String.Empty;
            Purpose = String.Empty;
            ShowInContextMenu = false;
            ShowInMacroMenu = false;
            MacroStatus = "";
            ErrorTrapping = "C";
        }

        /// <summary>
        /// Loads the entire contents of the macro into memory for quick-processing
        /// </summary>
        /// <returns>Source document was read from file and is not empty</returns>
        public bool LoadSource()
        {
            // The source and folder are cleared first, so a failed load never leaves content from
            // a previous file.
            _sourceDoc = "";
            _sourceDir = "";

            if (!String.IsNullOrEmpty(_sourcePath))
            {
                try
                {
                    FileInfo fiSrc = new FileInfo(_sourcePath);
                    if (!fiSrc.Exists)
                    {
                        MacroStatus = "File not found";
                        return false;
                    }

                    // The folder is kept so that include names can later be resolved relative to
                    // the macro file.
                    _sourceDir = fiSrc.Directory.FullName;

                    using (StreamReader reader = fiSrc.OpenText())
                        _sourceDoc = reader.ReadToEnd();

                    MacroStatus = String.Format("Source loaded, length={0}", _sourceDoc.Length);
                    // An empty file still reports "Source loaded", but the method returns false.
                    return (_sourceDoc.Length > 0);
                }
                catch (Exception x)
                {
                    MacroStatus = "Failed to load source file; " + x.Message;
                }
            }
            else
            {
                MacroStatus = "No file pathname";
            }

            return false;
        }

        /// <summary>
        /// Parses teh macro file header and extracts the important properties using the context set for this application instance
        /// </summary>
        /// <returns>Parse was successfull</returns>
        public bool ExtractMacroHeader()
        {
            // clear current parameter values
            InitProperties();

            if (String.IsNullOrEmpty(_sourceDoc))
            {
                MacroStatus = "No macro source";
                return (false);
            }

            MacroStatus = "Parsing header";
            ErrorTrapping = "C";

            try
            {
                string hdr = "";

                // extract the header segment string.. should be in the form..
                //
                // <qvm:header>
                //    <macroName>...</macroName>
                //    <purpose>...</purpose>
                //    <showOnMacroMenu>No</showOnMacroMenu>  -- not presently implemented
                // </qvm:header>
                //

                int nLoc = _sourceDoc.IndexOf("<qvm:header", StringComparison.InvariantCultureIgnoreCase);
                if (nLoc >= 0)
                {
                    // Cutting the source at the header start makes the later offsets relative to
                    // the header, not to the whole document.
                    hdr = _sourceDoc.Substring(nLoc);
                    nLoc = hdr.IndexOf("</qvm:header", StringComparison.InvariantCultureIgnoreCase);
                    if (nLoc > 0)
                    {
                        // Searching for '>' starts inside the closing tag name, so the '>' found
                        // is the one that ends the tag. That lets the substring below keep the
                        // whole closing tag.
                        nLoc = hdr.IndexOf(">", nLoc + 11);
                        if (nLoc > 0)
                        {
                            hdr = hdr.Substring(0, nLoc + 1);

                            // Any parse error is caught below and becomes part of MacroStatus, so
                            // this method reports failure through its return value rather than
                            // throwing.
                            XElement eh = ParseQvmBlock(hdr);
                            // A header with no child elements is treated as malformed, even if it
                            // parses as XML.
                            if (eh.HasElements)
                            {
                                foreach (XElement e in eh.Elements())
                                {
                                    // Element names are matched without regard to case, and
                                    // unknown elements are skipped, so a header can carry extra
                                    // settings without failing.
                                    switch (e.Name.LocalName.ToLower())
                                    {
                                        case "macroname":
                                            MacroName = e.Value;
                                            break;

                                        case "purpose":
                                            Purpose = e.Value;
                                            break;

                                        case "errortrapping":

                                            // Any value other than B or I, including an empty one,
                                            // falls back to C (continue). This matches the default
                                            // set in InitProperties.
                                            switch (e.Value.ToUpper())
                                            {
                                                case "B":
                                                    ErrorTrapping = "B";         // break on errors
                                                    break;

                                                case "I":
                                                    ErrorTrapping = "I";         // ignore errors
                                                    break;

                                                default:
                                                    ErrorTrapping = "C";         // continue on errors
                                                    break;

                                            }
                                            break;
                                    }

                                }

                                MacroStatus = "Header ok";
                                return (true);     
                            }

                            // These throws only carry a message to the catch block, which turns it
                            // into the status text.
                            throw new Exception("The qvm:header section is not well formed");
                        }

                        throw new Exception("The qvm:header section is not terminated correctly");
                    }

                    throw new Exception("The qvm:header section is not terminated correctly");
                }

                throw new Exception("No qvm:header section found");
            }
            catch (Exception x)
            {
                MacroStatus = "Failed; " + x.Message; 
            }

            return false;
        }

        /// <summary>
        /// Interprets the <qvm:includes> macro command, which takes the following form...
        /// 
        /// <qvm:includes>
        ///     <include name="name" type="js|css" />
        ///     <include ...etc... />
        /// </qvm:includes>
        /// 
        /// </summary>
        public string InsertIncludes()
        {
            string src = _sourceDoc;

            int nLoc = src.IndexOf("<qvm:includes", StringComparison.InvariantCultureIgnoreCase);
            // When no includes block is found, the source is returned unchanged.
            if (nLoc < 0)
                return src;

            StringBuilder output = new StringBuilder(src.Substring(0, nLoc));

            src = src.Substring(nLoc);
            nLoc = src.IndexOf("</qvm:includes", StringComparison.InvariantCultureIgnoreCase);
            if (nLoc > 0)
            {
                // As in the header parse, the search for '>' starts within the closing tag name so
                // it finds the bracket that ends the closing tag.
                nLoc = src.IndexOf(">", nLoc + 12);
                if (nLoc > 0)
                {
                    // The includes block, up to and including its closing tag, is replaced in the
                    // output by the inlined file contents. Only the text after it is kept as
                    // source.
                    string ies = src.Substring(0, nLoc + 1);
                    src = src.Substring(nLoc + 1);

                    try
                    {
                        XElement ei = ParseQvmBlock(ies);
                        if (ei.HasElements)
                        {
                            foreach (XElement e in ei.Elements())
                            {
                                switch (e.Name.LocalName.ToLower())
                                {
                                    case "include":

                                        string attrName = "";
                                        string attrType = "";

                                        // parse the attributes

                                        foreach (XAttribute attr in e.Attributes())
                                        {
                                            switch (attr.Name.LocalName.ToLower())
                                            {
                                                case "name":
                                                    attrName = attr.Value;
                                                    break;

                                                case "type":
                                                    attrType = attr.Value.ToLower();
                                                    break;
                                            }
                                        }

                                        if (!String.IsNullOrEmpty(attrName))
                                        {
                                            // Include names are resolved against the folder of the
                                            // macro file. A missing file is skipped without
                                            // changing the status.
                                            FileInfo fiSrc = new FileInfo(Path.Combine(_sourceDir, attrName));
                                            if (fiSrc.Exists)
                                            {
                                                // grab the include

                                                string innerxml = "";

                                                using (StreamReader reader = fiSrc.OpenText())
                                                    innerxml = reader.ReadToEnd();

                                                // Only js and css content is wrapped in a tag. Any
                                                // other type, or a missing type, appends the file
                                                // text as it is.
                                                if (attrType == "js")
                                                    output.Append("\n<script type=\"text/javascript\">\n");
                                                else
                                                    if (attrType == "css")
                                                        output.Append("\n<style type=\"text/css\">\n");

                                                output.Append(innerxml);

                                                if (attrType == "js")
                                                    output.Append("\n</script>\n");
                                                else
                                                    if (attrType == "css")
                                                        output.Append("\n</style>\n");

                                            }
                                        }
                                        break;

                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parse or read failure drops the rest of the includes, but the source
                        // after the block is still appended below. The result is returned either
                        // way, so the failure is kept in MacroStatus for the caller to see.
                        Console.WriteLine(ex.Message);
                        MacroStatus = "Failed to insert includes; " + ex.Message;
                    }
                }
            }

            // append the rest of the source
            if (src.Length > 0)
                output.Append(src);

            return output.ToString();
        
        }

        /// <summary>
        /// Parses a qvm block cut out of the macro source. Nothing in the cut-out text declares the
        /// qvm prefix, so it is declared here; a block that declares xmlns:qvm itself overrides it.
        /// </summary>
        private static XElement ParseQvmBlock(string block)
        {
            XmlNamespaceManager nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("qvm", "urn:qvm");
            XmlParserContext context = new XmlParserContext(null, nsm, null, XmlSpace.None);

            // Whitespace is dropped, as XElement.Parse does.
            XmlReaderSettings settings = new XmlReaderSettings { IgnoreWhitespace = true };
            using (XmlReader reader = XmlReader.Create(new StringReader(block), settings, context))
                return XElement.Load(reader);
        }

        private bool ParseMacroFile()
        {
            return (false);
        }


    }
}
