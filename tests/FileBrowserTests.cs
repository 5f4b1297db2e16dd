using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SkyDriveClient;
using WindowsPhone.Device;
using Xunit;

namespace Tests
{
    /// <summary>ScanToPDF's file browser (jobs S10, S11) on the device, against the stand-in Live server
    /// (run after eval "$(stubs/LiveServer/start.sh)", as .ci/run does).</summary>
    public class FileBrowserTests
    {
        /// <summary>
        /// Base address of the Live API; Stored builds its listing and download requests on it.
        /// </summary>
        const string Api = "https://apis.live.net/v5.0/";

        /// <summary>The app on a fresh device with saved PDFs of these sizes, opened on the file browser after the setup.</summary>
        internal static TestDevice Browser(Action setup, out string[] names, params int[] sizes)
        {
            // The setup runs after the device exists but before any file is saved or any page is
            // opened, so settings that it writes are in place when the app first reads them.
            var d = new TestDevice(typeof(ScanToPDF.App).Assembly);
            if (setup != null) setup();
            names = sizes.Select(s => Save(d, s)).ToArray();
            // A project has to be created before the app bar offers "browse".
            d.Run("tap new project", "type edProjectName p", "tap create");
            Assert.Contains("[page] /FileBrowser.xaml", d.Run("appbar browse"));
            return d;
        }

        /// <summary>Writes a PDF of that size, with a name no other test uses, into the store's `saved` folder.</summary>
        static string Save(TestDevice d, int size)
        {
            // Ten hex digits of a new GUID keep the names of separate tests from colliding in a
            // shared store.
            var name = "t" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".pdf";
            var bytes = new byte[size];
            // The seed is the size, so the same size always gives the same bytes.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(d.Store, "saved", name), bytes);
            return name;
        }

        static int Index(TestDevice d, string name)
        {
            // The position of the named file in the list's items, or -1 if the list does not hold
            // it; "hold lbFiles" takes this index, so it follows the order the page sorted the
            // files in.
            var list = (ListBox)Page(d).FindName("lbFiles");
            return ((IEnumerable<ScanToPDF.Classes.SavedFileItem>)list.ItemsSource).Select(i => i.fileName).ToList().IndexOf(name);
        }

        /// <summary>Runs the commands and tells whether the sign-in popup opened over the page meanwhile; it closes
        /// again by itself once the server has answered, so it is watched for rather than printed.</summary>
        static bool SignInShown(TestDevice d, params string[] commands)
        {
            bool seen = false, done = false;
            var watch = Task.Run(() =>
            {
                // Polls until the commands finish or the popup has been seen once. A read that
                // meets the visual tree while the UI thread is changing it throws
                // InvalidOperationException and is simply tried again.
                while (!Volatile.Read(ref done) && !seen)
                    try { seen = Screen.Roots().Any(r => Screen.Descendants(r).OfType<TextBox>().Any(t => t.Text == "sign in")); }
                    catch (InvalidOperationException) { }
            });
            d.Run(commands);
            // Done is written only after Run returns, so the whole run is watched; Wait then makes
            // the watcher's last value of seen visible here.
            Volatile.Write(ref done, true);
            watch.Wait();
            return seen;
        }

        static FrameworkElement Page(TestDevice d) { return (FrameworkElement)PhoneApplicationFrame.Current.Content; }

        /// <summary>The bytes the server holds under that name in the root folder, or null; asked with the app's token.</summary>
        static byte[] Stored(string name)
        {
            // The token the app saved at sign-in, so the check reads the same account the app
            // wrote to.
            var token = ((LiveUserToken)IsolatedStorageSettings.ApplicationSettings[SkyDriveClientTests.TokenKey]).Token;
            using (var http = new HttpClient())
            {
                var list = JsonDocument.Parse(http.GetStringAsync(Api + "me/skydrive/files?access_token=" + token).Result);
                // FirstOrDefault gives a default JsonElement when no item has the name, and that
                // element's kind is Undefined.
                var item = list.RootElement.GetProperty("data").EnumerateArray().FirstOrDefault(i => i.GetProperty("name").GetString() == name);
                if (item.ValueKind == JsonValueKind.Undefined) return null;
                return http.GetByteArrayAsync(Api + item.GetProperty("id").GetString() + "/content/?access_token=" + token).Result;
            }
        }

