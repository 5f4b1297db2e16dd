/*
 * Shows at start the version that StaticHelper takes from the executing assembly's full name. One
 * button shows the value returned by EEMessageBox.Show as text. The other calls
 * ReviewCh.CheckReview with a prompt, a title and three answer strings.
 */
using System.Reflection;
using System.Windows;
using Daltedor.Utils;
using Microsoft.Phone.Controls;

namespace UtilsExample
{
    public partial class MainPage : PhoneApplicationPage
    {
        public MainPage()
        {
            InitializeComponent();
            txtVersion.Text = "version " + StaticHelper.GetAssemblyVersion(Assembly.GetExecutingAssembly().FullName);
        }

        private void btnMessage_Click(object sender, RoutedEventArgs e)
        {
            // The returned value is shown through ToString, whatever its type.
            txtResult.Text = EEMessageBox.Show("Which one?", "Example", "first", "second", null).ToString();
        }

        private void btnReview_Click(object sender, RoutedEventArgs e)
        {
            ReviewCh.CheckReview("Would you rate this app?", "Review", "yes", "not now", "never");
        }
    }
}
