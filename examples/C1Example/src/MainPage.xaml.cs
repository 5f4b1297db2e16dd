/*
 * Fills in the page's texts and reacts to its controls. At start it shows the hue, saturation and
 * luminance of orange from C1HslColor, in invariant format, with the hue scaled by 360 for
 * display. A numeric value change is echoed, and Flag is marked invalid when the value is above
 * 50. Two handlers open and close Sheet.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using C1.Phone;
using Microsoft.Phone.Controls;

namespace C1Example
{
    public partial class MainPage : PhoneApplicationPage
    {
        public MainPage()
        {
            InitializeComponent();
            var orange = new C1HslColor(Color.FromArgb(255, 255, 165, 0));
            txtColor.Text = string.Format(CultureInfo.InvariantCulture, "orange: hue {0:0} saturation {1:0.00} luminance {2:0.00}",
                orange.Hue * 360, orange.Saturation, orange.Luminance);
        }

        private void Number_ValueChanged(object sender, PropertyChangedEventArgs<double> e)
        {
            txtValue.Text = "value " + e.NewValue.ToString(CultureInfo.CurrentCulture);
            // The comparison is strict: 50 stays Valid and 50.5 is InvalidUnfocused.
            Flag.ValidationState = e.NewValue > 50 ? ValidationState.InvalidUnfocused : ValidationState.Valid;
        }

        private void Popup_Click(object sender, EventArgs e)
        {
            Sheet.IsOpen = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Sheet.IsOpen = false;
        }
    }
}
