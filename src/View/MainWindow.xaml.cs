/*
 * Code-behind for the main window that forwards almost every UI event to one Main view model,
 * which is also the DataContext and owns the data and business calls. Handlers mostly read control
 * text or a Tag value, call Main, and then adjust controls such as enabled state, checked radio
 * buttons or the selected tab. MainTabControl.SelectedIndex decides what shared buttons like
 * search and paging do: 1 is the client list, 7 the new contacts list and 8 a list with its own
 * paging. The phone and passport text boxes share one reentrancy flag and one caret-restoring
 * pattern. Dialogs such as Passport, AddNewUser and Skin are shown modally, and the affected data
 * is reloaded after they close.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Converters;
using Model;
using Quaratra.Model;
using Quaratra.Tools;
using Quaratra.ViewModel;
using ServiceStack;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;

namespace Quaratra.View {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Reentrancy guard shared by the phone, chief phone and passport TextChanged handlers. A
        /// handler sets it false while its work may change text, so a TextChanged raised by that
        /// change skips its own logic. Every handler sets it back to true when it ends. Because the
        /// flag is shared, the chief phone handler that fires when PhoneBoxTextChanged copies text
        /// across also does nothing.
        /// </summary>
        private bool _flag = true;

        /// <summary>
        /// The single view model. It is created in the constructor before any handler can reach it,
        /// except the early Checked case handled in RadioButton_Checked.
        /// </summary>
        private readonly Main _main;

        /// <summary>
        /// Makes InvoicesShow load invoices only on its first call; nothing here sets it back to
        /// false.
        /// </summary>
        private bool _nonFirst;
        /// <summary>
        /// Last main-tab index that AdminTabGotFocus acted on; it starts at 0, the first tab.
        /// </summary>
        private int _currentTab;

        /// <summary>
        /// InitializeComponent must run first so the named controls exist. Main is created next and
        /// receives this window's Dispatcher, and only then is it bound as DataContext.
        /// </summary>
        public MainWindow () {                        
           InitializeComponent ();
           _main = new Main ();
           // Closing goes through Dispatcher.Invoke, so the window is closed on its own thread
           // even if Main raises CloseApp from another thread.
           _main.CloseApp += (b, c) => { Dispatcher.Invoke (Close); };

            _main.Disp = Dispatcher;
            DataContext = _main;
            // The end date of the statistics range defaults to today, formatted in the current
            // culture's short date form.
            DatePicker2.Text = DateTime.Today.ToShortDateString().Trim();
        }

        #region Windows

        /// <summary>
        /// Runs once the window is loaded: it attempts a login first, then builds the client type
        /// selector, sizes the columns and loads plans.
        /// </summary>
        private void MainWindowLoaded (object sender, RoutedEventArgs e) {
            // The check buttons start disabled; the TextChanged handlers enable them only once the
            // input passes validation.
            CheckPhoneButton.IsEnabled = false;
            CheckInnButton.IsEnabled = false;
            CheckBikButton.IsEnabled = false;
            SetIpButton.IsEnabled = false;

            _main.TryLogin ();

            var clientTypes = new ClientTypes ();

            // Each client type gets one radio button whose Click sets Main.SelectedClientType to
            // that type.
            foreach (var client in clientTypes) {
                var radioButton = new RadioButton () { Content = client, Margin = new Thickness (5, 5, 5, 5) };
                // The foreground is computed by BrushNegativeConverter from the dock panel
                // background and the configured font color. Its result is used as a color string
                // and parsed by BrushConverter below.
                var dpbg = new Converters.BrushNegativeConverter().Convert (
                                                                            dockPanel.Background,
                                                                            typeof (string),
                                                                            ColorSettings.Colors.FontColor (),
                                                                            null);

                radioButton.Foreground = new System.Windows.Media.BrushConverter ().ConvertFromString (dpbg as string) as System.Windows.Media.SolidColorBrush;


                radioButton.Click += (b, c) => { _main.SelectedClientType = client; };
                TypeSelectStack.Children.Add (radioButton);

                // The first type is checked only visually. Setting IsChecked in code does not
                // raise Click, so SelectedClientType is not set here.
                if (client == clientTypes.First ()) {
                    radioButton.IsChecked = true;
                }
            }

            // The window width is split across seven columns, each less 10 pixels; for example,
            // Width 1400 gives 1400 / 7 - 10 = 190. SizeChanged repeats the same formula.
            _main.TableColWidth = Width / 7 - 10;
            
            _main.LoadPlans ();
            // The version comes from the AppVersion key in appSettings. A missing key gives null,
            // and the label then shows only the prefix.
            VersionLabel.Content = "Версия программы: " + ConfigurationManager.AppSettings["AppVersion"];
        }

        private void MenuUpdateOnClick (object sender, RoutedEventArgs e) => _main.CheckUpdate (true);
        

        /// <summary>
        /// When the main window closes, every other open application window is closed, then the
        /// soft phone, and then a pending update is started.
        /// </summary>
        private void MainWindowOnClosed (object sender, EventArgs e) {

            foreach (Window window in Application.Current.Windows) {
                window.Close ();
            }

            _main.CloseSoftPhone();
            _main.TryStartUpdate ();
        }

        private void MenuScannerOnClick (object sender, RoutedEventArgs e) => _main.RunScannerTools ();

        private void MenuDocumentsClick (object sender, RoutedEventArgs e) {
            var documents = new DocumentsTools ();
            documents.Show();
        }

        private void MenuExitClick (object sender, RoutedEventArgs e) => Close ();

        /// <summary>
        /// WindowWidth2 is half of whatever width exceeds 880; for example, ActualWidth 1280 gives
        /// (1280 - 880) / 2 = 200. Below 880 the value is negative.
        /// </summary>
        private void MainWindowSizeChanged (object sender, SizeChangedEventArgs e) {
            _main.TableColWidth = Width / 7 - 10;
            _main.WindowWidth = ActualWidth;
            _main.WindowWidth2 = (ActualWidth - 880) / 2;
        }

        /// <summary>
        /// The button's Tag must hold a boxed int client id; a negative id means there is no client
        /// and is ignored.
        /// </summary>
        private void ButtonBaseClick (object sender, RoutedEventArgs e) {
            var id = (int)((Button)sender).Tag;
            if (id < 0) return;
            ShowPassport(id);
        }

        /// <summary>
        /// Same as ButtonBaseClick, but for a TextBlock in the client table whose Tag holds the id.
        /// </summary>
        private void ClientTablePreviewMouseLeftButtonUp (object sender, MouseButtonEventArgs e) {
            var id = (int)((TextBlock)sender).Tag;
            if (id < 0) return;
            ShowPassport (id);
        }

        /// <summary>
        /// The main window is hidden while the modal Passport dialog is open. It is shown again
        /// after ShowDialog returns, and then that one client is reloaded so its edits appear in
        /// the list.
        /// </summary>
        private void ShowPassport (int clientId) {
            var passport = new Passport (Tools.Functions.GetClient (clientId)) {
                CurrentUser = _main.CurrentUser
            };
            Hide ();
            passport.ShowDialog ();
                       
            Show ();

            UpdateClient (clientId);
        }

        private void UpdateClient (int clientId) {
            _main.ReloadClient (clientId);
        }

        #endregion

        #region Panel top navigation

        /// <summary>
        /// The watermark label sits over the search box. Clicking it clears the hint and gives the
        /// box focus, and SearchBoxLostFocus puts the hint back only if the box is still empty.
        /// </summary>
        private void WaterMaskPreviewMouseUp (object sender, MouseButtonEventArgs e) {
            WaterMask.Content = "";
            SearchBox.Focus ();
        }

        private void SearchBoxLostFocus (object sender, RoutedEventArgs e) {

            if (string.IsNullOrEmpty (SearchBox.Text)) {
                WaterMask.Content = "Телефон или ИНН";
            }
        }

        private void MenuItemExitLoginClick (object sender, RoutedEventArgs e) => _main.TryLogin ();

        #endregion

        #region Set new

        private void CheckPhoneButtonClick (object sender, RoutedEventArgs e) => _main.CheckPhone (PhoneBox.Text);

        /// <summary>
        /// Keeps the caret in place while Main validates the phone. The caret moves by however much
        /// the text length changed during the call; for example, caret 3 with the length going from
        /// 5 to 8 ends at 6. Under 5 characters the caret goes to the end.
        /// </summary>
        private void PhoneBoxTextChanged (object sender, TextChangedEventArgs e) {
            var textBox = sender as TextBox;

            if (textBox != null && _flag) {
                _flag = false;
                var pos = textBox.SelectionStart;
                var prevLength = textBox.Text.Length;
                CheckPhoneButton.IsEnabled = _main.CheckValidPhone(PhoneBox.Text);
                

                textBox.SelectionStart = pos + textBox.Text.Length - prevLength;
                
                if (textBox.Text.Length < 5) textBox.SelectionStart = textBox.Text.Length;

                // The phone is copied into the chief phone box until that box holds exactly 16
                // characters. After that it is no longer overwritten.
                if (FirmChifPhoneBox.Text.Length != 16) {
                    FirmChifPhoneBox.Text = textBox.Text;
                }

            }

            _flag = true;
        }
        private void InnBoxTextChanged (object sender, TextChangedEventArgs e) => CheckInnButton.IsEnabled = _main.CheckValidInn (InnBox.Text);
        

        private void CheckInnButtonClick (object sender, RoutedEventArgs e) => _main.GetInfoFromInn (InnBox.Text);
      
        /// <summary>
        /// While the box is checked, Main copies the address into the fact address and the field is
        /// locked. Unchecking only unlocks the field and does not clear it.
        /// </summary>
        private void AddressCheckBoxChecked (object sender, RoutedEventArgs e) {
            _main.SetFactAddressEqual();
            FactAddressBox.IsEnabled = false;
        }

        /// <summary>
        /// The view model is reset first and then every TextBox reachable from InputForm is
        /// emptied. TypeBox and LegalFormBox are cleared directly as well.
        /// </summary>
        private void ButtonClearFormClick (object sender, RoutedEventArgs e) {
            _main.ClearNewClient ();
            ClearTextBox (InputForm);
            TypeBox.Text = string.Empty;
            LegalFormBox.Text = string.Empty;
        }

        /// <summary>
        /// Recurses only through DockPanel, GroupBox and StackPanel, matched by exact type, so
        /// subclasses and other containers such as Grid end the walk. A GroupBox's Content must be
        /// a DockPanel, otherwise the cast throws.
        /// </summary>
        private static void ClearTextBox (object parent) {
            var typ = parent.GetType ();

            if (typ != typeof (DockPanel) && typ != typeof (GroupBox) && typ != typeof (StackPanel)) {
                return;
            }

            UIElementCollection elements = null;

            if (typ == typeof (DockPanel)) {
                elements = ((DockPanel)parent).Children;
            }

            if (typ == typeof (GroupBox)) {
                elements = ((DockPanel)((GroupBox)parent).Content).Children;
            }

            if (typ == typeof (StackPanel)) {
                elements = ((StackPanel)parent).Children;
            }

            if (elements == null) {
                return;
            }

            foreach (var element in elements) {
                // The exact type match means TextBox subclasses are not cleared; they are passed
                // to the recursive call, which ignores them.
                if (element.GetType () == typeof (TextBox)) {
                    ((TextBox)element).Text = "";
                    continue;
                }

                ClearTextBox (element);
            }
        }
        
        /// <summary>
        /// Unlike the phone and INN checks, BIK validation is a static helper in Functions rather
        /// than a Main method.
        /// </summary>
        private void BikBoxTextChanged (object sender, TextChangedEventArgs e) => CheckBikButton.IsEnabled = Functions.CheckValidBik (BikBox.Text);

        private void CheckBikButtonClick (object sender, RoutedEventArgs e) => _main.CheckBik (BikBox.Text);

        /// <summary>
        /// Saves, clears the form, then switches to tab 1. That tab change raises SelectionChanged
        /// and so runs AdminTabGotFocus.
        /// </summary>
        private void SaveNewClick (object sender, RoutedEventArgs e) {
            _main.SaveNewClient ();
            ButtonClearFormClick (null, null);
            MainTabControl.SelectedIndex = 1;
        }

        private void SetIpButtonClick (object sender, RoutedEventArgs e) => _main.SetIpForm ();

        private void NameTextChanged (object sender, TextChangedEventArgs e) {
            // The IP form button is enabled only when surname, name and patronymic are all
            // non-empty.
            SetIpButton.IsEnabled = !SurnameBox.Text.IsNullOrEmpty () && !NameBox.Text.IsNullOrEmpty () && !PatronBox.Text.IsNullOrEmpty ();
        }

        #endregion

        #region Admin tab

        /// <summary>
        /// The dialog is modal, so the user list reloads only after it closes.
        /// </summary>
        private void NewUserButtonClick (object sender, RoutedEventArgs e) {
            var addUser = new AddNewUser ();

            addUser.ShowDialog ();
            _main.LoadUsers ();
        }

        /// <summary>
        /// Runs on every SelectionChanged of MainTabControl, including events that bubble up from
        /// the nested Tab2 or from list boxes. Comparing against _currentTab ignores those when the
        /// main tab has not changed.
        /// </summary>
        private void AdminTabGotFocus (object sender, RoutedEventArgs e) {
            var tab = sender as TabControl;
            // A sender that is not a TabControl is ignored.
            if (tab == null) return;

            if (tab.SelectedIndex == _currentTab) return;
            
            // Tabs 5 and 6 only get _currentTab updated. Tabs 1, 4, 7 and 8 load their data the
            // first time they are selected after another tab.
            switch (tab?.SelectedIndex) {
                case 5:
                    break;
                case 4:
                    _main.OpenAdminTab();
                    break;
                case 1:
                    // Assigning SelectedClientType to itself re-runs its setter with the current
                    // type. This is done only while no client list exists yet.
                    if (_main.ClientList == null)
                    _main.SelectedClientType = _main.SelectedClientType;

                    break;
                case 6:                    
                    break;
                case 7:
                    _main.LoadNewContacts(0);
                    // The new contacts list is reloaded with filter 0, and the matching radio
                    // button is checked to reflect that.
                    RB_0.IsChecked = true;
                    break;
                case 8:
                    _main.LoadTab8();
                    break;
            }
            // Recorded after the switch, so reselecting the same tab does nothing.
            _currentTab = tab.SelectedIndex;
        }

        private void SaveUpdateUserButtonClick (object sender, RoutedEventArgs e) => _main.SaveChangeUser ();

        private void DeleteUpdateUserButtonClick(object sender, RoutedEventArgs e) => _main.DeleteUser();

        /// <summary>
        /// The clicked TextBlock's text identifies the user; a non-TextBlock sender passes null.
        /// </summary>
        private void UserSelect (object sender, MouseButtonEventArgs mouseButtonEventArgs) {
            TextBlock tb = sender as TextBlock;
            _main.SelectUserToEdit(tb?.Text);
        }

        #endregion

        /// <summary>
        /// The spinner is shown for the whole search, and each branch turns it off at its end. On
        /// tab 7 contacts are searched; otherwise client ids are found through SearchResult and
        /// then loaded.
        /// </summary>
        async private void SearchButtonClick(object sender, RoutedEventArgs e) {

            _main.ShowSpinner = true;

            if (MainTabControl.SelectedIndex == 7) {
                _main.ListNewContacts = await _main.SelectContact(SearchBox.Text);
                _main.EndingSearch();

                // A search result matches none of the five contact filters, so all of their radio
                // buttons are cleared.
                RB_0.IsChecked = false;
                RB_1.IsChecked = false;
                RB_2.IsChecked = false;
                RB_3.IsChecked = false;
                RB_4.IsChecked = false;

                _main.ShowSpinner = false;

                return;
            }

            

                // client search
                _main.ClientList = new List<ListItemClient>();

                // SearchResult is used without being shown: its loading method is awaited
                // directly, and IdsResult is read only after it completes.
                var searchWindow = new SearchResult(_main.CurrentUser) { SearchText = SearchBox.Text };
                await searchWindow.SearchResultLoaded();                

                List<int> IdsResult = searchWindow.IdsResult;

            // On tab 1 the ids are turned into a client list; on other tabs Main loads them itself
            // and the second list panel is hidden.
            if (MainTabControl.SelectedIndex == 1) {
                _main.ClientList = await ClientTypes.GetFound(IdsResult);
            }
            else {
                _main.LoadFromIds(IdsResult);
                _main.ShowListPanel2 = false;
            }

            _main.ShowListPanel = false;

            _main.ShowSpinner = false;
        }

        private void AddressCheckBoxUnchecked (object sender, RoutedEventArgs e) {
            FactAddressBox.IsEnabled = true;
        }

        private void SearchBoxKeyUp (object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                // Enter starts the same search as the button; the handler does not use the null
                // event args.
                SearchButtonClick (sender, null);
            }
        }

        /// <summary>
        /// An indeterminate checkbox counts as unchecked.
        /// </summary>
        private void SelectAll (object sender, RoutedEventArgs e) => _main.SetAllChecked2 (ChB_1.IsChecked == true);

        /// <summary>
        /// Tab 8 pages with its own DownList and UpList methods, and every other tab uses the
        /// generic paging.
        /// </summary>
        private void DownListClick (object sender, RoutedEventArgs e) {
            if (MainTabControl.SelectedIndex == 8) {
                _main.DownList();
                return;
            }
            _main.DownListClick ();
        }

        private void FilterButtonClick (object sender, RoutedEventArgs e) => _main.SetClientFilter ();

        private void UpListClick (object sender, RoutedEventArgs e) {
            if (MainTabControl.SelectedIndex == 8) {
                _main.UpList();
                return;
            }
            _main.UpListClick ();
        }

        /// <summary>
        /// The page step is passed to Main as raw text from the box.
        /// </summary>
        private void PageStepChanged(object sender, RoutedEventArgs routedEventArgs) => _main.PageStepSize = PageStepSizeBox.Text;

        /// <summary>
        /// Uses the same caret-preserving pattern as PhoneBoxTextChanged; the result of
        /// CheckValidPhoneChif is not used here.
        /// </summary>
        private void FirmChifPhoneBoxTextChanged (object sender, TextChangedEventArgs e) {
            var textBox = sender as TextBox;
            if (textBox != null && _flag) {
                _flag = false;
                var pos = textBox.SelectionStart;
                var prevLength = textBox.Text.Length;
                _main.CheckValidPhoneChif (textBox.Text);                

                textBox.SelectionStart = pos + textBox.Text.Length - prevLength;

                if (textBox.Text.Length < 5) textBox.SelectionStart = textBox.Text.Length;
            }

            _flag = true;
        }

        /// <summary>
        /// Same caret-preserving pattern, for the passport number.
        /// </summary>
        private void FirmChifPaspNumBoxTextChanged (object sender, TextChangedEventArgs e) {
            var textBox = sender as TextBox;

            if (textBox != null && _flag) {
                _flag = false;
                var pos = textBox.SelectionStart;
                var prevLength = textBox.Text.Length;
                _main.CheckValidPaspNum(textBox.Text);

                textBox.SelectionStart = pos + textBox.Text.Length - prevLength;

                if (textBox.Text.Length < 5) textBox.SelectionStart = textBox.Text.Length;
            }

            _flag = true;
        }

        #region Statistic

        private void NewPlanClick (object sender, RoutedEventArgs e) {
            _main.CreateNewPlan ();
        }

        private void ClientTable_SelectionChanged (object sender, SelectionChangedEventArgs e) {

        }

        /// <summary>
        /// A null selection passes null through the cast.
        /// </summary>
        private void PlanResultSelectionChanged (object sender, SelectionChangedEventArgs e) {
            _main.SelectPlan((string)ComboBoxPlans.SelectedItem);
        }


        private void ShowStatisticClick (object sender, RoutedEventArgs e) {
            // The date range is passed as the pickers' text, together with the current pixel width
            // of Column2.
            _main.ShowStatistic(DatePicker1.Text, DatePicker2.Text, Column2.Width.Value);
        }

        private void CheckDiagrammClick (object sender, RoutedEventArgs e) {
            CheckBox cb = sender as CheckBox;
            if (cb == null) return;

            // The checkbox Tag must be an integer string that indexes DiagrammEnable;
            // indeterminate counts as false. The statistics are then redrawn with the new set.
            int i = Int32.Parse(cb.Tag.ToString());
            _main.DiagrammEnable[i] = cb.IsChecked ?? false;

            ShowStatisticClick (null, null);
        }

        private void PlanSelect (object sender, MouseButtonEventArgs e) {
            TextBlock tb = sender as TextBlock;
            if (tb == null) return;

            // A Tag of -1 marks a row with no plan and is ignored. Otherwise the nested Tab2
            // switches to its second page and the combo box shows the name SelectPlan returns.
            int id = Int32.Parse(tb.Tag.ToString());
            if (id == -1) return;

            Tab2.SelectedIndex = 1;
            ComboBoxPlans.Text = _main.SelectPlan(id);
        }

        /// <summary>
        /// Same caret-preserving pattern, for the passport code.
        /// </summary>
        private void FirmChifPaspCodTextChanged (object sender, TextChangedEventArgs e) {
            var textBox = sender as TextBox;

            if (textBox != null && _flag) {
                _flag = false;
                var pos = textBox.SelectionStart;
                var prevLength = textBox.Text.Length;
                _main.CheckValidPaspCod(textBox.Text);

                textBox.SelectionStart = pos + textBox.Text.Length - prevLength;

                if (textBox.Text.Length < 5) textBox.SelectionStart = textBox.Text.Length;
            }

            _flag = true;
        }
        #endregion

        #region Settings

        private void SelectPrinter (object sender, RoutedEventArgs e) {
            _main.SelectPrinter ();
        }

        private void ScanProxyClick (object sender, RoutedEventArgs e) {
            _main.ScanProxy ();
        }

        private void LoadProxClick (object sender, RoutedEventArgs e) {
            _main.LoadProxy ();
        }

        private void ViewProxClick (object sender, RoutedEventArgs e) {
            _main.ViewProxy ();
        }

        private void SetColors (object sender, RoutedEventArgs e) {
            var skin = new Skin ();
            skin.ShowDialog ();
        }

        #endregion
                
        /// <summary>
        /// The wait cursor is shown only while the synchronous CheckPaspCode call runs.
        /// </summary>
        private void FirmChifPaspCodLostFocus(object sender, RoutedEventArgs e) {
            this.Cursor = System.Windows.Input.Cursors.Wait;
            _main.CheckPaspCode();
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Unlike the sibling handlers, the returned text is written back. That raises a nested
        /// TextChanged, which the flag turns into a no-op, and the caret then shifts by the length
        /// change.
        /// </summary>
        private void FirmChifPaspDateTextChanged (object sender, TextChangedEventArgs e) {
            var textBox = sender as TextBox;
            if (textBox != null && _flag) {
                _flag = false;
                var pos = textBox.SelectionStart;
                var prevLength = textBox.Text.Length;
                textBox.Text = _main.CheckValidDataText(textBox.Text);

                textBox.SelectionStart = pos + textBox.Text.Length - prevLength;

                if (textBox.Text.Length < 5) textBox.SelectionStart = textBox.Text.Length;
            }

            _flag = true;
        }

        /// <summary>
        /// Invoices are loaded only on the first call; later clicks keep the list already loaded.
        /// </summary>
        private void InvoicesShow (object sender, MouseButtonEventArgs e) {
            if (_nonFirst) return;
            _nonFirst = true;
            _main.LoadInvoices();
        }

        private void NewContactsShow (object sender, MouseButtonEventArgs e) {
            _main.LoadNewContacts(0);
        }

        private void CreateInvoiceTxt (object sender, RoutedEventArgs e) => _main.CreateInvoiceTxt();

        private void SearchInvoiceClick (object sender, RoutedEventArgs e) => SearchInvoiceBox.Focus();

        private void RunSearchClick (object sender, RoutedEventArgs e) {
            // ItemsSource is cleared and reassigned so the table rebinds even when ListInvoice is
            // the same list instance it already showed.
            InvoiceTable.ItemsSource = null;
            _main.RunSearchInvoice(SearchInvoiceBox.Text);
            InvoiceTable.ItemsSource = _main.ListInvoice;
        }

        private void LoadAllInvoicesOnClick (object sender, RoutedEventArgs e) {
            InvoiceTable.ItemsSource = null;
            _main.LoadInvoices();
            InvoiceTable.ItemsSource = _main.ListInvoice;
        }

        private void SaveInvoicesStatusClick (object sender, RoutedEventArgs e) => _main.SaveInvoicesStatus ();

        private void ClickIsPaid (object sender, RoutedEventArgs e) => _main.CheckStatuses();

        /// <summary>
        /// Uses the same detach-and-rebind step so every row's checkbox reflects the new checked
        /// state.
        /// </summary>
        private void ClickSelectAll (object sender, RoutedEventArgs e) {
            var cb = sender as CheckBox;
            if (cb == null) return;

            InvoiceTable.ItemsSource = null;

            bool b = cb.IsChecked == true;
            _main.SetAllChecked(b);

            InvoiceTable.ItemsSource = _main.ListInvoice;
        }

        private void Dial (object sender, RoutedEventArgs e) {
            // The Tag must be a boxed int phone number; a missing Tag or non-Button sender is
            // ignored.
            var number = (sender as Button)?.Tag;
            if (number == null) return;
            int phone = (int)number;

            _main.DialTo(phone);
        }

        private void SetSoftPhone (object sender, RoutedEventArgs e) {
            _main.SetSoftPhone ();
        }

        private void RandomCall (object sender, RoutedEventArgs e) {
            _main.Dial ();
        }

        private void AddNewContact (object sender, RoutedEventArgs e) {
            _main.AddNewContact ();
        }

        private void SaveUpdate (object sender, RoutedEventArgs e) {
            _main.SaveUpdateNewContact ();
        }

        /// <summary>
        /// After writing, focus is moved to tabItem, away from the double-clicked text box.
        /// </summary>
        private void TextBox_MouseDoubleClick (object sender, MouseButtonEventArgs e) {
            var id = (int)((TextBox)sender).Tag;
            _main.SendingWrite(id);
            tabItem.Focus();
        }

        private void TextBox_MouseDoubleClick_1 (object sender, MouseButtonEventArgs e) {
            var id = (int)((TextBox)sender).Tag;
            _main.ResieverWrite(id, false);
            tabItem.Focus();
        }

        private void CallButton_Click (object sender, RoutedEventArgs e) {
            _main.CallToContact((int)((Button)sender).Tag);
        }

        private void SetLastCall(object sender, MouseButtonEventArgs e) {
            var id = (int)((TextBox)sender).Tag;
            _main.SetLastCall(id);
            tabItem.Focus();
        }

        /// <summary>
        /// A negative Tag means there is no client and is ignored.
        /// </summary>
        private void RemoveClient (object sender, RoutedEventArgs e) {
            var id = (int)((Button)sender).Tag;
            if (id < 0) return;
            _main.RemoveClient(id);
        }

        /// <summary>
        /// Fills the new-client form from an existing entry. The form is cleared first, and if
        /// ExportToClient fails the method stops there, leaving the form empty.
        /// </summary>
        private void SetButton_Click (object sender, RoutedEventArgs e) {
            var id = (int)((Button)sender).Tag;
            if (id < 0) return;

            ButtonClearFormClick (null, null);

            var isFl = false;
            if (!_main.ExportToClient(id, out isFl)) return;

            // On success the form tab opens with both check buttons enabled without validation,
            // and the address checkbox follows the isFl flag Main returned.
            MainTabControl.SelectedIndex = 0;
            CheckPhoneButton.IsEnabled = true;
            CheckInnButton.IsEnabled = true;

            AddressCheckBox.IsChecked = isFl;
        }

        private void Button_Click (object sender, RoutedEventArgs e) {
            var id = (int)((Button)sender).Tag;
            
            _main.RemoveContact (id);
        }

        /// <summary>
        /// The Tag is parsed before the null check. If Checked fires while InitializeComponent is
        /// still running, _main is null and nothing is loaded.
        /// </summary>
        private void RadioButton_Checked (object sender, RoutedEventArgs e) {
            var i = Int32.Parse((string)((RadioButton)sender).Tag);
            if (_main == null) return;

             _main.LoadNewContacts(i);
            // The user column is visible only for filter 1.
            _main.ShowUserColumn = i == 1;
        }

        private void ToWork (object sender, RoutedEventArgs e) {
            var id = (int)((Button)sender).Tag;
            _main.ContactToWork (id);
            RB_0.IsChecked = true;
        }

        private void SearchCloseButton_Click (object sender, RoutedEventArgs e) {
            // On the client tab the type filter is reset to the "Все" entry; other tabs reload the
            // list with arguments 0 and 50.
            if (MainTabControl.SelectedIndex == 1) {
                _main.SelectedClientType = "Все";
                return;
            }

            _main.LoadClientViewList (0, 50);
        }

        private void ContactToWork (object sender, RoutedEventArgs e) {
            // The one-shot EndSave handler is attached before ContactsToWork runs, so an event
            // raised during the call is not missed.
            _main.EndSave += EndSave0;
            _main.ContactsToWork ();
        }

        /// <summary>
        /// Detaches itself so it reacts to only one EndSave, then switches the contact filter to
        /// RB_1.
        /// </summary>
        private void EndSave0(object sender, EventArgs e) {
            _main.EndSave -= EndSave0;
            RB_1.IsChecked = true;
        }

        private void GroupActionClick (object sender, RoutedEventArgs e) => _main.GroupActionClick();
    }
}
