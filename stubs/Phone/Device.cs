// Stand-in for the phone itself: installs an app assembly, starts it as the phone does (App,
// Launching, the manifest's start page, Loaded), takes the user's touches as typed commands and
// prints what the screen and the system show.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WindowsPhone.Host;

namespace WindowsPhone.Device
{
    public class Device : IDisposable
    {
        readonly Assembly _app;
        Thread _ui;
        Dispatcher _dispatcher;
        // Back on the first page closes the app once the command is done, before the next one is read.
        bool _closing;
        static int _httpPending;

        static Device()
        {
            // The phone runs an app's background work at once; with the pool's few threads up front, work that blocks
            // waiting for other work (a worker waiting for its request stream) would wait for the pool to grow.
            int workers, ports;
            ThreadPool.GetMinThreads(out workers, out ports);
            ThreadPool.SetMinThreads(Math.Max(workers, 32), Math.Max(ports, 32));
            // Requests the app starts over HTTP are counted, so that `wait` outlasts them.
            DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(l =>
            {
                if (l.Name == "HttpHandlerDiagnosticListener")
                    l.Subscribe(new Observer<KeyValuePair<string, object>>(kv =>
                    {
                        if (kv.Key.EndsWith("HttpRequestOut.Start")) Interlocked.Increment(ref _httpPending);
                        else if (kv.Key.EndsWith("HttpRequestOut.Stop")) Interlocked.Decrement(ref _httpPending);
                    }), (name, a, b) => name.StartsWith("System.Net.Http.HttpRequestOut"));
            }));
        }

        /// <summary>Installs the app: its store is a folder of its name under the data folder.</summary>
        public Device(Assembly app, string dataFolder = null, TextWriter output = null)
        {
            _app = app;
            if (dataFolder != null) PhoneHost.DataFolder = dataFolder;
            if (output != null) PhoneHost.Out = output;
            PhoneHost.AppName = app.GetName().Name;
        }

        public bool IsRunning { get { return _ui != null; } }

        /// <summary>Starts the app on the start page its manifest names, with an optional query such as ?token=1.</summary>
        public void Start(string query = "")
        {
            if (IsRunning) Quit();
            Deployment.Reset();
            IsolatedStorageSettingsReset();
            FocusManager.Reset();
            lock (Popup.Open) Popup.Open.Clear();
            PhoneApplicationFrame.Current = null;
            _dispatcher = Deployment.Current.Dispatcher;
            _dispatcher.OnError = ex =>
            {
                if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                var app = Application.Current;
                if (app == null || !app.RaiseUnhandled(ex)) PhoneHost.Print("[error] " + ex.GetType().Name + ": " + ex.Message);
            };
            _ui = new Thread(_dispatcher.Loop) { IsBackground = true, Name = "UI" };
            _ui.Start();
            var page = StartPage();
            Post(() =>
            {
                var appType = _app.GetTypes().First(t => typeof(Application).IsAssignableFrom(t));
                Activator.CreateInstance(appType);
                foreach (var service in Application.Current.ApplicationLifetimeObjects.OfType<PhoneApplicationService>()) service.RaiseLaunching();
                var frame = PhoneApplicationFrame.Current ?? new PhoneApplicationFrame();
                frame.Navigate(new Uri("/" + page + query, UriKind.Relative));
            });
        }

