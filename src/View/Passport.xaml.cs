/*
 * Code-behind for a client passport window that turns clicks, focus changes and mouse events into
 * calls on one PassportProcessor, which is also the window's DataContext, so bindings and handlers
 * work on the same state object. Most handlers take an identifier or slot index from the sending
 * control's Tag and pass it on unchanged. The address, bank and comment editors hand their result
 * back to the processor only when the dialog returns true. The current user is kept both here and
 * on the processor, and the comment handlers read its Id.
 */
using Microsoft.Win32;
using Model;
using Quaratra.Converters;
using Quaratra.Model;
using Quaratra.Model.DataBaseTables;
using Quaratra.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Application = System.Windows.Forms.Application;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using TextBox = System.Windows.Controls.TextBox;

namespace Quaratra.View
{
    /// <summary>
    ///     Логика взаимодействия для Passport.xaml
    /// </summary>
    public partial class Passport: Window
    {
        /// <summary>
        /// Holds all state behind the window; each constructor creates it before calling Initial,
        /// so DataContext is always given a live processor.
        /// </summary>
        private readonly PassportProcessor _processor;
        private Users _currentUser;

        public Users CurrentUser
        {
            get => _currentUser;
            // Writing through this setter keeps the processor's copy in step with the window's;
            // assigning _currentUser directly would leave the processor with the old user.
            set
            {
                _currentUser = value;
                _processor.CurrentUser = value;
            }
        }

        public Passport(ClientQuaratra client)
        {
            // Saving starts disabled whichever constructor is used.
            _processor = new PassportProcessor(client) { SaveEnabled = false };
            Initial();
        }

        public Passport(string clientText)
        {
            // CurrentUser is read here before anything has set it, so the processor starts with
            // the field's default and gets a user only when the CurrentUser setter later runs.
            _processor = new PassportProcessor(clientText) { SaveEnabled = false, CurrentUser = CurrentUser };
            Initial();
        }
        private void Initial()
        {
            // Builds the XAML tree, then binds it to the processor; both constructors depend on
            // _processor already existing at this point.
            InitializeComponent();
            DataContext = _processor;
        }
        #region events

        #region BaseEVents
        private void EditClient(object sender, RoutedEventArgs e) => _processor.OpenContactsEditor();

        private void EditCar(object sender, RoutedEventArgs e)
        {
            // Tag must hold a boxed int; a string Tag throws InvalidCastException here, unlike
            // CopyClick, which parses a string Tag.
            var iId = (int)((Button)sender).Tag;
            _processor.OpenCarEditor(iId, Transport.Truck);
        }

        private void PlateBoxLostFocus(object sender, RoutedEventArgs e)
        {
        }
        private void LegalAddressEditClick(object sender, RoutedEventArgs e)
        {
            // The bool picks which address the editor starts from: true here for the legal one,
            // false in FactAddressEditClick.
            var editor = new AddressEditor(new Address(_processor.NewVersionClient.Requisites, true));
            // ShowDialog returns false or null on cancel or close, so only an accepted dialog
            // changes the processor.
            if(editor.ShowDialog() == true)
            {
                _processor.SetNewLegalAddress(editor.Address);
            }
        }

        private void FactAddressEditClick(object sender, RoutedEventArgs e)
        {
            var editor = new AddressEditor(new Address(_processor.NewVersionClient.Requisites, false));
            if (editor.ShowDialog() == true)
            {
                _processor.SetNewFactAddress(editor.Address);
            }
        }

        private void EditBankClick(object sender, RoutedEventArgs e)
        {
            var editor = new BankEditor(new BankDetails(_processor.NewVersionClient.Requisites));
            if (editor.ShowDialog() == true)
            {
                _processor.SetNewBank(editor.Bank);
            }
        }

