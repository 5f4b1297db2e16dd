using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using C1.Phone;
using Microsoft.Phone.Controls;
using Xunit;

namespace Tests
{
    /// <summary>C1.Phone's jobs C1-C8 (shared/jobs.md): the example on the device, and the rules in process.</summary>
    public class C1PhoneTests : IDisposable
    {
        static readonly System.Reflection.Assembly Example = typeof(C1Example.App).Assembly;
        readonly CultureInfo _culture = CultureInfo.DefaultThreadCurrentCulture;
        readonly TestDevice d;

        public C1PhoneTests()
        {
            // The phone's UI thread reads dates and numbers in the invariant culture unless a test says otherwise.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            d = new TestDevice(Example);
        }

        public void Dispose()
        {
            d.Dispose();
            CultureInfo.DefaultThreadCurrentCulture = _culture;
        }

        /// <summary>Runs the code on the phone's UI thread, waits until it is idle, and returns the result.</summary>
        T Ui<T>(Func<T> f)
        {
            T result = default(T);
            Exception error = null;
            d.Device.Post(() => { try { result = f(); } catch (Exception e) { error = e; } });
            if (error != null) throw new Exception("on the UI thread", error);
            return result;
        }

        void Ui(Action a) { Ui(() => { a(); return 0; }); }

        static object Named(string name) { return ((FrameworkElement)PhoneApplicationFrame.Current.Content).FindName(name); }
        static C1NumericBox Number { get { return (C1NumericBox)Named("Number"); } }

        /// <summary>Puts the control on the page, so that its template applies.</summary>
        static T Add<T>(T control) where T : UIElement
        {
            ((Panel)Named("LayoutRoot")).Children.Add(control);
            return control;
        }

        [Fact]
        public void NumericBoxOnTheDeviceTakesTypedNumbersHoldsTheMaximumStepsAndFlagsHighValues()
        {
            // The licence check refuses: the evaluation notice comes once for the type as the app starts.
            var s = d.Run("type Number 12.5", "screen");
            Assert.Single(Regex.Matches(s, Regex.Escape("[license] C1NumericBox: no licence found; evaluation version")));
            Assert.Contains("#Text \"12.50\"", s);
            Ui(() => Add(new C1NumericBox()));
            Assert.False(C1.Util.Licensing.LicenseHelper.License(typeof(C1NumericBox), null));
            Assert.DoesNotContain("[license]", d.Run("screen"));
            Assert.Equal(12.5, Ui(() => Number.Value));
            // Past Maximum the value is held at it once the box loses focus; Increase stays there.
            s = d.Run("type Number 150", "tap txtColor", "tap Increase", "screen");
            Assert.Contains("#Text \"100.00\"", s);
            Assert.Contains("#InvalidBorder", s);
            s = d.Run("tap Decrease", "screen");
            Assert.Contains("#txtValue \"value 99\"", s);
            Assert.DoesNotContain("#InvalidBorder", d.Run("type Number 20", "screen"));
            // Read-only: typing or clearing is refused and the buttons are off.
            s = d.Run("type Fixed 12", "type Fixed", "tap txtColor", "screen");
            Assert.Contains("#Fixed \"7\"", s);
            Assert.Contains("#Increase \"+\" (disabled)", s);
        }

        [Fact]
        public void NumericBoxParsesAndFormatsUnderItsCulture()
        {
            Ui(() => { Number.Culture = new CultureInfo("de-DE"); Number.Format = "N2"; Number.Maximum = 1e6; });
            Assert.Contains("#Text \"1.234,50\"", d.Run("type Number 1234,5", "tap txtColor", "screen"));
            Assert.Equal(1234.5, Ui(() => Number.Value));
            // Extra decimals are cut, not rounded; text that is no number leaves the value.
            d.Run("type Number 2,789");
            Assert.Equal(2.78, Ui(() => Number.Value));
            d.Run("type Number x");
            Assert.Equal(2.78, Ui(() => Number.Value));
            // A percent format shows the value times 100 and reads typed text back divided.
            Ui(() => { Number.Culture = CultureInfo.InvariantCulture; Number.Format = "P0"; });
            Assert.Contains("#Text \"278 %\"", d.Run("tap txtColor", "screen"));
            d.Run("type Number 50", "tap txtColor");
            Assert.Equal(0.5, Ui(() => Number.Value));
        }

