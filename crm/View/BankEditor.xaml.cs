using System.Windows;
using Quaratra.Model;

namespace Quaratra.View
{
    /// <summary>Edits bank details; Bank holds the edits when the dialog returns true.</summary>
    public partial class BankEditor : Window
    {
        public BankDetails Bank { get; }

        public BankEditor(BankDetails bank)
        {
            Bank = bank;
            InitializeComponent();
            DataContext = bank;
        }

        private void OkClick(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
