/*
 * Dialog that records the outcome of a phone call to a contact. It shows the contact's name and
 * phone, lets the user pick a result and an interlocutor type with tagged radio buttons, and edits
 * a truck count and a comment through bindings to itself. Radio selections only set private
 * fields, and nothing but the truck count is written into Info before Save. Save appends a
 * timestamped call record, stores the type, computes Attantion and closes with DialogResult true.
 */
using Model;
using Quaratra.Annotations;
using Quaratra.Converters;
using Quaratra.Model;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Quaratra.View
{
    /// <summary>
    /// Логика взаимодействия для PhoneCall.xaml
    /// </summary>
    public partial class PhoneCall : Window, INotifyPropertyChanged
    {
        private string _phone, _name;
        /// <summary>
        /// Both stay at the enum's zero value if no radio button is checked before Save.
        /// </summary>
        private CallResults _result;
        private Interlocutor _type;
        /// <summary>
        /// Info and Attantion are public fields, so they can be read after the dialog closes.
        /// </summary>
        public CallInfo Info;
        public bool Attantion;
        public PhoneCall(NewContact c)
        {
            InitializeComponent();
            DataContext = this;
            _phone = c.Phone;
            _name = c.FullName;
            IpName = c.NameIp;
            ContactName.Content = _name;
            ContactPhone.Content = _phone;
            // Info must be assigned before Cars, because the Cars setter writes into
            // Info.TrucksCount.
            Info = c.LastCall;
            Cars = c.LastCall.TrucksCount.ToString();
        }

        private void CallClick(object sender, RoutedEventArgs e)
        {
            
        }

        private void EndCallClick(object sender, RoutedEventArgs e)
        {
            
        }

        private void ButtonSaveClick(object sender, RoutedEventArgs e)
        {
            Info.Calls.Add(new CallResult { Date = DateTime.Now, Result = _result, Comment = Comment });
            Info.Type = _type;
            Attantion = _result.ToAttantion();
            // DialogResult may be set only when the window was opened with ShowDialog; otherwise
            // WPF throws InvalidOperationException.
            DialogResult = true;
            Close();
        }

        private string _cars;
        public string Cars
        {
            get => _cars;
            set
            {
                int i;
                // Any text that parses as an int, negative ones included, is stored and copied
                // into Info.TrucksCount.
                if (int.TryParse(value, out i))
                {
                    _cars = value;
                    Info.TrucksCount = i;
                    OnPropertyChanged();
                }
                else
                {
                    // Other text, such as "5a" when TrucksCount is 5, re-enters the setter with
                    // "5", which parses, so the recursion stops after one level and the shown
                    // value reverts.
                    Cars = Info.TrucksCount.ToString();
                    OnPropertyChanged();
                }
            }
        }

        private string _comment;
        public string Comment
        {
            get => _comment;
            set
            {
                _comment = value;
                OnPropertyChanged();
            }
        }

        private string _ipName;
        public string IpName
        {
            get => _ipName;
            set
            {
                _ipName = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ResaltTypeChecked(object sender, RoutedEventArgs e)
        {
            var tag = ((System.Windows.Controls.RadioButton)sender).Tag;
            // Tag is matched against string constants; a non-string Tag or one outside "1" to "4"
            // leaves _result unchanged.
            switch (tag)
            {
                case "1":
                    _result = CallResults.НЕТ;
                    break;
                case "2":
                    _result = CallResults.НетНаМесте;
                    break;
                case "3":
                    _result = CallResults.Отказ;
                    break;
                case "4":
                    _result = CallResults.Договорились;
                    break;
            }
        }

        private void TypeSelect(object sender, RoutedEventArgs e)
        {
            var tag = ((System.Windows.Controls.RadioButton)sender).Tag;
            // Same scheme with "1" to "3"; any other Tag keeps the previous _type.
            switch (tag)
            {
                case "1":
                    _type = Interlocutor.ЛПР;
                    break;
                case "2":
                    _type = Interlocutor.СекретарьЛПР;
                    break;
                case "3":
                    _type = Interlocutor.Секретарь;
                    break;
            }
        }
    }
}
