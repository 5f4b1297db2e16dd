/*
 * Shows a platform message box and blocks the calling thread until the user answers. It turns the
 * asynchronous Guide call into a synchronous one and maps the chosen button index to an
 * EEMessageBoxResult.
 */
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;

namespace Daltedor.Utils
{
    public static class EEMessageBox
    {
        public static EEMessageBoxResult Show(string messageBoxText, string caption, string button1, string button2, string button3)
        {
            int? returned = null;

            using (var mre = new ManualResetEvent(false))
            {
                string[] buttons;
                // A null second label gives a one-button box; otherwise two buttons are shown.
                if (button2 == null)
                {
                    buttons = new[] { button1 };
                }
                else
                {
                    buttons = new[] { button1, button2 };
                }

                Guide.BeginShowMessageBox(
                                    caption, messageBoxText, buttons, 0, MessageBoxIcon.None, result =>
                                    {
                                        returned = Guide.EndShowMessageBox(result);
                                        mre.Set();
                                    }, null);
                // Waits for the callback to record the answer and signal the event.
                mre.WaitOne();
            }

            // A null result, as when the box is closed without a choice, maps to None.
            if (returned == null)
            {
                return EEMessageBoxResult.None;
            }

            if (returned == 0 && returned != null)
            {
                return EEMessageBoxResult.Button1;
            }

            if (returned == 1 && returned != null)
            {
                return EEMessageBoxResult.Button2;
            }

            return EEMessageBoxResult.None;
        }
    }
}