        [Fact]
        public void NumericBoxRangeModesAndButtonsAtTheBounds()
        {
            // OnLostFocus: a typed value past Maximum stays until the box loses focus, then is clamped;
            // a value set by code is clamped at once, and a lower Maximum leaves the value alone.
            Ui(() => { Number.Maximum = 5; Number.Value = 2; });
            d.Run("type Number 9");
            Assert.Equal(9, Ui(() => Number.Value));
            d.Run("tap txtColor");
            Assert.Equal(5, Ui(() => Number.Value));
            Assert.Equal(5, Ui(() => { Number.Maximum = 3; return Number.Value; }));
            // Immediately: a value out of range is refused, typed or set, and a new Maximum pulls it in.
            Ui(() => { Number.RangeValidationMode = RangeValidationMode.Immediately; Number.Maximum = 8; Number.Value = 4; });
            d.Run("type Number 9");
            Assert.Equal(4, Ui(() => Number.Value));
            Assert.Equal(4, Ui(() => { Number.Value = -1; return Number.Value; }));
            Assert.Equal(3, Ui(() => { Number.Maximum = 3; return Number.Value; }));
            // The buttons step by Increment and stop at the bounds.
            Ui(() => { Number.Increment = 5; Number.Maximum = 6; Number.Value = 1; });
            Assert.Equal(1, Ui(() => { Number._elementDecrease.PerformClick(); return Number.Value; }));
            Assert.Equal(6, Ui(() => { Number._elementIncrease.PerformClick(); return Number.Value; }));
            Assert.Equal(6, Ui(() => { Number._elementIncrease.PerformClick(); return Number.Value; }));
        }

        [Fact]
        public void DatePickerOnTheDeviceEditsTheDateAndTheTimeInItsPopup()
        {
            // MinDate, MaxDate and SelectedDate are strings in the page's XAML.
            Assert.Equal(new DateTime(2000, 1, 1), Ui(() => ((C1DateTimePicker)Named("Picker")).MinDate));
            var s = d.Run("tap DateLabel", "screen");
            Assert.Contains("[popup]", s);
            Assert.Contains("#DateEditor", s);
            Assert.DoesNotContain("#TimeEditor", s);
            Assert.DoesNotContain("[appbar]", s);
            // OK writes the day and keeps the time; Cancel and Back keep the value.
            s = d.Run("select DaysList 14", "tap OK", "screen");
            Assert.Contains("#DateLabel \"03/15/2011\"", s);
            Assert.Contains("#TimeLabel \"14:35\"", s);
            Assert.DoesNotContain("[popup]", s);
            Assert.Contains("#DateLabel \"03/15/2011\"", d.Run("tap DateLabel", "select MonthsList 0", "tap Cancel", "screen"));
            s = d.Run("tap DateLabel", "select YearsList 0", "back", "screen");
            Assert.Contains("#DateLabel \"03/15/2011\"", s);
            Assert.Contains("[appbar] popup", s);
            // Tapping the time opens the time editor; OK writes the time and keeps the day.
            Assert.Contains("#HoursList", d.Run("tap TimeLabel", "screen"));
            s = d.Run("select HoursList 9", "select MinutesList 5", "tap OK", "screen");
            Assert.Contains("#DateLabel \"03/15/2011\"", s);
            Assert.Contains("#TimeLabel \"09:05\"", s);
            // February: 31 then 30 both give the 28th, and the day list follows, so March keeps the 28th.
            Assert.Contains("#DateLabel \"03/28/2011\"", d.Run("tap DateLabel", "select MonthsList 1", "select DaysList 30", "select DaysList 29", "select MonthsList 2", "tap OK", "screen"));
        }

