// Stand-in for the phone's WebBrowser control (Microsoft.Phone.Controls): fetches the page over
// the network, following redirects one at a time, and raises Navigated for each address it
// lands on; NavigationFailed when it cannot. Nothing is rendered and no script runs.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class WebBrowser : Control
    {
        static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public bool IsScriptEnabled { get; set; }
        public Uri Source { get; private set; }
        public event NavigatedEventHandler Navigated;
        /// <summary>
        /// Never raised in this stub, so a handler can never cancel a navigation, and Source cannot
        /// be set to navigate; the phone control raises Navigating before it navigates and
        /// navigates when Source is set.
        /// </summary>
        public event EventHandler<NavigatingEventArgs> Navigating;
        public event NavigationFailedEventHandler NavigationFailed;

        public void Navigate(Uri uri)
        {
            var dispatcher = Deployment.Current.Dispatcher;
            Task.Run(async () =>
            {
                try
                {
                    for (int hops = 0; hops < 20 && uri != null; hops++)
                    {
                        using (var response = await Client.GetAsync(uri))
                        {
                            var landed = uri;
                            var location = response.Headers.Location;
                            uri = (int)response.StatusCode >= 300 && (int)response.StatusCode < 400 && location != null ? new Uri(landed, location) : null;
                            dispatcher.BeginInvoke(() =>
                            {
                                Source = landed;
                                if (Navigated != null) Navigated(this, new NavigationEventArgs(null, landed, NavigationMode.New));
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    var failed = uri;
                    dispatcher.BeginInvoke(() => { if (NavigationFailed != null) NavigationFailed(this, new NavigationFailedEventArgs(failed, ex)); });
                }
            });
        }
    }

    public class NavigatingEventArgs : System.ComponentModel.CancelEventArgs
    {
        public Uri Uri { get; internal set; }
    }
}
