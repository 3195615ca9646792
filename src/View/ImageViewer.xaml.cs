/*
 * Shows a scanned bitmap in a window and lets the user rotate it, auto-trim it, crop it, rescan it
 * or reset it, while passport fields are entered alongside. ContentImage must be set before the
 * window loads, because the Loaded handler copies it into _original so Reset can restore it. Each
 * edit replaces ContentImage, redisplays it through Functions.ConvertBitmapToSource and sets
 * SaveEditEnable. Cropping is a mouse state machine over _point, _mousePress, _resize, _inBorder
 * and _borderMove: hovering the frame edge picks a resize mode, pressing on the edge resizes,
 * pressing inside the frame moves it, and the cut button toggles between showing the frame and
 * cutting by it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Quaratra.Annotations;
using Quaratra.Model;
using Quaratra.Tools;
using Color = System.Drawing.Color;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Quaratra.View
{
    public partial class ImageViewer : INotifyPropertyChanged
    {
        private bool _buttonsView;

        public Bitmap ContentImage { get; set; }
        public DateTime DateCreate { get; set; }
        private bool _saveEditEnable;
        /// <summary>
        /// Shared by the passport number, code and date text-changed handlers. It starts false, so
        /// the first text change after construction is left unformatted. Each handler clears it
        /// before rewriting text, so a TextChanged raised during that rewrite is skipped.
        /// </summary>
        private bool _flag;

        /// <summary>
        /// True after an image edit in this window and false after Reset; each set raises
        /// PropertyChanged.
        /// </summary>
        public bool SaveEditEnable
        {
            get { return _saveEditEnable; }
            set
            {
                _saveEditEnable = value;
                OnPropertyChanged();
            }
        }

        private bool _showPassport;
        private string _paspNum;
        private string _paspWho;
        private string _paspCod;
        private DateTime _paspDate;

        public bool ShowPassport
        {
            get { return _showPassport; }
            set
            {
                _showPassport = value;
                OnPropertyChanged();
            }
        }
        public string PaspNum
        {
            get { return _paspNum; }
            set
            {
                _paspNum = value;
                OnPropertyChanged();
            }
        }
        public string PaspWho
        {
            get { return _paspWho; }
            set
            {
                _paspWho = value;
                OnPropertyChanged();
            }
        }
        public string PaspCod
        {
            get { return _paspCod; }
            set
            {
                _paspCod = value;
                OnPropertyChanged();
            }
        }

        public DateTime PaspDate
        {
            get { return _paspDate; }
            set
            {
                _paspDate = value;
                OnPropertyChanged();
            }
        }
        public bool ButtonsView
        {
            get { return _buttonsView; }
            set
            {
                _buttonsView = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// ButtonsView is set before DataContext is assigned, and the Loaded handler raises its
        /// notification again once the window loads.
        /// </summary>
        public ImageViewer(bool buttons = false)
        {
            InitializeComponent();
            ButtonsView = buttons;
            DataContext = this;
        }

        /// <summary>
        /// Initialises the display from ContentImage. Any exception in these steps closes the
        /// window instead.
        /// </summary>
        private void ImageViewerLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                MainImage.Source = Functions.ConvertBitmapToSource(ContentImage);
                EditBorder.Visibility = Visibility.Hidden;
                // The copy is kept apart from ContentImage, so later edits never change what Reset
                // restores.
                _original = new Bitmap(ContentImage);
                // A DateCreate left at its default of DateTime.MinValue gives an empty label;
                // otherwise it is shown as day.month.year hours:minutes.
                DateCreateLabel.Content = DateCreate > DateTime.MinValue
                        ? "Дата сканирования: " + DateCreate.ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture)
                        : "";
                Width = 800;
                Height = 600;
                OnPropertyChanged("ButtonsView");
            }
            catch
            {
                Close();
            }

        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        /// <summary>
        /// Setting DialogResult to true before closing makes ShowDialog return true to the caller,
        /// which can then read the passport fields and ContentImage. CloseClick closes without it,
        /// so ShowDialog returns false.
        /// </summary>
        private void SaveClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void PaspNumBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            var t = sender as TextBox;
            if (t != null && _flag)
            {
                _flag = false;
                // Shifts the caret by the change in text length so it stays after the same
                // character: caret 4 in a 4-character text that reformats to 5 characters moves to
                // 5. Text shorter than 5 characters puts the caret at the end.
                int caret = t.SelectionStart, len = t.Text.Length; 
                PaspNum = Functions.EditPaspNum(t.Text);
                t.SelectionStart = caret + t.Text.Length - len;
                if (t.Text.Length < 5)
                {
                    t.SelectionStart = t.Text.Length;   
                }
            }
            _flag = true;   
        } 

        /// <summary>
        /// Same guard and caret handling as the passport number handler, using
        /// Functions.EditPaspCod.
        /// </summary>
        private void PaspCodBoxTextChanged(object sender, TextChangedEventArgs e)
        {

            var t = sender as TextBox;
            if (t != null && _flag)
            {
                _flag = false;
                int caret = t.SelectionStart, len = t.Text.Length; 
                PaspCod = Functions.EditPaspCod(t.Text);
                t.SelectionStart = caret + t.Text.Length - len;
                if (t.Text.Length < 5)
                {
                    t.SelectionStart = t.Text.Length;   
                }
            }
            _flag = true;   
        }

        /// <summary>
        /// Writes the current, possibly edited, ContentImage as JPEG to the chosen path. A dialog
        /// that returns null or false writes nothing.
        /// </summary>
        private void SaveToFileClick(object sender, RoutedEventArgs e)
        {
            var sd = new SaveFileDialog
            {
                Filter = "Изображения (*.JPG)|*.JPG",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };
            if (sd.ShowDialog() ?? false)
            {
                ContentImage.Save(sd.FileName, System.Drawing.Imaging.ImageFormat.Jpeg);
            }

        }
        /// <summary>
        /// CutEmpty's result becomes the new image, and SaveEditEnable marks it as edited.
        /// </summary>
        private void AutoCutClick(object sender, RoutedEventArgs e)
        {
            var autoCut = new AutoCut();
            ContentImage = autoCut.CutEmpty(ContentImage);
            MainImage.Source = Functions.ConvertBitmapToSource(ContentImage);
            SaveEditEnable = true;
        }

        /// <summary>
        /// Restores a fresh copy of the load-time image, so it can be edited again without touching
        /// _original.
        /// </summary>
        private void ResetClick(object sender, RoutedEventArgs e)
        {
            ContentImage = new Bitmap(_original);
            MainImage.Source = Functions.ConvertBitmapToSource(ContentImage);
            SaveEditEnable = false;
        }
        private Cursor _windowCursor;
        public Cursor WindowCursor
        {
            get
            {
                return _windowCursor;
            }
            set
            {
                _windowCursor = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Rotates a quarter turn counterclockwise, pixel by pixel, into a bitmap with width and
        /// height swapped: source (x, y) goes to (y, W-1-x). For a 4×3 image, the top-right pixel
        /// (3,0) lands at (0,0) and the top-left pixel (0,0) lands at (0,3), the bottom-left corner
        /// of the new 3×4 bitmap.
        /// </summary>
        private void RotateClick(object sender, RoutedEventArgs e)
        {
            WindowCursor = Cursors.Wait;
            var b = new Bitmap(ContentImage.Height, ContentImage.Width);
            for (var x = 0; x < ContentImage.Width; x++)
            {
                for (var y = 0; y < ContentImage.Height; y++)
                {
                    var color = ContentImage.GetPixel(x, y);
                    b.SetPixel(y, ContentImage.Width - 1 - x, color);
                }
            }
            ContentImage = b;
            MainImage.Source = Functions.ConvertBitmapToSource(ContentImage);
            SaveEditEnable = true;
            WindowCursor = Cursors.Arrow;
        }

        /// <summary>
        /// Replaces the image with a copy of a new scan. _original is not updated, so Reset still
        /// returns to the image the window opened with.
        /// </summary>
        private void RescanClick(object sender, RoutedEventArgs e)
        {
            ContentImage = new Bitmap(Functions.GetScan());
            MainImage.Source = Functions.ConvertBitmapToSource(ContentImage);
            SaveEditEnable = true;
        }

        #region cut

        /// <summary>
        /// Last pointer position relative to MainImage. It is updated on every move, so movement
        /// deltas are incremental.
        /// </summary>
        private Point _point;
        private bool _mousePress;
        /// <summary>
        /// Edge code chosen on entering the frame: 0 top-left, 1 bottom-right, 2 top-right, 3
        /// bottom-left, 4 top, 5 bottom, 6 left, 7 right.
        /// </summary>
        private int _resize;
        /// <summary>
        /// Set when the pointer is inside the frame's rectangle; this lets a press on MainImage
        /// start a move.
        /// </summary>
        private bool _inBorder;
        /// <summary>
        /// Marks a move in progress; it takes precedence over resizing in MouseMove and MouseUp.
        /// </summary>
        private bool _borderMove;
        private Bitmap _original;

        /// <summary>
        /// Classifies the entry position using a 3-unit band along each edge. Corners are checked
        /// before sides. A position not in the top band, the bottom band or a corner falls to the
        /// last branch, which picks 6 in the left band and 7 otherwise.
        /// </summary>
        private void BorderMouseEnter(object sender, MouseEventArgs e)
        {
            var border = sender as Border;
            if (border != null)
            {
                var p = e.GetPosition(border);
                var left = p.X <3;
                var top = p.Y < 3;
                var right = p.X > (border.Width - 3);
                var bottom = p.Y > (border.Height - 3);
                if ((left && top) || (bottom && right))
                {
                    border.Cursor = Cursors.SizeNWSE;
                    _resize = left ? 0 : 1;
                }
                else if ((right && top) || (bottom && left))
                {
                   border.Cursor = Cursors.SizeNESW;
                    _resize = right ? 2 : 3;
                }
                else if (top || bottom)
                {
                    border.Cursor = Cursors.SizeNS;
                    _resize = top ? 4 : 5;
                }
                else 
                {
                    border.Cursor = Cursors.SizeWE;
                    _resize = left ? 6 : 7;

                }

            }
        }

        /// <summary>
        /// Only while no resize is pressed: leaving the edge toward the inside, with the position
        /// strictly within the rectangle, arms moving and shows a move cursor on the image. Leaving
        /// outward disarms it.
        /// </summary>
        private void EditBorderMouseLeave(object sender, MouseEventArgs e)
        {
            if (!_mousePress)
            {
                var border = sender as Border;
                if (border != null)
                {
                    var p = e.GetPosition(border);
                    if ((p.X > 0) && (p.X < border.Width) && (p.Y > 0) && (p.Y < border.Height))
                    {
                        MainImage.Cursor = Cursors.SizeAll;
                        _inBorder = true;
                    }
                    else
                    {
                        MainImage.Cursor = Cursors.Arrow;
                        _inBorder = false;
                    }
                }
            }
        }

        /// <summary>
        /// Starts a resize using the mode set by BorderMouseEnter. The frame turns red while
        /// pressed, and the start is recorded in MainImage coordinates to match MouseMove.
        /// </summary>
        private void EditBorderMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var brd = sender as Border;
                if (brd != null)
                {
                    brd.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    _point = e.GetPosition(MainImage);
                    _mousePress = true;
                }
            }
        }

        /// <summary>
        /// A finished move only clears _borderMove. Otherwise, releasing the left button ends a
        /// resize and restores the coral frame. When no press was recorded, it hides the frame and
        /// returns the cut button to show mode without cutting.
        /// </summary>
        private void EditBorderMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_borderMove)
            {
                _borderMove = false;
                return;
            }
            if (e.LeftButton == MouseButtonState.Released)
            {
                if (_mousePress)
                {
                    EditBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Coral);
                    _mousePress = false;
                }
                else
                {
                    _inBorder = false;
                    _mousePress = false;
                    _borderMove = false;
                    MainImage.Cursor = Cursors.Arrow;
                    CutButton.Tag = "ShowMode";
                    EditBorder.Visibility = Visibility.Hidden;
                    CutButton.Content = "Задать обрезку";
                }

            }
        }

        private void EditBorderMouseMove(object sender, MouseEventArgs e)
        {
            var point2 = e.GetPosition(MainImage);
            // Deltas are previous minus current, so moving the pointer right or down gives
            // negative values.
            var deltaX = _point.X - point2.X;
            var deltaY = _point.Y - point2.Y;
            _point = point2;
            if (_borderMove)
            {
                // Subtracting the delta makes the frame follow the pointer. Right and bottom
                // margins stay 0, so Left and Top alone position it.
                EditBorder.Margin = new Thickness(EditBorder.Margin.Left - deltaX, EditBorder.Margin.Top - deltaY, 0, 0);
            }
            else if (_mousePress)
            {
                // Each case resizes along the dragged side and shifts the margin only when the
                // left or top edge moves, keeping the opposite edge fixed. In case 0, moving the
                // pointer 10 left gives deltaX 10: width grows by 10 and the left margin drops by
                // 10, so the right edge stays put.
                switch (_resize)
                {
                    case 0:
                        EditBorder.Width = EditBorder.Width + deltaX;
                        EditBorder.Height = EditBorder.Height + deltaY;
                        EditBorder.Margin = new Thickness(EditBorder.Margin.Left - deltaX, EditBorder.Margin.Top - deltaY, 0, 0);
                        break;

                    case 1:
                        // Dragging the bottom-right corner 10 to the right gives deltaX -10, so
                        // width grows by 10 with no margin change.
                        EditBorder.Width = EditBorder.Width - deltaX;
                        EditBorder.Height = EditBorder.Height - deltaY;
                        break;

                    case 2:
                        EditBorder.Width = EditBorder.Width - deltaX;
                        EditBorder.Height = EditBorder.Height + deltaY;
                        EditBorder.Margin = new Thickness(EditBorder.Margin.Left, EditBorder.Margin.Top - deltaY, 0, 0);

                        break;

                    case 3:
                        EditBorder.Width = EditBorder.Width + deltaX;
                        EditBorder.Height = EditBorder.Height - deltaY;
                        EditBorder.Margin = new Thickness(EditBorder.Margin.Left - deltaX, EditBorder.Margin.Top, 0, 0);

                        break;

                    case 4:
                        EditBorder.Height = EditBorder.Height + deltaY;
                        EditBorder.Margin = new Thickness(EditBorder.Margin.Left, EditBorder.Margin.Top - deltaY, 0, 0);

                        break;

                    case 5:
                        EditBorder.Height = EditBorder.Height - deltaY;
                        break;

                    case 6:
                        EditBorder.Width = EditBorder.Width + deltaX;
                        EditBorder.Margin = new Thickness(EditBorder.Margin.Left - deltaX, EditBorder.Margin.Top, 0, 0);
                        break;

                    default:
                        EditBorder.Width = EditBorder.Width - deltaX;
                        break;
                }

            }
        }

        private void MainImageMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The non-short-circuit & checks both flags. A move starts only when the pointer is
            // inside the frame and no resize is pressed.
            if (_inBorder & !_mousePress)
            {
                _point = e.GetPosition(MainImage);
                _borderMove = true;
            }
        }

        /// <summary>
        /// Toggles on CutButton.Tag: "ShowMode" shows the frame and switches the tag to "CutMode",
        /// while any other tag hides the frame, restores show mode and cuts. Drag state is cleared
        /// first, so a half-finished gesture does not carry over.
        /// </summary>
        private void ShowEditBorderClick(object sender, RoutedEventArgs e)
        {
            _inBorder = false;
            _mousePress = false;
            _borderMove = false;
            MainImage.Cursor = Cursors.Arrow;
            if ((string)CutButton.Tag == "ShowMode")
            {
                EditBorder.Visibility = Visibility.Visible;
                CutButton.Content = "Обрезать по рамке";
                CutButton.Tag = "CutMode";
            }
            else
            {
                CutButton.Tag = "ShowMode";
                EditBorder.Visibility = Visibility.Hidden;
                CutButton.Content = "Задать обрезку";
                CutImage();
            }
        }

        /// <summary>
        /// Maps the frame from screen units to bitmap pixels. The image is taken as centred in
        /// ImageDock: a portrait or square bitmap is padded left and right, a landscape one top and
        /// bottom. A single scale, bitmap width over displayed width, serves both axes.
        /// </summary>
        private void CutImage()
        {
            var borderX = 0;
            var borderY = 0;
            if (ContentImage.Width <= ContentImage.Height)
            {
                borderX = (int)(((ImageDock.ActualWidth - MainImage.ActualWidth) / 2));
                borderY = 0;
            }
            else
            {
                borderY = (int)(((ImageDock.ActualHeight - MainImage.ActualHeight) / 2));
                borderX = 0;
            }
            var deltaX = ContentImage.Width / MainImage.ActualWidth;
            // Example: a bitmap 2000 wide shown 500 wide gives scale 4. With a frame left margin
            // of 120, an image margin of 0 and padding of 50, beginX = (120 - (0 + 50 - 2)) * 4 =
            // 288.
            double beginX = EditBorder.Margin.Left - (MainImage.Margin.Left + borderX - 2);
            beginX *= deltaX;
            double beginY = EditBorder.Margin.Top - (MainImage.Margin.Top + borderY - 2);
            beginY *= deltaX;
            if (beginX < 0)
            {
                beginX=0;
            }
            if (beginY < 0)
            {
                beginY=0;
            }
            // The 4 taken from each dimension is 2 units per side; in the example, a frame 204
            // wide gives 800 pixels.
            var size = (int)((EditBorder.Width - 4) * deltaX);
            var size2 = (int)((EditBorder.Height - 4) * deltaX);
            // Clamps the rectangle so it ends at the bitmap edge. A frame starting past the edge
            // yields a non-positive size, and the method leaves the image unchanged.
            if (size + beginX > ContentImage.Width)
            {
                size = ContentImage.Width - (int)beginX;
            }
            if (size2 + beginY > ContentImage.Height)
            {
                size2 = ContentImage.Height - (int)beginY;
            }
            if (size <= 0 || size2 <= 0)
            {
                return;
            }
            var image = ContentImage.Clone(new Rectangle((int)beginX, (int)beginY, size, size2), ContentImage.PixelFormat);
            ContentImage = new Bitmap(image);
            MainImage.Source = Functions.ConvertBitmapToSource(ContentImage);
            SaveEditEnable = true;
        }

        #endregion

        /// <summary>
        /// Fills PaspWho with the name the repository returns for the typed code. An empty result
        /// keeps whatever PaspWho already holds. The wait cursor is restored on both paths.
        /// </summary>
        private void PaspCodBoxLostFocus(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            var r = new QuaratraRepository();
            var fms = r.GetFmsName(PaspCodBox.Text);
            if (fms.Equals(string.Empty))
            {
                Cursor = Cursors.Arrow;
                return;
            }
            PaspWho = fms;
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Same guard and caret handling as the other passport handlers, but it assigns t.Text
        /// directly, so the nested TextChanged this raises is skipped by _flag.
        /// </summary>
        private void PaspDateBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            var t = sender as TextBox;
            if (t != null && _flag)
            {
                _flag = false;
                int caret = t.SelectionStart, len = t.Text.Length;
                t.Text = Functions.EditDateString(t.Text);
                t.SelectionStart = caret + t.Text.Length - len;
                if (t.Text.Length < 5)
                {
                    t.SelectionStart = t.Text.Length;
                }
            }
            _flag = true;
        }
    }
}
