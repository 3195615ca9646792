/*
 * Edits one vehicle row. Images picked through the load buttons are held until save; then each is
 * uploaded and its result written into the matching Transports property. After that the row is
 * saved and listeners are told to refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Quaratra.Model;
using Quaratra.Model.DataBaseTables;
using Quaratra.ViewModel;

namespace Quaratra.View
{
    /// <summary>
    /// A client's truck or trailer (table transports): plate, ownership and the images of its
    /// registration (STS) and of the base of ownership, kept on the photo server as DriverEditor
    /// keeps a driver's.
    /// </summary>
    public partial class TruckEditor : Window
    {
        private readonly Transports _car;
        private readonly Dictionary<string, Bitmap> _images = new Dictionary<string, Bitmap>();

        public int User { get; set; }
        public int ClientId { get; set; }

        public event EventHandler UpdateCarsList;

        /// <summary>
        /// Car and Truck share a value, so either one gives IsTruck true, while Trailer gives
        /// false. A new vehicle starts as owned.
        /// </summary>
        public TruckEditor(Transport car) : this(new Transports { IsTruck = car == Transport.Car, IsOwner = true, DateCreate = DateTime.Now })
        {
        }

        public TruckEditor(Transports car)
        {
            _car = car;
            InitializeComponent();
            PlateBox.Text = car.Plate;
            OwnerBox.IsChecked = car.IsOwner;
        }

        private void LoadClick(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = "Изображения (*.JPG)|*.JPG" };
            if (ofd.ShowDialog() != true) return;
            // The button's Tag must name a string property of Transports. Picking again with the
            // same button replaces the earlier bitmap.
            _images[(string)((Button)sender).Tag] = new Bitmap(ofd.FileName);
        }

        private async void SaveClick(object sender, RoutedEventArgs e)
        {
            foreach (var image in _images)
            {
                var property = typeof(Transports).GetProperty(image.Key);
                // The property's current value, or "" when unset, is passed along with the bitmap,
                // and whatever the photo repository returns becomes the new value.
                property.SetValue(_car, await new PhotoRepository().Save(image.Value, (string)property.GetValue(_car) ?? ""));
            }
            _car.Plate = PlateBox.Text;
            _car.IsOwner = OwnerBox.IsChecked == true;
            // The opener must set User and ClientId before saving; otherwise the row is stored
            // with 0 for both.
            _car.User = User;
            _car.ClientId = ClientId;
            await new QuaratraRepository().Save(_car);
            UpdateCarsList?.Invoke(this, EventArgs.Empty);
            DialogResult = true;
        }
    }
}
