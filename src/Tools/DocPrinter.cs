/*
 * Prints a Word document through Word automation. Print resolves the file against the current
 * directory and takes the printer from settings, or from a print dialog when that setting is
 * empty. It then starts Word with that printer active, opens the file, sets the printer's duplex
 * mode, prints and closes the document. Word is told to quit in the finally block whether or not
 * opening or printing throws. Exceptions are not caught here and reach the caller.
 */
using System;
using System.IO;
using ServiceStack;
using System.Windows;
using Microsoft.Office.Interop.Word;

namespace Quaratra.Tools
{
	public class DocPrinter
	{
		/// <summary>
		/// Set once by the constructor and false unless the caller asks otherwise; it chooses the
		/// mode value passed to SetPrinterDuplex.
		/// </summary>
		private readonly bool _duplex;
		public DocPrinter(bool duplex = false)
		{
			_duplex = duplex;
		}


		public void Print(string fileName)
		{
			// Callers pass the relative name they saved to, such as 1.docx, so the full path is
			// built from the working directory with a backslash separator.
			fileName = Directory.GetCurrentDirectory() + "\\" + fileName;
			var printerName = Properties.Settings.Default.Printer;
			if (printerName.IsNullOrEmpty())
			{
				var printDialog = new System.Windows.Forms.PrintDialog();
				// Cancelling the dialog ends the call before Word is started or any file is
				// opened.
				if (printDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					return;
				printerName = printDialog.PrinterSettings.PrinterName;

				if (printerName.IsNullOrEmpty())
				{
					MessageBox.Show("Не выбран принтер. Невозможно продолжить печать", "Ошибка",
					                MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}
			}

			Microsoft.Office.Interop.Word.Application winword = null;
			
			try
			{
				winword = new Microsoft.Office.Interop.Word.Application { ActivePrinter = printerName };
				var documents = winword.Documents;

				// The interop Open call takes every optional argument as a ref object, so each one
				// needs its own variable; Type.Missing marks it as omitted.
				object filename = fileName;
				object confirmConversions = Type.Missing;
				object readOnly = Type.Missing;
				object addToRecentFiles = Type.Missing;
				object passwordDocument = Type.Missing;
				object passwordTemplate = Type.Missing;
				object revert = Type.Missing;
				object writePasswordDocument = Type.Missing;
				object writePasswordTemplate = Type.Missing;
				object format = Type.Missing;
				object encoding = Type.Missing;
				object visible = Type.Missing;
				object openAndRepair = Type.Missing;
				object documentDirection = Type.Missing;
				object noEncodingDialog = Type.Missing;
				object xmlTransform = Type.Missing;

				var cs = (_Document)documents.Open(ref filename,
													   ref confirmConversions,
													   ref readOnly,
													   ref addToRecentFiles,
													   ref passwordDocument,
													   ref passwordTemplate,
													   ref revert,
													   ref writePasswordDocument,
													   ref writePasswordTemplate,
													   ref format,
													   ref encoding,
													   ref visible,
													   ref openAndRepair,
													   ref documentDirection,
													   ref noEncodingDialog,
													   ref xmlTransform);

				var duplexSetup = new MyDuplexSettings.DuplexSettings();
				string s;
				// Passes 2 when _duplex is set and 1 otherwise. A non-empty message in s is shown
				// to the user and the printer is set again with 1, and printing still goes ahead.
				duplexSetup.SetPrinterDuplex(printerName, (short)(_duplex ? 2 : 1), out s);
				if (s.IsNullOrEmpty() == false)
				{
					MessageBox.Show("Возникла ошибка ''" + s + "'' при попытке настроить дуплексную печать (т.е. с двух сторон)", "Ошибка",
									MessageBoxButton.OK, MessageBoxImage.Hand);
					duplexSetup.SetPrinterDuplex(printerName, (short)1, out s);
				}

				object background = Type.Missing;
				object append = Type.Missing;
				object range = Type.Missing;
				object outputFileName = Type.Missing;
				object @from = Type.Missing;
				object to = Type.Missing;
				object item = Type.Missing;
				object copies = Type.Missing;
				object pages = Type.Missing;
				object pageType = Type.Missing;
				object printToFile = Type.Missing;
				object collate = Type.Missing;
				object activePrinterMacGX = Type.Missing;
				object manualDuplexPrint = Type.Missing;
				object printZoomColumn = Type.Missing;
				object printZoomRow = Type.Missing;
				object printZoomPaperWidth = Type.Missing;
				object printZoomPaperHeight = Type.Missing;


				_Document doc = cs;

				doc.PrintOut(ref background,
									  ref append,
									  ref range,
									  ref outputFileName,
									  ref @from,
									  ref to,
									  ref item,
									  ref copies,
									  ref pages,
									  ref pageType,
									  ref printToFile,
									  ref collate,
									  ref activePrinterMacGX,
									  ref manualDuplexPrint,
									  ref printZoomColumn,
									  ref printZoomRow,
									  ref printZoomPaperWidth,
									  ref printZoomPaperHeight);
				// Close uses the same ref-object form as Open, with all of its arguments omitted.
				object saveChanges = Type.Missing;
				object originalFormat = Type.Missing;
				object routeDocument = Type.Missing;
				
				cs.Close(ref saveChanges, ref originalFormat, ref routeDocument);
			}
			finally
			{
				object saveChanges1 = Type.Missing;
				object originalFormat1 = Type.Missing;
				object routeDocument1 = Type.Missing;
				((_Application)winword).Quit(ref saveChanges1, ref originalFormat1, ref routeDocument1);
			}
		}

		public void Print(System.Drawing.Bitmap bmp)
		{
		}
	}
}
