// Stand-in for the phone's system services: launchers (Microsoft.Phone.Tasks), message boxes
// (System.Windows.MessageBox, XNA's Guide), the Marketplace licence (always trial: the store,
// unpaid).
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WindowsPhone.Host;

namespace Microsoft.Phone.Tasks
{
    public enum TaskResult { None, OK, Cancel }
    public enum MarketplaceContentType { Applications = 1, Music = 2 }

    public class TaskEventArgs : EventArgs
    {
        public TaskEventArgs() { }
        public TaskEventArgs(TaskResult taskResult) { TaskResult = taskResult; }
        public TaskResult TaskResult { get; set; }
        public Exception Error { get; set; }
    }

    /// <summary>A launcher: showing it prints one [task] line with the fields set.</summary>
    public abstract class Launcher
    {
        public void Show()
        {
            var fields = GetType().GetProperties().Where(p => p.GetValue(this) != null).Select(p => p.Name + "=" + p.GetValue(this));
            PhoneHost.Print("[task] " + GetType().Name + (fields.Any() ? " " + string.Join(" ", fields) : ""));
        }
    }

    public class MarketplaceDetailTask : Launcher
    {
        public string ContentIdentifier { get; set; }
        public MarketplaceContentType ContentType { get; set; }
    }

    public class MarketplaceReviewTask : Launcher { }

    public class MarketplaceSearchTask : Launcher
    {
        public string SearchTerms { get; set; }
        public MarketplaceContentType ContentType { get; set; }
    }

    public class WebBrowserTask : Launcher
    {
        public Uri Uri { get; set; }
        public string URL { get; set; }
    }

    public class EmailComposeTask : Launcher
    {
        public string To { get; set; }
        public string Cc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}

namespace Microsoft.Phone.Marketplace
{
    public sealed class LicenseInformation
    {
        /// <summary>The store answers unpaid: the app runs as a trial.</summary>
        public bool IsTrial() { return true; }
    }
}

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon { None, Error, Warning, Alert }

    public static class Guide
    {
        sealed class Result : IAsyncResult
        {
            internal int? Chosen;
            readonly ManualResetEvent _done = new ManualResetEvent(false);
            public object AsyncState { get; internal set; }
            public WaitHandle AsyncWaitHandle { get { return _done; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get; internal set; }
            internal void Complete() { IsCompleted = true; _done.Set(); }
        }

        public static bool IsVisible { get { return PhoneHost.IsAsking; } }

        /// <summary>Shows the box; the device's answer comes back on another thread, as on the phone.</summary>
        public static IAsyncResult BeginShowMessageBox(string title, string text, System.Collections.Generic.IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            // This stub does not check whether a box is already showing; XNA's Guide throws
            // GuideAlreadyVisibleException in that case. The focusButton and icon arguments are
            // ignored here.
            var r = new Result { AsyncState = state };
            var names = buttons.ToArray();
            var started = new ManualResetEventSlim();
            Task.Run(() =>
            {
                started.Set();
                r.Chosen = PhoneHost.Ask(title, text, names);
                r.Complete();
                if (callback != null) callback(r);
            });
            started.Wait();
            SpinWait.SpinUntil(() => PhoneHost.IsAsking || r.IsCompleted, 2000);
            return r;
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            result.AsyncWaitHandle.WaitOne();
            return ((Result)result).Chosen;
        }
    }
}

namespace System.Windows
{
    public enum MessageBoxButton { OK = 0, OKCancel = 1 }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText) { return Show(messageBoxText, "", MessageBoxButton.OK); }

        /// <summary>Blocks until the device answers OK, Cancel or none.</summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            var buttons = button == MessageBoxButton.OK ? new[] { "OK" } : new[] { "OK", "Cancel" };
            var i = PhoneHost.Ask(caption, messageBoxText, buttons);
            return i == 0 ? MessageBoxResult.OK : i == 1 ? MessageBoxResult.Cancel : button == MessageBoxButton.OK ? MessageBoxResult.None : MessageBoxResult.Cancel;
        }
    }
}
