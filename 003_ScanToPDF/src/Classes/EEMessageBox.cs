/*
 * Shows a message box with one to three buttons through the XNA Guide and blocks the calling
 * thread until the user answers. The asynchronous Guide callback stores the chosen index and
 * signals a ManualResetEvent, and Show then maps that index to an EEMessageBoxResult.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;

namespace ScanToPDF.Classes
{
    /// <summary>Specifies the identifier for a particular button on a message box.</summary>
    public enum EEMessageBoxResult
    {
        /// <summary>No button was chosen.</summary>
        None,

        /// <summary>The first button.</summary>
        Button1,
        /// <summary>The second button.</summary>
        Button2,
        /// <summary>The third button.</summary>
        Button3
    }
    public static class EEMessageBox
    {
        public static EEMessageBoxResult Show(string messageBoxText, string caption,   string button1, string button2, string button3)
        {
            EEMessageBoxResult show;
            // Declared outside the callback so the anonymous delegate can write the chosen index
            // into it before signalling the event.
            int? returned = null;

             using (var mre = new ManualResetEvent(false))
             {
                 string[] buttons;
                 // A null button2 gives one button whatever button3 holds; a null button3 gives
                 // two buttons.
                 if (button2 == null) buttons = new[] { button1 };
                 else if (button3 == null) buttons = new[] { button1, button2 };
                 else buttons = new[] { button1, button2, button3 };


                 // Button index 0 is the default focus and no icon is shown; the callback runs
                 // when the box closes.
                 Guide.BeginShowMessageBox(
                    caption, messageBoxText, buttons, 0, MessageBoxIcon.None,
                                     delegate(IAsyncResult result)
                                     {
                                         returned = Guide.EndShowMessageBox(result);
                                         mre.Set();
                                     }, null);

                 // Waits with no timeout, so Show does not return until the callback has run
                 // mt.Set().
                 mre.WaitOne();
             

             // A null result, which EndShowMessageBox gives when the box is dismissed without a
             // choice, and any index above 2 both map to None.
             if (returned == null)
                 show = EEMessageBoxResult.None;
             else if (returned == 0)
                 show = EEMessageBoxResult.Button1;
             else if (returned == 1)
                 show = EEMessageBoxResult.Button2;
             else if (returned == 2)
                 show = EEMessageBoxResult.Button3;
             else
                 show = EEMessageBoxResult.None;
             }
            return show;

        }
    }
}
