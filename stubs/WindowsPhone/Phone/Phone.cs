// Stand-in for Microsoft.Phone's frame, pages, navigation, system tray, application bar and
// application service (Microsoft.Phone.Controls, Microsoft.Phone.Shell, System.Windows.Navigation).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;
using WindowsPhone.Host;

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back, Forward, Refresh, Reset }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri, NavigationMode mode) { Content = content; Uri = uri; NavigationMode = mode; }
        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
        /// <summary>
        /// This stub fixes the value at true; on the phone it is false when the navigation comes
        /// from or goes to outside the app.
        /// </summary>
        public bool IsNavigationInitiator { get { return true; } }
    }

    public class NavigatingCancelEventArgs : CancelEventArgs
    {
        public NavigatingCancelEventArgs(Uri uri, NavigationMode mode) { Uri = uri; NavigationMode = mode; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
        /// <summary>
        /// This stub fixes the value at true, and NavigateNow honours Cancel in every mode; on the
        /// phone some navigations, such as leaving the app, cannot be cancelled and report false
        /// here.
        /// </summary>
        public bool IsCancelable { get { return true; } }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Uri uri, Exception ex) { Uri = uri; Exception = ex; }
        public Uri Uri { get; private set; }
        public Exception Exception { get; private set; }
        public bool Handled { get; set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public class JournalEntry
    {
        public Uri Source { get; internal set; }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> query) { QueryString = query; }
        public IDictionary<string, string> QueryString { get; private set; }
    }

    public sealed class NavigationService
    {
        readonly Microsoft.Phone.Controls.PhoneApplicationFrame _frame;
        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame) { _frame = frame; }
        public bool Navigate(Uri source) { return _frame.Navigate(source); }
        public void GoBack() { _frame.GoBack(); }
        public bool CanGoBack { get { return _frame.CanGoBack; } }
        public Uri CurrentSource { get { return _frame.CurrentSource; } }
        public Uri Source { get { return _frame.Source; } }
        public IEnumerable<JournalEntry> BackStack { get { return _frame.BackStack; } }
        public JournalEntry RemoveBackEntry() { return _frame.RemoveBackEntry(); }
    }
}

