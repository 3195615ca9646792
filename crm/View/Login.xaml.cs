using System;
using System.Windows;
using Quaratra.Model;
using Quaratra.Properties;
using Quaratra.Tools;

namespace Quaratra.View
{
    /// <summary>
    /// Checks a login and password against table users (CheckLogin, MD5 of the password) and
    /// raises GetToken with the login; closed without that, it raises GetToken with "".
    /// </summary>
    public partial class Login : Window
    {
        private bool _done;

        public event EventHandler<string> GetToken;

        public Login()
        {
            InitializeComponent();
            Closed += (s, e) => { if (!_done) GetToken?.Invoke(this, ""); };
        }

        private void LoginClick(object sender, RoutedEventArgs e)
        {
            if (new QuaratraRepository().CheckLogin(LoginBox.Text, Functions.CalculateMD5Hash(PasswordBox.Password)) == null)
            {
                MessageBox.Show("Неверный логин или пароль", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            _done = true;
            Settings.Default.CurrentUser = LoginBox.Text;
            Settings.Default.Save();
            Close();
            GetToken?.Invoke(this, LoginBox.Text);
        }
    }
}
