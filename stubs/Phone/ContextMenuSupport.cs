// Part of the stand-in device: a touch and hold on a list item opens its context menu.
using System; using System.Linq; using System.Windows; using Microsoft.Phone.Controls;

namespace WindowsPhone.Device
{
    /// <summary>What the device does with a touch and hold on a list item, and Back on an open menu.</summary>
    public static class ContextMenuSupport
    {
        public static bool Hold(FrameworkElement container, string text)
        {
            var holder = new[] { container }.Concat(WindowsPhone.Device.Screen.Descendants(container).OfType<FrameworkElement>())
                .FirstOrDefault(e => ContextMenuService.GetContextMenu(e) != null);
            if (holder == null) return false;
            var menu = ContextMenuService.GetContextMenu(holder);
            menu.IsOpen = true;
            var item = menu.Items.OfType<MenuItem>().FirstOrDefault(i => string.Equals(Convert.ToString(i.Header), text, StringComparison.OrdinalIgnoreCase));
            menu.IsOpen = false;
            if (item == null) return false;
            item.PerformClick();
            return true;
        }

        public static bool CloseOpen()
        {
            if (ContextMenu.OpenMenu == null) return false;
            ContextMenu.OpenMenu.IsOpen = false;
            return true;
        }
    }
}
