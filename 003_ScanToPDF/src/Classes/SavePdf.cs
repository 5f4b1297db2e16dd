/*
 * Writes the pages of a project to a PDF in isolated storage at saved\<fileName>, with one image
 * per page and the orientation chosen from the image's shape. SaveProject2 uses C1PdfDocument and
 * draws each original image into a rectangle inset from the page edge. SaveProject emits the PDF
 * objects itself. It writes each page and content dictionary inside the page loop, then the
 * catalog, page tree, fonts, images, info, cross-reference table and trailer. Both methods drive a
 * ProgressIndicator and catch every exception. They report either outcome in a message box and
 * hide the indicator at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using C1.Phone.Pdf;
using System.IO.IsolatedStorage;
using System.Collections.ObjectModel;
using Microsoft.Phone.Shell;
using System.Windows.Media.Imaging;
using System.IO;

namespace ScanToPDF.Classes
{
    public class SavePdf
    {
        #region Other method of pdf saving
        public void SaveProject2(ProgressIndicator progressBar, string fileName, string title, ObservableCollection<PageItemClass> _projectPages, ProjectItem project)
        {
            progressBar.Value = 0;
            progressBar.IsVisible = true;

            try
            {

                // With an empty collection the loop never runs, and the document is saved as
                // constructed here.
                var pdf = new C1PdfDocument(PaperKind.A4);
                pdf.DocumentInfo.Author = "Scan to PDF";
                pdf.DocumentInfo.Producer = "Scan to PDF for WP";
                pdf.DocumentInfo.Title = title;

                double total = (double)_projectPages.Count;
                double current = 0;

                // draw pages
                foreach (var page in _projectPages)
                {
                    current++;
                    // The counter is incremented first, so the value ends at 1. With 4 pages it
                    // reads 0.25, 0.5, 0.75 and 1.
                    progressBar.Value = current / total;
                    using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        BitmapImage tempBitmap = null;
                        // Reads the full image named by FileName, not the .tn thumbnail that
                        // PageItemClass may have used.
                        using (var fileStream = isolatedStorageFile.OpenFile("projects\\" + project.ProjectFolder + "\\" + page.FileName, System.IO.FileMode.Open))
                        {
                            tempBitmap = new BitmapImage() { CreateOptions = BitmapCreateOptions.None };
                            tempBitmap.SetSource(fileStream);
                        }
                        var writable = new WriteableBitmap(tempBitmap);
                        // A square image counts as landscape, so it goes on A4Rotated.
                        if (writable.PixelWidth < writable.PixelHeight)
                        {
                            pdf.PaperKind = PaperKind.A4;
                        }
                        else
                        {
                            pdf.PaperKind = PaperKind.A4Rotated;
                        }
                        // A 16-point margin on every side.
                        Rect r = GetPageRectangle(pdf, new System.Windows.Thickness(16));
                        pdf.DrawImage(writable, r, ContentAlignment.MiddleCenter, Stretch.Uniform);
                        tempBitmap.UriSource = null;
                        tempBitmap = null;
                    }

                    // Adds a page only between images, so no blank page trails the last one. With
                    // 3 pages, NewPage runs after the first and second pages only.
                    if (current < (double)_projectPages.Count)
                    {
                        pdf.NewPage();
                    }
                }

                using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (var save = isolatedStorageFile.OpenFile("saved\\" + fileName, System.IO.FileMode.Create))
                    {
                        pdf.Save(save);
                    }
                }

                MessageBox.Show(AppResources.st_filesaved);
            }
            catch
            {
                MessageBox.Show(AppResources.st_cannotcreatepdf);
            }

            progressBar.IsVisible = false;
        }

        /// <summary>
        /// Insets the page rectangle by the margins. Left and top are clamped to the page size and
        /// width and height to at least 0. A page of 0,0,600,800 with margins of 16 gives
        /// 16,16,568,768.
        /// </summary>
        public static Rect GetPageRectangle(C1PdfDocument pdf, Thickness pageMargins)
        {
            Rect pageRect = pdf.PageRectangle;
            double left = Math.Min(pageRect.Width, pageRect.Left + pageMargins.Left);
            double top = Math.Min(pageRect.Height, pageRect.Top + pageMargins.Top);
            double width = Math.Max(0, (pageRect.Width - (pageMargins.Left + pageMargins.Right)));
            double height = Math.Max(0, (pageRect.Height - (pageMargins.Top + pageMargins.Bottom)));
            return new Rect(left, top, width, height);
        }

        #endregion

        /// <summary>
        /// Writes the PDF objects directly to the file; each object is given the current file
        /// length, its offset for the cross-reference table built at the end.
        /// </summary>
        public void SaveProject(ProgressIndicator progressBar,string fileName, string title, ObservableCollection<PageItemClass> _projectPages, ProjectItem project)
        {
            // The value counts two steps per page, one while building pages and one while writing
            // images.
            progressBar.Value = 0;
            progressBar.IsVisible = true;

            try
            {
                using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (var pdfFile = isolatedStorageFile.OpenFile("saved\\" + fileName, System.IO.FileMode.Create))
                    {

                        CatalogDict cataDict = new CatalogDict();
                        PageTreeDict pageTreeDict = new PageTreeDict();
                        FontDict font1 = new FontDict();
                        FontDict font2 = new FontDict();
                        FontDict font3 = new FontDict();
                        FontDict font4 = new FontDict();
                        InfoDict infoDict = new InfoDict();
                        // The four font dictionaries are added to the resources of every page,
                        // although the content stream only draws the image.
                        font1.CreateFontDict("T1", "Times-Roman");
                        font2.CreateFontDict("T2", "Times-Italic");
                        font3.CreateFontDict("T3", "Times-Bold");
                        font4.CreateFontDict("T4", "Courier");
                        infoDict.SetInfo(title, "Scan to PDF", "Sample Vendor Ltd");
                        Utility util = new Utility();
                        int count = 0;
                        // Writes the header first; each object after it takes pdfFile.Length as
                        // its offset, so the write order here is the layout of the file.
                        pdfFile.Write(util.GetHeader("1.5", out count), 0, count);
                        List<ImageDict> imageDicts = new List<ImageDict>();

                        // The value is set before the increment. With 2 pages it shows 0, 0.25,
                        // 0.5 and 0.75 and never reaches 1.
                        double blockCount = (_projectPages.Count * 2);
                        double current = 0;

                        foreach (PageItemClass page in _projectPages)
                        {
                            progressBar.Value = (current / blockCount);
                            current++;

                            int imageWidth, imageHeight;
                            // Returns the image bytes and the pixel size used for both the page
                            // layout and the image object.
                            byte[] imageArray = Utils.GetImage(page.FileName, out imageWidth, out imageHeight, project);

                            PageDict newPage = new PageDict();
                            ContentDict pageContent = new ContentDict();


                            PageSize size;
                            // Sizes are in points: 842 by 595 is A4 landscape, used for square
                            // images too, and 595 by 842 is A4 portrait.
                            if (imageWidth >= imageHeight)
                            {
                                size = new PageSize(842, 595);
                            }
                            else
                            {
                                size = new PageSize(595, 842);
                            }
                            // Each page names the page tree as its parent, and its number is added
                            // to the tree that gets written after the loop.
                            newPage.CreatePage(pageTreeDict.objectNum, size);
                            pageTreeDict.AddPage(newPage.objectNum);
                            newPage.AddResource(font1, pageContent.objectNum);
                            newPage.AddResource(font2, pageContent.objectNum);
                            newPage.AddResource(font3, pageContent.objectNum);
                            newPage.AddResource(font4, pageContent.objectNum);
                            // The resource name depends only on IndexID, so pages sharing an
                            // IndexID get the same name.
                            string imageName = "I" + page.IndexID.ToString();
                            ImageDict newImageDict = new ImageDict();
                            newImageDict.CreateImageDict(imageName, imageArray, imageWidth, imageHeight);
                            // Image objects are collected here and written only after the fonts,
                            // once every page and content stream has been written.
                            imageDicts.Add(newImageDict);
                            newPage.AddImageResource(newImageDict.PDFImageName, newImageDict, pageContent.objectNum);


                            PageImages imagePageContent = new PageImages();
                            double height = 0;
                            double width = 0;
                            double max_height = 0;
                            double max_width = 0;
                            // Size limits are A4 minus 20 points.
                            if (imageWidth >= imageHeight)
                            {
                                max_width = 822;
                                max_height = 575;
                            }
                            else
                            {
                                max_width = 575;
                                max_height = 822;
                            }
                            // Width keeps max_width unless the height check below replaces it. A
                            // 2000 by 1000 landscape image gives height 1000 × 822/2000 = 411,
                            // which fits 575, so it is drawn at 822 by 411.
                            height = max_height;
                            width = max_width;
                            // Fits the image into the page: first by width, then by height if the
                            // result is too tall. For a 1000 by 2000 portrait photo, height 1150 by
                            // the first formula is over 822, so the drawn size is 411 by 822 at
                            // offset 10,10.
                            height = imageHeight * (max_width / (double)imageWidth);
                            if (height > max_height)
                            {
                                height = max_height;
                                width = imageWidth * (height / (double)imageHeight);
                            }
                            // Both sizes are truncated to whole points, and the image is placed 10
                            // points from the page origin.
                            pageContent.SetStream(imagePageContent.ShowImage(imageName, 10, 10, (int)width, (int)height));
                            count = 0;
                            // The page dictionary is written before its content stream, and each
                            // receives the current file length as its offset.
                            pdfFile.Write(newPage.GetPageDict(pdfFile.Length, out count), 0, count);
                            pdfFile.Write(pageContent.GetContentDict(pdfFile.Length, out count), 0, count);
                        }
                        // The catalog points to the page tree by its object number.
                        pdfFile.Write(cataDict.GetCatalogDict(pageTreeDict.objectNum, pdfFile.Length, out count), 0, count);
                        pdfFile.Write(pageTreeDict.GetPageTree(pdfFile.Length, out count), 0, count);
                        pdfFile.Write(font1.GetFontDict(pdfFile.Length, out count), 0, count);
                        pdfFile.Write(font2.GetFontDict(pdfFile.Length, out count), 0, count);
                        pdfFile.Write(font3.GetFontDict(pdfFile.Length, out count), 0, count);
                        pdfFile.Write(font4.GetFontDict(pdfFile.Length, out count), 0, count);
                        foreach (ImageDict img in imageDicts)
                        {
                            progressBar.Value = (current / blockCount);
                            current++;
                            pdfFile.Write(img.GetImageDict(pdfFile.Length, out count), 0, count);
                        }
                        pdfFile.Write(infoDict.GetInfoDict(pdfFile.Length, out count), 0, count);
                        // The cross-reference table is written at the current length, after every
                        // object whose offset it lists.
                        pdfFile.Write(util.CreateXrefTable(pdfFile.Length, out count), 0, count);
                        // The trailer references the catalog as root and the info dictionary, so
                        // both must have been written above.
                        pdfFile.Write(util.GetTrailer(cataDict.objectNum, infoDict.objectNum, out count), 0, count);
                    }
                }

                MessageBox.Show(AppResources.st_filesaved);
            }
            catch
            {
                MessageBox.Show(AppResources.st_cannotcreatepdf);
            }

            progressBar.IsVisible = false;
        }
        
    }
}
