/*
 * Connects a phone app to a cloud storage REST API: it logs in through OAuth in a popup web
 * browser, renews the access token, and runs asynchronous upload, property update, share link,
 * folder listing, download and folder creation requests. One field, `_currentProcessType`, records
 * the operation in flight, and `currentRequest` holds that operation's HTTP request so
 * CancelProcess can abort it and raise the matching Canceled event. The token is kept in
 * `UserToken`, reloaded from isolated storage settings by the constructor and saved back after
 * each login or renewal. Results come back through events, some raised on background callback
 * threads and some marshalled to the UI thread through the dispatcher.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Windows.Controls.Primitives;
using System.IO.IsolatedStorage;
using SkyDriveClient.HelperClasses;
using System.Text;

namespace SkyDriveClient
{
    /// <summary>
    /// Holds one login session and at most one tracked operation at a time. Every request URL
    /// carries the current access token in its query string, so the data methods need `UserToken`
    /// set first, either by LoginAsync or by a token reloaded from storage.
    /// </summary>
    public class SkydriveClient
    {
        /// <summary>
        /// SkyDriver Login Url
        /// </summary>
        const string LoginUrl = "https://oauth.live.com/authorize?client_id={0}&scope={1}&response_type=code&redirect_uri=https%3A%2F%2Foauth.live.com%2Fdesktop&display=touch&theme=dark";


        /// <summary>
        /// Key of the LiveUserToken in IsolatedStorageSettings.ApplicationSettings: the constructor
        /// reads it, SaveToIsolatedStorage writes it and Logout removes it.
        /// </summary>
        const string IsoSettingsName = "DrariFen.SkyDriveClient.UserToken";
        /// <summary>
        /// SkyDriver User Token
        /// </summary>
        public LiveUserToken UserToken;
        /// <summary>
        /// SkyDriver App ID
        /// </summary>
        public string AppID { get; set; }
        /// <summary>
        /// SkyDriver Scope
        /// </summary>
        public string Scope { get; set; }
        /// <summary>
        /// SkyDrive CLient Theme
        /// </summary>

        public Themes CurrentTheme { get; set; }
        /// <summary>
        /// The single operation in flight. CancelProcess picks its branch from this value, and
        /// GetFilesAsync, DownloadFilesAsync, CreateFolderAsync and RenewToken return silently
        /// unless it is Idle.
        /// </summary>
        private CurrentProcessType _currentProcessType;
        /// <summary>
        /// Current Process State
        /// </summary>
        public CurrentProcessType CurrentState { get { return _currentProcessType; } }
        /// <summary>
        /// SkyDriver Login Complete
        /// </summary>
        public event LoginResultEventHandler OnLoginComplete;
        /// <summary>
        /// SkyDriver Upload File Complete
        /// </summary>
        public event UploadDoneEventHandler OnUploadComplete;
        /// <summary>
        /// SkyDriver Update File Complete
        /// </summary>
        public event UpdateDoneEventHandler OnUpdateComplete;
        /// <summary>
        /// SkyDriver Share Link Complete
        /// </summary>
        public event ShareLinkDoneEventHandler OnShareLinkComplete;
        /// <summary>
        /// SkyDriver Upload Progress Event
        /// </summary>
        public event OperationProgressEventHandler OnUploadProgressChanged;
        /// <summary>
        /// SkyDriver GetFile Complete
        /// </summary>
        public event GetFilesEventHandler OnGetFilesComplete;
        /// <summary>
        /// SkyDriver DownloadFile Complete
        /// </summary>
        public event DownloadFileEventHandler OnDownloadFileComplete;
        /// <summary>
        /// SkyDriver Create Folder Complete
        /// </summary>
        public event CreateFolderEventHandler OnCreateFolderComplete;

        /// <summary>
        /// Sent as client_secret in both the authorization-code exchange and the refresh-token
        /// request.
        /// </summary>
        private string SecretID;
        /// <summary>
        /// Worker of the most recent upload. Each UploadFileAsync call replaces it, so
        /// CancelProcess can only signal the latest one, which sees the signal through
        /// CancellationPending in its copy loop.
        /// </summary>
        private BackgroundWorker _worker;
        /// <summary>
        /// Request of the most recently started operation. Each start overwrites it, so an abort
        /// reaches only the latest request.
        /// </summary>
        private HttpWebRequest currentRequest;
        /// <summary>
        /// Is Token Renewal Required?
        /// </summary>
        public bool RenewRequired
        {
            get
            {
                // The value is computed on each read, so it follows changes to UserToken.ExpiresIn
                // made by a renewal.
                return isRenewRequired();
            }
        }

        /// <summary>
        /// Returns false when there is no token at all, so a false result alone cannot tell "not
        /// logged in" from "still valid". It returns true only once the stored expiry time is
        /// earlier than local now.
        /// </summary>
        private bool isRenewRequired()
        {
            if (UserToken == null)
            {
                return false;
            }
            return UserToken.ExpiresIn < DateTime.Now;
        }

        /// <summary>
        /// SkyDriveClient Initialization
        /// </summary>
        /// <param name="appID">Skydrive App ID</param>
        /// <param name="secretId">Skydrive Secret ID</param>
        /// <param name="scope">Skydrive App Scopes</param>
        /// <param name="loginText">Login page text as the page is loading</param>
        /// <param name="renewText">Renew page text as the renew page is loading</param>
        public SkydriveClient(string appID, string secretId, string[] scope,string loginText, string renewText)
        {
            // The client starts Idle and no operation is tracked until a public method sets a
            // state.
            _currentProcessType = CurrentProcessType.Idle;
            AppID = appID;
            SecretID = secretId;
            // The offline-access scope is always placed first, followed by each requested scope
            // and a "%20" separator.
            Scope = "wl.offline_access%20";
            foreach (var item in scope)
            {
                Scope = Scope + item + "%20";
            }
            // Drops the last three characters, the trailing "%20". Example: scopes
            // {"wl.skydrive","wl.signin"} first give
            // "wl.offline_access%20wl.skydrive%20wl.signin%20" and end as
            // "wl.offline_access%20wl.skydrive%20wl.signin". An empty array gives
            // "wl.offline_access". The length test always passes because the prefix is never
            // empty.
            if (Scope.Length > 0)
            {
                Scope = Scope.Remove(Scope.Length - 3, 3);
            }

            // A token saved by an earlier run is loaded here, so LoginAsync can report Logged or
            // renew without showing the login page. The `as` cast leaves UserToken null if the
            // stored object is of another type.
            if (IsolatedStorageSettings.ApplicationSettings.Contains(IsoSettingsName))
            {
                UserToken = IsolatedStorageSettings.ApplicationSettings[IsoSettingsName] as LiveUserToken;
            }

            // A null or empty argument keeps the default text from the field initializers below.
            if (!string.IsNullOrEmpty(loginText)) { LoginText = loginText; }
            if (!string.IsNullOrEmpty(renewText)) { RenewText = renewText; }
        }
        /// <summary>
        /// Shown over the browser until its first navigation completes.
        /// </summary>
        private string LoginText = "Loading login page...";
        /// <summary>
        /// Shown in the dimmed popup during a token renewal.
        /// </summary>
        private string RenewText = "Logging in...";
        /// <summary>
        /// Last refresh token seen, taken from either the code exchange or the fragment redirect.
        /// </summary>
        private string RefreshToken = "";
        /// <summary>
        /// Authorization code taken from the redirect query in wb_Navigated.
        /// </summary>
        private string TokenCode = "";
        /// <summary>
        /// Login Process 
        /// </summary>
        /// <param name="theme">Client's theme</param>
        public void LoginAsync(Themes theme)
        {
            // With no network the method reports NoNetwork right away and returns, leaving the
            // state and any popup untouched.
            if (!Microsoft.Phone.Net.NetworkInformation.DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (OnLoginComplete != null)
                {
                    EventArgClasses.LoginResultEventArgs args = new EventArgClasses.LoginResultEventArgs(LoginResult.NoNetwork, "No network");
                    OnLoginComplete(this, args);
                }
                return;
            }
            // Stored before any branch, so it is set even when the method ends by renewing or by
            // reporting an existing login.
            CurrentTheme = theme;
            // An expired token that has a refresh token is renewed without the login page, and the
            // result arrives later through OnLoginComplete. An expired token without a refresh
            // token falls through to the interactive login.
            if (UserToken != null && !string.IsNullOrEmpty(UserToken.RefreshToken) && UserToken.ExpiresIn < DateTime.Now)
            {
                RenewToken(null);
                return;
            }
            else if (UserToken != null && !string.IsNullOrEmpty(UserToken.Token) && UserToken.ExpiresIn > DateTime.Now && OnLoginComplete != null)
            {
                EventArgClasses.LoginResultEventArgs args = new EventArgClasses.LoginResultEventArgs(LoginResult.Logged, "");
                OnLoginComplete(this, args);
                return;
            }

            // Reset so that the first Navigated event of this login hides the loading overlay
            // again.
            _isFirst = true;

            GenerateLoginUrl();
            // The state is set before the popup appears, so a Back press or frame navigation
            // during login takes the login branch of CancelProcess.
            _currentProcessType = CurrentProcessType.Logginin;
            ShowLoginPage();
        }

        /// <summary>
        /// Covers the current page with a dimmed popup while a renewal runs. The frame's Navigating
        /// and the page's BackKeyPress are hooked so that leaving the page or pressing Back cancels
        /// the renewal. The page's application bar is saved in `appbar` and removed, and ClosePopup
        /// puts it back.
        /// </summary>
        private void ShowRefreshPage()
        {
            rootVisual = Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame;
            rootVisual.Navigating += rootVisual_Navigating;

            rootPage = rootVisual.Content as Microsoft.Phone.Controls.PhoneApplicationPage;
            if (rootVisual != null)
            {
                appbar = rootPage.ApplicationBar;
                if (rootPage != null)
                {
                    rootPage.ApplicationBar = null;
                    rootPage.BackKeyPress += rootPage_BackKeyPress;
                }
            }
            Popup p = new Popup();
            p.VerticalOffset = 15;
            // The popup is shifted 15 pixels down, and its height is reduced by the same 15 so it
            // ends at the bottom of the screen.
            p.Height = Application.Current.RootVisual.RenderSize.Height -15 ;
            p.Child = GenerateRefreshForm();

            popup = p;
            popup.IsOpen = true;
        }

        /// <summary>
        /// Builds a full-screen grid that holds a black border at 0.8 opacity and a vertically
        /// centred panel with the renewal text and an indeterminate progress bar. A TextBox with a
        /// transparent background and zero border serves as the label.
        /// </summary>
        private UIElement GenerateRefreshForm()
        {

            Grid stack = new Grid();
            stack.Width = Application.Current.RootVisual.RenderSize.Width;
            stack.Height = Application.Current.RootVisual.RenderSize.Height;
            // Unlike the login form, nothing collapses this overlay. It stays until ClosePopup
            // closes the popup.
            _shadowBorder = stack;

            Border shadowBorder = new Border();
            shadowBorder.Background = new SolidColorBrush(Colors.Black);
            shadowBorder.Opacity = .8;
            stack.Children.Add(shadowBorder);


            ProgressBar b = new ProgressBar();
            b.IsIndeterminate = true;
            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Vertical;
            panel.VerticalAlignment = VerticalAlignment.Center;
            TextBox txt = new TextBox();
            txt.Text = RenewText;
            txt.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            txt.Foreground = new SolidColorBrush(Colors.White);
            txt.BorderThickness = new Thickness(0);
            panel.Children.Add(txt);
            panel.Children.Add(b);

            stack.Children.Add(panel);

            return stack;
        }

        /// <summary>
        /// Same hook-up as ShowRefreshPage, except that the popup child is the browser form built
        /// by GenerateLoginForm.
        /// </summary>
        private void ShowLoginPage()
        {

            rootVisual = Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame;
            rootVisual.Navigating += rootVisual_Navigating;

            rootPage = rootVisual.Content as Microsoft.Phone.Controls.PhoneApplicationPage;
            if (rootVisual != null)
            {
                appbar = rootPage.ApplicationBar;
                if (rootPage != null)
                {
                    rootPage.ApplicationBar = null;
                    rootPage.BackKeyPress += rootPage_BackKeyPress;
                }
            }

            Popup p = new Popup();
            p.VerticalOffset = 15;
            p.Height = Application.Current.RootVisual.RenderSize.Height - 15;
            p.Child = GenerateLoginForm();

            popup = p;
            popup.IsOpen = true;
        }

        /// <summary>
        /// While a popup is up, any navigation of the frame cancels the current operation and is
        /// itself canceled, so the page stays put. ClosePopup removes this handler.
        /// </summary>
        void rootVisual_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            CancelProcess();
            e.Cancel = true;
        }

        /// <summary>
        /// Back is swallowed and turned into a cancel of the current operation.
        /// </summary>
        void rootPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            CancelProcess();
        }
        /// <summary>
        /// Used by the UI handlers and by CancelAsync, so these cancels carry an empty message.
        /// </summary>
        private void CancelProcess()
        {
            CancelProcess("");
        }
        /// <summary>
        /// Picks the cleanup from the current state. The text reaches only the Canceled args of the
        /// login and renewal branches. For upload, download, update and share link, the completion
        /// callbacks stay silent when the aborted request fails with RequestCanceled, so the
        /// Canceled event raised here is the one the caller sees.
        /// </summary>
        private void CancelProcess(string text)
        {
            // The popup is closed before the event, so a handler that starts a new login finds no
            // old popup and no old handlers.
            if (_currentProcessType == CurrentProcessType.Logginin)
            {
                ClosePopup();
                if (OnLoginComplete != null)
                {
                    EventArgClasses.LoginResultEventArgs args = new EventArgClasses.LoginResultEventArgs(LoginResult.Canceled, text);
                    OnLoginComplete(this, args);
                }
            }
            else if (_currentProcessType == CurrentProcessType.Uploading)
            {
                // Abort makes a pending EndGetRequestStream or EndGetResponse throw. Exceptions
                // from Abort itself are ignored so the Canceled event is still raised.
                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }
                }
                if (_worker != null)
                {
                    try
                    {
                        // Sets CancellationPending, which the upload copy loop checks after each
                        // written chunk.
                        _worker.CancelAsync();
                    }
                    catch { }

                }
                CancelUpload();
            }
            else if (_currentProcessType == CurrentProcessType.GettingFiles)
            {
                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }

                }
                CancelGettingFile();
            }
            else if (_currentProcessType == CurrentProcessType.CreatingFolder)
            {

                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }

                }
                CancelCreateFolder();
            }
            else if (_currentProcessType == CurrentProcessType.Downloading)
            {
                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }
                }
                CancelDownloadFile();
            }
            else if (_currentProcessType == CurrentProcessType.UpdatingProperties)
            {
                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }
                }
                CancelUpdateProperty();
            }
            else if (_currentProcessType == CurrentProcessType.ShareLink)
            {
                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }
                }
                CancelShareLink();
            }
            else if (_currentProcessType == CurrentProcessType.RenewToken)
            {
                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }
                }
                // A renewal also owns a popup, so it is closed the same way as for login and
                // reported through OnLoginComplete.
                ClosePopup();
                if (OnLoginComplete != null)
                {
                    EventArgClasses.LoginResultEventArgs args = new EventArgClasses.LoginResultEventArgs(LoginResult.Canceled, text);
                    OnLoginComplete(this, args);
                }
            }

            // Reached by every branch, so even a cancel with nothing running leaves the client
            // Idle.
            _currentProcessType = CurrentProcessType.Idle;
        }

        /// <summary>
        /// Raised with a null state, because the caller's state object is not kept after the
        /// request starts, so handlers cannot match a canceled result to a call by its state. The
        /// other Cancel helpers below behave the same way.
        /// </summary>
        private void CancelShareLink()
        {
            if (OnShareLinkComplete != null)
            {
                EventArgClasses.ShareLinkArgs args = new EventArgClasses.ShareLinkArgs(OperationResult.Canceled, "Canceled", "", null);
                OnShareLinkComplete(this, args);
            }
        }

        private void CancelUpdateProperty()
        {
            if (OnUpdateComplete != null)
            {
                EventArgClasses.UpdateFileEventArgs args = new EventArgClasses.UpdateFileEventArgs(OperationResult.Canceled, "Canceled", null);
                OnUpdateComplete(this, args);
            }
        }

        private void CancelDownloadFile()
        {
            if (OnDownloadFileComplete != null)
            {
                EventArgClasses.DownloadFileEnevtAgrs args = new EventArgClasses.DownloadFileEnevtAgrs(OperationResult.Canceled, null, "Canceled", null);
                OnDownloadFileComplete(this, args);
            }
        }

        private void CancelCreateFolder()
        {
            if (OnCreateFolderComplete != null)
            {
                EventArgClasses.CreateFolderEventArgs args = new EventArgClasses.CreateFolderEventArgs(OperationResult.Canceled, null, "");
                OnCreateFolderComplete(this, args);
            }
        }

        private void CancelGettingFile()
        {
            if (OnGetFilesComplete != null)
            {
                EventArgClasses.GetFilesEventArgs args = new EventArgClasses.GetFilesEventArgs(GetFilesResultEnum.Canceled, null, null, "Canceled");
                OnGetFilesComplete(this, args);
            }
        }
        /// <summary>
        /// Application bar removed while a popup is shown, and restored by ClosePopup.
        /// </summary>
        Microsoft.Phone.Shell.IApplicationBar appbar;
        Microsoft.Phone.Controls.PhoneApplicationPage rootPage;
        Popup popup;
        /// <summary>
        /// Frame whose Navigating event is hooked while a popup is shown.
        /// </summary>
        Microsoft.Phone.Controls.PhoneApplicationFrame rootVisual;
        /// <summary>
        /// Overlay grid of the current popup. In the login form it is collapsed by the first
        /// completed navigation.
        /// </summary>
        Grid _shadowBorder;
        /// <summary>
        /// Stacks a script-enabled WebBrowser, sized to the screen, under an overlay grid with a
        /// dimmed border, the login text and a progress bar. The overlay hides the browser until
        /// its first page has loaded, and the browser's Navigated and NavigationFailed events drive
        /// the rest of the login.
        /// </summary>
        private UIElement GenerateLoginForm()
        {

            Grid stack = new Grid();

            Microsoft.Phone.Controls.WebBrowser wb = new Microsoft.Phone.Controls.WebBrowser();
            wb.IsScriptEnabled = true;
            wb.Navigated += wb_Navigated;
            wb.NavigationFailed += wb_NavigationFailed;
            wb.Height = Application.Current.RootVisual.RenderSize.Height;
            wb.Width = Application.Current.RootVisual.RenderSize.Width;
            stack.Children.Add(wb);


            Grid wbStack = new Grid();
            _shadowBorder = wbStack;


            Border shadowBorder = new Border();
            shadowBorder.Background = new SolidColorBrush(Colors.Black);
            shadowBorder.Opacity = .8;
            wbStack.Children.Add(shadowBorder);


            ProgressBar b = new ProgressBar();
            b.IsIndeterminate = true;
            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Vertical;
            panel.VerticalAlignment = VerticalAlignment.Center;

            TextBox txt = new TextBox();
            txt.Text = LoginText;
            txt.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            txt.Foreground = new SolidColorBrush(Colors.White);
            txt.BorderThickness = new Thickness(0);
            panel.Children.Add(txt);
            panel.Children.Add(b);

            wbStack.Children.Add(panel);

            stack.Children.Add(wbStack);

            // Navigation starts while the form is being built, so the Navigated events that follow
            // arrive after the popup has opened.
            wb.Navigate(new Uri(GenerateLoginUrl(), UriKind.Absolute));

            return stack;
        }

        /// <summary>
        /// A failed page load goes through CancelProcess. In the login state it closes the popup
        /// and reports Canceled with this message.
        /// </summary>
        void wb_NavigationFailed(object sender, System.Windows.Navigation.NavigationFailedEventArgs e)
        {
            CancelProcess("Navigation error. Please check your internet connection.");
        }

        private bool _isFirst = true;
        /// <summary>
        /// Watches each page the login browser loads. Pages outside the desktop redirect address
        /// are ignored apart from hiding the overlay once. A redirect carrying "?code" starts the
        /// code-for-token exchange, and any other redirect is read from its fragment.
        /// </summary>
        void wb_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            if (_isFirst)
            {
                _isFirst = false;
                _shadowBorder.Visibility = System.Windows.Visibility.Collapsed;
            }


            // The lower-cased address is used only for matching. The code itself is cut from the
            // original address, so its case is kept.
            if (e.Uri.AbsoluteUri.ToLower().Contains("https://oauth.live.com/desktop?code"))
            {
                // Keeps everything after the first '?'. Example: a redirect ending in "?code=ABC"
                // gives "code=ABC", which splits into ["code","ABC"], so TokenCode becomes "ABC".
                string fragment = e.Uri.AbsoluteUri.Remove(0, e.Uri.AbsoluteUri.IndexOf('?') + 1);
                string[] keyValPairs = fragment.Split('=');
                if (keyValPairs[0] == "code")
                {
                    TokenCode = keyValPairs[1];
                    // The redirect_uri here has to be the same as the one in LoginUrl. The client
                    // secret and code travel in the query string of this token request.
                    string param = "client_id=" + AppID +
                                    "&redirect_uri=https%3A%2F%2Foauth.live.com%2Fdesktop" +
                                    "&client_secret=" + SecretID +
                                    "&code=" + TokenCode +
                                    "&grant_type=authorization_code";

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://oauth.live.com/token?" + param);
                    // This callback runs on a background thread, so the login event is marshalled
                    // to the UI thread through the dispatcher below.
                    request.BeginGetResponse(result =>
                    {
                        HttpWebRequest webrequest = result.AsyncState as HttpWebRequest;

                        try
                        {
                            using (WebResponse response = webrequest.EndGetResponse(result))
                            {
                                using (Stream stre = response.GetResponseStream())
                                {
                                    // The JSON reply is read into WindowsLiveAuthorizationCode,
                                    // which supplies the access token, expiry, refresh token and
                                    // code for the new LiveUserToken.
                                    DataContractJsonSerializer des = new DataContractJsonSerializer(typeof(ObjectClasses.WindowsLiveAuthorizationCode));
                                    ObjectClasses.WindowsLiveAuthorizationCode code = des.ReadObject(stre) as ObjectClasses.WindowsLiveAuthorizationCode;
                                    RefreshToken = code.RefreshToken;
                                    UserToken = new LiveUserToken(code.AccessToken, code.ExpiresIn, keyValPairs[1], code.RefreshToken);

                                    EventArgClasses.LoginResultEventArgs args = new EventArgClasses.LoginResultEventArgs(LoginResult.Logged, "");
                                    // The token is saved before the event is raised, so a handler
                                    // that reads storage or restarts the app already sees it.
                                    SaveToIsolatedStorage();

                                    if (OnLoginComplete != null)
                                    {
                                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                                        {
                                            OnLoginComplete(this, args);
                                        });
                                    }
                                }
                            }
                        }
                        catch (Exception dse)
                        {
                            // Any failure, whether network, an HTTP error status that
                            // EndGetResponse throws as WebException, or unreadable JSON, is
                            // reported as AccessDenied with the exception message.
                            EventArgClasses.LoginResultEventArgs args = new EventArgClasses.LoginResultEventArgs(LoginResult.AccessDenied, dse.Message);
                            if (OnLoginComplete != null)
                            {
                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                {
                                    OnLoginComplete(this, args);
                                });
                            }
                        }
                    }, request);
                    // The popup closes and the state returns to Idle as soon as the exchange
                    // starts, before its reply arrives. The exchange request is not stored in
                    // currentRequest, so CancelAsync cannot abort it.
                    ClosePopup();

                    _currentProcessType = CurrentProcessType.Idle;
                }
            }
            else if (e.Uri.AbsoluteUri.ToLower().Contains("https://oauth.live.com/desktop"))
            {
                // Other redirects carry their values in the fragment. The leading '#' is trimmed
                // after HTML decoding. Example: "#access_token=T&expires_in=3600" yields access
                // token "T" and expiry "3600".
                string fragment = System.Net.HttpUtility.HtmlDecode(e.Uri.Fragment).TrimStart('#');

                string accessError = "";

                string accessToken = "";
                string expiresIn = "";

                string[] keyValPairs = fragment.Split('&');

                foreach (string pair in keyValPairs)
                {
                    string[] splitPair = pair.Split('=');

                    // Pairs that do not split into exactly a key and a value are skipped.
                    if (splitPair.Length == 2)
                    {

                        if (splitPair[0] == "access_token")
                        {
                            accessToken = splitPair[1];

                        }
                        else if (splitPair[0] == "expires_in")
                        {
                            expiresIn = splitPair[1];
                        }
                        else if (splitPair[0] == "refresh_token")
                        {
                            RefreshToken = splitPair[1];
                        }
                        else if (splitPair[0] == "error")
                        {
                            accessToken = "";
                            expiresIn = "";
                            accessError = "Access denied";
                            break;
                        }
                    }

                }

                {
                    EventArgClasses.LoginResultEventArgs args = null;
                    // Both values are required. A redirect with no fragment, for example one that
                    // carries only a query string, leaves both empty and reports AccessDenied with
                    // an empty message.
                    if (accessToken == "" || expiresIn == "")
                    {
                        // Clears only the token in memory. A copy already saved in isolated
                        // storage stays there.
                        UserToken = null;
                        args = new EventArgClasses.LoginResultEventArgs(LoginResult.AccessDenied, accessError);
                    }
                    else
                    {
                        // This path has no authorization code, so an empty string is passed in
                        // that position.
                        UserToken = new LiveUserToken(accessToken, expiresIn, "", RefreshToken);
                        args = new EventArgClasses.LoginResultEventArgs(LoginResult.Logged, accessError);

                        SaveToIsolatedStorage();
                    }
                    ClosePopup();
                    _currentProcessType = CurrentProcessType.Idle;

                    if (OnLoginComplete != null)
                    {
                        // Navigated is raised on the UI thread, so this event is raised directly,
                        // without the dispatcher.
                        OnLoginComplete(this, args);
                    }
                }
            }
        }

        /// <summary>
        /// Save writes the settings immediately, so the token survives the app being closed. It is
        /// called from background callbacks as well as the UI thread.
        /// </summary>
        private void SaveToIsolatedStorage()
        {
            IsolatedStorageSettings.ApplicationSettings[IsoSettingsName] = UserToken;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }
        /// <summary>
        /// Undoes ShowLoginPage or ShowRefreshPage: it removes the Navigating and BackKeyPress
        /// handlers so later navigation behaves normally, puts the saved application bar back and
        /// closes the popup. `popup` is set to null, so a second call skips the close step.
        /// </summary>
        private void ClosePopup()
        {
            try
            {
                if (rootVisual != null)
                {
                    rootVisual.Navigating -= rootVisual_Navigating;
                }
                if (rootPage != null)
                {
                    rootPage.BackKeyPress -= rootPage_BackKeyPress;
                }
            }
            catch { }
            rootPage.ApplicationBar = appbar;
            if (popup != null)
            {
                popup.IsOpen = false;
                popup = null;
            }
        }

        /// <summary>
        /// Generates live login url with current Client ID and Scope
        /// </summary>
        /// <returns></returns>
        private string GenerateLoginUrl()
        {
            // Example: AppID "X" with Scope "wl.offline_access%20wl.skydrive" fills {0} and {1}.
            // Scope is already percent-encoded, so it is inserted without further encoding.
            return string.Format(LoginUrl, AppID, Scope);
        }


        /// <summary>
        /// Cancels any process that is running.
        /// </summary>
        public void CancelAsync()
        {
            // Runs the cleanup for whatever the current state is, with an empty message. When the
            // client is Idle it does nothing but set Idle again.
            CancelProcess();
        }

        /// <summary>
        /// Updates the file properties asynchronously.
        /// </summary>
        /// <param name="state">Identifier will be returned with updatecompletehandler</param>
        /// <param name="file">File path</param>
        /// <param name="property">JSON property</param>
        /// <exception cref="System.Exception">Not logged in.</exception>
        public void UpdateFilePropertryAsync(object state, string file, string property)
        {
            // There is no Idle check here, so a running operation's state and currentRequest are
            // overwritten and only this request can then be aborted.
            if (UserToken != null)
            {
                this._currentProcessType = CurrentProcessType.UpdatingProperties;
                string url = GenerateUpdateUrl(file);
                HttpWebRequest uploadRequest = WebRequest.Create(url) as HttpWebRequest;
                currentRequest = uploadRequest;
                uploadRequest.Method = "PUT";
                uploadRequest.ContentType = "application/json";

                // The calling thread blocks until the request-stream callback signals or 60000 ms
                // (one minute) pass.
                System.Threading.AutoResetEvent dataReady = new System.Threading.AutoResetEvent(false);
                Stream stream = null;
                AsyncCallback cb = asynchronousResult =>
                {
                    try
                    {
                        stream = uploadRequest.EndGetRequestStream(asynchronousResult);
                    }
                    catch
                    {
                        // A failed EndGetRequestStream still signals, but with a null stream. The
                        // StreamWriter below then throws on the null stream, and the catch aborts
                        // the request and reports the error.
                        stream = null;
                    }
                    dataReady.Set();
                };
                uploadRequest.BeginGetRequestStream(cb, uploadRequest);


                // After a timeout the Timeout error is raised and the method returns without
                // sending a body.
                if (!dataReady.WaitOne(60000))
                {
                    UpdateError("Timeout", state);
                    return;
                }
                try
                {
                    // Disposing the writer closes the request stream. That ends the JSON body,
                    // which must happen before BeginGetResponse.
                    using (StreamWriter sw = new StreamWriter(stream))
                    {
                        sw.Write(property);
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        uploadRequest.Abort();
                        if (stream != null) stream.Close();
                        UpdateError(e.Message, state);
                        return;
                    }
                    catch
                    {
                    }
                }


                // Carries the request and the caller's state to the completion callback.
                HttpRequestArguments args = new HttpRequestArguments();
                args.request = uploadRequest;
                args.state = state;
                uploadRequest.BeginGetResponse(this.AsynUpdateComplete, args);

            }
            else
            {
                throw new Exception("Not logged in.");
            }
        }

        /// <summary>
        /// Runs on a background thread. Any response that EndGetResponse returns counts as success:
        /// the body is read and discarded, and Done is reported with the caller's state.
        /// </summary>
        private void AsynUpdateComplete(IAsyncResult e)
        {
            HttpRequestArguments args = e.AsyncState as HttpRequestArguments;
            HttpWebResponse response = null;
            String result = "";
            try
            {
                response = args.request.EndGetResponse(e) as HttpWebResponse;
                if (response == null)
                {
                    if (result != "")
                    {

                        UpdateError(result, args.state);
                    }
                    return;
                }

                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {

                    result = sr.ReadToEnd();
                }
            }
            catch (Exception exx)
            {

                // A RequestCanceled failure comes from an abort that CancelProcess has already
                // reported, so it is swallowed. Any other failure raises Error with the exception
                // message.
                if (exx is WebException)
                {

                    WebException ex = exx as WebException;
                    if (ex.Status != System.Net.WebExceptionStatus.RequestCanceled)
                    {
                        result = exx.Message;
                    }
                    else
                    {
                        result = "";
                    }
                }
                else
                {
                    result = exx.Message;
                }
                if (result != "")
                {

                    UpdateError(result, args.state);
                }

                return;
            }

            UpdateDone(args.state);


        }

        /// <summary>
        /// Uploads a file asynchronously.
        /// </summary>
        /// <param name="folder">Destination folder</param>
        /// <param name="fileName">Destination file name</param>
        /// <param name="fileStream">File to upload</param>
        /// <param name="autoCloseStream">Should it close the stream after upload?</param>
        /// <param name="state">Identifier will be returned with uploadcompletehandler</param>
        /// <exception cref="System.Exception">Not Logged in</exception>
        public void UploadFileAsync(string folder, string fileName, Stream fileStream, bool autoCloseStream, object state)
        {
            // Without a network the error is raised synchronously on the calling thread. The
            // source stream is closed first if this call owns it.
            if (!Microsoft.Phone.Net.NetworkInformation.DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (autoCloseStream)
                {
                    try
                    {
                        fileStream.Close();
                    }
                    catch { }
                }
                UploadError("No network", state);
                return;
            }
            if (UserToken != null)
            {
                // Each upload gets a new worker whose DoWork runs on a thread-pool thread, so the
                // method returns at once.
                _worker = new BackgroundWorker();
                _worker.WorkerSupportsCancellation = true;

                _worker.DoWork += new DoWorkEventHandler(_startUploadAsync);
                // Bundles the destination, source stream, ownership flag and caller state for the
                // worker.
                UploadFileArguments args = new UploadFileArguments();
                args.FileName = fileName;
                args.FileStream = fileStream;
                args.FolderName = folder;
                args.State = state;
                args.AutoCloseStream = autoCloseStream;
                _worker.RunWorkerAsync(args);

            }
            else
            {
                throw new Exception("Not logged in.");
            }
        }
        /// <summary>
        /// Copies the source stream into a PUT request in 64 KiB chunks on the worker thread,
        /// reports progress per chunk, and then requests the response, which AsynUploadFileComplete
        /// handles.
        /// </summary>
        private void _startUploadAsync(object sender, DoWorkEventArgs e)
        {
            // The state is set on the worker thread rather than when UploadFileAsync is called, so
            // a CancelAsync made in between still sees the earlier state.
            _currentProcessType = CurrentProcessType.Uploading;
            BackgroundWorker bw = sender as BackgroundWorker;
            UploadFileArguments uploadFileArguments = e.Argument as UploadFileArguments;

            // The folder id goes into the path, the encoded file name follows "/files/", and the
            // token goes in the query.
            string url = GenerateUploadUrl(uploadFileArguments);
            HttpWebRequest uploadRequest = WebRequest.Create(url) as HttpWebRequest;
            currentRequest = uploadRequest;
            uploadRequest.Method = "PUT";

            // Same one-minute wait for the request stream as in UpdateFilePropertryAsync. A failed
            // stream leaves `stream` null, and the first Write in the copy loop then throws into
            // the catch below.
            System.Threading.AutoResetEvent dataReady = new System.Threading.AutoResetEvent(false);
            Stream stream = null;
            AsyncCallback cb = asynchronousResult =>
            {
                try
                {
                    stream = uploadRequest.EndGetRequestStream(asynchronousResult);
                }
                catch
                {
                    stream = null;
                }
                dataReady.Set();
            };
            uploadRequest.BeginGetRequestStream(cb, uploadRequest);


            if (!dataReady.WaitOne(60000))
            {
                UploadError("Timeout", uploadFileArguments.State);
                try { if (uploadFileArguments.AutoCloseStream)uploadFileArguments.FileStream.Close(); }
                catch { }
                return;
            }

            // The outer loop exists so that a failed cleanup after a cancel can re-enter the copy
            // through continue. Every other path leaves it through break or return.
            while (true)
            {
                try
                {
                    bool uploadFinished = false;
                    do
                    {

                        byte[] bytes = new byte[65536];
                        // The source must be seekable, because Position and Length are read for
                        // every chunk. A stream that does not support Length throws here and is
                        // reported as an upload error.
                        int bytesRead = uploadFileArguments.FileStream.Read(bytes, 0, 65536);
                        // Progress is based on source position after the read, before the write.
                        // Example: Length 200000 gives 32 after the first 65536 bytes and 98 after
                        // three chunks. The fourth read of 3392 bytes gives 100, and the final
                        // read of 0 bytes reports 100 again before finishing.
                        int perc = (int)(((double)uploadFileArguments.FileStream.Position / (double)uploadFileArguments.FileStream.Length) * 100);
                        ReportProgress(perc);
                        if (bytesRead == 0)
                        {
                            if (uploadFileArguments.AutoCloseStream)
                                uploadFileArguments.FileStream.Close();
                            // Reaching the end of the source is the only way to finish the upload
                            // and go on to the response.
                            uploadFinished = true;
                            break;
                        }
                        else
                        {
                            stream.Write(bytes, 0, bytesRead);
                            stream.Flush();
                        }
                    } while (!bw.CancellationPending);
                    if (uploadFinished)
                    {
                        break;
                    }
                    // Canceled: the request is aborted and the streams are closed without raising
                    // an event, because CancelProcess has already raised Canceled.
                    try
                    {
                        uploadRequest.Abort();
                        stream.Close();
                        if (uploadFileArguments.AutoCloseStream)
                            uploadFileArguments.FileStream.Close();
                        return;
                    }
                    catch
                    {
                        continue;
                    }
                }
                catch (Exception exx)
                {
                    try
                    {
                        if (uploadFileArguments.AutoCloseStream)
                            uploadFileArguments.FileStream.Close();
                        if (stream != null)
                            stream.Close();
                        uploadRequest.Abort();
                        UploadError(exx.Message, uploadFileArguments.State);
                        return;
                    }
                    catch
                    {
                    }
                }
                break;
            }
            // Closing the request stream ends the body, and it must be closed before the response
            // is requested.
            stream.Close();


            HttpRequestArguments args = new HttpRequestArguments();
            args.request = uploadRequest;
            args.state = uploadFileArguments.State;
            uploadRequest.BeginGetResponse(this.AsynUploadFileComplete, args);

        }

        /// <summary>
        /// Runs on a background thread. It reads the JSON reply to get the new file's id and source
        /// location and reports Done, or reports an error unless the failure came from a cancel
        /// abort.
        /// </summary>
        private void AsynUploadFileComplete(IAsyncResult e)
        {
            HttpRequestArguments args = e.AsyncState as HttpRequestArguments;
            HttpWebResponse response = null;
            String result = "";

            String fileId = "";
            String fileLocation = "";
            try
            {
                response = args.request.EndGetResponse(e) as HttpWebResponse;
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {

                    result = sr.ReadToEnd();
                }

                try
                {
                    using (StringReader reader = new StringReader(result))
                    {
                        JsonReader jsonReader = new JsonReader(reader);
                        IDictionary<string, object> dictionary = jsonReader.ReadValue() as IDictionary<string, object>;
                        List<object> oList = new List<object>();
                        // A reply with a "data" array is read item by item, while any other reply
                        // is treated as a single item. Either way the loop keeps the values of the
                        // last item.
                        if (dictionary.ContainsKey("data"))
                        {
                            oList = (List<object>)dictionary["data"];
                        }
                        else
                        {
                            oList.Add(dictionary);
                        }
                        foreach (IDictionary<string, object> key in oList)
                        {
                            fileId = key["id"] as string;
                            fileLocation = key["source"] as string;


                        }
                    }
                }
                catch
                {
                }
            }
            catch (Exception exx)
            {

                if (exx is WebException)
                {

                    WebException ex = exx as WebException;
                    if (ex.Status != System.Net.WebExceptionStatus.RequestCanceled)
                    {
                        result = exx.Message;
                    }
                    else
                    {
                        result = "";
                    }
                }
                else
                {
                    result = exx.Message;
                }

            }

            // `response` stays null only when EndGetResponse threw. The error is then reported,
            // unless the message is empty because the abort came from a cancel.
            if (response == null)
            {
                if (result != "")
                {

                    UploadError(result, args.state);
                }
                return;
            }





            UploadDone(args.state, fileId, fileLocation);


        }

        /// <summary>
        /// Called from the upload worker thread, so handlers that update UI must dispatch to it
        /// themselves.
        /// </summary>
        private void ReportProgress(int perc)
        {
            if (OnUploadProgressChanged != null)
            {
                EventArgClasses.OperationProgressEventArgs args = new EventArgClasses.OperationProgressEventArgs(perc);
                OnUploadProgressChanged(this, args);
            }
        }

        /// <summary>
        /// The state becomes Idle before the event, so a handler may start a call that requires
        /// Idle, such as GetFilesAsync.
        /// </summary>
        private void UploadDone(object state, string id, string location)
        {
            _currentProcessType = CurrentProcessType.Idle;
            if (OnUploadComplete != null)
            {
                EventArgClasses.UploadFileEventArgs args = new EventArgClasses.UploadFileEventArgs(UploadFileResult.Done, "", state, id, location);
                OnUploadComplete(this, args);
            }
        }
        private void UpdateDone(object state)
        {
            _currentProcessType = CurrentProcessType.Idle;
            if (OnUpdateComplete != null)
            {
                EventArgClasses.UpdateFileEventArgs args = new EventArgClasses.UpdateFileEventArgs(OperationResult.Done, "", state);
                OnUpdateComplete(this, args);
            }
        }

        private void CancelUpload()
        {
            _currentProcessType = CurrentProcessType.Idle;
            if (OnUploadComplete != null)
            {
                // Uses a null state and empty id and location, because the caller's state is not
                // available to CancelProcess.
                EventArgClasses.UploadFileEventArgs args = new EventArgClasses.UploadFileEventArgs(UploadFileResult.Canceled, "Canceled", null, "", "");
                OnUploadComplete(this, args);
            }
        }

        /// <summary>
        /// Also raised synchronously from UploadFileAsync when there is no network, and from the
        /// worker on a timeout or copy failure.
        /// </summary>
        private void UploadError(string error, object state)
        {
            _currentProcessType = CurrentProcessType.Idle;
            if (OnUploadComplete != null)
            {
                EventArgClasses.UploadFileEventArgs args = new EventArgClasses.UploadFileEventArgs(UploadFileResult.Error, error, state, "", "");
                OnUploadComplete(this, args);
            }
        }

        private void UpdateError(string error, object state)
        {
            _currentProcessType = CurrentProcessType.Idle;
            if (OnUpdateComplete != null)
            {
                EventArgClasses.UpdateFileEventArgs args = new EventArgClasses.UpdateFileEventArgs(OperationResult.Error, error, state);
                OnUpdateComplete(this, args);
            }
        }

        /// <summary>
        /// The file name is URL-encoded, while the folder id is inserted as given.
        /// </summary>
        private string GenerateUploadUrl(UploadFileArguments uploadFileArguments)
        {

            string url = "https://apis.live.net/v5.0/" + uploadFileArguments.FolderName + "/files/" + HttpUtility.UrlEncode(uploadFileArguments.FileName) + "?access_token=" + UserToken.Token;
            return url;
        }

        /// <summary>
        /// The whole item id is URL-encoded into the path, and the PUT body carries the new
        /// property values.
        /// </summary>
        private string GenerateUpdateUrl(string file)
        {

            string url = "https://apis.live.net/v5.0/" + HttpUtility.UrlEncode(file) + "?access_token=" + UserToken.Token;

            return url;
        }

        /// <summary>
        /// Same item path as GenerateUpdateUrl, with the shared_read_link segment appended.
        /// </summary>
        private string GenerateShareLink(string file)
        {

            string url = "https://apis.live.net/v5.0/" + HttpUtility.UrlEncode(file) + "/shared_read_link?access_token=" + UserToken.Token;

            return url;
        }

        /// <summary>
        /// The folder id is used as given and followed by a slash. The reply is a listing that
        /// StartGetFilesAsync reads.
        /// </summary>
        private string GenerateGetFilesUrl(string folder)
        {

            string url = "https://apis.live.net/v5.0/" + folder + "/?access_token=" + UserToken.Token;
            return url;
        }

        /// <summary>
        /// The "/content/" segment selects the file's bytes rather than its metadata.
        /// </summary>
        private string GenerateDownloadFilesUrl(string fileName)
        {

            string url = "https://apis.live.net/v5.0/" + fileName + "/content/?access_token=" + UserToken.Token;
            return url;
        }

        /// <summary>
        /// The URL holds only the parent folder, and `newFolder` is not used here. The new name
        /// travels in the POST body built in GetRequestStreamForFolderCreeation.
        /// </summary>
        private string GenerateCreateFolderUrl(string folder, string newFolder)
        {

            string url = "https://apis.live.net/v5.0/" + folder + "?access_token=" + UserToken.Token;
            return url;
        }


        /// <summary>
        /// Renew user's token
        /// </summary>
        /// <param name="state">Identifier</param>
        public void RenewToken(object state)
        {
            // A call made while busy returns without a popup or a request.
            if (_currentProcessType != CurrentProcessType.Idle)
            {
                return;
            }
            // The popup is shown before the request starts, so Back or a frame navigation during
            // the renewal goes through the RenewToken branch of CancelProcess.
            ShowRefreshPage();
            _currentProcessType = CurrentProcessType.RenewToken;

            Dictionary<string, string> ParameterDictionary = new Dictionary<string, string>();
            ParameterDictionary.Add("client_id", AppID);
            ParameterDictionary.Add("client_secret", SecretID);
            ParameterDictionary.Add("redirect_uri", "https://oauth.live.com/desktop");
            // UserToken must be non-null here, because its refresh token is read. LoginAsync calls
            // this method only when a refresh token is present.
            ParameterDictionary.Add("refresh_token", UserToken.RefreshToken);
            ParameterDictionary.Add("grant_type", "refresh_token");



            // Builds "key=value" pairs joined by "&". Each value is URL-encoded, so the redirect
            // address and any reserved characters in the secret or token survive the query string.
            System.Text.StringBuilder qc = new System.Text.StringBuilder();

            foreach (var item in ParameterDictionary)
            {
                if (qc.Length > 0)
                    qc.Append("&");

                var encoded = System.Net.HttpUtility.UrlEncode(item.Value);

                qc.AppendFormat("{0}={1}", item.Key, encoded);
            }


            var uri = @"https://oauth.live.com/token?" + qc.ToString();
            var httpWebRequest = WebRequest.CreateHttp(uri);

            ArgumentClasses.RenewTokenArguments args = new ArgumentClasses.RenewTokenArguments();
            args.Request = httpWebRequest;
            args.State = state;
            // Stored so that CancelProcess can abort the renewal request.
            currentRequest = httpWebRequest;
            try
            {
                // BeginGetResponse can throw before any callback runs. In that case the failure is
                // reported here as AccessDenied, synchronously.
                httpWebRequest.BeginGetResponse(this.StartRenewTokenAsync, args);
            }
            catch (Exception ex)
            {
                if (OnLoginComplete != null)
                {
                    EventArgClasses.LoginResultEventArgs args2 = new EventArgClasses.LoginResultEventArgs(LoginResult.AccessDenied, ex.Message);
                    ClosePopup();
                    OnLoginComplete(this, args2);
                }

                _currentProcessType = CurrentProcessType.Idle;
            }

        }

        /// <summary>
        /// This runs on a background thread. The success path closes the popup through the
        /// dispatcher, and the error path, when a handler is set, closes it and raises the handler
        /// through the dispatcher too.
        /// </summary>
        private void StartRenewTokenAsync(IAsyncResult e)
        {

            try
            {
                ArgumentClasses.RenewTokenArguments args = e.AsyncState as ArgumentClasses.RenewTokenArguments;
                HttpWebRequest request = args.Request;

                using (WebResponse response = request.EndGetResponse(e))
                {
                    using (Stream stream = response.GetResponseStream())
                    {


                        DataContractJsonSerializer help = new DataContractJsonSerializer(typeof(SkyDriveClient.ObjectClasses.WindowsLiveAuthorizationCode));
                        ObjectClasses.WindowsLiveAuthorizationCode code = help.ReadObject(stream) as ObjectClasses.WindowsLiveAuthorizationCode;
                        // The existing token object is changed in place rather than replaced, and
                        // then saved again under the same key.
                        UserToken.RefreshToken = code.RefreshToken;
                        UserToken.Token = code.AccessToken;

                        int i = 0;
                        // The expiry is set 20 seconds early: an "expires_in" of "3600" gives now
                        // plus 3580 seconds. An unparsable value leaves the old, already passed
                        // expiry, so RenewRequired stays true.
                        if (Int32.TryParse(code.ExpiresIn, out i))
                        {
                            UserToken.ExpiresIn = DateTime.Now.AddSeconds(i - (20));
                        }

                        // Set before the save and the dispatched event, so the event handler
                        // already sees Idle.
                        _currentProcessType = CurrentProcessType.Idle;
                        SaveToIsolatedStorage();
                        if (OnLoginComplete != null)
                        {
                            EventArgClasses.LoginResultEventArgs args2 = new EventArgClasses.LoginResultEventArgs(LoginResult.Logged, "");
                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                ClosePopup();
                                OnLoginComplete(this, args2);
                            });
                        }
                        else
                        {

                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                ClosePopup();
                            });
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                if (OnLoginComplete != null)
                {
                    EventArgClasses.LoginResultEventArgs args2 = new EventArgClasses.LoginResultEventArgs(LoginResult.AccessDenied, ex.Message);
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        ClosePopup();
                        OnLoginComplete(this, args2);
                    });
                }
            }
            // Reached after both the success and the error paths.
            _currentProcessType = CurrentProcessType.Idle;
        }


        /// <summary>
        /// Gets files info. from folder asynchonously
        /// </summary>
        /// <param name="folder">folder id</param>
        /// <param name="state">identifier</param>
        public void GetFilesAsync(string folder, object state)
        {
            // A call made while another tracked operation runs returns without any event, so the
            // caller gets no result for it.
            if (_currentProcessType != CurrentProcessType.Idle)
            {
                return;
            }
            // The URL is built before the state changes. Building it reads UserToken.Token, so a
            // missing token throws here and the client stays Idle.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(GenerateGetFilesUrl(folder));
            _currentProcessType = CurrentProcessType.GettingFiles;
            currentRequest = httpWebRequest;
            httpWebRequest.Method = "GET";


            ArgumentClasses.GetFilesArguments args = new SkyDriveClient.ArgumentClasses.GetFilesArguments();
            args.Request = httpWebRequest;
            args.State = state;
            // The request, together with the caller's state, is finished by StartGetFilesAsync on
            // a background thread.
            httpWebRequest.BeginGetResponse(this.StartGetFilesAsync, args);
        }

        /// <summary>
        /// Downloads file asynchonously
        /// </summary>
        /// <param name="fileID">file ID</param>
        /// <param name="state">identifier</param>
        public void DownloadFilesAsync(string fileID, object state)
        {
            // Like GetFilesAsync, a busy client ignores the call without raising an event.
            if (_currentProcessType != CurrentProcessType.Idle)
            {
                return;
            }
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(GenerateDownloadFilesUrl(fileID));
            _currentProcessType = CurrentProcessType.Downloading;
            currentRequest = httpWebRequest;
            httpWebRequest.Method = "GET";


            ArgumentClasses.DownloadFileAgruments args = new SkyDriveClient.ArgumentClasses.DownloadFileAgruments();
            args.Request = httpWebRequest;
            args.State = state;
            httpWebRequest.BeginGetResponse(this.StartDownloadFilesAsync, args);
        }

        /// <summary>
        /// Hands the open response stream to the handler on the callback thread. This method does
        /// not close it, so the handler has to read it during the event.
        /// </summary>
        private void StartDownloadFilesAsync(IAsyncResult e)
        {
            SkyDriveClient.ArgumentClasses.DownloadFileAgruments args = (SkyDriveClient.ArgumentClasses.DownloadFileAgruments)e.AsyncState;
            HttpWebResponse webResponse = null;
            Stream steam = null;
            try
            {
                webResponse = args.Request.EndGetResponse(e) as HttpWebResponse;
                steam = webResponse.GetResponseStream();

                if (OnDownloadFileComplete != null)
                {
                    EventArgClasses.DownloadFileEnevtAgrs args2 = new EventArgClasses.DownloadFileEnevtAgrs(OperationResult.Done, args.State, "", steam);
                    OnDownloadFileComplete(this, args2);
                }
            }
            catch (Exception ex)
            {
                // A RequestCanceled failure stays silent, because CancelProcess has already
                // reported it. Any other failure raises Error with a null stream.
                if (ex is WebException)
                {
                    WebException wex = ex as WebException;
                    string message = "";
                    if (wex.Status != System.Net.WebExceptionStatus.RequestCanceled)
                    {
                        message = ex.Message;
                    }
                    else
                    {
                        message = "";
                    }
                    if (OnDownloadFileComplete != null && message != "")
                    {
                        EventArgClasses.DownloadFileEnevtAgrs args2 = new EventArgClasses.DownloadFileEnevtAgrs(OperationResult.Error, args.State, message, null);
                        OnDownloadFileComplete(this, args2);
                    }
                }
                else
                {
                    if (OnDownloadFileComplete != null)
                    {
                        EventArgClasses.DownloadFileEnevtAgrs args2 = new EventArgClasses.DownloadFileEnevtAgrs(OperationResult.Error, args.State, ex.Message, null);
                        OnDownloadFileComplete(this, args2);
                    }
                }
            }
            // Idle is set only after the handler returns, so a call to GetFilesAsync,
            // DownloadFilesAsync or CreateFolderAsync made inside the handler still finds the
            // Downloading state and returns.
            _currentProcessType = CurrentProcessType.Idle;

        }

        /// <summary>
        /// Turns the folder listing reply into SkyDriveFileItem objects and raises
        /// OnGetFilesComplete on the callback thread. Idle is set only after the handler returns.
        /// </summary>
        private void StartGetFilesAsync(IAsyncResult e)
        {
            ArgumentClasses.GetFilesArguments args = e.AsyncState as ArgumentClasses.GetFilesArguments;
            HttpWebResponse webResponse = null;


            try
            {
                webResponse = args.Request.EndGetResponse(e) as HttpWebResponse;
                List<ObjectClasses.SkyDriveFileItem> files = new List<SkyDriveClient.ObjectClasses.SkyDriveFileItem>();
                if (webResponse != null)
                {
                    StreamReader reader = new StreamReader(webResponse.GetResponseStream());
                    string json = reader.ReadToEnd();
                    reader.Close();
                    using (StringReader jreader = new StringReader(json))
                    {
                        JsonReader jsonReader = new JsonReader(jreader);
                        IDictionary<string, object> jsonObjectDictionary = jsonReader.ReadValue() as IDictionary<string, object>;

                        List<object> oList = new List<object>();
                        // A folder listing has a "data" array, and any other reply is taken as a
                        // single item. Example: {"data":[{...},{...}]} gives two items, while
                        // {"id":"x",...} gives one.
                        if (jsonObjectDictionary.ContainsKey("data"))
                        {
                            oList = (List<object>)jsonObjectDictionary["data"];
                        }
                        else
                        {
                            oList.Add(jsonObjectDictionary);
                        }


                        foreach (IDictionary<string, object> key in oList)
                        {
                            ObjectClasses.SkyDriveFileItem file = new ObjectClasses.SkyDriveFileItem();
                            // The id is read directly with an `as string` cast, and the other
                            // fields are read through the DictReader helpers.
                            file.id = key["id"] as string;
                            file.name = DictReader.GetString(key, "name");
                            file.description = DictReader.GetString(key, "description");
                            file.parent_id = DictReader.GetString(key, "parent_id");
                            file.size = DictReader.GetLong(key, "size");
                            file.upload_location = DictReader.GetString(key, "upload_location");
                            file.comments_count = DictReader.GetInt(key, "comments_count");
                            file.comments_enabled = DictReader.GetBool(key, "comments_enabled");
                            file.is_embeddable = DictReader.GetBool(key, "is_embeddable");
                            file.source = DictReader.GetString(key, "source");
                            file.link = DictReader.GetString(key, "link");
                            file.type = DictReader.GetString(key, "type");
                            file.created_time = DictReader.GetDate(key, "created_time");
                            file.updated_time = DictReader.GetDate(key, "updated_time");

                            files.Add(file);
                        }

                        if (OnGetFilesComplete != null)
                        {
                            EventArgClasses.GetFilesEventArgs args2 = new EventArgClasses.GetFilesEventArgs(GetFilesResultEnum.Done, files, args.State, "");
                            OnGetFilesComplete(this, args2);
                        }
                    }


                }
            }

            catch (Exception ex)
            {
                // WebException failures raise Error with the exception message, which is empty
                // when the request was aborted by a cancel. Any other exception, including an
                // unexpected JSON shape, raises Error with its message.
                if (ex is WebException)
                {
                    WebException wex = ex as WebException;
                    string message = "";
                    if (wex.Status != System.Net.WebExceptionStatus.RequestCanceled)
                    {
                        message = ex.Message;
                    }
                    else
                    {
                        message = "";
                    }
                    if (OnGetFilesComplete != null)
                    {
                        EventArgClasses.GetFilesEventArgs args2 = new EventArgClasses.GetFilesEventArgs(GetFilesResultEnum.Error, null, args.State, message);
                        OnGetFilesComplete(this, args2);
                    }
                }
                else
                {
                    if (OnGetFilesComplete != null)
                    {
                        EventArgClasses.GetFilesEventArgs args2 = new EventArgClasses.GetFilesEventArgs(GetFilesResultEnum.Error, null, args.State, ex.Message);
                        OnGetFilesComplete(this, args2);
                    }
                }

            }
            _currentProcessType = CurrentProcessType.Idle;

        }


        /// <summary>
        /// Creates a new folder asynchronously
        /// </summary>
        /// <param name="destinationFolder">folder id that the new folder will be created</param>
        /// <param name="folderName">new folder name</param>
        /// <param name="description">new folder desciption</param>
        /// <param name="state">identifier</param>
        public void CreateFolderAsync(string destinationFolder, string folderName, string description, object state)
        {
            // A busy client ignores the call without raising an event.
            if (_currentProcessType != CurrentProcessType.Idle)
            {
                return;
            }
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(GenerateCreateFolderUrl(destinationFolder, folderName));
            _currentProcessType = CurrentProcessType.CreatingFolder;
            currentRequest = httpWebRequest;
            // The body is written in GetRequestStreamForFolderCreeation once the request stream is
            // available. That callback then requests the response, which BeginCreateFolderAsync
            // handles.
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";

            ArgumentClasses.FolderCreateArguments args = new SkyDriveClient.ArgumentClasses.FolderCreateArguments();
            args.FolderName = folderName;
            args.FolderDescription = description;
            args.Request = httpWebRequest;
            args.State = state;

            httpWebRequest.BeginGetRequestStream(this.GetRequestStreamForFolderCreeation, args);
        }

        /// <summary>
        /// The text as a quoted JSON string, escaped by the JSON serializer; null gives "".
        /// </summary>
        private static string JsonString(string text)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(string)).WriteObject(ms, text ?? "");
                return Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
            }
        }

        /// <summary>
        /// Writes the JSON body for the new folder and, if the write succeeds, starts the response
        /// request. Example: name "Photos" with a null description gives {"name": "Photos",
        /// "description": ""} with CRLF line breaks.
        /// </summary>
        private void GetRequestStreamForFolderCreeation(IAsyncResult e)
        {
            ArgumentClasses.FolderCreateArguments argsParam = e.AsyncState as ArgumentClasses.FolderCreateArguments;
            // The name and description go into the JSON text as escaped JSON strings, so a quote
            // or backslash in either stays part of its value.
            string postData = "{\r\n\"name\": " + JsonString(argsParam.FolderName) + ",\r\n\"description\": " + JsonString(argsParam.FolderDescription) + "\r\n}";
            StreamWriter sw = null;
            try
            {

                Stream stream = argsParam.Request.EndGetRequestStream(e);
                sw = new StreamWriter(stream);
                if (sw != null)
                {
                    sw.Write(postData);
                }
                // Closing the writer closes the request stream and ends the body before the
                // response is requested.
                sw.Close();
                argsParam.Request.BeginGetResponse(this.BeginCreateFolderAsync, argsParam);
            }
            catch (Exception ex)
            {
                if (sw != null)
                {
                    try
                    {
                        sw.Close();
                    }
                    catch { }
                }

                // Failures are reported through ErrorCreateFolder. An abort from a cancel still
                // raises an Error event there, with an empty message.
                if (ex is WebException)
                {
                    WebException wex = ex as WebException;
                    string message = ex.Message;
                    if (wex.Status == System.Net.WebExceptionStatus.RequestCanceled)
                    {
                        message = "";
                    }
                    ErrorCreateFolder(message, argsParam.State);
                }
                else
                {
                    ErrorCreateFolder(ex.Message, argsParam.State);
                }
                return;
            }


        }

        /// <summary>
        /// Only a 201 Created status counts as success. Any other status that EndGetResponse
        /// returns is reported as an error named after the status, such as "OK".
        /// </summary>
        private void BeginCreateFolderAsync(IAsyncResult e)
        {
            ArgumentClasses.FolderCreateArguments args = e.AsyncState as ArgumentClasses.FolderCreateArguments;
            try
            {
                HttpWebResponse response = args.Request.EndGetResponse(e) as HttpWebResponse;
                // Idle is set before either event, so a handler may start another operation that
                // requires Idle.
                _currentProcessType = CurrentProcessType.Idle;
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    if (OnCreateFolderComplete != null)
                    {
                        EventArgClasses.CreateFolderEventArgs a = new EventArgClasses.CreateFolderEventArgs(OperationResult.Done, args.State, "");
                        OnCreateFolderComplete(this, a);
                    }
                }
                else
                {
                    ErrorCreateFolder(response.StatusCode.ToString(), args.State);
                }
                response.Close();
            }
            catch (Exception ex)
            {
                if (ex is WebException)
                {
                    WebException wex = ex as WebException;
                    // For a WebException the message is the status name, for example
                    // "ProtocolError", rather than the exception text. It is empty when the
                    // request was aborted by a cancel.
                    string message = wex.Status.ToString();
                    if (wex.Status == System.Net.WebExceptionStatus.RequestCanceled)
                    {
                        message = "";
                    }
                    ErrorCreateFolder(message, args.State);
                }
                else
                {
                    ErrorCreateFolder(ex.Message, args.State);
                }
            }
        }
        /// <summary>
        /// The event is raised before the state returns to Idle, so a handler that starts
        /// GetFilesAsync or another Idle-gated call is ignored.
        /// </summary>
        private void ErrorCreateFolder(string error, object state)
        {
            if (OnCreateFolderComplete != null)
            {
                EventArgClasses.CreateFolderEventArgs a = new EventArgClasses.CreateFolderEventArgs(OperationResult.Error, state, error);
                OnCreateFolderComplete(this, a);
            }
            _currentProcessType = CurrentProcessType.Idle;
        }

        /// <summary>
        /// Logs out from skydrive.
        /// </summary>
        public void Logout()
        {
            // Save is not called here, so the removal reaches storage at the next Save, for
            // example after a later login.
            if (IsolatedStorageSettings.ApplicationSettings.Contains(IsoSettingsName))
            {
                IsolatedStorageSettings.ApplicationSettings.Remove(IsoSettingsName);
            }
            // With UserToken null, the token-checking methods throw "Not logged in." until
            // LoginAsync succeeds again.
            UserToken = null;
        }

        /// <summary>
        /// Updates the share link property asynchronously.
        /// </summary>
        /// <param name="state">Identifier will be returned with sharelinkcompletehandler</param>
        /// <param name="file">File path</param>
        /// <exception cref="System.Exception">Not logged in.</exception>
        public void ShareLinkPropertryAsync(object state, string file)
        {
            // There is no Idle check here, so a running operation's state and currentRequest are
            // overwritten.
            if (UserToken != null)
            {
                this._currentProcessType = CurrentProcessType.ShareLink;
                string url = GenerateShareLink(file);
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                currentRequest = request;
                request.Method = "GET";

                HttpRequestArguments args = new HttpRequestArguments();
                args.request = request;
                args.state = state;
                request.BeginGetResponse(this.AsynShareLinkComplete, args);

            }
            else
            {
                throw new Exception("Not logged in.");
            }
        }

        /// <summary>
        /// Runs on a background thread and reads the "link" value from the reply. With a "data"
        /// array the last item's link is kept.
        /// </summary>
        private void AsynShareLinkComplete(IAsyncResult e)
        {
            HttpRequestArguments args = e.AsyncState as HttpRequestArguments;
            HttpWebResponse response = null;
            String result = "";
            string link = "";
            try
            {
                response = args.request.EndGetResponse(e) as HttpWebResponse;
                if (response == null)
                {
                    if (result != "")
                    {

                        ShareLinkError(result, args.state);
                    }
                    return;
                }

                string rString;
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {

                    rString = sr.ReadToEnd();
                }


                try
                {
                    using (StringReader sreader = new StringReader(rString))
                    {
                        JsonReader jsonReader = new JsonReader(sreader);
                        IDictionary<string, object> jsonObjectDictionary = jsonReader.ReadValue() as IDictionary<string, object>;
                        List<object> oList = new List<object>();
                        if (jsonObjectDictionary.ContainsKey("data"))
                        {
                            oList = (List<object>)jsonObjectDictionary["data"];
                        }
                        else
                        {
                            oList.Add(jsonObjectDictionary);
                        }


                        foreach (IDictionary<string, object> key in oList)
                        {
                            link = key["link"] as string;


                        }
                    }
                }
                catch
                {

                }
            }
            catch (Exception exx)
            {

                // A RequestCanceled failure stays silent, because CancelProcess has already
                // reported the cancel.
                if (exx is WebException)
                {

                    WebException ex = exx as WebException;
                    if (ex.Status != System.Net.WebExceptionStatus.RequestCanceled)
                    {
                        result = exx.Message;
                    }
                    else
                    {
                        result = "";
                    }
                }
                else
                {
                    result = exx.Message;
                }
                if (result != "")
                {

                    ShareLinkError(result, args.state);
                }

                return;
            }

            ShareLinkDone(args.state, link);


        }

        /// <summary>
        /// The state becomes Idle before the event. The args take the message, the link and then
        /// the caller's state.
        /// </summary>
        private void ShareLinkDone(object state, string link)
        {
            _currentProcessType = CurrentProcessType.Idle;
            if (OnShareLinkComplete != null)
            {
                EventArgClasses.ShareLinkArgs args = new EventArgClasses.ShareLinkArgs(OperationResult.Done, "", link, state);
                OnShareLinkComplete(this, args);
            }
        }

        /// <summary>
        /// Same argument order as ShareLinkDone, with the error text in the message slot and an
        /// empty link.
        /// </summary>
        private void ShareLinkError(string error, object state)
        {
            _currentProcessType = CurrentProcessType.Idle;
            if (OnShareLinkComplete != null)
            {
                EventArgClasses.ShareLinkArgs args = new EventArgClasses.ShareLinkArgs(OperationResult.Error, error, "", state);
                OnShareLinkComplete(this, args);
            }
        }

        /// <summary>
        /// Signatures of this client's completion and progress events. The sender is always the
        /// client instance that raises them.
        /// </summary>
        public delegate void CreateFolderEventHandler(object sender, EventArgClasses.CreateFolderEventArgs e);
        public delegate void DownloadFileEventHandler(object sender, EventArgClasses.DownloadFileEnevtAgrs e);
        public delegate void GetFilesEventHandler(object sender, EventArgClasses.GetFilesEventArgs e);
        public delegate void LoginResultEventHandler(object sender, EventArgClasses.LoginResultEventArgs e);
        public delegate void OperationProgressEventHandler(object sender, EventArgClasses.OperationProgressEventArgs e);
        public delegate void ShareLinkDoneEventHandler(object sender, EventArgClasses.ShareLinkArgs e);
        public delegate void UpdateDoneEventHandler(object sender, EventArgClasses.UpdateFileEventArgs e);
        public delegate void UploadDoneEventHandler(object sender, EventArgClasses.UploadFileEventArgs e);
    }
}
