/*
 * Backs the main WPF window: it holds the bindable state of several tabs, raises PropertyChanged
 * from its setters and turns user actions into calls on QuaratraRepository, the Functions helpers
 * and dialog windows. One instance serves a paged contract list, a paged client list by category,
 * the new-client form, user administration, plan and funnel statistics with a drawn diagram,
 * unpaid invoices and a cold-contact list dialled through a soft phone. TryLogin must succeed
 * before most actions, because they read CurrentUser, and a successful login starts the update
 * check. Many actions are async void, so callers cannot await them, and code running right after
 * such a call still sees the old state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using PhoneStation;
using Quaratra.Annotations;
using Quaratra.Model;
using Quaratra.Model.DataBaseTables;
using Quaratra.Model.Focus;
using Quaratra.Properties;
using Quaratra.Tools;
using ServiceStack;
using PrintDialog = System.Windows.Forms.PrintDialog;
using Point = System.Drawing.Point;
using Color = System.Drawing.Color;
using Brush = System.Windows.Media.Brush;
using CallResults = global::Model.CallResults;
using Settings = Quaratra.Properties.Settings;

namespace Quaratra.ViewModel {
    public class Main : INotifyPropertyChanged {

        /// <summary>
        /// Backing field for the contract-tab grid. It is replaced, not cleared, on every load, so
        /// the binding is notified through the ClientViewList setter.
        /// </summary>
        private ObservableCollection<ClientViewItem> _clientViewList;
        /// <summary>
        /// Zero-based page number of the contract-tab list. UpList and DownList step it,
        /// SetClientFilter resets it to 0, and LoadClientViewList multiplies it by the page size to
        /// number the rows.
        /// </summary>
        private int _grp2;
        public ObservableCollection<ClientViewItem> ClientViewList {
            get { return _clientViewList;  }
            set {
                _clientViewList = value;
                OnPropertyChanged(nameof(ClientViewList));
            }
        }
        /// <summary>
        /// Prepares the contract tab. It fills the three combo sources, selects the first entry of
        /// each and reloads page 0 through SetClientFilter. The order of each list matters, because
        /// the selected index, not the text, is what the filter key and GroupActionClick use.
        /// </summary>
        public void LoadTab8() {
            // MailFilterIndex and AppFilterIndex go to the repository as plain numbers inside the
            // filter key, so reordering these strings changes what each index selects.
            MailFilter = new ObservableCollection<string>() { "Все", "Готов к отправке", "Отправлен, но не получен", "Договор получен" };
            MailFilterIndex = 0;
            AppFilter = new ObservableCollection<string>() { "Все", "Зарегистрирован, не может использовать",
                "Зарегистрирован, готов к использованию" };
            AppFilterIndex = 0;
            GroupAction = new ObservableCollection<string>() {
                "Договор отправлен",
                "Договор получен",
                "Договор подписан",
                "Печать договора",
                "Загрузить реестp отправки"
            };
            GroupActionIndex = 0;
            SetClientFilter();
        }

        /// <summary>
        /// Runs the chosen group action on every checked row of ClientViewList. With no row checked
        /// it only shows a message naming the action. GroupActionClick has a case only for indices
        /// 0, 1 and 2, and each case reloads the list from page 0 after the repository call
        /// finishes.
        /// </summary>
        internal async void GroupActionClick() {
            if (!ClientViewList.Any(x => x.IsChecked)) {
                System.Windows.MessageBox.Show("Не выбрано ни одного клиента для выполнения операции \n" + GroupAction[GroupActionIndex],
                    "Невозможно выполнить", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            switch (GroupActionIndex) {
                case 0: {
                    // The Where/Select query is deferred, so IsChecked is read when the repository
                    // enumerates the ids.
                    await _quaratraRepository.SetSendContractAsync(ClientViewList.Where(x => x.IsChecked).Select(x => x.ClientId));
                    // The reload comes after the awaited update so the new contract dates appear.
                    // It also resets paging to page 0 and rebuilds the rows, so every checkbox is
                    // cleared.
                    SetClientFilter();
                }
                    break;
                case 1: {
                    await _quaratraRepository.SetReceivedContractAsync(ClientViewList.Where(x => x.IsChecked).Select(x => x.ClientId));
                    SetClientFilter();
                }
                    break;
                case 2: {
                    await _quaratraRepository.SetSignContract(ClientViewList.Where(x => x.IsChecked).Select(x => x.ClientId));
                    SetClientFilter();
                }
                    break;
            }
        }

        /// <summary>
        /// Moves one page forward. PageStepSize always holds a positive integer string, because its
        /// setter falls back to "10", so int.Parse succeeds. LoadClientViewList returns at its
        /// first await, so the Count check here still sees the page on screen. LoadClientViewList
        /// sets UpStepEnable again once the new page arrives.
        /// </summary>
        public void UpList() {
            int sz = int.Parse(PageStepSize);
            LoadClientViewList(++_grp2, sz);
            DownStepEnable = true;
            UpStepEnable = ClientViewList.Count == sz;
        }

        /// <summary>
        /// Moves one page back. The pre-decrement runs before the load. Down stays enabled only
        /// while the page number is still above 0.
        /// </summary>
        public void DownList() {
            int sz = int.Parse(PageStepSize);
            LoadClientViewList(--_grp2, sz);
            DownStepEnable = _grp2 > 0;
            UpStepEnable = true;
        }

        /// <summary>
        /// Resets the contract list to its first page with a step of 50. Assigning PageStepSize
        /// also sets PageSize through its setter. LoadClientViewList then runs with its defaults
        /// grp 0 and sz 50.
        /// </summary>
        public void SetClientFilter() {
            PageStepSize = "50";
            DownStepEnable = false;
            UpStepEnable = true;
            _grp2 = 0;
            LoadClientViewList();
        }

        /// <summary>
        /// Loads one page of clients for the current filters and builds the grid rows. The clients
        /// come first. Then requisites, contracts, transports and sign steps are fetched in four
        /// batches for the same ids and joined per client in memory. ShowSearchClose is hidden and
        /// ShowSpinner is shown for the duration.
        /// </summary>
        public async void LoadClientViewList(int grp = 0, int sz = 50) {
            ShowSpinner = true;
            ShowSearchClose = false;
            ShowListPanel2 = true;
            // Builds the filter key as "mail-app". For example, MailFilterIndex 2 and
            // AppFilterIndex 1 give "2-1".
            string fData = MailFilterIndex + "-" + AppFilterIndex;
            List<Clients> list = await _quaratraRepository.GetClientsAsync(grp, sz, fData);
            // A page shorter than the step counts as the last page. For example, 37 rows with sz
            // 50 disables the Up button.
            UpStepEnable = list.Count == sz;
            List<Requisites> requisites = await _quaratraRepository.GetRequisitesAsync(list.Select(x => x.Id));
            List<Contract> contracts = await _quaratraRepository.GetContractAsync(list.Select(x => x.Id));
            List<Transports> transports = await _quaratraRepository.LoadCarsAsync(list.Select(x => x.Id));
            List<ClientsSignSteps> steps = await _quaratraRepository.GetStepsAsync(list.Select(x => x.Id));
            // A fresh collection is assigned through the property so the grid rebinds. Rows added
            // afterwards reach the grid through CollectionChanged.
            ClientViewList = new ObservableCollection<ClientViewItem>();
            int i = 1;
            foreach (Clients c in list) {
                // Each lookup takes the first match for the client. A missing requisite, contract
                // or step gives null, and the row falls back to "", "-" or DateTime.MinValue.
                Requisites r = requisites.FirstOrDefault(x => x.ClientId == c.Id);
                Contract cn = contracts.FirstOrDefault(x => x.ClientId == c.Id);
                // Only transports flagged IsTruck are counted. Where returns an empty sequence,
                // not null, so NumTrucks becomes 0 when none match.
                IEnumerable<Transports> tr = transports.Where(x => x.ClientId == c.Id && x.IsTruck);
                ClientsSignSteps step = steps.FirstOrDefault(x => x.ClientId == c.Id);
                // The row number continues across pages. For example, page 2 with size 50 gives
                // rows 101 to 150, because Id = 2*50 + i and i runs from 1.
                ClientViewList.Add(new ClientViewItem {
                    Id = grp * sz + i++,
                    ClientId = c.Id,
                    Firm = r?.FirmShortName ?? "",
                    Name = r?.ChifName ?? "",
                    Phone = StringExtension.ToEasyViewPhone(c.Phone),
                    Contract = cn?.Id.ToString() ?? "-",
                    ContractSigned = step?.Date9.Date ?? DateTime.MinValue,
                    NumTrucks = tr != null ? tr.Count() : 0,
                    DateMailSend = cn?.DateSend.Date ?? DateTime.MinValue,
                    DateMailRecieved = cn?.DateReceived.Date ?? DateTime.MinValue
                });
            }
            // Re-shades every fifth row after the list is complete.
            PaintLines(ClientViewList);
            ShowSpinner = false;
        }


        /// <summary>
        /// Builds the same grid rows for an explicit id list, for example a search result. The
        /// client fetch is synchronous. Rows are numbered from 1 whatever page was shown before,
        /// and the Up/Down buttons are left unchanged.
        /// </summary>
        public async void LoadFromIds(List<int> ids) {
            ShowSpinner = true;
            ShowListPanel2 = true;
            string fData = MailFilterIndex + "-" + AppFilterIndex;
            List<Clients> list = _quaratraRepository.GetClientsByIds(ids);
            List<Requisites> requisites = await _quaratraRepository.GetRequisitesAsync(list.Select(x => x.Id));
            List<Contract> contracts = await _quaratraRepository.GetContractAsync(list.Select(x => x.Id));
            List<Transports> transports = await _quaratraRepository.LoadCarsAsync(list.Select(x => x.Id));
            List<ClientsSignSteps> steps = await _quaratraRepository.GetStepsAsync(list.Select(x => x.Id));
            ClientViewList = new ObservableCollection<ClientViewItem>();
            int i = 1;
            foreach (Clients c in list) {
                Requisites r = requisites.FirstOrDefault(x => x.ClientId == c.Id);
                Contract cn = contracts.FirstOrDefault(x => x.ClientId == c.Id);
                IEnumerable<Transports> tr = transports.Where(x => x.ClientId == c.Id && x.IsTruck);
                ClientsSignSteps step = steps.FirstOrDefault(x => x.ClientId == c.Id);
                ClientViewList.Add(new ClientViewItem {
                    Id = i++,
                    ClientId = c.Id,
                    Firm = r?.FirmShortName ?? "",
                    Name = r?.ChifName ?? "",
                    Phone = StringExtension.ToEasyViewPhone(c.Phone),
                    Contract = cn?.Id.ToString() ?? "-",
                    ContractSigned = step?.Date9.Date ?? DateTime.MinValue,
                    NumTrucks = tr != null ? tr.Count() : 0,
                    DateMailSend = cn?.DateSend.Date ?? DateTime.MinValue,
                    DateMailRecieved = cn?.DateReceived.Date ?? DateTime.MinValue
                });
            }
            PaintLines(ClientViewList);
            ShowSpinner = false;
        }

        /// <summary>
        /// Refreshes the single contract-tab row of clientId in place, without reloading the page.
        /// Firm, name, phone, contract, signed date and truck count are rewritten. The mail dates
        /// are not touched. When the repository returns no client, only the spinner is toggled.
        /// </summary>
        private async void UpdateView(int clientId) {
            ShowSpinner = true;
            List<Clients> list = await _quaratraRepository.GetClientsAsync(clientId);
            Clients c = list.FirstOrDefault();
            if (c != null) {
                ClientViewItem v = ClientViewList.FirstOrDefault(x => x.ClientId == clientId);
                var r = (await _quaratraRepository.GetRequisitesAsync(list.Select(x => x.Id))).FirstOrDefault(x => x.ClientId == c.Id);
                var cn = (await _quaratraRepository.GetContractAsync(list.Select(x => x.Id))).FirstOrDefault(x => x.ClientId == c.Id);
                var tr = (await _quaratraRepository.LoadCarsAsync(list.Select(x => x.Id))).Where(x => x.ClientId == c.Id && x.IsTruck);
                // Only one client id was requested, so the first returned step is taken without
                // matching ClientId.
                var step = (await _quaratraRepository.GetStepsAsync(list.Select(x => x.Id))).FirstOrDefault();
                v.Firm = r?.FirmShortName ?? "";
                v.Name = r?.ChifName ?? "";
                v.Phone = StringExtension.ToEasyViewPhone(c.Phone);
                v.Contract = cn?.Id.ToString() ?? "-";
                v.ContractSigned = step?.Date9.Date ?? DateTime.MinValue;
                v.NumTrucks = tr.Count();
            }
            ShowSpinner = false;
        }

        #region internal properties

        /// <summary>
        /// Colour of the frame and grid pens used by CreateBack and MakeGrid.
        /// </summary>
        private readonly Color _gridColor = Color.Black;
        /// <summary>
        /// Creates the repository before anything else uses it. The five line colours are converted
        /// to WPF brushes for the legend, in the same order as the diagram series, and every series
        /// starts visible. The PBX connection is attempted only when configured, and a leftover
        /// updater file is removed in the background.
        /// </summary>
        public Main() {
            InfoPanelVisible = false;
            _quaratraRepository = new QuaratraRepository();
            LineColors = new List<Color> {
                Color.Crimson,
                Color.BlueViolet,
                Color.DarkGreen,
                Color.Chartreuse,
                Color.Blue
            };
            LineColor = new Brush[5];
            for (int i = 0; i < LineColors.Count; i++) {
                LineColor[i] = GetBrush(LineColors[i]);
            }
            DiagrammEnable = new[] {true, true, true, true, true};
            PhoneButtonEnable = false;
            // AppSettings must contain EnablePbx. Its value is compared exactly and
            // case-sensitively with "true".
            if (ConfigurationManager.AppSettings["EnablePbx"].Equals("true")) {
                TryConnectToPbx();
            }
            // Deletes the Updater.exe that TryStartUpdate may have written on a previous run.
            // Failures, such as the file still being locked, are ignored.
            Task.Run(() => {
                if (File.Exists("Updater.exe")) {
                    try { File.Delete("Updater.exe"); } catch { }
                }
            });
        }

        /// <summary>
        /// Connects to the phone station on a thread-pool thread so the UI is not blocked. Without
        /// a stored phone or password it only notifies the user and keeps the phone button
        /// disabled. Otherwise it creates a new SoftPhone from the settings, subscribes to its line
        /// and call events and starts it. The outcome arrives later through
        /// SoftPhoneOnNewLineState.
        /// </summary>
        private void TryConnectToPbx() {
            Task.Run(() => {
                string phone = Settings.Default.PbxPhone;
                string pass = Settings.Default.PbxPassword;
                string address = Settings.Default.PbxAddress;
                int port = Settings.Default.PbxPort;
                if (phone.IsNullOrEmpty() || pass.IsNullOrEmpty()) {
                    Functions.BalloonNotify("Подключение к АТС не настроено.\nДля настройки откройте Инструменты->Телефон");
                    PhoneButtonEnable = false;
                    return;
                }
                _softPhone = new SoftPhone {
                    Address = address,
                    Port = port,
                    User = phone,
                    Password = pass
                };
                _softPhone.NewLineState += SoftPhoneOnNewLineState;
                _softPhone.NewCallState += SoftPhoneOnNewCallState;
                _softPhone.SoftPhoneCreate();
            });
        }

        /// <summary>
        /// Turns call-progress states into balloon messages. States without a case are ignored.
        /// </summary>
        private void SoftPhoneOnNewCallState(object sender, CallStates callState) {
            switch (callState) {
                case CallStates.Failed: {
                    Functions.BalloonNotify("Попытка звонка завершилась ошибкой");
                    break;
                }
                case CallStates.Established: {
                    Functions.BalloonNotify("Клиент ответил на звонок");
                    break;
                }
                case CallStates.Busy: {
                    Functions.BalloonNotify("Получен ответ 'занято'");
                    break;
                }
                case CallStates.Disconnecting: {
                    Functions.BalloonNotify("Звонок завершен");
                    break;
                }
                case CallStates.Terminated: {
                    Functions.BalloonNotify("Звонок прерван");
                    break;
                }
            }
        }

        /// <summary>
        /// The phone button follows registration: Registered enables it and Invalid disables it.
        /// Other registration states leave it as it was.
        /// </summary>
        private void SoftPhoneOnNewLineState(object sender, RegStates regState) {
            switch (regState) {
                case RegStates.Registered: {
                    Functions.BalloonNotify("Успешное подключение к телефонной станции");
                    PhoneButtonEnable = true;
                    break;
                }
                case RegStates.Invalid: {
                    Functions.BalloonNotify("Ошибка при попытке подключиться к телефонной станции");
                    PhoneButtonEnable = false;
                    break;
                }
            }
        }

        /// <summary>
        /// Converts a GDI+ colour into a WPF brush. Only R, G and B are copied, so the brush is
        /// always opaque.
        /// </summary>
        private SolidColorBrush GetBrush(Color clr) {
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(clr.R, clr.G, clr.B));
        }

        /// <summary>
        /// Disables the main window and opens the login window non-modally. Show returns at once,
        /// and the rest of the flow continues in LoginWindowOnGetToken when the window delivers a
        /// token.
        /// </summary>
        public void TryLogin() {
            MainTitle = "Состояние жидания авторизации";
            var lg = new View.Login();
            lg.GetToken += LoginWindowOnGetToken;
            Enabled = false;
            lg.Show();
        }

        /// <summary>
        /// Validates and saves the new-client form. An empty fact-address town is treated as an
        /// unfilled fact address: Yes copies the legal address, No cancels. Phone, INN, full firm
        /// name and OGRN are then required, in that order. After saving, the client id is found
        /// again by normalised phone. Scans from a contact export are uploaded, a driver record is
        /// saved from the contact-person fields, and the passport dialog opens.
        /// </summary>
        public async void SaveNewClient() {
            // Only TownFNew can show an empty fact address. The street and house getters return
            // "ул." and "д." when empty, so they never look blank.
            if (TownFNew.IsNullOrEmpty()) {
                if (System.Windows.MessageBox.Show("Похоже, что Вы не указали фактический адрес. Надо или поставить галочку, что он соответствует юридическому или заполнить его поля. " +
                                            "\nПоставить галочку автоматически? (нет - отмена сохранения)" +
                                            "\nСохранить невозможно", "Ошибка", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.No) {
                    return;
                }
                // ставим галочку
                ZipCodeFNew = ZipCodeNew;
                RegionFNew = RegionNew;
                TownFNew = TownNew;
                StreetFNew = StreetNew;
                HouseFNew = HouseNew;
            }
            if (PhoneNew.IsNullOrEmpty()) {
                System.Windows.MessageBox.Show("Телефонный номер клиента является обязательным параметром." +
                                    "\nСохранить невозможно", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (InnNew.IsNullOrEmpty()) {
                System.Windows.MessageBox.Show("ИНН клиента является обязательным параметром." +
                                    "\nСохранить невозможно", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (FirmFullNameNew.IsNullOrEmpty()) {
                System.Windows.MessageBox.Show("Полное наименование ИП или Юр. лица клиента является обязательным параметром." +
                                    "\nСохранить невозможно", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (FirmOgrnNew.IsNullOrEmpty()) {
                System.Windows.MessageBox.Show("ОГРН ИП или Юр. лица клиента является обязательным параметром." +
                                    "\nСохранить невозможно", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // The same legal-form index is written to both the client record and its requisites.
            int legalForm = Functions.GetLegalFormIndex(LegalFormNew);
            // New clients start with Status 1 and the local creation time, plus empty comment,
            // contract and sign-step records.
            ClientQuaratra client = new ClientQuaratra {
                Client = new Clients {
                    LegalForm = legalForm,
                    Phone = Functions.GetPhone(PhoneNew),
                    Status = 1,
                    DateCreate = DateTime.Now
                },
                Requisites = new Requisites {
                    FirmFullName = FirmFullNameNew,
                    FirmShortName = FirmShortNameNew,
                    Inn = InnNew,
                    LegalForm = legalForm,
                    ChifName = FirmChifNameNew,
                    ChifPost = FirmChifPostNew,
                    ChifInn = FirmChifInnNew,
                    ChifPhone = FirmChifPhoneNew,
                    Kpp = FirmKppNew,
                    Ogrn = FirmOgrnNew,
                    Okpo = FirmOkpoNew,
                    Okato = FirmOkatoNew,
                    Oktmo = FirmOktmoNew,
                    ZipCode = ZipCodeNew,
                    Region = RegionNew,
                    Town = TownNew,
                    Street = StreetNew,
                    House = HouseNew,
                    ZipCodeF = ZipCodeFNew,
                    RegionF = RegionFNew,
                    TownF = TownFNew,
                    StreetF = StreetFNew,
                    HouseF = HouseFNew,
                    Bik = BikNew,
                    BankName = BankNameNew,
                    CorrAccaunt = CorrAccauntNew,
                    Accaunt = AccauntNew,
                    PaspCod = FirmChifPaspCod,
                    PaspDate = FirmChifPaspDate,
                    PaspNum = FirmChifPaspNum,
                    PaspWho = FirmChifPaspWho,
                    Email = EmailNew.GetNonNull(),
                    Name = NameNew,
                    SurName = SurnameNew,
                    Patron = PatronNew,
                    Plate = PlateNew,
                    Type = new ContactTypes().GetIndex(ContactTypeNew)
                },
                Comments = new List<Comment>(),
                Contract = new Contract(),
                SignSteps = new ClientsSignSteps()
            };
            // The save result is shown, and the method continues with the id lookup and driver
            // record whatever that result was.
            Functions.ShowSaveResult(_quaratraRepository.SaveClient(client));
            // The id is looked up with the same GetPhone normalisation used when saving, so the
            // phone has to identify this client.
            int clientId = _quaratraRepository.GetClientId(Functions.GetPhone(PhoneNew));
            // Set by ExportToClient. The scans collected there are stored under the new client id,
            // and the flag is cleared so a later manual save does not upload them again.
            if (_flagFromExport) {
                await _quaratraRepository.SaveScansAsync(clientId, _scanExport);
                _flagFromExport = false;
            }
            // CurrentUser is passed on here and used for the driver record below, so a user must
            // be logged in.
            View.Passport pass = new View.Passport(Functions.GetClient(clientId)) { CurrentUser = CurrentUser};
            Drivers driver = new Drivers {
                ClientId = clientId,
                DateCreate = DateTime.Now,
                Name = NameNew,
                SurName = SurnameNew,
                Patron = PatronNew,
                Passport = FirmChifPaspNum,
                User = CurrentUser.Id
            };
            _quaratraRepository.Save(driver);
            // Modal. The passport dialog opens only after the driver record has been saved.
            pass.ShowDialog();
        }

        /// <summary>
        /// Receives the result of the login window. An empty token offers another login window and
        /// otherwise leaves the main window disabled. A valid token loads the user, records the
        /// login time, applies the admin and invoice rights, enables the window and starts a silent
        /// update check.
        /// </summary>
        void LoginWindowOnGetToken(object sender, string token) {
            if (token.IsNullOrEmpty()) {
                if (System.Windows.MessageBox.Show(
                    "Вы не авторизовались в системе и не можете продолжать работу. Открыть окно авторизации еще раз?",
                    "Ошибка", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.Yes) {
                        TryLogin();
                }
                return;
            }
            CurrentUser = _quaratraRepository.GetUsers(token);
            ShowInvoice = CurrentUser.ShowInvoice;
            _quaratraRepository.SetLoginTime(CurrentUser);
            IsAdmin = CurrentUser.IsAdmin;
            MainTitle = "Авторизован пользователь " + CurrentUser.ShortName;
            Enabled = true;
            InfoPanelVisible = true;
            CheckUpdate();
        }

        /// <summary>
        /// Starts an asynchronous update check. menu = true marks a check started from the menu, so
        /// UpdOnEndLoad also reports the "no updates" case. _runUpdate is cleared first, so
        /// TryStartUpdate does nothing until a newer version is reported.
        /// </summary>
        public void CheckUpdate(bool menu = false) {
            _runUpdate = false;
            if (menu) _flag = true;
            ShowInfoPanel("Загрузка обновлений");
            Updater updater = new Updater();
            updater.EndLoad += UpdOnEndLoad;
            updater.CheckNewVersion();
        }

        public event EventHandler CloseApp;
        /// <summary>
        /// Handles the updater result code. 0 means no update; it is reported only for a menu
        /// check. 1 arms an update with restart and raises CloseApp. 2 arms an update without
        /// restart. Any other value disarms it. TryStartUpdate reads the flags set here.
        /// </summary>
        void UpdOnEndLoad(object sender, int i) {
            ShowInfoPanel(null);
            switch (i) {
                case 0:
                    if (_flag) {
                        System.Windows.MessageBox.Show("Обновлений программы пока нет. У вас установлена самая последняя версия",
                            "Обновление", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        _flag = false;
                    }
                    break;
                case 1:
                    _runUpdate = true;
                    _restart = true;
                    CloseApp?.Invoke(this, null);
                    break;
                case 2:
                    _runUpdate = true;
                    _restart = false;
                    break;
                default:
                    _runUpdate = false;
                    _restart = false;
                    break;
            }
        }

        /// <summary>
        /// Set by UpdOnEndLoad when a newer version was found; TryStartUpdate does nothing while it
        /// is false.
        /// </summary>
        private bool _runUpdate;
        /// <summary>
        /// Decides whether TryStartUpdate passes "1" to the updater.
        /// </summary>
        private bool _restart;
        /// <summary>
        /// Marks an update check started from the menu, so the "no updates" message is shown once
        /// and then the flag is cleared.
        /// </summary>
        private bool _flag;
        private readonly QuaratraRepository _quaratraRepository;
        /// <summary>
        /// Writes the updater embedded in the resources to Updater.exe in the working directory and
        /// starts it, but only when an update was reported. The old file is deleted first, and a
        /// failed delete is ignored. The argument is "1" for a restart and empty otherwise.
        /// </summary>
        public void TryStartUpdate() {
            if(!_runUpdate) return;
            if (File.Exists("Updater.exe")) {
                try { File.Delete("Updater.exe"); } catch { }
            }
            File.WriteAllBytes("Updater.exe", Resources.Updater);
            Process.Start("Updater.exe", _restart ? "1" : "");

        }

        /// <summary>
        /// Opens the scanner tool window non-modally. Its mode changes drive the info panel.
        /// </summary>
        public void RunScannerTools() {
            View.ScannerTools st = new View.ScannerTools();
            st.ModeChange += ScannerToolsOnModeChange;
            st.Show();
        }

        /// <summary>
        /// Mode 0 shows the "scanning" panel; any other mode hides it.
        /// </summary>
        void ScannerToolsOnModeChange(object sender, int i) {
            if (i == 0) {
                ShowInfoPanel("Сканирование");
            }
            else {
                ShowInfoPanel(null);
            }
        }

        /// <summary>
        /// Looks up existing requisites by the normalised phone. With no match it only informs the
        /// user. With a match it names the first contact and, on Yes, loads that client into the
        /// form. On No the form stays as typed, and the message warns that saving will overwrite
        /// the stored data.
        /// </summary>
        public void CheckPhone(string phone) {
            List<Requisites> list = _quaratraRepository.GetContacts(Functions.GetPhone(phone));
            if (list.Count == 0) {
                System.Windows.MessageBox.Show("Клинет с телефонным номером " + phone + " ранее не был зарегистрирован", "Ok", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            Requisites req = list.First();
            if (System.Windows.MessageBox.Show("Клиент с таким телефонным номером уже зарегистрирован: " + req.SurName + " " + req.Name + " " + req.Patron+
                "\nПерейти к редактированию этого клиента?" +
                "\n(Если нет, то при сохранении все перезапишется без возможности восстановления)", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes) {
                ClientQuaratra c = _quaratraRepository.GetClientQuaratra(list.First().ClientId);
                if (c == null) return;
                LoadRequisitesToForm(c);
            }
        }

        /// <summary>
        /// Copies a stored client into every New* form property, including legal and fact
        /// addresses, bank and passport data. The chief's phone is not copied.
        /// </summary>
        private void LoadRequisitesToForm(ClientQuaratra client) {
            PhoneNew = Functions.GetStringPhone(client.Client.Phone);
            SurnameNew = client.Requisites.SurName;
            NameNew = client.Requisites.Name;
            PatronNew = client.Requisites.Patron;
            EmailNew = client.Requisites.Email;
            PlateNew = client.Requisites.Plate;
            // Stored contact types are one-based, so stored type 1 maps to the first ContactTypes
            // entry.
            ContactTypeNew = new ContactTypes()[client.Requisites.Type - 1];
            InnNew = client.Requisites.Inn;
            LegalFormNew = Functions.GetLegalFormText(client.Requisites.LegalForm);
            FirmFullNameNew = client.Requisites.FirmFullName;
            FirmShortNameNew = client.Requisites.FirmShortName;
            FirmChifNameNew = client.Requisites.ChifName;
            FirmChifPostNew = client.Requisites.ChifPost;
            FirmChifInnNew = client.Requisites.ChifInn;
            FirmKppNew = client.Requisites.Kpp;
            FirmOgrnNew = client.Requisites.Ogrn;
            FirmOkpoNew = client.Requisites.Okpo;
            FirmOkatoNew = client.Requisites.Okato;
            FirmOktmoNew = client.Requisites.Oktmo;
            ZipCodeNew = client.Requisites.ZipCode;
            RegionNew = client.Requisites.Region;
            TownNew = client.Requisites.Town;
            StreetNew = client.Requisites.Street;
            HouseNew = client.Requisites.House;
            ZipCodeFNew = client.Requisites.ZipCodeF;
            RegionFNew = client.Requisites.RegionF;
            TownFNew = client.Requisites.TownF;
            StreetFNew = client.Requisites.StreetF;
            HouseFNew = client.Requisites.HouseF;
            BikNew = client.Requisites.Bik;
            BankNameNew = client.Requisites.BankName;
            CorrAccauntNew = client.Requisites.CorrAccaunt;
            AccauntNew = client.Requisites.Accaunt;
            FirmChifPaspNum = client.Requisites.PaspNum;
            FirmChifPaspCod = client.Requisites.PaspCod;
            FirmChifPaspWho = client.Requisites.PaspWho;
            FirmChifPaspDate = client.Requisites.PaspDate;
        }

        /// <summary>
        /// Stores the edited form of the input in PhoneNew but validates the raw text that was
        /// passed in.
        /// </summary>
        public bool CheckValidPhone(string phone) {
            PhoneNew = Functions.EditPhone(phone);
            return Functions.CheckValidPhone(phone);
        }

        public bool CheckValidPhoneChif(string phone) {
            FirmChifPhoneNew = Functions.EditPhone(phone);
            return Functions.CheckValidPhone(phone);
        }

        public bool CheckValidInn(string inn) {
            return Functions.CheckValidInn(inn);
        }

        /// <summary>
        /// Looks up the INN with the external company-data service, using the API key from
        /// AppSettings, and shows the info panel while waiting. A null result means not found. A
        /// status other than "действующее" (compared in lower case) asks before filling the form.
        /// An active status asks whether to fill the form automatically.
        /// </summary>
        public async void GetInfoFromInn(string inn) {
            FocusRepository focusRepository = new FocusRepository();
            ShowInfoPanel("Проверка ИНН");
            FocusData data = await focusRepository.GetFocusData(ConfigurationManager.AppSettings["Focus_kontur_api_key"], "", inn);
            ShowInfoPanel(null);
            if (data == null) {
                System.Windows.MessageBox.Show("ИНН " + inn + " не найден. Возможно, что такой ИНН не существует", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            if (!data.Status.ToLower().Equals("действующее")) {
                if (System.Windows.MessageBox.Show("ИНН " + inn + " существует, однако соответствующее ему ИП (ООО) имеет отметку о прекращении действия." +
                                                "\nПродолжить заполнение формы с этой информацией?", "Предупреждение", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes) {
                    ReadInnData(data);
                }
                return;
            }
            if (System.Windows.MessageBox.Show("ИНН подтвержден. \nЗаполнить поля автоматически?", "Успешный запрос", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes) {
                ReadInnData(data);
            }
        }

        /// <summary>
        /// перегнать данные из запроса в textBoxes
        /// </summary>
        /// <param name="innData"></param>
        private void ReadInnData(FocusData innData) {
            // Company fields are overwritten without asking. Only the legal address below is
            // protected by a question.
            FirmChifNameNew = innData.Name;
            FirmShortNameNew = innData.ShortName;
            FirmOgrnNew = innData.Ogrn;
            FirmOkatoNew = innData.Okato;
            FirmOkpoNew = innData.Okpo;
            LegalFormNew = innData.Opf;
            FirmOktmoNew = innData.Oktmo;
            FirmShortNameNew = innData.ShortName;
            FirmFullNameNew = innData.FullName;
            FirmKppNew = innData.Kpp;
            FirmChifPostNew = innData.Position;
            FirmChifInnNew = innData.InnPosition;
            FirmChifPostNew = innData.Position;
            FirmChifInnNew = innData.InnPosition;
            // The address counts as untouched while zip, region and town are clear and street and
            // house still show the "ул." and "д." placeholders their getters return when empty.
            // Any entry triggers the question. No keeps the address, but the company fields above
            // are already replaced.
            if (!ZipCodeNew.IsClear() || !RegionNew.IsClear()|| !TownNew.IsClear()|| !StreetNew.Equals("ул.")|| !HouseNew.Equals("д.")) {
                // если одно из полей уже заполнено, то не перезаписать
                if(System.Windows.MessageBox.Show("Перезаписать адрес?", "Вопрос", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
            }
            ZipCodeNew = innData.Address.ZipCode;
            RegionNew = innData.Address.Region;
            TownNew = innData.Address.Town;
            StreetNew = innData.Address.Street;
            HouseNew = innData.Address.House;
        }

        /// <summary>
        /// Null or empty text hides the panel and leaves the last InfoText in place. Any other text
        /// is set before the panel is made visible.
        /// </summary>
        private void ShowInfoPanel(string text = null) {
            if (string.IsNullOrEmpty(text)) {
                InfoPanelVisible = false;
                return;
            }
            InfoText = text;
            InfoPanelVisible = true;
        }

        public void ClearNewClient() {
        }

        /// <summary>
        /// Fills BIK, bank name and correspondent account from the BIK lookup. A null result leaves
        /// the fields unchanged, and the account number is never touched.
        /// </summary>
        public async void CheckBik(string bik) {
            ShowInfoPanel("Проверка БИК");
            BankDetails bank = await Functions.CheckBik(bik);
            ShowInfoPanel(null);
            if(bank == null) return;
            BikNew = bank.Bik;
            BankNameNew = bank.Name;
            CorrAccauntNew = bank.CorrAccaunt;
        }

        /// <summary>
        /// Fills the firm fields for a sole proprietor from the person's surname, name and
        /// patronymic. The chief's INN becomes the client INN. These fields should be filled before
        /// calling, because the text is built from their current values.
        /// </summary>
        public void SetIpForm() {
            LegalFormNew = "Индивидуальные предприниматели";
            FirmFullNameNew = "Индивидуальные предприниматели " + SurnameNew + " " + NameNew + " " + PatronNew;
            FirmShortNameNew = "ИП " + Functions.GetShortName(SurnameNew + " " + NameNew + " " + PatronNew);
            FirmChifPostNew = "Индивидуальный предприниматель";
            FirmChifInnNew = InnNew;
        }

        /// <summary>
        /// Reloads the user list and keeps the edit area disabled until a user is selected.
        /// </summary>
        public void OpenAdminTab() {
            LoadUsers();
            UserEditAreaEnabled = false;
        }

        /// <summary>
        /// Uses its own repository instance. An empty result is replaced by a single placeholder
        /// line, so the list is never empty.
        /// </summary>
        public void LoadUsers() {
            var rep = new QuaratraRepository();
            UsersList = rep.GetAllUsers();
            if(UsersList.Count==0)
                UsersList = new List<string> {"Нет зарегистрированных пользователей"};
        }

        /// <summary>
        /// Loads the chosen user into EditUser and the edit fields. The password box is cleared, so
        /// a blank password is what SaveChangeUser receives unless the admin types a new one.
        /// </summary>
        public void SelectUserToEdit(string login) {
            EditUser = _quaratraRepository.GetUsers(login);
            UserSystemName = EditUser.Name;
            UserCreationDate = EditUser.CreationDate;
            UserLastDate = EditUser.LastDate;
            UserEditAdmin = EditUser.IsAdmin;
            UserCanInvoiceView = EditUser.ShowInvoice;
            UserPassword = string.Empty;
            UserShortName = EditUser.ShortName;
            UserPost = EditUser.Post;
            UserHeader = EditUser.Header;
            UserEditAreaEnabled = true;
        }

        /// <summary>
        /// Writes the edit fields back into EditUser and saves it. The current stored Password and
        /// the typed text both go to GetNonEmptyMD5, and its result replaces Password. The
        /// repository returns an empty string on success and an error text otherwise.
        /// </summary>
        public void SaveChangeUser() {
            EditUser.Password = EditUser.Password.GetNonEmptyMD5(UserPassword);
            EditUser.IsAdmin = UserEditAdmin;
            EditUser.ShowInvoice = UserCanInvoiceView;
            EditUser.Header = UserHeader;
            EditUser.ShortName = UserShortName;
            EditUser.Post = UserPost;
            string res = _quaratraRepository.Save(EditUser);
            if (res.IsNullOrEmpty()) {
                System.Windows.MessageBox.Show("Информация о пользователе " + EditUser.Name + " успешно обновлена",
                    "Ok", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else {
                System.Windows.MessageBox.Show("Возникла ошибка при попытке сохранить информацию в базу данных: \n" + res, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Deletes the user by name. On success the edit fields are cleared and the list reloaded.
        /// EditUser still refers to the deleted user.
        /// </summary>
        public void DeleteUser() {
            string res = _quaratraRepository.DeleteUser(EditUser.Name);
            if (res.IsNullOrEmpty()) {
                System.Windows.MessageBox.Show("Информация о пользователе " + EditUser.Name + " успешно удалена",
                    "Ok", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                ClearEditUserFields();
                LoadUsers();
            }
            else {
                System.Windows.MessageBox.Show("Возникла ошибка при попытке удалить информацию из базы данных: \n" + res, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Resets every edit field to empty, false or DateTime.MinValue and locks the edit area.
        /// </summary>
        private void ClearEditUserFields() {
            UserSystemName = string.Empty;
            UserCreationDate = DateTime.MinValue ;
            UserLastDate = DateTime.MinValue;
            UserEditAdmin = false;
            UserCanInvoiceView = false;
            UserPassword = string.Empty;
            UserShortName = string.Empty;
            UserPost = string.Empty;
            UserHeader = string.Empty;
            UserEditAreaEnabled = false;

        }

        /// <summary>
        /// Moves the category client list one page back; at page 0 it does nothing. LoadClientList
        /// is async void, so SetPageInfo here uses the previous total. LoadClientList calls
        /// SetPageInfo again after loading.
        /// </summary>
        public void DownListClick() {
            if (_groupe == 0) return;
            _groupe --;
            LoadClientList(SelectedClientType);
            OnPropertyChanged(nameof(AllClientsCount));
            if (_groupe == 0) DownStepEnable = false;
            UpStepEnable = true;
            SetPageInfo();
        }

        /// <summary>
        /// Moves the category list one page forward. The Count check runs before the async load has
        /// replaced ClientList, so it sees the old page. LoadClientList itself steps back and
        /// disables Up when the new page comes back empty.
        /// </summary>
        public void UpListClick() {
            _groupe ++;
            LoadClientList(SelectedClientType);
            OnPropertyChanged(nameof(AllClientsCount));
            if (ClientList.Count == 0) {
                _groupe--;
                UpStepEnable = false;
            }
            DownStepEnable = true;
            SetPageInfo();
        }

        /// <summary>
        /// Page text example: PageSize 10 on page 2 reports "starting with 21", because 2*10 + 1 =
        /// 21.
        /// </summary>
        private void SetPageInfo() {
            PageInfo = string.Format("Показано {0} клиентов, начиная с {1}. Всего клиентов в этой категории {2}", PageSize, _groupe * PageSize + 1, AllClientsCount);
        }

        /// <summary>
        /// Loads the monthly plans. A header row with Index -1 labels the four week ranges. Plans
        /// are sorted by start date and numbered from 0, and PlansSelect gets the same "MM.yyyy"
        /// texts in the same order, so a combo index equals PlanItem.Index.
        /// </summary>
        public void LoadPlans() {
            HeaderPlanList = new List<PlanItem> {
                new PlanItem {
                    Date = "Период", Part0 = "с 1 по 7", Part1 = "с 8 по 14", Part2 = "с 15 по 21", Part3 = "с 22 до конца месяца", All = "Итого", Index = -1
                }
            };
            PlanList = new List<PlanItem>();
            List<Plan> list = _quaratraRepository.GetPlan();
            _plans = list.OrderBy(p => p.DateBegin).ToList();
            PlansSelect = new List<string>();
            int index = 0;
            foreach (Plan plan in _plans) {
                // All is the sum of the four parts. For example, parts 5, 5, 5 and 6 give "21".
                PlanList.Add(new PlanItem {
                    Date = plan.DateBegin.ToString("MM.yyyy"),
                    Part0 = plan.Part0.ToString(),
                    Part1 = plan.Part1.ToString(),
                    Part2 = plan.Part2.ToString(),
                    Part3 = plan.Part3.ToString(),
                    All = (plan.Part0 + plan.Part1 + plan.Part2 + plan.Part3).ToString(),
                    Index = index++
                });
                PlansSelect.Add(plan.DateBegin.ToString("MM.yyyy"));
            }
        }

        /// <summary>
        /// Opens the plan editor modally and reloads the plans after it closes.
        /// </summary>
        public void CreateNewPlan() {
            View.PlanCreator pc = new View.PlanCreator();
            pc.ShowDialog();
            LoadPlans();
        }

        /// <summary>
        /// Finds the plan row with the given Index and returns its "MM.yyyy" text after showing its
        /// results.
        /// </summary>
        public string SelectPlan(int index) {
            string p = PlanList.First(x => x.Index.Equals(index)).Date;
            SelectPlan(p);
            return p;
        }

        /// <summary>
        /// Compares the plan of a "MM.yyyy" month with actual sign-step counts. The text is
        /// prefixed with "01." and parsed with the current culture. The range ends one minute
        /// before the next month starts. Steps are split by the day of Date8 into days 1–7, 8–14,
        /// 15–21 and 22 onwards. Each share is fact divided by plan times 100. A plan part of 0
        /// gives infinity or NaN in the double division.
        /// </summary>
        public void SelectPlan(string text) {
            PlanItem plan = PlanList.FirstOrDefault(p => p.Date == text);
            if (plan == null) return;
            DateTime dt1 = DateTime.Parse("01." + text);
            DateTime dt2 = dt1.AddMonths(1).AddMinutes(-1);
            List<ClientsSignSteps> groups = _quaratraRepository.GetLevel3(dt1, dt2);
            int l = groups.Count(f => f.Date8.Day < 8);
            int l1 = groups.Count(f => f.Date8.Day > 7 && f.Date8.Day < 15);
            int l2 = groups.Count(f => f.Date8.Day > 14 && f.Date8.Day < 22);
            int l3 = groups.Count(f => f.Date8.Day > 21);
            int al = groups.Count;
            // For example, 3 actual against a plan part of "4" gives 75.
            double p1 = ((double) l/int.Parse(plan.Part0))*100.0;
            double p2 = ((double) l1/int.Parse(plan.Part1))*100.0;
            double p3 = ((double) l2/int.Parse(plan.Part2))*100.0;
            double p4 = ((double) l3/int.Parse(plan.Part3))*100.0;
            double pa = ((double) al/int.Parse(plan.All))*100.0;
            StringBuilder sb = new StringBuilder();
            // Each column of the table is 9 characters wide, matching the padding done by
            // GetStringFixLength.
            sb.Append("Показатель |  1...7  | 8...14  | 15...21 |  22...  | Итого\n");
            sb.Append("План       |" + GetStringFixLength(plan.Part0) + "|" + GetStringFixLength(plan.Part1)+
                "|" + GetStringFixLength(plan.Part2) + "|" + GetStringFixLength(plan.Part3) + "|" + GetStringFixLength(plan.All) + "\n");
            sb.Append("Факт       |" + GetStringFixLength(l.ToString()) + "|" + GetStringFixLength(l1.ToString()) +
                "|" + GetStringFixLength(l2.ToString()) + "|" + GetStringFixLength(l3.ToString()) + "|" + GetStringFixLength(al.ToString()) + "\n");
            sb.Append("%          |" + GetStringFixLength(p1.ToString()) + "|" + GetStringFixLength(p2.ToString()) +
                "|" + GetStringFixLength(p3.ToString()) + "|" + GetStringFixLength(p4.ToString()) + "|" + GetStringFixLength(pa.ToString()));
            PlanResult = sb.ToString();
        }

        /// <summary>
        /// Makes a 9-character cell: the text is cut to 5 characters and padded with one leading
        /// space and trailing spaces. For example, "75" becomes " 75" plus six spaces, and
        /// "83.333333" becomes " 83.33" plus three spaces.
        /// </summary>
        private string GetStringFixLength(string text) {
            if (text.Length > 5) text = text.Substring(0, 5);
            return (" " + text + "          ").Substring(0, 9);
        }

        /// <summary>
        /// Computes funnel statistics for a date range and draws the diagram. The end date is made
        /// inclusive by moving to 23:59 of that day. Level2 and Level3 are the Level1 rows whose
        /// Date7 or Date8 falls in the range. Any exception in the block, not only a date-parse
        /// failure, ends in the "no dates" message.
        /// </summary>
        public void ShowStatistic(string d1, string d2, double imageDiagrammWidth) {
            try {
                DateTime dt1 = DateTime.Parse(d1);
                DateTime dt2 = DateTime.Parse(d2);
                dt2 = dt2.AddDays(1);
                dt2 = dt2.AddMinutes(-1);
                var level0 = _quaratraRepository.GetLevel0(dt1, dt2);
                Level0 = level0.Count.ToString();
                var level1 = _quaratraRepository.GetLevel1(dt1, dt2);
                Level1 = level1.Count + " - 100%"; // нам нужны все строки
                var level2 = level1.Where(c => c.Date7 >= dt1 && c.Date7 <= dt2).ToList();
                Level2 = level2.Count + " - " + GetPercent(level2.Count, level1.Count) + "%"; // и тут тоже все
                var level3 = level1.Where(c => c.Date8 >= dt1 && c.Date8 <= dt2).ToList();
                // Shows level 3 as a share of level 1 and of level 2. For example, 40, 10 and 5
                // rows give "5 - 12.50% / 50.00%".
                Level3 = level3.Count + " - " + GetPercent(level3.Count, level1.Count) + "% / " + GetPercent(level3.Count, level2.Count) + "%";
                List<List<Point>> diagramData = new List<List<Point>>();
                // Series order must match LineColors and DiagrammEnable: 0 uses Date9 of level 0,
                // 1 Date6, 2 Date7, 3 Date8. Slots 4 and 5 are empty, so they are skipped when
                // drawing.
                diagramData.Add(GetPoints(dt1, dt2, level0.Select(d => d.Date9).ToList()));
                diagramData.Add(GetPoints(dt1, dt2, level1.Select(d => d.Date6).ToList()));
                diagramData.Add(GetPoints(dt1, dt2, level2.Select(d => d.Date7).ToList()));
                diagramData.Add(GetPoints(dt1, dt2, level3.Select(d => d.Date8).ToList()));
                diagramData.Add(new List<Point>());
                diagramData.Add(new List<Point>());
                PaintDiagramm(diagramData, imageDiagrammWidth, dt1);
            }
            catch {
                System.Windows.MessageBox.Show("Не указаны даты", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Percent with two decimals in the current culture, so the separator may be a comma. When
        /// d2 is 0 the double division gives NaN or infinity, and that text is returned.
        /// </summary>
        private string GetPercent(int d1, int d2) {
            return ((double) d1/d2*100).ToString("0.00");
        }

        /// <summary>
        /// Loads one page of the chosen client category through ClientTypes. An empty page past the
        /// first steps the page counter back and disables Up, while the empty list stays shown. The
        /// total count is read from ClientTypes after the call and refreshed in the page text.
        /// </summary>
        private async void LoadClientList(string group) {
            ShowSpinner = true;
            ShowInfoPanel("Загрузка информации");
            ClientTypes cl = new ClientTypes();
            ClientList = await cl.GetListClientsAsync(group, _groupe, PageSize);
            if (ClientList.Count == 0 && _groupe > 0) {
                _groupe--;
                UpStepEnable = false;
            }
            _allClientsCount = cl.CountAll;
            SetPageInfo();
            OnPropertyChanged(nameof(AllClientsCount));
            OnPropertyChanged(nameof(SelectedClientType));
            ShowInfoPanel(null);
            ShowSpinner = false;
        }

        /// <summary>
        /// Keeps the passport number in the form produced by Functions.EditPaspNum.
        /// </summary>
        public void CheckValidPaspNum(string text) {
            FirmChifPaspNum = Functions.EditPaspNum(text);
        }

        public void CheckValidPaspCod(string text) {
            FirmChifPaspCod = Functions.EditPaspCod(text);
        }

        /// <summary>
        /// Stores the printer name shown in the dialog. The dialog result is not checked.
        /// </summary>
        public void SelectPrinter() {
            var pd = new PrintDialog();
            pd.ShowDialog();
            Settings.Default.Printer = pd.PrinterSettings.PrinterName;
        }

        /// <summary>
        /// Scans an image and shows it in an editable viewer. Only a confirmed dialog saves the
        /// result, as image type 9 for EditUser.
        /// </summary>
        public void ScanProxy() {
            Bitmap btm = Functions.GetScan();
            View.ImageViewer v = new View.ImageViewer(true) {ContentImage = btm, DateCreate = DateTime.Now};
            var res = v.ShowDialog();
            if (res != true) return;
            SaveProxy(Functions.ImageToByte(v.ContentImage));
        }

        /// <summary>
        /// Lets the user pick a JPG from the desktop folder and, after confirmation in the viewer,
        /// saves it the same way as a scan.
        /// </summary>
        public void LoadProxy() {
            OpenFileDialog dialog = new OpenFileDialog {
                Filter = "Изображения (*.JPG)|*.JPG",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };
            if (dialog.ShowDialog() != true) return;
            var v = new View.ImageViewer(true) {ContentImage = new Bitmap(dialog.FileName), DateCreate = DateTime.Now};
            var res = v.ShowDialog();
            if (res != true) return;
            SaveProxy(Functions.ImageToByte(v.ContentImage));
        }

        /// <summary>
        /// Stores the image under EditUser's id with type 9. ViewProxy reads the same pair, so a
        /// user must be selected before calling.
        /// </summary>
        private async void SaveProxy(byte[] content) {
            ImageStorage img = new ImageStorage {
                Type = 9,
                ClientId = EditUser.Id,
                Content = content
            };
            ShowInfoPanel("Сохранение изображения");
            Functions.ShowSaveResult(await _quaratraRepository.Save(img));
            ShowInfoPanel(null);
        }

        /// <summary>
        /// Loads the stored type-9 image of EditUser and shows it in a read-only viewer. If the
        /// viewer is confirmed, the image is saved again.
        /// </summary>
        public async void ViewProxy() {
            ShowInfoPanel("Загрузка изображения");
            ImageStorage img = await _quaratraRepository.LoadImageStorageAsync(EditUser.Id, 9);
            ShowInfoPanel(null);
            if (img == null) {
                System.Windows.MessageBox.Show("Не найден файл изображения для этого пункта, если Вы уверены, что он должен быть, обратитесь к администратору базы данных",
                    "Что-то пошло не так...", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // A GDI+ Bitmap needs its stream for its whole lifetime. The viewer is modal, so it
            // finishes before the stream is disposed.
            using (var ms = new MemoryStream(img.Content)) {
                Bitmap b = new Bitmap(ms);
                View.ImageViewer v = new View.ImageViewer(false) { ContentImage = b, DateCreate = img.DateCreate};
                if (v.ShowDialog() == true) SaveProxy(Functions.ImageToByte(v.ContentImage));
            }
        }

        /// <summary>
        /// Refreshes one client after an edit. With no category list loaded, it updates the
        /// contract-tab row instead. Otherwise the item whose Index equals clientId is replaced at
        /// the same position.
        /// </summary>
        public async void ReloadClient(int clientId) {
            if (ClientList == null || ClientList.Count == 0) {
                UpdateView(clientId);
                return;
            }
            ShowInfoPanel("Обновление клиента");
            ClientTypes c = new ClientTypes();
            ListItemClient cl =  await c.GetListClientAsync(clientId);
            var ind = ClientList.IndexOf(ClientList.First(c2 => c2.Index == clientId));
            ClientList.RemoveAt(ind);
            ClientList.Insert(ind, cl);
            // ClientList is a plain List, so the grid only refreshes when a new list instance is
            // assigned through the setter.
            var newList = new List<ListItemClient>();
            newList.AddRange(ClientList);
            ClientList = new List<ListItemClient>();
            ClientList = newList;
            ShowInfoPanel(null);
        }

        /// <summary>
        /// Copies the legal address into the fact address. Empty street or house arrive as the
        /// "ул." and "д." placeholders their getters return.
        /// </summary>
        public void SetFactAddressEqual() {
            ZipCodeFNew = ZipCodeNew;
            RegionFNew = RegionNew;
            TownFNew = TownNew;
            StreetFNew = StreetNew;
            HouseFNew = HouseNew;
        }

        /// <summary>
        /// Looks up the issuing office for the passport division code. An empty result leaves the
        /// current text unchanged.
        /// </summary>
        public void CheckPaspCode() {
            string who = _quaratraRepository.GetFmsName(FirmChifPaspCod);
            if (who.IsNullOrEmpty()) return;
            FirmChifPaspWho = who;
        }

        public string CheckValidDataText(string text) {
            return Functions.EditDateString(text);
        }

        /// <summary>
        /// Loads unpaid invoices into ListInvoice and keeps the loaded records in _nonPaid as the
        /// baseline for change detection. Names and INNs come in one batch: for each client id,
        /// element 0 is the name and element 1 the INN. Index is the row position.
        /// </summary>
        public void LoadInvoices() {
            ShowInfoPanel("Загрузка счетов");
            ListInvoice = new List<ListItemInvoice>();
            _nonPaid = _quaratraRepository.GetNonPaid();
            if (_nonPaid.Count == 0) return;
            List<int> clientId = _nonPaid.Select(x => x.ClientId).ToList();
            Dictionary<int, string[]> names = _quaratraRepository.GetClientsList(clientId);
            int i = 0;
            foreach (InvoiceObmeto invoiceObmeto in _nonPaid) {
                // Every invoice's ClientId has to be in the returned dictionary, because the
                // indexer is used directly.
                ListInvoice.Add(new ListItemInvoice {
                    isPaid = invoiceObmeto.Status,
                    Amount = invoiceObmeto.Amount,
                    Name = names[invoiceObmeto.ClientId][0],
                    Date = invoiceObmeto.Date,
                    DateCreate = invoiceObmeto.DateCreate,
                    InvoiceNum = invoiceObmeto.Number,
                    Inn = names[invoiceObmeto.ClientId][1],
                    Index = i++,
                    Id = invoiceObmeto.Id
                });
            }
            CheckStatuses();
            ShowInfoPanel(null);
        }

        /// <summary>
        /// Writes a key=value bank exchange text file, with CRLF line ends, for every invoice
        /// currently marked paid in ListInvoice. The chosen folder is remembered in the settings
        /// for the next save. A cancelled dialog writes nothing, and any exception is shown as an
        /// error message.
        /// </summary>
        public void CreateInvoiceTxt() {
            try {
                string path = Settings.Default.TxtPath;
                SaveFileDialog saveFileDialog1 = new SaveFileDialog {Filter = @"Текстовые файлы (*.txt) | *.txt"};
                if (!path.IsNullOrEmpty()) saveFileDialog1.InitialDirectory = path;
                string fileName = @"invoice_obmeto.txt";
                saveFileDialog1.FileName = fileName;
                if (saveFileDialog1.ShowDialog() != true) return;
                fileName = saveFileDialog1.FileName;
                path = Path.GetDirectoryName(fileName);
                Settings.Default.TxtPath = path;
                Settings.Default.Save();
                var sb = new StringBuilder();
                sb.Append("1CClientBankExchange\r\nВерсияФормата=1.02\r\nКодировка=Windows\r\nОтправитель=Бухгалтерия предприятия, редакция 2.0\r\n");
                sb.Append("Получатель=АРМ \"Клиент\" АС \"Клиент-Сбербанк\" Сбербанка России\r\nДатаСоздания=");
                sb.Append(DateTime.Now.ToString("dd.MM.yyyy"));
                sb.Append("\r\nВремяСоздания=");
                sb.Append(DateTime.Now.ToString("HH:mm:ss"));
                sb.Append("\r\nДатаНачала=");
                sb.Append(DateTime.Now.ToString("dd.MM.yyyy"));
                sb.Append("\r\nДатаКонца=");
                sb.Append(DateTime.Now.ToString("dd.MM.yyyy"));
                sb.Append("\r\nРасчСчет=40702810000000000001\r\n" +
                "Документ=Платежное поручение\r\n");
                // Only rows ticked as paid are written, one document section each, numbered with
                // the invoice Id and dated today.
                foreach (ListItemInvoice invoice in ListInvoice) {
                    if (!invoice.isPaid) continue;
                    Double amou = invoice.Amount;
                    sb.Append("СекцияДокумент=Платежное поручение\r\n");
                    sb.Append($"Номер={invoice.Id}\r\n");
                    sb.Append($"Дата={DateTime.Now:dd.MM.yyyy}\r\n");
                    // The format "#.00" with the comma replaced always gives a point separator. An
                    // amount below 1 has no leading zero; for example, 0.5 becomes ".50".
                    sb.Append("Сумма=" + invoice.Amount.ToString("#.00").Replace(',', '.') + "\r\n");
                    sb.Append("ПлательщикСчет=40702810000000000001\r\n" +
                    "Плательщик=ИНН 0000000000 ООО \"ПРИМЕР\"\r\n" +
                    "ПлательщикИНН=0000000000\r\n" +
                    "ПлательщикКПП=000000000\r\n" +
                    "Плательщик1=ООО \"ПРИМЕР\"\r\n" +
                    "ПлательщикРасчСчет=40702810000000000001\r\n" +
                    "ПлательщикБанк1=ОТДЕЛЕНИЕ N8619 СБЕРБАНКА РОССИИ\r\n" +
                    "ПлательщикБанк2=Г. КРАСНОДАР\r\n" +
                    "ПлательщикБИК=040349602\r\n" +
                    "ПлательщикКорсчет=30101810100000000602\r\n" +
                    "ПолучательСчет=40702810138030000017\r\n" +
                    "Получатель=АО \"ПФ \"СКБ Контур\"\r\n" +
                    "ПолучательИНН=6663003127\r\n" +
                    "ПолучательКПП=660850001\r\n" +
                    "ПолучательРасчСчет=40702810138030000017\r\n" +
                    "ПолучательБанк1=ФИЛИАЛ \"ЕКАТЕРИНБУРГСКИЙ\" АО \"АЛЬФА-БАНК\"\r\n" +
                    "ПолучательБИК=046577964\r\n" +
                    "ПолучательКорсчет=30101810100000000964\r\n" +
                    "ВидОплаты=01\r\n" +
                    "ВидПлатежа=Электронно\r\n" +
                    "Очередность=5\r\n");
                    // The tax part is the amount times the fixed factor, formatted like the
                    // amount. For example, 1000 gives "152.54".
                    sb.Append($"НазначениеПлатежа=Оплата по счету {invoice.InvoiceNum} от {invoice.Date:dd.MM.yyyy}, в том числе НДС {(amou* 0.1525444).ToString("#.00").Replace(',', '.')} \r\n");
                    sb.Append("Код=\r\n" +
                               "КонецДокумента\r\n");
                       

                }
                System.IO.File.WriteAllText(fileName, sb.ToString());
                System.Windows.MessageBox.Show("Файл платежного порученя успешно сформирован", "Ok", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            } catch (Exception e) {
                System.Windows.MessageBox.Show("Попытка сформировать файл платежного поручения завершилась ошибкой:\n" + e.Message, "Ошибка", MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Shows a single invoice found by text. _nonPaid is replaced by a list holding just that
        /// invoice. When nothing is found the list stays empty and the status flags are not
        /// recomputed.
        /// </summary>
        public void RunSearchInvoice(string text) {
            ListInvoice = new List<ListItemInvoice>();
            InvoiceObmeto invoice = _quaratraRepository.GetInvoice(text);
            _nonPaid = new List<InvoiceObmeto> {invoice};
            if (invoice == null) return;
            Dictionary<int, string[]> names = _quaratraRepository.GetClientsList(new List<int> {invoice.ClientId});
            ListInvoice.Add(new ListItemInvoice {
                isPaid = invoice.Status,
                Amount = invoice.Amount,
                Name = names[invoice.ClientId][0],
                Date = invoice.Date,
                DateCreate = invoice.DateCreate,
                InvoiceNum = invoice.Number,
                Inn = names[invoice.ClientId][1],
                Index = 0,
                Id = invoice.Id
            });
            CheckStatuses();
        }

        /// <summary>
        /// The export is allowed once at least one row is ticked as paid.
        /// </summary>
        private void CheckStatuses1() {
            CanCreateTxt = ListInvoice.Count(x => x.isPaid) > 0;
        }

        /// <summary>
        /// Saving is allowed when any row's tick differs from the stored status. Rows are matched
        /// by invoice number, so numbers are expected to be unique.
        /// </summary>
        private void CheckStatuses2() {
            CanSaveStatus = false;
            if (ListInvoice.All(invoice => invoice.isPaid == _nonPaid.First(x => x.Number == invoice.InvoiceNum).Status)) return;
            CanSaveStatus = true;
        }

        /// <summary>
        /// Collects invoices whose tick differs from the stored status and saves them in one call.
        /// The changed objects are the same instances as in _nonPaid, so the baseline is updated
        /// before the save. An unchanged list returns without saving.
        /// </summary>
        public async void SaveInvoicesStatus() {
            var ne = new List<InvoiceObmeto>();
            foreach (ListItemInvoice invoice in ListInvoice) {
                if (_nonPaid.First(x => x.Number == invoice.InvoiceNum).Status != invoice.isPaid) {
                    ne.Add(_nonPaid.First(x => x.Number == invoice.InvoiceNum));
                    ne.Last().Status = invoice.isPaid;
                    _nonPaid.First(x => x.Number == invoice.InvoiceNum).Status = invoice.isPaid;
                }
            }
            if(ne.Count==0) return;
            ShowInfoPanel("Сохранение статусов оплаты");
            await _quaratraRepository.Save(ne);
            System.Windows.MessageBox.Show("Состояние оплаты счетов сохранено", "Ok", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            ShowInfoPanel(null);
        }

        /// <summary>
        /// Recomputes both button states. SelectAll is true when every row is paid, which includes
        /// an empty list.
        /// </summary>
        public void CheckStatuses() {
            CheckStatuses1();
            CheckStatuses2();
            SelectAll = ListInvoice.Count(x => x.isPaid) == ListInvoice.Count;
        }

        /// <summary>
        /// Ticks or unticks every invoice and recomputes the export and save flags. SelectAll is
        /// not changed.
        /// </summary>
        public void SetAllChecked(bool status) {
            foreach (ListItemInvoice invoice in ListInvoice) {
                invoice.isPaid = status;
            }
            CheckStatuses1();
            CheckStatuses2();
        }

        /// <summary>
        /// Sets the checkbox of every contract-tab row.
        /// </summary>
        public void SetAllChecked2(bool status) {
            foreach (ClientViewItem cvi in ClientViewList) {
                cvi.IsChecked = status;
            }
        }

        /// <summary>
        /// Dials the stored phone of the client with this id. _softPhone exists only after
        /// TryConnectToPbx has passed its settings check.
        /// </summary>
        public void DialTo(int index) {
            Model.ClientQuaratra client = Functions.GetClient(index);
            string phone = client.Client.Phone;
            Functions.BalloonNotify("Звоним клиенту " + client.Requisites.ChifName + "\n" + phone);
            _softPhone.StartDial(phone);
        }

        /// <summary>
        /// Unsubscribes both handlers before closing, so no notifications arrive during shutdown.
        /// It does nothing when no phone was created.
        /// </summary>
        public void CloseSoftPhone() {
            if(_softPhone==null) return;
            _softPhone.NewLineState -= SoftPhoneOnNewLineState;
            _softPhone.NewCallState -= SoftPhoneOnNewCallState;
            _softPhone?.Close();
        }

        /// <summary>
        /// Opens the phone settings for the current SoftPhone. On OK it reconnects with the newly
        /// saved settings.
        /// </summary>
        public void SetSoftPhone() {
            View.SoftPhoneProperty spp = new View.SoftPhoneProperty(_softPhone);
            if (spp.ShowDialog() == true) TryConnectToPbx();
        }

        public void Dial() {
            View.PhoneWindow pw = new View.PhoneWindow(_softPhone);
            pw.ShowDialog();
        }

        /// <summary>
        /// Deletes a category-list client after confirmation. The repository returns "Ok" on
        /// success and an error text otherwise. ClientList is then cleared, and SelectedClientType
        /// is assigned to itself: its setter has no equality check, so this resets to page 0 and
        /// reloads the category.
        /// </summary>
        internal async void RemoveClient(int index) {
            var item = ClientList.Find(x => x.Index == index);
            if (System.Windows.MessageBox.Show("Вы уверены, что хотите удалить клиента " + item.ListClientName + "?", "Внимание!",
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No) return;
            string b = await _quaratraRepository.RemoveClientAsync(index);
            if (b != "Ok") {
                System.Windows.MessageBox.Show("Возникла ошибка при удалении этого клиента: \n" + b, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            ClientList = null;
            SelectedClientType = SelectedClientType;
        }
        #endregion

        #region external properties

        /// <summary>
        /// Zero-based page of the category client list, reset by SelectedClientType.
        /// </summary>
        private int _groupe;
        private List<Plan> _plans;
        /// <summary>
        /// Line colours in series order; LineColor holds their brushes for the legend.
        /// </summary>
        private readonly List<Color> LineColors;
        /// <summary>
        /// Invoice records as loaded, used to find rows whose paid tick has changed.
        /// </summary>
        private List<InvoiceObmeto> _nonPaid;
        private SoftPhone _softPhone;
        internal Dispatcher Disp;


        #region new client properties

        //NEW CLIENT DATA
        private string _phoneNew;
        private string _surnameNew;
        private string _nameNew;
        private string _patronNew;
        private string _emailNew;
        private string _plateNew;
        private string _contactTypeNew;

        private string _innNew;
        private string _legalFormNew;
        private string _firmFullNameNew;
        private string _firmShortNameNew;
        private string _firmChifNameNew;
        private string _firmChifPostNew;
        private string _firmChifInnNew;
        private string _firmKppNew;
        private string _firmOgrnNew;
        private string _firmOkpoNew;
        private string _firmOkatoNew;
        private string _firmOktmoNew;
        private string _zipCodeNew;
        private string _regionNew;
        private string _townNew;
        private string _streetNew;
        private string _houseNew;
        private string _zipCodeFNew;
        private string _regionFNew;
        private string _townFNew;
        private string _streetFNew;
        private string _houseFNew;
        private string _bikNew;
        private string _bankNameNew;
        private string _corrAccauntNew;
        private string _accauntNew;
        private string _firmChifPhoneNew;

        public string PhoneNew {
            get { return _phoneNew; }
            set {
                _phoneNew = value;
                OnPropertyChanged(nameof(PhoneNew));
            }
        }
        public string SurnameNew {
            get { return _surnameNew; }
            set {
                _surnameNew = value;
                OnPropertyChanged(nameof(SurnameNew));
            }
        }
        public string NameNew {
            get { return _nameNew; }
            set {
                _nameNew = value;
                OnPropertyChanged(nameof(NameNew));
            }
        }
        public string PatronNew {
            get { return _patronNew; }
            set {
                _patronNew = value;
                OnPropertyChanged(nameof(PatronNew));
            }
        }
        public string EmailNew {
            get { return _emailNew; }
            set {
                _emailNew = value;
                OnPropertyChanged(nameof(EmailNew));
            }
        }
        public string PlateNew {
            get { return _plateNew; }
            set {
                _plateNew = value;
                OnPropertyChanged(nameof(PlateNew));
            }
        }
        public string ContactTypeNew {
            get { return _contactTypeNew; }
            set {
                _contactTypeNew = value;
                OnPropertyChanged(nameof(ContactTypeNew));
            }
        }
        public string InnNew {
            get { return _innNew; }
            set {
                _innNew = value;
                OnPropertyChanged(nameof(InnNew));
            }
        }
        public string LegalFormNew {
            get { return _legalFormNew; }
            set {
                _legalFormNew = value;
                OnPropertyChanged(nameof(LegalFormNew));
            }
        }
        public string FirmFullNameNew {
            get { return _firmFullNameNew; }
            set {
                _firmFullNameNew = value;
                OnPropertyChanged(nameof(FirmFullNameNew));
            }
        }
        public string FirmShortNameNew {
            get { return _firmShortNameNew; }
            set {
                _firmShortNameNew = value;
                OnPropertyChanged(nameof(FirmShortNameNew));
            }
        }
        public string FirmChifNameNew {
            get { return _firmChifNameNew; }
            set {
                _firmChifNameNew = value;
                OnPropertyChanged(nameof(FirmChifNameNew));
            }
        }
        public string FirmChifPostNew {
            get { return _firmChifPostNew; }
            set {
                _firmChifPostNew = value;
                OnPropertyChanged(nameof(FirmChifPostNew));
            }
        }
        public string FirmChifPhoneNew {
            get { return _firmChifPhoneNew; }
            set {
                _firmChifPhoneNew = value;
                OnPropertyChanged(nameof(FirmChifPhoneNew));
            }
        }
        public string FirmChifInnNew {
            get { return _firmChifInnNew; }
            set {
                _firmChifInnNew = value;
                OnPropertyChanged(nameof(FirmChifInnNew));
            }
        }
        [CanBeNull]
        public string FirmKppNew {
            get { return _firmKppNew; }
            set {
                _firmKppNew = value;
                OnPropertyChanged(nameof(FirmKppNew));
            }
        }
        public string FirmOgrnNew {
            get { return _firmOgrnNew; }
            set {
                _firmOgrnNew = value;
                OnPropertyChanged(nameof(FirmOgrnNew));
            }
        }
        public string FirmOkpoNew {
            get { return _firmOkpoNew; }
            set {
                _firmOkpoNew = value;
                OnPropertyChanged(nameof(FirmOkpoNew));
            }
        }
        public string FirmOkatoNew {
            get { return _firmOkatoNew; }
            set {
                _firmOkatoNew = value;
                OnPropertyChanged(nameof(FirmOkatoNew));
            }
        }
        public string FirmOktmoNew {
            get { return _firmOktmoNew; }
            set {
                _firmOktmoNew = value;
                OnPropertyChanged(nameof(FirmOktmoNew));
            }
        }
        public string ZipCodeNew {
            get { return _zipCodeNew; }
            set {
                _zipCodeNew = value;
                OnPropertyChanged(nameof(ZipCodeNew));
            }
        }
        public string RegionNew {
            get { return _regionNew; }
            set {
                _regionNew = value;
                OnPropertyChanged(nameof(RegionNew));
            }
        }
        public string TownNew {
            get { return _townNew; }
            set {
                _townNew = value;
                OnPropertyChanged(nameof(TownNew));
            }
        }
        public string StreetNew {
            // An empty street shows "ул." instead. This placeholder is also how ReadInnData
            // recognises an untouched field.
            get { return _streetNew.IsNullOrEmpty() ? "ул." : _streetNew; }
            set {
                _streetNew = value;
                OnPropertyChanged(nameof(StreetNew));
            }
        }
        public string HouseNew {
            // An empty house shows "д." instead, with the same role as the street placeholder.
            get { return _houseNew.IsNullOrEmpty() ? "д." : _houseNew; }
            set {
                _houseNew = value;
                OnPropertyChanged(nameof(HouseNew));
            }
        }
        public string ZipCodeFNew {
            get { return _zipCodeFNew; }
            set {
                _zipCodeFNew = value;
                OnPropertyChanged(nameof(ZipCodeFNew));
            }
        }
        public string RegionFNew {
            get { return _regionFNew; }
            set {
                _regionFNew = value;
                OnPropertyChanged(nameof(RegionFNew));
            }
        }
        public string TownFNew {
            get { return _townFNew; }
            set {
                _townFNew = value;
                OnPropertyChanged(nameof(TownFNew));
            }
        }
        public string StreetFNew {
            get { return _streetFNew.IsNullOrEmpty() ? "ул." : _streetFNew; }
            set {
                _streetFNew = value;
                OnPropertyChanged(nameof(StreetFNew));
            }
        }
        public string HouseFNew {
            get { return _houseFNew.IsNullOrEmpty() ? "д." : _houseFNew; }
            set {
                _houseFNew = value;
                OnPropertyChanged(nameof(HouseFNew));
            }
        }
        public string BikNew {
            get { return _bikNew; }
            set {
                _bikNew = value;
                OnPropertyChanged(nameof(BikNew));
            }
        }
        public string BankNameNew {
            get { return _bankNameNew; }
            set {
                _bankNameNew = value;
                OnPropertyChanged(nameof(BankNameNew));
            }
        }
        public string CorrAccauntNew {
            get { return _corrAccauntNew; }
            set {
                _corrAccauntNew = value;
                OnPropertyChanged(nameof(CorrAccauntNew));
            }
        }
        public string AccauntNew {
            get { return _accauntNew; }
            set {
                _accauntNew = value;
                OnPropertyChanged(nameof(AccauntNew));
            }
        }
        #endregion

        /// <summary>
        /// Raised when SaveUpdateNewContact completes its loop. It is not raised when the loop
        /// stops on an invalid phone.
        /// </summary>
        public event EventHandler EndSave;

        private ObservableCollection<NewContact> _listNewContact;

        public ObservableCollection<NewContact> ListNewContacts {
            get { return _listNewContact; }
            set {
                _listNewContact = value;
                OnPropertyChanged(nameof(ListNewContacts));
            }
        }

        /// <summary>
        /// Loads cold contacts with the given status, newest Id first. Non-admins see unassigned
        /// contacts and their own only. Checkboxes are shown only for status 0. When the passport
        /// surname is empty but a full name exists, the name is split into surname, name and
        /// patronymic. Each row then gets its user name and start date.
        /// </summary>
        internal async void LoadNewContacts(int status = 0) {
            ShowSpinner = true;
            _showContactStatus = status;
            // Reassigns the same width to raise the change, because the getter's result depends on
            // _showContactStatus.
            WindowWidth = _width;
            Dictionary<int, string> users = await _quaratraRepository.GetUserNamesAsync();
            ListNewContacts = new ObservableCollection<NewContact>();
            foreach (NewContactTable contactTable in
                (await _quaratraRepository.GetNewContactsAsync(status)).OrderByDescending(x => x.Id)) {
                if (contactTable.User > 0 && contactTable.User != CurrentUser.Id && !CurrentUser.IsAdmin)
                    continue;
                NewContact newContact = contactTable.ToNewContact();
                newContact.CheckShow = (status == 0);
                if (newContact.IpRequest.Passport.SurName.IsClear() && !newContact.FullName.IsClear()) {
                    // The split is on single spaces. For example, "A B C" gives surname A, name B
                    // and patronymic C, and a lone word fills only the surname.
                    string[] fio = contactTable.Name.Trim().Split(' ');
                    if (fio.Length > 1) {
                        newContact.IpRequest.Passport.Name = fio[1];
                    }
                    newContact.IpRequest.Passport.SurName = fio[0];
                    if (fio.Length > 2) {
                        newContact.IpRequest.Passport.PatronName = fio[2];
                    }
                }
                ListNewContacts.Add(newContact);
            }
            foreach (NewContact contact in ListNewContacts) {
                // An unknown user id shows "???". A WorkDate after year 2000 is appended as " c
                // dd.MM.yyyy".
                contact.UserName = (users.ContainsKey(contact.User) ? users[contact.User] : "???") +
                                   (contact.WorkDate.Year > 2000 ? " c " + contact.WorkDate.ToString("dd.MM.yyyy") : "");
            }
            PaintLines(ListNewContacts);
            ShowSpinner = false;
        }

        /// <summary>
        /// Searches contacts on a thread-pool thread, where blocking on .Result does not hold the
        /// UI thread. Status 5 is what the repository is asked for. The name match ignores case
        /// through ToUpper, and the phone uses a plain substring test. UserName shows a status
        /// text, or the owner for status 1.
        /// </summary>
        internal Task<ObservableCollection<NewContact>> SelectContact(string text) {
            return Task.Run(() => {
                List<NewContactTable> contactTables = _quaratraRepository.GetNewContactsAsync(5).Result;
                Dictionary<int, string> users = _quaratraRepository.GetUserNamesAsync().Result;
                var list = new ObservableCollection<NewContact>();
                text = text.ToUpper();
                foreach (NewContactTable contactTable in contactTables) {
                    if (contactTable.User > 0 && contactTable.User != CurrentUser.Id && !CurrentUser.IsAdmin)
                        continue;
                    // проверка на вхождение текста
                    if (contactTable.Name.ToUpper().Contains(text) ||
                        contactTable.Phone.Contains(text)) {
                        NewContact newContact = contactTable.ToNewContact();
                        switch (contactTable.Status) {
                            case 0: {
                                newContact.UserName = "Новый";
                                break;
                            }
                            case 1: {
                                newContact.UserName = (users.ContainsKey(contactTable.User) ? users[contactTable.User] : "???") +
                                                      (contactTable.WorkDate.Year > 2000 ? " c " + contactTable.WorkDate.ToString("dd.MM.yyyy") : "");
                                break;
                            }
                            case 2: {
                                newContact.UserName = "Стал клиентом";
                                break;
                            }
                            case 3: {
                                newContact.UserName = "Отказался";
                                break;
                            }
                            case 4: {
                                newContact.UserName = "Удален";
                                break;
                            }
                        }
                        list.Add(newContact);
                    }
                }
                return list;
            });
        }

        /// <summary>
        /// Leaves search mode: shows the user column, switches the width rule to status 1 and
        /// re-shades the current list.
        /// </summary>
        internal void EndingSearch() {
            ShowUserColumn = true;
            _showContactStatus = 1;
            WindowWidth = _width;
            PaintLines(ListNewContacts);
        }

        /// <summary>
        /// Marks the contact as status 4 in the repository, then removes it from the list and
        /// re-shades the rows.
        /// </summary>
        internal async void RemoveContact(int index) {
            string name = ListNewContacts.First(x => x.Id == index).FullName;
            if (System.Windows.MessageBox.Show("Вы действительно хотите удалить контакт\n " + name + "?", "Внимание",
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                return;
            ShowSpinner = true;
            await _quaratraRepository.SetContactStatusAsync(index, 4);
            ListNewContacts.Remove(ListNewContacts.First(x => x.Id == index));
            PaintLines(ListNewContacts);
            ShowSpinner = false;
        }

        /// <summary>
        /// Opens the last-call window modally. On OK it copies the attention flag and saves every
        /// contact flagged for update.
        /// </summary>
        internal void SetLastCall(int index) {
            var contact = ListNewContacts.First(x => x.Id == index);
            View.LastCallWindow win = new View.LastCallWindow(contact);
            win.ShowDialog();
            if (win.DialogResult == true) {
                contact.Attantion = win.Attantion;
                contact.Update = true;
                SaveUpdateNewContact();
            }
        }

        internal void SendingWrite(int index) {
            ResieverWrite(index, true);
        }

        /// <summary>
        /// Opens the send window for a contact, on the second tab when tab is true. On OK it copies
        /// every field back into IpRequest, rebuilds FullName from the three name parts and saves.
        /// IpRequest and its passport, bank and both addresses must already exist.
        /// </summary>
        internal void ResieverWrite(int index, bool tab = false) {
            var contact = ListNewContacts.First(x => x.Id == index);
            View.SendWindow win = new View.SendWindow(contact, tab);
            win.ShowDialog();
            if (win.DialogResult != true) return;
            contact.Sending = win.Send.Text;
            contact.IpRequest.Passport.SurName = win.SurNameContact;
            contact.IpRequest.Passport.Name = win.NameContact;
            contact.IpRequest.Passport.PatronName = win.PatronContact;
            contact.IpRequest.Inn = win.Inn;
            contact.IpRequest.Ogrn = win.Ogrn;
            contact.IpRequest.Passport.Number = win.PassportNumber;
            contact.IpRequest.Passport.CodDepartmet = win.CodDepartmen;
            contact.IpRequest.Passport.Departmet = win.Departmen;
            contact.IpRequest.Passport.Date = win.DateResieved;
            contact.IpRequest.InnScan = win.InnScan;
            contact.IpRequest.OgrnScan = win.OgrnScan;
            contact.IpRequest.PassportFaceScan = win.PassportFaceScan;
            contact.IpRequest.PassportHoseScan = win.PassportHoseScan;
            contact.FullName = win.SurNameContact + " " + win.NameContact + " " + win.PatronContact;
            contact.IpRequest.Bank.Bik = win.BikNew;
            contact.IpRequest.Bank.CorrAccaunt = win.CorrAccauntNew;
            contact.IpRequest.Bank.Name = win.BankNameNew;
            contact.IpRequest.Bank.Accaunt = win.AccauntNew;
            contact.IpRequest.LegalAddress.ZipCode = win.ZipCodeNew;
            contact.IpRequest.LegalAddress.Region = win.RegionNew;
            contact.IpRequest.LegalAddress.Town = win.TownNew;
            contact.IpRequest.LegalAddress.Street = win.StreetNew;
            contact.IpRequest.LegalAddress.House = win.HouseNew;
            contact.IpRequest.FactAddress.ZipCode = win.ZipCodeFNew;
            contact.IpRequest.FactAddress.Region = win.RegionFNew;
            contact.IpRequest.FactAddress.Town = win.TownFNew;
            contact.IpRequest.FactAddress.Street = win.StreetFNew;
            contact.IpRequest.FactAddress.House = win.HouseFNew;
            contact.Folders = win.Folders;
            contact.Update = true;
            SaveUpdateNewContact();
        }

        /// <summary>
        /// Inserts an unsaved contact at the top. Id 0 marks it as new, and SaveUpdateNewContact
        /// gives it the id returned by the repository.
        /// </summary>
        internal void AddNewContact() {
            ListNewContacts.Insert(0, new NewContact {
                Id = 0,
                CheckShow = _flagShow,
                Date = DateTime.Now.Date,
                Attantion = false,
                IpRequest = new ContactsDocs(),
                Folders = new Dictionary<ScanTypes, string>()
            });
            PaintLines(ListNewContacts);
        }

        /// <summary>
        /// Shades every fifth row light grey and clears all others, so rows 5, 10, 15 and so on
        /// stand out. Any item type that implements IViewItem works.
        /// </summary>
        private void PaintLines(IEnumerable<IViewItem> items) {
            int count = 0;
            foreach (IViewItem newContact in items) {
                if (++count == 5) {
                    newContact.Bg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 230, 230));
                    count = 0;
                } else {
                    newContact.Bg = null;
                }
            }
        }

        /// <summary>
        /// Toggles the checkbox column for all contacts. New rows from AddNewContact also take this
        /// state.
        /// </summary>
        internal void ShowSelectContact() {
            _flagShow = !_flagShow;
            foreach (NewContact newContact in ListNewContacts) {
                newContact.CheckShow = _flagShow;
            }
        }

        /// <summary>
        /// Saves every contact flagged Update from a snapshot of the list. The flag is cleared
        /// before checks. An invalid phone shows an error and returns at once, skipping the
        /// remaining contacts and the closing steps below. Contacts without a full name are not
        /// saved. LastCall, IpRequest and Folders are stored as JSON.
        /// </summary>
        internal async void SaveUpdateNewContact() {
            ShowSpinner = true;
            List<NewContact> list = ListNewContacts.ToList();
            foreach (NewContact newContact in list) {
                if (newContact.Update) {
                    newContact.Update = false;
                    if (!newContact.Phone.IsPhone()) {
                        System.Windows.MessageBox.Show("Ошибка в номере контакта. Он не похож на телефонный номер: " + newContact.Phone, "Ошибка", MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                        return;
                    }
                    if (!newContact.FullName.IsClear()) {
                        if (newContact.IpRequest == null || newContact.IpRequest.Passport == null ||
                            newContact.IpRequest.Passport.SurName.IsClear()) {
                            if (newContact.IpRequest == null) newContact.IpRequest = new ContactsDocs();
                            if (newContact.IpRequest.Passport == null)
                                newContact.IpRequest.Passport = new PassportCivic();
                            // When the passport surname is still empty, the full name is split on
                            // single spaces. The user confirms the result, and No skips only this
                            // contact.
                            string[] fio = newContact.FullName.Trim().Split(' ');
                            if (fio.Length > 1) newContact.IpRequest.Passport.Name = fio[1];
                            newContact.IpRequest.Passport.SurName = fio[0];
                            if (fio.Length > 2) newContact.IpRequest.Passport.PatronName = fio[2];
                            if (System.Windows.MessageBox.Show("Сейчас будет сохранен новый контакт: " +
                                "\nФамилия " + newContact.IpRequest.Passport.SurName +
                                "\nИмя " + newContact.IpRequest.Passport.Name +
                                "\nОтчество " + newContact.IpRequest.Passport.PatronName +
                                "\nЕсли ФИО распознано не верно, то введите его еще раз правильно: Фамилия Имя Отчество \n\n" +
                                " Сохранить контакт?", "Новый контакт", MessageBoxButton.YesNo,
                                MessageBoxImage.Question) == MessageBoxResult.No)
                                continue;
                        }
                        var cTable = new NewContactTable {
                            Id = newContact.Id,
                            Name = newContact.FullName,
                            Phone = newContact.Phone,
                            DateCreate = newContact.Date,
                            LastCall = JsonConvert.SerializeObject(newContact.LastCall),
                            Status = newContact.Status,
                            NameIp = newContact.NameIp,
                            IpRequest = JsonConvert.SerializeObject(newContact.IpRequest),
                            Attantion = newContact.Attantion,
                            Send = newContact.SendText,
                            Folders = JsonConvert.SerializeObject(newContact.Folders),
                            User = newContact.User,
                            WorkDate = newContact.WorkDate
                        };
                        int id = await _quaratraRepository.SaveNewContactAsync(cTable);
                        // A new contact (Id 0 or less) takes the id returned by the save.
                        if (newContact.Id <= 0) newContact.Id = id;
                    }
                }
            }
            ShowSpinner = false;
            EndSave?.Invoke(this, null);
        }

        /// <summary>
        /// Opens the call window for a contact. On OK it stores the call log, attention flag and
        /// name and saves. When the last call's result is Denied, the contact gets status 3 and
        /// leaves the list. At least one call must be in the log.
        /// </summary>
        internal void CallToContact(int tag) {
            NewContact contact = ListNewContacts.First(x => x.Id == tag);
            View.PhoneCall win = new View.PhoneCall(contact);
            win.ShowDialog();
            if (win.DialogResult == true) {
                contact.LastCall = win.Info;
                contact.Attantion = win.Attantion;
                contact.NameIp = win.IpName;
                if (win.Info.Calls[win.Info.Calls.Count - 1].Result == CallResults.Denied) contact.Status = 3;
                contact.Update = true;
                SaveUpdateNewContact();
                if (win.Info.Calls[win.Info.Calls.Count - 1].Result == CallResults.Denied) {
                    _quaratraRepository.SetContactStatusAsync(contact.Id, 3);
                    ListNewContacts.Remove(ListNewContacts.First(x => x.Id == contact.Id));
                }

            }
        }

        /// <summary>
        /// Fills the new-client form from a contact. Surname, name and patronymic must all be
        /// filled, and the user confirms them. The contact is set to status 2, and the scans are
        /// kept for SaveNewClient. ch tells the caller whether the legal and fact addresses are
        /// equal by Equals. It returns true when the form was filled.
        /// </summary>
        internal bool ExportToClient(int index, out bool ch) {
            NewContact contact = ListNewContacts.First(x => x.Id == index);
            if (contact.IpRequest.Passport.Name.IsClear() ||
                contact.IpRequest.Passport.SurName.IsClear() ||
                contact.IpRequest.Passport.PatronName.IsClear()) {
                System.Windows.MessageBox.Show("Невозможно создать новвого клиента, потому что ФИО контакта содержит некорректные данные", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                ch = false;
                return false;
            }
            if (System.Windows.MessageBox.Show("Сейчас будет создан новый клиент, проверьте корректность исходных данных:" +
                                                "\nФамилия: " + contact.IpRequest.Passport.SurName +
                                                "\nИмя: " + contact.IpRequest.Passport.Name +
                                                "\nОтчество: " + contact.IpRequest.Passport.PatronName +
                                                "\nЭтиданные корректные?", "Проверка",
                                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) {
                ch = false;
                return false;
            }
            PhoneNew = contact.Phone;
            SurnameNew = contact.IpRequest.Passport.SurName;
            NameNew = contact.IpRequest.Passport.Name;
            InnNew = contact.IpRequest.Inn;
            PatronNew = contact.IpRequest.Passport.PatronName;
            FirmChifPaspNum = contact.IpRequest.Passport.Number;
            FirmChifPaspCod = contact.IpRequest.Passport.CodDepartmet;
            FirmChifPaspWho = contact.IpRequest.Passport.Departmet;
            FirmChifPaspDate = contact.IpRequest.Passport.Date;
            BikNew = contact.IpRequest.Bank.Bik;
            BankNameNew = contact.IpRequest.Bank.Name;
            CorrAccauntNew = contact.IpRequest.Bank.CorrAccaunt;
            AccauntNew = contact.IpRequest.Bank.Accaunt;
            ZipCodeNew = contact.IpRequest.LegalAddress.ZipCode;
            RegionNew = contact.IpRequest.LegalAddress.Region;
            TownNew = contact.IpRequest.LegalAddress.Town;
            StreetNew = contact.IpRequest.LegalAddress.Street;
            HouseNew = contact.IpRequest.LegalAddress.House;
            ZipCodeFNew = contact.IpRequest.FactAddress.ZipCode;
            RegionFNew = contact.IpRequest.FactAddress.Region;
            TownFNew = contact.IpRequest.FactAddress.Town;
            StreetFNew = contact.IpRequest.FactAddress.Street;
            HouseFNew = contact.IpRequest.FactAddress.House;
            ch = contact.IpRequest.LegalAddress.Equals(contact.IpRequest.FactAddress);
            _quaratraRepository.SetContactStatusAsync(contact.Id, 2);
            _flagFromExport = true;
            // Scans are keyed by their ScanTypes value. SaveNewClient uploads them once the new
            // client id is known.
            _scanExport = new Dictionary<int, string> {
                {(int)ScanTypes.Inn, contact.IpRequest.InnScan},
                {(int)ScanTypes.Ogrn,contact.IpRequest.OgrnScan},
                {(int)ScanTypes.PassportFace,contact.IpRequest.PassportFaceScan},
                {(int)ScanTypes.PassportHose,contact.IpRequest.PassportHoseScan}
            };
            return true;
        }

        /// <summary>
        /// Current state of the contact checkbox column, flipped by ShowSelectContact.
        /// </summary>
        private bool _flagShow;
        /// <summary>
        /// Set by ExportToClient and cleared by SaveNewClient after uploading _scanExport.
        /// </summary>
        private bool _flagFromExport;
        private Dictionary<int, string> _scanExport;

        /// <summary>
        /// Sets the contact back to status 0 in the repository without waiting for the result.
        /// </summary>
        internal void ContactToWork(int index) {
            _quaratraRepository.SetContactStatusAsync(index, 0);
        }

        /// <summary>
        /// Assigns every checked contact to the current user with status 1 and today's date, then
        /// saves them all through SaveUpdateNewContact.
        /// </summary>
        internal void ContactsToWork() {
            foreach (NewContact newContact in ListNewContacts) {
                if (newContact.Checked) {
                    newContact.Status = 1;
                    newContact.Update = true;
                    newContact.User = CurrentUser.Id;
                    newContact.WorkDate = DateTime.Today;
                }
            }
            SaveUpdateNewContact();
        }

        /// <summary>
        /// Builds a cumulative daily series from d1 to d2 inclusive: X is the day offset and Y the
        /// running total. For example, two dates on day 0 and one on day 2 over three days give
        /// (0,2), (1,2), (2,3).
        /// </summary>
        private List<Point> GetPoints(DateTime d1, DateTime d2, List<DateTime> dates) {
            int days = (int)(d2.Date - d1.Date).TotalDays;
            var points = new List<Point>();
            int total = 0;
            for (int day = 0; day <= days; day++) {
                DateTime current = d1.AddDays(day);
                total += dates.Count(s => s.Date.Equals(current));
                points.Add(new Point {X = day, Y = total});
            }
            return points;
        }

        /// <summary>
        /// Draws the diagram on a canvas whose height is half its width. X is scaled by width over
        /// the longest series length and Y by height over the largest visible value. Lines are
        /// drawn over the grid and under the labels. For example, width 800 gives an 800×400
        /// canvas, and 31 points give an X factor of about 25.8.
        /// </summary>
        private void PaintDiagramm(List<List<Point>> diagramData, double imageDiagrammWidth, DateTime dateBegin) {
            Bitmap bmp = CreateBack((int)imageDiagrammWidth, (int)(imageDiagrammWidth / 2));
            Point max = GetMax(diagramData);
            double xCof = (double)bmp.Width / max.X;
            // With every visible series at 0, yCof is 0 and the lines lie on the bottom row.
            double yCof = max.Y > 0 ? (double)bmp.Height / max.Y : 0;
            bmp = MakeGrid(bmp);
            for (int i = 0; i < diagramData.Count; i++) {
                // The empty check comes first, so slot 5 never reads DiagrammEnable, which has
                // only five entries.
                if (diagramData[i].Count == 0 || !DiagrammEnable[i]) continue;
                int width = bmp.Width;
                int height = bmp.Height;
                // Screen Y grows downward, so values are flipped. Coordinates that would land on
                // the right or bottom edge are clamped to the last pixel.
                List<Point> points = diagramData[i].Select(pnt => new Point {
                    X = (int)(pnt.X * xCof >= width ? width - 1 : pnt.X * xCof),
                    Y = (int)(height - pnt.Y * yCof >= height ? height - 1 : height - pnt.Y * yCof)
                }).ToList();
                bmp = CreateLine(bmp, points, LineColors[i]);
            }
            bmp = WritePoints(bmp, diagramData, dateBegin);
            Diagramm = Functions.ConvertBitmapToSource(bmp);
        }

        /// <summary>
        /// Fills the canvas and frames it. Pixels run from 0 to size−1, which is why w and h are
        /// decremented before drawing the border.
        /// </summary>
        private Bitmap CreateBack(int w, int h) {
            Bitmap bmp = new Bitmap(w, h);
            w--;
            h--;
            using (Graphics g = Graphics.FromImage(bmp))
            using (var pen = new System.Drawing.Pen(_gridColor) {DashStyle = System.Drawing.Drawing2D.DashStyle.Solid}) {
                g.Clear(Color.AliceBlue);
                g.DrawLine(pen, new Point(0, 0), new Point(w, 0));
                g.DrawLine(pen, new Point(w, 0), new Point(w, h));
                g.DrawLine(pen, new Point(w, h), new Point(0, h));
                g.DrawLine(pen, new Point(0, h), new Point(0, 0));
            }
            return bmp;
        }

        /// <summary>
        /// Joins consecutive points with a 2-pixel line, so a list with fewer than two points draws
        /// nothing.
        /// </summary>
        private Bitmap CreateLine(Bitmap canv, List<Point> points, Color color) {
            using (Graphics g = Graphics.FromImage(canv))
            using (var pen = new System.Drawing.Pen(color) {DashStyle = System.Drawing.Drawing2D.DashStyle.Solid, Width = 2f}) {
                for (int i = 1; i < points.Count; i++) {
                    g.DrawLine(pen, points[i - 1], points[i]);
                }
            }
            return canv;
        }

        /// <summary>
        /// Draws four horizontal and eight vertical grid lines. The steps are (H+1)/4 and (W+4)/8,
        /// so an 800×400 canvas gets lines every 100 px. The canvas must be at least 3 px high and
        /// 4 px wide, otherwise a step is 0.
        /// </summary>
        private Bitmap MakeGrid(Bitmap bmp) {
            using (Graphics g = Graphics.FromImage(bmp))
            using (var pen = new System.Drawing.Pen(_gridColor) {DashStyle = System.Drawing.Drawing2D.DashStyle.Solid}) {
                for (int y = 0; y < bmp.Height; y += (bmp.Height + 1) / 4) {
                    g.DrawLine(pen, new Point(0, y), new Point(bmp.Width, y));
                }
                for (int x = 0; x < bmp.Width; x += (bmp.Width + 4) / 8) {
                    g.DrawLine(pen, new Point(x, 0), new Point(x, bmp.Height));
                }
            }
            return bmp;
        }

        /// <summary>
        /// Writes value labels down the left side and vertical date labels 70 px above the bottom,
        /// at the same steps as the grid. The Y label counts down from the maximum. For example,
        /// max 40 on 400 px gives 30 at y = 100.
        /// </summary>
        private Bitmap WritePoints(Bitmap bmp, List<List<Point>> diagramData, DateTime dateBegin) {
            Point max = GetMax(diagramData);
            Font font = new Font("Arial", 8f);
            SolidBrush brush = new SolidBrush(Color.Black);
            StringFormat format = new StringFormat();
            double yCof = (double)max.Y / bmp.Height;
            double xCof = (double)max.X / bmp.Width;
            using (Graphics g = Graphics.FromImage(bmp)) {
                for (int y = 0; y < bmp.Height; y += (bmp.Height + 1) / 4) {
                    string value = (max.Y - (int)(y * yCof)).ToString();
                    g.DrawString(value, font, brush, new PointF(5f, y + 2), format);
                }
                format.FormatFlags = StringFormatFlags.DirectionVertical;
                int step = (bmp.Width + 4) / 8;
                for (int x = 0; x < bmp.Width; x += step) {
                    // The grid pixel is converted back to days. For example, x 100 with 31 points
                    // on 800 px adds 3.875 days, and the short date format drops the time.
                    string date = dateBegin.AddDays(x * xCof).ToShortDateString();
                    g.DrawString(date, font, brush, new PointF(x, bmp.Height - 70), format);
                }
            }
            return bmp;
        }

        /// <summary>
        /// X is the length of the longest list, not its largest X value; for GetPoints output that
        /// is the last X plus 1. Y comes from enabled, non-empty series only, so hiding a series
        /// rescales the others.
        /// </summary>
        private Point GetMax(List<List<Point>> diagramData) {
            int maxX = diagramData.Select(list => list.Count).Concat(new[] {0}).Max();
            int maxY = 0;
            for (int i = 0; i < diagramData.Count; i++) {
                if (diagramData[i].Count == 0 || !DiagrammEnable[i]) continue;
                int y = diagramData[i].Max(p => p.Y);
                if (y > maxY) maxY = y;
            }
            return new Point {X = maxX, Y = maxY};
        }

        private bool _enabled;
        private bool _infoPanelVisible;
        private string _infoText;
        public string MainTitle {
            get { return _mainTitle; }
            set {
                _mainTitle = value;
                OnPropertyChanged(nameof(MainTitle));
            }
        }
        public bool IsAdmin {
            get { return _isAdmin; }
            set {
                _isAdmin = value;
                OnPropertyChanged(nameof(IsAdmin));
            }
        }
        /// <summary>
        /// The search-close button is shown exactly when the list panel is hidden, and ClientList
        /// assignments show the panel.
        /// </summary>
        public bool ShowListPanel {
            get { return _showListPanel; }
            set {
                _showListPanel = value;
                ShowSearchClose = !value;

                OnPropertyChanged(nameof(ShowListPanel));
            }
        }
        /// <summary>
        /// The getter subtracts the fixed columns: 1190 for status 1, which has the user column,
        /// and 990 otherwise. For example, 1600 gives 410 or 610.
        /// </summary>
        public double WindowWidth {
            get { return _width - (_showContactStatus == 1 ? 1190 : 990); }
            set {
                _width = value;
                OnPropertyChanged(nameof(WindowWidth));
            }
        }
        public double WindowWidth2 {
            get { return _width2; }
            set {
                _width2 = value;
                OnPropertyChanged(nameof(WindowWidth2));
            }
        }
        public bool ShowListPanel2 {
            get { return _showListPanel2; }
            set {
                _showListPanel2 = value;
                OnPropertyChanged(nameof(ShowListPanel2));
            }
        }

        private ObservableCollection<string> _mailFilter;
        public ObservableCollection<string> MailFilter {
            get { return _mailFilter; }
            set {
                _mailFilter = value;
                OnPropertyChanged(nameof(MailFilter));
            }
        }

        private int _mailFilterIndex;
        public int MailFilterIndex {
            get { return _mailFilterIndex; }
            set {
                _mailFilterIndex = value;
                OnPropertyChanged(nameof(MailFilterIndex));
            }
        }

        private ObservableCollection<string> _appFilter;
        public ObservableCollection<string> AppFilter {
            get { return _appFilter; }
            set {
                _appFilter = value;
                OnPropertyChanged(nameof(AppFilter));
            }
        }

        private int _appFilterIndex;
        public int AppFilterIndex {
            get { return _appFilterIndex; }
            set {
                _appFilterIndex = value;
                OnPropertyChanged(nameof(AppFilterIndex));
            }
        }

        private ObservableCollection<string> _groupAction;
        public ObservableCollection<string> GroupAction {
            get { return _groupAction; }
            set {
                _groupAction = value;
                OnPropertyChanged(nameof(GroupAction));
            }
        }

        private int _groupActionIndex;
        public int GroupActionIndex {
            get { return _groupActionIndex; }
            set {
                _groupActionIndex = value;
                OnPropertyChanged(nameof(GroupActionIndex));
            }
        }

        /// <summary>
        /// Status of the contacts on display. 1 selects the wider column layout in WindowWidth.
        /// </summary>
        private int _showContactStatus;
        public bool ShowUserColumn {
            get { return _showUserColumn; }
            set {
                _showUserColumn = value;
                OnPropertyChanged(nameof(ShowUserColumn));
            }
        }

        private bool _showListPanel2;
        public bool Enabled {
            get { return _enabled; }
            set {
                _enabled = value;
                OnPropertyChanged(nameof(Enabled));
            }
        }
        public bool InfoPanelVisible {
            get { return _infoPanelVisible; }
            set {
                _infoPanelVisible = value;
                OnPropertyChanged(nameof(InfoPanelVisible));
            }
        }
        public string InfoText {
            get { return _infoText; }
            set {
                _infoText = value;
                OnPropertyChanged(nameof(InfoText));
            }
        }

        private string _selectedClientType;
        /// <summary>
        /// Falls back to "Все" when nothing is chosen. The setter resets paging, clears the list
        /// and starts loading the chosen category.
        /// </summary>
        public string SelectedClientType {
            get { return _selectedClientType ?? "Все"; }
            set {
                _groupe = 0;
                UpStepEnable = true;
                DownStepEnable = false;
                _selectedClientType = value;
                ClientList = new List<ListItemClient>();
                OnPropertyChanged(nameof(SelectedClientType));
                LoadClientList(value);
            }
        }

        private int _allClientsCount;
        public int AllClientsCount {
            get { return _allClientsCount; }
            set {
                _allClientsCount = value;
                OnPropertyChanged(nameof(AllClientsCount));
            }
        }

        private string _pageStepSize;
        /// <summary>
        /// Invalid text, such as "abc" or "0", shows an error and becomes "10". Each accepted value
        /// also sets PageSize.
        /// </summary>
        public string PageStepSize {
            get {
                return _pageStepSize.IsNullOrEmpty() ? "10" : _pageStepSize;
            }
            set {
                int sz;
                if (!int.TryParse(value, out sz) || sz < 1) {
                    System.Windows.MessageBox.Show("Некорректное значение.\nДопустимы только целые положительные числа", "Ошибка",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                    value = "10";
                    sz = 10;
                }
                PageSize = sz;
                _pageStepSize = value;
                OnPropertyChanged(nameof(PageStepSize));
            }
        }

        private bool _downStepEnable;
        public bool DownStepEnable {
            get { return _downStepEnable; }
            set {
                _downStepEnable = value;
                OnPropertyChanged(nameof(DownStepEnable));
            }
        }
        private double _tableColWidth;
        public double TableColWidth {
            get { return _tableColWidth; }
            set {
                _tableColWidth = value;
                OnPropertyChanged(nameof(TableColWidth));
            }
        }
        private bool _isAdmin;
        private List<string> _usersList;
        public List<string> UsersList {
            get { return _usersList; }
            set {
                _usersList = value;
                OnPropertyChanged(nameof(UsersList));
            }
        }

        private DateTime _userCreationDate;
        public DateTime UserCreationDate {
            get { return _userCreationDate; }
            set {
                _userCreationDate = value;
                OnPropertyChanged(nameof(UserCreationDate));
            }
        }

        private DateTime _userLastDate;
        public DateTime UserLastDate {
            get { return _userLastDate; }
            set {
                _userLastDate = value;
                OnPropertyChanged(nameof(UserLastDate));
            }
        }

        private string _userShortName;
        public string UserShortName {
            get { return _userShortName; }
            set {
                _userShortName = value;
                OnPropertyChanged(nameof(UserShortName));
            }
        }

        private string _userHeader;
        public string UserHeader {
            get { return _userHeader; }
            set {
                _userHeader = value;
                OnPropertyChanged(nameof(UserHeader));
            }
        }

        private string _userPassword;
        public string UserPassword {
            get { return _userPassword; }
            set {
                _userPassword = value;
                OnPropertyChanged(nameof(UserPassword));
            }
        }

        private bool _userEditAreaEnabled;
        public bool UserEditAreaEnabled {
            get { return _userEditAreaEnabled; }
            set {
                _userEditAreaEnabled = value;
                OnPropertyChanged(nameof(UserEditAreaEnabled));
            }
        }

        private string _userSystemName;
        public string UserSystemName {
            get { return _userSystemName; }
            set {
                _userSystemName = value;
                OnPropertyChanged(nameof(UserSystemName));
            }
        }

        private bool _userEditAdmin;
        public bool UserEditAdmin {
            get { return _userEditAdmin; }
            set {
                _userEditAdmin = value;
                OnPropertyChanged(nameof(UserEditAdmin));
            }
        }

        private string _userPost;

        public string UserPost {
            get { return _userPost; }
            set {
                _userPost = value;
                OnPropertyChanged(nameof(UserPost));
            }
        }
        private List<ListItemClient> _clientList;
        public List<ListItemClient> ClientList {
            get { return _clientList; }
            set {
                _clientList = value;
                ShowListPanel = true;
                OnPropertyChanged(nameof(ClientList));
            }
        }

        private bool _showSpinner;

        public bool ShowSpinner {
            get { return _showSpinner; }
            set {
                _showSpinner = value;
                OnPropertyChanged(nameof(ShowSpinner));
            }
        }

        private bool _showSearchClose;

        public bool ShowSearchClose {
            get { return _showSearchClose; }
            set {
                _showSearchClose = value;
                OnPropertyChanged(nameof(ShowSearchClose));
            }
        }

        private List<PlanItem> _planList;
        public List<PlanItem> PlanList {
            get { return _planList; }
            set {
                _planList = value;
                OnPropertyChanged(nameof(PlanList));
            }
        }

        public List<PlanItem> HeaderPlanList {
            get { return _headerPlanList; }
            set {
                _headerPlanList = value;
                OnPropertyChanged(nameof(HeaderPlanList));
            }
        }
        /// <summary>
        /// The user being edited on the admin tab. The proxy image methods also use its id.
        /// </summary>
        public Users EditUser { get; set; }
        /// <summary>
        /// Null until a login succeeds. Contact filtering, driver records and assignments read it.
        /// </summary>
        public Users CurrentUser { get; set; }
        private bool _upStepEnable;
        public bool UpStepEnable {
            get { return _upStepEnable; }
            set {
                _upStepEnable = value;
                OnPropertyChanged(nameof(UpStepEnable));
            }
        }

        private string _pageInfo;

        public string PageInfo {
            get { return _pageInfo; }
            set {
                _pageInfo = value;
                OnPropertyChanged(nameof(PageInfo));
            }
        }

        private int _pageSize;
        /// <summary>
        /// A zero or negative size falls back to 10.
        /// </summary>
        public int PageSize {
            get {
                return _pageSize == 0 ? 10 : _pageSize;
            }
            set {
                _pageSize = value > 0 ? value : 10;
                OnPropertyChanged(nameof(PageSize));
            }
        }

        private string _showPlanHeader;

        public string ShowPlanHeader {
            get { return _showPlanHeader; }
            set {
                _showPlanHeader = value;
                OnPropertyChanged(nameof(ShowPlanHeader));
            }
        }

        private List<string> _plansSelect;

        public List<string> PlansSelect {
            get { return _plansSelect; }
            set {
                _plansSelect = value;
                OnPropertyChanged(nameof(PlansSelect));
            }
        }

        private string _planResult;

        public string PlanResult {
            get { return _planResult; }
            set {
                _planResult = value;
                OnPropertyChanged(nameof(PlanResult));
            }
        }

        private string _level0;

        public string Level0 {
            get { return _level0; }
            set {
                _level0 = value;
                OnPropertyChanged(nameof(Level0));
            }
        }

        private string _level1;

        public string Level1 {
            get { return _level1; }
            set {
                _level1 = value;
                OnPropertyChanged(nameof(Level1));
            }
        }

        private string _level2;

        public string Level2 {
            get { return _level2; }
            set {
                _level2 = value;
                OnPropertyChanged(nameof(Level2));
            }
        }

        private Brush[] _lineColor;

        public Brush[] LineColor {
            get { return _lineColor; }
            set {
                _lineColor = value;
                OnPropertyChanged(nameof(LineColor));
            }
        }

        private string _level3;

        public string Level3 {
            get { return _level3; }
            set {
                _level3 = value;
                OnPropertyChanged(nameof(Level3));
            }
        }

        private ImageSource _diagramm;

        public ImageSource Diagramm {
            get { return _diagramm; }
            set {
                _diagramm = value;
                OnPropertyChanged(nameof(Diagramm));
            }
        }

        private bool[] _diagrammEnable;

        /// <summary>
        /// One visibility flag per drawn series, in the same order as LineColors.
        /// </summary>
        public bool[] DiagrammEnable {
            get { return _diagrammEnable; }
            set {
                _diagrammEnable = value;
                OnPropertyChanged(nameof(DiagrammEnable));
            }
        }
        private List<PlanItem> _headerPlanList;
        private string _firmChifPaspNum;

        public string FirmChifPaspNum {
            get { return _firmChifPaspNum; }
            set {
                _firmChifPaspNum = value;
                OnPropertyChanged(nameof(FirmChifPaspNum));
            }
        }

        private string _firmChifPaspWho;

        public string FirmChifPaspWho {
            get { return _firmChifPaspWho; }
            set {
                _firmChifPaspWho = value;
                OnPropertyChanged(nameof(FirmChifPaspWho));
            }
        }

        private string _firmChifPaspCod;

        public string FirmChifPaspCod {
            get { return _firmChifPaspCod; }
            set {
                _firmChifPaspCod = value;
                OnPropertyChanged(nameof(FirmChifPaspCod));
            }
        }

        private DateTime _firmChifPaspDate;

        public DateTime FirmChifPaspDate {
            get { return _firmChifPaspDate; }
            set {
                _firmChifPaspDate = value;
                OnPropertyChanged(nameof(FirmChifPaspDate));
            }
        }
        private string _mainTitle;
        private bool _showInvoice;
        private bool _userCanInvoiceView;

        public bool ShowInvoice {
            get { return _showInvoice; }
            set {
                _showInvoice = value;
                OnPropertyChanged(nameof(ShowInvoice));
            }
        }

        public bool UserCanInvoiceView {
            get { return _userCanInvoiceView; }
            set {
                _userCanInvoiceView = value;
                OnPropertyChanged(nameof(UserCanInvoiceView));
            }
        }

        private List<ListItemInvoice> _listInvoice;

        public List<ListItemInvoice> ListInvoice {
            get { return _listInvoice; }
            set {
                _listInvoice = value;
                OnPropertyChanged(nameof(ListInvoice));
            }
        }
        private bool _canCreateTxt;

        public bool CanCreateTxt {
            get { return _canCreateTxt; }
            set {
                _canCreateTxt = value;
                OnPropertyChanged(nameof(CanCreateTxt));
            }
        }

        private bool _canSaveStatus;

        public bool CanSaveStatus {
            get { return _canSaveStatus; }
            set {
                _canSaveStatus = value;
                OnPropertyChanged(nameof(CanSaveStatus));
            }
        }

        private bool _selectAll;

        public bool SelectAll {
            get { return _selectAll; }
            set {
                _selectAll = value;
                OnPropertyChanged(nameof(SelectAll));
            }
        }
        private bool _phoneButtonEnable;

        public bool PhoneButtonEnable {
            get { return _phoneButtonEnable; }
            set {
                _phoneButtonEnable = value;
                OnPropertyChanged(nameof(PhoneButtonEnable));
            }
        }

        private bool _showListPanel;
        private double _width;
        private double _width2;
        private bool _showUserColumn;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills the name when none is given. The setters here pass nameof
        /// explicitly.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
