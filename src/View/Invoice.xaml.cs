/*
 * Dialog that collects an invoice number and amount for one client. On OK it builds an
 * InvoiceObmeto, which the caller reads from NewInvoice after DialogResult becomes true; nothing
 * is saved here.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Quaratra.Annotations;
using Quaratra.Model.DataBaseTables;

namespace Quaratra.View
{
	/// <summary>
	/// Логика взаимодействия для Invoice.xaml
	/// </summary>
	public partial class Invoice : Window, INotifyPropertyChanged
	{
		private DateTime _dateInvoice;
		private string _summInvoice;
		private string _numInvoice;

		public Invoice()
		{
			InitializeComponent();
			DataContext = this;
		}

		/// <summary>
		/// Copied into the new invoice; it stays 0 unless it is assigned before OK is clicked.
		/// </summary>
		public int ClientId { get; set; }

		public DateTime DateInvoice
		{
			get { return _dateInvoice; }
			set
			{
				_dateInvoice = value;
				OnPropertyChanged("DateInvoice");
			}
		}
		public string SummInvoice
		{
			get { return _summInvoice; }
			set
			{
				_summInvoice = value;
				OnPropertyChanged("SummInvoice");
			}
		}
		public string NumInvoice
		{
			get { return _numInvoice; }
			set
			{
				_numInvoice = value;
				OnPropertyChanged("NumInvoice");
			}
		}

		public InvoiceObmeto NewInvoice { get; set; }


		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// SummInvoice is parsed with the current culture, so the decimal separator follows the
		/// user's locale; empty or non-numeric text is rejected here and the dialog stays open.
		/// </summary>
		private void OkClick(object sender, RoutedEventArgs e)
		{
			float amount;
			if (!float.TryParse(SummInvoice, out amount))
				return;
			// Date and DateCreate both come from the clock when OK is clicked, and DateInvoice is
			// not read; every new invoice starts with Status false.
			NewInvoice = new InvoiceObmeto()
			{
				DateCreate = DateTime.Now,
				Amount = amount,
				Number = NumInvoice,
				Status = false,
				Date = DateTime.Now.Date,
				ClientId = ClientId
			};
			// Setting DialogResult closes the dialog, so no Close call is needed.
			DialogResult = true;
		}
	}
}
