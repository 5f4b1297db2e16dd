/*
 * Holds a saved file's name and size as two settable properties.
 */
using System.IO.IsolatedStorage;

namespace ScanToPDF.Classes
{
    public class SavedFileItem
    {
        public SavedFileItem()
        {
        }

        public string fileName { get; set; }

        public double fileSize { get; set; }
    }
}