        /// <summary>Holds the app's requests to addresses holding the text before they leave the phone, as a slow
        /// network would, until disposed.</summary>
        sealed class Held : IDisposable, IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
        {
            readonly string _text;
            /// <summary>
            /// Starts unset, so every matching request waits until Dispose sets it, or for at most
            /// 30 seconds each.
            /// </summary>
            readonly ManualResetEventSlim _gate = new ManualResetEventSlim();
            readonly List<IDisposable> _subscriptions = new List<IDisposable>();

            public Held(string text)
            {
                _text = text;
                // AllListeners reports each listener that exists now and each one created later,
                // and each report reaches OnNext below.
                lock (_subscriptions) _subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(this));
            }

            public void OnNext(DiagnosticListener l)
            {
                // Only the HTTP handler's listener is followed; its events come to the other
                // OnNext. The lock is there because reports can arrive on other threads while
                // Dispose walks the list.
                if (l.Name == "HttpHandlerDiagnosticListener") lock (_subscriptions) _subscriptions.Add(l.Subscribe(this));
            }

            public void OnNext(KeyValuePair<string, object> e)
            {
                // The payload of the start event is an object whose Request property is read by
                // reflection; events of any other kind give null and pass through.
                var request = e.Key.EndsWith("HttpRequestOut.Start") ? e.Value.GetType().GetProperty("Request").GetValue(e.Value) as HttpRequestMessage : null;
                // This blocks the thread sending the request before it leaves, which keeps the
                // app's upload in progress for as long as the gate stays closed.
                if (request != null && request.RequestUri.AbsoluteUri.Contains(_text)) _gate.Wait(30000);
            }

            public void OnCompleted() { }
            public void OnError(Exception error) { }

            public void Dispose()
            {
                // The gate is opened before the subscriptions end, so requests already waiting go
                // on.
                _gate.Set();
                lock (_subscriptions) _subscriptions.ForEach(s => s.Dispose());
            }
        }

        [Fact]
        public void ListsSavedPdfsWithSizesAndTotalAndDeletesAfterConfirmation()
        {
            string[] n;
            // 300000 bytes over 1048576 is 0.286 MB, shown as "0.29 MB"; 1048576 bytes is "1.00
            // MB"; the total of 1348576 bytes is 1.286, shown as "1.29 MB". With no sign-in yet,
            // log out is off.
            using (var d = Browser(null, out n, 300000, 1048576))
            {
                var screen = d.Run("screen");
                Assert.Contains("\"" + n[0] + "\"", screen);
                Assert.Contains("\"0.29 MB\"", screen);
                Assert.Contains("\"1.00 MB\"", screen);
                Assert.Contains("#txtTotal \"1.29 MB\"", screen);
                Assert.Contains("log out (disabled)", screen);

                // A touch and hold on the row opens its context menu, and "delete" picks that
                // item; the index is looked up again each time because the list can change order.
                Assert.Contains("[message] Confirmation: Delete this file? [OK, Cancel]", d.Run("hold lbFiles " + Index(d, n[1]) + " delete"));
                Assert.Contains("#txtTotal \"1.29 MB\"", d.Run("answer Cancel", "screen"));
                // Cancel leaves both the list and the file on disk as they were.
                Assert.True(File.Exists(Path.Combine(d.Store, "saved", n[1])));

                d.Run("hold lbFiles " + Index(d, n[1]) + " delete");
                screen = d.Run("answer OK", "screen");
                Assert.DoesNotContain(n[1], screen);
                Assert.Contains("#txtTotal \"0.29 MB\"", screen);
                Assert.False(File.Exists(Path.Combine(d.Store, "saved", n[1])));
                Assert.True(File.Exists(Path.Combine(d.Store, "saved", n[0])));
            }
        }

