// Stand-in for Silverlight's input and list controls (System.Windows.Controls and .Primitives):
// buttons, text boxes, images, lists with item containers, progress bars, popups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls.Primitives
{
    /// <summary>
    /// Imitates Silverlight's buttons, range controls, popups, text boxes, images and item lists as
    /// dependency-property classes whose change callbacks raise the matching events directly. Item
    /// controls rebuild one container per item on every change and stack them vertically. Touches
    /// and typing come in through the internal PerformClick and TypeChar methods.
    /// </summary>
    public abstract class ButtonBase : ContentControl
    {
        public static readonly DependencyProperty ClickModeProperty = DependencyProperty.Register("ClickMode", typeof(ClickMode), typeof(ButtonBase), null);
        public static readonly DependencyProperty IsPressedProperty = DependencyProperty.Register("IsPressed", typeof(bool), typeof(ButtonBase), null);
        public ClickMode ClickMode { get { return (ClickMode)GetValue(ClickModeProperty); } set { SetValue(ClickModeProperty, value); } }
        public bool IsPressed { get { return (bool)GetValue(IsPressedProperty); } protected internal set { SetValue(IsPressedProperty, value); } }
        public event RoutedEventHandler Click;
        protected virtual void OnClick()
        {
            if (Click != null) Click(this, new RoutedEventArgs { OriginalSource = this });
        }
        /// <summary>A touch: pressed, then released over the button.</summary>
        internal void PerformClick()
        {
            if (!IsEnabled) return;
            IsPressed = true;
            IsPressed = false;
            OnClick();
        }
    }

    /// <summary>
    /// Delay and Interval are only stored, and a click raises Click once, unlike Silverlight, where
    /// a held RepeatButton raises Click again and again.
    /// </summary>
    public class RepeatButton : ButtonBase
    {
        public int Delay { get; set; }
        public int Interval { get; set; }
    }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleButton), new PropertyMetadata(false, (d, e) => ((ToggleButton)d).OnIsCheckedChanged((bool?)e.NewValue)));
        public bool? IsChecked { get { return (bool?)GetValue(IsCheckedProperty); } set { SetValue(IsCheckedProperty, value); } }
        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;
        /// <summary>
        /// A null IsChecked raises Unchecked in this stub, unlike Silverlight, which raises
        /// Indeterminate.
        /// </summary>
        void OnIsCheckedChanged(bool? v)
        {
            var h = v == true ? Checked : Unchecked;
            if (h != null) h(this, new RoutedEventArgs { OriginalSource = this });
        }
        protected override void OnClick()
        {
            // A click only flips between true and false, because this stub has no three-state
            // mode, unlike Silverlight's IsThreeState.
            IsChecked = IsChecked != true;
            base.OnClick();
        }
    }

    public abstract class RangeBase : Control
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(RangeBase), new PropertyMetadata(0.0));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(RangeBase), new PropertyMetadata(1.0));
        /// <summary>
        /// Value is not kept between Minimum and Maximum here, unlike Silverlight, which coerces it
        /// into that range.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(RangeBase), new PropertyMetadata(0.0, (d, e) => ((RangeBase)d).RaiseValueChanged((double)e.OldValue, (double)e.NewValue)));
        public double Minimum { get { return (double)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public double Maximum { get { return (double)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        public double Value { get { return (double)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public event RoutedPropertyChangedEventHandler<double> ValueChanged;
        void RaiseValueChanged(double o, double n) { if (ValueChanged != null) ValueChanged(this, new RoutedPropertyChangedEventArgs<double>(o, n)); }
    }

    public enum PlacementMode { Bottom, Right, Mouse, Left, Top }

    /// <summary>Shown over the page while open; the device lists open popups on the screen.</summary>
    [ContentProperty("Child")]
    public class Popup : FrameworkElement
    {
        internal static readonly List<Popup> Open = new List<Popup>();
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool), typeof(Popup), new PropertyMetadata(false, (d, e) => ((Popup)d).OnIsOpenChanged((bool)e.NewValue)));
        public static readonly DependencyProperty ChildProperty = DependencyProperty.Register("Child", typeof(UIElement), typeof(Popup), new PropertyMetadata((d, e) =>
        {
            var p = (Popup)d;
            if (e.OldValue != null) p.RemoveChild((UIElement)e.OldValue);
            if (e.NewValue != null) p.AddChild((UIElement)e.NewValue, true);
        }));
        public static readonly DependencyProperty HorizontalOffsetProperty = DependencyProperty.Register("HorizontalOffset", typeof(double), typeof(Popup), null);
        public static readonly DependencyProperty VerticalOffsetProperty = DependencyProperty.Register("VerticalOffset", typeof(double), typeof(Popup), null);
        public bool IsOpen { get { return (bool)GetValue(IsOpenProperty); } set { SetValue(IsOpenProperty, value); } }
        public UIElement Child { get { return (UIElement)GetValue(ChildProperty); } set { SetValue(ChildProperty, value); } }
        public double HorizontalOffset { get { return (double)GetValue(HorizontalOffsetProperty); } set { SetValue(HorizontalOffsetProperty, value); } }
        public double VerticalOffset { get { return (double)GetValue(VerticalOffsetProperty); } set { SetValue(VerticalOffsetProperty, value); } }
        public event EventHandler Opened;
        public event EventHandler Closed;

        void OnIsOpenChanged(bool open)
        {
            lock (Open) { Open.Remove(this); if (open) Open.Add(this); }
            if (open)
            {
                RaiseLoaded();
                if (Opened != null) Opened(this, EventArgs.Empty);
            }
            else if (Closed != null) Closed(this, EventArgs.Empty);
        }

        internal override IEnumerable<UIElement> VisualChildren { get { return Child == null ? Enumerable.Empty<UIElement>() : new[] { Child }; } }
        protected override Size MeasureOverride(Size availableSize) { return new Size(); }
        protected override Size ArrangeOverride(Size finalSize) { return finalSize; }
        /// <summary>The device lays the child out over the whole screen at the offsets.</summary>
        internal void LayoutOnScreen(Size screen)
        {
            if (Child == null) return;
            Child.Measure(screen);
            Child.Arrange(new Rect(HorizontalOffset, VerticalOffset, Child.DesiredSize.Width, Child.DesiredSize.Height));
        }
    }

    public class Selector : ItemsControl
    {
        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register("SelectedIndex", typeof(int), typeof(Selector), new PropertyMetadata(-1, (d, e) => ((Selector)d).Select((int)e.NewValue)));
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(Selector), new PropertyMetadata((d, e) => ((Selector)d).Select(((Selector)d).IndexOf(e.NewValue))));
        public int SelectedIndex { get { return (int)GetValue(SelectedIndexProperty); } set { SetValue(SelectedIndexProperty, value); } }
        public object SelectedItem { get { return GetValue(SelectedItemProperty); } set { SetValue(SelectedItemProperty, value); } }
        public event SelectionChangedEventHandler SelectionChanged;
        bool _selecting;
        object _selected;

        int IndexOf(object item) { var list = ItemsList; return item == null ? -1 : list.IndexOf(item); }

        void Select(int index)
        {
            if (_selecting) return;
            _selecting = true;
            try
            {
                var list = ItemsList;
                var item = index >= 0 && index < list.Count ? list[index] : null;
                if (item == null) index = -1;
                var old = _selected;
                _selected = item;
                SelectedIndex = index;
                SelectedItem = item;
                if (!Equals(old, item) && SelectionChanged != null)
                    SelectionChanged(this, new SelectionChangedEventArgs(old == null ? new List<object>() : new List<object> { old }, item == null ? new List<object>() : new List<object> { item }));
            }
            finally { _selecting = false; }
        }

        internal override void OnItemsChanged()
        {
            base.OnItemsChanged();
            if (_selected != null && IndexOf(_selected) < 0) Select(-1);
        }
    }
}

namespace System.Windows.Controls
{
    public class Button : ButtonBase { }

    public class HyperlinkButton : ButtonBase
    {
        /// <summary>
        /// NavigateUri is only stored, and a click does not navigate, unlike Silverlight.
        /// </summary>
        public Uri NavigateUri { get; set; }
        public string TargetName { get; set; }
    }

    public class CheckBox : ToggleButton { }

    public class RadioButton : ToggleButton
    {
        /// <summary>
        /// GroupName is only stored. Checking one RadioButton leaves the others checked, and
        /// clicking a checked one unchecks it through ToggleButton. In Silverlight a group keeps
        /// one checked button, and a click never unchecks it.
        /// </summary>
        public string GroupName { get; set; }
    }

    public class ProgressBar : RangeBase
    {
        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register("IsIndeterminate", typeof(bool), typeof(ProgressBar), null);
        public bool IsIndeterminate { get { return (bool)GetValue(IsIndeterminateProperty); } set { SetValue(IsIndeterminateProperty, value); } }
    }

    public class Slider : RangeBase { }

    public class TextChangedEventArgs : RoutedEventArgs { }
    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextBox), new PropertyMetadata("", (d, e) => ((TextBox)d).OnTextChanged()));
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(TextBox), null);
        public static readonly DependencyProperty MaxLengthProperty = DependencyProperty.Register("MaxLength", typeof(int), typeof(TextBox), null);
        public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register("TextAlignment", typeof(TextAlignment), typeof(TextBox), null);
        public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(TextBox), new PropertyMetadata(TextWrapping.NoWrap));
        public static readonly DependencyProperty AcceptsReturnProperty = DependencyProperty.Register("AcceptsReturn", typeof(bool), typeof(TextBox), null);
        public static readonly DependencyProperty InputScopeProperty = DependencyProperty.Register("InputScope", typeof(InputScope), typeof(TextBox), null);
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value ?? ""); } }
        public bool IsReadOnly { get { return (bool)GetValue(IsReadOnlyProperty); } set { SetValue(IsReadOnlyProperty, value); } }
        public int MaxLength { get { return (int)GetValue(MaxLengthProperty); } set { SetValue(MaxLengthProperty, value); } }
        public TextAlignment TextAlignment { get { return (TextAlignment)GetValue(TextAlignmentProperty); } set { SetValue(TextAlignmentProperty, value); } }
        public TextWrapping TextWrapping { get { return (TextWrapping)GetValue(TextWrappingProperty); } set { SetValue(TextWrappingProperty, value); } }
        public bool AcceptsReturn { get { return (bool)GetValue(AcceptsReturnProperty); } set { SetValue(AcceptsReturnProperty, value); } }
        public InputScope InputScope { get { return (InputScope)GetValue(InputScopeProperty); } set { SetValue(InputScopeProperty, value); } }
        public Brush SelectionBackground { get; set; }
        public Brush SelectionForeground { get; set; }
        public Brush CaretBrush { get; set; }
        public event TextChangedEventHandler TextChanged;
        public event RoutedEventHandler SelectionChanged;

        int _selStart, _selLength;
        public int SelectionStart { get { return _selStart; } set { Select(value, 0); } }
        public int SelectionLength { get { return _selLength; } set { Select(_selStart, value); } }
        public string SelectedText
        {
            get { return Text.Substring(_selStart, _selLength); }
            set { var start = _selStart; Text = Text.Substring(0, start) + value + Text.Substring(start + _selLength); Select(start + (value ?? "").Length, 0); }
        }

        public void Select(int start, int length)
        {
            var t = Text;
            _selStart = Math.Max(0, Math.Min(start, t.Length));
            _selLength = Math.Max(0, Math.Min(length, t.Length - _selStart));
            if (SelectionChanged != null) SelectionChanged(this, new RoutedEventArgs { OriginalSource = this });
        }

        public void SelectAll() { Select(0, Text.Length); }

        void OnTextChanged()
        {
            _selStart = Math.Min(_selStart, Text.Length);
            _selLength = Math.Min(_selLength, Text.Length - _selStart);
            OnTextChanged(new TextChangedEventArgs { OriginalSource = this });
            if (TextChanged != null) TextChanged(this, new TextChangedEventArgs { OriginalSource = this });
        }

        protected virtual void OnTextChanged(TextChangedEventArgs e) { }

        /// <summary>What the keyboard does with one typed character: replaces the selection.</summary>
        internal void TypeChar(char c)
        {
            if (IsReadOnly) return;
            if (MaxLength > 0 && Text.Length - _selLength >= MaxLength) return;
            SelectedText = c.ToString();
        }

        protected override Size MeasureOverride(Size availableSize) { return new Size(Math.Min(availableSize.Width, 200), FontSize * 2); }
    }

    public class PasswordBox : Control
    {
        /// <summary>
        /// Setting Password raises no PasswordChanged event here, unlike Silverlight.
        /// </summary>
        public string Password { get; set; }
    }

    public class Image : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source", typeof(ImageSource), typeof(Image), null);
        public static readonly DependencyProperty StretchProperty = DependencyProperty.Register("Stretch", typeof(Stretch), typeof(Image), new PropertyMetadata(Stretch.Uniform));
        public ImageSource Source { get { return (ImageSource)GetValue(SourceProperty); } set { SetValue(SourceProperty, value); } }
        public Stretch Stretch { get { return (Stretch)GetValue(StretchProperty); } set { SetValue(StretchProperty, value); } }
        /// <summary>
        /// Neither event is ever raised in this stub, unlike Silverlight, which raises one of them
        /// when the source loads or fails.
        /// </summary>
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
        public event EventHandler<RoutedEventArgs> ImageOpened;

        protected override Size MeasureOverride(Size availableSize)
        {
            var s = Source as System.Windows.Media.Imaging.BitmapSource;
            if (s == null || s.PixelWidth == 0 || s.PixelHeight == 0) return new Size();
            double w = s.PixelWidth, h = s.PixelHeight;
            if (Stretch == Stretch.None) return new Size(w, h);
            double sx = double.IsInfinity(availableSize.Width) ? double.PositiveInfinity : availableSize.Width / w;
            double sy = double.IsInfinity(availableSize.Height) ? double.PositiveInfinity : availableSize.Height / h;
            if (double.IsInfinity(sx) && double.IsInfinity(sy)) return new Size(w, h);
            if (Stretch == Stretch.Fill) return new Size(double.IsInfinity(sx) ? w : availableSize.Width, double.IsInfinity(sy) ? h : availableSize.Height);
            double k = Stretch == Stretch.Uniform ? Math.Min(sx, sy) : Math.Max(sx, sy);
            return new Size(w * k, h * k);
        }
    }

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        public Exception ErrorException { get; set; }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems) { RemovedItems = removedItems; AddedItems = addedItems; }
        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class ItemCollection : PresentationFrameworkCollection<object> { }

    public class ItemContainerGenerator
    {
        readonly ItemsControl _owner;
        internal ItemContainerGenerator(ItemsControl owner) { _owner = owner; }
        public DependencyObject ContainerFromItem(object item)
        {
            int i = _owner.ItemsList.IndexOf(item);
            return ContainerFromIndex(i);
        }
        public DependencyObject ContainerFromIndex(int index)
        {
            return index >= 0 && index < _owner.Containers.Count ? _owner.Containers[index] : null;
        }
        public object ItemFromContainer(DependencyObject container)
        {
            int i = _owner.Containers.IndexOf(container as FrameworkElement);
            return i < 0 ? null : _owner.ItemsList[i];
        }
        public int IndexFromContainer(DependencyObject container) { return _owner.Containers.IndexOf(container as FrameworkElement); }
    }

    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ItemsControl), new PropertyMetadata((d, e) => ((ItemsControl)d).OnItemsSourceChanged((IEnumerable)e.OldValue, (IEnumerable)e.NewValue)));
        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(ItemsControl), new PropertyMetadata((d, e) => ((ItemsControl)d).OnItemsChanged()));
        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register("DisplayMemberPath", typeof(string), typeof(ItemsControl), null);
        public static readonly DependencyProperty ItemsPanelProperty = DependencyProperty.Register("ItemsPanel", typeof(ItemsPanelTemplate), typeof(ItemsControl), null);
        readonly ItemCollection _items = new ItemCollection();
        internal readonly List<FrameworkElement> Containers = new List<FrameworkElement>();
        readonly ItemContainerGenerator _generator;

        public ItemsControl()
        {
            _generator = new ItemContainerGenerator(this);
            _items.Added = _ => OnItemsChanged();
            _items.Removed = _ => OnItemsChanged();
        }

        public IEnumerable ItemsSource { get { return (IEnumerable)GetValue(ItemsSourceProperty); } set { SetValue(ItemsSourceProperty, value); } }
        public DataTemplate ItemTemplate { get { return (DataTemplate)GetValue(ItemTemplateProperty); } set { SetValue(ItemTemplateProperty, value); } }
        public string DisplayMemberPath { get { return (string)GetValue(DisplayMemberPathProperty); } set { SetValue(DisplayMemberPathProperty, value); } }
        public ItemsPanelTemplate ItemsPanel { get { return (ItemsPanelTemplate)GetValue(ItemsPanelProperty); } set { SetValue(ItemsPanelProperty, value); } }
        public ItemCollection Items { get { return _items; } }
        public ItemContainerGenerator ItemContainerGenerator { get { return _generator; } }

        internal IList ItemsList { get { return ItemsSource == null ? (IList)_items : ItemsSource.Cast<object>().ToList(); } }

        void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            var o = oldValue as INotifyCollectionChanged;
            if (o != null) o.CollectionChanged -= SourceCollectionChanged;
            var n = newValue as INotifyCollectionChanged;
            if (n != null) n.CollectionChanged += SourceCollectionChanged;
            OnItemsChanged();
        }

        void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Deployment.Current.Dispatcher.Run(() => { OnItemsChanged(); OnItemsChanged(e); });
        }

        protected virtual void OnItemsChanged(NotifyCollectionChangedEventArgs e) { }

        /// <summary>Regenerates one container per item.</summary>
        internal virtual void OnItemsChanged()
        {
            foreach (var c in Containers) RemoveChild(c);
            Containers.Clear();
            foreach (var item in ItemsList)
            {
                var container = IsItemItsOwnContainerOverride(item) ? (FrameworkElement)item : (FrameworkElement)GetContainerForItemOverride();
                if (container != item)
                {
                    container.DataContext = item;
                    PrepareContainerForItemOverride(container, item);
                }
                Containers.Add(container);
                AddChild(container, false);
            }
        }

        protected virtual bool IsItemItsOwnContainerOverride(object item) { return item is UIElement; }
        protected virtual DependencyObject GetContainerForItemOverride() { return new ContentPresenter(); }

        protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            var cc = element as ContentControl;
            if (cc != null) { cc.ContentTemplate = ItemTemplate; cc.Content = DisplayMemberPath == null ? item : Data.BindingExpression.Read(item, DisplayMemberPath, out _); }
            var cp = element as ContentPresenter;
            if (cp != null) { cp.ContentTemplate = ItemTemplate; cp.Content = item; }
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get { return TemplateRoot != null ? new UIElement[] { TemplateRoot }.Concat(Containers) : Containers; }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (TemplateRoot != null) TemplateRoot.Measure(availableSize);
            double w = 0, h = 0;
            foreach (var c in Containers) { c.Measure(new Size(availableSize.Width, double.PositiveInfinity)); w = Math.Max(w, c.DesiredSize.Width); h += c.DesiredSize.Height; }
            return new Size(w, h);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (TemplateRoot != null) TemplateRoot.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
            double y = 0;
            foreach (var c in Containers) { c.Arrange(new Rect(0, y, finalSize.Width, c.DesiredSize.Height)); y += c.DesiredSize.Height; }
            return finalSize;
        }
    }

    public class ListBoxItem : ContentControl
    {
        /// <summary>
        /// IsSelected is not tied to the ListBox selection in this stub, unlike Silverlight, where
        /// the two stay in step.
        /// </summary>
        public bool IsSelected { get; set; }
    }

    public class ListBox : Selector
    {
        /// <summary>
        /// SelectionMode is ignored here, so only the single selection kept by Selector exists,
        /// unlike Silverlight's multiple and extended modes.
        /// </summary>
        public SelectionMode SelectionMode { get; set; }
        protected override DependencyObject GetContainerForItemOverride() { return new ListBoxItem(); }
        protected override bool IsItemItsOwnContainerOverride(object item) { return item is ListBoxItem; }
        /// <summary>
        /// This method has an empty body, so nothing scrolls, unlike Silverlight.
        /// </summary>
        public void ScrollIntoView(object item) { }
    }

    public class ScrollViewer : ContentControl
    {
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public double VerticalOffset { get; private set; }
        public double HorizontalOffset { get; private set; }
        /// <summary>
        /// Offsets are stored without clamping to the scrollable range, unlike Silverlight.
        /// </summary>
        public void ScrollToVerticalOffset(double offset) { VerticalOffset = offset; }
        public void ScrollToHorizontalOffset(double offset) { HorizontalOffset = offset; }
        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var c in VisualChildren) c.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            return new Size(availableSize.Width, Math.Min(availableSize.Height, VisualChildren.Select(c => c.DesiredSize.Height).DefaultIfEmpty(0).Max()));
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var c in VisualChildren) c.Arrange(new Rect(0, -VerticalOffset, finalSize.Width, Math.Max(finalSize.Height, c.DesiredSize.Height)));
            return finalSize;
        }
    }
}
