/*
 * Search window that turns SearchText into a list of matching clients and opens a Passport window
 * for the one clicked. A background task normalizes phone-like input, collects client ids from
 * contact and requisite matches, and fetches a map from display text to id for those clients. The
 * map's keys feed the bound list, and a click looks the clicked text back up in the map to find
 * that client's phone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Quaratra.Annotations;
using Quaratra.Model;
using Quaratra.Model.DataBaseTables;

namespace Quaratra.View
{
    /// <summary>
    /// Логика взаимодействия для SearchResult.xaml
    /// </summary>
    public partial class SearchResult : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Client ids found by the last search, with contact matches first and then requisite
        /// matches.
        /// </summary>
        public List<int> IdsResult;
        private string _searchText;
        private List<string> _listSearchResult;
        private Users _currentUser;
        private Passport _passport;
        /// <summary>
        /// Display text of each found client mapped to its client id; ListSearchResult shows the
        /// keys and OpenPassport looks clicks up here.
        /// </summary>
        private Dictionary<string, int> _searchResult;

        public SearchResult(Users currentUser)
        {
            InitializeComponent();
            DataContext = this;
            _currentUser = currentUser;
        }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                _searchText = value;
                OnPropertyChanged();
            }
        }

        public List<string> ListSearchResult
        {
            get { return _listSearchResult; }
            set
            {
                _listSearchResult = value;
                OnPropertyChanged();
            }
        }
        
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ClientSelect(object sender, MouseButtonEventArgs e)
        {
            var btn = sender as TextBlock;
            if (btn == null) return;
            OpenPassport(btn.Text);
        }

        private void OpenPassport(string clientText)
        {
            var rep = new QuaratraRepository();
            // The clicked text must be a key of _searchResult from the latest search.
            var phone = rep.GetClient(_searchResult[clientText]).Phone;
            // When checked, only one Passport window is kept: the previous one is closed before
            // the new one opens.
            if (CheckBoxCou.IsChecked == true)
            {
                _passport?.Close();
                _passport = new Passport(phone) { CurrentUser = _currentUser };
                _passport.Show();
            }   
            else
            {
                new Passport(phone) { CurrentUser = _currentUser }.Show();
            }
        }

        private void SearchResultLoaded(object sender, RoutedEventArgs e)
        {
            // The returned task is not awaited, so the handler returns while the search is still
            // running.
            SearchResultLoaded();
        }

        public Task SearchResultLoaded()
        {
            return Task.Run(() =>
            {
                var rep = new QuaratraRepository();
                IdsResult = new List<int>();
                if (Tools.Functions.CheckValidPhone(SearchText)) SearchText = Tools.Functions.GetPhone(SearchText);
                // A leading 8 on an 11-character number or +7 on a 12-character one is stripped,
                // so "89161234567" and "+79161234567" both become "9161234567".
                if (SearchText.Length == 11 && SearchText[0] == '8') SearchText = SearchText.Substring(1);
                if (SearchText.Length == 12 && SearchText.Substring(0, 2) == "+7") SearchText = SearchText.Substring(2);
                var f = rep.GetContacts(SearchText);
                if (f.Count > 0) IdsResult = f.Select(s => s.ClientId).ToList();
                var r = rep.SearchRequisites(SearchText);
                if (r.Count > 0)
                {
                    foreach (var id in r.Select(c => c.ClientId).ToList())
                    {
                        // An id already collected from contacts is not added again.
                        if (IdsResult.Count(i => i == id) == 0) IdsResult.Add(id);
                    }
                }
                _searchResult = rep.GetClients(IdsResult);
                // The list is reset to empty before the null check, so no earlier results stay
                // visible when nothing comes back.
                ListSearchResult = new List<string>();
                if (_searchResult == null) return;
                var res = _searchResult.Select(sr => sr.Key).ToList();
                ListSearchResult = res;
            });
        }

        private void ButtonBaseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
