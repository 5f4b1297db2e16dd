/*
 * Backs an about page whose button and link handlers each launch a phone task (store search, web
 * browser, store detail page or email composer), while the load handler fills the version label.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.Windows.Threading;
using Daltedor.Utils;
using System.Reflection;

namespace ScanToPDF
{
    public partial class AboutBox : PhoneApplicationPage
    {
        public AboutBox()
        {
            InitializeComponent();
        }

        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            // Limits the store search to applications, so only apps match the search terms.
            MarketplaceSearchTask MarTask = new MarketplaceSearchTask { ContentType = MarketplaceContentType.Applications, SearchTerms = "Example Apps Publisher" };

            MarTask.Show();
        }

        private void HyperlinkButton_Click_1(object sender, RoutedEventArgs e)
        {
            WebBrowserTask WebTask = new WebBrowserTask { Uri = new Uri("https://social.example/#!/exampleapps", UriKind.Absolute) };
            WebTask.Show();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // No content identifier is set, so the store opens the running app's own detail page.
            MarketplaceDetailTask MarketPlaceDetailTask_WMPG = new MarketplaceDetailTask();
            MarketPlaceDetailTask_WMPG.Show();
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Passes the running assembly's full name to the helper and shows its result after
            // "Version ".
            txtVersion.Text = "Version " + StaticHelper.GetAssemblyVersion(Assembly.GetExecutingAssembly().FullName);
        }

        private void emailSupport_Click(object sender, RoutedEventArgs e)
        {
            var emailComposeTask = new EmailComposeTask();

            // Only recipient and subject are preset; the user writes the body in the composer.
            emailComposeTask.To = "support@vendor.example";
            emailComposeTask.Subject = "Scan to PDF";

            emailComposeTask.Show();
        }
    }
}
