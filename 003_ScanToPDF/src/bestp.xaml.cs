/*
 * Backs a portrait page whose layout lives entirely in bestp.xaml; the code only loads that
 * markup.
 */
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using System.Windows;
using C1.Phone.Pdf;
using System.Windows.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Resources;
using Microsoft.Xna.Framework.GamerServices;

using System.Collections.Generic; //for List

namespace ScanToPDF
{
    public partial class bestp : PhoneApplicationPage
    {
        public bestp()
        {
            // Named elements such as txtBest stay null until this call runs.
            InitializeComponent();
        }
    }
}
