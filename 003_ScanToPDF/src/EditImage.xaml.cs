/*
 * Lets the user crop a stored page image by dragging four translucent bars, then saves the result
 * and a thumbnail. On Loaded the page reads the file name and project folder from
 * PhoneApplicationService state and decodes the JPEG from isolated storage. SetNewImage then fits
 * the image to the canvas. The drag handlers move the bar edges in 2-pixel steps. Cut maps the
 * uncovered rectangle onto image pixels and swaps the displayed source for a cropped bitmap. Save
 * re-encodes whatever is displayed over the original file, writes a thumbnail, sets a "reload"
 * flag and navigates back. Reset rereads the file from disk and restores the starting bar layout.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Markup;
using ScanToPDF.Classes;
using Microsoft.Phone.Tasks;
using System.Windows.Threading;
using System.IO;
using System.IO.IsolatedStorage;

namespace ScanToPDF
{
    public partial class EditImage : PhoneApplicationPage
    {
        /// <summary>
        /// Set on the first Loaded event, so a later Loaded event does not reread state and reload
        /// the image over an unsaved crop.
        /// </summary>
        bool _isLoaded;
        string _fileName = "";
        string _projectFolder;

        public EditImage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// CreateOptions None makes SetSource decode right away, while the stream is still open.
        /// PixelWidth and PixelHeight are then valid when SetNewImage reads them.
        /// </summary>
        private void LoadCurrentImage()
        {
            using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (var fs = iso.OpenFile("projects\\" + _projectFolder + "\\" + _fileName, System.IO.FileMode.Open))
                {
                    var bmp = new BitmapImage();
                    bmp.CreateOptions = BitmapCreateOptions.None;
                    bmp.SetSource(fs);

                    SetNewImage(bmp);
                }
            }
        }

        /// <summary>
        /// Fits the image to the page and keeps its aspect ratio. A 1000x800 source on a 480x696
        /// page becomes 480 wide and 800*(480/1000)=384 high, with top 696/2-192=156. A 600x1200
        /// source becomes 696 high and (int)(696/1200*600)=348 wide, with left 240-174=66.
        /// </summary>
        private void SetNewImage(BitmapSource src)
        {
            cropimage.Source = src;

            if (src.PixelWidth >= src.PixelHeight)
            {
                cropimage.Width = ActualWidth;
                cropimage.Height = src.PixelHeight * (ActualWidth / src.PixelWidth);
                Canvas.SetLeft(cropimage, 0);
                Canvas.SetTop(cropimage, ActualHeight / 2 - cropimage.Height / 2);
            }
            else
            {
                cropimage.Height = ActualHeight;
                cropimage.Width = (int)(ActualHeight / src.PixelHeight * src.PixelWidth);
                Canvas.SetTop(cropimage, 0);
                Canvas.SetLeft(cropimage, ActualWidth / 2 - cropimage.Width / 2);
            }
        }

        /// <summary>
        /// Only the sign of the cumulative translation counts, so every delta event moves the edge
        /// exactly 2 pixels. The top and bottom bars shrink and shift right so they stay between
        /// the side bars. The guard stops the crop width from closing below 6.
        /// </summary>
        private void brLeft_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (e.CumulativeManipulation.Translation.X > 0)
            {
                if (brTop.Width <= 6)
                    return;
                brLeft.Width += 2;
                brTop.Width -= 2;
                Canvas.SetLeft(brTop, Canvas.GetLeft(brTop) + 2);
                brBot.Width -= 2;
                Canvas.SetLeft(brBot, Canvas.GetLeft(brBot) + 2);
            }
            else
            {
                brLeft.Width -= 2;
                brTop.Width += 2;
                Canvas.SetLeft(brTop, Canvas.GetLeft(brTop) - 2);
                brBot.Width += 2;
                Canvas.SetLeft(brBot, Canvas.GetLeft(brBot) - 2);
            }
        }

        /// <summary>
        /// The right bar is placed by Canvas.Left, so growing it inward means adding 2 to its width
        /// and moving it 2 left. The top and bottom bars only change width, because their left edge
        /// is tied to the left bar.
        /// </summary>
        private void brRight_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (e.CumulativeManipulation.Translation.X > 0)
            {
                brRight.Width -= 2;
                Canvas.SetLeft(brRight, Canvas.GetLeft(brRight) + 2);
                brTop.Width += 2;
                brBot.Width += 2;
            }
            else
            {
                if (brTop.Width <= 6)
                    return;

                brRight.Width += 2;
                Canvas.SetLeft(brRight, Canvas.GetLeft(brRight) - 2);
                brTop.Width -= 2;
                brBot.Width -= 2;
            }
        }

        /// <summary>
        /// The top bar stays at y=0, so only its height changes. The gap between the bottom bar's
        /// top and the top bar's height is the crop height, which is kept above 6.
        /// </summary>
        private void brTop_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (e.CumulativeManipulation.Translation.Y > 0)
            {
                if ((Canvas.GetTop(brBot) - brTop.Height) <= 6)
                    return;

                brTop.Height += 2;
            }
            else
            {
                brTop.Height -= 2;
            }
        }

        /// <summary>
        /// The bottom bar grows upward by adding height and moving its top up by the same 2 pixels,
        /// so its lower edge stays put.
        /// </summary>
        private void brBot_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (e.CumulativeManipulation.Translation.Y > 0)
            {
                brBot.Height -= 2;
                Canvas.SetTop(brBot, Canvas.GetTop(brBot) + 2);
            }
            else
            {
                if ((Canvas.GetTop(brBot) - brTop.Height) <= 6)
                    return;
                brBot.Height += 2;
                Canvas.SetTop(brBot, Canvas.GetTop(brBot) - 2);
            }
        }

        /// <summary>
        /// A fresh load shows a BitmapImage and a cut shows a WriteableBitmap. Both are turned into
        /// a WriteableBitmap for SaveJpeg. FileMode.Create truncates the original file, which is
        /// overwritten at full size with quality 100.
        /// </summary>
        private void menuSave_Click(object sender, EventArgs e)
        {
            var writeableBMP = default(WriteableBitmap);
            if (cropimage.Source is BitmapImage)
            {
                writeableBMP = new WriteableBitmap(cropimage.Source as BitmapImage);
            }
            else
            {
                writeableBMP = cropimage.Source as WriteableBitmap;
            }

            using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (var fs = iso.OpenFile("projects\\" + _projectFolder + "\\" + _fileName, System.IO.FileMode.Create))
                {
                    writeableBMP.SaveJpeg(fs, writeableBMP.PixelWidth, writeableBMP.PixelHeight, 0, 100);
                    // The stream is rewound so the JPEG just written can be decoded again as the
                    // thumbnail source.
                    fs.Seek(0, System.IO.SeekOrigin.Begin);

                    var bmp = new BitmapImage();
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bmp.SetSource(fs);
                    var writeableBMPTN = new WriteableBitmap(bmp);
                    bmp.UriSource = null;
                    bmp = null;
                    using (var tnFile = new System.IO.MemoryStream())
                    {
                        double resizeTo;
                        var neww = default(int);
                        var newh = default(int);
                        // The target box is 210x297 for portrait and 297x210 otherwise, and the
                        // scale comes from the long side. For example, a 1000x1500 image gives
                        // resizeTo=297/1500=0.198, so the thumbnail is 198x297.
                        if (writeableBMPTN.PixelWidth < writeableBMPTN.PixelHeight)
                        {
                            neww = 210;
                            newh = 297;
                            resizeTo = (double)newh / (double)writeableBMPTN.PixelHeight;
                        }
                        else
                        {
                            neww = 297;
                            newh = 210;
                            resizeTo = (double)neww / (double)writeableBMPTN.PixelWidth;
                        }

                        writeableBMPTN.SaveJpeg(tnFile, (int)(writeableBMPTN.PixelWidth * resizeTo), (int)(writeableBMPTN.PixelHeight * resizeTo), 0, 75);
                        tnFile.Seek(0, System.IO.SeekOrigin.Begin);

                        // The thumbnail path is the image path with ".tn" appended.
                        using (var fsTN = iso.OpenFile(string.Format("projects\\" + _projectFolder + "\\" + _fileName + ".tn"), System.IO.FileMode.Create))
                        {
                            // Copies the in-memory thumbnail in 64 KB chunks until Read returns 0.
                            var buffer = new byte[65536];
                            while (true)
                            {
                                var read = tnFile.Read(buffer, 0, 65536);
                                if (read == 0)
                                    break;
                                fsTN.Write(buffer, 0, read);
                            }
                        }
                    }
                }
            }
            PhoneApplicationService.Current.State["reload"] = true;
            // Runs only after every stream is closed. The "reload" entry stays in
            // PhoneApplicationService state for the page navigated back to.
            NavigationService.GoBack();
        }

        private void menuCut_Click(object sender, EventArgs e)
        {
            // Any exception is swallowed before SetNewImage runs, so the displayed image stays as
            // it was.
            try
            {
                double left = 0;
                double top = 0;
                double right = 0;
                double bot = 0;

                // The bars start at x=0 and y=0, so the left bar's width and the top bar's height
                // are the crop's left and top edges. The top bar's right end and the bottom bar's
                // top are its right and bottom edges, all in canvas units.
                left = brLeft.Width;
                top = brTop.Height;
                right = Canvas.GetLeft(brTop) + brTop.Width;
                bot = Canvas.GetTop(brBot);

                // Clamps the rectangle to the displayed image, because bars can sit over the black
                // letterbox area around it.
                if (top < Canvas.GetTop(cropimage))
                    top = Canvas.GetTop(cropimage);

                if (bot > Canvas.GetTop(cropimage) + cropimage.ActualHeight)
                    bot = Canvas.GetTop(cropimage) + cropimage.ActualHeight;

                if (left < Canvas.GetLeft(cropimage))
                    left = Canvas.GetLeft(cropimage);

                if (right > Canvas.GetLeft(cropimage) + cropimage.ActualWidth)
                    right = Canvas.GetLeft(cropimage) + cropimage.ActualWidth;

                // Converts the edges from canvas coordinates to offsets inside the displayed
                // image.
                left -= Canvas.GetLeft(cropimage);
                right -= Canvas.GetLeft(cropimage);
                top -= Canvas.GetTop(cropimage);
                bot -= Canvas.GetTop(cropimage);

                var imageWidth = 0.0;
                var imageHeight = 0.0;
                WriteableBitmap writeableBMP = default(WriteableBitmap);
                if (cropimage.Source is BitmapImage)
                {
                    imageWidth = (cropimage.Source as BitmapImage).PixelWidth;
                    imageHeight = (cropimage.Source as BitmapImage).PixelHeight;
                    writeableBMP = new WriteableBitmap(cropimage.Source as BitmapImage);
                }
                else
                {
                    imageWidth = (cropimage.Source as WriteableBitmap).PixelWidth;
                    imageHeight = (cropimage.Source as WriteableBitmap).PixelHeight;
                    writeableBMP = cropimage.Source as WriteableBitmap;
                }

                // Source pixels per displayed unit, taken along the side SetNewImage fitted. A
                // 1000x800 image shown 480 wide gives 1000/480≈2.083, so a left edge of 77 becomes
                // (int)(77*2.083)=160.
                double resizeTo = 0.0;
                if (imageWidth >= imageHeight)
                {
                    resizeTo = imageWidth / cropimage.ActualWidth;
                }
                else
                {
                    resizeTo = imageHeight / cropimage.ActualHeight;
                }

                left = (int)(left * resizeTo);
                top = (int)(top * resizeTo);
                right = (int)(right * resizeTo);
                bot = (int)(bot * resizeTo);


                // Width and height come from the two corner points. Anything under 10 pixels
                // returns without changing the image.
                Rect cropArea = new Rect(new Point(left, top), new Point(right, bot));
                if (cropArea.Width < 10 || cropArea.Height < 10)
                {
                    return;
                }

                var cropped = new WriteableBitmap((int)cropArea.Width, (int)cropArea.Height);

                // Pixels is a flat, row-major array with one int per pixel. Each row copies Width
                // ints starting at X + (Y+y)*imageWidth. A crop at X=160, Y=50 in a 1000-wide
                // image starts row 0 at 50160.
                for (int y = 0; y <= cropArea.Height - 1; ++y)
                {
                    Array.Copy(writeableBMP.Pixels, (int)(cropArea.X + (cropArea.Y + y) * (imageWidth)),
                    cropped.Pixels, (int)((y) * (cropArea.Width)),
                    (int)cropArea.Width);
                }
                // From here Source is a WriteableBitmap, so a second cut crops this result, not
                // the file.
                SetNewImage(cropped);
            }
            catch { }
        }

        /// <summary>
        /// Rereads the file, which drops unsaved cuts. The bar geometry goes back to the XAML
        /// values for a 480-wide page: 403=480-77 and 326=480-2*77.
        /// </summary>
        private void menuReset_Click(object sender, EventArgs e)
        {
            LoadCurrentImage();

            brLeft.Width = 77;
            brRight.Width = 77;
            Canvas.SetLeft(brRight, 480 - 77);

            brTop.Height = 107;
            Canvas.SetLeft(brTop, 77);
            brTop.Width = 480 - 77 * 2;

            brBot.Height = 107;
            brBot.Width = 480 - 77 * 2;
            Canvas.SetTop(brBot, 589);
            Canvas.SetLeft(brBot, 77);
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            LocalizeMenu();

            if (!_isLoaded)
            {
                _isLoaded = true;
                _fileName = (string)PhoneApplicationService.Current.State["editFile"];
                _projectFolder = (string)PhoneApplicationService.Current.State["projectFolder"];

                // Queued on the dispatcher so it runs after this Loaded handler returns.
                // SetNewImage depends on the page's ActualWidth and ActualHeight.
                this.Dispatcher.BeginInvoke(() =>
                {
                    LoadCurrentImage();
                });
            }
        }

        /// <summary>
        /// The buttons are reached by index, so the order must match the XAML: save, cut, reset.
        /// </summary>
        private void LocalizeMenu()
        {
            (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).Text = AppResources.st_app_save;
            (this.ApplicationBar.Buttons[1] as ApplicationBarIconButton).Text = AppResources.st_cut;
            (this.ApplicationBar.Buttons[2] as ApplicationBarIconButton).Text = AppResources.st_reset;
        }
    }
}
