// Stand-in for Silverlight's bitmaps (System.Windows.Media.Imaging): JPEG and PNG decoded with
// StbImageSharp, JPEG written with StbImageWriteSharp; pixels kept as ARGB ints, nothing drawn.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace System.Windows.Media.Imaging
{
    [Flags]
    public enum BitmapCreateOptions { None = 0, DelayCreation = 2, IgnoreImageCache = 8, BackgroundCreation = 16 }

    public abstract partial class BitmapSource : ImageSource
    {
        /// <summary>The decoded pixels, one ARGB int each, row by row; null once released.</summary>
        internal int[] _pixels;

        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }

        /// <summary>Decodes the stream, from its current position, as JPEG or PNG.</summary>
        public void SetSource(Stream streamSource)
        {
            var rest = new MemoryStream();
            streamSource.CopyTo(rest);
            var image = ImageResult.FromMemory(rest.ToArray(), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            var d = image.Data;
            var pixels = new int[image.Width * image.Height];
            for (int i = 0, j = 0; i < pixels.Length; i++, j += 4)
                pixels[i] = d[j + 3] << 24 | d[j] << 16 | d[j + 1] << 8 | d[j + 2];
            _pixels = pixels;
            PixelWidth = image.Width;
            PixelHeight = image.Height;
        }
    }

    public partial class BitmapImage : BitmapSource
    {
        Uri _uriSource;
        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }

        /// <summary>Setting null releases the decoded image.</summary>
        public Uri UriSource
        {
            get { return _uriSource; }
            set
            {
                _uriSource = value;
                if (value == null) { _pixels = null; PixelWidth = PixelHeight = 0; }
            }
        }

        public BitmapCreateOptions CreateOptions { get; set; }
    }

    public class WriteableBitmap : BitmapSource
    {
        /// <summary>A copy of the source's pixels.</summary>
        public WriteableBitmap(BitmapSource source)
        {
            if (source == null) throw new ArgumentNullException("source");
            PixelWidth = source.PixelWidth;
            PixelHeight = source.PixelHeight;
            _pixels = source._pixels == null ? new int[PixelWidth * PixelHeight] : (int[])source._pixels.Clone();
        }

        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            _pixels = new int[pixelWidth * pixelHeight];
        }

        public int[] Pixels { get { return _pixels; } }
    }

    public static class Extensions
    {
        /// <summary>
        /// Scales the bitmap to the target size (bilinear) and writes it as a JPEG of that quality
        /// at the stream's position, which is left at the end. The orientation is not used.
        /// </summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            int w = Math.Max(1, targetWidth), h = Math.Max(1, targetHeight);
            int sw = bitmap.PixelWidth, sh = bitmap.PixelHeight;
            var src = bitmap.Pixels;
            var rgb = new byte[w * h * 3];
            for (int y = 0, k = 0; y < h; y++)
            {
                double fy = Math.Max(0, (y + 0.5) * sh / h - 0.5);
                int y0 = Math.Min((int)fy, sh - 1), y1 = Math.Min(y0 + 1, sh - 1);
                double ty = fy - y0;
                for (int x = 0; x < w; x++)
                {
                    double fx = Math.Max(0, (x + 0.5) * sw / w - 0.5);
                    int x0 = Math.Min((int)fx, sw - 1), x1 = Math.Min(x0 + 1, sw - 1);
                    double tx = fx - x0;
                    int p00 = src[y0 * sw + x0], p01 = src[y0 * sw + x1], p10 = src[y1 * sw + x0], p11 = src[y1 * sw + x1];
                    for (int shift = 16; shift >= 0; shift -= 8)
                    {
                        double top = ((p00 >> shift) & 255) * (1 - tx) + ((p01 >> shift) & 255) * tx;
                        double bottom = ((p10 >> shift) & 255) * (1 - tx) + ((p11 >> shift) & 255) * tx;
                        rgb[k++] = (byte)(top * (1 - ty) + bottom * ty + 0.5);
                    }
                }
            }
            new ImageWriter().WriteJpg(rgb, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlue, targetStream, quality);
        }
    }
}
