/*
 * Backs a client's passport window. It keeps a saved snapshot of the client in Client and an
 * editable copy in NewVersionClient. Most setters and editor callbacks write into the copy and
 * call CheckChange, which turns SaveEnabled on while the two differ; SaveAll writes the copy and
 * takes a new snapshot from it. Initial must run first, because most members read
 * NewVersionClient: it fills the display strings, the step and scan checkboxes and the driver,
 * truck and trailer lists, then starts a one-second clipboard poll. Document images arrive from
 * the clipboard, a scanner or a file and pass through an ImageViewer dialog before they are stored
 * as ImageStorage rows keyed by client id and document index. A successful store sets that index's
 * bit in Requisites.DocumentScan and, through DocumentIndexToStep, a bit in SignSteps.Step;
 * SetSteps then copies those bits back onto the StepN and ScanN properties by reflection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Win32;
using Quaratra.Annotations;
using Quaratra.Model;
using Quaratra.Model.DataBaseTables;
using Quaratra.Properties;
using Quaratra.Tools;
using Quaratra.View;
using ServiceStack;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Timer = System.Timers.Timer;

namespace Quaratra.ViewModel
{
    /// <summary>
    /// Bound views refresh through INotifyPropertyChanged. Each setter that calls OnPropertyChanged
    /// passes its own property name through CallerMemberName. The auto-properties Client,
    /// NewVersionClient and ShowDeletedComments raise no notification.
    /// </summary>
    public class PassportProcessor : INotifyPropertyChanged
    {
        private ObservableCollection<DriverForShow> _driversList;
        /// <summary>
        /// The display rows are built from _drivers by LoadDrivers. Reloads assign a whole new
        /// collection rather than changing items, and the assignment is what raises the
        /// notification.
        /// </summary>
        public ObservableCollection<DriverForShow> DriversList
        {
            get => _driversList;
            set
            {
                _driversList = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Holds the raw driver records from the last LoadDrivers. The Edit, Delete and Show
        /// methods look a driver up here by Id with First. First throws InvalidOperationException
        /// when the id is absent, and ArgumentNullException while the field is still null before
        /// the first load completes.
        /// </summary>
        private List<Drivers> _drivers;

        private ObservableCollection<CarForShow> _trucksList;
        /// <summary>
        /// The truck rows are built by LoadTrucks. Like DriversList, the collection is replaced
        /// whole on every reload.
        /// </summary>
        public ObservableCollection<CarForShow> TrucksList
        {
            get => _trucksList;
            set
            {
                _trucksList = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Holds the raw records from LoadCars with the flag true. DeleteTruck, ShowSts1, ShowSts2,
        /// ShowBase and OpenCarEditor for Transport.Car look up ids here.
        /// </summary>
        private List<Transports> _trucks;
        /// <summary>
        /// Holds the raw records from LoadCars with the flag false. The T-suffixed Show methods,
        /// DeleteTrailer and OpenCarEditor for other Transport values look up ids here.
        /// </summary>
        private List<Transports> _trailers;

        private ObservableCollection<CarForShow> _trailersList;
        /// <summary>
        /// The trailer rows are built by LoadTrailers and replaced whole on every reload.
        /// </summary>
        public ObservableCollection<CarForShow> TrailersList
        {
            get => _trailersList;
            set
            {
                _trailersList = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Runs on the thread pool, fetches this client's trucks, stores them in _trucks as a side
        /// effect and maps each record to a CarForShow. The plate always gets a trailing space.
        /// Vehicles with IsOwner false also get a newline and the rental marker, so plate A123
        /// becomes "A123 \n(в аренде)" and an owned one becomes "A123 ". ShowBase is true only for
        /// vehicles that are not owned. ExBase, ExSts1 and ExSts2 tell whether the Base, StsFace
        /// and StsBack paths are non-empty.
        /// </summary>
        private Task<ObservableCollection<CarForShow>> LoadTrucks()
        {
            return Task.Run(async () =>
            {
                var toReturn = new ObservableCollection<CarForShow>();
                // _trucks is replaced before the rows are built, so lookups by Id already see the
                // new list before the caller assigns TrucksList.
                _trucks = await _quaratra.LoadCars(Client.Client.Id, true);
                foreach (var drivers in _trucks)
                {
                    toReturn.Add(new CarForShow
                    {
                        Index = drivers.Id,
                        Plate = drivers.Plate + " " + (drivers.IsOwner ? "" : "\n(в аренде)"),
                        ShowBase = !drivers.IsOwner,
                        ExBase = !drivers.Base.IsNullOrEmpty(),
                        ExSts1 = !drivers.StsFace.IsNullOrEmpty(),
                        ExSts2 = !drivers.StsBack.IsNullOrEmpty()
                    });
                }
                return toReturn;
            });
        }

        /// <summary>
        /// Uses the same mapping as LoadTrucks, but passes the flag false and fills _trailers. Keep
        /// the two in step, because the trailer Show and Delete methods resolve the ids shown in
        /// TrailersList against _trailers.
        /// </summary>
        private Task<ObservableCollection<CarForShow>> LoadTrailers()
        {
            return Task.Run(async () =>
            {
                var toReturn = new ObservableCollection<CarForShow>();
                _trailers = await _quaratra.LoadCars(Client.Client.Id, false);
                foreach (var drivers in _trailers)
                {
                    toReturn.Add(new CarForShow
                    {
                        Index = drivers.Id,
                        Plate = drivers.Plate + " " + (drivers.IsOwner ? "" : "\n(в аренде)"),
                        ShowBase = !drivers.IsOwner,
                        ExBase = !drivers.Base.IsNullOrEmpty(),
                        ExSts1 = !drivers.StsFace.IsNullOrEmpty(),
                        ExSts2 = !drivers.StsBack.IsNullOrEmpty()
                    });
                }
                return toReturn;
            });
        }

        /// <summary>
        /// Runs on the thread pool and refreshes _drivers before mapping. Name joins SurName, Name
        /// and Patron with single spaces. Passport and License put a caption line above the number.
        /// The four scan path strings are copied unchanged, so null stays null.
        /// </summary>
        private Task<ObservableCollection<DriverForShow>> LoadDrivers()
        {
            return Task.Run(async () =>
            {
                var toReturn = new ObservableCollection<DriverForShow>();
                _drivers = await _quaratra.LoadDrivers(Client.Client.Id);
                foreach (var drivers in _drivers)
                {
                    toReturn.Add(new DriverForShow
                    {
                        Index = drivers.Id,
                        Name = drivers.SurName + " " + drivers.Name + " " + drivers.Patron,
                        Passport = "Паспорт\n" + drivers.Passport,
                        License = "ВУ\n" + drivers.License,
                        Face = drivers.Face,
                        Home = drivers.Home,
                        LicFace = drivers.LicenseFace,
                        LicBack = drivers.LicenseBack
                    });
                }
                return toReturn;
            });
        }

        /// <summary>
        /// Opens a modal DriverEditor for a new driver of this client. Reading CurrentUser here may
        /// query the repository when no user was assigned.
        /// </summary>
        public void CreateNewDriver()
        {
            var editor = new DriverEditor
            {
                User = CurrentUser.Id,
                ClientId = Client.Client.Id
            };
            // The handler is async void, so the reload completes after the event has returned. It
            // rebuilds both _drivers and DriversList from the database rather than patching in the
            // new record.
            editor.UpdateDriversList += async (obj, arg) => { DriversList = await LoadDrivers(); };
            editor.ShowDialog();
        }

        /// <summary>
        /// The Transport argument configures the editor and also picks which list to reload.
        /// Transport.Car reloads trucks; any other value reloads trailers.
        /// </summary>
        public void CreateNewCar(Transport car)
        {
            var editor = new TruckEditor(car)
            {
                User = CurrentUser.Id,
                ClientId = Client.Client.Id
            };
            editor.UpdateCarsList += async (obj, arg) =>
            {
                if (car == Transport.Car) TrucksList = await LoadTrucks();
                else TrailersList = await LoadTrailers();
            };
            editor.ShowDialog();
        }

        /// <summary>
        /// Passes the stored Drivers record, found by Id in _drivers, to the editor for changes.
        /// The list reload follows the same event as CreateNewDriver.
        /// </summary>
        public void EditDriver(int index)
        {
            var editor = new DriverEditor(_drivers.First(x => x.Id == index))
            {
                User = CurrentUser.Id,
                ClientId = Client.Client.Id
            };
            editor.UpdateDriversList += async (obj, arg) => { DriversList = await LoadDrivers(); };
            editor.ShowDialog();
        }

        /// <summary>
        /// Asks for OK or Cancel and stops on anything but OK. Otherwise it deletes the Face and
        /// Home photos that have non-null paths, deletes the database row and reloads the list.
        /// </summary>
        public async void DeleteDriver(int index)
        {
            var driver = _drivers.First(x => x.Id == index);
            var driverName = driver.SurName + " " + driver.Name + " " + driver.Patron;
            if (MessageBox.Show("Удалить водителя\n" + driverName + "?", "Вы уверены?", MessageBoxButton.OKCancel,
                    MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // The photo paths come from the record in _drivers, so the photos are removed while
            // that record is still at hand, before the row goes.
            var rep = new PhotoRepository();

            if (driver.Face != null) rep.Delete(driver.Face);
            if (driver.Home != null) rep.Delete(driver.Home);

            // The reload after the delete also replaces _drivers, so the deleted id is no longer
            // found by later lookups.
            await _quaratra.DeleteDriver(index);
            DriversList = await LoadDrivers();
        }

        /// <summary>
        /// The record comes from _trucks for Transport.Car and from _trailers for any other value.
        /// The update event then reloads the same list that supplied it.
        /// </summary>
        public void OpenCarEditor(int index, Transport car)
        {
            var editor = new TruckEditor(car == Transport.Car
                ? _trucks.First(x => x.Id == index)
                : _trailers.First(x => x.Id == index))
            {
                User = CurrentUser.Id,
                ClientId = Client.Client.Id
            };
            editor.UpdateCarsList += async (obj, arg) =>
            {
                if (car == Transport.Car) TrucksList = await LoadTrucks();
                else TrailersList = await LoadTrailers();
            };
            editor.ShowDialog();
        }

        /// <summary>
        /// Reads the record before asking, because the prompt shows its plate. The method stops
        /// only on the answer No.
        /// </summary>
        public async void DeleteTruck(int index)
        {
            var rep = new PhotoRepository();
            var car = _trucks.First(x => x.Id == index);
            if (
                MessageBox.Show("Удалить " + car.Plate + "?", "?", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                MessageBoxResult.No) return;
            // Each of the three scan files is deleted only when its path is non-null. The row and
            // the truck list go afterwards.
            if (car.Base != null) rep.Delete(car.Base);
            if (car.StsFace != null) rep.Delete(car.StsFace);
            if (car.StsBack != null) rep.Delete(car.StsBack);
            await _quaratra.DeleteCar(car.Id);
            TrucksList = await LoadTrucks();
        }

        /// <summary>
        /// Opens the driver's Face scan in the viewer, or shows a not-found message when the path
        /// is null. An empty string passes this null check and is then handled by ShowImageEditor's
        /// IsClear test.
        /// </summary>
        public void ShowFacePassport(int index)
        {
            var drivers = _drivers.First(x => x.Id == index);
            if (drivers.Face != null) ShowImageEditor(drivers.Face);
            else
                MessageBox.Show("Не найден скан этого документа", "Упс...", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Works like ShowFacePassport, but for LicenseFace.
        /// </summary>
        public void ShowFaceLicense(int index)
        {
            var drivers = _drivers.First(x => x.Id == index);
            if (drivers.LicenseFace != null) ShowImageEditor(drivers.LicenseFace);
            else
                MessageBox.Show("Не найден скан этого документа", "Упс...", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Works like ShowFacePassport, but for LicenseBack.
        /// </summary>
        public void ShowBackLicense(int index)
        {
            var drivers = _drivers.First(x => x.Id == index);
            if (drivers.LicenseBack != null) ShowImageEditor(drivers.LicenseBack);
            else
                MessageBox.Show("Не найден скан этого документа", "Упс...", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Has an event-handler shape. It casts the payload to Bitmap, so a payload of any other
        /// type throws InvalidCastException. The image is then shown read-only with saving
        /// disabled.
        /// </summary>
        private void FrOnEndLoading(object sender, object o)
        {
            var img = (Bitmap) o;
            var ive = new ImageViewer(false)
            {
                ContentImage = img,
                DateCreate = DateTime.Now,
                SaveEditEnable = false
            };
            ive.ShowDialog();
        }

        /// <summary>
        /// Loads the photo at the given path and shows it with saving of edits disabled and the
        /// creation date set to now. Only when the dialog returns true is the viewer's image
        /// written back under the same path. The method is async void, so the Show methods that
        /// call it return before the photo has loaded.
        /// </summary>
        private async void ShowImageEditor(string image)
        {
            if (image.IsClear()) return;
            var fr = new PhotoRepository();
            var img = await fr.LoadPhoto(image);
            var ive = new ImageViewer(false)
            {
                ContentImage = img,
                DateCreate = DateTime.Now,
                SaveEditEnable = false
            };
            ive.ShowDialog();
            if (ive.DialogResult == true) await fr.Save(ive.ContentImage, image);
        }

        /// <summary>
        /// Works like ShowFacePassport, but for the Home scan.
        /// </summary>
        public void ShowHomePassport(int index)
        {
            var drivers = _drivers.First(x => x.Id == index);
            if (drivers.Home != null) ShowImageEditor(drivers.Home);
            else
                MessageBox.Show("Не найден скан этого документа", "Упс...", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Looks the id up in _trucks and opens StsFace.
        /// </summary>
        public void ShowSts1(int index)
        {
            var drivers = _trucks.First(x => x.Id == index);
            if (drivers.StsFace != null) ShowImageEditor(drivers.StsFace);
            else
                MessageBox.Show("Не найден скан этого документа", "Упс...", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Looks the id up in _trucks and opens StsBack.
        /// </summary>
        public void ShowSts2(int index)
        {
            var drivers = _trucks.First(x => x.Id == index);
            if (drivers.StsBack != null) ShowImageEditor(drivers.StsBack);
            else
                MessageBox.Show("Не найден скан этого документа", "Упс...", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Looks the id up in _trucks and opens Base.
        /// </summary>
        public void ShowBase(int index)
        {
            var drivers = _trucks.First(x => x.Id == index);
            if (drivers.Base != null) ShowImageEditor(drivers.Base);
            else
                MessageBox.Show("Не найден скан этого документа", "Упс...", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Works like DeleteTruck, but against _trailers: it confirms, deletes the non-null Base,
        /// StsFace and StsBack files, deletes the row and reloads TrailersList.
        /// </summary>
        public async void DeleteTrailer(int index)
        {
            var rep = new PhotoRepository();
            var car = _trailers.First(x => x.Id == index);
            if (
                MessageBox.Show("Удалить " + car.Plate + "?", "?", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                MessageBoxResult.No) return;
            if (car.Base != null) rep.Delete(car.Base);
            if (car.StsFace != null) rep.Delete(car.StsFace);
            if (car.StsBack != null) rep.Delete(car.StsBack);

            await _quaratra.DeleteCar(car.Id);
            TrailersList = await LoadTrailers();
        }

        /// <summary>
        /// The trailer counterpart of ShowSts2: it looks the id up in _trailers.
        /// </summary>
        public void ShowSts2T(int index)
        {
            var drivers = _trailers.First(x => x.Id == index);
            if (drivers.StsBack != null) ShowImageEditor(drivers.StsBack);
            else
                MessageBox.Show("Не найден скан этого документа", "Упс...", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// The trailer counterpart of ShowSts1, using _trailers.
        /// </summary>
        public void ShowSts1T(int index)
        {
            var drivers = _trailers.First(x => x.Id == index);
            if (drivers.StsFace != null) ShowImageEditor(drivers.StsFace);
            else
                MessageBox.Show("Не найден скан этого документа", "Упс...", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// The trailer counterpart of ShowBase, using _trailers.
        /// </summary>
        public void ShowBaseT(int index)
        {
            var drivers = _trailers.First(x => x.Id == index);
            if (drivers.Base != null) ShowImageEditor(drivers.Base);
            else
                MessageBox.Show("Не найден скан этого документа", "Упс...", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Holds the snapshot of the last saved state. CheckChange, SaveAll and SaveRequisites
        /// compare against it, and PrintContract reads the company name fields from it.
        /// </summary>
        public ClientQuaratra Client { get; set; }
        /// <summary>
        /// Holds the working copy that setters and dialogs change. Initial creates it from Client
        /// through the copy constructor, and SaveAll copies it back into a new Client.
        /// </summary>
        public ClientQuaratra NewVersionClient { get; set; }

        private Users _currentUser;

        /// <summary>
        /// Falls back to a repository lookup of Settings.Default.CurrentUser when nothing was
        /// assigned. The fallback is not stored in _currentUser, so each read without an assignment
        /// repeats the lookup.
        /// </summary>
        public Users CurrentUser
        {
            get => _currentUser ?? _quaratra.GetUsers(Settings.Default.CurrentUser);
            set => _currentUser = value;
        }

        private string _invoiceNum;
        /// <summary>
        /// Initial fills it from GenInvoice, and ObmetoInvoice regenerates it after an invoice is
        /// saved.
        /// </summary>
        public string InvoiceNum
        {
            get => _invoiceNum;
            set
            {
                _invoiceNum = value;
                OnPropertyChanged();
            }
        }

        private string _fullClientName;

        /// <summary>
        /// The setter writes straight into NewVersionClient.Requisites.FirmFullName and re-checks
        /// changes, so NewVersionClient must exist before the setter runs. Initial sets it first.
        /// </summary>
        public string FullClientName
        {
            get => _fullClientName;
            set
            {
                _fullClientName = value;
                NewVersionClient.Requisites.FirmFullName = value;
                CheckChange();
                OnPropertyChanged();
            }
        }

        private string _clientInn;
        /// <summary>
        /// Only holds the displayed value. The INN reaches NewVersionClient when SetReadOnly(true)
        /// copies it, not in this setter.
        /// </summary>
        public string ClientInn
        {
            get => _clientInn;
            set
            {
                _clientInn = value;
                OnPropertyChanged();
            }
        }
        private string _clientOgrn;
        /// <summary>
        /// Like ClientInn, this reaches Requisites.Ogrn only through SetReadOnly(true).
        /// </summary>
        public string ClientOgrn
        {
            get => _clientOgrn;
            set
            {
                _clientOgrn = value;
                OnPropertyChanged();
            }
        }

        private bool _innReadOnly;
        /// <summary>
        /// Initial sets it true. SetReadOnly toggles it, and switching it back on commits the
        /// edited INN and OGRN.
        /// </summary>
        public bool InnReadOnly
        {
            get => _innReadOnly;
            set
            {
                _innReadOnly = value;
                OnPropertyChanged();
            }
        }

        private string _fullNameAndContact;

        public string FullNameAndContact
        {
            get => _fullNameAndContact;
            set
            {
                _fullNameAndContact = value;
                OnPropertyChanged();
            }
        }

        private string _plateCar;

        /// <summary>
        /// The backing field keeps the raw value, while Requisites.Plate gets it through
        /// GetNonNull. OpenContactsEditor re-assigns this property after a dialog so the same rule
        /// applies.
        /// </summary>
        public string PlateCar
        {
            get => _plateCar;
            set
            {
                _plateCar = value;
                NewVersionClient.Requisites.Plate = value.GetNonNull();
                CheckChange();
                OnPropertyChanged();
            }
        }

        private bool _factAddressVisible;

        /// <summary>
        /// Set only by AddressesEquail, as its negation.
        /// </summary>
        public bool FactAddressVisible
        {
            get => _factAddressVisible;
            set
            {
                _factAddressVisible = value;
                OnPropertyChanged();
            }
        }

        private bool _saveEnabled;

        /// <summary>
        /// CheckChange sets it and SaveAll clears it. PrintContract forces it on after an automatic
        /// signing. While it is true, Closing offers to save.
        /// </summary>
        public bool SaveEnabled
        {
            get => _saveEnabled;
            set
            {
                _saveEnabled = value;
                OnPropertyChanged();
            }
        }

        private List<CommentItem> _commentsList;

        /// <summary>
        /// A plain List raises no item notifications, so the view changes only when CreateComments
        /// assigns a new list.
        /// </summary>
        public List<CommentItem> CommentsList
        {
            get => _commentsList;
            set
            {
                _commentsList = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Handles every database read and write in this class. Each constructor creates it before
        /// calling Initial.
        /// </summary>
        private readonly QuaratraRepository _quaratra;

        #region ПАСПОРТ

        /// <summary>
        /// These are the backing fields for the Step0 to Step9 checkboxes. Each StepN setter also
        /// writes bit N of NewVersionClient.SignSteps.Step.
        /// </summary>
        private bool _step0;
        private bool _step1;
        private bool _step2;
        private bool _step3;
        private bool _step4;
        private bool _step5;
        private bool _step6;
        private bool _step7;
        private bool _step8;
        private bool _step9;
        /// <summary>
        /// Backs SubsEnable, which is the negation of step 9 and so enables the signing controls
        /// only while the contract is unsigned.
        /// </summary>
        private bool _subsEnable;
        /// <summary>
        /// Backs the derived Step56 flag, which is recomputed by the Step5 and Step6 setters.
        /// </summary>
        private bool _step56;

        private bool _infoPanelVisible;

        /// <summary>
        /// ShowInfoPanel toggles it around slow loads and saves.
        /// </summary>
        public bool InfoPanelVisible
        {
            get => _infoPanelVisible;
            set
            {
                _infoPanelVisible = value;
                OnPropertyChanged();
            }
        }

        private string _infoText;

        /// <summary>
        /// ShowInfoPanel sets this before making the panel visible, so the text is in place when
        /// the panel appears.
        /// </summary>
        public string InfoText
        {
            get => _infoText;
            set
            {
                _infoText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Initial sets it true when the client's contract has a positive Id.
        /// </summary>
        public bool Foolproof
        {
            get => _foolproof;
            set
            {
                _foolproof = value;
                OnPropertyChanged();
            }
        }



        private bool _addressesEquail;


        /// <summary>
        /// Setting it true copies the five legal address parts into their F counterparts, rebuilds
        /// FactAddress from them and re-checks changes. Setting it false only shows the fact
        /// address panel and leaves the F fields unchanged.
        /// </summary>
        public bool AddressesEquail
        {
            get => _addressesEquail;
            set
            {
                _addressesEquail = value;
                // The visibility flag is updated before the copy, so the fact panel hides in the
                // same assignment that makes the addresses equal.
                FactAddressVisible = !value;
                if (value)
                {
                    NewVersionClient.Requisites.ZipCodeF = NewVersionClient.Requisites.ZipCode;
                    NewVersionClient.Requisites.RegionF = NewVersionClient.Requisites.Region;
                    NewVersionClient.Requisites.TownF = NewVersionClient.Requisites.Town;
                    NewVersionClient.Requisites.StreetF = NewVersionClient.Requisites.Street;
                    NewVersionClient.Requisites.HouseF = NewVersionClient.Requisites.House;
                    FactAddress = CreateAddressTextBlock(NewVersionClient.Requisites, false);
                    CheckChange();
                }

                OnPropertyChanged();
            }
        }

        private string _bankRequisites;

        /// <summary>
        /// CreateBankTextBlock fills it from the bank fields of the Requisites it is given.
        /// </summary>
        public string BankRequisites
        {
            get => _bankRequisites;
            set
            {
                _bankRequisites = value;
                OnPropertyChanged();
            }
        }

        private bool _imageInClip;

        /// <summary>
        /// This is the backing field of Foolproof. It is declared here, apart from its property.
        /// </summary>
        private bool _foolproof;


        /// <summary>
        /// The timer started in Initial updates it once a second from a clipboard check for the
        /// Bitmap format. System.Timers.Timer raises Elapsed on a thread-pool thread, so this
        /// notification comes from that thread.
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
        /// Mirrors the checkbox into bit 0 of SignSteps.Step through SetBit, then refreshes
        /// SaveEnabled. SetSteps also reaches this setter through reflection, so loading runs the
        /// same path.
        /// </summary>
        public bool Step0
        {
            get => _step0;
            set
            {
                _step0 = value;
                NewVersionClient.SignSteps.Step =
                    Functions.SetBit(NewVersionClient.SignSteps.Step, 0, value);
                OnPropertyChanged();
                CheckChange();
            }
        }


        /// <summary>
        /// Writes bit 1 of SignSteps.Step. As with every StepN setter, the bit is only in memory
        /// until SaveSteps or SaveAll stores the steps row.
        /// </summary>
        public bool Step1
        {
            get => _step1;
            set
            {
                _step1 = value;
                NewVersionClient.SignSteps.Step =
                    Functions.SetBit(NewVersionClient.SignSteps.Step, 1, value);
                OnPropertyChanged();
                CheckChange();
            }
        }

        /// <summary>
        /// Writes bit 2. This setter calls CheckChange before raising PropertyChanged, the reverse
        /// of Step0 and Step1.
        /// </summary>
        public bool Step2
        {
            get => _step2;
            set
            {
                _step2 = value;
                NewVersionClient.SignSteps.Step =
                    Functions.SetBit(NewVersionClient.SignSteps.Step, 2, value);
                CheckChange();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes bit 3. ObmetoInvoice sets the bit and Date3 itself before it assigns this
        /// property.
        /// </summary>
        public bool Step3
        {
            get => _step3;
            set
            {
                _step3 = value;
                NewVersionClient.SignSteps.Step =
                    Functions.SetBit(NewVersionClient.SignSteps.Step, 3, value);
                CheckChange();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes bit 4. ObmetoGetCoins sets it only after a Yes confirmation.
        /// </summary>
        public bool Step4
        {
            get => _step4;
            set
            {
                _step4 = value;
                NewVersionClient.SignSteps.Step =
                    Functions.SetBit(NewVersionClient.SignSteps.Step, 4, value);
                CheckChange();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes bit 5, then recomputes Step56 as Step5 and not Step6. For example, Step5 true and
        /// Step6 false gives true.
        /// </summary>
        public bool Step5
        {
            get => _step5;
            set
            {
                _step5 = value;
                NewVersionClient.SignSteps.Step =
                    Functions.SetBit(NewVersionClient.SignSteps.Step, 5, value);
                CheckChange();
                OnPropertyChanged();
                Step56 = Step5 & !Step6;
            }
        }

        /// <summary>
        /// Writes bit 6 and recomputes Step56. Once step 6 is on, Step56 is false whatever Step5
        /// holds.
        /// </summary>
        public bool Step6
        {
            get => _step6;
            set
            {
                _step6 = value;
                NewVersionClient.SignSteps.Step =
                    Functions.SetBit(NewVersionClient.SignSteps.Step, 6, value);
                CheckChange();
                OnPropertyChanged();
                Step56 = Step5 & !Step6;
            }
        }

        /// <summary>
        /// This flag is derived only. It writes no bit into SignSteps.Step and is not read by
        /// CheckChange.
        /// </summary>
        public bool Step56
        {
            get => _step56;
            set
            {
                _step56 = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes bit 7 and refreshes SaveEnabled.
        /// </summary>
        public bool Step7
        {
            get => _step7;
            set
            {
                _step7 = value;
                NewVersionClient.SignSteps.Step =
                    Functions.SetBit(NewVersionClient.SignSteps.Step, 7, value);
                CheckChange();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes bit 8. SetSignUp also sets Date8 to now and then assigns this property.
        /// </summary>
        public bool Step8
        {
            get => _step8;
            set
            {
                _step8 = value;
                NewVersionClient.SignSteps.Step =
                    Functions.SetBit(NewVersionClient.SignSteps.Step, 8, value);
                CheckChange();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes bit 9. Clearing it also resets Date9 to DateTime.MinValue, and with bit 9 off
        /// PrintContract proposes the next contract number and today's date again. SubsEnable
        /// becomes the negation of the value.
        /// </summary>
        public bool Step9
        {
            get => _step9;
            set
            {
                _step9 = value;
                NewVersionClient.SignSteps.Step =
                    Functions.SetBit(NewVersionClient.SignSteps.Step, 9, value);
                if (!value) NewVersionClient.SignSteps.Date9 = DateTime.MinValue;
                OnPropertyChanged();
                SubsEnable = !value;
                CheckChange();
            }
        }

        /// <summary>
        /// Получение образа с буфера обмена 
        /// </summary>
        internal async void GetImageFromClipboard(int index)
        {
            // The index is the document type. It becomes ImageStorage.Type and the bit number in
            // DocumentScan. Index 4 also lets the viewer show and edit the passport fields, which
            // are pre-filled from the current requisites.
            var ive = new ImageViewer(true)
            {
                ContentImage = Functions.GetImageFromClipboard(),
                DateCreate = DateTime.Now
            };
            if (index == 4)
            {
                ive.ShowPassport = true;
                ive.PaspNum = NewVersionClient.Requisites.PaspNum;
                ive.PaspCod = NewVersionClient.Requisites.PaspCod;
                ive.PaspWho = NewVersionClient.Requisites.PaspWho;
                ive.PaspDate = NewVersionClient.Requisites.PaspDate;
            }

            // If the viewer is cancelled, the method returns here and nothing is stored or marked.
            if (ive.ShowDialog() != true) return;
            var nps = new ImageStorage
            {
                Type = index,
                ClientId = NewVersionClient.Client.Id,
                Content = Functions.ImageToByte(ive.ContentImage)
            };

            // Edited passport fields are merged into the current values through GetNonEmpty, and a
            // MinValue date from the viewer keeps the stored date. SaveRequisites below passes the
            // whole Requisites object, so these edits go to the repository along with a newly set
            // scan bit.
            if (index == 4)
            {
                NewVersionClient.Requisites.PaspNum =
                    NewVersionClient.Requisites.PaspNum.GetNonEmpty(ive.PaspNum);
                NewVersionClient.Requisites.PaspCod =
                    NewVersionClient.Requisites.PaspCod.GetNonEmpty(ive.PaspCod);
                NewVersionClient.Requisites.PaspWho =
                    NewVersionClient.Requisites.PaspWho.GetNonEmpty(ive.PaspWho);
                NewVersionClient.Requisites.PaspDate = ive.PaspDate == DateTime.MinValue
                    ? NewVersionClient.Requisites.PaspDate
                    : ive.PaspDate;
            }


            // Called with text, ShowInfoPanel shows the panel; called without text, it hides it.
            // Here it brackets the awaited save.
            ShowInfoPanel("Сохранение изображения");
            var result = await _quaratra.Save(nps);
            ShowInfoPanel();
            Functions.ShowSaveResult(result);
            // A non-empty result from Save ends the method after ShowSaveResult has reported it.
            // In that case no scan bit or step is recorded.
            if (!result.IsNullOrEmpty()) return;
            // The two-argument SetBit marks this document type as scanned in the working copy.
            // SaveRequisites then compares the bits with the snapshot's to decide whether to
            // write.
            NewVersionClient.Requisites.DocumentScan =
                Functions.SetBit(NewVersionClient.Requisites.DocumentScan, index);
            SaveRequisites();
            // DocumentIndexToStep maps the document type to a signing step, or to a negative value
            // for a document with no step. Only for a step is its bit set, its date stamped and
            // the steps row saved.
            var ind = Functions.DocumentIndexToStep(index);
            if (ind >= 0)
            {
                NewVersionClient.SignSteps.Step = Functions.SetBit(NewVersionClient.SignSteps.Step, ind);
                NewVersionClient.SignSteps.SetDate(ind);
                SaveSteps();
            }

            // Re-syncs the checkboxes from the new bits. It can only switch StepN properties on,
            // while the ScanN properties follow their bits both ways.
            SetSteps();
        }

        #endregion

        private string _legalAddress;
        /// <summary>
        /// Holds multi-line text from CreateAddressTextBlock. SetNewLegalAddress and
        /// SetNewFactAddress compare it as a plain string with FactAddress to decide
        /// AddressesEquail.
        /// </summary>
        public string LegalAddress
        {
            get => _legalAddress;
            set
            {
                _legalAddress = value;
                OnPropertyChanged();
            }
        }

        private string _factAddress;
        public string FactAddress
        {
            get => _factAddress;
            set
            {
                _factAddress = value;
                OnPropertyChanged();
            }
        }

        private string _shortClientName;
        /// <summary>
        /// Has three lines: the short firm name, the contract number and date, and the client id.
        /// SignContract rebuilds it after stamping the contract.
        /// </summary>
        public string ShortClientName
        {
            get => _shortClientName;
            set
            {
                _shortClientName = value;
                OnPropertyChanged();
            }
        }

        #region ИНТЕРФЕИС ПОДПИСИ ДОКУМЕНТОВ
        /// <summary>
        /// Initial sets it from bit 9. Step9 and SignContract keep it as the negation of that bit.
        /// </summary>
        public bool SubsEnable
        {
            get => _subsEnable;
            set
            {
                _subsEnable = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Only Scan1, Scan2, Scan8 and Scan10 exist. SetSteps loops over indexes 0 to 10 and finds
        /// no property for the rest; the null-conditional skips them.
        /// </summary>
        private bool _scan1;
        private bool _scan2;


        private bool _scan8;
        private bool _scan10;
        /// <summary>
        /// PrintContract sets this flag when it prints while step 9 is off, and SignContract clears
        /// it. While it is set, Closing offers to mark the contract signed.
        /// </summary>
        private bool _signFlag;

        public bool Scan1
        {
            get => _scan1;
            set
            {
                _scan1 = value;
                OnPropertyChanged();
            }
        }

        public bool Scan2
        {
            get => _scan2;
            set
            {
                _scan2 = value;
                OnPropertyChanged();
            }
        }


        public bool Scan8
        {
            get => _scan8;
            set
            {
                _scan8 = value;
                OnPropertyChanged();
            }
        }


        public bool Scan10
        {
            get => _scan10;
            set
            {
                _scan10 = value;
                OnPropertyChanged();
            }
        }

        #endregion





        /// <summary>
        /// Does nothing when the copy equals the snapshot. Otherwise it saves the client and the
        /// steps row, reports the result and takes a fresh snapshot through the copy constructor,
        /// so later edits are compared against this state. The snapshot and the reset of
        /// SaveEnabled happen whatever the result string holds.
        /// </summary>
        public void SaveAll()
        {
            if (NewVersionClient.Equals(Client)) return;
            var result = _quaratra.SaveClient(NewVersionClient);
            SaveSteps();
            Functions.ShowSaveResult(result);
            Client = new ClientQuaratra(NewVersionClient);
            SaveEnabled = false;
        }

        #region КОНСТРУКТОРЫ
        /// <summary>
        /// Each constructor creates the repository before Initial, because Initial and the setters
        /// it triggers read from it.
        /// </summary>
        public PassportProcessor(ClientQuaratra client)
        {
            _quaratra = new QuaratraRepository();
            Initial(client);
        }

        /// <summary>
        /// Resolves the client id from the text through the repository, then loads the full client
        /// with Functions.GetClient.
        /// </summary>
        public PassportProcessor(string clientText)
        {
            _quaratra = new QuaratraRepository();
            var id = _quaratra.GetClientId(clientText);
            Initial(Functions.GetClient(id));
        }


        /// <summary>
        /// The method is async void, so it returns to the constructor at the first await, and the
        /// three lists and Foolproof are filled after construction. A client Id of 0 returns at
        /// once and leaves Client and NewVersionClient null.
        /// </summary>
        private async void Initial(ClientQuaratra client)
        {
            if (client.Client.Id == 0) return;

            InnReadOnly = true;

            // Client and NewVersionClient are set before any setter below, since FullClientName,
            // PlateCar and AddressesEquail write into NewVersionClient and call CheckChange.
            Client = client;
            NewVersionClient = new ClientQuaratra(client);
            ShortClientName =
                $"{client.Requisites.FirmShortName}\nДоговор № {client.Contract.Id} от {client.Contract.Date.ToShortDateString()}\nId клиента в базе данных {client.Client.Id}";
            FullClientName = client.Requisites.FirmFullName;
            FullNameAndContact = client.Requisites.SurName + " " + client.Requisites.Name + " " +
                                 client.Requisites.Patron + " " + Functions.GetStringPhone(client.Client.Phone) + "\n" +
                                 client.Requisites.Email;
            // Assigning this before FactAddress is built lets the setter copy legal parts into the
            // fact fields when AddressEquals reports a match. The explicit FactAddress build two
            // lines down then overwrites the text either way.
            AddressesEquail = client.Requisites.AddressEquals();
            CreateBankTextBlock(client.Requisites);
            LegalAddress = CreateAddressTextBlock(client.Requisites, true);
            FactAddress = CreateAddressTextBlock(client.Requisites, false);
            // Goes through the PlateCar setter, so Requisites.Plate is normalised by GetNonNull
            // here as well.
            PlateCar = client.Requisites.Plate;
            ClientInn = client.Requisites.Inn;
            ClientOgrn = client.Requisites.Ogrn;
            // Builds the comment rows from the comments already in NewVersionClient; no repository
            // load happens, because needLoad is false.
            CreateComments();
            SetSteps();
            // SetSteps just above can switch Step9 on, and its setter already sets SubsEnable;
            // this line also covers the case where bit 9 is off.
            SubsEnable = !Functions.CheckBit(client.SignSteps.Step, 9);
            InvoiceNum = _quaratra.GenInvoice(client.Client.Id);
            // The three loads run one after another. Each also refreshes its raw record list, so
            // edit and delete lookups work once the matching await has finished.
            DriversList = await LoadDrivers();
            TrucksList = await LoadTrucks();
            TrailersList = await LoadTrailers();
            Foolproof = client.Contract.Id > 0;



            // Polls the clipboard every 1000 ms. AutoReset makes it repeat, and the timer is kept
            // only in this local variable.
            var timer = new Timer
            {
                Interval = 1000,
                AutoReset = true
            };
            timer.Elapsed += (o, args) => { ImageInClip = Functions.CheckClipboard("Bitmap"); };
            timer.Start();
        }

        /// <summary>
        /// Works by reflection on names. For each step number returned by GetList, it sets the
        /// property "Step" plus that number to true and so runs that setter's bit and CheckChange
        /// logic. It never sets a step false. Names with no property are skipped by the
        /// null-conditional.
        /// </summary>
        private void SetSteps()
        {
            var steps = NewVersionClient.SignSteps.GetList();
            foreach (var step in steps)
            {
                var name = "Step" + step;
                var prop = GetType().GetProperty(name);
                prop?.SetValue(this, true);
            }

            // For document indexes 0 to 10, each existing ScanN is set to its DocumentScan bit,
            // true or false. For example, a DocumentScan with bit 8 set makes Scan8 true.
            for (var i = 0; i < 11; i++)
            {
                var check = Functions.CheckBit(NewVersionClient.Requisites.DocumentScan, i);
                var name = "Scan" + i;
                var prop = GetType().GetProperty(name);
                prop?.SetValue(this, check);
            }
        }
        #endregion

        /// <summary>
        /// When true, CreateComments keeps deleted comments in the list. A change takes effect only
        /// on the next CreateComments call.
        /// </summary>
        public bool ShowDeletedComments { get; set; }

        /// <summary>
        /// With needLoad, the comments are first re-read from the repository into NewVersionClient.
        /// Because &amp;&amp; binds tighter than ||, the skip test reads: empty text, or deleted
        /// while ShowDeletedComments is false. A deleted comment with text is therefore kept only
        /// when ShowDeletedComments is on.
        /// </summary>
        public void CreateComments(bool needLoad = false)
        {
            if (needLoad) NewVersionClient.Comments = _quaratra.GetComments(Client.Client.Id);
            // An empty list is assigned before the filled one, so the property raises two
            // notifications with two distinct list instances.
            CommentsList = new List<CommentItem>();
            var cl = new List<CommentItem>();
            foreach (var comment in NewVersionClient.Comments)
            {
                if (comment.Text.IsNullOrEmpty() || comment.IsDeleted && !ShowDeletedComments) continue;
                cl.Add(new CommentItem
                {
                    Date = comment.DateCreate.ToShortDateString(),
                    Content = comment.Text,
                    Index = comment.Id,
                    IsDeleted = comment.IsDeleted
                });
            }

            CommentsList = cl;
        }

        /// <summary>
        /// Copies the five address parts into the legal fields through GetNonNull. The display text
        /// is built from a Requisites constructed from the Address. Equality with FactAddress is
        /// then a plain comparison of the two display strings, so any difference in a part, even a
        /// letter's case, counts as unequal.
        /// </summary>
        public void SetNewLegalAddress(Address adr)
        {
            NewVersionClient.Requisites.ZipCode = adr.ZipCode.GetNonNull();
            NewVersionClient.Requisites.Region = adr.Region.GetNonNull();
            NewVersionClient.Requisites.Town = adr.Town.GetNonNull();
            NewVersionClient.Requisites.Street = adr.Street.GetNonNull();
            NewVersionClient.Requisites.House = adr.House.GetNonNull();

            LegalAddress = CreateAddressTextBlock(new Requisites(adr), true);
            // If the strings match, the setter also copies the legal parts into the fact fields.
            // If not, it only reveals the fact panel.
            AddressesEquail = LegalAddress.Equals(FactAddress);
            CheckChange();
        }

        /// <summary>
        /// Mirrors SetNewLegalAddress for the F fields, building the display text with the legal
        /// flag false.
        /// </summary>
        public void SetNewFactAddress(Address adr)
        {
            NewVersionClient.Requisites.ZipCodeF = adr.ZipCode.GetNonNull();
            NewVersionClient.Requisites.RegionF = adr.Region.GetNonNull();
            NewVersionClient.Requisites.TownF = adr.Town.GetNonNull();
            NewVersionClient.Requisites.StreetF = adr.Street.GetNonNull();
            NewVersionClient.Requisites.HouseF = adr.House.GetNonNull();
            FactAddress = CreateAddressTextBlock(new Requisites(adr), false);
            AddressesEquail = LegalAddress.Equals(FactAddress);
            CheckChange();
        }

        /// <summary>
        /// Joins the non-empty parts with newlines, with the house last and no newline after it.
        /// For example, zip 123456, empty region, town T, street S and house 5 give
        /// "123456\nT\nS\n5". An empty house leaves a trailing newline. The legal flag chooses
        /// between the plain fields and the F fields.
        /// </summary>
        private string CreateAddressTextBlock(Requisites adrs, bool legal)
        {
            var toReturn = new StringBuilder();
            if (legal)
            {
                if (!adrs.ZipCode.IsNullOrEmpty()) toReturn.Append(adrs.ZipCode + "\n");
                if (!adrs.Region.IsNullOrEmpty()) toReturn.Append(adrs.Region + "\n");
                if (!adrs.Town.IsNullOrEmpty()) toReturn.Append(adrs.Town + "\n");
                if (!adrs.Street.IsNullOrEmpty()) toReturn.Append(adrs.Street + "\n");
                if (!adrs.House.IsNullOrEmpty()) toReturn.Append(adrs.House);
                return toReturn.ToString();
            }

            if (!adrs.ZipCodeF.IsNullOrEmpty()) toReturn.Append(adrs.ZipCodeF + "\n");
            if (!adrs.RegionF.IsNullOrEmpty()) toReturn.Append(adrs.RegionF + "\n");
            if (!adrs.TownF.IsNullOrEmpty()) toReturn.Append(adrs.TownF + "\n");
            if (!adrs.StreetF.IsNullOrEmpty()) toReturn.Append(adrs.StreetF + "\n");
            if (!adrs.HouseF.IsNullOrEmpty()) toReturn.Append(adrs.HouseF);
            return toReturn.ToString();
        }

        /// <summary>
        /// Always writes four lines, each ending in a newline, with captions for the bank
        /// identifier and the two accounts. A null part concatenates as an empty string, so the
        /// captions appear even when the values are missing.
        /// </summary>
        private void CreateBankTextBlock(Requisites bank)
        {
            var sb = new StringBuilder();
            sb.Append(bank.BankName + "\n");
            sb.Append("БИК: " + bank.Bik + "\n");
            sb.Append("Корр. счет: " + bank.CorrAccaunt + "\n");
            sb.Append("Cчет клиента: " + bank.Accaunt + "\n");
            BankRequisites = sb.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the caller's member name. The null-conditional skips the
        /// call when no handler is attached.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Needs Client and NewVersionClient both assigned. It depends on ClientQuaratra.Equals to
        /// detect every edited field.
        /// </summary>
        private void CheckChange()
        {
            // The same comparison gives SaveAll its early return, so the button state and the save
            // decision agree.
            SaveEnabled = !NewVersionClient.Equals(Client);
        }

        /// <summary>
        /// Copies the bank details into the working requisites, refreshes BankRequisites from them
        /// and re-checks changes.
        /// </summary>
        public void SetNewBank(BankDetails bank)
        {
            NewVersionClient.Requisites.SetBank(bank);
            CreateBankTextBlock(NewVersionClient.Requisites);
            CheckChange();
        }

        /// <summary>
        /// Returns the repository's int directly. It does not consult the CurrentUser property or
        /// Settings.
        /// </summary>
        public int GetCurrentUser()
        {
            return _quaratra.GetCurrentUser();
        }


        
        /// <summary>
        /// Marks step 9 and its date, then stamps the client's contract with today's date, Type 1
        /// and the current user id and saves it. The contract goes into NewVersionClient, then the
        /// steps row is saved. Assigning Step9 afterwards re-runs its setter, which sets the bit
        /// again and refreshes SaveEnabled. Clearing _signFlag stops Closing from asking again.
        /// </summary>
        public void SignContract()
        {
            NewVersionClient.SignSteps.Step = Functions.SetBit(NewVersionClient.SignSteps.Step, 9);
            NewVersionClient.SignSteps.SetDate(9);
            var contract = _quaratra.GetContract(NewVersionClient.Client.Id);
            contract.Date = DateTime.Today;
            contract.Type = 1;
            contract.User = CurrentUser.Id;
            _quaratra.Save(contract);
            NewVersionClient.Contract = contract;
            SaveSteps();
            SubsEnable = false;
            Step9 = true;
            _signFlag = false;
            // Rebuilt from NewVersionClient because the contract date just changed.
            ShortClientName =
                $"{NewVersionClient.Requisites.FirmShortName}\nДоговор № {NewVersionClient.Contract.Id} от {NewVersionClient.Contract.Date.ToShortDateString()}\nId клиента в базе данных {NewVersionClient.Client.Id}";
        }

        /// <summary>
        /// Получение образа со сканера
        /// </summary>
        public async void DocumentScan(int index)
        {
            // Index 6 is the contract, scanned as several pages by ContractScan on a thread-pool
            // thread. Other indexes take one image from GetScan through the viewer and the same
            // save-and-mark sequence as GetImageFromClipboard.
            if (index == 6)
            {
                await Task.Run(() => ContractScan());
                return;
            }

            var content = Functions.GetScan();
            var ive = new ImageViewer(true)
            {
                ContentImage = content,
                DateCreate = DateTime.Now
            };
            if (index == 4)
            {
                ive.ShowPassport = true;
                ive.PaspNum = NewVersionClient.Requisites.PaspNum;
                ive.PaspCod = NewVersionClient.Requisites.PaspCod;
                ive.PaspWho = NewVersionClient.Requisites.PaspWho;
                ive.PaspDate = NewVersionClient.Requisites.PaspDate;
            }


            // Cancelling the viewer keeps the scanned image out of storage.
            if (ive.ShowDialog() != true) return;
            var nps = new ImageStorage
            {
                Type = index,
                ClientId = NewVersionClient.Client.Id,
                Content = Functions.ImageToByte(ive.ContentImage)
            };

            // As with the clipboard path, passport fields are merged back only for index 4.
            if (index == 4)
            {
                NewVersionClient.Requisites.PaspNum =
                    NewVersionClient.Requisites.PaspNum.GetNonEmpty(ive.PaspNum);
                NewVersionClient.Requisites.PaspCod =
                    NewVersionClient.Requisites.PaspCod.GetNonEmpty(ive.PaspCod);
                NewVersionClient.Requisites.PaspWho =
                    NewVersionClient.Requisites.PaspWho.GetNonEmpty(ive.PaspWho);
                NewVersionClient.Requisites.PaspDate = ive.PaspDate == DateTime.MinValue
                    ? NewVersionClient.Requisites.PaspDate
                    : ive.PaspDate;
            }


            ShowInfoPanel("Сохранение изображения");
            var result = await _quaratra.Save(nps);
            ShowInfoPanel();
            Functions.ShowSaveResult(result);
            // The bits and steps are recorded only after an empty result string.
            if (!result.IsNullOrEmpty()) return;
            NewVersionClient.Requisites.DocumentScan =
                Functions.SetBit(NewVersionClient.Requisites.DocumentScan, index);
            SaveRequisites();
            // A negative step value means this document type has no signing step.
            var ind = Functions.DocumentIndexToStep(index);
            if (ind >= 0)
            {
                NewVersionClient.SignSteps.Step = Functions.SetBit(NewVersionClient.SignSteps.Step, ind);
                NewVersionClient.SignSteps.SetDate(ind);
                SaveSteps();
            }

            SetSteps();
        }

        /// <summary>
        /// Scans several pages into a file, reads its bytes into a type-6 ImageStorage and saves
        /// it. .Result blocks this pool thread until the save completes. An exception from the
        /// scanner, the file read or the save ends in a message box showing its text.
        /// </summary>
        private void ContractScan()
        {
            try
            {
                var scanMany = new Tools.Scanner2.MultiScan();
                var scFile = scanMany.ScanMany();
                var nps = new ImageStorage
                {
                    Type = 6,
                    ClientId = NewVersionClient.Client.Id,
                    Content = File.ReadAllBytes(scFile)
                };

                ShowInfoPanel("Сохранение изображения");
                var result = _quaratra.Save(nps).Result;
                ShowInfoPanel();
                Functions.ShowSaveResult(result);
                // A failed save returns inside the try, so nothing is marked.
                if (!result.IsNullOrEmpty()) return;
                NewVersionClient.Requisites.DocumentScan =
                    Functions.SetBit(NewVersionClient.Requisites.DocumentScan, 6);
                SaveRequisites();
                // Uses the same mapping as the other image paths, with the contract's fixed type
                // 6.
                var ind = Functions.DocumentIndexToStep(6);
                if (ind >= 0)
                {
                    NewVersionClient.SignSteps.Step = Functions.SetBit(NewVersionClient.SignSteps.Step, ind);
                    NewVersionClient.SignSteps.SetDate(ind);
                    SaveSteps();
                }

                SetSteps();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Skips the write when the DocumentScan bits equal the snapshot's. After writing, only
        /// DocumentScan is copied into Client, so other edited requisite fields still count as
        /// changes for CheckChange and SaveAll.
        /// </summary>
        private void SaveRequisites()
        {
            if (NewVersionClient.Requisites.DocumentScan == Client.Requisites.DocumentScan) return;
            _quaratra.SaveRequisites(NewVersionClient.Requisites);
            Client.Requisites.DocumentScan = NewVersionClient.Requisites.DocumentScan;
        }

        /// <summary>
        /// A steps row with Id 0 gets its ClientId first so that the stored row links to the
        /// client. The save runs in either case.
        /// </summary>
        private void SaveSteps()
        {
            if (NewVersionClient.SignSteps.Id == 0)
                NewVersionClient.SignSteps.ClientId = NewVersionClient.Client.Id;
            _quaratra.Save(NewVersionClient.SignSteps);
        }

        /// <summary>
        /// Просмотр документа 
        /// </summary>
        public async void View(int index)
        {
            // Index 6 opens the stored contract through ShowContract on a thread-pool thread.
            // Other indexes load the stored bytes for this client and index.
            if (index == 6)
            {
                await Task.Run(() => ShowContract());
                return;
            }
            ShowInfoPanel("Загрузка изображения");
            var image = await _quaratra.LoadImageStorageAsync(NewVersionClient.Client.Id, index);
            ShowInfoPanel();
            // A missing record shows an error message and stops before any decoding.
            if (image == null)
            {
                MessageBox.Show(
                    "Не найден файл изображения для этого пункта, если Вы уверены, что он должен быть, обратитесь к администратору базы данных",
                    "Что-то пошло не так...", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            try
            {
#pragma warning disable CA1416 // Проверка совместимости платформы
                // The bytes are decoded as a Bitmap. If decoding fails, for example for PDF
                // content, control moves to the catch below. The catch also receives any later
                // failure in this block, including one from the save.
                using (var ms = new MemoryStream(image.Content))
                {
                    var img = new Bitmap(ms);
                    var ive = new ImageViewer(false)
                    {
                        ContentImage = img,
                        DateCreate = image.DateCreate
                    };
                    // Only index 4 gets the passport fields and the extra buttons in the viewer.
                    if (index == 4)
                    {
                        ive.ShowPassport = true;
                        ive.PaspNum = NewVersionClient.Requisites.PaspNum;
                        ive.PaspCod = NewVersionClient.Requisites.PaspCod;
                        ive.PaspWho = NewVersionClient.Requisites.PaspWho;
                        ive.PaspDate = NewVersionClient.Requisites.PaspDate;
                        ive.ButtonsView = true;
                    }

                    // Only an OK from the viewer leads to merging fields and writing the image
                    // back.
                    if (ive.ShowDialog() != true) return;
                    if (index == 4)
                    {
                        NewVersionClient.Requisites.PaspNum =
                            NewVersionClient.Requisites.PaspNum.GetNonEmpty(ive.PaspNum);
                        NewVersionClient.Requisites.PaspCod =
                            NewVersionClient.Requisites.PaspCod.GetNonEmpty(ive.PaspCod);
                        NewVersionClient.Requisites.PaspWho =
                            NewVersionClient.Requisites.PaspWho.GetNonEmpty(ive.PaspWho);
                        NewVersionClient.Requisites.PaspDate = ive.PaspDate == DateTime.MinValue
                            ? NewVersionClient.Requisites.PaspDate
                            : ive.PaspDate;
                    }

                    // CheckChange runs here because the passport edits now sit only in
                    // NewVersionClient. This path sets no DocumentScan bit or step, since the
                    // document was already stored.
                    CheckChange();
                    // The edited image is saved as a new ImageStorage with the same type and
                    // client, built from the viewer's content.
                    image = new ImageStorage
                    {
                        Type = index,
                        ClientId = NewVersionClient.Client.Id,
                        Content = Functions.ImageToByte(ive.ContentImage)
                    };
                    ShowInfoPanel("Сохранение изображения");
                    var result = await _quaratra.Save(image);
                    ShowInfoPanel();
                    Functions.ShowSaveResult(result);
                }
            }
            catch
            {
#pragma warning restore CA1416 // Проверка совместимости платформы
                // The file name is the current millisecond plus .pdf in the working directory, for
                // example 437.pdf. The shell opens it with the default handler, and the file is
                // deleted once that process exits.
                var fileName = DateTime.Now.Millisecond + ".pdf";
                File.WriteAllBytes(fileName, image.Content);
                var proc = new System.Diagnostics.Process
                {
                    StartInfo =
                    {
                        FileName = fileName,
                        UseShellExecute = true
                    }
                };

                proc.Start();
                // WaitForExit blocks the calling thread until the opened process ends. Only then
                // is the file removed.
                proc.WaitForExit();
                File.Delete(fileName);
            }


        }

        /// <summary>
        /// Runs on a pool thread from View and blocks on .Result for the type-6 record. A null
        /// record or null content gives a message instead of a file.
        /// </summary>
        private void ShowContract()
        {
            ShowInfoPanel("Поиск договора");
            var cont = _quaratra.LoadImageStorageAsync(NewVersionClient.Client.Id, 6).Result;
            ShowInfoPanel();
            if (cont?.Content == null)
            {
                MessageBox.Show("Не удалось найти скан договора этого водителя");
                return;
            }

            // Uses the same millisecond-named file, shell open, wait and delete sequence as View's
            // fallback path.
            var fileName = DateTime.Now.Millisecond + ".pdf";
            File.WriteAllBytes(fileName, cont.Content);
            var proc = new System.Diagnostics.Process
            {
                StartInfo =
                {
                    FileName = fileName,
                    UseShellExecute = true
                }
            };

            proc.Start();
            proc.WaitForExit();
            File.Delete(fileName);
        }

        /// <summary>
        /// Получение образа с диска 
        /// </summary>
        public async void DocumentLoad(int index)
        {
            // The filter offers JPG images or PDF documents, and the dialog starts on the desktop.
            var ofd = new OpenFileDialog
            {
                Filter =
                    "Изображения (*.JPG)|*.JPG|Документы PDF (*.pdf)|*.pdf",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };
            // Cancelling the file dialog returns without any change.
            if (ofd.ShowDialog() != true) return;
            // The check ignores case, so a file ending in "PDF" is also saved as a PDF.
            if (ofd.FileName.EndsWith("pdf", StringComparison.OrdinalIgnoreCase))
            {
                // A PDF skips the viewer and is stored as raw bytes by SavePdf, which returns at
                // once without waiting.
                SavePdf(ofd.FileName, index);
                return;
            }

            // Any name not ending in pdf is opened as a Bitmap and shown in the viewer like a
            // scan.
            var ive = new ImageViewer(true)
            {
                ContentImage = new Bitmap(ofd.FileName),
                DateCreate = DateTime.Now
            };
            if (index == 4)
            {
                ive.ShowPassport = true;
                ive.PaspNum = NewVersionClient.Requisites.PaspNum;
                ive.PaspCod = NewVersionClient.Requisites.PaspCod;
                ive.PaspWho = NewVersionClient.Requisites.PaspWho;
                ive.PaspDate = NewVersionClient.Requisites.PaspDate;
            }

            // After OK, the flow matches DocumentScan: store, mark the scan bit, record any step
            // and re-sync.
            if (ive.ShowDialog() != true) return;
            var nps = new ImageStorage
            {
                Type = index,
                ClientId = NewVersionClient.Client.Id,
                Content = Functions.ImageToByte(ive.ContentImage)
            };

            if (index == 4)
            {
                NewVersionClient.Requisites.PaspNum =
                    NewVersionClient.Requisites.PaspNum.GetNonEmpty(ive.PaspNum);
                NewVersionClient.Requisites.PaspCod =
                    NewVersionClient.Requisites.PaspCod.GetNonEmpty(ive.PaspCod);
                NewVersionClient.Requisites.PaspWho =
                    NewVersionClient.Requisites.PaspWho.GetNonEmpty(ive.PaspWho);
                NewVersionClient.Requisites.PaspDate = ive.PaspDate == DateTime.MinValue
                    ? NewVersionClient.Requisites.PaspDate
                    : ive.PaspDate;
            }

            ShowInfoPanel("Сохранение изображения");
            var result = await _quaratra.Save(nps);
            ShowInfoPanel();
            Functions.ShowSaveResult(result);
            if (!result.IsNullOrEmpty()) return;
            NewVersionClient.Requisites.DocumentScan =
                Functions.SetBit(NewVersionClient.Requisites.DocumentScan, index);
            SaveRequisites();
            var ind = Functions.DocumentIndexToStep(index);
            if (ind >= 0)
            {
                NewVersionClient.SignSteps.Step = Functions.SetBit(NewVersionClient.SignSteps.Step, ind);
                NewVersionClient.SignSteps.SetDate(ind);
                SaveSteps();
            }

            SetSteps();
        }

        /// <summary>
        /// Runs the same save-and-mark sequence as the image paths, but with the file's bytes
        /// unchanged. It runs on the thread pool and is not awaited, so DocumentLoad finishes
        /// before the save does.
        /// </summary>
        private void SavePdf(string fileName, int index)
        {
            Task.Run(async () =>
            {
                var nps = new ImageStorage
                {
                    Type = index,
                    ClientId = NewVersionClient.Client.Id,
                    Content = File.ReadAllBytes(fileName)
                };

                ShowInfoPanel("Сохранение изображения");
                var result = await _quaratra.Save(nps);
                ShowInfoPanel();
                Functions.ShowSaveResult(result);
                if (!result.IsNullOrEmpty()) return;
                NewVersionClient.Requisites.DocumentScan =
                    Functions.SetBit(NewVersionClient.Requisites.DocumentScan, index);
                SaveRequisites();
                var ind = Functions.DocumentIndexToStep(index);
                if (ind >= 0)
                {
                    NewVersionClient.SignSteps.Step = Functions.SetBit(NewVersionClient.SignSteps.Step, ind);
                    NewVersionClient.SignSteps.SetDate(ind);
                    SaveSteps();
                }

                SetSteps();
            });
        }

        /// <summary>
        /// Marks step 8 with Date8 set to now. Assigning Step8 re-runs its setter, which sets the
        /// bit again and refreshes SaveEnabled, and the steps row is then saved.
        /// </summary>
        public void SetSignUp()
        {
            NewVersionClient.SignSteps.Step = Functions.SetBit(NewVersionClient.SignSteps.Step, 8);
            NewVersionClient.SignSteps.Date8 = DateTime.Now;
            Step8 = true;
            SaveSteps();
        }

        /// <summary>
        /// Uses the current contract Id once step 9 is set, and otherwise the next number from
        /// Functions. A stored Id of 0 also falls back to the next number.
        /// </summary>
        public async void PrintContract()
        {
            var numContract = Functions.CheckBit(NewVersionClient.SignSteps.Step, 9)
                ? NewVersionClient.Contract.Id
                : Functions.GetNextNumContract(NewVersionClient.Client.Id);
            if (numContract == 0) numContract = Functions.GetNextNumContract(NewVersionClient.Client.Id);

            // The defaults are for LegalForm 1. The signer name is ChifName, or when ChifName is
            // null the joined SurName, Name and Patron, because ?? binds looser than + and the
            // whole concatenation is the fallback.
            var ipOrOoo = "Индивидуальный предприниматель ";
            var ipOrOoo2 = ", именуемый ";
            var ipOrOoo3 = "Индивидуальный предприниматель" ;
            var ipOrOoo4 = "Индивидуальный предприниматель " + (NewVersionClient.Requisites.ChifName ?? NewVersionClient.Requisites.SurName + " " +
                                                       NewVersionClient.Requisites.Name + " " +
                                                       NewVersionClient.Requisites.Patron);
            var ogrn = "ОГРНИП ";
            var passport = "\nПаспорт " + NewVersionClient.Requisites.PaspNum + " выдан: " +
                           NewVersionClient.Requisites.PaspDate.ToShortDateString() + " " +
                           NewVersionClient.Requisites.PaspWho + ", код подразделения: " +
                           NewVersionClient.Requisites.PaspCod;
            var factAddress =
                "\nАдрес для корреспонденции: \n" + NewVersionClient.Requisites.ZipCodeF + " " +
                NewVersionClient.Requisites.RegionF + " " + NewVersionClient.Requisites.TownF + " " +
                NewVersionClient.Requisites.StreetF + " " + NewVersionClient.Requisites.HouseF;
            // Any other LegalForm switches to the company wording. FirmShortName and ChifName are
            // read from Client, the saved snapshot, not from NewVersionClient. The passport and
            // correspondence address parts become empty strings.
            if (NewVersionClient.Requisites.LegalForm != 1)
            {
                ipOrOoo = Client.Requisites.FirmShortName + " в лице генерального директора ";
                ipOrOoo2 = ", именуемое ";
                ipOrOoo3 = Client.Requisites.ChifName;
                ipOrOoo4 = Client.Requisites.FirmShortName;
                ogrn = "ОГРН ";
                passport = "";
                factAddress = "";
            }

            // The legal address goes on one line with space separators, after a leading newline.
            var address = "\n" + NewVersionClient.Requisites.ZipCode + " " + NewVersionClient.Requisites.Region + " " +
                          NewVersionClient.Requisites.Town + " " + NewVersionClient.Requisites.Street + " " +
                          NewVersionClient.Requisites.House;

            // The INN prefers ChifInn when it is non-empty, the phone prefers ChifPhone over the
            // client phone, and the email line is added only when IsClear reports the address as
            // not clear.
            var doc = new DocProcessor
            {
                NumContract = numContract.ToString(),
                Ip = ipOrOoo + (NewVersionClient.Requisites.ChifName ?? NewVersionClient.Requisites.SurName + " " + NewVersionClient.Requisites.Name + " " + NewVersionClient.Requisites.Patron) + ipOrOoo2,
                InFace = _quaratra.GetInFace(Settings.Default.CurrentUser),
                Ogrn = ogrn + NewVersionClient.Requisites.Ogrn,
                Inn = NewVersionClient.Requisites.ChifInn.IsNullOrEmpty()
                    ? NewVersionClient.Requisites.Inn
                    : NewVersionClient.Requisites.ChifInn,
                Phone = NewVersionClient.Requisites.ChifPhone ?? NewVersionClient.Client.Phone,
                Address = address,
                Email = NewVersionClient.Requisites.Email.IsClear()
                    ? ""
                    : "\ne-mail: " + NewVersionClient.Requisites.Email,
                BankName = NewVersionClient.Requisites.BankName,
                BankBik = NewVersionClient.Requisites.Bik,
                BankCorrAccaunt = NewVersionClient.Requisites.CorrAccaunt,
                BankAccaunt = NewVersionClient.Requisites.Accaunt,
                Passport = passport,
                Manager = CurrentUser.ShortName,
                Sign = ipOrOoo3,
                Head = ipOrOoo4,
                FactAdr = factAddress
            };
            // The contract date is today, or Date9 once step 9 is set. A year before 2000, such as
            // DateTime.MinValue, means step 9 is set without a real date. In that case today is
            // used, SignContract stamps the contract, and SaveEnabled is forced on so Closing
            // offers to save.
            var contractDate = DateTime.Today;
            if (Functions.CheckBit(NewVersionClient.SignSteps.Step, 9)) contractDate = NewVersionClient.SignSteps.Date9;
            if (contractDate.Year < 2000)
            {
                contractDate = DateTime.Today;
                SignContract();
                SaveEnabled = true;
            }

            // This check runs after any automatic signing, so _signFlag is raised only when the
            // contract is printed with step 9 still off.
            if (!Functions.CheckBit(NewVersionClient.SignSteps.Step, 9)) _signFlag = true;
            doc.CreateContract(contractDate);
        }

        /// <summary>
        /// Marks step 3 and saves the steps before the invoice dialog opens, so the step stays
        /// recorded even if the dialog is cancelled. The dialog starts with a sum of 900 and
        /// today's date. On OK the invoice is saved and InvoiceNum regenerated.
        /// </summary>
        public void ObmetoInvoice()
        {
            NewVersionClient.SignSteps.Step = Functions.SetBit(NewVersionClient.SignSteps.Step, 3);
            NewVersionClient.SignSteps.Date3 = DateTime.Now;
            Step3 = true;
            SaveSteps();

            var inv = new Invoice
            {
                ClientId = NewVersionClient.Client.Id,
                SummInvoice = 900.ToString(),
                DateInvoice = DateTime.Today
            };
            if (inv.ShowDialog() != true) return;
            Functions.ShowSaveResult(_quaratra.Save(inv.NewInvoice));
            InvoiceNum = _quaratra.GenInvoice(NewVersionClient.Client.Id);
        }

        /// <summary>
        /// Continues only on an explicit Yes. It then records step 4 with Date4 set to now, saves
        /// the steps and calls SetObmetoGetCoins for this client id.
        /// </summary>
        public void ObmetoGetCoins()
        {
            if (MessageBox.Show(
                    "Вы уверены, что клиент " + NewVersionClient.Requisites.ChifName +
                    " оплатил счет ОКЭП?\nЕсли вы случайно нажмете эту кнопку, то не сможете польность сами отменить эту отметку просто убрав галочку.",
                    "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) != MessageBoxResult.Yes) return;

            NewVersionClient.SignSteps.Step = Functions.SetBit(NewVersionClient.SignSteps.Step, 4);
            NewVersionClient.SignSteps.Date4 = DateTime.Now;
            Step4 = true;
            SaveSteps();

            _quaratra.SetObmetoGetCoins(NewVersionClient.Client.Id);
        }

        // Создание документа для ДИАДОК
        public void PrintDiadoc()
        {
            // Unlike PrintContract, this takes every value from NewVersionClient. Both addresses
            // are joined on one line with spaces, Post comes from ChifPost and FullName is the
            // firm's full name.
            var diadoc = new DocProcessor
            {
                Post = NewVersionClient.Requisites.ChifPost,
                Ip = NewVersionClient.Requisites.ChifName ?? NewVersionClient.Requisites.SurName + " " + NewVersionClient.Requisites.Name + " " + NewVersionClient.Requisites.Patron,
                Ogrn = NewVersionClient.Requisites.Ogrn,
                Inn = NewVersionClient.Requisites.ChifInn.IsNullOrEmpty()
                    ? NewVersionClient.Requisites.Inn
                    : NewVersionClient.Requisites.ChifInn,
                BankName = NewVersionClient.Requisites.BankName,
                BankBik = NewVersionClient.Requisites.Bik,
                BankCorrAccaunt = NewVersionClient.Requisites.CorrAccaunt,
                BankAccaunt = NewVersionClient.Requisites.Accaunt,
                Address = NewVersionClient.Requisites.ZipCode + " " + NewVersionClient.Requisites.Region + " " +
                          NewVersionClient.Requisites.Town + " " + NewVersionClient.Requisites.Street + " " +
                          NewVersionClient.Requisites.House,
                AddressFact = NewVersionClient.Requisites.ZipCodeF + " " + NewVersionClient.Requisites.RegionF + " " +
                              NewVersionClient.Requisites.TownF + " " + NewVersionClient.Requisites.StreetF + " " +
                              NewVersionClient.Requisites.HouseF,
                Phone = NewVersionClient.Requisites.ChifPhone ?? NewVersionClient.Client.Phone,
                Email = NewVersionClient.Requisites.Email,
                FullName = NewVersionClient.Requisites.FirmFullName
            };
            diadoc.CreateDiadoc();
        }

        /// <summary>
        /// The recipient, sender and password come from app settings keys. The sender display name
        /// is the current user's ShortName, or null when no user is found. The attachment is the
        /// stored type-7 document for this client.
        /// </summary>
        public async void SendEmailDiadoc()
        {
            var mail = new EmailProcessor
            {
                AddressTo = System.Configuration.ConfigurationManager.AppSettings["DiadocEmail"],
                AddressFrom = System.Configuration.ConfigurationManager.AppSettings["EmailLogin"],
                Password = System.Configuration.ConfigurationManager.AppSettings["EmailPassword"],
                Body = "",
                NameFrom = _quaratra.GetUser(Settings.Default.CurrentUser)?.ShortName,
                Subject = "Доступ в ДИАДОК"
            };
            ShowInfoPanel("Загрузка изображения");
            var nps = await _quaratra.LoadImageStorageAsync(NewVersionClient.Client.Id, 7);
            // Without a type-7 record nothing is sent, and the method returns after the message.
            if (nps == null)
            {
                MessageBox.Show("В базе данных не наден скан заявки. В ДИАДОК отправлять нечего.",
                    "Ничего не выйдет...", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            ShowInfoPanel();
            // The stored bytes are wrapped in a MemoryStream and handed to the mail as its
            // content.
            mail.Content = new MemoryStream(nps.Content);
            ShowInfoPanel("Отправка письма в " + mail.AddressTo);
            await mail.SendEmailAsync();
            ShowInfoPanel();
            // Step6 is set only after SendEmailAsync completes. Its setter writes bit 6 and
            // recomputes Step56, but the steps row is not saved here; SaveAll's call to SaveSteps
            // stores it later.
            Step6 = true;
        }

        /// <summary>
        /// Shows the two prompts in order. First it offers to mark a printed but unsigned contract,
        /// then it offers to save. Signing first means the save check already sees the new step 9
        /// state and the SaveEnabled refreshed by the Step9 setter.
        /// </summary>
        public void Closing()
        {
            if (_signFlag && MessageBox.Show(
                    "Контракт был напечатан и вероятно подписан, но отметка о подписании не была проставлена (Вы не нажали кнопку с ручкой).\n\n Сделать отметку?",
                    "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                SignContract();
            if (SaveEnabled && MessageBox.Show(
                    "Имеются несохраненные изменения в паспорте этого клиента.\n\n Сохранить их?", "Внимание",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                SaveAll();
        }

        /// <summary>
        /// Null or empty text hides the panel; any other text shows the panel with that text.
        /// </summary>
        private void ShowInfoPanel(string text = null)
        {
            if (string.IsNullOrEmpty(text))
                InfoPanelVisible = false;
            else
            {
                InfoText = text;
                InfoPanelVisible = true;
            }
        }

        /// <summary>
        /// Fills only Inn, preferring ChifInn when it is non-empty, plus Ogrn and the signer name,
        /// using the same ?? fallback as PrintContract, before CreateProxy.
        /// </summary>
        public void PrintProxy()
        {
            var doc = new DocProcessor
            {
                Inn = NewVersionClient.Requisites.ChifInn.IsNullOrEmpty()
                    ? NewVersionClient.Requisites.Inn
                    : NewVersionClient.Requisites.ChifInn,
                Ogrn = NewVersionClient.Requisites.Ogrn,
                Ip = NewVersionClient.Requisites.ChifName ?? NewVersionClient.Requisites.SurName + " " + NewVersionClient.Requisites.Name + " " +
                                                             NewVersionClient.Requisites.Patron
            };

            doc.CreateProxy();
        }

        

        /// <summary>
        /// On OK, overwrites the contact, chief and passport fields of NewVersionClient with the
        /// dialog's values, with both phones passed through GetPhone. PlateCar is assigned again so
        /// its display and GetNonNull rule apply. FullNameAndContact is rebuilt in the same format
        /// Initial uses.
        /// </summary>
        public void OpenContactsEditor()
        {
            var contacts = new ContactsEditor(NewVersionClient);
            if (contacts.ShowDialog() == true)
            {
                NewVersionClient.Requisites.SurName = contacts.ContactSurName;
                NewVersionClient.Requisites.Name = contacts.ContactName;
                NewVersionClient.Requisites.Patron = contacts.ContactPatron;
                NewVersionClient.Requisites.Inn = contacts.ContactInn;
                NewVersionClient.Client.Phone = Functions.GetPhone(contacts.ContactPhone);
                NewVersionClient.Requisites.Email = contacts.ContactEmail;
                NewVersionClient.Requisites.Plate = contacts.ContactPlate;
                NewVersionClient.Requisites.ChifName = contacts.FirmChifNameNew;
                NewVersionClient.Requisites.ChifPost = contacts.FirmChifPostNew;
                NewVersionClient.Requisites.ChifInn = contacts.FirmChifInnNew;
                NewVersionClient.Requisites.ChifPhone = Functions.GetPhone(contacts.FirmChifPhoneNew);
                NewVersionClient.Requisites.PaspNum = contacts.FirmChifPaspNum ;
                NewVersionClient.Requisites.PaspWho = contacts.FirmChifPaspWho;
                NewVersionClient.Requisites.PaspCod = contacts.FirmChifPaspCod;
                NewVersionClient.Requisites.PaspDate = contacts.FirmChifPaspDate;
                PlateCar = NewVersionClient.Requisites.Plate;
                CheckChange();
                FullNameAndContact = NewVersionClient.Requisites.SurName + " " + NewVersionClient.Requisites.Name + " " + NewVersionClient.Requisites.Patron + " " + Functions.GetStringPhone( NewVersionClient.Client.Phone) + "\n" + NewVersionClient.Requisites.Email;
            }
        }

        #region Работа с ИНН

        /// <summary>
        /// Passing false only unlocks the fields. Passing true, the default, locks them again and
        /// commits ClientInn and ClientOgrn into NewVersionClient, then re-checks changes.
        /// </summary>
        public void SetReadOnly(bool value = true)
        {
            InnReadOnly = value;
            if (!value) return;
            NewVersionClient.Requisites.Inn = ClientInn;
            NewVersionClient.Requisites.Ogrn = ClientOgrn;
            CheckChange();
        }

        #endregion

        #region Работа с буфером обмена

        /// <summary>
        /// The index picks the text: 0 gives the name block with contacts, 1 the full name, 2 and 3
        /// the addresses, 4 the bank block, and 5 the INN and OGRN lines. The balloon is shown for
        /// any index, including ones that no case handles.
        /// </summary>
        public void ToClipBoard(int index)
        {
            switch (index)
            {
                case 0:
                    Clipboard.SetText(ShortClientName + "\n" + FullNameAndContact);
                    break;
                case 1:
                    Clipboard.SetText(FullClientName);
                    break;
                case 2:
                    // Newlines become spaces, so "123456\nT\nS\n5" is copied as "123456 T S 5".
                    Clipboard.SetText(LegalAddress.Replace("\n", " "));
                    break;
                case 3:
                    Clipboard.SetText(FactAddress.Replace("\n", " "));
                    break;
                case 4:
                    Clipboard.SetText(BankRequisites);
                    break;
                case 5:
                    Clipboard.SetText("ИНН: " + ClientInn + "\nОГРН: " + ClientOgrn);
                    break;
            }
            Functions.BalloonNotify("Скопировано в буфер обмена");
        }

        #endregion
    }
}
