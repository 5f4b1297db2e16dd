/*
 * Stand-in for the vendor's C1.Phone.PdfViewer assembly: the viewer control FileBrowser.xaml
 * places, with its RequestNavigate event. It shows nothing.
 */
using System;
using System.Windows.Controls;

namespace C1.Phone.PdfViewer
{
    public class RequestNavigateEventArgs : EventArgs
    {
    }

    public class C1PdfViewer : Control
    {
        public event EventHandler<RequestNavigateEventArgs> RequestNavigate;
    }
}