namespace Microsoft.Phone.Controls
{
    public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }
    public enum PageOrientation { None = 0, Portrait = 1, Landscape = 2, PortraitUp = 5, PortraitDown = 9, LandscapeLeft = 18, LandscapeRight = 34 }

    public class OrientationChangedEventArgs : EventArgs
    {
        public PageOrientation Orientation { get; internal set; }
    }

    public class ObscuredEventArgs : EventArgs { public bool IsLocked { get; internal set; } }

    public partial class PhoneApplicationFrame : ContentControl
    {
        readonly Stack<KeyValuePair<Uri, PhoneApplicationPage>> _back = new Stack<KeyValuePair<Uri, PhoneApplicationPage>>();
        readonly NavigationService _service;

        public PhoneApplicationFrame() { _service = new NavigationService(this); Current = this; }

        /// <summary>The app's frame; the device shows its page.</summary>
        internal static PhoneApplicationFrame Current;

        public event NavigatedEventHandler Navigated;
        public event NavigatingCancelEventHandler Navigating;
        public event NavigationFailedEventHandler NavigationFailed;
        public event EventHandler<ObscuredEventArgs> Obscured;
        public event EventHandler Unobscured;
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        public Uri CurrentSource { get; private set; }
        public Uri Source { get { return CurrentSource; } set { Navigate(value); } }
        public bool CanGoBack { get { return _back.Count > 0; } }
        public IEnumerable<JournalEntry> BackStack { get { return _back.Select(b => new JournalEntry { Source = b.Key }).ToList(); } }
        /// <summary>
        /// This stub always gives PortraitUp, whatever the page's Orientation or
        /// SupportedOrientations; the phone reports the device's actual orientation.
        /// </summary>
        public PageOrientation Orientation { get { return PageOrientation.PortraitUp; } }

        public JournalEntry RemoveBackEntry()
        {
            if (_back.Count == 0) return null;
            return new JournalEntry { Source = _back.Pop().Key };
        }

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() => NavigateNow(source, NavigationMode.New, null));
            return true;
        }

        public void GoBack()
        {
            if (_back.Count == 0) throw new InvalidOperationException("Cannot go back");
            Dispatcher.BeginInvoke(() =>
            {
                if (_back.Count == 0) return;
                var entry = _back.Peek();
                if (NavigateNow(entry.Key, NavigationMode.Back, entry.Value)) _back.Pop();
            });
        }

        bool NavigateNow(Uri uri, NavigationMode mode, PhoneApplicationPage page)
        {
            var navigating = new NavigatingCancelEventArgs(uri, mode);
            if (Navigating != null) Navigating(this, navigating);
            var old = Content as PhoneApplicationPage;
            if (old != null) old.RaiseNavigatingFrom(navigating);
            if (navigating.Cancel) return false;
            var s = uri.OriginalString;
            int q = s.IndexOf('?');
            var path = q < 0 ? s : s.Substring(0, q);
            try
            {
                if (page == null) page = CreatePage(path);
            }
            catch (Exception ex)
            {
                var failed = new NavigationFailedEventArgs(uri, ex);
                if (NavigationFailed != null) NavigationFailed(this, failed);
                PhoneHost.Print("[error] navigation to " + uri + " failed: " + (ex.InnerException ?? ex).Message);
                return false;
            }
            var query = new Dictionary<string, string>();
            if (q >= 0)
                foreach (var pair in s.Substring(q + 1).Split('&').Where(p => p.Length > 0))
                {
                    int eq = pair.IndexOf('=');
                    query[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            page.NavigationContext = new System.Windows.Navigation.NavigationContext(query);
            page.NavigationService = _service;
            var e = new NavigationEventArgs(page, uri, mode);
            if (old != null)
            {
                if (mode == NavigationMode.New) _back.Push(new KeyValuePair<Uri, PhoneApplicationPage>(CurrentSource, old));
                old.RaiseNavigatedFrom(e);
            }
            CurrentSource = uri;
            Content = page;
            PhoneHost.Print("[page] " + path);
            if (Navigated != null) Navigated(this, e);
            page.RaiseNavigatedTo(e);
            LayoutPage();
            if (IsLoaded) page.RaiseLoaded(); else RaiseLoaded();
            return true;
        }

        /// <summary>Lays the page out at 480 x 800, less 32 for a visible tray and 72 for a visible bar.</summary>
        internal void LayoutPage()
        {
            var page = Content as PhoneApplicationPage;
            if (page == null) return;
            // The tray's Opacity is not read here, so the page always loses 32 pixels when the
            // tray is visible; on the phone a tray with opacity below 1 overlays the page instead
            // of taking space.
            double tray = SystemTray.GetIsVisible(page) ? 32 : 0;
            // The bar's Opacity is likewise ignored; on the phone a bar with opacity below 1
            // overlays the page rather than shrinking it.
            double bar = page.ApplicationBar != null && page.ApplicationBar.IsVisible ? 72 : 0;
            var size = new Size(480, 800 - tray - bar);
            page.Measure(size);
            page.Arrange(new Rect(0, tray, size.Width, size.Height));
            lock (System.Windows.Controls.Primitives.Popup.Open)
                foreach (var p in System.Windows.Controls.Primitives.Popup.Open.ToList()) p.LayoutOnScreen(new Size(480, 800));
        }

        /// <summary>Finds the page class whose markup is at the path in the app's assembly.</summary>
        static PhoneApplicationPage CreatePage(string path)
        {
            var asm = Application.Current.GetType().Assembly;
            var rel = path.TrimStart('/');
            using (var s = XamlLoader.OpenResource(new Uri("/" + asm.GetName().Name + ";component/" + rel, UriKind.Relative)))
            {
                if (s == null) throw new InvalidOperationException("No page " + path);
                var cls = (string)System.Xml.Linq.XDocument.Load(s).Root.Attribute(XamlLoader.X + "Class");
                var type = asm.GetType(cls, true);
                try { return (PhoneApplicationPage)Activator.CreateInstance(type); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
            }
        }

        /// <summary>The hardware Back key: the page may cancel it, else the frame goes back or the app closes.</summary>
        internal bool BackKey()
        {
            var page = Content as PhoneApplicationPage;
            var e = new CancelEventArgs();
            if (BackKeyPress != null) BackKeyPress(this, e);
            if (!e.Cancel && page != null) page.RaiseBackKeyPress(e);
            if (e.Cancel) return true;
            if (!CanGoBack) return false;
            GoBack();
            return true;
        }
    }

    [ContentProperty("Content")]
    public class PhoneApplicationPage : UserControl
    {
        public static readonly DependencyProperty ApplicationBarProperty = DependencyProperty.Register("ApplicationBar", typeof(IApplicationBar), typeof(PhoneApplicationPage), null);
        public static readonly DependencyProperty SupportedOrientationsProperty = DependencyProperty.Register("SupportedOrientations", typeof(SupportedPageOrientation), typeof(PhoneApplicationPage), new PropertyMetadata(SupportedPageOrientation.Portrait));
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(PageOrientation), typeof(PhoneApplicationPage), new PropertyMetadata(PageOrientation.Portrait));
        readonly Dictionary<string, object> _state = new Dictionary<string, object>();

        public IApplicationBar ApplicationBar { get { return (IApplicationBar)GetValue(ApplicationBarProperty); } set { SetValue(ApplicationBarProperty, value); } }
        public SupportedPageOrientation SupportedOrientations { get { return (SupportedPageOrientation)GetValue(SupportedOrientationsProperty); } set { SetValue(SupportedOrientationsProperty, value); } }
        public PageOrientation Orientation { get { return (PageOrientation)GetValue(OrientationProperty); } set { SetValue(OrientationProperty, value); } }
        public System.Windows.Navigation.NavigationService NavigationService { get; internal set; }
        public System.Windows.Navigation.NavigationContext NavigationContext { get; internal set; }
        /// <summary>
        /// This stub returns a plain dictionary that can be used at any time; on the phone State
        /// throws if used outside OnNavigatedTo and OnNavigatedFrom.
        /// </summary>
        public IDictionary<string, object> State { get { return _state; } }

        public event EventHandler<CancelEventArgs> BackKeyPress;
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }
        protected virtual void OnBackKeyPress(CancelEventArgs e) { }
        protected virtual void OnOrientationChanged(OrientationChangedEventArgs e) { }

        internal void RaiseNavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void RaiseNavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal void RaiseNavigatingFrom(NavigatingCancelEventArgs e) { OnNavigatingFrom(e); }
        internal void RaiseBackKeyPress(CancelEventArgs e)
        {
            if (BackKeyPress != null) BackKeyPress(this, e);
            OnBackKeyPress(e);
        }
    }

    /// <summary>The toolkit's frame with page transitions; transitions are not shown.</summary>
    public class TransitionFrame : PhoneApplicationFrame { }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }
    public enum ApplicationBarMode { Default, Minimized }

    public class LaunchingEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { public bool IsApplicationInstancePreserved { get; internal set; } }
    public class DeactivatedEventArgs : EventArgs { }

    public class PhoneApplicationService : IApplicationService
    {
        readonly Dictionary<string, object> _state = new Dictionary<string, object>();
        public PhoneApplicationService() { Current = this; }
        public static PhoneApplicationService Current { get; private set; }
        /// <summary>
        /// This stub keeps State only in memory and never serializes it; the phone serializes it
        /// when the app is deactivated, so values there must be serializable.
        /// </summary>
        public IDictionary<string, object> State { get { return _state; } }
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
        public IdleDetectionMode ApplicationIdleDetectionMode { get; set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        /// <summary>
        /// StartService and StopService do nothing in this stub. The class raises only Launching
        /// and Closing, through the internal methods below, and it has no code that raises
        /// Activated or Deactivated, which the phone raises on resume and switch-away.
        /// </summary>
        public void StartService(ApplicationServiceContext context) { }
        public void StopService() { }
        internal void RaiseLaunching() { if (Launching != null) Launching(this, new LaunchingEventArgs()); }
        internal void RaiseClosing() { if (Closing != null) Closing(this, new ClosingEventArgs()); }
    }

    public class ProgressIndicator : DependencyObject
    {
        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register("IsVisible", typeof(bool), typeof(ProgressIndicator), null);
        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register("IsIndeterminate", typeof(bool), typeof(ProgressIndicator), null);
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(ProgressIndicator), null);
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ProgressIndicator), null);
        public bool IsVisible { get { return (bool)GetValue(IsVisibleProperty); } set { SetValue(IsVisibleProperty, value); } }
        public bool IsIndeterminate { get { return (bool)GetValue(IsIndeterminateProperty); } set { SetValue(IsIndeterminateProperty, value); } }
        public double Value { get { return (double)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
    }

    public static class SystemTray
    {
        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(SystemTray), new PropertyMetadata(true));
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.RegisterAttached("Opacity", typeof(double), typeof(SystemTray), new PropertyMetadata(1.0));
        public static readonly DependencyProperty ProgressIndicatorProperty = DependencyProperty.RegisterAttached("ProgressIndicator", typeof(ProgressIndicator), typeof(SystemTray), null);

        public static bool GetIsVisible(DependencyObject element) { return (bool)element.GetValue(IsVisibleProperty); }
        public static void SetIsVisible(DependencyObject element, bool isVisible) { element.SetValue(IsVisibleProperty, isVisible); }
        public static double GetOpacity(DependencyObject element) { return (double)element.GetValue(OpacityProperty); }
        public static void SetOpacity(DependencyObject element, double opacity) { element.SetValue(OpacityProperty, opacity); }
        public static ProgressIndicator GetProgressIndicator(DependencyObject element) { return (ProgressIndicator)element.GetValue(ProgressIndicatorProperty); }
        public static void SetProgressIndicator(DependencyObject element, ProgressIndicator progressIndicator) { element.SetValue(ProgressIndicatorProperty, progressIndicator); }

        static DependencyObject Page { get { var f = Microsoft.Phone.Controls.PhoneApplicationFrame.Current; return f == null ? null : f.Content as DependencyObject; } }

        /// <summary>The tray of the page shown now.</summary>
        public static bool IsVisible
        {
            get { return Page == null || GetIsVisible(Page); }
            set { if (Page != null) SetIsVisible(Page, value); }
        }

        public static ProgressIndicator ProgressIndicator
        {
            get { return Page == null ? null : GetProgressIndicator(Page); }
            set { if (Page != null) SetProgressIndicator(Page, value); }
        }
    }

    public interface IApplicationBarMenuItem
    {
        string Text { get; set; }
        bool IsEnabled { get; set; }
        event EventHandler Click;
    }

    public interface IApplicationBarIconButton : IApplicationBarMenuItem
    {
        Uri IconUri { get; set; }
    }

    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
        bool IsMenuEnabled { get; set; }
        double Opacity { get; set; }
        IList Buttons { get; }
        IList MenuItems { get; }
        ApplicationBarMode Mode { get; set; }
    }

    public class ApplicationBarMenuItem : IApplicationBarMenuItem
    {
        public ApplicationBarMenuItem() { IsEnabled = true; }
        public ApplicationBarMenuItem(string text) : this() { Text = text; }
        public string Text { get; set; }
        public bool IsEnabled { get; set; }
        public event EventHandler Click;
        internal void PerformClick() { if (IsEnabled && Click != null) Click(this, EventArgs.Empty); }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem, IApplicationBarIconButton
    {
        public ApplicationBarIconButton() { }
        public ApplicationBarIconButton(Uri iconUri) { IconUri = iconUri; }
        public Uri IconUri { get; set; }
    }

    [ContentProperty("Buttons")]
    public class ApplicationBar : IApplicationBar
    {
        readonly ArrayList _buttons = new ArrayList();
        readonly ArrayList _menuItems = new ArrayList();
        public ApplicationBar() { IsVisible = true; IsMenuEnabled = true; Opacity = 1; }
        public bool IsVisible { get; set; }
        public bool IsMenuEnabled { get; set; }
        public double Opacity { get; set; }
        /// <summary>
        /// This stub's list takes any number of items of any type; the phone's bar allows at most
        /// four icon buttons.
        /// </summary>
        public IList Buttons { get { return _buttons; } }
        public IList MenuItems { get { return _menuItems; } }
        public ApplicationBarMode Mode { get; set; }
        public System.Windows.Media.Color BackgroundColor { get; set; }
        public System.Windows.Media.Color ForegroundColor { get; set; }
        /// <summary>
        /// This stub never raises StateChanged; the phone raises it when the bar's menu opens or
        /// closes.
        /// </summary>
        public event EventHandler<ApplicationBarStateChangedEventArgs> StateChanged;
    }

    public class ApplicationBarStateChangedEventArgs : EventArgs { public bool IsMenuVisible { get; internal set; } }
}
