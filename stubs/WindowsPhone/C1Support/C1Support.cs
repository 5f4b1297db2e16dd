// Stand-in for the platform members the C1.Phone controls call that the core stand-in lacks:
// design mode (System.ComponentModel.DesignerProperties), the visual tree walk
// (System.Windows.Media.VisualTreeHelper), PowerEase, the mouse enter and leave events, and the
// frame's BackKeyPress.
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace System.ComponentModel
{
    public static class DesignerProperties
    {
        /// <summary>The app runs on the phone, never in a designer.</summary>
        public static bool GetIsInDesignMode(DependencyObject element) { return false; }
    }
}

namespace System.Windows.Media
{
    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference)
        {
            var e = reference as UIElement;
            return e == null ? 0 : e.VisualChildren.Count();
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((UIElement)reference).VisualChildren.ElementAt(childIndex);
        }
    }
}

namespace System.Windows.Media.Animation
{
    public class PowerEase : EasingFunctionBase { }
}

namespace System.Windows
{
    public abstract partial class UIElement
    {
        /// <summary>No pointer hovers over a phone's screen: these never occur.</summary>
        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;
    }
}

namespace Microsoft.Phone.Controls
{
    public partial class PhoneApplicationFrame
    {
        /// <summary>The hardware Back key, raised before the page's; a handler may cancel it.</summary>
        public event EventHandler<CancelEventArgs> BackKeyPress;
    }
}