        private void SelectComment(object sender, MouseButtonEventArgs e)
        {
            // Clicks on anything other than a TextBlock that carries a Tag are ignored.
            var tag = (sender as TextBlock)?.Tag;
            if (tag == null) return;
            var intTag = (int)tag;
            // Looks the comment up by Id among the processor's client comments; an unknown Id does
            // nothing rather than opening an empty editor.
            var comment = _processor.Client.Comments.FirstOrDefault(c => c.Id == intTag);
            if(comment != null)
            {
                // CurrentUser.Id throws NullReferenceException if no user has been set yet, so
                // CurrentUser must be assigned before comments are edited.
                var editor = new CommentEditor(comment) { CurrentUserId = CurrentUser.Id };
                if(editor.ShowDialog() == true)
                {
                    _processor.CreateComments();
                }
            }
        }

        private void NewComment(object sender, RoutedEventArgs e)
        {
            // Draft comment stamped with the current time and client; its UserId comes from the
            // processor, while the editor's CurrentUserId comes from this window's CurrentUser.
            var editor = new CommentEditor(new Comment
            {
                Text = "new",
                DateCreate = DateTime.Now,
                ClientId = _processor.Client.Client.Id,
                UserId = _processor.GetCurrentUser(),
            }) { CurrentUserId = CurrentUser.Id };
            if(editor.ShowDialog() == true)
            {
                _processor.CreateComments();
            }
        }

        private void EditFirmFullName(object sender, RoutedEventArgs e)
        {
            // Unlocks the box for a single edit; FirmFullNameBoxLostFocus locks it again as soon
            // as focus leaves.
            FirmFullNameBox.IsReadOnly = false;
            FirmFullNameBox.Focus();
        }

        private void FirmFullNameBoxLostFocus(object sender, RoutedEventArgs e)
        {
            FirmFullNameBox.IsReadOnly = true;
        }

        private void SaveAllButtonClick(object sender, RoutedEventArgs e)
        {
            _processor.SaveAll();
        }

        private void ContractSignClick(object sender, RoutedEventArgs e)
        {
            _processor.SignContract();
        }
        #endregion

        #region Scaning
        private void ScanClick(object sender, RoutedEventArgs e)
        {
            _processor.DocumentScan(GetIndex(sender));
        }

        private void ViewClick(object sender, RoutedEventArgs e)
        {
            _processor.View(GetIndex(sender));
        }

        private void LoadClick(object sender, RoutedEventArgs e)
        {
            _processor.DocumentLoad(GetIndex(sender));
        }
        private int GetIndex(object sender)
        {
            // Reads the slot index from the Tag of the button's parent StackPanel, so all buttons
            // in one slot share one index. A non-Button sender, a parent that is not a StackPanel
            // or a null Tag yields "0" and so index 0. A Tag of "3" gives 3, while a non-numeric
            // string throws FormatException and a non-string Tag throws InvalidCastException.
            return int.Parse((string)((sender as Button)?.Parent as StackPanel)?.Tag ?? "0");
        }
        #endregion

        private void PrintClick(object sender, RoutedEventArgs e)
        {
            _processor.PrintContract();
        }

        private void PrintDiadoc(object sender, RoutedEventArgs e)
        {
            _processor.PrintDiadoc();
        }

        private void EmailClick(object sender, RoutedEventArgs e)
        {
            _processor.SendEmailDiadoc();
        }

        private void FirmFullNameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void SetObmetoClick(object sender, RoutedEventArgs e)
        {
            _processor.SetSignUp();
        }

        private void ObmetoInvoiceClick(object sender, RoutedEventArgs e)
        {
            _processor.ObmetoInvoice();
        }

        private void ObmetoGetCoinsClick(object sender, RoutedEventArgs e)
        {
            _processor.ObmetoGetCoins();
        }

        private void PassportClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The processor is not given e, so it cannot cancel the close from this call.
            _processor.Closing();
        }

        private void PrintProxy(object sender, RoutedEventArgs e)
        {
            _processor.PrintProxy();
        }

        private void ShowCommentCheckChange(object sender, RoutedEventArgs e)
        {
            // Passes false, whereas the comment editors call CreateComments with its default
            // argument.
            _processor.CreateComments(false);
        }

        private void EditReq(object sender, RoutedEventArgs e)
        {
            // Passes false; SetReadOnly below calls the same method with its default argument.
            _processor.SetReadOnly(false);
        }

