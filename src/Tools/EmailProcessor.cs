/*
 * Sends one message to AddressTo and a copy to the address stored under the EmailCopy app setting.
 * Both go over SMTP on port 587 with SSL, using AddressFrom and Password as credentials. The copy
 * is sent only after the first send completes. Any failure is shown in a message box instead of
 * faulting the returned task.
 */
using System;
using System.IO;
using ServiceStack;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading.Tasks;
using System.Windows;

namespace Quaratra.Tools
{
	public class EmailProcessor
	{
		public string AddressTo { get; set; }
		public string AddressFrom { get; set; }
		public string NameFrom { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
		public Stream Content { get; set; }
		public string Password { get; set; }

		public async Task SendEmailAsync()
		{
			try
			{
				var nameFrom = new MailAddress(AddressFrom, NameFrom);
				var nameTo = new MailAddress(AddressTo);
				var copyTo = new MailAddress(System.Configuration.ConfigurationManager.AppSettings["EmailCopy"]);
				var message = new MailMessage(nameFrom, nameTo) { Subject = Subject, Body = Body.GetNonNull() };
				var messageCopy = new MailMessage(nameFrom, copyTo) { Subject = Subject, Body = Body.GetNonNull() };
				if (Content != null)
				{
					// A single attachment built from Content and typed as JPEG is added to both
					// messages.
					var attachment = new Attachment(Content, new ContentType("image/jpeg"));
					message.Attachments.Add(attachment);
					messageCopy.Attachments.Add(attachment);
				}

				var smtp = new SmtpClient("smtp.yandex.ru", 587) { Credentials = new NetworkCredential(AddressFrom, Password), EnableSsl = true };
				await smtp.SendMailAsync(message);
				await smtp.SendMailAsync(messageCopy);
				MessageBox.Show("Письмо в адрес " + AddressTo + " отправлено", "Ок", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
			catch (Exception e)
			{
				MessageBox.Show("При попытке отправить письмо возникла ошибка " + e.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}
	}
}
