/*
 * Shows and edits a client's contact person, plus the head's name, post, INN, phone and passport
 * details, in a dialog. LoadBoxes copies these values once from the client's requisites, taking
 * the phone from the client record, into bindable properties that the XAML boxes read and write.
 * Several TextChanged handlers reformat input as it is typed through helpers in Functions and then
 * move the caret. They share one _flag to skip the change event that their own rewrite raises. OK
 * only sets DialogResult, and the edited values are not written back to the client here.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Quaratra.Annotations;
using Quaratra.Model;
using Quaratra.Tools;
using ServiceStack;

namespace Quaratra.View
{
    /// <summary>
    ///     Interaction logic for ContactsEditor.xaml
    /// </summary>
    public partial class ContactsEditor : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Guard shared by the five formatting handlers. A handler clears it before its own
        /// rewrite, so the TextChanged raised by that rewrite passes through without formatting. It
        /// starts false, so the first text change after construction in any of these boxes is not
        /// reformatted and only sets the flag.
        /// </summary>
        private bool _flag;
        private string _firmChifPaspCod;
        private string _firmChifPaspNum;
        private string _firmChifPhoneNew;

        private string _contactName;
        private string _contactSurName;

        private string _contactPatron;
        private bool _innCheck;

        private string _contactInn;

        private readonly ClientQuaratra _client;

        private string _contactPhone;

        private string _contactEmail;

        private string _contactPlate;

        private string _firmChifNameNew;

        private string _firmChifPostNew;

        private string _firmChifInnNew;

        private string _firmChifPaspWho;
        private DateTime _firmChifPaspDate;

        public ContactsEditor(ClientQuaratra client)
        {
            InitializeComponent();
            DataContext = this;
            _client = client;
            LoadBoxes();
        }

        private void LoadBoxes()
        {
            ContactSurName = _client.Requisites.SurName;
            ContactName = _client.Requisites.Name;
            ContactPatron = _client.Requisites.Patron;
            ContactInn = _client.Requisites.Inn;
            // The phone is the one field taken from Client rather than Requisites. It goes through
            // the ContactPhone setter, which normalises it.
            ContactPhone = _client.Client.Phone;
            ContactEmail = _client.Requisites.Email;
            ContactPlate = _client.Requisites.Plate;
            FirmChifNameNew = _client.Requisites.ChifName;
            FirmChifPostNew = _client.Requisites.ChifPost;
            FirmChifInnNew = _client.Requisites.ChifInn;
            FirmChifPhoneNew = _client.Requisites.ChifPhone;
            FirmChifPaspNum = _client.Requisites.PaspNum;
            FirmChifPaspWho = _client.Requisites.PaspWho;
            FirmChifPaspCod = _client.Requisites.PaspCod;
            FirmChifPaspDate = _client.Requisites.PaspDate;
        }

        public DateTime FirmChifPaspDate
        {
            get { return _firmChifPaspDate; }
            set
            {
                _firmChifPaspDate = value; 
                OnPropertyChanged(nameof(FirmChifPaspDate));
            }
        }

        public string FirmChifPaspWho
        {
            get { return _firmChifPaspWho; }
            set
            {
                _firmChifPaspWho = value; 
                OnPropertyChanged(nameof(FirmChifPaspWho));
            }
        }


        public string FirmChifInnNew
        {
            get { return _firmChifInnNew; }
            set
            {
                _firmChifInnNew = value; 
                OnPropertyChanged(nameof(FirmChifInnNew));
            }
        }

        public string FirmChifPostNew
        {
            get { return _firmChifPostNew; }
            set
            {
                _firmChifPostNew = value; 
                OnPropertyChanged(nameof(FirmChifPostNew));
            }
        }

        public string FirmChifNameNew
        {
            get { return _firmChifNameNew; }
            set
            {
                _firmChifNameNew = value; 
                OnPropertyChanged(nameof(FirmChifNameNew));
            }
        }

        public string ContactPlate
        {
            get { return _contactPlate; }
            set
            {
                _contactPlate = value; 
                OnPropertyChanged(nameof(ContactPlate));
            }
        }

        public string ContactEmail
        {
            get { return _contactEmail; }
            set
            {
                _contactEmail = value; 
                OnPropertyChanged(nameof(ContactEmail));
            }
        }

        public string ContactPhone
        {
            get { return _contactPhone; }
            set
            {
                // Every assignment, including the one in LoadBoxes, passes through EditPhone, so
                // the stored value is always in that helper's format.
                _contactPhone = Functions.EditPhone(value); 
                OnPropertyChanged(nameof(ContactPhone));
            }
        }

        private void FirmChifPaspCodTextChanged(object sender, TextChangedEventArgs e)
        {
            var box = sender as TextBox;
            if (box != null)
            {
                if (_flag)
                {
                    _flag = false;
                    // Caret position and length are read before the rewrite so the caret can be
                    // shifted by the number of characters the helper added or removed. For
                    // example, with caret 3 in "123" and a four-character result, the caret moves
                    // to 4.
                    var start = box.SelectionStart;
                    var length = box.Text.Length;
                    // The bound box is updated from this property, which raises TextChanged again.
                    // With _flag false, that nested call only re-arms the flag.
                    FirmChifPaspCod = Functions.EditPaspCod(box.Text);
                    box.SelectionStart = start + box.Text.Length - length;
                    // For texts shorter than five characters the caret is put at the end instead.
                    if (box.Text.Length < 5)
                    {
                        box.SelectionStart = box.Text.Length;
                    }
                }
            }
            // Re-armed whether or not a rewrite happened, including when the sender is not a
            // TextBox.
            _flag = true;
        }

        public string FirmChifPaspCod
        {
            get { return _firmChifPaspCod; }
            set
            {
                _firmChifPaspCod = value;
                OnPropertyChanged(nameof(FirmChifPaspCod));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Same scheme as FirmChifPaspCodTextChanged, using EditPaspNum.
        /// </summary>
        private void FirmChifPaspNumBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            var box = sender as TextBox;
            if (box != null)
            {
                if (_flag)
                {
                    _flag = false;
                    var start = box.SelectionStart;
                    var length = box.Text.Length;
                    FirmChifPaspNum = Functions.EditPaspNum(box.Text);
                    box.SelectionStart = start + box.Text.Length - length;
                    if (box.Text.Length < 5)
                    {
                        box.SelectionStart = box.Text.Length;
                    }
                }
            }
            _flag = true;
        }

        public string FirmChifPaspNum
        {
            get { return _firmChifPaspNum; }
            set
            {
                _firmChifPaspNum = value;
                OnPropertyChanged(nameof(FirmChifPaspNum));
            }
        }

        /// <summary>
        /// Same scheme using EditPhone. The FirmChifPhoneNew setter then applies EditPhone again to
        /// the already formatted value.
        /// </summary>
        private void FirmChifPhoneBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            var box = sender as TextBox;
            if (box != null)
            {
                if (_flag)
                {
                    _flag = false;
                    var start = box.SelectionStart;
                    var length = box.Text.Length;
                    FirmChifPhoneNew = Functions.EditPhone(box.Text);
                    box.SelectionStart = start + box.Text.Length - length;
                    if (box.Text.Length < 5)
                    {
                        box.SelectionStart = box.Text.Length;
                    }
                }
            }
            _flag = true;
        }

        public string FirmChifPhoneNew
        {
            get { return _firmChifPhoneNew; }
            set
            {
                // As with ContactPhone, every assignment is normalised by EditPhone.
                _firmChifPhoneNew = Functions.EditPhone(value);
                OnPropertyChanged(nameof(FirmChifPhoneNew));
            }
        }

        public string ContactName
        {
            get { return _contactName; }
            set
            {
                _contactName = value;
                OnPropertyChanged(nameof(ContactName));
            }
        }

        public string ContactSurName
        {
            get { return _contactSurName; }
            set
            {
                _contactSurName = value;
                OnPropertyChanged(nameof(ContactSurName));
            }
        }

        public string ContactPatron
        {
            get { return _contactPatron; }
            set
            {
                _contactPatron = value;
                OnPropertyChanged(nameof(ContactPatron));
            }
        }

        /// <summary>
        /// True when ContactInn passes Functions.CheckValidInn. It is refreshed on each change in
        /// the INN box.
        /// </summary>
        public bool Innheck
        {
            get { return _innCheck; }
            set
            {
                _innCheck = value; 
                OnPropertyChanged(nameof(Innheck));
            }
        }

        private void InnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Checks the property rather than the box text, so the result reflects whatever the
            // binding has pushed to ContactInn at the moment this runs.
            Innheck = Functions.CheckValidInn(ContactInn);
        }

        public string ContactInn
        {
            get { return _contactInn; }
            set
            {
                _contactInn = value;
                OnPropertyChanged(nameof(ContactInn));
            }
        }

        /// <summary>
        /// Same scheme as the other phone handler, for the contact phone.
        /// </summary>
        private void PhoneTextChanged(object sender, TextChangedEventArgs e)
        {
            var box = sender as TextBox;
            if (box != null)
            {
                if (_flag)
                {
                    _flag = false;
                    var start = box.SelectionStart;
                    var length = box.Text.Length;
                    ContactPhone = Functions.EditPhone(box.Text);
                    box.SelectionStart = start + box.Text.Length - length;
                    if (box.Text.Length < 5)
                    {
                        box.SelectionStart = box.Text.Length;
                    }
                }
            }
            _flag = true;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog. Nothing is copied into
            // _client, so the edited values remain only in this window's properties.
            DialogResult = true;
        }

        private void PaspCodBoxLostFocus(object sender, RoutedEventArgs e)
        {
            // A new repository is created on every focus loss to look up the name for the entered
            // code.
            var repository = new QuaratraRepository();
            var name = repository.GetFmsName(TextBoxCod.Text);
            // An empty result keeps the current FirmChifPaspWho. Any other result replaces it,
            // even text typed by hand.
            if (name.Equals(string.Empty))
            {
                return;
            }
            FirmChifPaspWho = name;
        }

        private void PaspDateBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            var box = sender as TextBox;
            if (box != null)
            {
                if (_flag)
                {
                    _flag = false;
                    var start = box.SelectionStart;
                    var length = box.Text.Length;
                    // Unlike the other handlers, this writes the box directly instead of a bound
                    // property. The assignment raises the nested TextChanged, which finds _flag
                    // false.
                    box.Text = Functions.EditDateString(box.Text);
                    // On an empty result the method returns before re-arming _flag. The next text
                    // change in any of the five boxes is then not reformatted and only sets the
                    // flag again.
                    if (box.Text.IsNullOrEmpty())
                    {
                        return;
                    }
                    box.SelectionStart = start + box.Text.Length - length;
                    if (box.Text.Length < 5)
                    {
                        box.SelectionStart = box.Text.Length;
                    }
                }
            }
            _flag = true;
        }
    }
}
