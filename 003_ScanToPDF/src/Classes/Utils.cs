/*
 * Image and file-name helpers for scanned pages. RotateStream decodes a JPEG stream, copies its
 * pixels into a new bitmap at a right-angle turn and re-encodes the result. GetImage loads a page
 * from a project folder in isolated storage and returns it re-encoded as JPEG bytes with its size.
 * IsFileNameValid checks a name for characters that a path cannot hold.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Tasks;
using ScanToPDF;
using ScanToPDF.Classes;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.Media;

namespace ScanToPDF.Classes
{
    public static class Utils
    {
        /// <summary>
        /// Rotates the image clockwise by angle degrees and returns a new JPEG stream at quality
        /// 100. That stream is left positioned at its end, so callers must rewind it before
        /// reading.
        /// </summary>
        public static MemoryStream RotateStream(MemoryStream stream, int angle)
        {
            stream.Position = 0;
            // Only non-negative multiples of 90 are accepted; for example 450 passes the check and
            // is treated as 90 by the switch below.
            if (angle % 90 != 0 || angle < 0) throw new ArgumentException();
            // For 0, 360, 720 and so on, the input stream itself is returned, rewound, with no
            // decode and no copy.
            if (angle % 360 == 0) return stream;

            BitmapImage originalImage = new BitmapImage();
            originalImage.SetSource(stream);
            WriteableBitmap wbOriginal = new WriteableBitmap(originalImage);
            WriteableBitmap wbTrans = null;
            if (angle % 180 == 0)
            {
                wbTrans = new WriteableBitmap(wbOriginal.PixelWidth, wbOriginal.PixelHeight);
            }
            else
            {
                // A quarter turn swaps the dimensions, so a 4x2 source gives a 2x4 target.
                wbTrans = new WriteableBitmap(wbOriginal.PixelHeight, wbOriginal.PixelWidth);
            }
            

            for (int x = 0; x < wbOriginal.PixelWidth; x++)
            {
                for (int y = 0; y < wbOriginal.PixelHeight; y++)
                {
                    switch(angle % 360)
                    {
                        case 90:
                            // Source (x, y) goes to column H-1-y, row x of a target whose width is
                            // H. For a 4x2 image, (0,0) lands at index 1, which is the top-right
                            // corner, so the turn is clockwise.
                            wbTrans.Pixels[(wbOriginal.PixelHeight - y - 1) + (x * wbTrans.PixelWidth)] = 
                            wbOriginal.Pixels[x + y * wbOriginal.PixelWidth];
                            break;
                        case 180:
                            // The source width is used as the stride here because a half turn
                            // keeps the width; (x, y) maps to (W-1-x, H-1-y).
                            wbTrans.Pixels[(wbOriginal.PixelWidth - x - 1) + (wbOriginal.PixelHeight - y - 1) * wbOriginal.PixelWidth] = 
                            wbOriginal.Pixels[x + y * wbOriginal.PixelWidth];
                            break;
                        case 270:
                            // Source (x, y) goes to column y, row W-1-x. For a 4x2 image, (0,0)
                            // lands at row 3, column 0, the bottom-left corner: a
                            // counter-clockwise quarter turn.
                            wbTrans.Pixels[y + (wbOriginal.PixelWidth - x - 1) * wbTrans.PixelWidth] = 
                            wbOriginal.Pixels[x + y * wbOriginal.PixelWidth];
                            break;
                    }
                }
            }

            MemoryStream ms = new MemoryStream();
            wbTrans.SaveJpeg(ms, wbTrans.PixelWidth, wbTrans.PixelHeight, 0, 100);
            return ms;
        }

        public static bool IsFileNameValid(string filename)
        {
            bool _isValid = true;
            // Rejects any name containing one of these nine path or wildcard characters; an empty
            // name passes the check.
            if (filename.IndexOfAny(new char[] { '\\', '/', '?', '\"', '<', '>', '|', ':', '*' }) != -1)
            {
                _isValid = false;
            }

            return _isValid;
        }

        /// <summary>
        /// Reads projects\&lt;ProjectFolder&gt;\&lt;fileName&gt; and returns its pixels re-encoded
        /// as a quality-100 JPEG, with the decoded width and height in the out parameters.
        /// </summary>
        internal static byte[] GetImage(string fileName,out int width,out int height, ProjectItem project)
        {
            byte[] _result = null;
            using (IsolatedStorageFile myIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                BitmapImage image = null;
                using (var file = myIsolatedStorage.OpenFile("projects\\" + project.ProjectFolder + "\\" + fileName, FileMode.Open))
                {
                    image = new BitmapImage();
                    // None makes the bitmap decode as soon as SetSource is called, while the file
                    // is still open, instead of deferring creation.
                    image.CreateOptions = BitmapCreateOptions.None;
                    image.SetSource(file);
                }
                var wbImage = new WriteableBitmap(image);
                // Once the WriteableBitmap holds the pixel copy, the decoded BitmapImage is no
                // longer needed, so these lines drop the references to it.
                image.UriSource = null;
                image = null;
                using (var ms = new MemoryStream())
                {
                    wbImage.SaveJpeg(ms, wbImage.PixelWidth, wbImage.PixelHeight, 0, 100);

                    _result = ms.ToArray();
                    width =wbImage.PixelWidth;
                    height = wbImage.PixelHeight;

                    ms.Close();
                }
            }
            
            

            return _result;
            
        }
    }
}