        [Fact]
        public void DatePickerClampsAllowsNullAndFormats()
        {
            var p = (C1DateTimePicker)Named("Picker");
            Ui(() => { p.MinDate = new DateTime(2010, 1, 1); p.MaxDate = new DateTime(2020, 1, 1); p.SelectedDate = new DateTime(1999, 5, 5); });
            Assert.Equal(new DateTime(2010, 1, 1), Ui(() => p.SelectedDate));
            Assert.Equal(new DateTime(2020, 1, 1), Ui(() => { p.SelectedDate = new DateTime(2031, 1, 1); return p.SelectedDate; }));
            // A MaxDate below MinDate is raised to it, and the value follows.
            Assert.Equal(new DateTime(2010, 1, 1), Ui(() => { p.MaxDate = new DateTime(2005, 1, 1); return p.MaxDate; }));
            Assert.Equal(new DateTime(2010, 1, 1), Ui(() => p.SelectedDate));
            // Without AllowNull, no date means today, within the limits; with it, the watermarks show.
            Ui(() => { p.MinDate = DateTime.MinValue; p.MaxDate = DateTime.MaxValue; p.SelectedDate = null; });
            Assert.Equal(DateTime.Today, Ui(() => p.SelectedDate));
            Ui(() => { p.AllowNull = true; p.DateWatermark = "no date"; p.TimeWatermark = "no time"; p.SelectedDate = null; });
            Assert.Contains("#DateLabel \"no date\"", d.Run("screen"));
            Assert.Equal(DateTime.Today, Ui(() => { p.AllowNull = false; return p.SelectedDate; }));
            Ui(() => { p.DateFormat = "yyyy-MM-dd"; p.TimeFormat = "HH.mm"; p.SelectedDate = new DateTime(2011, 3, 5, 7, 8, 9); p.EditMode = C1DateTimePickerEditMode.Date; });
            var s = d.Run("screen");
            Assert.Contains("#DateLabel \"2011-03-05\"", s);
            Assert.DoesNotContain("#TimeLabel", s);
            Ui(() => p.EditMode = C1DateTimePickerEditMode.Time);
            Assert.Contains("#TimeLabel \"07.08\"", d.Run("screen"));
        }

        [Fact]
        public void TimeSelectorListsFollowTheTimeOnTwelveAndTwentyFourHourClocks()
        {
            var us = Ui(() =>
            {
                CultureInfo.CurrentCulture = new CultureInfo("en-US");
                return Add(new C1TimeSelector { SelectedTime = new TimeSpan(15, 40, 0) });
            });
            Assert.Equal(12, Ui(() => us._elementHoursList.ItemsSource.Cast<object>().Count()));
            Assert.Equal(new[] { 3, 40, 1 }, Ui(() => new[] { us._elementHoursList.SelectedIndex, us._elementMinutesList.SelectedIndex, us._elementAMPMList.SelectedIndex }));
            // The lists report their changes once the UI thread is idle: the time is then built from all three.
            Ui(() => { us._elementAMPMList.SelectedIndex = 0; us._elementHoursList.SelectedIndex = 5; });
            Assert.Equal(new TimeSpan(5, 40, 0), Ui(() => us.SelectedTime));
            var h24 = Ui(() =>
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                return Add(new C1TimeSelector { SelectedTime = new TimeSpan(15, 40, 0) });
            });
            Assert.Equal(24, Ui(() => h24._elementHoursList.ItemsSource.Cast<object>().Count()));
            Assert.Equal(Visibility.Collapsed, Ui(() => h24._elementAMPMList.Visibility));
            Assert.Equal(15, Ui(() => h24._elementHoursList.SelectedIndex));
            Ui(() => { h24._elementHoursList.SelectedIndex = 21; h24._elementMinutesList.SelectedIndex = 7; });
            Assert.Equal(new TimeSpan(21, 7, 0), Ui(() => h24.SelectedTime));
            // A culture changed after the template rebuilds the lists when the time next changes.
            Ui(() => { CultureInfo.CurrentCulture = new CultureInfo("de-DE"); us.SelectedTime = new TimeSpan(15, 40, 0); });
            Assert.Equal(new[] { 24, 15 }, Ui(() => new[] { us._elementHoursList.ItemsSource.Cast<object>().Count(), us._elementHoursList.SelectedIndex }));
        }

