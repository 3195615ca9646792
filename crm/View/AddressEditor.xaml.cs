using System.Windows;
using Quaratra.Model;

namespace Quaratra.View
{
    /// <summary>Edits an address; Address holds the edits when the dialog returns true.</summary>
    public partial class AddressEditor : Window
    {
        public Address Address { get; }

        public AddressEditor(Address address)
        {
            Address = address;
            InitializeComponent();
            DataContext = address;
        }

        private void OkClick(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
