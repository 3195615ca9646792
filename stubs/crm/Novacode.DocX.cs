// Stand-in for Novacode DocX (not served here), on the served DocumentFormat.OpenXml: only the
// members DocProcessor and DocumentsTools call. A document is worked on in memory and written by
// SaveAs; ReplaceText joins each paragraph's runs, so a placeholder split over runs is found (the
// paragraph then keeps the first run's formatting), and writes a newline as a line break, as DocX
// does. Paragraph.Alignment is given as WPF's TextAlignment, the type DocumentsTools shows it with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TextAlignment = System.Windows.TextAlignment;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Novacode
{
    public enum DocumentTypes { Document, Template }

    public class DocX : IDisposable
    {
        private readonly MemoryStream _stream;
        private readonly WordprocessingDocument _doc;

        private DocX(MemoryStream stream, WordprocessingDocument doc)
        {
            _stream = stream;
            _doc = doc;
        }

        private Body Body => _doc.MainDocumentPart.Document.Body;

        public static DocX Load(string path)
        {
            var stream = new MemoryStream();
            using (var file = File.OpenRead(path)) file.CopyTo(stream);
            return new DocX(stream, WordprocessingDocument.Open(stream, true));
        }

        public static DocX Create(string path, DocumentTypes type)
        {
            var stream = new MemoryStream();
            var doc = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document);
            doc.AddMainDocumentPart().Document = new W.Document(new Body());
            return new DocX(stream, doc);
        }

        private PageSize Size => Body.Descendants<PageSize>().FirstOrDefault();

        /// <summary>In points (the page size is kept in twentieths of a point); Letter when unset.</summary>
        public float PageWidth => (Size?.Width?.Value ?? 12240u) / 20f;

        public float PageHeight => (Size?.Height?.Value ?? 15840u) / 20f;

        public List<Paragraph> Paragraphs => Body.Descendants<W.Paragraph>().Select(p => new Paragraph(p, this)).ToList();

        public void ReplaceText(string searchValue, string newValue)
        {
            foreach (var p in Body.Descendants<W.Paragraph>().ToList())
            {
                var parts = p.Descendants().Where(e => e is Text || e is Break b && b.Type == null).ToList();
                var texts = parts.OfType<Text>().ToList();
                var all = string.Concat(parts.Select(e => (e as Text)?.Text ?? "\n"));
                if (texts.Count == 0 || !all.Contains(searchValue)) continue;
                var lines = all.Replace(searchValue, newValue ?? "").Split('\n');
                foreach (var e in parts) if (e is Break) e.Remove(); else ((Text)e).Text = "";
                texts[0].Text = lines[0];
                texts[0].Space = SpaceProcessingModeValues.Preserve;
                for (var i = lines.Length - 1; i > 0; i--)
                    texts[0].InsertAfterSelf(new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve }).InsertBeforeSelf(new Break());
            }
        }

        public void SaveAs(string path)
        {
            _doc.Save();
            using (_doc.Clone(path)) { }
        }

        public Image AddImage(Stream stream)
        {
            var part = _doc.MainDocumentPart.AddImagePart(ImagePartType.Jpeg);
            part.FeedData(stream);
            return new Image(_doc.MainDocumentPart.GetIdOfPart(part));
        }

        public Paragraph InsertParagraph(string text, bool trackChanges)
        {
            var p = Body.AppendChild(new W.Paragraph(new Run(new Text(text))));
            return new Paragraph(p, this);
        }

        public void Dispose()
        {
            _doc.Dispose();
            _stream.Dispose();
        }
    }

    public class Paragraph
    {
        private readonly W.Paragraph _p;
        private readonly DocX _doc;

        internal Paragraph(W.Paragraph p, DocX doc)
        {
            _p = p;
            _doc = doc;
        }

        public string Text => _p.InnerText;

        public TextAlignment Alignment
        {
            get
            {
                var j = _p.ParagraphProperties?.Justification?.Val?.Value;
                if (j == JustificationValues.Center) return TextAlignment.Center;
                if (j == JustificationValues.Right || j == JustificationValues.End) return TextAlignment.Right;
                if (j == JustificationValues.Both) return TextAlignment.Justify;
                return TextAlignment.Left;
            }
        }

        /// <summary>Puts the picture inline at the start of the paragraph.</summary>
        public Paragraph InsertPicture(Picture picture, int index = 0)
        {
            _p.InsertAt(new Run(new Drawing(string.Format(Picture.Inline, picture.Width * 9525L, picture.Height * 9525L, picture.ImageId))), index);
            return this;
        }
    }

    public class Image
    {
        internal readonly string Id;
        internal Image(string id) { Id = id; }

        public Picture CreatePicture(int height, int width) => new Picture { ImageId = Id, Height = height, Width = width };
    }

    public class Picture
    {
        internal string ImageId;
        public int Height { get; set; }
        public int Width { get; set; }

        internal const string Inline =
            "<w:drawing xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><wp:inline xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\">" +
            "<wp:extent cx=\"{0}\" cy=\"{1}\"/><wp:docPr id=\"1\" name=\"Picture\"/><a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">" +
            "<a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
            "<pic:nvPicPr><pic:cNvPr id=\"0\" name=\"image.jpg\"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=\"{2}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"/>" +
            "<a:stretch><a:fillRect/></a:stretch></pic:blipFill><pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{0}\" cy=\"{1}\"/></a:xfrm><a:prstGeom prst=\"rect\"/></pic:spPr>" +
            "</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing>";
    }
}
