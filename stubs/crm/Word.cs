// Stand-in for Word through COM (Microsoft.Office.Interop.Word; src/Microsoft/Office/Interop/Word
// holds the Documents and _Application interfaces): the Application coclass and the Document
// members DocPrinter calls. PrintOut hands the file to the shell's "printto" verb for the
// ActivePrinter; there is no Word here.
using System.Collections;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Opening a document only records its path, and printing starts the shell and waits for it.
    /// Closing a document or quitting does nothing.
    /// </summary>
    public interface _Document
    {
        void PrintOut(ref object background, ref object append, ref object range, ref object outputFileName, ref object from, ref object to,
            ref object item, ref object copies, ref object pages, ref object pageType, ref object printToFile, ref object collate,
            ref object activePrinterMacGX, ref object manualDuplexPrint, ref object printZoomColumn, ref object printZoomRow,
            ref object printZoomPaperWidth, ref object printZoomPaperHeight);

        void Close(ref object saveChanges, ref object originalFormat, ref object routeDocument);
    }

    public interface Document : _Document { }

    public class Application : _Application
    {
        private readonly WordDocuments _documents;

        public Application() { _documents = new WordDocuments(this); }

        public string Name => "Word stand-in";
        public Documents Documents => _documents;
        public string ActivePrinter { get; set; }

        public void Quit(ref object saveChanges, ref object originalFormat, ref object routeDocument) { }

        private class WordDocuments : Documents
        {
            private readonly Application _word;
            public WordDocuments(Application word) { _word = word; }

            /// <summary>
            /// Always empty, unlike Word, which lists the documents it has open.
            /// </summary>
            public IEnumerator GetEnumerator() => Enumerable.Empty<Document>().GetEnumerator();

            public Document Open(ref object fileName, ref object confirmConversions, ref object readOnly, ref object addToRecentFiles,
                ref object passwordDocument, ref object passwordTemplate, ref object revert, ref object writePasswordDocument,
                ref object writePasswordTemplate, ref object format, ref object encoding, ref object visible, ref object openAndRepair,
                ref object documentDirection, ref object noEncodingDialog, ref object xmlTransform) => new WordDocument(_word, (string)fileName);
        }

        private class WordDocument : Document
        {
            private readonly Application _word;
            private readonly string _fileName;
            public WordDocument(Application word, string fileName) { _word = word; _fileName = fileName; }

            public void PrintOut(ref object background, ref object append, ref object range, ref object outputFileName, ref object from, ref object to,
                ref object item, ref object copies, ref object pages, ref object pageType, ref object printToFile, ref object collate,
                ref object activePrinterMacGX, ref object manualDuplexPrint, ref object printZoomColumn, ref object printZoomRow,
                ref object printZoomPaperWidth, ref object printZoomPaperHeight)
            {
                // All PrintOut arguments are ignored, so copies, page ranges and background
                // printing have no effect.
                Process.Start(new ProcessStartInfo(_fileName) { Verb = "printto", Arguments = "\"" + _word.ActivePrinter + "\"", UseShellExecute = true })?.WaitForExit();
            }

            public void Close(ref object saveChanges, ref object originalFormat, ref object routeDocument) { }
        }
    }
}
