/*
 * The lists of the time and date selectors. A looping list is a selector whose items run round:
 * after the last comes the first again. A list that virtualizes shows only the items in view, the
 * selected one and two on each side, counted round the loop; the others are collapsed. Selection
 * changes are reported once the current work on the UI thread is done, so an owner that sets the
 * indexes of several lists in a row reads them all new. Lists of one owner form its group.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace C1.Phone
{
    /// <summary>
    /// A control that owns several <see cref="C1LoopingList"/>s, such as the hour and minute lists.
    /// </summary>
    public interface ILoopingListGroupOwner
    {
        /// <summary>Gets the lists of the owner.</summary>
        IList<C1LoopingList> Group { get; }
    }

    /// <summary>
    /// Represents an item of a <see cref="C1LoopingList"/>.
    /// </summary>
    public class C1LoopingListItem : ContentControl
    {
    }

    /// <summary>
    /// Represents a list whose items loop round, from the last back to the first.
    /// </summary>
    public class C1LoopingList : Selector
    {
        /// <summary>
        /// The number of items shown on each side of the selected one when virtualizing.
        /// </summary>
        private const int ItemsAround = 2;

        public static readonly DependencyProperty ItemStyleProperty =
            DependencyProperty.Register("ItemStyle", typeof(Style), typeof(C1LoopingList), null);

        /// <summary>
        /// Occurs after the selected item changed, once the work that changed it is done.
        /// </summary>
        public new event SelectionChangedEventHandler SelectionChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="C1LoopingList"/> class.
        /// </summary>
        public C1LoopingList()
        {
            base.SelectionChanged += (s, e) => Dispatcher.BeginInvoke(() =>
            {
                if (SelectionChanged != null)
                {
                    SelectionChanged(this, e);
                }
            });
        }

        /// <summary>
        /// Gets or sets the style of the items.
        /// </summary>
        public Style ItemStyle
        {
            get { return (Style)GetValue(ItemStyleProperty); }
            set { SetValue(ItemStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether only the items in view are shown.
        /// </summary>
        public bool IsVirtualizing { get; set; }

        /// <summary>
        /// Gets or sets the control whose group this list belongs to.
        /// </summary>
        public ILoopingListGroupOwner GroupOwner { get; set; }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new C1LoopingListItem();
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (ItemStyle != null)
            {
                ((FrameworkElement)element).Style = ItemStyle;
            }
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is C1LoopingListItem;
        }

        /// <summary>
        /// Shows the items in view before they are measured: with 60 items and item 0 selected, a
        /// virtualizing list shows 58, 59, 0, 1 and 2.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var containers = new List<UIElement>();
            for (UIElement c; (c = ItemContainerGenerator.ContainerFromIndex(containers.Count) as UIElement) != null; )
            {
                containers.Add(c);
            }
            int selected = Math.Max(0, SelectedIndex);
            for (int i = 0; i < containers.Count; i++)
            {
                int distance = Math.Abs(i - selected);
                distance = Math.Min(distance, containers.Count - distance);
                containers[i].Visibility = !IsVirtualizing || distance <= ItemsAround ? Visibility.Visible : Visibility.Collapsed;
            }
            return base.MeasureOverride(availableSize);
        }
    }
}
