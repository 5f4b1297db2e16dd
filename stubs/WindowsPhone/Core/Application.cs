// Stand-in for Silverlight's Application, Deployment and the UI thread's Dispatcher
// (System.Windows, System.Windows.Threading): one UI thread with a queue that the device runs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Markup;
using System.Windows.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        int _busy;
        internal Thread Thread;
        internal Action<Exception> OnError;

        public bool CheckAccess() { return Thread.CurrentThread == Thread; }

        public DispatcherOperation BeginInvoke(Action a)
        {
            Interlocked.Increment(ref _busy);
            _queue.Add(a);
            return new DispatcherOperation();
        }

        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            return BeginInvoke(() => d.DynamicInvoke(args));
        }

        /// <summary>Runs at once on the UI thread, else queues.</summary>
        internal void Run(Action a)
        {
            if (CheckAccess()) a(); else BeginInvoke(a);
        }

        /// <summary>True while nothing is queued or running.</summary>
        internal bool IsIdle { get { return Volatile.Read(ref _busy) == 0; } }

        /// <summary>The UI thread's loop: runs queued work until the queue is completed.</summary>
        internal void Loop()
        {
            Thread = Thread.CurrentThread;
            foreach (var a in _queue.GetConsumingEnumerable())
            {
                try { a(); }
                catch (Exception ex) { if (OnError != null) OnError(ex); }
                finally { Interlocked.Decrement(ref _busy); }
            }
        }

        internal void Stop() { _queue.CompleteAdding(); }
    }

    public class DispatcherOperation { }

    public class DispatcherTimer
    {
        Timer _timer;
        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get { return _timer != null; } }
        public event EventHandler Tick;
        public void Start()
        {
            Stop();
            var d = Deployment.Current.Dispatcher;
            _timer = new Timer(_ => d.BeginInvoke(() => { if (_timer != null && Tick != null) Tick(this, EventArgs.Empty); }), null, Interval, Interval);
        }
        public void Stop()
        {
            if (_timer != null) _timer.Dispose();
            _timer = null;
        }
    }
}

namespace System.Windows
{
    public class Deployment : DependencyObject
    {
        static Deployment _current = new Deployment();
        readonly Dispatcher _dispatcher = new Dispatcher();
        public static Deployment Current { get { return _current; } }
        public new Dispatcher Dispatcher { get { return _dispatcher; } }
        /// <summary>The device starts each app on a fresh deployment.</summary>
        internal static void Reset() { _current = new Deployment(); }
    }

    public class StartupEventArgs : EventArgs { }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex) { ExceptionObject = ex; }
        public Exception ExceptionObject { get; private set; }
        public bool Handled { get; set; }
    }

    public class SilverlightHostSettings
    {
        public bool EnableFrameRateCounter { get; set; }
    }

    public class SilverlightHost
    {
        readonly SilverlightHostSettings _settings = new SilverlightHostSettings();
        public SilverlightHostSettings Settings { get { return _settings; } }
    }

    public interface IApplicationService
    {
        void StartService(ApplicationServiceContext context);
        void StopService();
    }

    public class ApplicationServiceContext { }

    public class Application
    {
        static Application _current;
        readonly List<object> _lifetimeObjects = new List<object>();
        UIElement _rootVisual;

        public Application()
        {
            _current = this;
            Resources = new ResourceDictionary();
            Host = new SilverlightHost();
        }

        public static Application Current { get { return _current; } }
        public ResourceDictionary Resources { get; set; }
        public SilverlightHost Host { get; private set; }
        public List<object> ApplicationLifetimeObjects { get { return _lifetimeObjects; } }
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        public event StartupEventHandler Startup;
        public event EventHandler Exit;

        public UIElement RootVisual
        {
            get { return _rootVisual; }
            // The root visual can be set any number of times here, whereas Silverlight lets it be
            // set only once.
            set { _rootVisual = value; }
        }

        internal bool RaiseUnhandled(Exception ex)
        {
            var h = UnhandledException;
            if (h == null) return false;
            var e = new ApplicationUnhandledExceptionEventArgs(ex);
            h(this, e);
            return e.Handled;
        }

        internal void RaiseExit()
        {
            if (Exit != null) Exit(this, EventArgs.Empty);
            System.IO.IsolatedStorage.IsolatedStorageSettings.SaveLoaded();
        }

        /// <summary>Builds the embedded XAML named by the uri onto the given object.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.LoadComponent(component, resourceLocator);
        }

        public static Resources.StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            var s = XamlLoader.OpenResource(uriResource);
            return s == null ? null : new Resources.StreamResourceInfo(s, null);
        }
    }

    public delegate void StartupEventHandler(object sender, StartupEventArgs e);
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(IO.Stream stream, string contentType) { Stream = stream; ContentType = contentType; }
        public IO.Stream Stream { get; private set; }
        public string ContentType { get; private set; }
    }
}
