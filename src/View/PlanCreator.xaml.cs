/*
 * Collects four whole-number parts of a monthly plan, shows their running total and saves them as
 * a Plan. Each text box change stores its number in _values at the index taken from the box's
 * name, then recomputes the total into AllDays. The save button stores the parts with the first
 * day of the calendar's displayed month and closes the window.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Quaratra.Annotations;
using Quaratra.Model;
using Quaratra.Model.DataBaseTables;
using ServiceStack;

namespace Quaratra.View
{
    public partial class PlanCreator:INotifyPropertyChanged
    {
        public PlanCreator()
        {
            InitializeComponent();
            DataContext = this;
            _values = new int[4];
        }

        private string _allDays;

        public string AllDays
        {
            get
            {
                // Returns a single space instead of null or empty before the first total is
                // computed.
                return _allDays.IsNullOrEmpty() ? " " : _allDays;
            }
            set
            {
                _allDays = value;
                OnPropertyChanged();
            }
        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            var t = sender as TextBox;
            if (t != null)
            {
                int val;
                // Text that does not parse counts as zero, so clearing a box
                // zeroes its part.
                if (!int.TryParse(t.Text, out val))
                {
                    val = 0;
                }
                // The index is the part of the box name after its first four characters, so a
                // four-character prefix followed by 2 writes _values[2]. Only 0 to 3 fit the
                // array.
                var index = int.Parse(t.Name.Substring(4));
                _values[index] = val;
                Calc();
            }
        }

        private void Calc()
        {
            int sum = _values.Sum(v=>v);
            AllDays = "Итого: " + sum;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private readonly int[] _values;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ButtonBaseOnClick(object sender, RoutedEventArgs e)
        {
            var r = new QuaratraRepository();
            // AddDays(1 - Day) moves to the first of the displayed month: 17 March gives
            // AddDays(-16), which is 1 March. Any time part is kept.
            var p = new Plan
            {
                DateBegin = Calendar.DisplayDate.AddDays(1 - Calendar.DisplayDate.Day),
                Part0 = _values[0],
                Part1 = _values[1],
                Part2 = _values[2],
                Part3 = _values[3]
            };
            r.Save(p);
            Close();
        }
    }
}
