/*
 * Lists the phone window's history numbers. Choosing one stores it in SelectPhone and closes the
 * dialog with a true result.
 */
using System.Windows;

namespace Quaratra.View
{
    /// <summary>Picks a number from the phone window's call history.</summary>
    public partial class CallHisrory : Window
    {
        public string SelectPhone { get; private set; }

        public CallHisrory(PhoneWindow phone)
        {
            InitializeComponent();
            HistoryList.ItemsSource = phone.History;
        }

        private void SelectClick(object sender, RoutedEventArgs e)
        {
            // With nothing selected the click does nothing and the dialog stays open.
            if (HistoryList.SelectedItem == null) return;
            SelectPhone = (string)HistoryList.SelectedItem;
            DialogResult = true;
        }
    }
}