        private void SetReadOnly(object sender, RoutedEventArgs e)
        {
            _processor.SetReadOnly();
        }
        #endregion

        #region truckdata
        private void NewDriver(object sender, RoutedEventArgs e)
        {
            
            _processor.CreateNewDriver();
        }

        private void NewTruck(object sender, RoutedEventArgs e)
        {
            // The Transport value tells the processor which kind of vehicle to create; NewTrailer
            // differs only in passing Trailer.
            _processor.CreateNewCar(Transport.Truck);
        }

        private void NewTrailer(object sender, RoutedEventArgs e)
        {
            _processor.CreateNewCar(Transport.Trailer);
        }

        private void EditDriverClick(object sender, RoutedEventArgs e)
        {
            var iId = (int)((Button)sender).Tag;
            _processor.EditDriver(iId);
        }

        private void DeleteDriverClick(object sender, RoutedEventArgs e)
        {
            // Every handler in this region uses the EditCar convention: the button's Tag must be a
            // boxed int.
            var iId = (int)((Button) sender).Tag;
            _processor.DeleteDriver(iId);
        }

        private void DeletePlateClick(object sender, RoutedEventArgs e)
        {
            var iId = (int)((Button)sender).Tag;
            _processor.DeleteTruck(iId);
        }
        
        private void ShowFace(object sender, RoutedEventArgs e)
        {
            var iId = (int)((Button)sender).Tag;
            _processor.ShowFacePassport(iId);
        }

        private void ShowFaceLic(object sender, RoutedEventArgs e)
        {
            var iId = (int)((Button)sender).Tag;
            _processor.ShowFaceLicense(iId);
        }

        private void ShowBackLic(object sender, RoutedEventArgs e)
        {
            var iId = (int)((Button)sender).Tag;
            _processor.ShowBackLicense(iId);
        }

        private void ShowHome(object sender, RoutedEventArgs e)
        {
            var iId = (int)((Button)sender).Tag;
            _processor.ShowHomePassport(iId);
        }

        private void ViewSts1Click(object sender, RoutedEventArgs e)
        {
            var iId = (int)((Button)sender).Tag;
            _processor.ShowSts1(iId);
        }

        private void ViewSts2Click(object sender, RoutedEventArgs e)
        {
            var iId = (int)((Button)sender).Tag;
            _processor.ShowSts2(iId);
        }

        private void ViewBase(object sender, RoutedEventArgs e)
        {
            var iId = (int) ((Button) sender).Tag;
            _processor.ShowBase(iId);
        }

        private void EditTrailer(object sender, RoutedEventArgs e)
        {
            var iId = (int)((Button)sender).Tag;
            // Shares OpenCarEditor with EditCar, told apart only by Transport.Trailer.
            _processor.OpenCarEditor(iId, Transport.Trailer);
        }

        private void DeletePlateClick2(object sender, RoutedEventArgs e)
        {
            var iId = (int)((Button)sender).Tag;
            _processor.DeleteTrailer(iId);
        }

        private void ViewSts2ClickT(object sender, RoutedEventArgs e)
        {
            var iId = (int)((Button)sender).Tag;
            _processor.ShowSts2T(iId);
        }

        private void ViewSts1ClickT(object sender, RoutedEventArgs e)
        {
            var iId = (int)((Button)sender).Tag;
            _processor.ShowSts1T(iId);
        }

        private void ViewBaseT(object sender, RoutedEventArgs e)
        {
            var iId = (int)((Button)sender).Tag;
            _processor.ShowBaseT(iId);
        }
        #endregion

        private void CopyClick(object sender, RoutedEventArgs e)
        {
            // Unlike the vehicle buttons, this Tag is a string and is parsed; a non-numeric Tag
            // throws FormatException.
            var iId = int.Parse((string)((Button)sender).Tag);
            _processor.ToClipBoard(iId);
        }

        private void GetImegeFromClipboard(object sender, RoutedEventArgs e)
        {
            // Uses the same parent-StackPanel index as the scan, view and load handlers.
            _processor.GetImageFromClipboard(GetIndex(sender));
        }
    }
}
