/*
 * Creates the phone app's frame and, on each navigation starting with the first, sets it as the
 * root visual.
 */
using System.Windows;
using Microsoft.Phone.Controls;

namespace C1Example
{
    public partial class App : Application
    {
        public PhoneApplicationFrame RootFrame { get; private set; }

        public App()
        {
            InitializeComponent();
            RootFrame = new PhoneApplicationFrame();
            RootFrame.Navigated += (s, e) => RootVisual = RootFrame;
        }
    }
}
