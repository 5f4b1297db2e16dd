/*
 * Holds one scanned page of a project and builds its preview bitmap from isolated storage whenever
 * FileName is assigned. The setter calls LoadImage. If projects\<ProjectFolder>\<FileName>.tn
 * exists, LoadImage decodes that file directly. Otherwise it decodes the full image, rescales it
 * and re-encodes it as a JPEG. Either path sets the paper orientation, the image size and the
 * bitmap, then raises PropertyChanged for PreviewImage. ProjectFolder must be set before FileName,
 * as the constructor does, because both are part of the path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.IO;
using System.IO.IsolatedStorage;

namespace ScanToPDF.Classes
{
    public class PageItemClass:INotifyPropertyChanged
    {
        private string _fileName;
        /// <summary>
        /// Folder name under projects\ in the user store; it is read on each load, so changing it
        /// only affects the next FileName assignment.
        /// </summary>
        public string ProjectFolder;
        /// <summary>
        /// A4 size in millimetres for the loaded image's orientation: 210 by 297 for portrait, 297
        /// by 210 otherwise. No change event is raised when it flips.
        /// </summary>
        public int PaperWidth
        {
            get
            {
                return paperWidth;
            }
        }
        public int PaperHeight
        {
            get
            {
                return paperHeight;
            }
        }
        /// <summary>
        /// In the thumbnail path these take the paper size, not the pixel size; in the full-image
        /// path they hold the size of the rescaled JPEG.
        /// </summary>
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }

        public int IndexID { get; set; }
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                // The name is stored before LoadImage runs because the path is built from
                // _fileName. If neither file exists, OpenFile throws out of this setter.
                _fileName = value;
                LoadImage();
            }
        }

        private BitmapSource _bitmap;
        public BitmapSource PreviewImage
        {
            get
            {
                return _bitmap;
            }
        }

        // Declare the PropertyChanged event.
        public event PropertyChangedEventHandler PropertyChanged;

        // Create the SendPropertyChanged method to raise the event.
        protected virtual void SendPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Landscape defaults that stay in force until an image has loaded.
        /// </summary>
        int paperWidth = 297;
        int paperHeight = 210;

        public PageItemClass(string folder)
        {
            ProjectFolder = folder;
        }

        private void LoadImage()
        {
            using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isolatedStorageFile.FileExists("projects\\" + ProjectFolder + "\\" + _fileName + ".tn"))
                {
                    using (var fileStream = isolatedStorageFile.OpenFile("projects\\" + ProjectFolder + "\\" + _fileName + ".tn", System.IO.FileMode.Open))
                    {
                        // CreateOptions None makes the image decode during SetSource, so the
                        // bitmap is complete before the stream is disposed.
                        var thumbnail = new BitmapImage() { CreateOptions = BitmapCreateOptions.None };
                        thumbnail.SetSource(fileStream);
                        _bitmap = thumbnail;

                        // A square image falls to the else branch and is treated as landscape.
                        if (thumbnail.PixelWidth < thumbnail.PixelHeight)
                        {
                            paperWidth = 210;
                            paperHeight = 297;
                        }
                        else
                        {
                            paperWidth = 297;
                            paperHeight = 210;
                        }

                        ImageWidth = paperWidth;
                        ImageHeight = paperHeight;
                        SendPropertyChanged("PreviewImage");
                    }
                }
                else
                {
                    using (var fileStream = isolatedStorageFile.OpenFile("projects\\" + ProjectFolder + "\\" + _fileName, System.IO.FileMode.Open))
                    {
                        var tempBitmap = new BitmapImage() { CreateOptions = BitmapCreateOptions.None };
                        tempBitmap.SetSource(fileStream);
                        // Copies the decoded pixels so they can be re-encoded at a new size; the
                        // BitmapImage reference is dropped afterwards.
                        WriteableBitmap writable = new WriteableBitmap(tempBitmap);
                        tempBitmap.UriSource = null;
                        tempBitmap = null;
                        using (var image = new MemoryStream())
                        {
                            // The ratio brings the longer side to 297. A 3000 by 2000 photo gives
                            // 297/3000 = 0.099 and a 297 by 198 JPEG. An image smaller than 297 is
                            // enlarged the same way.
                            double ratio = 1.0;
                            if (writable.PixelWidth < writable.PixelHeight)
                            {
                                paperWidth = 210;
                                paperHeight = 297;
                                ratio = ((double)paperHeight / (double)writable.PixelHeight);
                            }
                            else
                            {
                                paperWidth = 297;
                                paperHeight = 210;
                                ratio = ((double)paperWidth / (double)writable.PixelWidth);
                            }

                            // Encodes at quality 75 with orientation 0; both scaled sizes are
                            // truncated to whole pixels.
                            writable.SaveJpeg(image, (int)(writable.PixelWidth * ratio), (int)(writable.PixelHeight * ratio), 0, 75);
                            ImageWidth = (int)(writable.PixelWidth * ratio);
                            ImageHeight = (int)(writable.PixelHeight * ratio);
                            tempBitmap = new BitmapImage() { CreateOptions = BitmapCreateOptions.None };
                            // SaveJpeg leaves the position at the end; the decoder reads from the start.
                            image.Seek(0, SeekOrigin.Begin);
                            tempBitmap.SetSource(image);
                            image.Close();
                        }

                        _bitmap = tempBitmap;
                        SendPropertyChanged("PreviewImage");
                    }
                }
            }
        }
    }
}
