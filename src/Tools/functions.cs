/*
 * Static helpers used by the UI: clipboard and scanner image capture, validation of BIK, phone and
 * INN strings, and input masks that rewrite text as it is typed. They also look up Russian labels
 * for step and document IDs, set and test bit flags on ints, wrap repository calls and convert
 * images between formats. The methods share no state; each creates whatever repository, regex or
 * scanner object it needs per call. Several show WPF message boxes themselves and return null or
 * an empty string when the user declines or nothing is found.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Quaratra.Model;
using Quaratra.Model.Bik;
using Quaratra.Model.DataBaseTables;
using Quaratra.Tools.Scanner2;
using ServiceStack;
using Clipboard = System.Windows.Forms.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Timers.Timer;

namespace Quaratra.Tools
{
    public static class Functions
    {
        public static void BalloonNotify(string text, int time = 5000)
        {
            // A new tray icon is made on each call and left visible; time is the balloon timeout
            // in milliseconds.
            var nf = new System.Windows.Forms.NotifyIcon
            {
                Icon = SystemIcons.Information,
                BalloonTipText = text,
                Visible = true
            };
            nf.ShowBalloonTip(time);
        }

        /// <summary>
        ///     Проверить иформацию о буфере обмена
        /// </summary>
        public static Bitmap GetImageFromClipboard()
        {
            // Failure returns a 1x1 bitmap rather than null, so callers always get a drawable
            // Bitmap.
            if (!CheckClipboard("Bitmap"))
                return new Bitmap(1, 1);
            try
            {
                var image = System.Windows.Clipboard.GetImage();
                Bitmap bitmap;
                using (var stream = new MemoryStream())
                {
                    // The WPF BitmapSource is re-encoded as BMP into memory so that GDI+ can load
                    // it.
                    var encoder = new BmpBitmapEncoder
                    {
                        Frames =
                        {
                            BitmapFrame.Create(image)
                        }
                    };
                    encoder.Save(stream);
                    // GDI+ needs its source stream kept open, so the image is copied into a new
                    // Bitmap before the stream is disposed.
                    using (var source = new Bitmap(stream))
                        bitmap = new Bitmap(source);
                }
                return bitmap;
            }
            catch
            {
                return new Bitmap(1, 1);
            }
        }

        public static bool CheckClipboard(string t)
        {
            // Only the type name "Bitmap" is understood; any other t returns false.
            return (t == "Bitmap" && System.Windows.Clipboard.ContainsImage());
        }

        public static bool CheckValidBik(string bik)
        {
            // Exactly nine digits starting with 04, e.g. 041234567.
            var r = new Regex(@"^[0][4]\d{7}$");
            return r.IsMatch(bik);
        }

        public static bool CheckValidPhone(string phone)
        {
            // Exactly 16 characters in the form +7(912)345-67-89, the shape EditPhone produces.
            var r = new Regex(@"^[+][7][(]\d{3}[)]\d{3}[-]\d{2}[-]\d{2}$");
            return r.IsMatch(phone);
        }

        public static bool CheckValidInn(string inn)
        {
            if (inn.IsNullOrEmpty()) return false;
            if ((inn.Length != 10) && (inn.Length != 12)) return false;
            var r10 = new Regex(@"^\d{10}$");
            var r12 = new Regex(@"^\d{12}$");
            // After these checks every character is a digit, so the conversion below cannot fail.
            if (!r10.IsMatch(inn) && !r12.IsMatch(inn)) return false;
            // Проверяем контрольные цифры
            int[] coef12 = {3, 7, 2, 4, 10, 3, 5, 9, 4, 6, 8};

            var factor = new int[inn.Length];
            for (var i = 0; i < factor.Length; i++)
                factor[i] = Convert.ToInt32(inn[i].ToString());

            // d picks both the check digits and the weight offset. Because the loop bound is 2 +
            // d/2, 12 digits run i=0 and i=1, while 10 digits run only i=2.
            var d = 0;
            if (inn.Length == 10) d = 2;
            for (var i = d; i < 2 + d/2; i++)
            {
                var j = 0;
                var n = 0;
                // Weights start at coef12[i] and walk the leading digits, so the weighted run
                // shrinks as i grows: 11 digits for i=0, 10 for i=1, 9 for i=2.
                for (var k = i; k < coef12.Length; k++)
                {
                    n += coef12[k]*factor[j++];
                }
                n %= 11;
                // A remainder of 10 becomes 0. For 1234567894, the weights 2,4,10,3,5,9,4,6,8 give
                // 279, and 279 % 11 = 4 matches the last digit.
                if (n > 9) n %= 10;
                // Checks digit 11, 10 or 9 for i = 0, 1 or 2.
                if (n != factor[11 - i])
                    return false;
            }
            return true;
        }

        public static string GetShortName(string name)
        {
            // A null name throws here at Trim.
            if (name.Trim().IsNullOrEmpty())
                return "";
            // разбиваем строку на три слова
            string[] parts = name.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            // Only a three-word name is shortened: "Aaa Bbb Ccc" gives "Aaa B. C.". Any other word
            // count returns the input untouched, spaces included.
            if (parts.Length == 3)
            {
                // вставляем точки
                string result = parts[0];
                for (int i = 1; i < parts.Length; i++)
                {
                    result += " " + parts[i][0] + ".";
                }
                return result;
            }
            return name;
        }

        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = MD5.Create();
            // Encoding.ASCII turns each non-ASCII character, such as Cyrillic, into '?' before
            // hashing.
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            foreach (byte t in hash)
            {
                // Two uppercase hex digits per byte, giving a 32-character string.
                sb.Append(t.ToString("X2"));
            }
            return sb.ToString();
        }

        public static async Task<BankDetails> CheckBik(string bik)
        {
            var rep = new BankRepository();
            BankDetailResponse detail = await rep.CheckBik(bik);
            if (detail == null)
            {
                MessageBox.Show("Бака с БИК " + bik + " не найдено.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
            // A found bank is used only if the user agrees. Otherwise null is returned, the same
            // as when nothing was found, so callers cannot tell the two cases apart.
            if (MessageBox.Show("Этот БИК соответствует банку " + detail.name +
                                "\nЗаполнить форму реквизитами этого банка?",
                "БИК", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The account is left empty for the user to fill in; the rest comes from the
                // lookup.
                var bank = new BankDetails
                {
                    Bik = detail.bik,
                    Name = detail.name,
                    CorrAccaunt = detail.ks,
                    Accaunt = ""
                };
                return bank;
            }
            return null;
        }

        ///     /// Запросить данные о клиенте с БД
        public static ClientQuaratra GetClient(int index)
        {
            var rep = new QuaratraRepository();
            return rep.GetClientQuaratra(index);
        }

        public static string StepText(int stepId)
        {
            switch (stepId)
            {
                case (int) DataBaseStep.Step.GetPass:
                    return "Сканирование паспорта, лицевая";
                case (int) DataBaseStep.Step.GetReg:
                    return "Сканирование паспорта, регистрация";
                case (int) DataBaseStep.Step.GetSnils:
                    return "Сканирование СНИЛС";
                case (int) DataBaseStep.Step.ObmetoBill:
                    return "Счет ОКЭП выставлен";
                case (int) DataBaseStep.Step.ObmetoBillPayed:
                    return "Счет ОКЭП оплачен";
                case (int) DataBaseStep.Step.Diadoc:
                    return "Заявка в ДИАДОК";
                case (int) DataBaseStep.Step.DiadocSend:
                    return "Письмо в ДИАДОК отправлено";
                case (int) DataBaseStep.Step.ObmetoSend:
                    return "Отправлено заявление на ОКЭП";
                case (int) DataBaseStep.Step.ObmetoGet:
                    return "ОКЭП получена";
                case (int) DataBaseStep.Step.Contract:
                    return "Договор подписан";
                // Unknown step IDs give an empty string.
                default:
                    return "";
            }
        }

        public static int DocumentIndexToStep(int index)
        {
            switch (index)
            {
                case (int) DataBaseDocument.DocumentType.Pas:
                    return (int) DataBaseStep.Step.GetPass;
                case (int) DataBaseDocument.DocumentType.Reg:
                    return (int) DataBaseStep.Step.GetReg;
                case (int) DataBaseDocument.DocumentType.Snils:
                    return (int) DataBaseStep.Step.GetSnils;
                case (int) DataBaseDocument.DocumentType.Contract:
                    return (int) DataBaseStep.Step.Contract;
                case (int) DataBaseDocument.DocumentType.Query:
                    return (int) DataBaseStep.Step.Diadoc;
                // Document types without a matching step, such as Inn, Ogrn and Bank, map to -1.
                default:
                    return -1;
            }
        }

        public static int SetBit(this int dig, int position, bool value = true)
        {
            // 2^position as an int: position 3 gives 8.
            var count = (int) Math.Pow(2, position);
            // Setting ORs the bit in: SetBit(4, 1) gives 4 | 2 = 6.
            if (value)
                return dig | (count);
            // Clearing ANDs with 1023 minus the bit: SetBit(6, 1, false) gives 1023 - 2 = 1021,
            // and 6 & 1021 = 4.
            count = (1023 - count);
            return dig & count;
        }

        public static bool CheckBit(this int dig, int position)
        {
            var count = (int) Math.Pow(2, position);
            // Any nonzero AND counts as set: CheckBit(6, 2) is true and CheckBit(6, 0) is false.
            return ((dig & count) > 0);
        }

        public static string DocumentText(int documentId)
        {
            switch (documentId)
            {
                case (int) DataBaseDocument.DocumentType.Inn:
                    return "ИНН";
                case (int) DataBaseDocument.DocumentType.Ogrn:
                    return "ОГРН";
                case (int) DataBaseDocument.DocumentType.Snils:
                    return "СНИЛС";
                case (int) DataBaseDocument.DocumentType.Pas:
                    return "Паспорт, лицевая сторона";
                case (int) DataBaseDocument.DocumentType.Reg:
                    return "Паспорт, регистрация";
                case (int) DataBaseDocument.DocumentType.Contract:
                    return "Договор";
                case (int) DataBaseDocument.DocumentType.Query:
                    return "Заявка в ДИАДОК";
                case (int) DataBaseDocument.DocumentType.Bank:
                    return "Реквизиты банка";
                default:
                    return "";
            }
        }

        public static int GetLegalFormIndex(string form)
        {
            var t = new LegalForms();
            return t.GetLegalForm(form);
        }

        public static string GetLegalFormText(int form)
        {
            var t = new LegalForms();
            return t.GetLegalForm(form).FullName;
        }

        ///     +7(999)999-99-99-----------индекс[16]
        public static string GetPhone(string phoneNew)
        {
            // Strips the first three characters (the "+7(" prefix) and the separators, so
            // "+7(912)345-67-89" gives "9123456789". A non-empty string shorter than three
            // characters throws.
            if (phoneNew.IsNullOrEmpty())
                return "";
            return phoneNew.Remove(0, 3).Replace(")", "").Replace("-", "");
        }

        ///     Строка номера
        public static string GetStringPhone(string phone)
        {
            // Null gives empty, and anything under ten characters is returned as is. Otherwise the
            // digits are grouped back, "9123456789" giving "+7(912)345-67-89", with everything
            // from the ninth character on landing in the last group.
            if (phone == null || phone.Length < 10) return phone ?? "";
            return "+7(" + phone.Substring(0, 3) +
                   ")" + phone.Substring(3, 3) + "-" + phone.Substring(6, 2) + "-" + phone.Substring(8);
        }

        /// <summary>
        ///     Допускаемый ввод номера формата ___9(999)999-99-99___________________ 0123456789012345
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string EditPhone(string text)
        {
            if (text.IsNullOrEmpty()) return "";
            // A '+' anywhere but the start cuts the text before it.
            if (text.IndexOf('+') > 0)
                text = text.Substring(0, text.IndexOf('+'));
            // A three-character "+d7", e.g. "+57", is reduced to the digit "5", which the loop
            // below rebuilds into "+7(5".
            if (text.Length == 3 && text[0] == '+' && text[2] == '7')
                text = text[1].ToString();
            // Every fix sets i to -1, so the scan restarts at 0 on the changed string. Positions
            // 0, 1, 2, 6, 10 and 13 must hold + 7 ( ) - -, and the other slots up to 15 must be
            // digits. For example, "9123456789" becomes "+7(912)345-67-89" one insertion at a
            // time.
            for (var i = 0; i < text.Length; i++)
            {
                if (i == 0 && text[i] != '+')
                {
                    text = "+" + text;
                    i = -1;
                }
                else if (i == 1 && text[i] != '7')
                {
                    text = text.Insert(i, "7");
                    i = -1;
                }
                else if (i == 2 && text[i] != '(')
                {
                    text = text.Insert(i, "(");
                    i = -1;
                }
                else if (i == 6 && text[i] != ')')
                {
                    text = text.Insert(i, ")");
                    i = -1;
                }
                else if (i == 10 && text[i] != '-')
                {
                    text = text.Insert(i, "-");
                    i = -1;
                }
                else if (i == 13 && text[i] != '-')
                {
                    text = text.Insert(i, "-");
                    i = -1;
                }
                else if (i == 3 || i == 4 || i == 5 || i == 7 || i == 8 || i == 9 ||
                         i == 11 || i == 12 || i == 14 || i == 15)
                    if (!"0123456789".Contains(text[i].ToString()))
                    {
                        // A non-digit in a digit slot is dropped rather than replaced.
                        text = text.Remove(i, 1);
                        i = -1;
                    }
                // Text reaching index 16 is cut to the 16 characters of a full number.
                if (i > 15)
                {
                    text = text.Substring(0, 16);
                    break;
                }
            }
            return text;
        }

        public static string EditPaspNum(string text)
        {
            // Input over 11 characters is first cut to 12, the length of a full "12 34 567890".
            if (text.Length > (3) + (3) + 3 + 1 + 1) text = text.Substring(0, 12);
            for (var i = 0; i < text.Length; i++)
            {
                // Spaces are kept or inserted at index 2 and 5. Other non-digits are removed, with
                // i-- so that the shifted character is checked too: "1234567890" gives "12 34
                // 567890".
                if (i == 2 || i == 5)
                {
                    if (text[i] != ' ')
                        text = text.Insert(i, " ");
                    continue;
                }
                if (!("0123456789").Contains(text[i]))
                {
                    text = text.Remove(i, 1);
                    i--;
                }
            }
            return text;
        }

        public static string EditPaspCod(string text)
        {
            // Same scheme with one '-' at index 3, capped at 7 characters: "123456" gives
            // "123-456".
            if (text.Length > (3) + (3) + 1) text = text.Substring(0, 7);
            for (var i = 0; i < text.Length; i++)
            {
                if (i == 3)
                {
                    if (text[i] != '-')
                        text = text.Insert(i, "-");
                    continue;
                }
                if (!("0123456789").Contains(text[i]))
                {
                    text = text.Remove(i, 1);
                    i--;
                }
            }
            return text;
        }

        public static string EditDateString(string text)
        {
            // Same scheme for dd.mm.yyyy, with dots at index 2 and 5 and a cap of 10: "12345678"
            // gives "12.34.5678".
            if (text.Length > 2 + 2 + 1 + 1 + 4) text = text.Substring(0, 10);
            for (var i = 0; i < text.Length; i++)
            {
                if (i == 2 || i == 5)
                {
                    if (text[i] != '.')
                        text = text.Insert(i, ".");
                    continue;
                }
                if (!("0123456789").Contains(text[i]))
                {
                    text = text.Remove(i, 1);
                    i--;
                }
            }
            return text;
        }

        public static void ShowSaveResult(string result)
        {
            // An empty or null result means success; any other text is the database error shown to
            // the user.
            if (result.IsNullOrEmpty())
            {
                MessageBox.Show("Информация о клиенте успешно сохранена (обновлена)", "Ok",
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            MessageBox.Show("Не удалось сохранить информацию о клиенте" +
                            "\nOбращение к базе данных завершилось ошибкой:\n" + result, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static ImageSource ConvertBitmapToSource(Bitmap bitmap)
        {
            if (bitmap == null)
                return null;
            // Changes the caller's bitmap in place, turning black pixels transparent.
            bitmap.MakeTransparent(System.Drawing.Color.Black);
            var data = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);

            // Pixels are read as Bgr32 at 96 DPI whatever the bitmap's own format, from a buffer
            // of Stride × Height bytes.
            var bitmapSource = BitmapSource.Create(
                data.Width, data.Height, 96, 96, PixelFormats.Bgr32, null,
                data.Scan0, data.Stride*data.Height, data.Stride);
            bitmap.UnlockBits(data);
            return bitmapSource;
        }

        public static byte[] ImageToByte(Bitmap img)
        {
            var stream = new MemoryStream();
            // Always JPEG-encoded, whatever the bitmap's original format.
            img.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
            return stream.ToArray();
        }

        public static List<ContactType> GetContactTypes()
        {
            // Expects the ContactTypes setting as id,name pairs separated by ';':
            // "1,Phone;2,Email;" gives two items, with the empty tail skipped. A missing setting
            // throws NullReferenceException, and a non-numeric id throws FormatException.
            return (from t in ConfigurationManager.AppSettings["ContactTypes"].Split(';')
                where !t.IsNullOrEmpty()
                select t.Split(',')
                into split
                select new ContactType {Id = int.Parse(split[0]), Name = split[1]}).ToList();
        }

        public static string GetTextMonth(int month)
        {
            // Genitive month names for 1–12, as used after a day number; any other value gives an
            // empty string.
            switch (month)
            {
                case 1:
                    return "января";
                case 2:
                    return "февраля";
                case 3:
                    return "марта";
                case 4:
                    return "апреля";
                case 5:
                    return "мая";
                case 6:
                    return "июня";
                case 7:
                    return "июля";
                case 8:
                    return "августа";
                case 9:
                    return "сентября";
                case 10:
                    return "октября";
                case 11:
                    return "ноября";
                case 12:
                    return "декабря";
            }
            return "";
        }

        public static int GetNextNumContract(int clientId)
        {
            var r = new QuaratraRepository();
            var cntr = r.GetContract(clientId);
            // With no contract yet, a placeholder of Type -1 dated today is saved and read back,
            // so the returned Id is the stored one.
            if (cntr == null)
            {
                var contr = new Contract {ClientId = clientId, Date = DateTime.Today, Type = -1};
                r.Save(contr);
                cntr = r.GetContract(clientId);
            }
            return cntr.Id;
        }

        /// <summary>
        /// Сканирует 1 лист через стандартную реализацию(получение сканированного листа в виде потока)
        /// </summary>
        /// <returns></returns>
        public static Bitmap GetScan()
        {
            var s = new Scanner();
            var stream = s.MemScan();
            // Returns null when MemScan yields no stream. The stream is left open because the
            // Bitmap reads from it.
            if (stream != null)
                return new Bitmap(stream);
            return null;
        }

        public static string PlateToLatin(string value)
        {
            if (value.IsNullOrEmpty()) return "";
            // Upper-cases, then swaps Cyrillic letters that look like Latin ones: "ав123с" gives
            // "AB123C". Other characters pass through.
            return value.ToUpper().
                Replace('У', 'Y').
                Replace('Е', 'E').
                Replace('Н', 'H').
                Replace('Х', 'X').
                Replace('В', 'B').
                Replace('А', 'A').
                Replace('Р', 'P').
                Replace('О', 'O').
                Replace('С', 'C').
                Replace('Т', 'T').
                Replace('K', 'K').
                Replace('М', 'M');
        }
    }
}
