/*
 * A WPF dialog for editing a contact's documents: passport details, ИНН, ОГРН, bank details, legal
 * and actual addresses, and the stored names of four document scans. The constructor copies values
 * from the contact's ContactsDocs into bindable properties that raise PropertyChanged, and the
 * XAML binds to them through DataContext. The scan buttons carry a ScanTypes value in their Tag
 * and share one flow. GetFile reads the current stored name, the image comes from a file, the
 * clipboard or a scanner, and ImageViewer confirms it. PhotoRepository saves it, and SaveScan
 * writes the returned name back. A one-second timer keeps ImageInClip current, and the OK button
 * closes the dialog with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Microsoft.Win32;
using Quaratra.Annotations;
using Quaratra.Model;
using Quaratra.Tools;
using Quaratra.ViewModel;
using Path = System.IO.Path;

namespace Quaratra.View
{
    /// <summary>
    ///     Логика взаимодействия для SendWindow.xaml
    /// </summary>
    public partial class SendWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the text of the Send box as it was when OK was pressed, so it can still be read
        /// after the window has closed.
        /// </summary>
        public string SendText;
        /// <summary>
        /// The contact's IpRequest object. The constructor reads the initial values from it; the
        /// setters below only update this window's own fields.
        /// </summary>
        public ContactsDocs Docs;
        private string _nameContact;
        private string _surNameContact;
        private string _patronContact;
        private string _inn;
        private string _ogrn;
        private string _passportNumber;
        private string _codeDepartment;
        private string _department;
        private DateTime _dateReceived;

        private string _bik;
        private string _bankName;
        private string _corrAccount;
        private string _account;

        private string _zipCodeNew;
        private string _houseFNew;
        private string _streetFNew;
        private string _townFNew;
        private string _regionFNew;
        private string _zipCodeFNew;
        private string _houseNew;
        private string _streetNew;
        private string _townNew;
        private string _regionNew;

        /// <summary>
        /// Set by the clipboard timer from a thread-pool thread, not by the user. The clipboard
        /// buttons' state depends on it.
        /// </summary>
        private bool _imageInClip;
        private string _innScan;
        private string _ogrnScan;
        private string _passportFaceScan;
        private string _passportHomeScan;

        /// <summary>
        /// CallerMemberName fills in the calling setter's own property name, so each setter below
        /// calls this with no argument. The setters raise the event even when the new value equals
        /// the old one.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string NameContact
        {
            get => _nameContact;
            set
            {
                _nameContact = value;
                OnPropertyChanged();
            }
        }

        public string SurNameContact
        {
            get => _surNameContact;
            set
            {
                _surNameContact = value;
                OnPropertyChanged();
            }
        }

        public string PatronContact
        {
            get => _patronContact;
            set
            {
                _patronContact = value;
                OnPropertyChanged();
            }
        }

        public string Inn
        {
            get => _inn;
            set
            {
                _inn = value;
                OnPropertyChanged();
            }
        }

        public string Ogrn
        {
            get => _ogrn;
            set
            {
                _ogrn = value;
                OnPropertyChanged();
            }
        }

        public string PassportNumber
        {
            get => _passportNumber;
            set
            {
                _passportNumber = value;
                OnPropertyChanged();
            }
        }

        public string CodDepartmen
        {
            get => _codeDepartment;
            set
            {
                _codeDepartment = value;
                OnPropertyChanged();
            }
        }

        public string Departmen
        {
            get => _department;
            set
            {
                _department = value;
                OnPropertyChanged();
            }
        }

        public DateTime DateResieved
        {
            get => _dateReceived;
            set
            {
                _dateReceived = value;
                OnPropertyChanged();
            }
        }

        public string BikNew
        {
            get => _bik;
            set
            {
                _bik = value;
                OnPropertyChanged();
            }
        }

        public string BankNameNew
        {
            get => _bankName;
            set
            {
                _bankName = value;
                OnPropertyChanged();
            }
        }

        public string CorrAccauntNew
        {
            get => _corrAccount;
            set
            {
                _corrAccount = value;
                OnPropertyChanged();
            }
        }

        public string AccauntNew
        {
            get => _account;
            set
            {
                _account = value;
                OnPropertyChanged();
            }
        }

        public string ZipCodeNew
        {
            get => _zipCodeNew;
            set
            {
                _zipCodeNew = value;
                OnPropertyChanged();
            }
        }

        public string RegionNew
        {
            get => _regionNew;
            set
            {
                _regionNew = value;
                OnPropertyChanged();
            }
        }

        public string TownNew
        {
            get => _townNew;
            set
            {
                _townNew = value;
                OnPropertyChanged();
            }
        }

        public string StreetNew
        {
            // When IsClear reports the stored street as clear, the getter returns the "ул." prefix
            // instead. HouseNew does the same with "д.", and the fact-address pair below follows
            // the same rule. A blank field therefore shows as a prefix for the user to complete.
            get => !_streetNew.IsClear() ? _streetNew : "ул.";
            set
            {
                _streetNew = value;
                OnPropertyChanged();
            }
        }

        public string HouseNew
        {
            get => !_houseNew.IsClear() ? _houseNew : "д.";
            set
            {
                _houseNew = value;
                OnPropertyChanged();
            }
        }

        public string ZipCodeFNew
        {
            get => _zipCodeFNew;
            set
            {
                _zipCodeFNew = value;
                OnPropertyChanged();
            }
        }

        public string RegionFNew
        {
            get => _regionFNew;
            set
            {
                _regionFNew = value;
                OnPropertyChanged();
            }
        }

        public string TownFNew
        {
            get => _townFNew;
            set
            {
                _townFNew = value;
                OnPropertyChanged();
            }
        }

        public string StreetFNew
        {
            // AddressCheckBox_Checked reads StreetNew through its getter. So a clear legal street
            // is copied here as the literal "ул.", and from then on that is the stored value of
            // this field.
            get => !_streetFNew.IsClear() ? _streetFNew : "ул.";
            set
            {
                _streetFNew = value;
                OnPropertyChanged();
            }
        }

        public string HouseFNew
        {
            get => !_houseFNew.IsClear() ? _houseFNew : "д.";
            set
            {
                _houseFNew = value;
                OnPropertyChanged();
            }
        }

        public string InnScan
        {
            get => _innScan;
            set
            {
                _innScan = value;
                OnPropertyChanged();
            }
        }

        public string OgrnScan
        {
            get => _ogrnScan;
            set
            {
                _ogrnScan = value;
                OnPropertyChanged();
            }
        }

        public string PassportFaceScan
        {
            get => _passportFaceScan;
            set
            {
                _passportFaceScan = value;
                OnPropertyChanged();
            }
        }

        public string PassportHoseScan
        {
            get => _passportHomeScan;
            set
            {
                _passportHomeScan = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Raised from the timer thread about once a second. PropertyChanged fires on every tick,
        /// whether or not the clipboard state has changed.
        /// </summary>
        public bool ImageInClip
        {
            get => _imageInClip;
            set
            {
                _imageInClip = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Maps each scan type to the folder last used for it in the file dialog. The private
        /// setter means only the constructor replaces the dictionary.
        /// </summary>
        public Dictionary<ScanTypes, string> Folders { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When tab is false, the second tab (index 1) is selected instead of the default one.
        /// </summary>
        public SendWindow(NewContact contact, bool tab = true)
        {
            InitializeComponent();
            // Set right after InitializeComponent, so the property assignments below reach the
            // bindings through PropertyChanged.
            DataContext = this;
            Send.Text = contact.Sending;
            Docs = contact.IpRequest;

            if (!tab)
            {
                Tabs.SelectedIndex = 1;
            }

            // The property setters are used here rather than the backing fields, so each
            // assignment notifies the bound controls.
            SurNameContact = Docs.Passport.SurName;
            NameContact = Docs.Passport.Name;
            PatronContact = Docs.Passport.PatronName;
            Inn = Docs.Inn;
            Ogrn = Docs.Ogrn;
            PassportNumber = Docs.Passport.Number;
            CodDepartmen = Docs.Passport.CodDepartmet;
            Departmen = Docs.Passport.Departmet;
            DateResieved = Docs.Passport.Date;

            // These stored scan names are later passed back to PhotoRepository as the name to save
            // under or load from. They may be null when no scan exists yet.
            InnScan = Docs.InnScan;
            OgrnScan = Docs.OgrnScan;
            PassportFaceScan = Docs.PassportFaceScan;
            PassportHoseScan = Docs.PassportHoseScan;

            BikNew = Docs.Bank.Bik;
            BankNameNew = Docs.Bank.Name;
            CorrAccauntNew = Docs.Bank.CorrAccaunt;
            AccauntNew = Docs.Bank.Accaunt;

            ZipCodeNew = Docs.LegalAddress.ZipCode;
            RegionNew = Docs.LegalAddress.Region;
            TownNew = Docs.LegalAddress.Town;
            StreetNew = Docs.LegalAddress.Street;
            HouseNew = Docs.LegalAddress.House;

            // The addresses are loaded before the check box below is set. Its Checked handler
            // reads the legal-address properties, so they must already hold the contact's values.
            ZipCodeFNew = Docs.FactAddress.ZipCode;
            RegionFNew = Docs.FactAddress.Region;
            TownFNew = Docs.FactAddress.Town;
            StreetFNew = Docs.FactAddress.Street;
            HouseFNew = Docs.FactAddress.House;
            // The fact-address box starts enabled only when the two addresses differ. The next
            // line checks the box only when they match; its Checked handler then copies the legal
            // address over the fact one and disables the box.
            FactAddressBox.IsEnabled = !Docs.LegalAddress.Equals(Docs.FactAddress);
            AddressCheckBox.IsChecked = Docs.LegalAddress.Equals(Docs.FactAddress);

            // When contact.Folders is not null, this is the same dictionary object, so folders
            // picked in this window are also written into the contact's dictionary. Otherwise a
            // fresh, empty dictionary is used.
            Folders = contact.Folders ?? new Dictionary<ScanTypes, string>();
            // The timer polls the clipboard once a second while the window is open, and is stopped
            // when it closes. Elapsed fires on a thread-pool thread. The value reaches the
            // "Из буфера" buttons through PropertyChanged on ImageInClip.
            var clipTimer = new Timer {Interval = 1000, AutoReset = true};
            clipTimer.Elapsed += delegate { ImageInClip = Functions.CheckClipboard("Bitmap"); };
            clipTimer.Start();
            Closed += delegate { clipTimer.Stop(); clipTimer.Dispose(); };
        }

        /// <summary>
        /// Setting DialogResult is only allowed on a window opened with ShowDialog; the true value
        /// is what that call returns to the opener.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            SendText = Send.Text;
            Close();
        }

        private async void LoadClick(object sender, RoutedEventArgs e)
        {
            // Each button's Tag is the ScanTypes value as a string: 1 for ИНН, 2 for ОГРН, 4 for
            // the passport face page and 5 for the registration page. GetFile and SaveScan throw
            // for any other value.
            var enumType = (ScanTypes)int.Parse((string)((FrameworkElement)sender).Tag);
            // The stored name is read before the user picks a file, so the new content is saved
            // under the name this scan already has.
            var storedName = GetFile(enumType);
            // A scan type with no remembered folder starts the dialog on the desktop.
            string folder = Folders.ContainsKey(enumType)
                ? Folders[enumType]
                : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var file = new OpenFileDialog {Filter = @"Изображения (*.JPG)|*.JPG|Документы PDF (*.pdf)|*.pdf", InitialDirectory = folder};
            bool? rc = file.ShowDialog();
            if (rc == true)
            {
                // The folder is remembered as soon as a file is chosen. This happens even if the
                // image viewer is cancelled later and nothing is saved.
                Folders[enumType] = Path.GetDirectoryName(file.FileName);
                // The match ignores case, so a file named ".PDF" also takes the PDF branch.
                if (file.FileName.EndsWith("pdf", StringComparison.OrdinalIgnoreCase))
                {
                    storedName = await SavePdf(file.FileName, storedName);
                    SaveScan(enumType, storedName);
                }
                else
                {
                    // Any file not ending in "pdf" goes this way and is opened as a bitmap. The
                    // bitmap is then shown in the viewer and saved through PhotoRepository.Save.
                    var myImage = new System.Drawing.Bitmap(file.FileName);
                    var fView = new ImageViewer(true) {ContentImage = myImage, DateCreate = DateTime.Now};
                    // For the passport face page only, the viewer gets the current passport
                    // fields, so the user can check or correct them against the scan.
                    if (enumType == ScanTypes.PaspFace)
                    {
                        fView.ShowPassport = true;
                        fView.PaspNum = PassportNumber;
                        fView.PaspCod = CodDepartmen;
                        fView.PaspWho = Departmen;
                        fView.PaspDate = DateResieved;
                        fView.ButtonsView = true;
                    }
                    rc = fView.ShowDialog();
                    // Cancelling the viewer leaves the scan name and the passport fields
                    // unchanged.
                    if (!(rc == true))
                    {
                        return;
                    }
                    // The edited passport fields are copied back only after the viewer returns
                    // true. They are copied before the save, so they change even if the save then
                    // fails.
                    if (enumType == ScanTypes.PaspFace)
                    {
                        PassportNumber = fView.PaspNum;
                        CodDepartmen = fView.PaspCod;
                        Departmen = fView.PaspWho;
                        DateResieved = fView.PaspDate;
                    }
                    var ph = new PhotoRepository();
                    // The repository's returned name replaces the stored one. This may differ from
                    // storedName, for example when storedName was null.
                    string result = await ph.Save(myImage, storedName);
                    SaveScan(enumType, result);
                }
            }
        }

        /// <summary>
        /// The same flow as ScanClick, except the image comes from Functions.GetImageFromClipboard.
        /// This handler is public, unlike the other scan handlers.
        /// </summary>
        public async void GetImegeFromClipboard(object sender, RoutedEventArgs e)
        {
            var enumType = (ScanTypes) int.Parse((string) ((FrameworkElement) sender).Tag);
            var storedName = GetFile(enumType);
            var myImage = Functions.GetImageFromClipboard();
            var fView = new ImageViewer(true) {ContentImage = myImage, DateCreate = DateTime.Now};
            if (enumType == ScanTypes.PaspFace)
            {
                fView.ShowPassport = true;
                fView.PaspNum = PassportNumber;
                fView.PaspCod = CodDepartmen;
                fView.PaspWho = Departmen;
                fView.PaspDate = DateResieved;
                fView.ButtonsView = true;
            }
            bool? rc = fView.ShowDialog();
            if (!(rc == true))
            {
                return;
            }
            if (enumType == ScanTypes.PaspFace)
            {
                PassportNumber = fView.PaspNum;
                CodDepartmen = fView.PaspCod;
                Departmen = fView.PaspWho;
                DateResieved = fView.PaspDate;
            }
            // The name returned by Save replaces the stored one through SaveScan, so GetFile
            // returns it from then on.
            var ph = new PhotoRepository();
            string result = await ph.Save(myImage, storedName);
            SaveScan(enumType, result);
        }

        /// <summary>
        /// The write side of GetFile. Both map the same four ScanTypes values to the same four
        /// properties, so a new scan type must be added to both switches.
        /// </summary>
        private void SaveScan(ScanTypes tag, string result)
        {
            switch (tag)
            {
                case ScanTypes.Inn:
                    InnScan = result;
                    break;
                case ScanTypes.Ogrn:
                    OgrnScan = result;
                    break;
                case ScanTypes.PaspHome:
                    PassportHoseScan = result;
                    break;
                case ScanTypes.PaspFace:
                    PassportFaceScan = result;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(tag));
            }
        }

        /// <summary>
        /// Task.Run keeps the file read off the UI thread. The raw PDF bytes go to SaveBytes
        /// unchanged, and its returned name becomes the task's result.
        /// </summary>
        private Task<string> SavePdf(string fileName, string scan)
        {
            return Task.Run(async () =>
            {
                var res = File.ReadAllBytes(fileName);
                var ph = new PhotoRepository();
                return await ph.SaveBytes(res, scan);
            });
        }

        /// <summary>
        /// The image comes from Functions.GetScan. The rest of the flow matches the clipboard
        /// handler: viewer, optional passport fields, save, then SaveScan.
        /// </summary>
        private async void ScanClick(object sender, RoutedEventArgs e)
        {
            var enumType = (ScanTypes) int.Parse((string) ((FrameworkElement) sender).Tag);
            var storedName = GetFile(enumType);
            System.Drawing.Bitmap myImage = Functions.GetScan();
            var fView = new ImageViewer(true) {ContentImage = myImage, DateCreate = DateTime.Now};
            if (enumType == ScanTypes.PaspFace)
            {
                fView.ShowPassport = true;
                fView.PaspNum = PassportNumber;
                fView.PaspCod = CodDepartmen;
                fView.PaspWho = Departmen;
                fView.PaspDate = DateResieved;
                fView.ButtonsView = true;
            }
            bool? rc = fView.ShowDialog();
            if (!(rc == true))
            {
                return;
            }
            if (enumType == ScanTypes.PaspFace)
            {
                PassportNumber = fView.PaspNum;
                CodDepartmen = fView.PaspCod;
                Departmen = fView.PaspWho;
                DateResieved = fView.PaspDate;
            }
            var ph = new PhotoRepository();
            string result = await ph.Save(myImage, storedName);
            SaveScan(enumType, result);
        }

        /// <summary>
        /// Opens the stored scan for the button's type. A bitmap is shown in ImageViewer and saved
        /// again only if the viewer resized it. Content that cannot be read as a bitmap is handed
        /// to the system's default viewer as a PDF.
        /// </summary>
        private async void ViewClick(object sender, RoutedEventArgs e)
        {
            var enumType = (ScanTypes)int.Parse((string)((FrameworkElement)sender).Tag);
            var file = GetFile(enumType);
            
            var phRepo = new PhotoRepository();
            // The bytes are fetched by the scan's stored name. A null result, including for a scan
            // that has no stored name yet, ends in the message box below.
            var image = await phRepo.LoadBytesFromServer(file);
            if (image == null)
            {
                MessageBox.Show(
                    "Не найден файл изображения для этого пункта, если Вы уверены, что он должен быть, обратитесь к администратору базы данных",
                    "Что-то пошло не так...", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            try
            {
                // A Bitmap built from a stream needs that stream open while it is used. So the
                // viewer and the save both run inside this using block.
                using (var ms = new MemoryStream(image))
                {
                    var first = new System.Drawing.Bitmap(ms);

                    // The viewer gets its own copy of the passport fields. They are written back
                    // only when the dialog returns true, the same as in the other scan handlers.
                    var fView = new ImageViewer(false) { ContentImage = first, DateCreate = DateTime.Now };
                    if (enumType == ScanTypes.PaspFace)
                    {
                        fView.ShowPassport = true;
                        fView.PaspNum = PassportNumber;
                        fView.PaspCod = CodDepartmen;
                        fView.PaspWho = Departmen;
                        fView.PaspDate = DateResieved;
                        fView.ButtonsView = true;
                    }
                    bool? rc = fView.ShowDialog();
                    if (!(rc == true))
                    {
                        return;
                    }
                    if (enumType == ScanTypes.PaspFace)
                    {
                        PassportNumber = fView.PaspNum;
                        CodDepartmen = fView.PaspCod;
                        Departmen = fView.PaspWho;
                        DateResieved = fView.PaspDate;
                    }

                    // Only a change in height or width counts as an edit; if the viewer returns an
                    // image with the same dimensions, nothing is saved. Otherwise the viewer's
                    // image is saved.
                    if (first.Height == fView.ContentImage.Height && first.Width == fView.ContentImage.Width)
                    {
                        return;
                    }
                    // The edited image is saved under the name it was loaded from. The stored scan
                    // name is not changed, so SaveScan is not called here.
                    await phRepo.Save(fView.ContentImage, file);
                }
            }
            catch
            {
                // Reached when the bytes are not a bitmap, which is how PDF scans get opened. The
                // bytes go to a uniquely named file in the temp folder, which is deleted only after
                // the external viewer process started for it exits.
                string fileTemp = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
                File.WriteAllBytes(fileTemp, image);
                var p = new System.Diagnostics.Process
                {
                    StartInfo = {FileName = fileTemp, UseShellExecute = true}
                };
                // The wait for the viewer runs off the UI thread. When the shell hands the file to
                // an already running viewer, no process is started and the file is left in place.
                if (p.Start())
                {
                    await Task.Run(() => p.WaitForExit());
                    File.Delete(fileTemp);
                }
            }
        }

        /// <summary>
        /// Returns the stored name for a scan type, or null when that scan has none. That value is
        /// used both as the name to save under and the name to load from.
        /// </summary>
        private string GetFile(ScanTypes tag)
        {
            switch (tag)
            {
                case ScanTypes.Inn:
                    return InnScan;
                case ScanTypes.Ogrn:
                    return OgrnScan;
                case ScanTypes.PaspFace:
                    return PassportFaceScan;
                case ScanTypes.PaspHome:
                    return PassportHoseScan;
                default:
                    throw new ArgumentOutOfRangeException(nameof(tag));
            }
        }

        /// <summary>
        /// The copy goes through the legal-address getters, so any clear street or house arrives as
        /// the "ул." or "д." prefix. Disabling the box keeps the two addresses in step while it is
        /// checked.
        /// </summary>
        private void AddressCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ZipCodeFNew = ZipCodeNew;
            RegionFNew = RegionNew;
            TownFNew = TownNew;
            StreetFNew = StreetNew;
            HouseFNew = HouseNew;
            FactAddressBox.IsEnabled = false;
        }

        /// <summary>
        /// Unchecking only re-enables the fact-address box. The values copied by the Checked
        /// handler stay in place as the starting point for editing.
        /// </summary>
        private void AddressCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            FactAddressBox.IsEnabled = true;
        }

        private void BikBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            
        }

        /// <summary>
        /// Looks up the entered БИК through Functions.CheckBik. A null result leaves every bank
        /// field as it was.
        /// </summary>
        private async void CheckBikButton_Click(object sender, RoutedEventArgs e)
        {
            var bank = await Functions.CheckBik(BikNew);
            if (bank == null)
            {
                return;
            }
            // The returned record replaces the БИК, bank name and correspondent account.
            // AccauntNew is left alone because the account belongs to the contact, not to the
            // bank.
            BikNew = bank.Bik;
            BankNameNew = bank.Name;
            CorrAccauntNew = bank.CorrAccaunt;
        }
    }
}
