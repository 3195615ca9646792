/*
 * Provides the support contact helpers and the data model for support requests. SupportDraft
 * normalises and validates a subject and message, and keeps one request id for as long as that
 * text stays the same. SupportTicket parses a server reply under the same limits, so the form can
 * check that the saved text matches what was sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Linq;

namespace Quaratra
{
    internal static class SupportContact
    {
        internal const string Email = "support@quaratra.example";

        /// <summary>
        /// Opens the default mail handler with a pre-filled, escaped subject. If the shell launch
        /// throws, the address is shown in a message box instead.
        /// </summary>
        internal static void OpenEmail(IWin32Window owner)
        {
            try
            {
                Process.Start(new ProcessStartInfo(
                    "mailto:" + Email + "?subject=" +
                    Uri.EscapeDataString("Поддержка Потока")) { UseShellExecute = true });
            }
            catch
            {
                Theme.ShowMessage(owner, "Напишите нам: " + Email, "Поддержка Потока");
            }
        }

        internal static LinkLabel Link(int x, int y, int width)
        {
            LinkLabel link = new LinkLabel();
            link.Text = Email;
            link.AccessibleName = "Почта поддержки: " + Email;
            link.Location = new Point(x, y);
            link.Size = new Size(width, 24);
            link.Font = new Font("Segoe UI", 9f);
            link.BackColor = Color.Transparent;
            link.LinkColor = Theme.Accent;
            link.ActiveLinkColor = Color.White;
            link.VisitedLinkColor = Theme.Accent;
            // FindForm resolves the owner at click time, so the link can be created before it is
            // placed on a form.
            link.LinkClicked += delegate { OpenEmail(link.FindForm()); };
            return link;
        }
    }

    internal sealed class SupportDraft
    {
        internal string RequestId { get; private set; }
        private string subject;
        private string message;

        /// <summary>
        /// Line endings are folded to \n and both parts trimmed before validation, so "Hello\r\n"
        /// and "Hello" give the same draft. The request id is reused while subject and message are
        /// unchanged, so resending after a failure sends the same id. Editing either one, or
        /// calling Clear, produces a new id.
        /// </summary>
        internal object Payload(string title, string text)
        {
            title = (title ?? "").Trim();
            text = (text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            Validate(title, text);
            if (RequestId == null || subject != title || message != text)
            {
                RequestId = Guid.NewGuid().ToString("D");
                subject = title;
                message = text;
            }
            return new {
                requestId = RequestId, subject = subject,
                message = message, platform = "windows", appVersion = "0.5.28"
            };
        }

        /// <summary>
        /// Throws ArgumentException unless the subject is 3–120 characters with no control
        /// characters. The message must be 10–2000 characters, and its only allowed control
        /// characters are CR, LF and tab.
        /// </summary>
        internal static void Validate(string title, string text)
        {
            if (title.Length < 3 || title.Length > 120 ||
                title.Any(char.IsControl)) {
                throw new ArgumentException(
                    "Тема — от 3 до 120 символов, в одну строку.");
            }
            if (text.Length < 10 || text.Length > 2000 ||
                text.Any(c => char.IsControl(c) && c != '\r' &&
                    c != '\n' && c != '\t')) {
                throw new ArgumentException("Сообщение — от 10 до 2000 символов.");
            }
        }

        /// <summary>
        /// Compares against the normalised text stored by the last Payload call, not against
        /// whatever the caller currently holds.
        /// </summary>
        internal bool Matches(SupportTicket ticket)
        {
            return ticket != null && ticket.Subject == subject && ticket.Message == message;
        }

        internal void Clear() { RequestId = subject = message = null; }
    }

    internal sealed class SupportTicket
    {
        internal string Id, Subject, Message, Status, CreatedAt;
        internal int Number;
        /// <summary>
        /// Rejects a reply unless the id is a hyphenated GUID, the status is exactly open or
        /// closed, and createdAt parses with the invariant culture. The subject and message then go
        /// through the draft's Validate, which throws ArgumentException for text outside its
        /// limits.
        /// </summary>
        internal static SupportTicket Read(IDictionary<string, object> data)
        {
            if (data == null) {
                throw new InvalidOperationException(
                    "Сервер не подтвердил обращение.");
            }
            Guid id;
            string rawId = AccountApi.Text(data, "id");
            string subject = AccountApi.Text(data, "subject");
            string message = AccountApi.Text(data, "message");
            string status = AccountApi.Text(data, "status");
            string rawDate = AccountApi.Text(data, "createdAt");
            DateTimeOffset date;
            if (!Guid.TryParseExact(rawId, "D", out id) ||
                status != "open" && status != "closed" ||
                !DateTimeOffset.TryParse(rawDate,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out date)) {
                throw new InvalidOperationException("Некорректный ответ поддержки.");
            }
            SupportDraft.Validate(subject, message);
            // CreatedAt keeps only display text in local time in the dd.MM.yyyy HH:mm pattern, not
            // the parsed timestamp.
            return new SupportTicket {
                Id = id.ToString("D"),
                Number = AccountFeatures.Number(data, "number", 1, int.MaxValue),
                Subject = subject, Message = message, Status = status,
                CreatedAt = date.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            };
        }

        internal string StatusText
        {
            get { return Status == "closed" ? "Закрыто" : "Открыто"; }
        }

        /// <summary>
        /// The ticket list box displays each item through this text.
        /// </summary>
        public override string ToString()
        {
            return "№ " + Number + " · " + StatusText + " · " + Subject;
        }
    }

}
