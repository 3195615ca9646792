/*
 * Fills Word templates with the values held in the string properties and sends the result to
 * DocPrinter. Each Create method loads a template from the working directory, replaces %…%
 * placeholders with DocX.ReplaceText, then saves to 1.docx and prints it, so every run overwrites
 * the previous output. PrintImage instead builds a new document around a bitmap. The three Create
 * methods catch any exception and show a message box, while PrintImage lets exceptions reach its
 * caller.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using Novacode;
using Quaratra.View;

namespace Quaratra.Tools
{
	public class DocProcessor
	{
		public string Ip { get; set; }
		public string InFace { get; set; }
		public string Ogrn { get; set; }
		public string Inn { get; set; }
		public string Phone { get; set; }
		public string Address { get; set; }
		public string Email { get; set; }
		public string BankName { get; set; }
		public string BankBik { get; set; }
		public string BankCorrAccaunt { get; set; }
		public string BankAccaunt { get; set; }
		public string Passport { get; set; }
		public string Post { get; set; }
		public string AddressFact { get; set; }
		public string FullName { get; set; }
		public string Kpp { get; set; }
		public string NumContract { get; set; }
		public string Manager { get; set; }
		public string Sign { get; set; }
		public string Head { get; set; }
		/// <summary>
		/// Fills %factAdr% in the contract and is separate from AddressFact, which only the right
		/// table of the letter uses; only code in this assembly can set it.
		/// </summary>
		public string FactAdr { get; internal set; }

		public void CreateContract(DateTime date)
		{
			// The same relative name is used for saving and for DocPrinter, which resolves it
			// against the current directory.
			var fileName = "1.docx";
			try
			{
				using (var document = DocX.Load("contract.docx"))
				{
					document.ReplaceText("%num%", NumContract);
					document.ReplaceText("%dateBegin%", DateNow(date));
					document.ReplaceText("%inFace%", InFace);
					document.ReplaceText("%ip%", Ip);
					document.ReplaceText("%ogrn%", Ogrn);
					document.ReplaceText("%dateEnd%", DateEnd(date));
					document.ReplaceText("%inn%", Inn);
					document.ReplaceText("%ogrn%", Ogrn);
					document.ReplaceText("%address%", Address);
					document.ReplaceText("%phone%", Functions.GetStringPhone(Phone));
					document.ReplaceText("%email%", Email);
					document.ReplaceText("%bankName%", BankName);
					document.ReplaceText("%bik%", BankBik);
					document.ReplaceText("%ks%", BankCorrAccaunt);
					document.ReplaceText("%rs%", BankAccaunt);
					document.ReplaceText("%passport%", Passport);
					document.ReplaceText("%manager%", Manager);
					document.ReplaceText("%sign%", Sign);
					document.ReplaceText("%head%", Head);
					document.ReplaceText("%factAdr%", FactAdr);
					
					document.SaveAs(fileName);

					// Loads the saved file into the DocumentsTools dialog; the contract prints
					// two-sided only when that dialog returns true.
					var t = new DocumentsTools();
					t.LoadFile(fileName);
					if (t.ShowDialog() == true)
					{
						var printer = new DocPrinter(true);
						printer.Print(fileName);
					}
				}
			}
			catch (Exception e)
			{
				MessageBox.Show("Возникла ошибка при формировании контракта: " + e.Message + "\nВероятнее всего не указаны какие-то обязательные реквизиты", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		public void CreateDiadoc()
		{
			try
			{
				using (var document = DocX.Load("diadoc.docx"))
				{
					// The header and the two table blocks are multi-line strings built from the
					// properties; today's short date and single fields follow.
					document.ReplaceText("%header%", GetDiadocHeader());
					document.ReplaceText("%leftTable%", GetLeftTable());
					document.ReplaceText("%rightTable%", GetRightTable());
					document.ReplaceText("%date%", DateTime.Today.ToShortDateString());
					document.ReplaceText("%fullName%", FullName);
					document.ReplaceText("%inn%", Inn);
					document.ReplaceText("%kpp%", Kpp.GetNonNull());
					document.ReplaceText("%address%", Address);
					document.ReplaceText("%phone%", Functions.GetStringPhone(Phone));
					document.ReplaceText("%email%", Email);
					document.ReplaceText("%post%", Post);
					document.ReplaceText("%name%", Ip);

					document.SaveAs("1.docx");
					// This letter prints with duplex off and without a confirmation dialog.
					var printer = new DocPrinter();
					printer.Print("1.docx");
				}
			}
			catch (Exception e)
			{
				MessageBox.Show("Возникла ошибка при формировании письма в ДИАДОК: " + e.Message + "\nВероятнее всего не указаны какие-то обязательные реквизиты", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		public void PrintImage(System.Drawing.Bitmap bmp)
		{
			using (var document = Novacode.DocX.Create("blank.docx", DocumentTypes.Document))
			{
				using (var stream = new MemoryStream())
				{
					// The bitmap is encoded as JPEG into memory, and the stream is rewound so
					// AddImage reads it from the start.
					bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
					stream.Seek(0, SeekOrigin.Begin);
					Novacode.Image image = document.AddImage(stream);
					var par = document.InsertParagraph("", false);
					// Width is fixed at 600 and height keeps the aspect ratio, so a 1200x800
					// bitmap gives a height of 400.
					var picture = image.CreatePicture((int)(600 * ((double)bmp.Height / bmp.Width)), 600);

					par.InsertPicture(picture, 0);

					document.SaveAs("1.docx");
					var printer = new DocPrinter(true);
					printer.Print("1.docx");
				}
			}
		}

		private string GetRightTable()
		{
			var builder = new StringBuilder();
			builder.Append("Юридический адрес:\n");
			builder.Append(Address);
			builder.Append("\n\nФактический адрес:\n");
			// A fact address shorter than 20 characters is replaced by the legal Address.
			builder.Append((AddressFact.Length < 20) ? Address : AddressFact);
			builder.Append("\nтелефон/факс: ");
			// Uses the raw Phone here, unlike the %phone% placeholders, which go through
			// Functions.GetStringPhone.
			builder.Append(Phone);
			builder.Append("\ne-mail: ");
			builder.Append(Email);
			return builder.ToString();
		}

		private string GetDiadocHeader()
		{
			return Post + " " + Ip + "\n" + Address;
		}

		private string GetLeftTable()
		{
			var builder = new StringBuilder();
			builder.Append("ОГРНИП: ");
			builder.Append(Ogrn);
			builder.Append("\n");
			builder.Append("ИНН: ");
			builder.Append(Inn);
			builder.Append("\n\nБанковские реквизиты:\n");
			builder.Append(BankName);
			builder.Append("\nБИК: ");
			builder.Append(BankBik);
			builder.Append("\nк/с ");
			builder.Append(BankCorrAccaunt);
			builder.Append("\nр/с ");
			builder.Append(BankAccaunt);

			return builder.ToString();
		}

		private static string DateEnd(DateTime date)
		{
			// Dates from January to October end in the same year; a date in November or December
			// of year Y gives 31.12 of Y+1.
			var year = (date.Month < 11) ? date.Year : date.Year + 1;
			return $"31.12.{year}";
		}

		private static string DateNow(DateTime date)
		{
			var builder = new StringBuilder();
			builder.Append("«");
			// The day is written with no leading zero, so the fifth gives «5». It is followed by
			// the month text from Functions.GetTextMonth, the four-digit year and the suffix.
			builder.Append(date.Day);
			builder.Append("» ");
			builder.Append(Functions.GetTextMonth(date.Month));
			builder.Append(" ");
			builder.Append(date.ToString("yyyy"));
			builder.Append("г.");

			return builder.ToString();
		}

		public void CreateProxy()
		{
			try
			{
				using (var document = DocX.Load("proxy.docx"))
				{
					document.ReplaceText("%date%", DateNow(DateTime.Today));
					document.ReplaceText("%inn%", Inn);
					document.ReplaceText("%ogrn", Ogrn);
					document.ReplaceText("%ip%", Ip);

					document.SaveAs("1.docx");
					// Like the Diadoc letter, the proxy prints one-sided with no dialog.
					var printer = new DocPrinter();
					printer.Print("1.docx");
				}
			}
			catch (Exception e)
			{
				MessageBox.Show("Возникла ошибка при формировании доверенности: " + e.Message + "\nВероятнее всего не указаны какие-то обязательные реквизиты", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}
	}
}
