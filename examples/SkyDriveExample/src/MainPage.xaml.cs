/*
 * Runs each SkydriveClient operation from a button and shows its outcome in one TextBlock per
 * operation. The constructor subscribes a handler to each event once, and each handler formats its
 * result through Show. An upload that ends Done stores its id in fileId. Rename, share and
 * download need that id and print a prompt until it is set. Data is the payload sent on each
 * upload and later compared with the downloaded bytes. Operations are started inside Call, so an
 * exception thrown at start is written to the target text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using SkyDriveClient;
using SkyDriveClient.EventArgClasses;

namespace SkyDriveExample
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Encoded once, so the upload and the later byte comparison use exactly the same 32 bytes.
        /// </summary>
        static readonly byte[] Data = Encoding.UTF8.GetBytes("Hello from the SkyDrive example.");
        readonly SkydriveClient client;
        /// <summary>
        /// Set only by an upload that ends Done and null until then. A failed upload and Logout
        /// both leave it unchanged.
        /// </summary>
        string fileId;

        public MainPage()
        {
            InitializeComponent();
            client = new SkydriveClient("example-app", "example-secret", new string[] { "wl.signin", "wl.skydrive_update" }, null, null);
            // Handlers are attached once for the page's lifetime and never detached.
            client.OnLoginComplete += client_OnLoginComplete;
            client.OnUploadProgressChanged += client_OnUploadProgressChanged;
            client.OnUploadComplete += client_OnUploadComplete;
            client.OnUpdateComplete += client_OnUpdateComplete;
            client.OnShareLinkComplete += client_OnShareLinkComplete;
            client.OnGetFilesComplete += client_OnGetFilesComplete;
            client.OnDownloadFileComplete += client_OnDownloadFileComplete;
            client.OnCreateFolderComplete += client_OnCreateFolderComplete;
        }

        // The client calls back on other threads: each result is shown through the dispatcher.
        void Show(TextBlock target, object result, string detail, string error)
        {
            // For example, result Done, detail "abc" and error "x" give "Done abc: x". An empty
            // detail or error adds nothing, so a plain success shows "Done".
            string text = result + (string.IsNullOrEmpty(detail) ? "" : " " + detail) + (string.IsNullOrEmpty(error) ? "" : ": " + error);
            // The text is built before BeginInvoke, so the queued lambda only assigns a finished
            // string on the UI thread.
            Dispatcher.BeginInvoke(() => target.Text = text);
        }

        // The calls that need a token throw without one.
        void Call(TextBlock target, Action call)
        {
            // Only exceptions raised while starting an operation are caught here; an outcome
            // reported later arrives through the events. The catch writes directly because Call
            // runs inside click handlers, which are on the UI thread.
            try { call(); }
            catch (Exception ex) { target.Text = ex.Message; }
        }

        void client_OnLoginComplete(object sender, LoginResultEventArgs e) { Show(txtLogin, e.result, null, e.ErrorString); }
        void client_OnUploadProgressChanged(object sender, OperationProgressEventArgs e) { Show(txtUpload, e.Percentage + "%", null, null); }
        void client_OnUpdateComplete(object sender, UpdateFileEventArgs e) { Show(txtUpdate, e.Result, null, e.Error); }
        void client_OnShareLinkComplete(object sender, ShareLinkArgs e) { Show(txtShare, e.Result, e.Link, e.Error); }
        void client_OnCreateFolderComplete(object sender, CreateFolderEventArgs e) { Show(txtFolder, e.Result, null, e.Error); }

        void client_OnUploadComplete(object sender, UploadFileEventArgs e)
        {
            // Only a Done result replaces the id, so later actions keep targeting the last
            // successful upload.
            if (e.Result == UploadFileResult.Done) fileId = e.ID;
            Show(txtUpload, e.Result, e.ID, e.Error);
        }

        void client_OnGetFilesComplete(object sender, GetFilesEventArgs e)
        {
            // The item names are joined with ", ". Files is null on error or cancel, and then no
            // detail is shown.
            Show(txtFiles, e.Result, e.Files == null ? null : string.Join(", ", e.Files.Select(f => f.name)), e.Error);
        }

        // The stream is open only during the event, so it is read here.
        void client_OnDownloadFileComplete(object sender, DownloadFileEnevtAgrs e)
        {
            string detail = null;
            if (e.FileStream != null)
            {
                var bytes = new MemoryStream();
                // The using block disposes the response stream once it has been copied into
                // memory.
                using (e.FileStream) e.FileStream.CopyTo(bytes);
                // Compares byte by byte with Data, for example "32 bytes, the same as uploaded"
                // when it is the file this page sent.
                detail = bytes.Length + " bytes, " + (bytes.ToArray().SequenceEqual(Data) ? "the same as uploaded" : "not the bytes uploaded");
            }
            Show(txtDownload, e.Result, detail, e.Error);
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            client.LoginAsync(Themes.dark);
        }

        private void btnRenew_Click(object sender, RoutedEventArgs e)
        {
            // A renewal is attempted only when a token is held; otherwise the login text says so.
            if (client.UserToken == null) txtLogin.Text = "Not logged in.";
            else client.RenewToken(null);
        }

        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            // A new MemoryStream over Data is made each time, so every upload starts at position
            // 0, whatever became of the last stream.
            Call(txtUpload, () => client.UploadFileAsync("me/skydrive", txtName.Text, new MemoryStream(Data), true, null));
        }

        private void btnRename_Click(object sender, RoutedEventArgs e)
        {
            if (fileId == null) txtUpdate.Text = "Upload a file first.";
            else Call(txtUpdate, () => client.UpdateFilePropertryAsync(null, fileId, "{\"name\": \"" + txtName.Text + "\"}"));
        }

        private void btnShare_Click(object sender, RoutedEventArgs e)
        {
            if (fileId == null) txtShare.Text = "Upload a file first.";
            else Call(txtShare, () => client.ShareLinkPropertryAsync(null, fileId));
        }

        private void btnList_Click(object sender, RoutedEventArgs e)
        {
            // Lists the items under "me/skydrive/files". The names arrive in
            // client_OnGetFilesComplete.
            Call(txtFiles, () => client.GetFilesAsync("me/skydrive/files", null));
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            if (fileId == null) txtDownload.Text = "Upload a file first.";
            else Call(txtDownload, () => client.DownloadFilesAsync(fileId, null));
        }

        private void btnFolder_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created under "me/skydrive" with the name from txtName and a fixed
            // description.
            Call(txtFolder, () => client.CreateFolderAsync("me/skydrive", txtName.Text, "Made by the example", null));
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            client.CancelAsync();
        }

        private void btnLogout_Click(object sender, RoutedEventArgs e)
        {
            client.Logout();
            // The status is set at once, with no event involved; fileId keeps the last uploaded
            // id.
            txtLogin.Text = "Logged out";
        }
    }
}
