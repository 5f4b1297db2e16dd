/*
 * Asks trial users whether to buy the app. Choosing the left button opens the Marketplace details
 * page.
 */
using Microsoft.Phone.Tasks;

namespace ScanToPDF.Classes
{
    public class TrialHelper
    {
        public static bool _isTrial = true;

        public static void ShowTrialDialog(string title)
        {
            // The left button carries the st_makereview_yes label, so that answer opens the store.
            var result = EEMessageBox.Show(title + " " + AppResources.st_doyouwanttobuy, "Trial", AppResources.st_makereview_yes, AppResources.st_makereview_not, null);
            if (result == EEMessageBoxResult.Button1)
            {
                var md = new MarketplaceDetailTask();
                md.Show();
            }
        }
    }
}
