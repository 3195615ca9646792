/*
 * Defines the row models the list tabs bind to, plus the vehicle kind enum. Rows that implement
 * IViewItem expose a writable background brush, so shared striping code can colour them.
 * ClientViewItem also raises change notifications so edits reach the grid, while the other row
 * classes are plain data with no notification.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Quaratra.ViewModel
{
    /// <summary>A row whose background PaintLines stripes.</summary>
    public interface IViewItem
    {
        /// <summary>
        /// The setter is part of the contract because the stripe colour is assigned to the row from
        /// outside.
        /// </summary>
        Brush Bg { get; set; }
    }

    /// <summary>A row of the "Список" tab.</summary>
    public class ClientViewItem : IViewItem, INotifyPropertyChanged
    {
        private string _firm, _name, _phone, _contract;
        private DateTime _contractSigned, _dateMailSend, _dateMailRecieved;
        private int _numTrucks;
        private bool _isChecked;
        private Brush _bg;

        /// <summary>
        /// Id and ClientId are kept apart and raise no notification, unlike the displayed fields.
        /// </summary>
        public int Id { get; set; }
        public int ClientId { get; set; }
        public string Firm { get => _firm; set => Set(ref _firm, value); }
        public string Name { get => _name; set => Set(ref _name, value); }
        public string Phone { get => _phone; set => Set(ref _phone, value); }
        public string Contract { get => _contract; set => Set(ref _contract, value); }
        public DateTime ContractSigned { get => _contractSigned; set => Set(ref _contractSigned, value); }
        public int NumTrucks { get => _numTrucks; set => Set(ref _numTrucks, value); }
        public DateTime DateMailSend { get => _dateMailSend; set => Set(ref _dateMailSend, value); }
        public DateTime DateMailRecieved { get => _dateMailRecieved; set => Set(ref _dateMailRecieved, value); }
        public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
        public Brush Bg { get => _bg; set => Set(ref _bg, value); }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The notification is raised on every set, even when the value is unchanged;
        /// CallerMemberName supplies the calling property's name.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>A row of the "Клиенты" tab; Index is the client id.</summary>
    public class ListItemClient
    {
        /// <summary>
        /// Holds text already formatted for display: ClientTypes passes Phone through the phone
        /// formatting and turns Date into a short date string.
        /// </summary>
        public int Index { get; set; }
        public string ListClientName { get; set; }
        public string Phone { get; set; }
        public string Inn { get; set; }
        public string Type { get; set; }
        public string Town { get; set; }
        public string Date { get; set; }
    }

    /// <summary>A row of the "Счета" tab: an unpaid OKEP invoice.</summary>
    public class ListItemInvoice
    {
        /// <summary>
        /// isPaid keeps its lower-case name, and bindings must use it exactly as written.
        /// </summary>
        public bool isPaid { get; set; }
        public double Amount { get; set; }
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public DateTime DateCreate { get; set; }
        public string InvoiceNum { get; set; }
        public string Inn { get; set; }
        public int Index { get; set; }
        public int Id { get; set; }
    }

    public class DriverForShow
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string Passport { get; set; }
        public string License { get; set; }
        public string Face { get; set; }
        public string Home { get; set; }
        public string LicFace { get; set; }
        public string LicBack { get; set; }
    }

    public class CarForShow
    {
        public int Index { get; set; }
        public string Plate { get; set; }
        public bool ShowBase { get; set; }
        public bool ExBase { get; set; }
        public bool ExSts1 { get; set; }
        public bool ExSts2 { get; set; }
    }

    public class CommentItem
    {
        public string Date { get; set; }
        public string Content { get; set; }
        public int Index { get; set; }
        public bool IsDeleted { get; set; }
    }

    /// <summary>A vehicle of the client card; a car is kept with the trucks.</summary>
    public enum Transport
    {
        Truck,
        Trailer,
        /// <summary>
        /// Car has the same value as Truck, 0, so a comparison with either one matches both, and
        /// TruckEditor treats a car as a truck.
        /// </summary>
        Car = Truck
    }
}
