/*
 * Adds a user account from a login and password. The dialog shows the repository's error text on
 * failure, or closes with a true result.
 */
using System;
using System.Windows;
using Quaratra.Model;
using Quaratra.Model.DataBaseTables;
using Quaratra.Tools;
using ServiceStack;

namespace Quaratra.View
{
    /// <summary>Creates a users row from a login and password (stored as MD5).</summary>
    public partial class AddNewUser : Window
    {
        public AddNewUser()
        {
            InitializeComponent();
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            // The login fills both Name and ShortName. The repository returns error text, and null
            // or empty means the row was saved.
            var result = new QuaratraRepository().Save(new Users
            {
                Name = LoginBox.Text,
                ShortName = LoginBox.Text,
                Password = Functions.CalculateMD5Hash(PasswordBox.Password),
                CreationDate = DateTime.Now
            });
            if (!result.IsNullOrEmpty())
            {
                MessageBox.Show("Не удалось создать пользователя:\n" + result, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            DialogResult = true;
        }
    }
}