        [Fact]
        public void UploadSignsInFirstShowsProgressAndStoresTheSameBytes()
        {
            SkyDriveClientTests.NeedServer();
            string[] n;
            using (var d = Browser(null, out n, 200000))
            {
                // First time: the Live sign-in popup, then the share dialog; the trial cannot share.
                Assert.True(SignInShown(d, "hold lbFiles 0 upload", "wait"));
                var share = d.Run("screen");
                Assert.Contains("#shareGrid", share);
                Assert.Contains("#txtTrial \"Sharing is not available in the trial version.\"", share);
                Assert.Contains("#cbDoShare \"share link by e-mail off\" (disabled)", share);

                var progress = new List<double>();
                var bar = (ProgressBar)Page(d).FindName("loadingProgress");
                // Every value the progress bar takes during the upload is collected; the lock is
                // there because the handler runs on the UI thread while the test reads the list on
                // its own thread.
                bar.ValueChanged += (s, e) => { lock (progress) progress.Add(e.NewValue); };
                var upload = d.Run("tap btnUpload", "wait");
                Assert.Contains("[message] : The file was uploaded. [OK]", upload);
                lock (progress)
                {
                    // There has to be at least one value strictly between 0 and 100, and the last
                    // value must be 100.
                    Assert.Contains(progress, p => p > 0 && p < 100);
                    Assert.Equal(100, progress.Last());
                }
                // The server's copy has to match the saved file byte for byte.
                Assert.Equal(File.ReadAllBytes(Path.Combine(d.Store, "saved", n[0])), Stored(n[0]));
                // After sign-in the app bar shows log out without "(disabled)".
                Assert.Contains("[appbar]  | log out", d.Run("answer OK", "screen"));

                // Signed in: the next upload goes straight to the share dialog.
                Assert.False(SignInShown(d, "hold lbFiles 0 upload"));
                Assert.Contains("#shareGrid", d.Run("screen"));
                Assert.Contains("The file was uploaded.", d.Run("tap btnUpload", "wait"));
            }
        }

        [Fact]
        public void RefusedUploadShowsTheServersError()
        {
            SkyDriveClientTests.NeedServer();
            string[] n;
            // A token the server never issued: the app counts as signed in, the server answers 401.
            using (var d = Browser(() => IsolatedStorageSettings.ApplicationSettings[SkyDriveClientTests.TokenKey] = new LiveUserToken("revoked", "3600", "", ""), out n, 1000))
            {
                // A saved token is enough for the app to skip sign-in, so the 401 only shows once
                // the upload itself is sent.
                Assert.False(SignInShown(d, "hold lbFiles 0 upload"));
                Assert.Contains("#shareGrid", d.Run("screen"));
                var refused = d.Run("tap btnUpload", "wait");
                Assert.Contains("[message] : Unable to upload the file.", refused);
                Assert.Contains("401", refused);
                // After OK the loading overlay is gone.
                Assert.DoesNotContain("#loadingGrid", d.Run("answer OK", "screen"));
            }
        }

