// Stand-in for Silverlight's controls, templates, styles and resources (System.Windows,
// System.Windows.Controls): templates are applied when a control enters the tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows
{
    public class ResourceDictionary : DependencyObject, IEnumerable
    {
        readonly Dictionary<object, object> _items = new Dictionary<object, object>();
        readonly List<ResourceDictionary> _merged = new List<ResourceDictionary>();
        public IList<ResourceDictionary> MergedDictionaries { get { return _merged; } }
        /// <summary>
        /// Setting Source only stores the Uri in this stub; nothing is loaded from it, unlike
        /// Silverlight, which fills the dictionary from the XAML the Uri names.
        /// </summary>
        public Uri Source { get; set; }
        public int Count { get { return _items.Count; } }
        /// <summary>The element whose resources these are: the scope of the storyboards put here.</summary>
        internal FrameworkElement Owner;
        /// <summary>
        /// Add with a key that is already present replaces the old value in this stub, unlike
        /// Silverlight, which throws an ArgumentException for a duplicate key.
        /// </summary>
        public void Add(object key, object value) { this[key] = value; }
        public bool Contains(object key) { return TryGet(key, out _); }
        public void Remove(object key) { _items.Remove(key); }
        public object this[object key]
        {
            get { object v; return TryGet(key, out v) ? v : null; }
            set { _items[key] = value; var sb = value as Media.Animation.Storyboard; if (sb != null && sb.Scope == null) sb.Scope = Owner; }
        }
        internal bool TryGet(object key, out object value)
        {
            if (_items.TryGetValue(key, out value)) return true;
            for (int i = _merged.Count - 1; i >= 0; i--) if (_merged[i].TryGet(key, out value)) return true;
            return false;
        }
        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }

    public abstract class SetterBase : DependencyObject { }

    [ContentProperty("Value")]
    public class Setter : SetterBase
    {
        public Setter() { }
        public Setter(DependencyProperty property, object value) { Property = property; Value = value; }
        public DependencyProperty Property { get; set; }
        internal string PropertyName;
        public object Value { get; set; }
    }

    public class SetterBaseCollection : Collection<SetterBase> { }

    [ContentProperty("Setters")]
    public class Style : DependencyObject
    {
        readonly SetterBaseCollection _setters = new SetterBaseCollection();
        public Style() { }
        public Style(Type targetType) { TargetType = targetType; }
        public Type TargetType { get; set; }
        public Style BasedOn { get; set; }
        public SetterBaseCollection Setters { get { return _setters; } }
    }

    /// <summary>A template kept as markup and built on demand.</summary>
    public abstract class FrameworkTemplate : DependencyObject
    {
        internal XamlLoader.TemplateSource Source;

        internal FrameworkElement Build(DependencyObject templatedParent)
        {
            return Source == null ? null : XamlLoader.BuildTemplate(Source, templatedParent);
        }
    }

    public class ControlTemplate : FrameworkTemplate
    {
        public Type TargetType { get; set; }
    }

    public class DataTemplate : FrameworkTemplate
    {
        public DependencyObject LoadContent() { return Build(null); }
    }

    public class ItemsPanelTemplate : FrameworkTemplate { }
}

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }
    public enum SelectionMode { Single, Multiple, Extended }
    public enum ClickMode { Release, Press, Hover }

    public partial class Control : FrameworkElement
    {
        public static readonly DependencyProperty TemplateProperty = DependencyProperty.Register("Template", typeof(ControlTemplate), typeof(Control), new PropertyMetadata((d, e) => ((Control)d).OnTemplateChanged()));
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(Control), new PropertyMetadata(true, (d, e) => ((Control)d).RaiseIsEnabledChanged(e)));
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(Control), null);
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(Control), null);
        public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(Control), null);
        public static readonly DependencyProperty BorderThicknessProperty = DependencyProperty.Register("BorderThickness", typeof(Thickness), typeof(Control), null);
        public static readonly DependencyProperty PaddingProperty = DependencyProperty.Register("Padding", typeof(Thickness), typeof(Control), null);
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register("FontSize", typeof(double), typeof(Control), new PropertyMetadata(20.0));
        public static readonly DependencyProperty FontFamilyProperty = DependencyProperty.Register("FontFamily", typeof(FontFamily), typeof(Control), null);
        public static readonly DependencyProperty FontWeightProperty = DependencyProperty.Register("FontWeight", typeof(FontWeight), typeof(Control), null);
        public static readonly DependencyProperty FontStyleProperty = DependencyProperty.Register("FontStyle", typeof(FontStyle), typeof(Control), null);
        public static readonly DependencyProperty HorizontalContentAlignmentProperty = DependencyProperty.Register("HorizontalContentAlignment", typeof(HorizontalAlignment), typeof(Control), null);
        public static readonly DependencyProperty VerticalContentAlignmentProperty = DependencyProperty.Register("VerticalContentAlignment", typeof(VerticalAlignment), typeof(Control), null);
        public static readonly DependencyProperty IsTabStopProperty = DependencyProperty.Register("IsTabStop", typeof(bool), typeof(Control), new PropertyMetadata(true));
        public static readonly DependencyProperty TabIndexProperty = DependencyProperty.Register("TabIndex", typeof(int), typeof(Control), null);

        public ControlTemplate Template { get { return (ControlTemplate)GetValue(TemplateProperty); } set { SetValue(TemplateProperty, value); } }
        public bool IsEnabled { get { return (bool)GetValue(IsEnabledProperty); } set { SetValue(IsEnabledProperty, value); } }
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }
        public Brush Background { get { return (Brush)GetValue(BackgroundProperty); } set { SetValue(BackgroundProperty, value); } }
        public Brush BorderBrush { get { return (Brush)GetValue(BorderBrushProperty); } set { SetValue(BorderBrushProperty, value); } }
        public Thickness BorderThickness { get { return (Thickness)GetValue(BorderThicknessProperty); } set { SetValue(BorderThicknessProperty, value); } }
        public Thickness Padding { get { return (Thickness)GetValue(PaddingProperty); } set { SetValue(PaddingProperty, value); } }
        public double FontSize { get { return (double)GetValue(FontSizeProperty); } set { SetValue(FontSizeProperty, value); } }
        public FontFamily FontFamily { get { return (FontFamily)GetValue(FontFamilyProperty); } set { SetValue(FontFamilyProperty, value); } }
        public FontWeight FontWeight { get { return (FontWeight)GetValue(FontWeightProperty); } set { SetValue(FontWeightProperty, value); } }
        public FontStyle FontStyle { get { return (FontStyle)GetValue(FontStyleProperty); } set { SetValue(FontStyleProperty, value); } }
        public HorizontalAlignment HorizontalContentAlignment { get { return (HorizontalAlignment)GetValue(HorizontalContentAlignmentProperty); } set { SetValue(HorizontalContentAlignmentProperty, value); } }
        public VerticalAlignment VerticalContentAlignment { get { return (VerticalAlignment)GetValue(VerticalContentAlignmentProperty); } set { SetValue(VerticalContentAlignmentProperty, value); } }
        public bool IsTabStop { get { return (bool)GetValue(IsTabStopProperty); } set { SetValue(IsTabStopProperty, value); } }
        public int TabIndex { get { return (int)GetValue(TabIndexProperty); } set { SetValue(TabIndexProperty, value); } }

        public event DependencyPropertyChangedEventHandler IsEnabledChanged;

        protected object DefaultStyleKey { get; set; }

        internal FrameworkElement TemplateRoot;
        bool _templateApplied;

        void RaiseIsEnabledChanged(DependencyPropertyChangedEventArgs e) { if (IsEnabledChanged != null) IsEnabledChanged(this, e); }

        internal override Style DefaultStyle
        {
            get { return DefaultStyleKey == null ? null : XamlLoader.FindDefaultStyle(DefaultStyleKey as Type ?? GetType()); }
        }

        internal override void OnEnteredTree()
        {
            base.OnEnteredTree();
            ApplyTemplate();
        }

        internal override void OnLoadedCore() { ApplyTemplate(); }

        void OnTemplateChanged()
        {
            if (!_templateApplied) return;
            _templateApplied = false;
            if (TemplateRoot != null) RemoveChild(TemplateRoot);
            TemplateRoot = null;
            ApplyTemplate();
        }

        public bool ApplyTemplate()
        {
            if (_templateApplied) return false;
            if (Style == null && DefaultStyleKey != null && _style.Count == 0) ApplyStyles();
            var t = Template;
            if (t == null) return false;
            _templateApplied = true;
            TemplateRoot = t.Build(this);
            if (TemplateRoot != null) AddChild(TemplateRoot, false);
            OnApplyTemplate();
            return true;
        }

        protected DependencyObject GetTemplateChild(string childName)
        {
            object o = null;
            if (TemplateRoot != null && TemplateRoot.NameScope != null) TemplateRoot.NameScope.TryGetValue(childName, out o);
            return o as DependencyObject;
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get { return TemplateRoot != null ? new UIElement[] { TemplateRoot } : TemplatelessChildren; }
        }

        internal virtual IEnumerable<UIElement> TemplatelessChildren { get { return Enumerable.Empty<UIElement>(); } }

        public bool Focus()
        {
            // This stub focuses a control whose IsTabStop is false, unlike Silverlight, where
            // Focus returns false for a control that cannot be a tab stop.
            if (!IsEnabled || Visibility != Visibility.Visible) return false;
            FocusManager.SetFocus(this);
            return true;
        }
    }

    public static class FocusManager
    {
        static object _focused;
        public static object GetFocusedElement() { return _focused; }
        internal static void SetFocus(UIElement e)
        {
            if (_focused == e) return;
            var old = _focused as UIElement;
            _focused = e;
            if (old != null) old.RaiseLostFocus(new RoutedEventArgs { OriginalSource = old });
            if (e != null) e.RaiseGotFocus(new RoutedEventArgs { OriginalSource = e });
        }
        internal static void Reset() { _focused = null; }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(ContentControl), new PropertyMetadata((d, e) => ((ContentControl)d).ContentChanged(e.OldValue, e.NewValue)));
        public static readonly DependencyProperty ContentTemplateProperty = DependencyProperty.Register("ContentTemplate", typeof(DataTemplate), typeof(ContentControl), new PropertyMetadata((d, e) => ((ContentControl)d).ContentChanged(null, ((ContentControl)d).Content)));

        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
        public DataTemplate ContentTemplate { get { return (DataTemplate)GetValue(ContentTemplateProperty); } set { SetValue(ContentTemplateProperty, value); } }

        FrameworkElement _built;

        void ContentChanged(object oldValue, object newValue)
        {
            if (oldValue is UIElement) RemoveChild((UIElement)oldValue);
            if (_built != null) { RemoveChild(_built); _built = null; }
            if (newValue is UIElement) AddChild((UIElement)newValue, true);
            else if (newValue != null && ContentTemplate != null && Template == null)
            {
                _built = ContentTemplate.Build(null);
                if (_built != null) { _built.DataContext = newValue; AddChild(_built, false); }
            }
            OnContentChanged(oldValue, newValue);
        }

        protected virtual void OnContentChanged(object oldContent, object newContent) { }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Content shown as text: sized like a text block, with the touch padding.
            if (!VisualChildren.Any() && Content != null) return new Size(Math.Min(availableSize.Width, Convert.ToString(Content).Length * FontSize * 0.5 + 24), FontSize * 4 / 3 + 24);
            return base.MeasureOverride(availableSize);
        }

        internal override IEnumerable<UIElement> TemplatelessChildren
        {
            get
            {
                if (Content is UIElement) return new[] { (UIElement)Content };
                return _built != null ? new UIElement[] { _built } : Enumerable.Empty<UIElement>();
            }
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get
            {
                // Content shown through a ContentPresenter of the template is that presenter's child.
                return TemplateRoot != null ? new UIElement[] { TemplateRoot } : TemplatelessChildren;
            }
        }
    }

    [ContentProperty("Content")]
    public class ContentPresenter : FrameworkElement
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(ContentPresenter), new PropertyMetadata((d, e) => ((ContentPresenter)d).Rebuild()));
        public static readonly DependencyProperty ContentTemplateProperty = DependencyProperty.Register("ContentTemplate", typeof(DataTemplate), typeof(ContentPresenter), new PropertyMetadata((d, e) => ((ContentPresenter)d).Rebuild()));
        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
        public DataTemplate ContentTemplate { get { return (DataTemplate)GetValue(ContentTemplateProperty); } set { SetValue(ContentTemplateProperty, value); } }

        UIElement _child;

        internal override void OnEnteredTree()
        {
            base.OnEnteredTree();
            var owner = TemplatedParent as ContentControl;
            if (owner != null && !HasLocalValue(ContentProperty))
            {
                SetBinding(ContentProperty, new Data.Binding("Content") { RelativeSource = new Data.RelativeSource(Data.RelativeSourceMode.TemplatedParent) });
                if (!HasLocalValue(ContentTemplateProperty))
                    SetBinding(ContentTemplateProperty, new Data.Binding("ContentTemplate") { RelativeSource = new Data.RelativeSource(Data.RelativeSourceMode.TemplatedParent) });
            }
        }

        void Rebuild()
        {
            if (_child != null) { _child.VisualParent = null; var f = _child as FrameworkElement; if (f != null && f.Parent == this) RemoveChild(f); }
            _child = null;
            var c = Content;
            if (c is UIElement) { _child = (UIElement)c; _child.VisualParent = null; AddChild(_child, false); }
            else if (c != null)
            {
                var built = ContentTemplate != null ? ContentTemplate.Build(null) : new TextBlock { Text = Convert.ToString(c, Globalization.CultureInfo.CurrentCulture) };
                if (built != null) { built.DataContext = c; _child = built; AddChild(built, true); }
            }
        }

        internal override IEnumerable<UIElement> VisualChildren { get { return _child == null ? Enumerable.Empty<UIElement>() : new[] { _child }; } }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(UIElement), typeof(UserControl), new PropertyMetadata((d, e) =>
        {
            var u = (UserControl)d;
            if (e.OldValue != null) u.RemoveChild((UIElement)e.OldValue);
            if (e.NewValue != null) u.AddChild((UIElement)e.NewValue, true);
        }));
        public UIElement Content { get { return (UIElement)GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
        internal override IEnumerable<UIElement> TemplatelessChildren { get { return Content == null ? Enumerable.Empty<UIElement>() : new[] { Content }; } }
    }

    /// <summary>A collection whose adds and removes link elements into their owner.</summary>
    public class PresentationFrameworkCollection<T> : Collection<T>
    {
        internal Action<T> Added, Removed;
        /// <summary>
        /// Nothing here checks the item in this stub, unlike Silverlight, which throws when a
        /// UIElement that already has a parent is added to another collection.
        /// </summary>
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); if (Added != null) Added(item); }
        protected override void RemoveItem(int index) { var item = this[index]; base.RemoveItem(index); if (Removed != null) Removed(item); }
        protected override void SetItem(int index, T item) { var old = this[index]; base.SetItem(index, item); if (Removed != null) Removed(old); if (Added != null) Added(item); }
        protected override void ClearItems() { var old = this.ToList(); base.ClearItems(); if (Removed != null) foreach (var o in old) Removed(o); }
    }

    public class UIElementCollection : PresentationFrameworkCollection<UIElement> { }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(Panel), null);
        readonly UIElementCollection _children = new UIElementCollection();
        public Panel()
        {
            _children.Added = c => AddChild(c, true);
            _children.Removed = RemoveChild;
        }
        public Brush Background { get { return (Brush)GetValue(BackgroundProperty); } set { SetValue(BackgroundProperty, value); } }
        public UIElementCollection Children { get { return _children; } }
        internal override IEnumerable<UIElement> VisualChildren { get { return _children; } }
    }

    public class StackPanel : Panel
    {
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(StackPanel), null);
        public Orientation Orientation { get { return (Orientation)GetValue(OrientationProperty); } set { SetValue(OrientationProperty, value); } }

        protected override Size MeasureOverride(Size availableSize)
        {
            bool v = Orientation == Orientation.Vertical;
            double along = 0, across = 0;
            foreach (var c in Children)
            {
                c.Measure(v ? new Size(availableSize.Width, double.PositiveInfinity) : new Size(double.PositiveInfinity, availableSize.Height));
                along += v ? c.DesiredSize.Height : c.DesiredSize.Width;
                across = Math.Max(across, v ? c.DesiredSize.Width : c.DesiredSize.Height);
            }
            return v ? new Size(across, along) : new Size(along, across);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            bool v = Orientation == Orientation.Vertical;
            double pos = 0;
            foreach (var c in Children)
            {
                if (v) { c.Arrange(new Rect(0, pos, finalSize.Width, c.DesiredSize.Height)); pos += c.DesiredSize.Height; }
                else { c.Arrange(new Rect(pos, 0, c.DesiredSize.Width, finalSize.Height)); pos += c.DesiredSize.Width; }
            }
            return finalSize;
        }
    }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached("Left", typeof(double), typeof(Canvas), null);
        public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached("Top", typeof(double), typeof(Canvas), null);
        public static readonly DependencyProperty ZIndexProperty = DependencyProperty.RegisterAttached("ZIndex", typeof(int), typeof(Canvas), null);
        public static double GetLeft(UIElement element) { return (double)element.GetValue(LeftProperty); }
        public static void SetLeft(UIElement element, double length) { element.SetValue(LeftProperty, length); }
        public static double GetTop(UIElement element) { return (double)element.GetValue(TopProperty); }
        public static void SetTop(UIElement element, double length) { element.SetValue(TopProperty, length); }
        public static int GetZIndex(UIElement element) { return (int)element.GetValue(ZIndexProperty); }
        public static void SetZIndex(UIElement element, int value) { element.SetValue(ZIndexProperty, value); }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var c in Children) c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var c in Children) c.Arrange(new Rect(GetLeft(c), GetTop(c), c.DesiredSize.Width, c.DesiredSize.Height));
            return finalSize;
        }
    }

    public class RowDefinition : DependencyObject
    {
        public RowDefinition() { Height = new GridLength(1, GridUnitType.Star); MaxHeight = double.PositiveInfinity; }
        public GridLength Height { get; set; }
        public double MinHeight { get; set; }
        public double MaxHeight { get; set; }
        public double ActualHeight { get; internal set; }
    }

    public class ColumnDefinition : DependencyObject
    {
        public ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star); MaxWidth = double.PositiveInfinity; }
        public GridLength Width { get; set; }
        public double MinWidth { get; set; }
        public double MaxWidth { get; set; }
        public double ActualWidth { get; internal set; }
    }

    public class RowDefinitionCollection : Collection<RowDefinition> { }
    public class ColumnDefinitionCollection : Collection<ColumnDefinition> { }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty RowSpanProperty = DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));
        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));
        public static int GetRow(FrameworkElement element) { return (int)element.GetValue(RowProperty); }
        public static void SetRow(FrameworkElement element, int value) { element.SetValue(RowProperty, value); }
        public static int GetColumn(FrameworkElement element) { return (int)element.GetValue(ColumnProperty); }
        public static void SetColumn(FrameworkElement element, int value) { element.SetValue(ColumnProperty, value); }
        public static int GetRowSpan(FrameworkElement element) { return (int)element.GetValue(RowSpanProperty); }
        public static void SetRowSpan(FrameworkElement element, int value) { element.SetValue(RowSpanProperty, value); }
        public static int GetColumnSpan(FrameworkElement element) { return (int)element.GetValue(ColumnSpanProperty); }
        public static void SetColumnSpan(FrameworkElement element, int value) { element.SetValue(ColumnSpanProperty, value); }

        readonly RowDefinitionCollection _rows = new RowDefinitionCollection();
        readonly ColumnDefinitionCollection _columns = new ColumnDefinitionCollection();
        public RowDefinitionCollection RowDefinitions { get { return _rows; } }
        public ColumnDefinitionCollection ColumnDefinitions { get { return _columns; } }

        double[] _rowSizes, _colSizes;

        static int Cell(UIElement c, DependencyProperty dp, int count) { return Math.Max(0, Math.Min(count - 1, (int)c.GetValue(dp))); }

        /// <summary>
        /// Only the GridLength is read in this stub: the MinHeight, MaxHeight, MinWidth and
        /// MaxWidth of the definitions never bound a size, unlike Silverlight's Grid, which clamps
        /// each row and column to them.
        /// </summary>
        static double[] Sizes(IList<GridLength> lengths, double available, Func<int, double> autoSize)
        {
            var sizes = new double[lengths.Count];
            double used = 0, stars = 0;
            for (int i = 0; i < lengths.Count; i++)
            {
                if (lengths[i].IsStar) { stars += lengths[i].Value; continue; }
                sizes[i] = lengths[i].IsAbsolute ? lengths[i].Value : autoSize(i);
                used += sizes[i];
            }
            double rest = double.IsInfinity(available) ? 0 : Math.Max(0, available - used);
            for (int i = 0; i < lengths.Count; i++)
                if (lengths[i].IsStar) sizes[i] = double.IsInfinity(available) ? autoSize(i) : rest * lengths[i].Value / stars;
            return sizes;
        }

        List<GridLength> RowLengths { get { return _rows.Count == 0 ? new List<GridLength> { new GridLength(1, GridUnitType.Star) } : _rows.Select(r => r.Height).ToList(); } }
        List<GridLength> ColumnLengths { get { return _columns.Count == 0 ? new List<GridLength> { new GridLength(1, GridUnitType.Star) } : _columns.Select(c => c.Width).ToList(); } }

        /// <summary>
        /// Auto and infinite-star sizes here come only from children with a span of 1; a child that
        /// spans several cells adds nothing to them in this stub, unlike Silverlight's Grid, which
        /// spreads such a child's desired size over the cells it covers.
        /// </summary>
        void Layout(Size size)
        {
            var rows = RowLengths;
            var cols = ColumnLengths;
            _colSizes = Sizes(cols, size.Width, i => Children.Where(c => Cell(c, ColumnProperty, cols.Count) == i && (int)c.GetValue(ColumnSpanProperty) == 1).Select(c => c.DesiredSize.Width).DefaultIfEmpty(0).Max());
            _rowSizes = Sizes(rows, size.Height, i => Children.Where(c => Cell(c, RowProperty, rows.Count) == i && (int)c.GetValue(RowSpanProperty) == 1).Select(c => c.DesiredSize.Height).DefaultIfEmpty(0).Max());
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var c in Children) c.Measure(availableSize);
            Layout(availableSize);
            double w = double.IsInfinity(availableSize.Width) ? _colSizes.Sum() : Math.Min(availableSize.Width, _colSizes.Sum());
            double h = double.IsInfinity(availableSize.Height) ? _rowSizes.Sum() : Math.Min(availableSize.Height, _rowSizes.Sum());
            if (ColumnLengths.All(l => !l.IsStar) || double.IsInfinity(availableSize.Width)) w = _colSizes.Sum();
            if (RowLengths.All(l => !l.IsStar) || double.IsInfinity(availableSize.Height)) h = _rowSizes.Sum();
            return new Size(w, h);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Layout(finalSize);
            for (int i = 0; i < _rows.Count; i++) _rows[i].ActualHeight = _rowSizes[i];
            for (int i = 0; i < _columns.Count; i++) _columns[i].ActualWidth = _colSizes[i];
            foreach (var c in Children)
            {
                int r = Cell(c, RowProperty, _rowSizes.Length), col = Cell(c, ColumnProperty, _colSizes.Length);
                int rs = Math.Min((int)c.GetValue(RowSpanProperty), _rowSizes.Length - r), cs = Math.Min((int)c.GetValue(ColumnSpanProperty), _colSizes.Length - col);
                c.Arrange(new Rect(_colSizes.Take(col).Sum(), _rowSizes.Take(r).Sum(), _colSizes.Skip(col).Take(cs).Sum(), _rowSizes.Skip(r).Take(rs).Sum()));
            }
            return finalSize;
        }
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        public static readonly DependencyProperty ChildProperty = DependencyProperty.Register("Child", typeof(UIElement), typeof(Border), new PropertyMetadata((d, e) =>
        {
            var b = (Border)d;
            if (e.OldValue != null) b.RemoveChild((UIElement)e.OldValue);
            if (e.NewValue != null) b.AddChild((UIElement)e.NewValue, true);
        }));
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(Border), null);
        public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(Border), null);
        public static readonly DependencyProperty BorderThicknessProperty = DependencyProperty.Register("BorderThickness", typeof(Thickness), typeof(Border), null);
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(Border), null);
        public static readonly DependencyProperty PaddingProperty = DependencyProperty.Register("Padding", typeof(Thickness), typeof(Border), null);
        public UIElement Child { get { return (UIElement)GetValue(ChildProperty); } set { SetValue(ChildProperty, value); } }
        public Brush Background { get { return (Brush)GetValue(BackgroundProperty); } set { SetValue(BackgroundProperty, value); } }
        public Brush BorderBrush { get { return (Brush)GetValue(BorderBrushProperty); } set { SetValue(BorderBrushProperty, value); } }
        public Thickness BorderThickness { get { return (Thickness)GetValue(BorderThicknessProperty); } set { SetValue(BorderThicknessProperty, value); } }
        public CornerRadius CornerRadius { get { return (CornerRadius)GetValue(CornerRadiusProperty); } set { SetValue(CornerRadiusProperty, value); } }
        public Thickness Padding { get { return (Thickness)GetValue(PaddingProperty); } set { SetValue(PaddingProperty, value); } }
        internal override IEnumerable<UIElement> VisualChildren { get { return Child == null ? Enumerable.Empty<UIElement>() : new[] { Child }; } }
    }

    [ContentProperty("Text")]
    public class TextBlock : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextBlock), new PropertyMetadata(""));
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(TextBlock), null);
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register("FontSize", typeof(double), typeof(TextBlock), new PropertyMetadata(20.0));
        public static readonly DependencyProperty FontFamilyProperty = DependencyProperty.Register("FontFamily", typeof(FontFamily), typeof(TextBlock), null);
        public static readonly DependencyProperty FontWeightProperty = DependencyProperty.Register("FontWeight", typeof(FontWeight), typeof(TextBlock), null);
        public static readonly DependencyProperty FontStyleProperty = DependencyProperty.Register("FontStyle", typeof(FontStyle), typeof(TextBlock), null);
        public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(TextBlock), new PropertyMetadata(TextWrapping.NoWrap));
        public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register("TextAlignment", typeof(TextAlignment), typeof(TextBlock), new PropertyMetadata(TextAlignment.Left));
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }
        public double FontSize { get { return (double)GetValue(FontSizeProperty); } set { SetValue(FontSizeProperty, value); } }
        public FontFamily FontFamily { get { return (FontFamily)GetValue(FontFamilyProperty); } set { SetValue(FontFamilyProperty, value); } }
        public FontWeight FontWeight { get { return (FontWeight)GetValue(FontWeightProperty); } set { SetValue(FontWeightProperty, value); } }
        public FontStyle FontStyle { get { return (FontStyle)GetValue(FontStyleProperty); } set { SetValue(FontStyleProperty, value); } }
        public TextWrapping TextWrapping { get { return (TextWrapping)GetValue(TextWrappingProperty); } set { SetValue(TextWrappingProperty, value); } }
        public TextAlignment TextAlignment { get { return (TextAlignment)GetValue(TextAlignmentProperty); } set { SetValue(TextAlignmentProperty, value); } }

        protected override Size MeasureOverride(Size availableSize)
        {
            // No fonts: each character is taken as half the font size wide, lines 4/3 of it high.
            var lines = (Text ?? "").Split('\n');
            double w = lines.Max(l => l.Length) * FontSize * 0.5, lh = FontSize * 4 / 3;
            int count = lines.Length;
            if (TextWrapping == TextWrapping.Wrap && w > availableSize.Width && availableSize.Width > 0)
            {
                count = (int)Math.Ceiling(lines.Sum(l => Math.Max(1, l.Length * FontSize * 0.5 / availableSize.Width)));
                w = availableSize.Width;
            }
            return new Size(w, count * lh);
        }
    }
}
