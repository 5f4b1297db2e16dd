/*
 * Runs the main page: a menu to open, create or delete projects, and a page list for the open
 * project, whose images are stored as numbered JPEG files under projects\<folder> in isolated
 * storage. Opening a project (LoadSelectedProject) rebuilds _projectPages from those files, sorted
 * by number, and binds it to lbPages. A photo from the chooser or a picture shared from the
 * library goes through SaveNewItem, which writes the image and a smaller .jpg.tn thumbnail and
 * appends the page. The save dialog collects a file name and title and hands the pages to SavePdf.
 * Flags for the menu, new-project panel and save dialog let the back key close whichever overlay
 * is showing, and trial mode limits projects and pages to one each and blocks editing.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Collections.ObjectModel;

using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;

using System.Windows.Media.Imaging;
using Microsoft.Xna.Framework.Media;
using ScanToPDF.Classes;
using C1.Phone.Pdf;


namespace ScanToPDF
{
    public partial class MainPage : PhoneApplicationPage
    {
        private bool _isLoaded = false;
        /// <summary>
        /// True while the save dialog is open; OnBackKeyPress reads it to close the dialog instead
        /// of leaving the page.
        /// </summary>
        private bool _isInDialog = false;
        /// <summary>
        /// The open project, or null when none is loaded; UpdateProjectDetail, SaveNewItem and
        /// RemoveFromProject all read its folder or name, so they need it set.
        /// </summary>
        ProjectItem _project;
        public bool _inMainMenu = false;
        private bool _isInNewProjectMenu = false;
        /// <summary>
        /// The token of a picture shared from the library, waiting for a project to be loaded.
        /// </summary>
        string _sharedToken;
        public ProgressIndicator progressBar { get; set; } 

        /// <summary>
        /// Bound to lbPages. It is replaced rather than cleared in several places, so each
        /// replacement must be assigned to ItemsSource again before the list shows it.
        /// </summary>
        private ObservableCollection<PageItemClass> _projectPages=new ObservableCollection<PageItemClass>();
        AllProjects _projects = new AllProjects();

        // Constructor
        public MainPage()
        {
            InitializeComponent();
        }

        private void newMenu_Click(object sender, EventArgs e)
        {            
            ShowMenu();
        }

        /// <summary>
        /// Reloads the project list every time the menu opens, so projects created or deleted since
        /// the last visit appear, and hides the application bar while the menu covers the page.
        /// </summary>
        private void ShowMenu()
        {
            _projects.GetListOfProjects();
            lbAllProjects.ItemsSource = _projects.LoadedProjects;

            _inMainMenu = true;
            this.ApplicationBar.IsVisible = false;
            shadowGrid.Visibility = Visibility.Visible;
            this.menuGrid.Visibility = Visibility.Visible;            
        }

        /// <summary>
        /// Clearing edFileName makes the save dialog default to the new project's name (see
        /// saveMenu_Click).
        /// </summary>
        private void CreateNewProject(string pName)
        {
            _projectPages = new ObservableCollection<PageItemClass>();

            _project=_projects.AddNewProject(pName);
            LoadSelectedProject();
            edFileName.Text = "";
            edTitle.Text = "Title";
        }

        private void LoadProjects()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {                             

            }
            

        }

        /// <summary>
        /// Refreshes the project list and puts the localized labels on the application bar.
        /// </summary>
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (_projects != null)
            {
                _projects.GetListOfProjects();
                
            }

            BuildApplicationBar();
        }

        /// <summary>
        /// Rebuilds the page list of _project from its folder and returns true on success. On any
        /// failure, including a file name whose part before the first dot is not an integer, it
        /// shows the error, sets _project to null and returns false.
        /// </summary>
        private bool LoadSelectedProject()
        {
            bool ret = false;            

            progressBar.IsIndeterminate = false;
            progressBar.Value = 0;
            progressBar.IsVisible = true;

            _projectPages = new ObservableCollection<PageItemClass>();
            try
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (store.DirectoryExists("projects\\" + _project.ProjectFolder) == false)
                        store.CreateDirectory("projects\\" + _project.ProjectFolder);


                    // Each page is a file named "<index>.jpg", and the index is read back from
                    // that name.
                    var fileNames = store.GetFileNames("projects\\" + _project.ProjectFolder + "\\*.jpg");

                    double i = 0;
                    double count = fileNames.Count();

                    foreach (var fileName in fileNames)
                    {
                        string sIndex = fileName.Substring(0, fileName.IndexOf('.'));
                        // Progress runs from 0 toward 1. With 3 files it shows 0, 1/3 and 2/3
                        // before the sort.
                        progressBar.Value = i / count;
                        i++;

                        PageItemClass pageItem=new PageItemClass(_project.ProjectFolder)
                        {
                            FileName = fileName,
                            IndexID = int.Parse(sIndex)                            
                        };
                        _projectPages.Add(pageItem);
                    }
                    // Files come back in storage order, so the list is sorted by IndexID. For
                    // example 10.jpg, 2.jpg and 1.jpg become 1, 2, 10.
                    _projectPages = new ObservableCollection<PageItemClass>(_projectPages.OrderBy(p => p.IndexID));
                    
                }
                this.lbPages.ItemsSource = _projectPages;
                ret = true;

            }
            catch (Exception ex)
            {                
                MessageBox.Show(AppResources.st_unablecreatepr+" "+ex.Message);
                _project = null;
                
            }
            progressBar.IsVisible = false;
            if (ret == true)
                ImportSharedPicture();
            // Skipped after the catch, when no project is loaded.
            if (_project != null)
                UpdateProjectDetail();

            return ret;       
            

        }

        private void addMenu_Click(object sender, EventArgs e)
        {
            // Trial mode allows only one page per project.
            if (TrialHelper._isTrial == true && _projectPages != null && _projectPages.Count >= 1)
            {
                TrialHelper.ShowTrialDialog(AppResources.st_trial);
                return;
            }

            PhotoChooserTask task = new PhotoChooserTask();
            task.ShowCamera = true;
            task.Completed += new EventHandler<PhotoResult>(cp_Completed);

            try
            {
                task.Show();
            }
            catch
            {                
            }
        }

        /// <summary>
        /// The new page takes the next index after the largest in use. Pages 1, 2 and 5 give 6, and
        /// an empty project gives 1, so gaps left by removed pages are never reused.
        /// </summary>
        void cp_Completed(object sender, PhotoResult e)
        {
            if (e.TaskResult == TaskResult.OK)
            {
                int max=0;                
                if (_projectPages.Count>0)
                    max = _projectPages.Select(p => p.IndexID).Max();
                SaveNewItem(e.ChosenPhoto, max + 1);
            }
            else if (e.Error != null)
            {
                MessageBox.Show(AppResources.st_cannotopenimages);
            }
        }
       

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // The progress bar must be taken from the system tray here, before LoadSelectedProject
            // or SaveNewItem set its value.
            progressBar = SystemTray.ProgressIndicator;
            if (_isLoaded == false)
            {
                // _isLoaded becomes true only when this deferred callback runs, so it is still
                // false for the token check further down in this same first call.
                Dispatcher.BeginInvoke(() =>
                {
                    _isLoaded = true;
                    //after init - ask for review
                    Daltedor.Utils.ReviewCh.CheckReview(AppResources.st_makereview,
                            AppResources.st_makereview_review, AppResources.st_makereview_yes, 
                            AppResources.st_makereview_not, null); 
                });
                ShowMenu();
            }

            // When the "reload" key is present, the open project is re-read from storage. The key
            // is removed first so that only one navigation acts on it.
            if (PhoneApplicationService.Current.State.ContainsKey("reload"))
            {
                PhoneApplicationService.Current.State.Remove("reload");
                LoadSelectedProject();
            }

            IDictionary<string, string> parameters=base.NavigationContext.QueryString;
            // A token arrives when the app is opened from the picture library to import a photo.
            // The app then starts afresh with no project open, so the photo is kept for the project
            // the user opens or creates from the menu (LoadSelectedProject); only the first
            // navigation takes it, as the page's address keeps the token on later returns.
            if (parameters.ContainsKey("token") && _isLoaded == false)
                _sharedToken = parameters["token"];

            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Imports the picture shared from the library, once, into the project just loaded; the
        /// trial's one-page limit holds here too.
        /// </summary>
        private void ImportSharedPicture()
        {
            string token = _sharedToken;
            _sharedToken = null;
            if (token != null)
            {
                if (TrialHelper._isTrial == true && _projectPages != null && _projectPages.Count >= 1)
                {
                    TrialHelper.ShowTrialDialog(AppResources.st_trial);
                    return;
                }
                
                Microsoft.Xna.Framework.Media.MediaLibrary ml = new MediaLibrary();
                Picture p = ml.GetPictureFromToken(token);

                int max = 0;
                if (_projectPages.Count > 0)
                    max = _projectPages.Select(node => node.IndexID).Max();

                using (var image = p.GetImage())
                    SaveNewItem(image, max + 1);
                p.Dispose();

            }
        }

        /// <summary>
        /// Writes the stream to "&lt;index&gt;.jpg" in 64 KB chunks, then decodes it again for the
        /// thumbnail. The stream must therefore be seekable, because it is rewound to the start
        /// after the copy.
        /// </summary>
        private void SaveNewItem(System.IO.Stream stream, int index )
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (var fs = store.OpenFile(
                       string.Format("projects\\" + _project.ProjectFolder + "\\{0}.jpg", index),
                       System.IO.FileMode.Create))
                {
                    var buffer = new byte[65536];
                    while (true)
                    {
                        int bytesRead = stream.Read(buffer, 0, 65536);
                        if (bytesRead == 0)
                            break;
                        fs.Write(buffer, 0, bytesRead);
                    }
                }

                stream.Seek(0, System.IO.SeekOrigin.Begin);
                
                BitmapImage b = new BitmapImage();
                b.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                b.SetSource(stream);

                WriteableBitmap w = new WriteableBitmap(b);
                b.UriSource = null;
                b = null;


                int maxwidth, maxheight;
                using (System.IO.MemoryStream outstream = new MemoryStream())
                {
                    double m = 1;
                    // Portrait images are scaled so the height becomes 297, and landscape or
                    // square ones so the width becomes 297. For example, a 1200×1600 image gives m
                    // = 297/1600 = 0.185625 and a 222×297 thumbnail, while 1600×1200 gives
                    // 297×222.
                    if (w.PixelWidth < w.PixelHeight)
                    {
                        maxwidth = 210;
                        maxheight = 297;
                        m = (double)maxheight / w.PixelHeight;

                    }
                    else
                    {
                        maxwidth = 297;
                        maxheight = 210;
                        m = (double)maxwidth / w.PixelWidth;
                    }


                    // JPEG quality is 75. The result is rewound so the copy loop below reads it
                    // from the start.
                    w.SaveJpeg(outstream, (int)(w.PixelWidth * m), (int)(w.PixelHeight * m), 0, 75);
                    outstream.Seek(0, System.IO.SeekOrigin.Begin);


                    //save in thumbnail
                    using (var fs = store.OpenFile(
                        string.Format("projects\\" + _project.ProjectFolder + "\\{0}.jpg.tn", index),
                        System.IO.FileMode.Create))
                    {
                        var buffer = new byte[65536];
                        while (true)
                        {
                            int bytesRead = outstream.Read(buffer, 0, 65536);
                            if (bytesRead == 0)
                                break;
                            fs.Write(buffer, 0, bytesRead);
                        }                        
                    }
                }



                // Appending at the end keeps the list sorted, because the index is always one past
                // the current maximum.
                PageItemClass pageItem = new PageItemClass(_project.ProjectFolder)
                        {
                            FileName = index + ".jpg",
                            IndexID = index
                        };
                _projectPages.Add(pageItem);
                UpdateProjectDetail();

            }
        }

        private void UpdateProjectDetail()
        {
            txtCount.Text = _projectPages.Count.ToString();            
            txtProjectName.Text = _project.ProjectName;
        }

        /// <summary>
        /// Opens the save dialog only when there are pages. The application bar buttons are
        /// disabled and the page stops taking input until CloseDialog undoes both.
        /// </summary>
        private void saveMenu_Click(object sender, EventArgs e)
        {
            

            if (_projectPages.Count == 0)
            {
                MessageBox.Show(AppResources.st_emptyproject);
                return;
            }

            if (edFileName.Text == "")
                edFileName.Text = _project.ProjectName;

            DisableMenuButtons();
            _isInDialog = true;
            LayoutRoot.IsHitTestVisible = false;
            shadowGrid.Visibility = Visibility.Visible;
            editNameGrid.Visibility = Visibility.Visible;

            edFileName.Focus();
        }

        private void DisableMenuButtons()
        {
            foreach (ApplicationBarIconButton b in this.ApplicationBar.Buttons)
                b.IsEnabled = false;
        }
        private void EnableMenuButtons()
        {
            foreach (ApplicationBarIconButton b in this.ApplicationBar.Buttons)
                b.IsEnabled = true;
        }

        /// <summary>
        /// Each open overlay cancels the back press and closes itself. The main menu cancels only
        /// when a project is open to return to, so with no project the back key leaves the page.
        /// Closing the new-project panel returns to the main menu.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            if (_isInDialog == true)
            {
                e.Cancel = true;                
                CloseDialog();
            }

            if (_inMainMenu == true && _project!=null)
            {
                e.Cancel = true;
                HideMainMenu();                
            }

            if (_isInNewProjectMenu == true)
            {
                e.Cancel = true;
                HideNewProjectMenu();
                ShowMenu(); 
            }

            base.OnBackKeyPress(e);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseDialog();
        }

        /// <summary>
        /// Both fields are required, and focus goes to the first empty one. ".pdf" is appended
        /// before the name is checked, and the dialog closes once SaveProject returns.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (edFileName.Text.Trim() == "")
            {
                edFileName.Focus();
                return;
            }

            if (edTitle.Text.Trim() == "")
            {
                edTitle.Focus();
                return;
            }
            string fileName = edFileName.Text.Trim() + ".pdf";
            string title=edTitle.Text.Trim();

            if (Utils.IsFileNameValid(fileName) == false)
            {
                MessageBox.Show(AppResources.st_wrongfilename);
                return;
            }

            SaveProject(fileName, title);


            CloseDialog();
        }

        void SaveProject(string fileName, string title)
        {
            SavePdf pdfExporter = new SavePdf();
            pdfExporter.SaveProject2(progressBar,fileName, title, _projectPages, _project);
        }

        private void CloseDialog()
        {
            EnableMenuButtons();
            LayoutRoot.IsHitTestVisible = true;
            shadowGrid.Visibility = Visibility.Collapsed;
            editNameGrid.Visibility = Visibility.Collapsed;
            _isInDialog = false;
        }

  
        

        private void removeItemMenu_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(AppResources.st_removefromproject, AppResources.st_confirmation, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // The menu item's DataContext is the page the context menu was opened on. Going
                // through its ListBoxItem container and back gives that page item.
                ListBoxItem item = lbPages.ItemContainerGenerator.ContainerFromItem((sender as MenuItem).DataContext) as ListBoxItem;
                PageItemClass page = item.DataContext as PageItemClass;
                RemoveFromProject(page);
            }
        }       

        private void RemoveFromProject(PageItemClass page)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    // Only the full image is deleted; its .jpg.tn thumbnail stays in the folder.
                    // If the delete throws, the page stays in the list and the error is shown.
                    store.DeleteFile(
                            string.Format("projects\\" + _project.ProjectFolder + "\\{0}.jpg",
                            page.IndexID));
                    _projectPages.Remove(page);
                    UpdateProjectDetail();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(AppResources.st_unabledelete + ex.Message);
                }


            }
        
        }

        private void browseMenu_Click(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
                    NavigationService.Navigate(new Uri("/FileBrowser.xaml",
                          UriKind.RelativeOrAbsolute)));
        }

        /// <summary>
        /// Assumes the XAML declares at least four icon buttons in the order menu, add, save,
        /// browse, and two menu items in the order about, then the one labeled st_menubestp.
        /// Indexing past the defined entries throws.
        /// </summary>
        private void BuildApplicationBar()
        {
          
            (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).Text = AppResources.st_app_menu;  
            (this.ApplicationBar.Buttons[1] as ApplicationBarIconButton).Text = AppResources.st_app_add; 
            (this.ApplicationBar.Buttons[2] as ApplicationBarIconButton).Text = AppResources.st_app_save; 
            (this.ApplicationBar.Buttons[3] as ApplicationBarIconButton).Text = AppResources.st_app_browse;

            (this.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).Text = AppResources.st_about;
            (this.ApplicationBar.MenuItems[1] as ApplicationBarMenuItem).Text = AppResources.st_menubestp;
         
        }

        private void menuAbout_Click(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
                    NavigationService.Navigate(new Uri("/AboutBox.xaml",
                          UriKind.Relative)));
        }

        /// <summary>
        /// The file name and folder are passed to the edit page through PhoneApplicationService
        /// state, because navigation here carries no parameters.
        /// </summary>
        private void editItemMenu_Click(object sender, RoutedEventArgs e)
        {

            if (TrialHelper._isTrial == true)
            {
                TrialHelper.ShowTrialDialog(AppResources.st_notintrial);
                return;
            }

            ListBoxItem item = lbPages.ItemContainerGenerator.ContainerFromItem((sender as MenuItem).DataContext) as ListBoxItem;
            PageItemClass page = item.DataContext as PageItemClass;

            
            PhoneApplicationService.Current.State["editFile"] = page.FileName;
            PhoneApplicationService.Current.State["projectFolder"] = page.ProjectFolder;            

            Dispatcher.BeginInvoke(() =>
                        NavigationService.Navigate(new Uri("/EditImage.xaml",
                              UriKind.Relative)));

        }

        private void btnMenuNewProject_Click(object sender, RoutedEventArgs e)
        {
            // Trial mode allows only one project in total.
            if (TrialHelper._isTrial == true && _projects.LoadedProjects.Count >= 1)
            {
                TrialHelper.ShowTrialDialog(AppResources.st_onlyOneProject);
                return;
            }

            HideMainMenu();
            ShowNewProjectMenu();
        }

        private void ShowNewProjectMenu()
        {
            _isInNewProjectMenu = true;
            this.ApplicationBar.IsVisible = false;
            shadowGrid.Visibility = Visibility.Visible;
            newProjectGrid.Visibility = Visibility.Visible;
            edProjectName.Focus();
        }
        private void HideMainMenu()
        {
            _inMainMenu = false;
            // Unbinding the project list while the menu is hidden lets ShowMenu bind a freshly
            // loaded list next time.
            lbAllProjects.ItemsSource = null;
            this.ApplicationBar.IsVisible = true;
            shadowGrid.Visibility = Visibility.Collapsed;
            this.menuGrid.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The menu closes only if loading succeeded. On failure it stays open so another project
        /// can be chosen, and _project is left null.
        /// </summary>
        private void btnLoadOldProject_Click(object sender, RoutedEventArgs e)
        {
            if (lbAllProjects.SelectedItem == null)
                return;

           _project= (lbAllProjects.SelectedItem as ProjectItem);
           if (LoadSelectedProject() == true)
               HideMainMenu();
        }

        private void storeItemMenu_Click(object sender, RoutedEventArgs e)
        {
            progressBar.Value = 0;
            progressBar.IsVisible = true;

            // Deferred so the progress indicator can appear before the save runs; a failure is
            // shown.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Copies the page's full image file, not the thumbnail, into the phone's
                    // picture library under the same file name.
                    ListBoxItem item = lbPages.ItemContainerGenerator.ContainerFromItem((sender as MenuItem).DataContext) as ListBoxItem;
                    PageItemClass page = item.DataContext as PageItemClass;

                    using (IsolatedStorageFile store =
                            IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        using (var s1 =
                              store.OpenFile("projects\\" + _project.ProjectFolder + "\\" + page.FileName, FileMode.Open))
                        {
                            MediaLibrary l = new MediaLibrary();
                            l.SavePicture(page.FileName, s1);
                        }
                    }

                    MessageBox.Show(AppResources.st_saved);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }


                progressBar.IsVisible = false;
            });
        
        }

        private void menuBestP_Click(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
                    NavigationService.Navigate(new Uri("/bestp.xaml",
                          UriKind.Relative)));
        }

        /// <summary>
        /// Empty or whitespace-only names are ignored. Names are compared after trimming with an
        /// exact, case-sensitive match, so "Scan" and "scan" count as different names.
        /// </summary>
        private void btnCreateNewProject_Click(object sender, RoutedEventArgs e)
        {
            if (edProjectName.Text.Trim() == "")
                return;

            var items = _projects.LoadedProjects.Where(x => x.ProjectName == edProjectName.Text.Trim());
            if (items.Count() != 0)
            {
                MessageBox.Show(AppResources.st_thisnameused);
                return;
            }

            CreateNewProject(edProjectName.Text.Trim());
            HideNewProjectMenu();
        }

        private void HideNewProjectMenu()
        {
            _isInNewProjectMenu = false;
            this.ApplicationBar.IsVisible = true;
            shadowGrid.Visibility = Visibility.Collapsed;
            newProjectGrid.Visibility = Visibility.Collapsed;            
        }

        /// <summary>
        /// Returns to the main menu only when no project is open; otherwise the open project stays
        /// on screen.
        /// </summary>
        private void btnCancelNewProject_Click(object sender, RoutedEventArgs e)
        {
            HideNewProjectMenu();
            if(_project==null)
                ShowMenu();
        }

        private void mnDelproject_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(AppResources.st_suredelproj,
                            AppResources.st_confirmation, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                ListBoxItem item = lbAllProjects.ItemContainerGenerator.ContainerFromItem((sender as MenuItem).DataContext) as ListBoxItem;
                ProjectItem project = item.DataContext as ProjectItem;
                _projects.DeleteProject(project);
                // The open project is gone, so none is loaded now.
                if (_project != null && _project.ProjectFolder == project.ProjectFolder)
                    _project = null;
                // The ItemsSource is set to null first so the list rebinds to the newly loaded
                // collection.
                lbAllProjects.ItemsSource = null;
                _projects.GetListOfProjects();
                lbAllProjects.ItemsSource = _projects.LoadedProjects;
            }
        }

    }
}
