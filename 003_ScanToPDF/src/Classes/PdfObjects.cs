/*
 * The project's own PDF writer used by SavePdf.SaveProject. Each dictionary class is one PDF
 * object: it takes the next object number when made, and when written it records the file
 * offset it is given in XrefEntries, from which Utility writes the cross-reference table.
 * A new CatalogDict starts a new document: numbers restart at 1 and the offsets are cleared.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ScanToPDF.Classes
{
    /// <summary>
    /// One cross-reference entry: the object number and the byte offset where its "N 0 obj" starts.
    /// GetObject adds one each time an object is written. CreateXrefTable keys them by objNum, so
    /// writing the same object twice makes ToDictionary throw on the duplicate key.
    /// </summary>
    internal class ObjectList
    {
        internal int objNum;
        internal long offset;

        internal ObjectList(int objNum, long offset)
        {
            this.objNum = objNum;
            this.offset = offset;
        }
    }

    internal abstract class PdfObject
    {
        /// <summary>
        /// Static, so every PdfObject of every class draws from this one counter. Numbers follow
        /// construction order, not write order: a CatalogDict made first gets 1, and a PageTreeDict
        /// made next gets 2.
        /// </summary>
        private static int lastObjectNum;
        internal int objectNum;

        protected PdfObject(bool newDocument = false)
        {
            if (newDocument)
            {
                lastObjectNum = 0;
                new XrefEntries();
            }
            // Pre-increment makes the first number after a reset 1. Number 0 stays the free head
            // entry that CreateXrefTable writes.
            objectNum = ++lastObjectNum;
        }

        /// <summary>
        /// The whole object, "N 0 obj ... endobj", with the stream after the dictionary when one
        /// is given; the dictionary must then hold its /Length.
        /// </summary>
        protected byte[] GetObject(string dict, byte[] stream, long filePos, out int count)
        {
            // The offset is recorded before any bytes exist. filePos must therefore be where these
            // bytes will land in the output, because nothing here writes to the file.
            XrefEntries.offsetArray.Add(new ObjectList(objectNum, filePos));
            using (var ms = new MemoryStream())
            {
                // For example, objectNum 3 with dict "<< /Length 5 >>" starts "3 0 obj\n<< /Length
                // 5 >>\n".
                Write(ms, objectNum + " 0 obj\n" + dict + "\n");
                if (stream != null)
                {
                    Write(ms, "stream\n");
                    // The stream bytes are copied raw, so JPEG data is not re-encoded; only the
                    // text parts go through Latin-1.
                    ms.Write(stream, 0, stream.Length);
                    Write(ms, "\nendstream\n");
                }
                Write(ms, "endobj\n");
                // count equals the returned array's length. An object that follows directly
                // therefore starts at filePos plus count.
                count = (int)ms.Length;
                return ms.ToArray();
            }
        }

        private static void Write(Stream s, string text)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            s.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// A PDF text string in UTF-16 with its byte order mark, written as hex.
        /// </summary>
        internal static string TextString(string text)
        {
            // Each UTF-16 code unit becomes four hex digits: "Ab" gives "<FEFF00410062>", a
            // surrogate pair gives two groups, and null gives "<FEFF>".
            var hex = new StringBuilder("<FEFF");
            foreach (char c in text ?? "")
                hex.Append(((int)c).ToString("X4"));
            return hex.Append(">").ToString();
        }
    }

    internal class PageSize
    {
        /// <summary>
        /// Width and height of the MediaBox, in PDF user units.
        /// </summary>
        internal int width;
        internal int height;

        internal PageSize(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    internal class CatalogDict : PdfObject
    {
        /// <summary>
        /// Passing true resets the numbering. The catalog must therefore be constructed before the
        /// document's other objects, or those keep numbers from the old count.
        /// </summary>
        internal CatalogDict()
            : base(true)
        {
        }

        internal byte[] GetCatalogDict(int pageTreeNum, long filePos, out int count)
        {
            // The page tree is referenced by number with generation 0, so pageTreeNum 2 gives
            // "/Pages 2 0 R".
            return GetObject("<< /Type /Catalog /Pages " + pageTreeNum + " 0 R >>", null, filePos, out count);
        }
    }

    internal class PageTreeDict : PdfObject
    {
        /// <summary>
        /// Page object numbers in the order added, which is the page order of the document.
        /// </summary>
        private List<int> kids = new List<int>();

        internal void AddPage(int pageNum)
        {
            kids.Add(pageNum);
        }

        internal byte[] GetPageTree(long filePos, out int count)
        {
            // With kids 4 and 7 this gives "/Count 2 /Kids [4 0 R 7 0 R]".
            string refs = string.Join(" ", kids.Select(k => k + " 0 R"));
            return GetObject("<< /Type /Pages /Count " + kids.Count + " /Kids [" + refs + "] >>", null, filePos, out count);
        }
    }

    internal class PageDict : PdfObject
    {
        private int parentNum;
        private PageSize size;
        private int contentNum;
        private StringBuilder fonts = new StringBuilder();
        private StringBuilder images = new StringBuilder();

        internal void CreatePage(int parentNum, PageSize size)
        {
            this.parentNum = parentNum;
            this.size = size;
        }

        /// <summary>
        /// Each call appends a font but replaces contentNum, so the page keeps only the last
        /// content stream passed.
        /// </summary>
        internal void AddResource(FontDict font, int contentNum)
        {
            fonts.Append(" /" + font.fontName + " " + font.objectNum + " 0 R");
            this.contentNum = contentNum;
        }

        internal void AddImageResource(string imageName, ImageDict image, int contentNum)
        {
            images.Append(" /" + imageName + " " + image.objectNum + " 0 R");
            this.contentNum = contentNum;
        }

        internal byte[] GetPageDict(long filePos, out int count)
        {
            // PageSize(612, 792) gives "/MediaBox [0 0 612 792]". Font and XObject dictionaries
            // stay empty when nothing was added.
            string dict = "<< /Type /Page /Parent " + parentNum + " 0 R /MediaBox [0 0 " + size.width + " " + size.height + "]" +
                " /Resources << /ProcSet [/PDF /Text /ImageC] /Font <<" + fonts + " >> /XObject <<" + images + " >> >>" +
                " /Contents " + contentNum + " 0 R >>";
            return GetObject(dict, null, filePos, out count);
        }
    }

    internal class ContentDict : PdfObject
    {
        private string stream = "";

        internal void SetStream(string stream)
        {
            this.stream = stream;
        }

        internal byte[] GetContentDict(long filePos, out int count)
        {
            // /Length must count bytes, so it is taken from the encoded data rather than the
            // string.
            byte[] data = Encoding.Latin1.GetBytes(stream);
            return GetObject("<< /Length " + data.Length + " >>", data, filePos, out count);
        }
    }

    internal class FontDict : PdfObject
    {
        internal string fontName;
        private string baseFont;

        internal void CreateFontDict(string fontName, string baseFont)
        {
            this.fontName = fontName;
            this.baseFont = baseFont;
        }

        internal byte[] GetFontDict(long filePos, out int count)
        {
            // A Type1 font named by baseFont, with WinAnsiEncoding for its character codes.
            return GetObject("<< /Type /Font /Subtype /Type1 /Name /" + fontName + " /BaseFont /" + baseFont +
                " /Encoding /WinAnsiEncoding >>", null, filePos, out count);
        }
    }

    /// <summary>
    /// A JPEG photo as an image XObject, kept in its JPEG coding (DCTDecode).
    /// </summary>
    internal class ImageDict : PdfObject
    {
        internal string PDFImageName;
        private byte[] jpeg;
        private int width;
        private int height;

        internal void CreateImageDict(string imageName, byte[] jpeg, int width, int height)
        {
            PDFImageName = imageName;
            this.jpeg = jpeg;
            this.width = width;
            this.height = height;
        }

        internal byte[] GetImageDict(long filePos, out int count)
        {
            // Width and Height are the image's sample counts, and the JPEG bytes go in unchanged
            // under DCTDecode. /ColorSpace is always DeviceRGB with 8 bits per component.
            return GetObject("<< /Type /XObject /Subtype /Image /Name /" + PDFImageName + " /Width " + width + " /Height " + height +
                " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>", jpeg, filePos, out count);
        }
    }

    internal class InfoDict : PdfObject
    {
        private string title;
        private string author;
        private string creator;

        internal void SetInfo(string title, string author, string creator)
        {
            this.title = title;
            this.author = author;
            this.creator = creator;
        }

        internal byte[] GetInfoDict(long filePos, out int count)
        {
            // Every field goes through TextString, so characters outside Latin-1 and parentheses
            // reach the file as hex digits only.
            return GetObject("<< /Title " + TextString(title) + " /Author " + TextString(author) +
                " /Creator " + TextString(creator) + " >>", null, filePos, out count);
        }
    }

    internal class PageImages
    {
        /// <summary>
        /// Content that draws the named image at x, y (from the lower left) at the given size in
        /// points.
        /// </summary>
        internal string ShowImage(string imageName, int x, int y, int width, int height)
        {
            // The cm matrix scales the image's unit square to width by height and moves it to x,
            // y; q and Q restore the graphics state afterwards. ShowImage("Im1", 0, 0, 612, 792)
            // fills a 612 by 792 page.
            return "q\n" + width + " 0 0 " + height + " " + x + " " + y + " cm\n/" + imageName + " Do\nQ\n";
        }
    }

    internal class Utility
    {
        /// <summary>
        /// Set by CreateXrefTable and read by GetTrailer, so the table must be made before the
        /// trailer.
        /// </summary>
        private long xrefPos;
        private int size;

        internal byte[] GetHeader(string version, out int count)
        {
            // The second line is a comment of characters above 127, which by PDF convention marks
            // the file as holding binary data.
            return GetBytes("%PDF-" + version + "\n%\u00e2\u00e3\u00cf\u00d3\n", out count);
        }

        /// <summary>
        /// The cross-reference table for objects 1 to the highest number written, at the given
        /// offset; a number never written is marked free.
        /// </summary>
        internal byte[] CreateXrefTable(long filePos, out int count)
        {
            xrefPos = filePos;
            var offsets = XrefEntries.offsetArray.ToDictionary(o => o.objNum, o => o.offset);
            // With objects 1 to 6 recorded, size is 7 and the table header reads "0 7". Max throws
            // when no object was recorded.
            size = offsets.Keys.Max() + 1;
            var table = new StringBuilder("xref\n0 " + size + "\n0000000000 65535 f \n");
            for (int i = 1; i < size; i++)
            {
                long offset;
                // Each entry is exactly 20 bytes: a 10-digit offset (15 becomes "0000000015"),
                // generation 00000, "n", a space and a newline.
                table.Append(offsets.TryGetValue(i, out offset) ? offset.ToString("D10") + " 00000 n \n" : "0000000000 65535 f \n");
            }
            return GetBytes(table.ToString(), out count);
        }

        internal byte[] GetTrailer(int catalogNum, int infoNum, out int count)
        {
            // /Size repeats the table's entry count, and startxref gives the byte offset where
            // "xref" begins.
            return GetBytes("trailer\n<< /Size " + size + " /Root " + catalogNum + " 0 R /Info " + infoNum + " 0 R >>\nstartxref\n" +
                xrefPos + "\n%%EOF\n", out count);
        }

        private static byte[] GetBytes(string text, out int count)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            count = bytes.Length;
            return bytes;
        }
    }
}