        static void IsolatedStorageSettingsReset()
        {
            typeof(System.IO.IsolatedStorage.IsolatedStorageSettings).GetMethod("Reset", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        string StartPage()
        {
            using (var s = _app.GetManifestResourceStream("WMAppManifest.xml"))
            {
                if (s == null) throw new InvalidOperationException("The app has no WMAppManifest.xml");
                var task = XDocument.Load(s).Descendants().First(e => e.Name.LocalName == "DefaultTask");
                return ((string)task.Attribute("NavigationPage")).TrimStart('/');
            }
        }

        /// <summary>Closes the app: Closing, then its UI thread stops.</summary>
        public void Quit()
        {
            if (!IsRunning) return;
            // Closing the app takes down a message box or chooser it left open.
            PhoneHost.Answer("none");
            Microsoft.Phone.Tasks.PhotoChooserTask.Answer(null);
            Post(() =>
            {
                var app = Application.Current;
                if (app == null) return;
                foreach (var service in app.ApplicationLifetimeObjects.OfType<PhoneApplicationService>()) service.RaiseClosing();
                app.RaiseExit();
            });
            PhoneHost.Print("[app] closed");
            _dispatcher.Stop();
            _ui.Join(5000);
            _ui = null;
            _closing = false;
        }

        public void Dispose() { Quit(); }

        /// <summary>Runs the work on the UI thread and waits until the app is idle or asks the user.</summary>
        public void Post(Action action)
        {
            _dispatcher.BeginInvoke(action);
            WaitIdle(TimeSpan.FromSeconds(20), false);
            if (!PhoneHost.IsAsking && !PhotoPending)
            {
                _dispatcher.BeginInvoke(() => { if (PhoneApplicationFrame.Current != null) PhoneApplicationFrame.Current.LayoutPage(); });
                WaitIdle(TimeSpan.FromSeconds(5), false);
            }
        }

        static bool PhotoPending { get { return Microsoft.Phone.Tasks.PhotoChooserTask.IsWaiting; } }

        /// <summary>Waits until the dispatcher is empty (and, for `wait`, no request is pending), bounded.</summary>
        public void WaitIdle(TimeSpan limit, bool requests)
        {
            var sw = Stopwatch.StartNew();
            int quiet = 0;
            while (sw.Elapsed < limit)
            {
                if (PhoneHost.IsAsking || PhotoPending) return;
                bool idle = _dispatcher.IsIdle && (!requests || Volatile.Read(ref _httpPending) <= 0);
                quiet = idle ? quiet + 1 : 0;
                if (quiet >= (requests ? 20 : 3)) return;
                Thread.Sleep(10);
            }
        }

        /// <summary>Reads commands until the input ends or `quit`.</summary>
        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim() == "quit") { Quit(); return; }
                Execute(line);
            }
        }

        /// <summary>Carries out one typed command, as design.md lists them.</summary>
        public void Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            int sp = line.IndexOf(' ');
            var cmd = sp < 0 ? line : line.Substring(0, sp);
            var rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "answer":
                    if (!PhoneHost.Answer(rest)) PhoneHost.Print("[error] no message box is open");
                    else Thread.Sleep(20);
                    WaitIdle(TimeSpan.FromSeconds(20), false);
                    return;
                case "photo":
                    if (!Microsoft.Phone.Tasks.PhotoChooserTask.Answer(rest == "cancel" ? null : Path.GetFullPath(rest))) PhoneHost.Print("[error] no photo chooser is open");
                    WaitIdle(TimeSpan.FromSeconds(20), false);
                    return;
                case "share":
                    var token = Microsoft.Xna.Framework.Media.MediaLibrary.Share(Path.GetFullPath(rest));
                    Quit();
                    Start("?token=" + Uri.EscapeDataString(token));
                    return;
                case "wait":
                    WaitIdle(TimeSpan.FromSeconds(60), true);
                    Post(() => { });
                    return;
                case "quit":
                    Quit();
                    return;
            }
            if (!IsRunning) { PhoneHost.Print("[error] the app is not running"); return; }
            Post(() => Do(cmd, rest));
            if (_closing) Quit();
        }

        void Do(string cmd, string rest)
        {
            var frame = PhoneApplicationFrame.Current;
            if (frame != null) frame.LayoutPage();
            var page = frame == null ? null : frame.Content as PhoneApplicationPage;
            string[] words = rest.Split(' ');
            switch (cmd)
            {
                case "screen": Screen.Print(page); break;
                case "tap": Tap(Find(rest)); break;
                case "type":
                    {
                        var target = Find(words[0]);
                        if (target != null) Type(target, rest.Substring(words[0].Length).TrimStart(' '));
                        break;
                    }
                case "appbar": AppBar(page, rest); break;
                case "select":
                    {
                        var list = Find(words[0]) as Selector;
                        if (list == null) PhoneHost.Print("[error] no list " + words[0]);
                        else list.SelectedIndex = int.Parse(words[1]);
                        break;
                    }
                case "hold":
                    {
                        var list = Find(words[0]) as ItemsControl;
                        if (list == null) { PhoneHost.Print("[error] no list " + words[0]); break; }
                        var container = list.ItemContainerGenerator.ContainerFromIndex(int.Parse(words[1])) as FrameworkElement;
                        if (container == null) { PhoneHost.Print("[error] no item " + words[1]); break; }
                        Hold(container, string.Join(" ", words.Skip(2)));
                        break;
                    }
                case "drag":
                    {
                        var target = Find(words[0]);
                        if (target != null) Drag(target, double.Parse(words[1], CultureInfo.InvariantCulture), double.Parse(words[2], CultureInfo.InvariantCulture));
                        break;
                    }
                case "back":
                    if (ContextMenuSupport.CloseOpen()) break;
                    if (frame == null || !frame.BackKey()) _closing = true;
                    break;
                default: PhoneHost.Print("[error] unknown command " + cmd); break;
            }
        }

        /// <summary>The element on screen with that x:Name, or the button, link or menu item with that text.</summary>
        static FrameworkElement Find(string target)
        {
            var roots = Screen.Roots().ToList();
            var all = roots.SelectMany(r => Screen.Visible(r)).ToList();
            var found = all.FirstOrDefault(e => e.Name == target)
                ?? all.OfType<ButtonBase>().FirstOrDefault(b => Screen.Text(b) == target)
                ?? all.FirstOrDefault(e => Screen.Text(e) == target);
            if (found == null) PhoneHost.Print("[error] nothing on screen is " + target);
            return found;
        }

        static bool HitTestVisible(UIElement e)
        {
            for (; e != null; e = e.VisualParent) if (!e.IsHitTestVisible) return false;
            return true;
        }

        static void Tap(FrameworkElement target)
        {
            if (target == null) return;
            if (!HitTestVisible(target)) { PhoneHost.Print("[error] " + (target.Name ?? Screen.Text(target)) + " does not take touches now"); return; }
            var control = target as Control;
            FocusManager.SetFocus(control != null && control.IsEnabled && control.IsTabStop ? control : null);
            var e = new GestureEventArgs { OriginalSource = target };
            target.RaiseMouseDown(new MouseButtonEventArgs { OriginalSource = target });
            target.RaiseMouseUp(new MouseButtonEventArgs { OriginalSource = target });
            for (UIElement u = target; u != null && !e.Handled; u = u.VisualParent) u.RaiseTap(e);
            for (UIElement u = target; u != null; u = u.VisualParent)
                if (u is ButtonBase) { ((ButtonBase)u).PerformClick(); break; }
        }

        static void Type(FrameworkElement target, string text)
        {
            var box = target as TextBox ?? Screen.Descendants(target).OfType<TextBox>().FirstOrDefault();
            if (box == null) { PhoneHost.Print("[error] " + target.Name + " takes no text"); return; }
            FocusManager.SetFocus(box);
            box.SelectAll();
            // Typing nothing clears the box, as deleting its text would.
            if (text.Length == 0 && !box.IsReadOnly) box.SelectedText = "";
            foreach (var c in text)
            {
                var down = new KeyEventArgs(KeyOf(c), c) { OriginalSource = box };
                for (UIElement u = box; u != null && !down.Handled; u = u.VisualParent) u.RaiseKeyDown(down);
                if (!down.Handled) box.TypeChar(c);
                var up = new KeyEventArgs(KeyOf(c), c) { OriginalSource = box };
                for (UIElement u = box; u != null && !up.Handled; u = u.VisualParent) u.RaiseKeyUp(up);
            }
        }

        static Key KeyOf(char c)
        {
            if (c >= '0' && c <= '9') return Key.D0 + (c - '0');
            if (char.IsLetter(c)) { var u = char.ToUpperInvariant(c); return u >= 'A' && u <= 'Z' ? Key.A + (u - 'A') : Key.Unknown; }
            if (c == ' ') return Key.Space;
            if (c == '-') return Key.Subtract;
            if (c == '.' || c == ',') return Key.Decimal;
            return Key.Unknown;
        }

        static void AppBar(PhoneApplicationPage page, string text)
        {
            var bar = page == null ? null : page.ApplicationBar;
            if (bar == null || !bar.IsVisible) { PhoneHost.Print("[error] no application bar"); return; }
            var item = bar.Buttons.OfType<ApplicationBarMenuItem>().Concat(bar.IsMenuEnabled ? bar.MenuItems.OfType<ApplicationBarMenuItem>() : Enumerable.Empty<ApplicationBarMenuItem>())
                .FirstOrDefault(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase));
            if (item == null) PhoneHost.Print("[error] the application bar has no " + text);
            else if (!item.IsEnabled) PhoneHost.Print("[error] " + text + " is disabled");
            else item.PerformClick();
        }

        static void Hold(FrameworkElement container, string text)
        {
            if (!ContextMenuSupport.Hold(container, text)) PhoneHost.Print("[error] no menu item " + text);
        }

        static void Drag(FrameworkElement target, double dx, double dy)
        {
            // The whole translation arrives as one delta, both cumulative and per step, with scale
            // 1, whereas a finger moving on the phone reports a series of deltas.
            var translation = new ManipulationDelta { Translation = new Point(dx, dy), Scale = new Point(1, 1) };
            target.RaiseManipulationStarted(new ManipulationStartedEventArgs { OriginalSource = target, ManipulationContainer = target });
            target.RaiseManipulationDelta(new ManipulationDeltaEventArgs { OriginalSource = target, ManipulationContainer = target, CumulativeManipulation = translation, DeltaManipulation = translation });
            target.RaiseManipulationCompleted(new ManipulationCompletedEventArgs { OriginalSource = target, TotalManipulation = translation });
        }

        sealed class Observer<T> : IObserver<T>
        {
            readonly Action<T> _next;
            public Observer(Action<T> next) { _next = next; }
            public void OnCompleted() { }
            public void OnError(Exception error) { }
            public void OnNext(T value) { _next(value); }
        }
    }
}