        [Fact]
        public void PopupOpensOverThePageHidesTrayAndBarAndBackClosesIt()
        {
            var s = d.Run("appbar popup", "screen");
            Assert.Contains("[popup]", s);
            Assert.Contains("\"a popup over the page\"", s);
            Assert.DoesNotContain("[appbar]", s);
            Assert.Contains("#LayoutRoot [12,12 ", s);
            s = d.Run("back", "screen");
            Assert.DoesNotContain("[popup]", s);
            Assert.Contains("#LayoutRoot [12,44 ", s);
            Assert.Contains("[screen] /MainPage.xaml", s);
            Assert.DoesNotContain("[popup]", d.Run("appbar popup", "tap close", "screen"));
            // Closed and opened again within the flip-out, it stays open.
            var sheet = (C1Popup)Named("Sheet");
            d.Run("appbar popup");
            Ui(() => { sheet.IsOpen = false; sheet.IsOpen = true; });
            s = d.Run("screen");
            Assert.DoesNotContain("[error]", s);
            Assert.Contains("\"a popup over the page\"", s);
            // Animation turned off and on again still flips the content.
            Ui(() => { sheet.IsAnimationEnabled = false; sheet.IsAnimationEnabled = true; sheet.IsOpen = false; });
            Assert.Equal(90, Ui(() => ((PlaneProjection)((UIElement)((FrameworkElement)sheet.Content).Parent).Projection).RotationX));
        }

        [Fact]
        public void PopupLeftOpenOnAPageNavigatedAwayFromLetsBackLeaveTheOtherPage()
        {
            var sheet = (C1Popup)Named("Sheet");
            d.Run("appbar popup");
            Ui(() => PhoneApplicationFrame.Current.Navigate(new Uri("/MainPage.xaml", UriKind.Relative)));
            var s = d.Run("back", "screen");
            Assert.Contains("[page] /MainPage.xaml", s);
            Assert.Contains("\"a popup over the page\"", s);
            Assert.Contains("#LayoutRoot [12,44 ", d.Run("back", "screen"));
            // Closed while the frame shows no page.
            Ui(() => { sheet.IsOpen = true; PhoneApplicationFrame.Current.Content = new Grid(); sheet.IsOpen = false; });
        }

        [Fact]
        public void UniformGridMakesEqualCellsFromRowsColumnsAndFirstColumn()
        {
            Assert.Equal(5, Regex.Matches(d.Run("screen"), "TextBlock \"(one|two|three|four|five)\" \\[[\\d.]+,[\\d.]+ 152x60\\]").Count);
            var cells = Ui(() =>
            {
                var grid = new C1UniformGrid { Columns = 3, FirstColumn = 1 };
                for (int i = 0; i < 5; i++) grid.Children.Add(new Border { Visibility = i == 2 ? Visibility.Collapsed : Visibility.Visible });
                grid.Measure(new Size(300, 200));
                grid.Arrange(new Rect(0, 0, 300, 200));
                return grid.Children.Where(c => c.Visibility == Visibility.Visible).Select(c => c.TransformToVisual(grid).Transform(new Point()) + " " + c.RenderSize).ToArray();
            });
            Assert.Equal(new[] { "100,0 100,100", "200,0 100,100", "0,100 100,100", "100,100 100,100" }, cells);
            var square = new C1UniformGrid();
            for (int i = 0; i < 5; i++) square.Children.Add(new Border());
            square.Measure(new Size(90, 90));
            square.Arrange(new Rect(0, 0, 90, 90));
            Assert.Equal(new Size(30, 30), square.Children[4].RenderSize);
            // Fixed Rows and Columns stay when collapsed children are many: 4 rows of 50 for 3 shown of 9.
            var fixedGrid = new C1UniformGrid { Rows = 4, Columns = 2 };
            for (int i = 0; i < 9; i++) fixedGrid.Children.Add(new Border { Visibility = i < 6 ? Visibility.Collapsed : Visibility.Visible });
            fixedGrid.Measure(new Size(100, 200));
            fixedGrid.Arrange(new Rect(0, 0, 100, 200));
            Assert.Equal(new Size(50, 50), fixedGrid.Children[8].RenderSize);
            Assert.Throws<ArgumentException>(() => square.Rows = -1);
            Assert.Throws<ArgumentException>(() => square.FirstColumn = -2);
            Assert.Equal(0, square.Rows);
        }

