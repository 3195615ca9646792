/*
 * Edits one comment in a dialog, either a new one or an existing one, and writes it back through a
 * repository. The constructor picks the mode from the comment's text, fills the box and builds the
 * author line. The caller sets CurrentUserId before the user clicks. Every path except cancelling
 * a new comment ends in Save, which closes the dialog with DialogResult true.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Quaratra.Annotations;
using Quaratra.Model;
using Quaratra.Model.DataBaseTables;

namespace Quaratra.View
{
    /// <summary>
    ///     Interaction logic for CommentEditor.xaml
    /// </summary>
    public partial class CommentEditor : Window, INotifyPropertyChanged
    {
        private string _cancelText;

        private string _userName;
        private Comment _comment;
        /// <summary>
        /// True when the comment came in with the text "new". In that case the second button only
        /// closes and never saves.
        /// </summary>
        private bool _mode;
        private readonly QuaratraRepository _quaratra;


        public string CanselText
        {
            get { return _cancelText; }
            set
            {
                _cancelText = value;
                OnPropertyChanged(nameof(CanselText));
            }
        }

        public string UserName
        {
            get { return _userName; }
            set
            {
                _userName = value;
                OnPropertyChanged(nameof(UserName));
            }
        }

        public int CurrentUserId { get; set; }

        public CommentEditor(Comment com)
        {
            InitializeComponent();
            _quaratra = new QuaratraRepository();
            DataContext = this;
            CanselText = "Удалить";
            // The text "new" marks a comment to be created. It is blanked on the passed object
            // too, and the caption changes, so the same button later cancels instead of deleting.
            if (com.Text == "new")
            {
                CanselText = "Отменить";
                com.Text = string.Empty;
                _mode = true;
            }
            _comment = com;
            ContentBox.Text = com.Text;
            CreateUserName();
        }

        private void CreateUserName()
        {
            var user = _quaratra.GetUser(_comment.UserId);
            // An unknown user leaves UserName unset, so the header stays empty.
            if (user == null)
            {
                return;
            }
            UserName = user.Name + ", " + _comment.DateCreate.ToShortDateString();
        }


        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void CanselClick(object sender, RoutedEventArgs e)
        {
            if (_mode)
            {
                DialogResult = false;
                Close();
                return;
            }
            // Deletion is a flag saved with the record, not a removal.
            _comment.IsDeleted = true;
            Save();
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            _comment.IsDeleted = false;
            Save();
        }

        private void Save()
        {
            _comment.Text = ContentBox.Text;
            // Date and author are overwritten on every save, so the header shown next time names
            // the last editor. CurrentUserId is 0 unless the caller set it.
            _comment.DateCreate = System.DateTime.Now;
            _comment.UserId = CurrentUserId;
            _quaratra.SaveComment(_comment);
            DialogResult = true;
            Close();
        }
    }
}
