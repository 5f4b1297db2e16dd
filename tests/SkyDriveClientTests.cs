/*
 * Checks the SkyDrive client library against a Live server reached over HTTPS, posting each call
 * to the example app's UI thread. The Live fixture starts the example app and builds a client
 * whose completion events append short text lines to a locked log. Call clears that log, posts one
 * client call and waits for the first line with a given prefix, so each assertion reads what one
 * event delivered. ServerError checks once per test process that the server answers, running its
 * start script if it does not, and NeedServer turns a failure into a plain message. The tests
 * cover sign-in, token renewal, uploads, listings, downloads, folders, sharing and error answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.Phone.Controls;
using SkyDriveClient;
using SkyDriveClient.ObjectClasses;
using WindowsPhone.Device;
using Xunit;

namespace Tests
{
    /// <summary>SkydriveClient against the stand-in Live server (stubs/LiveServer), on the device's UI thread.</summary>
    public class SkyDriveClientTests
    {
        /// <summary>
        /// The signed-in user's root folder; appending "/files" lists its items rather than the
        /// folder itself.
        /// </summary>
        const string Root = "me/skydrive";
        /// <summary>
        /// The settings key the client keeps its token under; tests read it to check what was
        /// saved.
        /// </summary>
        internal const string TokenKey = "DrariFen.SkyDriveClient.UserToken";

        /// <summary>The example app on the device, and a client whose handlers log what they receive.</summary>
        sealed class Live : IDisposable
        {
            public readonly TestDevice D;
            public SkydriveClient C;
            /// <summary>
            /// Set by the listing handler to the items of the last listing; Find reads it.
            /// </summary>
            public List<SkyDriveFileItem> Files;
            /// <summary>
            /// Bytes of the last download, copied out inside the handler.
            /// </summary>
            public byte[] Downloaded;
            /// <summary>
            /// One line per event. Guarded by a lock, since the test thread reads it while handlers
            /// append to it.
            /// </summary>
            readonly List<string> _log = new List<string>();

            public Live(bool signIn = true)
            {
                // Fails with a clear message before any device is built when the server does not
                // answer.
                NeedServer();
                D = new TestDevice(typeof(SkyDriveExample.App).Assembly);
                // The client is made on the UI thread, where every later call on it is posted too.
                D.Device.Post(() => C = NewClient());
                // With signIn true the fixture is signed in before the test body runs.
                if (signIn) Assert.Equal("login Logged", Call("login", c => c.LoginAsync(Themes.dark)));
            }

            public SkydriveClient NewClient()
            {
                // Each handler logs a line starting with a fixed word that Call and Next wait for.
                var c = new SkydriveClient("test-app", "test-secret", new[] { "wl.skydrive_update" }, null, null);
                c.OnLoginComplete += (s, e) => Log("login", e.result, e.ErrorString);
                c.OnUploadProgressChanged += (s, e) => Log("progress", e.Percentage);
                c.OnUploadComplete += (s, e) => Log("upload", e.Result, e.ID, e.Error);
                c.OnUpdateComplete += (s, e) => Log("update", e.Result, e.Error);
                c.OnShareLinkComplete += (s, e) => Log("share", e.Result, e.Link, e.Error);
                c.OnGetFilesComplete += (s, e) => { Files = e.Files; Log("files", e.Result, e.Error); };
                c.OnCreateFolderComplete += (s, e) => Log("folder", e.Result, e.Error);
                c.OnDownloadFileComplete += (s, e) =>
                {
                    // The download's stream is read to its end inside the handler and kept as
                    // bytes; with no stream, Downloaded keeps its earlier value.
                    if (e.FileStream != null) using (var m = new MemoryStream()) { e.FileStream.CopyTo(m); Downloaded = m.ToArray(); }
                    Log("download", e.Result, e.Error);
                };
                return c;
            }

            void Log(params object[] parts)
            {
                // Null or empty parts are dropped, so an empty Error gives "files Done" with no
                // trailing space; Convert.ToString renders enums and numbers.
                lock (_log) _log.Add(string.Join(" ", parts.Select(Convert.ToString).Where(p => !string.IsNullOrEmpty(p))));
            }

            public string[] Logged { get { lock (_log) return _log.ToArray(); } }

            /// <summary>Runs the call on the UI thread and returns the first result logged under that prefix.</summary>
            public string Call(string prefix, Action<SkydriveClient> call)
            {
                // Clearing first means an older line with the same prefix cannot answer this call.
                lock (_log) _log.Clear();
                D.Device.Post(() => call(C));
                return Next(prefix);
            }

            public string Next(string prefix)
            {
                // Appending a space to both sides makes the prefix match whole words: "login"
                // matches "login Logged" and a bare "login", but not "loginX".
                Func<string> found = () => Logged.FirstOrDefault(l => (l + " ").StartsWith(prefix + " "));
                // Waits up to 20 seconds; on time-out the message lists the whole log to show what
                // arrived instead.
                Assert.True(SpinWait.SpinUntil(() => found() != null, 20000), prefix + "? " + string.Join(" | ", Logged));
                D.Run("wait");
                return found();
            }

            public string Upload(string name, byte[] bytes, string folder = Root)
            {
                var r = Call("upload", c => c.UploadFileAsync(folder, name, new MemoryStream(bytes), true, null));
                Assert.StartsWith("upload Done file.", r);
                // Strips "upload Done ", leaving the file's id, which starts with "file.".
                return r.Substring("upload Done ".Length);
            }

            public SkyDriveFileItem Find(string name, string folder = Root)
            {
                // Lists the folder's items, then returns the one with that name, or null if it is
                // absent.
                Assert.Equal("files Done", Call("files", c => c.GetFilesAsync(folder + "/files", null)));
                return Files.FirstOrDefault(f => f.name == name);
            }

            public void Dispose() { D.Dispose(); }
        }

        /// <summary>Null once the stand-in server answers; start.sh is run if it does not. The test process needs the
        /// server's SSL_CERT_FILE from its start, as .ci/run gives it.</summary>
        static readonly Lazy<string> ServerError = new Lazy<string>(() =>
        {
            // If the server answers on the first try, nothing is started.
            if (Answers() == null) return null;
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Phone.slnx"))) dir = Path.GetDirectoryName(dir);
            using (var p = Process.Start(new ProcessStartInfo("sh", "stubs/LiveServer/start.sh") { WorkingDirectory = dir, RedirectStandardOutput = true }))
                p.StandardOutput.ReadToEnd();
            // The second try decides: null if the server now answers, else the error message.
            return Answers();
        });

        /// <summary>Fails plainly when the stand-in Live server does not answer with a certificate this process trusts.</summary>
        internal static void NeedServer()
        {
            Assert.True(ServerError.Value == null, "No stand-in Live server (" + ServerError.Value + "): run the tests after eval \"$(stubs/LiveServer/start.sh)\".");
        }

        static string Answers()
        {
            // Any failure, a certificate this process does not trust included, becomes the
            // innermost exception's message.
            try { using (var http = new HttpClient()) http.GetStringAsync("https://oauth.live.com/desktop").Wait(); return null; }
            catch (Exception ex) { return ex.GetBaseException().Message; }
        }

        /// <summary>
        /// Eight hex digits from a new GUID go before the name, so names from repeated runs against
        /// the same server do not clash.
        /// </summary>
        static string Unique(string name) { return Guid.NewGuid().ToString("N").Substring(0, 8) + " " + name; }

        /// <summary>
        /// Seeding Random with n gives the same bytes for every call with the same length.
        /// </summary>
        static byte[] Bytes(int n) { var b = new byte[n]; new Random(n).NextBytes(b); return b; }

        /// <summary>
        /// The sign-in popup adds a second visual root, so more than one root means it is open.
        /// </summary>
        static bool PopupOpen { get { return Screen.Roots().Count() > 1; } }

        /// <summary>
        /// The token as saved in settings; as gives null for a value of another type, and the
        /// indexer throws when the key is missing.
        /// </summary>
        static LiveUserToken Stored { get { return IsolatedStorageSettings.ApplicationSettings[TokenKey] as LiveUserToken; } }

        [Fact]
        public void K1_SignInThroughThePopupKeepsTheTokenSoTheNextSignInAnswersAtOnce()
        {
            using (var l = new Live(false))
            {
                bool shown = false;
                // PopupOpen is read right after LoginAsync in the same posted call, before the
                // sign-in finishes.
                Assert.Equal("login Logged", l.Call("login", c => { c.LoginAsync(Themes.dark); shown = PopupOpen; }));
                Assert.True(shown);
                // Once signed in, the popup is closed.
                Assert.False(PopupOpen);
                Assert.Equal(l.C.UserToken.Token, Stored.Token);
                // The token expires about an hour after sign-in, between 55 and 61 minutes from
                // now.
                Assert.InRange(l.C.UserToken.ExpiresIn, DateTime.Now.AddMinutes(55), DateTime.Now.AddMinutes(61));
                // Started afresh, a new client restores the token and answers at once, with no popup.
                l.D.Device.Start();
                // The new client is made after the restart and finds the token saved in settings.
                l.D.Device.Post(() => l.C = l.NewClient());
                Assert.Equal("login Logged", l.Call("login", c => { c.LoginAsync(Themes.dark); shown = PopupOpen; }));
                Assert.False(shown);
            }
        }

        [Fact]
        public void SignInErrors_ACodeNotIssuedIsAccessDeniedAndCancelClosesThePopup()
        {
            using (var l = new Live(false))
            {
                WebBrowser browser = null;
                // The popup's one WebBrowser is kept so the test can steer it directly.
                l.Call("login", c => { c.LoginAsync(Themes.dark); browser = Screen.Roots().SelectMany(Screen.Descendants).OfType<WebBrowser>().Single(); });
                var token = l.C.UserToken.Token;
                // The browser lands on the desktop address with a code the server never issued.
                var r = l.Call("login", c => browser.Navigate(new Uri("https://oauth.live.com/desktop?code=notissued")));
                // A code the server never issued fails the exchange with AccessDenied, and the
                // line carries the 400 status.
                Assert.StartsWith("login AccessDenied", r);
                Assert.Contains("400", r);
                // The failed exchange leaves the earlier token in place.
                Assert.Equal(token, l.C.UserToken.Token);

                // Logging out first makes the next LoginAsync show the popup again.
                l.D.Device.Post(() => l.C.Logout());
                bool shown = false;
                // Cancelling in the same posted call as LoginAsync reports Canceled and closes the
                // popup.
                Assert.Equal("login Canceled", l.Call("login", c => { c.LoginAsync(Themes.dark); shown = PopupOpen; c.CancelAsync(); }));
                Assert.True(shown);
                Assert.False(PopupOpen);
                // The stand-in consents at once: the browser still lands on a code after the cancel.
                Assert.Equal("login Logged", l.Next("login Logged"));
            }
        }

        [Fact]
        public void K2_RenewTokenAndSignInWithAnExpiredTokenGetANewToken()
        {
            using (var l = new Live())
            {
                var old = l.C.UserToken.Token;
                // RenewToken gets a fresh token with no popup.
                Assert.Equal("login Logged", l.Call("login", c => c.RenewToken(null)));
                Assert.NotEqual(old, l.C.UserToken.Token);
                Assert.False(PopupOpen);
                // The renewed token works for a listing.
                Assert.Equal("files Done", l.Call("files", c => c.GetFilesAsync(Root, null)));

                old = l.C.UserToken.Token;
                // Moving the expiry into the past makes RenewRequired true, and LoginAsync then
                // fetches a new token instead of reusing the old one.
                l.C.UserToken.ExpiresIn = DateTime.Now.AddMinutes(-1);
                Assert.True(l.C.RenewRequired);
                Assert.Equal("login Logged", l.Call("login", c => c.LoginAsync(Themes.dark)));
                Assert.NotEqual(old, l.C.UserToken.Token);
                Assert.False(l.C.RenewRequired);
                // The renewed token is also saved in settings.
                Assert.Equal(l.C.UserToken.Token, Stored.Token);
            }
        }

        [Fact]
        public void RenewWithARejectedRefreshTokenIsAccessDeniedOnTheUiThread()
        {
            using (var l = new Live())
            {
                bool? onUi = null;
                // This second handler records whether the login event runs with access to the UI
                // thread's dispatcher.
                l.C.OnLoginComplete += (s, e) => onUi = System.Windows.Deployment.Current.Dispatcher.CheckAccess();
                // A refresh token the server rejects makes renewal fail with AccessDenied, and
                // still no popup opens.
                l.C.UserToken.RefreshToken = "rejected";
                Assert.StartsWith("login AccessDenied", l.Call("login", c => c.RenewToken(null)));
                Assert.True(onUi);
                Assert.False(PopupOpen);
            }
        }

        [Fact]
        public void RenewWhileAListingRunsOpensNoPopup()
        {
            using (var l = new Live())
            {
                // RenewToken is called while the listing is in flight; the listing still completes
                // and no popup opens.
                Assert.Equal("files Done", l.Call("files", c => { c.GetFilesAsync(Root, null); c.RenewToken(null); }));
                Assert.False(PopupOpen);
            }
        }

        [Fact]
        public void K3_UploadReportsProgressAndTheFileId()
        {
            using (var l = new Live())
            {
                var name = Unique("big.bin");
                var id = l.Upload(name, Bytes(200000));
                // The progress lines arrive in exactly this order, ending with 100 twice.
                Assert.Equal(new[] { "progress 32", "progress 65", "progress 98", "progress 100", "progress 100" }, l.Logged.Where(s => s.StartsWith("progress")));
                // The listing reports the same id as the upload and a size of 200000 bytes.
                Assert.Equal(new object[] { id, 200000L }, new object[] { l.Find(name).id, l.Files.First(f => f.name == name).size });
            }
        }

        sealed class HeldStream : MemoryStream
        {
            public readonly ManualResetEventSlim Go = new ManualResetEventSlim();
            public HeldStream(byte[] b) : base(b) { }
            public override int Read(byte[] buffer, int offset, int count)
            {
                // The first read passes at Position 0. Every later read blocks until Go is set or
                // 10 seconds pass, holding the upload after its first part.
                if (Position > 0) Go.Wait(10000);
                return base.Read(buffer, offset, count);
            }
        }

        [Fact]
        public void UploadCancelledPartWayIsCanceledWithNoErrorAfter()
        {
            using (var l = new Live())
            {
                var name = Unique("cancelled.bin");
                var held = new HeldStream(Bytes(300000));
                // Waits for the first progress line, so the upload is under way and held when the
                // cancel comes.
                l.Call("progress", c => c.UploadFileAsync(Root, name, held, true, null));
                // The cancel's line carries Canceled both as result and as error.
                Assert.Equal("upload Canceled Canceled", l.Call("upload", c => c.CancelAsync()));
                // Releasing the stream lets the blocked read return after the cancel.
                held.Go.Set();
                // The upload closes the caller's stream when it stops.
                Assert.True(SpinWait.SpinUntil(() => !held.CanRead, 10000));
                l.D.Run("wait");
                // Besides progress, only the one Canceled line is logged, so no error event
                // follows the cancel.
                Assert.Equal(new[] { "upload Canceled Canceled" }, l.Logged.Where(s => !s.StartsWith("progress")));
                // The client is back to Idle, ready for another call.
                Assert.Equal(CurrentProcessType.Idle, l.C.CurrentState);
                // Nothing is left on the server under the cancelled name.
                Assert.Null(l.Find(name));
            }
        }

        [Fact]
        public void K4_UpdateFilePropertiesRenamesTheFile()
        {
            using (var l = new Live())
            {
                string name = Unique("before.txt"), renamed = Unique("after.txt");
                var id = l.Upload(name, Bytes(10));
                // The body is JSON setting a new name and a description; afterwards the old name
                // no longer lists.
                Assert.Equal("update Done", l.Call("update", c => c.UpdateFilePropertryAsync(null, id, "{\"name\": \"" + renamed + "\", \"description\": \"d\"}")));
                Assert.Null(l.Find(name));
                Assert.Equal("d", l.Find(renamed).description);
            }
        }

        [Fact]
        public void K5_ShareLinkGivesTheFilesLink()
        {
            using (var l = new Live())
            {
                var id = l.Upload(Unique("shared.bin"), Bytes(1000));
                // The share link is built from the file's id.
                Assert.Equal("share Done https://apis.live.net/redir?resid=" + id, l.Call("share", c => c.ShareLinkPropertryAsync(null, id)));
            }
        }

        [Fact]
        public void K6_GetFilesListsAFolderOrGivesOneItem()
        {
            using (var l = new Live())
            {
                var name = Unique("listed.txt");
                var id = l.Upload(name, Bytes(42));
                var f = l.Find(name);
                // A listed file carries its id, type and size, the root folder as its parent, and
                // a content address built from its id.
                Assert.Equal(new object[] { id, "file", 42L, "folder.root", "https://apis.live.net/v5.0/" + id + "/content/" }, new object[] { f.id, f.type, f.size, f.parent_id, f.source });
                // The folder itself, not its items.
                Assert.Equal("files Done", l.Call("files", c => c.GetFilesAsync(Root, null)));
                Assert.Equal("folder.root folder", string.Join(" ", l.Files.Select(i => i.id + " " + i.type)));
            }
        }

        [Fact]
        public void K7_DownloadGivesTheBytesUploaded()
        {
            using (var l = new Live())
            {
                var bytes = Bytes(150000);
                var id = l.Upload(Unique("down.bin"), bytes);
                // Downloading the uploaded id gives back all 150000 bytes unchanged.
                Assert.Equal("download Done", l.Call("download", c => c.DownloadFilesAsync(id, null)));
                Assert.Equal(bytes, l.Downloaded);
            }
        }

        [Fact]
        public void K8_CreateFolderMakesAFolderThatTakesFiles()
        {
            using (var l = new Live())
            {
                var name = Unique("folder");
                // The new folder carries the description passed in, as the listing shows.
                Assert.Equal("folder Done", l.Call("folder", c => c.CreateFolderAsync(Root, name, "made by a test", null)));
                var folder = l.Find(name);
                Assert.Equal("folder made by a test", folder.type + " " + folder.description);
                // Uploading with the folder's id as target puts the file inside it, and listing
                // that id's items finds it.
                l.Upload("inside.txt", Bytes(5), folder.id);
                Assert.NotNull(l.Find("inside.txt", folder.id));
            }
        }

        [Fact]
        public void StorageErrors_AFolderRefusedAndCallsWithADeadToken()
        {
            using (var l = new Live())
            {
                var name = Unique("twice");
                var id = l.Upload(Unique("kept.txt"), Bytes(3));
                Assert.Equal("folder Done", l.Call("folder", c => c.CreateFolderAsync(Root, name, "", null)));
                // Creating a folder whose name is already used is refused as ProtocolError.
                Assert.Equal("folder Error ProtocolError", l.Call("folder", c => c.CreateFolderAsync(Root, name, "", null)));
                // A file id given as the parent is refused the same way.
                Assert.Equal("folder Error ProtocolError", l.Call("folder", c => c.CreateFolderAsync(id, "in a file", "", null)));

                // With an invalid token the server answers 401 to listing, download, upload and
                // share, while folder creation reports ProtocolError.
                l.C.UserToken.Token = "dead";
                const string Unauthorized = "Error The remote server returned an error: (401) Unauthorized.";
                Assert.Equal("files " + Unauthorized, l.Call("files", c => c.GetFilesAsync(Root + "/files", null)));
                Assert.Equal("download " + Unauthorized, l.Call("download", c => c.DownloadFilesAsync(id, null)));
                Assert.Equal("upload " + Unauthorized, l.Call("upload", c => c.UploadFileAsync(Root, "x.txt", new MemoryStream(Bytes(3)), true, null)));
                Assert.Equal("share " + Unauthorized, l.Call("share", c => c.ShareLinkPropertryAsync(null, id)));
                Assert.Equal("folder Error ProtocolError", l.Call("folder", c => c.CreateFolderAsync(Root, "z", "", null)));
            }
        }

        [Fact]
        public void K9_LogoutForgetsTheTokenAndTheNextSignInUsesThePopupAgain()
        {
            using (var l = new Live())
            {
                l.D.Device.Post(() => l.C.Logout());
                // Logout drops the in-memory token at once.
                Assert.Null(l.C.UserToken);
                // Started afresh (the phone saves the settings at exit), the client has no token.
                l.D.Device.Start();
                l.D.Device.Post(() => l.C = l.NewClient());
                Assert.Null(l.C.UserToken);
                // After the restart the saved token is gone from settings.
                Assert.False(IsolatedStorageSettings.ApplicationSettings.Contains(TokenKey));
                // With no token the share call throws "Not logged in." at once instead of raising
                // an event.
                Assert.Equal("Not logged in.", Assert.Throws<Exception>(() => l.C.ShareLinkPropertryAsync(null, "file.x")).Message);
                bool shown = false;
                Assert.Equal("login Logged", l.Call("login", c => { c.LoginAsync(Themes.dark); shown = PopupOpen; }));
                // Signing in again shows the popup.
                Assert.True(shown);
            }
        }
    }
}