        [Fact]
        public void ValidationDecoratorStateFollowsValidationState()
        {
            var v = Ui(() => Add(new C1ValidationDecorator()));
            Func<string> state = () => Ui(() => ((VisualStateGroup)VisualStateManager.GetVisualStateGroups(v.TemplateRoot)[0]).CurrentState.Name);
            Assert.Equal("Valid", state());
            foreach (ValidationState s in Enum.GetValues(typeof(ValidationState)).Cast<ValidationState>().Reverse())
            {
                Ui(() => v.ValidationState = s);
                Assert.Equal(s.ToString(), state());
            }
        }

        [Fact]
        public void HslColorRoundTripsAndLightensAndDarkens()
        {
            for (int r = 0; r < 256; r += 51)
                for (int g = 0; g < 256; g += 17)
                    for (int b = 0; b < 256; b += 85)
                    {
                        var c = Color.FromArgb(200, (byte)r, (byte)g, (byte)b);
                        Assert.Equal(c, new C1HslColor(c).ToColor());
                    }
            var red = new C1HslColor(Color.FromArgb(255, 255, 0, 0));
            Assert.Equal(new[] { 0f, 1f, 0.5f }, new[] { red.Hue, red.Saturation, red.Luminance });
            Assert.Equal(0.75f, red.Lighter(50).Luminance, 3);
            Assert.Equal(0.25f, red.Darker(50).Luminance, 3);
            Assert.Equal(Color.FromArgb(255, 255, 128, 128), red.Lighter(50).ToColor());
            Assert.Equal(Color.FromArgb(255, 0, 0, 255), C1HslColor.ToColor(4 / 6f, 1, 0.5f));
        }

        [Fact]
        public void DateConvertersReadXamlStrings()
        {
            var c = new DateTimeTypeConverter();
            var n = new NullableDateTimeConverter();
            Assert.True(c.CanConvertFrom(null, typeof(string)) && n.CanConvertFrom(null, typeof(DateTime)));
            Assert.False(c.CanConvertFrom(null, typeof(int)) || n.CanConvertFrom(null, typeof(int)));
            Assert.Equal(new DateTime(2011, 3, 5, 14, 35, 0), c.ConvertFrom(null, new CultureInfo("de-DE"), "2011-03-05 14:35"));
            Assert.Equal(new DateTime(2011, 3, 5), n.ConvertFrom(null, null, "03/05/2011"));
            Assert.Null(c.ConvertFrom(null, null, ""));
            Assert.Null(n.ConvertFrom(null, null, null));
            Assert.Null(n.ConvertFrom(null, null, ""));
            Assert.Throws<ArgumentNullException>(() => c.ConvertFrom(null, null, null));
            Assert.Throws<FormatException>(() => c.ConvertFrom(null, null, "5th of March"));
            Assert.Throws<FormatException>(() => n.ConvertFrom(null, null, "2011-13-05"));
            Assert.Equal("03/05/2011", c.ConvertTo(null, null, new DateTime(2011, 3, 5), typeof(string)));
            Assert.Equal("", c.ConvertTo(null, null, null, typeof(string)));
        }
    }
}