        [Fact]
        public void BackOrCancelDuringUploadCancelsIt()
        {
            SkyDriveClientTests.NeedServer();
            string[] n;
            // 1 << 20 is 1048576 bytes.
            using (var d = Browser(null, out n, 1 << 20))
            {
                // Signs in once, so every later "hold ... upload" goes straight to the share
                // dialog.
                d.Run("hold lbFiles 0 upload", "wait");
                // Back in the share dialog closes it and stays on the page.
                var back = d.Run("back", "screen");
                Assert.DoesNotContain("[page]", back);
                Assert.DoesNotContain("#shareGrid", back);

                // The same steps run once cancelling with Back and once with the cancel button.
                foreach (var cancel in new[] { "back", "tap cancel" })
                {
                    // Requests whose address contains the file name are held, so the upload is
                    // still running when the cancel comes.
                    using (new Held(n[0]))
                    {
                        d.Run("hold lbFiles 0 upload");
                        Assert.Contains("#loadingText \"uploading...\"", d.Run("tap btnUpload", "screen"));
                        // The phone's idle detection is turned off while the upload runs and
                        // turned back on after the cancel.
                        Assert.Equal(IdleDetectionMode.Disabled, PhoneApplicationService.Current.UserIdleDetectionMode);
                        var canceled = d.Run(cancel).Replace("\r", "");
                        Assert.DoesNotContain("[page]", canceled);
                        Assert.Contains("[message] : Unable to upload the file.\nCanceled [OK]", canceled);
                        Assert.DoesNotContain("#loadingGrid", d.Run("answer OK", "screen"));
                        Assert.Equal(IdleDetectionMode.Enabled, PhoneApplicationService.Current.UserIdleDetectionMode);
                    }
                    // Held is disposed by now, so the held request goes out, yet no second message
                    // may follow the cancel.
                    Assert.DoesNotContain("[message]", d.Run("wait"));
                }
                // Neither cancelled upload may leave the file on the server.
                Assert.Null(Stored(n[0]));
            }
        }

        [Fact]
        public void PaidVersionSharesTheLinkByEmail()
        {
            SkyDriveClientTests.NeedServer();
            string[] n;
            // Set by code in tests/ alone: the store answers trial.
            using (var d = Browser(() => ScanToPDF.Classes.TrialHelper._isTrial = false, out n, 5000))
            {
                try
                {
                    var share = d.Run("hold lbFiles 0 upload", "wait", "screen");
                    Assert.DoesNotContain("#txtTrial", share);
                    Assert.Contains("#cbDoShare \"share link by e-mail off\" [", share);
                    Assert.Contains("\"share link by e-mail on\"", d.Run("tap cbDoShare", "screen"));
                    var mail = d.Run("tap btnUpload", "wait").Replace("\r", "");
                    Assert.DoesNotContain("[message]", mail);
                    // The mail body holds the file name and then, on the next line, the link the
                    // server gave for the upload.
                    Assert.Contains("[task] EmailComposeTask Body=" + n[0] + "\nhttps://apis.live.net/redir?resid=file.", mail);
                    Assert.Contains("[appbar]  | log out", d.Run("screen"));
                }
                finally
                {
                    ScanToPDF.Classes.TrialHelper._isTrial = true;
                }
            }
        }

        [Fact]
        public void LogOutDisablesTheItemAndTheNextUploadSignsInAgain()
        {
            SkyDriveClientTests.NeedServer();
            string[] n;
            using (var d = Browser(null, out n, 1000))
            {
                // Signs in by starting an upload, then cancels the share dialog, so there is a
                // token to log out of.
                d.Run("hold lbFiles 0 upload", "wait", "tap btnCancel");
                Assert.Contains("[message] : Done. [OK]", d.Run("appbar log out"));
                Assert.Contains("log out (disabled)", d.Run("answer OK", "screen"));
                // Choosing the item while it is off gives an error line instead of logging out.
                Assert.Contains("[error] log out is disabled", d.Run("appbar log out"));
                Assert.False(IsolatedStorageSettings.ApplicationSettings.Contains(SkyDriveClientTests.TokenKey));

                Assert.True(SignInShown(d, "hold lbFiles 0 upload", "wait"));
                Assert.Contains("#shareGrid", d.Run("screen"));
                Assert.Contains("[appbar]  | log out\n", d.Run("tap btnCancel", "screen").Replace("\r", ""));
                // Signing in again saves a new token.
                Assert.True(IsolatedStorageSettings.ApplicationSettings.Contains(SkyDriveClientTests.TokenKey));
            }
        }
    }
}
