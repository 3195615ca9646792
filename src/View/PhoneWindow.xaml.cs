/*
 * Dialer window that builds a phone number from on-screen buttons, the keyboard or a picked
 * history entry, and starts or ends a call through the softphone passed in. Digits go into the num
 * buffer and are copied into the bound PhoneNum property, with a tone played per key. CallClick
 * toggles between idle and dialing, swapping the icon and tooltip, and the softphone's call-state
 * event toggles it back when the call drops. Each dialed number is pushed to the front of a
 * history list saved as comma-separated text in the application settings.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Quaratra.Annotations;
using Quaratra.Tools;
using Quaratra.Properties;
using PhoneStation;

namespace Quaratra.View
{
    /// <summary>
    /// Логика взаимодействия для PhoneWindow.xaml
    /// </summary>
    public partial class PhoneWindow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private PhoneStation.SoftPhone _softPhone;
        /// <summary>
        /// Working buffer for the number being typed; every handler in this class that changes it
        /// then rebuilds PhoneNum from it.
        /// </summary>
        private StringBuilder num;
        private string _phoneNum;
        private Bitmap _callIcon;
        private string _toolTipCall;
        /// <summary>
        /// True while a dial is in progress; it decides which branch CallClick takes and whether
        /// call-state events are acted on.
        /// </summary>
        private bool _state;
        /// <summary>
        /// Set on Shift key-down and cleared on Shift key-up, so digit keys released while Shift is
        /// held can map to # or *.
        /// </summary>
        private bool _shift;
        private List<string> _history;

        public PhoneWindow(PhoneStation.SoftPhone softPhone)
        {
            _softPhone = softPhone;
            InitializeComponent();
            // Bindings in the XAML resolve against this window's own properties.
            DataContext = this;
            num = new StringBuilder();

            CallIcon = Properties.Resources.startCall;

            ToolTipCall = "Набрать номер";
            _state = false;
            _softPhone.NewCallState += SoftPhoneOnNewCallState;
            // Saved history is comma-separated text, and each piece becomes one entry.
            var histStr = Settings.Default.PbxCallHistory.Split(',');
            History = histStr.ToList();
        } 
        
        private void SoftPhoneOnNewCallState(object sender, CallStates callState)
        {
            // Events that arrive while idle are ignored, so only a dial this window started gets
            // reset.
            if (!_state) return;
            switch (callState)
            {
                case CallStates.Disconnected:
                case CallStates.Idle:
                case CallStates.Busy:
                case CallStates.InCall16:
                    // With _state true, CallClick takes its hang-up branch: the icon and tooltip
                    // revert and EndDial is called.
                    CallClick(null, null);
                    break;
                default:
                    break;
            }
        }

        public Bitmap CallIcon
        {
            get { return _callIcon; }
            set {
                _callIcon = value;
                OnPropertyChanged();
            }
        }

        public string PhoneNum
        {
            get { return _phoneNum; }
            set
            {
                _phoneNum = value;
                OnPropertyChanged();
            }
        }

        public string ToolTipCall
        {
            get { return _toolTipCall; }
            set
            {
                _toolTipCall = value;
                OnPropertyChanged();
            }
        }

        public List<string> History
        {
            get { return _history; }
            set
            {
                _history = value;
                OnPropertyChanged();
            }
        }
        
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        private void ClickDig(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var val = btn?.Tag;
            if (val == null) return;
            num.Append(val);
            PhoneNum = num.ToString();
            // The tag is cast to string, so each digit button's Tag must hold a string; its first
            // character is played as the tone.
            _softPhone.Play(((string)val)[0]);
        }

        private void CallClick(object sender, RoutedEventArgs e)
        {
            if(_state)
            {
                CallIcon = Properties.Resources.startCall;
                ToolTipCall = "Набрать номер";
                _state = false;
                _softPhone.EndDial();
            }
            else
            {
                CallIcon = Properties.Resources.stopCall;
                ToolTipCall = "Завершить вызов";
                _state = true;
                Functions.BalloonNotify("Звонок на номер "+PhoneNum, 5000);
                _softPhone.StartDial(PhoneNum);
                ToHistory();
            }
        }

        private void ToHistory()
        {
            History.Insert(0, PhoneNum);
            // When the insert brings the list to ten, the last entry is dropped, so a list that
            // held nine still holds nine.
            if (History.Count == 10) History.RemoveAt(9);
            // Each entry gets a trailing comma, so ["123","456"] gives "123,456,", and the next
            // line trims that final comma.
            var history = History.Aggregate("", (current, line) => current + (line + ","));
            history = history.Remove(history.Length - 1);
            Settings.Default.PbxCallHistory = history;
            Settings.Default.Save();
        }
        
        private void PhoneWindowClosing(object sender, CancelEventArgs e)
        {
            // Unsubscribing stops the softphone from calling into this window after it closes.
            _softPhone.NewCallState -= SoftPhoneOnNewCallState;
        }

        private void PhoneWindowKeyUp(object sender, KeyEventArgs e)
        {
            // Every key-up is marked handled, including keys that add nothing.
            e.Handled = true;
            switch (e.Key)
            {
                case Key.Multiply:
                    num.Append('*');
                    PhoneNum = num.ToString();
                    _softPhone.Play('*');
                    return;
                case Key.Back:
                    if(num.Length==0) return;
                    num.Remove(num.Length-1, 1);
                    PhoneNum = num.ToString();
                    return;
                case Key.Return:
                    // Enter toggles the call state, so it both starts and ends a call.
                    CallClick(null, null);
                    return;
                case Key.Escape:
                    // Escape only hangs up and never starts a dial.
                    if(_state) CallClick(null, null);
                    return;
                case Key.LeftShift:
                case Key.RightShift:
                    _shift = false;
                    return;
            }
            // Remaining keys are matched by their enum name in lower case.
            var s = e.Key.ToString().ToLower();
            if(s.Contains("numpad"))
            {
                // Index 6 is the character right after "numpad", so Key.NumPad7 gives "numpad7"
                // and then '7'.
                var val = s[6];
                num.Append(val);
                PhoneNum = num.ToString();
                _softPhone.Play(val);
            }
            else if (s.Length == 2 && s[0] == 'd')
            {
                // Top-row digit keys are named D0 to D9, so "d5" yields '5'.
                var s1 = s[1];
                if (_shift)
                {
                    // With Shift held, only Shift+3 and Shift+8 produce # and *, and other shifted
                    // digits are ignored.
                    switch (s1)
                    {
                        case '3': 
                            s1 = '#';
                            break;
                        case '8':
                            s1 = '*';
                            break;
                        default:
                            return;
                    }
                }
                num.Append(s1);
                PhoneNum = num.ToString();
                _softPhone.Play(s1);
            }
        }

        private void PhoneWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                _shift = true;
            }
        }
        
        private void DelLast(object sender, RoutedEventArgs e)
        {
            if(num.Length==0) return;
            num.Remove(num.Length-1, 1);
            PhoneNum = num.ToString();
        }

        private void HistoryClick(object sender, RoutedEventArgs e)
        {
            // The dialog receives this window, and on confirmation its SelectPhone replaces the
            // current number entirely.
            var hist = new CallHisrory(this);
            if (hist.ShowDialog() != true) return;
            num = new StringBuilder();
            foreach (var s1 in hist.SelectPhone.ToCharArray())
            {
                num.Append(s1);
            }
            PhoneNum = num.ToString();
        }

        private void UIElement_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Key-downs on the element using this handler are marked handled, so that element does
            // not act on them; digit entry happens in the window's key-up handler.
            e.Handled = true;
        }
    }
}
