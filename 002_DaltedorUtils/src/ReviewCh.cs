/*
 * Decides on each call whether to ask the user for a store review, keeping a countdown under
 * "ms.ch.review" and a prompt tier under "ms.ch.tier" in isolated storage settings. The first call
 * only seeds both values; later calls count down and show EEMessageBox at zero. Tier 4 ends all
 * prompting.
 */
using System.IO.IsolatedStorage;
using Microsoft.Phone.Tasks;

namespace Daltedor.Utils
{
    public static class ReviewCh
    {
        public static void CheckReview(string message, string caption, string bYes, string bNotNow, string bDontBother)
        {
            int reviewReminder = 0;
            int reviewTimesCount = 1;
            // Both keys are written together, so the tier is read without its own check.
            if (IsolatedStorageSettings.ApplicationSettings.Contains("ms.ch.review"))
            {
                reviewReminder = (int)IsolatedStorageSettings.ApplicationSettings["ms.ch.review"];
                reviewTimesCount = (int)IsolatedStorageSettings.ApplicationSettings["ms.ch.tier"];
                // Tier 4 is reached after accepting, or after three declines starting from tier 1.
                if (reviewTimesCount == 4)
                {
                    return;
                }

                // Example: seeded at 5, calls two to six count it down to 0, and the seventh call
                // shows the prompt.
                if (reviewReminder > 0)
                {
                    IsolatedStorageSettings.ApplicationSettings["ms.ch.review"] = reviewReminder - 1;
                }
                else if (reviewReminder == 0)
                {
                    var result = EEMessageBox.Show(message, caption, bYes, bNotNow, bDontBother);
                    if (result == EEMessageBoxResult.None)
                    {
                        reviewReminder = 5;
                        IsolatedStorageSettings.ApplicationSettings["ms.ch.tier"] = reviewTimesCount + 1;
                    }
                    else if (result == EEMessageBoxResult.Button1)
                    {
                        reviewReminder = 6;
                        IsolatedStorageSettings.ApplicationSettings["ms.ch.tier"] = 4;
                        var mrt = new MarketplaceReviewTask();
                        // Any failure opening the review page is swallowed; the tier is already
                        // set to 4.
                        try
                        {
                            mrt.Show();
                        }
                        catch
                        {
                        }
                    }
                    else if (result == EEMessageBoxResult.Button2)
                    {
                        reviewReminder = 5;
                        IsolatedStorageSettings.ApplicationSettings["ms.ch.tier"] = reviewTimesCount + 1;
                    }

                    IsolatedStorageSettings.ApplicationSettings["ms.ch.review"] = reviewReminder;
                }
            }
            else
            {
                IsolatedStorageSettings.ApplicationSettings["ms.ch.review"] = 5;
                IsolatedStorageSettings.ApplicationSettings["ms.ch.tier"] = 1;
            }

            IsolatedStorageSettings.ApplicationSettings.Save();
        }
    }
}
