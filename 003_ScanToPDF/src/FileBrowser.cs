/*
 * Page that lists the PDFs saved in the isolated-storage "saved" folder, with their sizes in
 * megabytes, and lets the user delete them or upload one to cloud storage. For an upload, the
 * context menu records _fileToUpload. If there is no valid login, the client is asked to log in
 * first. Both paths lead to a share dialog, whose Upload button starts the transfer. Progress and
 * completion events from the client drive an overlay. After a successful upload the client can
 * request a share link, which opens an email containing the link. The _isUploading, _isSharing,
 * _isInShare and _isInPreview flags record which overlay is open, and the back key uses them to
 * decide what to cancel or close.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Collections.ObjectModel;
using ScanToPDF.Classes;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Shell;
using ScanToPDF;
using SkyDriveClient;
using System.Windows.Threading;

namespace ScanToPDF
{
    public partial class FileBrowser : PhoneApplicationPage
    {
        /// <summary>
        /// Set after the first navigation, so returning to the page does not rescan storage;
        /// RemoveFile reloads the list itself after a deletion.
        /// </summary>
        private bool _isLoaded=false;

        public FileBrowser()
        {
            InitializeComponent();
        }

        
        /// <summary>
        /// Bound to lbFiles as its ItemsSource, and rebuilt in place by LoadFiles.
        /// </summary>
        ObservableCollection<SavedFileItem> _savedFiles = new ObservableCollection<SavedFileItem>();
        private SkyDriveClient.SkydriveClient client;
        

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            (this.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).Text = AppResources.st_logout;

            // Hides the overlay and, as a side effect, clears the upload and share flags.
            HideProgress();

            // The client is created on every Loaded event, with scopes for sign-in and file
            // upload, and the handlers below are attached to that new client.
            client = new SkydriveClient("YOUR_CLIENT_ID", "YOUR_CLIENT_SECRET", new string[] { "wl.signin", "wl.skydrive_update" },AppResources.st_sc_login,AppResources.st_sc_renew);
            client.OnLoginComplete += new SkydriveClient.LoginResultEventHandler(client_OnLoginComplete);
            client.OnUploadComplete += new SkydriveClient.UploadDoneEventHandler(client_OnUploadComplete);
            client.OnUploadProgressChanged += new SkydriveClient.OperationProgressEventHandler(client_OnUploadProgressChanged);
            client.OnShareLinkComplete += new SkydriveClient.ShareLinkDoneEventHandler(client_OnShareLinkComplete);

            // A stored token from an earlier session enables the logout menu item immediately.
            if (client.UserToken != null)
            {
                (this.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).IsEnabled = true;
            }
        }

        void client_OnShareLinkComplete(object sender, SkyDriveClient.EventArgClasses.ShareLinkArgs e)
        {
            // All UI work in this handler is posted to the Dispatcher so that it runs on the UI
            // thread, whichever thread raises the event.
            Dispatcher.BeginInvoke(() =>
            {
                HideProgress();
            });

            if (e.Result == SkyDriveClient.OperationResult.Done)
            {
                var forShare = new EmailComposeTask();
                // The email body is the uploaded file's name, then the share link on the next
                // line.
                forShare.Body = _fileToUpload + Environment.NewLine + e.Link;

                Dispatcher.BeginInvoke(() =>
                {
                    forShare.Show();
                });
            }
            else if (e.Result == SkyDriveClient.OperationResult.Canceled)
            {
                // do nothing
            }
            else
            {
                Dispatcher.BeginInvoke(() =>
                {
                    MessageBox.Show(AppResources.st_errorShare + " : " + e.Error);
                });
            }
            
            
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (!_isLoaded)
            {
                LoadFiles();
                _isLoaded = true;
            }
            
            // In trial mode, sharing after upload is forced off and the checkbox is locked.
            if (TrialHelper._isTrial)
            {
                txtTrial.Visibility = System.Windows.Visibility.Visible;
                cbDoShare.IsChecked = false;
                cbDoShare.IsEnabled = false;
            }
            else
            {
                txtTrial.Visibility = System.Windows.Visibility.Collapsed;
                cbDoShare.IsEnabled = true;
            }
            
            
            base.OnNavigatedTo(e);
        }


        #region load files

        private void LoadFiles()
        {
            _savedFiles.Clear();
            using (IsolatedStorageFile myIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Enumerates only the file names directly inside the "saved" folder.
                foreach (var item in myIsolatedStorage.GetFileNames("saved\\*.*"))
                {
                    SavedFileItem savedFile = new SavedFileItem()
                    {
                        fileName = item
                    };
                    using (var file = myIsolatedStorage.OpenFile("saved\\" + item, FileMode.Open))
                    {
                        // Converts bytes to megabytes; for example, 1,572,864 bytes gives 1.5.
                        savedFile.fileSize = file.Length / 1024.0/1024.0;
                    }
                    _savedFiles.Add(savedFile);
                }
            }
            lbFiles.ItemsSource = _savedFiles;
            // Formats the total with the format string from the resource file; an empty folder
            // shows 0.
            txtTotal.Text = _savedFiles.Sum(x=>x.fileSize).ToString(AppResources.st_mbFormat);
        }

        #endregion

        private void removeItemMenu_Click(object sender, RoutedEventArgs e)
        {
            if(MessageBox.Show(AppResources.st_createnewproject,AppResources.st_confirmation,MessageBoxButton.OKCancel)!= MessageBoxResult.OK)
                return;

            // Maps the context menu back to the list entry through its DataContext, to get the
            // file to act on.
            var curItem = lbFiles.ItemContainerGenerator.ContainerFromItem((sender as Microsoft.Phone.Controls.MenuItem).DataContext) as ListBoxItem;

            var savedFile = (curItem.DataContext as SavedFileItem);

            RemoveFile(savedFile.fileName);

        }

        private void RemoveFile(string fileName)
        {
            using (IsolatedStorageFile myIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    // If the delete fails, the error is shown and the list is not reloaded.
                    myIsolatedStorage.DeleteFile("saved\\" + fileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(AppResources.st_unabledelete + ex.Message);
                    return;
                }

                LoadFiles();
            }

        }

        private void skyUploadItemMenu_Click(object sender, RoutedEventArgs e)
        {
            var curItem = lbFiles.ItemContainerGenerator.ContainerFromItem((sender as Microsoft.Phone.Controls.MenuItem).DataContext) as ListBoxItem;

            var savedFile = (curItem.DataContext as SavedFileItem);

            _fileToUpload = savedFile.fileName;

            // Goes straight to the share dialog only with a token that needs no renewal; otherwise
            // it logs in, and client_OnLoginComplete continues the flow.
            if (client.UserToken != null && !client.RenewRequired )
            {
                UploadFile(_fileToUpload,true);
            }
            else
            {
                client.LoginAsync(Themes.dark);
            }
        }

        void client_OnUploadProgressChanged(object sender, SkyDriveClient.EventArgClasses.OperationProgressEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Replaces the indeterminate animation set by ShowProgress with the reported
                // percentage.
                loadingProgress.Value = e.Percentage;
            });
        }

        void client_OnUploadComplete(object sender, SkyDriveClient.EventArgClasses.UploadFileEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Restores the idle detection that btnUpload_Click turned off for the duration of
                // the transfer.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
                HideProgress();
                if (e.Result == UploadFileResult.Done)
                {
                    // When sharing is checked, the overlay is shown again and a share link for the
                    // uploaded item's ID is requested; the result arrives in
                    // client_OnShareLinkComplete.
                    if (cbDoShare.IsChecked.Value)
                    {
                        ShowProgress(AppResources.st_sharing);
                        _isSharing = true;
                        client.ShareLinkPropertryAsync(null, e.ID);
                    }
                    else
                    {
                        MessageBox.Show(AppResources.st_uploaded);
                    }
                }
                else if (e.Result == UploadFileResult.Canceled || e.Result == UploadFileResult.Error)
                {
                    MessageBox.Show(AppResources.st_errorUpload+Environment.NewLine + e.Error);
                }
            });
        }

        void client_OnLoginComplete(object sender, SkyDriveClient.EventArgClasses.LoginResultEventArgs e)
        {
            // After a successful login, the share dialog opens for the file chosen before the
            // login began.
            if (e.result == LoginResult.Logged)
            {
                UploadFile(_fileToUpload, false);
                (this.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).IsEnabled=true;
            } 
            else
            {
                (this.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).IsEnabled = false;
                MessageBox.Show(AppResources.st_errorLogin + e.ErrorString);
            }
        }


        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // The checks run in order of priority: a running upload or share is cancelled first,
            // then the share dialog is closed, then the preview. Setting Cancel keeps the user on
            // this page.
            if (_isUploading || _isSharing)
            {
                client.CancelAsync();
                e.Cancel = true;
            }
            else if (_isInShare)
            {
                e.Cancel = true;
                CloseShareDialog();
            }
            else if (_isInPreview)
            {
                e.Cancel = true;
                ClosePdfView();
            }
            
            base.OnBackKeyPress(e);
        }

        private void ClosePdfView()
        {
            this.ApplicationBar.IsVisible = true;
            _isInPreview = false;
            pdfViewGrid.Visibility = System.Windows.Visibility.Collapsed;
        }

        private bool _isInPreview=false;
        private bool _isInShare=false;
        private bool _isSharing;


        private void CloseShareDialog()
        {
            _isInShare = false;
            shareGrid.Visibility = System.Windows.Visibility.Collapsed;
            // The ApplicationBar may be null, so every show or hide of it checks first.
            if (this.ApplicationBar != null)
            {
                this.ApplicationBar.IsVisible = true;
            }
        }

        /// <summary>
        /// Only opens the share dialog; the upload itself starts from btnUpload_Click, which reads
        /// _fileToUpload.
        /// </summary>
        private void UploadFile(string fileName,bool askConfirmation)
        {
            ShowShareDialog();
        }

        private void ShowShareDialog()
        {
            if (this.ApplicationBar != null)
            {
                this.ApplicationBar.IsVisible = false;
            }
            shareGrid.Visibility = System.Windows.Visibility.Visible;
            _isInShare = true;
        }

        private void ShowProgress(string text)
        {
            if (this.ApplicationBar != null)
            {
                this.ApplicationBar.IsVisible = false;
            }
            
            loadingText.Text = text;
            // The bar starts indeterminate; progress events then set its Value.
            loadingProgress.IsIndeterminate = true;

            loadingProgress.Value = 0;
            
            loadingGrid.Visibility = Visibility.Visible;
        }

        private void HideProgress()
        {
            loadingGrid.Visibility = Visibility.Collapsed;
            // Clearing both flags here means that, once an operation has finished, the back key no
            // longer tries to cancel it.
            _isUploading = false;
            _isSharing = false;
            if (this.ApplicationBar != null)
            {
                this.ApplicationBar.IsVisible = true;
            }
        }

        public bool _isUploading { get; set; }

        public string _fileToUpload { get; set; }



        /// <summary>
        /// Asks the client to cancel its current operation; the matching completion handler then
        /// hides the overlay.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            client.CancelAsync();
        }

        private void ApplicationBarMenuItem_Click(object sender, EventArgs e)
        {
            // After logout the menu item stays disabled until a later login succeeds.
            client.Logout();
            (this.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).IsEnabled = false;
            MessageBox.Show(AppResources.st_done);
        }

        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            CloseShareDialog();
            
            using (IsolatedStorageFile myIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                    ShowProgress(AppResources.st_uploadtext);
                    // The overlay and flag are set before the upload starts, so the back key can
                    // cancel it at once.
                    _isUploading = true;
                    // The stream is passed to the client and is closed here only if
                    // UploadFileAsync throws.
                    IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream("saved\\" + _fileToUpload, FileMode.Open, myIsolatedStorage);
                    try
                    {
                        // Idle detection is disabled so the lock screen does not interrupt a long
                        // transfer.
                        PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
                        // Uploads into the user's root storage folder under the same file name;
                        // the true argument is passed through to the client.
                        client.UploadFileAsync("me/skydrive", _fileToUpload, fileStream, true, null);
                    }
                    catch (Exception ex)
                    {
                        PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
                        fileStream.Close();
                        HideProgress();
                        MessageBox.Show(AppResources.st_errorUpload + Environment.NewLine + ex.Message);
                    }
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseShareDialog();
        }

        private void lbFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }

        private void pdfView_RequestNavigate(object sender, C1.Phone.PdfViewer.RequestNavigateEventArgs e)
        {

        }
    }
}
