/*
 * Collects scanned pages as JPEG files in a files folder and merges them into one PDF. ScanMany
 * asks the user sheet by sheet whether to scan another page and saves each page as
 * files\imageN.jpg. It then writes a PDF holding every image in one column and returns its path,
 * which is the first image's name with .pdf. ScanPages instead takes pages from AdfScan through
 * its events and saves them under a per-session prefix. Both scan routes first delete files in the
 * folder created more than an hour ago.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Quaratra.Tools.Scanner2
{
    public class MultiScan
    {
        private List<string> _scn;
        private int _index;
        private string _sessionIndex;
        private AdfScan _scanner;

        public string ScanMany()
        {
            var scanned = ScanPagesByOne();
            for (var i = 0; i < scanned.Length; i++)
                scanned[i] = scanned[i].Replace(".jpg", ".pdf");
            // The PDF takes the first page's name. On an empty list, First throws
            // InvalidOperationException, which reaches the caller.
            var f = scanned.First();
            JpgToPdf(scanned);
            return f;
        }

        private void JpgToPdf(string[] files)
        {
            try
            {
                var doc = new Document();
                // Written to files[0], e.g. files\image0.pdf, while each source JPEG is found by
                // swapping the extension back.
                var stream = new FileStream(files[0], FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                PdfWriter.GetInstance(doc, stream);
                doc.Open();
                var table = new PdfPTable(1);

                foreach (var f in files)
                {
                    var stf =
                        new FileStream(f.Replace(".pdf", ".jpg"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                    // The true argument fits the image to its cell, so every page becomes one
                    // full-width row of the single-column table.
                    var td = new PdfPCell(iTextSharp.text.Image.GetInstance(stf), true);
                    table.AddCell(td);
                }
                doc.Add(table);
                doc.Close();
            }
            catch (Exception ex)
            {
                // Errors are only shown, so ScanMany still returns the PDF path even when the file
                // was not produced.
                MessageBox.Show(ex.Message + " in JpgToPdf()");
            }
        }

        private string[] ScanPages(bool multipage)
        {
            try
            {
                ClearStorage();
                _scn = new List<string>();
                // make scanner object
                _scanner = new AdfScan();
                _scanner.Scanning += ScannerScanning;
                _scanner.ScanComplete += ScannerScanComplete;

                // Prefixes this session's file names so that pages from different ScanPages runs
                // do not collide.
                _sessionIndex = System.DateTime.Now.Ticks.ToString().Substring(14);
                _index = 0;
                _scanner.Scan(multipage);
                // Scan raises Scanning before it returns, so the list is complete here.
                return _scn.ToArray();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in ScanPages: " + ex.Message);
                return null;
            }
        }

        private string[] ScanPagesByOne()
        {
            ClearStorage();
            var res = new List<string>();
            var index = 0;
            do
            {
                Bitmap bmp;
                var f = Functions.GetScan();
                if (f != null)
                {
                    // Numbering restarts at zero each run, so earlier files with the same name are
                    // overwritten. A null scan neither saves nor advances the index, but the user
                    // is still asked whether to repeat.
                    var fName = string.Format("files\\image{0}.jpg", index);
                    index++;
                    bmp = f;
                    bmp.Save(fName, ImageFormat.Jpeg);
                    res.Add(fName);
                }
            } while (RequestRepeat());
            return res.ToArray();
        }

        private bool RequestRepeat()
        {
            return MessageBox.Show("Сканировать еще один лист?", "что дальше?",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        private static void ClearStorage()
        {
            // make sure we have a directory to save into
            if (!Directory.Exists("files"))
                Directory.CreateDirectory("files");
            // delete all files older than one hour
            var d1 = from file in Directory.GetFiles("files")
                select new {file, time = File.GetCreationTime(file)};
            // Keeps only files created more than one hour before now; TimeSpan(0, 1, 0, 0) is zero
            // days and one hour.
            var d2 = from b in d1
                where (DateTime.Now - b.time) > new TimeSpan(0, 1, 0, 0)
                select b.file;
            foreach (var f in d2)
            {
                File.Delete(f);
            }
        }

        /// <summary>
        /// Detaching both handlers stops this AdfScan from calling back into this instance after
        /// its scan ends.
        /// </summary>
        private void ScannerScanComplete(object sender, EventArgs e)
        {
            // cleanup
            _scanner.Scanning -= ScannerScanning;
            _scanner.ScanComplete -= ScannerScanComplete;
        }

        private void ScannerScanning(object sender, WiaImageEventArgs e)
        {
            // add scanned file name to list
            var fname = string.Format("files\\{0}image{1}.jpg", _sessionIndex, _index);
            // Named before saving: session prefix 1234 and page 0 give files\1234image0.jpg.
            _scn.Add(fname);
            // save jpg to file
            e.ScannedImage.Save(fname, ImageFormat.Jpeg);
            _index++;
        }
    }

    public class ScanResult
    {
        public string FileSend { get; set; }
        public string Header { get; set; }
    }
}
