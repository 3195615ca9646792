/*
 * Edits the PBX connection settings (phone, port, password, address), binds them to the window
 * through property-change notification, and can run a test registration with a separate SoftPhone.
 * OnLoaded fills the properties from application settings, ConnectPbx swaps in a test SoftPhone
 * built from the entered values and reports its registration result, and OkClick saves the values
 * and closes with a positive dialog result. On close, the state handler is detached and any test
 * phone is shut down.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using PhoneStation;
using Quaratra.Annotations;
using Quaratra.Properties;

namespace Quaratra.View
{
    /// <summary>
    /// Логика взаимодействия для SoftPhoneProperty.xaml
    /// </summary>
    public partial class SoftPhoneProperty : Window, INotifyPropertyChanged
    {
        private string _phone;
        private int _port;
        private string _password;
        private string _address;
        /// <summary>
        /// Starts as the phone passed in and is replaced by the test phone that ConnectPbx creates.
        /// </summary>
        private SoftPhone _softPhone;
        /// <summary>
        /// Set once ConnectPbx has created a phone here, so closing the window shuts that phone
        /// down.
        /// </summary>
        private bool _isTestPhone;

        public SoftPhoneProperty(SoftPhone softPhone)
        {
            InitializeComponent();
            // Makes the window its own binding source, so the XAML binds to Phone, Port, Password
            // and Address.
            DataContext = this;
            _softPhone = softPhone;
        }

        public string Phone
        {
            get { return _phone; }
            set
            {
                _phone = value;
                // Each setter raises PropertyChanged every time, even if the value is unchanged,
                // so bound controls refresh.
                OnPropertyChanged("Phone");
            }
        }
        public int Port
        {
            get { return _port; }
            set
            {
                _port = value;
                OnPropertyChanged("Port");
            }
        }
        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                OnPropertyChanged("Password");
            }
        }
        public string Address
        {
            get { return _address; }
            set
            {
                _address = value;
                OnPropertyChanged("Address");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // These assignments go through the setters so the bound controls show the stored
            // settings.
            Phone = Settings.Default.PbxPhone;
            Password = Settings.Default.PbxPassword;
            Address = Settings.Default.PbxAddress;
            Port = Settings.Default.PbxPort;
        }

        private void ConnectPbx(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            // Any current phone, including the one passed to the constructor, is closed before the
            // test phone replaces it.
            _softPhone?.Close();
            _softPhone = new SoftPhone
            {
                Address = Address,
                Port = Port,
                User = Phone,
                Password = Password
            };
            _isTestPhone = true;
            // The handler is attached before SoftPhoneCreate so that state changes raised during
            // creation are not missed.
            _softPhone.NewLineState += SoftPhoneOnNewLineState;
            _softPhone.SoftPhoneCreate();
            Cursor = Cursors.Arrow;
        }

        private void SoftPhoneOnNewLineState(object sender, RegStates e)
        {
            // A successful registration closes the test phone at once. Other states than
            // Registered and Error are ignored.
            switch (e)
            {
                case RegStates.Registered:
                    MessageBox.Show("Успешное подключение к АТС");
                    _softPhone.Close();
                    break;
                case RegStates.Error:
                    MessageBox.Show("Подключение не удалось");
                    break;
            }
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            Settings.Default.PbxPhone = Phone;
            Settings.Default.PbxPassword = Password;
            Settings.Default.PbxAddress = Address;
            Settings.Default.PbxPort = Port;
            // Nothing is written to the settings until OK is pressed, so a test connection alone
            // changes nothing stored.
            Settings.Default.Save();

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The handler is detached from whichever SoftPhone is current, so no further state
        /// messages reach this closed window. A test SoftPhone created here is closed as well.
        /// </summary>
        private void SoftPhonePropertyClosed(object sender, EventArgs e)
        {
            if (_softPhone != null)
            {
                _softPhone.NewLineState -= SoftPhoneOnNewLineState;
                if (_isTestPhone)
                {
                    _softPhone.Close();
                }
            }
        }
    }
}
