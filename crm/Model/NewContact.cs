using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Model;
using Quaratra.ViewModel;

namespace Quaratra.Model
{
    /// <summary>A lead of the "Новые контакты" tab; stored as a new_contact row (NewContactTable).</summary>
    public class NewContact : IViewItem, INotifyPropertyChanged
    {
        private bool _checkShow, _checked;
        private string _userName, _phone, _fullName;
        private Brush _bg;
        private int _id;
        private Dictionary<ScanTypes, string> _folders;

        /// <summary>A new lead's Id is set when it is first saved; its row's buttons carry it as their Tag.</summary>
        public int Id { get => _id; set { _id = value; OnPropertyChanged(); } }
        /// <summary>Phone and FullName are typed in the list: a change marks the contact for saving.</summary>
        public string Phone { get => _phone; set { _phone = value; Update = true; OnPropertyChanged(); } }
        public string FullName { get => _fullName; set { _fullName = value; Update = true; OnPropertyChanged(); } }
        public DateTime Date { get; set; }
        /// <summary>A new lead starts with no calls, for PhoneCall and LastCallWindow to read.</summary>
        public CallInfo LastCall { get; set; } = new CallInfo();
        public string Sending { get; set; }
        /// <summary>The "send" text that is stored; the same as Sending.</summary>
        public string SendText => Sending;
        public string NameIp { get; set; }
        public ContactsDocs IpRequest { get; set; }
        /// <summary>
        /// The "Получено" column: the documents whose scans SendWindow has recorded in IpRequest. Its
        /// read-only TextBox binds two-way (TextBox.Text's default), which needs a public setter; it writes nothing.
        /// </summary>
        public string Resiever
        {
            get => IpRequest == null ? "" : string.Join(", ",
                new[] { ("ИНН", IpRequest.InnScan), ("ОГРН", IpRequest.OgrnScan), ("паспорт", IpRequest.PassportFaceScan), ("прописка", IpRequest.PassportHoseScan) }
                    .Where(d => !d.Item2.IsClear()).Select(d => d.Item1));
            set { }
        }
        public bool Attantion { get; set; }
        public int Status { get; set; }
        /// <summary>Set last when SendWindow's record is taken over, so the "Получено" column is reread then.</summary>
        public Dictionary<ScanTypes, string> Folders { get => _folders; set { _folders = value; OnPropertyChanged(nameof(Resiever)); } }
        public int User { get; set; }
        public DateTime WorkDate { get; set; }
        /// <summary>Marks a contact changed since loading, to be saved by SaveUpdateNewContact.</summary>
        public bool Update { get; set; }
        public bool CheckShow { get => _checkShow; set { _checkShow = value; OnPropertyChanged(); } }
        public bool Checked { get => _checked; set { _checked = value; OnPropertyChanged(); } }
        public string UserName { get => _userName; set { _userName = value; OnPropertyChanged(); } }
        public Brush Bg { get => _bg; set { _bg = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>The documents of a lead (JSON in new_contact.ip_request).</summary>
    public class ContactsDocs
    {
        public PassportCivic Passport { get; set; } = new PassportCivic();
        public string Inn { get; set; }
        public string Ogrn { get; set; }
        public string InnScan { get; set; }
        public string OgrnScan { get; set; }
        public string PassportFaceScan { get; set; }
        public string PassportHoseScan { get; set; }
        public BankDetails Bank { get; set; } = new BankDetails();
        public Address LegalAddress { get; set; } = new Address();
        public Address FactAddress { get; set; } = new Address();
    }

    public class PassportCivic
    {
        public string SurName { get; set; }
        public string Name { get; set; }
        public string PatronName { get; set; }
        public string Number { get; set; }
        public string CodDepartmet { get; set; }
        public string Departmet { get; set; }
        public DateTime Date { get; set; }
    }

    /// <summary>A lead's scan, numbered as the client card's documents (DataBaseDocument.DocumentType).</summary>
    public enum ScanTypes
    {
        Inn = 1,
        Ogrn = 2,
        PassportFace = 4,
        PassportHose = 5,
        PaspFace = PassportFace,
        PaspHome = PassportHose
    }

    /// <summary>The calls to a lead (JSON in new_contact.last_call).</summary>
    public class CallInfo
    {
        public List<CallResult> Calls { get; set; } = new List<CallResult>();
        public Interlocutor Type { get; set; }
        public int TrucksCount { get; set; }

        public override string ToString() => Calls.Count == 0 ? "" : Calls[Calls.Count - 1].Date.ToString("dd.MM.yyyy") + " " + Calls[Calls.Count - 1].Result.ToHumanString();
    }

    public class CallResult
    {
        public DateTime Date { get; set; }
        public CallResults Result { get; set; }
        public string Comment { get; set; }
    }
}

namespace Model
{
    public enum CallResults
    {
        НЕТ,
        НетНаМесте,
        Отказ,
        Договорились,
        Denied = Отказ
    }

    public enum Interlocutor
    {
        ЛПР,
        СекретарьЛПР,
        Секретарь
    }

    public static class CallExtensions
    {
        public static string ToHumanString(this CallResults r)
        {
            switch (r)
            {
                case CallResults.НетНаМесте: return "Нет на месте";
                case CallResults.Отказ: return "Отказ";
                case CallResults.Договорились: return "Договорились";
                default: return "Нет ответа";
            }
        }

        /// <summary>A lead that agreed needs attention.</summary>
        public static bool ToAttantion(this CallResults r) => r == CallResults.Договорились;

        public static string ToHumanString(this Interlocutor i)
        {
            switch (i)
            {
                case Interlocutor.СекретарьЛПР: return "Секретарь ЛПР";
                case Interlocutor.Секретарь: return "Секретарь";
                default: return "ЛПР";
            }
        }
    }
}
