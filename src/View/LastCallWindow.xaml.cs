/*
 * Shows a read-only summary of a contact's last call record: the call history as text, the call
 * type, the truck count and the contact's attention flag. One button closes it with DialogResult
 * true.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using Model;
using Quaratra.Annotations;
using Quaratra.Model;
using Quaratra.ViewModel;

namespace Quaratra.View
{
    /// <summary>
    /// Логика взаимодействия для LastCallWindow.xaml
    /// </summary>
	public partial class LastCallWindow : Window, INotifyPropertyChanged
	{
		public bool Result = false;
	    private bool _att;
	    public LastCallWindow(NewContact contact)
	    {
	        InitializeComponent();
			DataContext = this;
            StringBuilder sb = new StringBuilder();
            foreach (var call in contact.LastCall.Calls)
            {
                // Builds one line per call: the date in dd.MM.yyyy HH:mm format, ": ", the
                // readable result, then " => " and the comment only when IsClear reports it
                // non-empty.
                sb.Append(call.Date.ToString("dd.MM.yyyy HH:mm") + ": " + call.Result.ToHumanString() + (call.Comment.IsClear() ? "" : " => " + call.Comment) + "\n");
            }
            
            MainText.Text = sb.ToString();
	        TypeLabel.Content = contact.LastCall.Type.ToHumanString();
	        TrucksCount.Content = contact.LastCall.TrucksCount;
	        // Set through the property so the bound view receives PropertyChanged, since
	        // DataContext is already assigned.
	        Attantion = contact.Attantion;
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

	    public bool Attantion
	    {
	        get { return _att; }
	        set
	        {
	            _att = value;
	            OnPropertyChanged("Attantion");
	        }
	    }

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		private void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
