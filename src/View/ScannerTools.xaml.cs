/*
 * Scanner panel that scans a page into memory, shows it as an image and opens the scanner's
 * configuration on request, reporting progress through ModeChange.
 */
using Quaratra.Tools;
using System;
using System.Windows;
using System.Drawing;

namespace Quaratra.View
{
    /// <summary>
    /// Логика взаимодействия для ScannerTools.xaml
    /// </summary>
    public partial class ScannerTools
    {
        public event EventHandler<int> ModeChange;
        private Scanner _scanner;
        
        public ScannerTools()
        {
            InitializeComponent();
            _scanner = new Scanner();
        }

        private void ScanButtonClick(object sender, RoutedEventArgs e)
        {
            // Listeners get 0 before scanning and 1 once the image is shown; if MemScan returns
            // null, only 0 is raised.
            ModeChange?.Invoke(this, 0);
            var ms = _scanner.MemScan();
            if (ms == null) return;
            var bm = new Bitmap(ms);
            ScanImage.Source = Functions.ConvertBitmapToSource(bm);
            ModeChange?.Invoke(this, 1);
        }

        private void ConfigButtonClick(object sender, RoutedEventArgs e)
        {
            _scanner.Configuration();
        }
    }
}
