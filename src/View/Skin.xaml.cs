/*
 * Lets the user choose a main colour and a back colour, each from three RGB sliders, and a
 * text-colour mode for each, previews them live, and stores them through ColorSettings.Colors.
 * SkinLoaded copies the stored values into the controls while _isLoad mutes the change handlers,
 * then draws both previews once. Slider and radio-button handlers update the fields and redraw the
 * main preview through SetNewColor or the back preview through SetNewColor2. Button_Click saves
 * all four values and closes the window, and the saved values take effect only after a restart.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Converters;
using ServiceStack;
using Colors = ColorSettings.Colors;

namespace Quaratra.View
{
    /// <summary>
    /// Логика взаимодействия для Skin.xaml
    /// </summary>
    public partial class Skin : Window
    {
        /// <summary>
        /// цвет заголовка
        /// </summary>
        private Brush _mainColor;

        /// <summary>
        /// True only while SkinLoaded fills the controls, so the SetNewColor methods return at once
        /// and don't build a brush from sliders that are only partly set.
        /// </summary>
        private bool _isLoad;
        /// <summary>
        /// 2-чёрный или 0-нормальный или 1-белый
        /// </summary>
        private int _fontColor;

        /// <summary>
        /// Same 0, 1, other coding as _fontColor, applied to the label shown over the back colour.
        /// </summary>
        private int _textColor;
        /// <summary>
        /// Current back-colour brush; Button_Click saves it as text.
        /// </summary>
        private Brush _backColor;

        public Skin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handler for the main-colour sliders.
        /// </summary>
        private void ColorValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SetNewColor();
        }

        /// <summary>
        /// Handler for the back-colour sliders.
        /// </summary>
        private void ColorValueChanged2(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SetNewColor2();
        }

        private void SkinLoaded(object sender, RoutedEventArgs e)
        {
            // Setting slider values and IsChecked below raises ValueChanged and Checked. Without
            // this flag, setting RSlider first would store a colour built with the old G and B
            // sliders.
            _isLoad = true;
            // Сначала заполним сохраненными цветами
            string s = Colors.MainColor();
            // An empty stored value falls back to a fixed default so BrushConverter always gets a
            // colour string.
            if (s.IsNullOrEmpty())
            {
                s = "#FFF0F0F0";
            }
            _mainColor = new BrushConverter().ConvertFromString(s) as SolidColorBrush;


            s = Colors.BackColor();
            if (s.IsNullOrEmpty())
            {
                s = "#FFF0F0F0";
            }
            _backColor = new BrushConverter().ConvertFromString(s) as SolidColorBrush;

            // Each slider takes one 0 to 255 channel of the stored brush. Alpha is not shown and
            // is rebuilt as 255 later.
            RSlider.Value = ((Color)_mainColor.GetValue(SolidColorBrush.ColorProperty)).R;
            GSlider.Value = ((Color)_mainColor.GetValue(SolidColorBrush.ColorProperty)).G;
            BSlider.Value = ((Color)_mainColor.GetValue(SolidColorBrush.ColorProperty)).B;

            _fontColor = Colors.FontColor();
            // Any stored value other than 0 or 1 selects the third button, which SetNewColor
            // treats as the default case.
            switch (_fontColor)
            {
                case 0:
                    RadioButton0.IsChecked = true;
                    break;
                case 1:
                    RadioButton1.IsChecked = true;
                    break;
                default:
                    RadioButton2.IsChecked = true;
                    break;
            }
            RSlider2.Value = ((Color)_backColor.GetValue(SolidColorBrush.ColorProperty)).R;
            GSlider2.Value = ((Color)_backColor.GetValue(SolidColorBrush.ColorProperty)).G;
            BSlider2.Value = ((Color)_backColor.GetValue(SolidColorBrush.ColorProperty)).B;

            _textColor = Colors.TextColor();
            switch (_textColor)
            {
                case 0:
                    RadioButton02.IsChecked = true;
                    break;
                case 1:
                    RadioButton12.IsChecked = true;
                    break;
                default:
                    RadioButton22.IsChecked = true;
                    break;
            }

            // The flag is cleared before the two calls so that they draw both previews from the
            // fully loaded controls.
            _isLoad = false;
            SetNewColor();
            SetNewColor2();
        }

        private void SetNewColor()
        {
            if (_isLoad)
            {
                return;
            }
            // Slider values are truncated to bytes; for example R 120.9, G 64.2, B 0 give an
            // opaque colour with channels 120, 64, 0.
            Color newColor = new Color
            {
                A = 255,
                R = (byte)RSlider.Value,
                G = (byte)GSlider.Value,
                B = (byte)BSlider.Value
            };
            _mainColor = new SolidColorBrush(newColor);
            Rectangle.Fill = _mainColor;

            // The text colour follows _fontColor: 0 takes the string BrushNegativeConverter
            // returns for the new brush, 1 gives white, and any other value gives black.
            string foreground = "#FF000000";
            switch (_fontColor)
            {
                case 0:
                    foreground = new BrushNegativeConverter().Convert(_mainColor, typeof(string), null, null) as string;
                    break;
                case 1:
                    foreground = "#FFFFFFFF";
                    break;
                default:
                    foreground = "#FF000000";
                    break;
            }
            TextLabel.Foreground = new BrushConverter().ConvertFromString(foreground) as SolidColorBrush;
        }

        private void SetNewColor2()
        {
            if (_isLoad)
            {
                return;
            }
            // Same steps as SetNewColor, using the second slider set, _textColor, Rectangle2 and
            // TextLabel2.
            Color newColor = new Color
            {
                A = 255,
                R = (byte)RSlider2.Value,
                G = (byte)GSlider2.Value,
                B = (byte)BSlider2.Value
            };
            _backColor = new SolidColorBrush(newColor);
            Rectangle2.Fill = _backColor;


            string foreground = "#FF000000";
            switch (_textColor)
            {
                case 0:
                    foreground = new BrushNegativeConverter().Convert(_backColor, typeof(string), null, null) as string;
                    break;
                case 1:
                    foreground = "#FFFFFFFF";
                    break;
                default:
                    foreground = "#FF000000";
                    break;
            }
            TextLabel2.Foreground = new BrushConverter().ConvertFromString(foreground) as SolidColorBrush;


        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // SolidColorBrush.ToString gives a #AARRGGBB string, which SkinLoaded can read back
            // through BrushConverter.
            Colors.SaveMainColor(_mainColor.ToString());
            Colors.SaveFontColor(_fontColor);
            Colors.SaveBackColor(_backColor.ToString());
            Colors.SaveTextColor(_textColor);
            Close();
            // The message box opens after Close, so it is shown on its own and not over this
            // window.
            MessageBox.Show("Чтобы изменения вступили в силу, необходимо перезапустить программу", "Как жить дальше", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }


        /// <summary>
        /// Each Checked handler stores its mode and redraws one preview. During loading the redraw
        /// is skipped but the mode is still recorded.
        /// </summary>
        private void Checked0(object sender, RoutedEventArgs e)
        {
            _fontColor = 0;
            SetNewColor();
        }

        private void Checked1(object sender, RoutedEventArgs e)
        {
            _fontColor = 1;
            SetNewColor();
        }

        private void Checked2(object sender, RoutedEventArgs e)
        {
            _fontColor = 2;
            SetNewColor();
        }

        private void Checked02(object sender, RoutedEventArgs e)
        {
            _textColor = 0;
            SetNewColor2();
        }

        private void Checked12(object sender, RoutedEventArgs e)
        {
            _textColor = 1;
            SetNewColor2();
        }

        private void Checked22(object sender, RoutedEventArgs e)
        {
            _textColor = 2;
            SetNewColor2();
        }
    }
}
