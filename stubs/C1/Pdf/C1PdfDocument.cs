/*
 * Stand-in for the vendor's C1.Phone.Pdf assembly: C1PdfDocument with the members SavePdf calls,
 * handing on to PDFsharp to write the PDF. Sizes are in points, A4 taken as 595 by 842.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace C1.Phone.Pdf
{
    public enum PaperKind
    {
        A4,
        A4Rotated
    }

    public enum ContentAlignment
    {
        MiddleCenter
    }

    public class DocumentInfo
    {
        public string Author { get; set; }
        public string Producer { get; set; }
        public string Title { get; set; }
    }

    public class C1PdfDocument
    {
        private readonly PdfDocument _doc = new PdfDocument();
        private PdfPage _page;
        private PaperKind _paperKind;

        public C1PdfDocument(PaperKind paperKind)
        {
            _doc.Options.CompressContentStreams = false;
            _paperKind = paperKind;
            DocumentInfo = new DocumentInfo();
            NewPage();
        }

        public DocumentInfo DocumentInfo { get; private set; }

        /// <summary>
        /// Paper of the current page and of the pages added after it; setting it resizes the
        /// current page.
        /// </summary>
        public PaperKind PaperKind
        {
            get { return _paperKind; }
            set
            {
                _paperKind = value;
                SetPageSize();
            }
        }

        /// <summary>
        /// The whole current page, in points.
        /// </summary>
        public Rect PageRectangle
        {
            get { return new Rect(0, 0, _page.Width.Point, _page.Height.Point); }
        }

        public void NewPage()
        {
            _page = _doc.AddPage();
            SetPageSize();
        }

        private void SetPageSize()
        {
            bool rotated = _paperKind == PaperKind.A4Rotated;
            _page.Width = XUnit.FromPoint(rotated ? 842 : 595);
            _page.Height = XUnit.FromPoint(rotated ? 595 : 842);
        }

        /// <summary>
        /// Draws the bitmap (encoded as JPEG) into the rectangle: stretched to it with
        /// Stretch.Fill, otherwise fitted whole and centred.
        /// </summary>
        public void DrawImage(WriteableBitmap img, Rect rc, ContentAlignment align, Stretch stretch)
        {
            double width = rc.Width, height = rc.Height;
            if (stretch != Stretch.Fill)
            {
                double scale = Math.Min(rc.Width / img.PixelWidth, rc.Height / img.PixelHeight);
                width = img.PixelWidth * scale;
                height = img.PixelHeight * scale;
            }

            using (var jpeg = new MemoryStream())
            {
                img.SaveJpeg(jpeg, img.PixelWidth, img.PixelHeight, 0, 90);
                jpeg.Position = 0;
                using (var image = XImage.FromStream(jpeg))
                using (var gfx = XGraphics.FromPdfPage(_page, XGraphicsPdfPageOptions.Append))
                {
                    gfx.DrawImage(image, rc.X + (rc.Width - width) / 2, rc.Y + (rc.Height - height) / 2, width, height);
                }
            }
        }

        public void Save(Stream stream)
        {
            _doc.Info.Title = DocumentInfo.Title ?? "";
            _doc.Info.Author = DocumentInfo.Author ?? "";
            _doc.Info.Creator = DocumentInfo.Producer ?? "";
            _doc.Save(stream, false);
        }
    }
}
