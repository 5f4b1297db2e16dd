// Stand-in for the phone toolkit's controls (Microsoft.Phone.Controls in the toolkit assembly):
// context menus on a touch and hold, and the toggle switch.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WindowsPhone.Host;

namespace Microsoft.Phone.Controls
{
    public class MenuItem : ButtonBase
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(object), typeof(MenuItem), null);
        public object Header { get { return GetValue(HeaderProperty); } set { SetValue(HeaderProperty, value); } }
    }

    public class ContextMenu : ItemsControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool), typeof(ContextMenu), new PropertyMetadata(false, (d, e) => ((ContextMenu)d).OnIsOpenChanged((bool)e.NewValue)));
        public bool IsOpen { get { return (bool)GetValue(IsOpenProperty); } set { SetValue(IsOpenProperty, value); } }
        /// <summary>
        /// Only stored in this stub and never read; in the phone toolkit it makes the page behind
        /// an open menu zoom out.
        /// </summary>
        public bool IsZoomEnabled { get; set; }
        public event RoutedEventHandler Opened;
        public event RoutedEventHandler Closed;
        internal static ContextMenu OpenMenu;

        void OnIsOpenChanged(bool open)
        {
            OpenMenu = open ? this : OpenMenu == this ? null : OpenMenu;
            if (open) PhoneHost.Print("[popup] context menu: " + string.Join(", ", Items.OfType<MenuItem>().Select(i => i.Header)));
            var h = open ? Opened : Closed;
            if (h != null) h(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public static class ContextMenuService
    {
        public static readonly DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached("ContextMenu", typeof(ContextMenu), typeof(ContextMenuService), new PropertyMetadata((d, e) =>
        {
            var owner = (FrameworkElement)d;
            var old = e.OldValue as ContextMenu;
            if (old != null) { old.InheritanceOwner = null; owner.ExtraChildren.Remove(old); }
            var menu = e.NewValue as ContextMenu;
            if (menu != null) { menu.InheritanceOwner = owner; owner.ExtraChildren.Add(menu); menu.PropagateInherited(); }
        }));
        public static ContextMenu GetContextMenu(DependencyObject element) { return (ContextMenu)element.GetValue(ContextMenuProperty); }
        public static void SetContextMenu(DependencyObject element, ContextMenu value) { element.SetValue(ContextMenuProperty, value); }
    }

    public class ToggleSwitch : ToggleButton
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(object), typeof(ToggleSwitch), null);
        public object Header { get { return GetValue(HeaderProperty); } set { SetValue(HeaderProperty, value); } }
    }
}
