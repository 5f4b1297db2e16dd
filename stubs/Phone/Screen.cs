// Part of the stand-in device: what `screen` prints, and how it finds what a command names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WindowsPhone.Host;

namespace WindowsPhone.Device
{
    public static class Screen
    {
        /// <summary>The page, then the open popups over it.</summary>
        public static IEnumerable<UIElement> Roots()
        {
            var frame = PhoneApplicationFrame.Current;
            List<Popup> popups;
            lock (Popup.Open) popups = Popup.Open.ToList();
            var roots = new List<UIElement>();
            foreach (var p in Enumerable.Reverse(popups)) if (p.Child != null) roots.Add(p.Child);
            if (frame != null && frame.Content is UIElement) roots.Add((UIElement)frame.Content);
            return roots;
        }

        public static IEnumerable<UIElement> Descendants(UIElement root)
        {
            foreach (var c in root.VisualChildren)
            {
                yield return c;
                foreach (var d in Descendants(c)) yield return d;
            }
        }

        /// <summary>The visible elements under the root (collapsed ones and their trees left out).</summary>
        public static IEnumerable<FrameworkElement> Visible(UIElement root)
        {
            if (root.Visibility == Visibility.Collapsed) yield break;
            var fe = root as FrameworkElement;
            if (fe != null) yield return fe;
            foreach (var c in root.VisualChildren)
                foreach (var d in Visible(c)) yield return d;
        }

        /// <summary>The text or value an element shows, or null.</summary>
        public static string Text(FrameworkElement e)
        {
            if (e is TextBlock) return ((TextBlock)e).Text;
            if (e is TextBox) return ((TextBox)e).Text;
            if (e is MenuItem) return Convert.ToString(((MenuItem)e).Header);
            if (e is ToggleSwitch) return Convert.ToString(((ToggleSwitch)e).Header) + " " + (((ToggleSwitch)e).IsChecked == true ? "on" : "off");
            if (e is ToggleButton) return Convert.ToString(((ToggleButton)e).Content) + " " + (((ToggleButton)e).IsChecked == true ? "checked" : "unchecked");
            if (e is ContentControl && ((ContentControl)e).Content is string) return (string)((ContentControl)e).Content;
            if (e is RangeBase) return ((RangeBase)e).Value.ToString(CultureInfo.InvariantCulture);
            var value = e.GetType().GetProperty("Value");
            if (value != null && value.GetIndexParameters().Length == 0) return Convert.ToString(value.GetValue(e), CultureInfo.CurrentCulture);
            return null;
        }

        public static void Print(PhoneApplicationPage page)
        {
            if (page != null)
            {
                PhoneHost.Print("[screen] " + (PhoneApplicationFrame.Current.CurrentSource == null ? page.GetType().Name : PhoneApplicationFrame.Current.CurrentSource.OriginalString));
                PrintTree(page, 1);
                var bar = page.ApplicationBar;
                if (bar != null && bar.IsVisible)
                    PhoneHost.Print("  [appbar] " + string.Join(", ", bar.Buttons.OfType<ApplicationBarMenuItem>().Select(Item))
                        + (bar.MenuItems.Count > 0 ? " | " + string.Join(", ", bar.MenuItems.OfType<ApplicationBarMenuItem>().Select(Item)) : ""));
            }
            List<Popup> popups;
            lock (Popup.Open) popups = Popup.Open.ToList();
            foreach (var p in popups)
            {
                PhoneHost.Print("[popup]");
                if (p.Child != null) PrintTree(p.Child, 1);
            }
        }

        static string Item(ApplicationBarMenuItem i) { return i.Text + (i.IsEnabled ? "" : " (disabled)"); }

        static void PrintTree(UIElement e, int depth)
        {
            if (e.Visibility == Visibility.Collapsed) return;
            var fe = e as FrameworkElement;
            var text = fe == null ? null : Text(fe);
            bool shown = fe != null && (!string.IsNullOrEmpty(fe.Name) || text != null);
            if (shown)
            {
                var p = e.AbsolutePosition();
                var s = e.RenderSize;
                PhoneHost.Print(new string(' ', depth * 2) + e.GetType().Name + (string.IsNullOrEmpty(fe.Name) ? "" : " #" + fe.Name)
                    + (text == null ? "" : " \"" + text + "\"")
                    + (e is Control && !((Control)e).IsEnabled ? " (disabled)" : "")
                    + string.Format(CultureInfo.InvariantCulture, " [{0:0.#},{1:0.#} {2:0.#}x{3:0.#}]", p.X, p.Y, s.Width, s.Height));
            }
            if (e is Popup) return;
            foreach (var c in e.VisualChildren) PrintTree(c, shown ? depth + 1 : depth);
        }
    }
}
