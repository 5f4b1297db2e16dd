// Stand-in for Silverlight's UIElement and FrameworkElement (System.Windows): the element tree,
// name scopes, inherited DataContext, Loaded, layout through MeasureOverride/ArrangeOverride.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows
{
    public abstract partial class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.Register("Opacity", typeof(double), typeof(UIElement), new PropertyMetadata(1.0));
        public static readonly DependencyProperty IsHitTestVisibleProperty = DependencyProperty.Register("IsHitTestVisible", typeof(bool), typeof(UIElement), new PropertyMetadata(true));
        public static readonly DependencyProperty RenderTransformProperty = DependencyProperty.Register("RenderTransform", typeof(Transform), typeof(UIElement), null);
        public static readonly DependencyProperty RenderTransformOriginProperty = DependencyProperty.Register("RenderTransformOrigin", typeof(Point), typeof(UIElement), null);
        public static readonly DependencyProperty ProjectionProperty = DependencyProperty.Register("Projection", typeof(Projection), typeof(UIElement), null);
        public static readonly DependencyProperty ClipProperty = DependencyProperty.Register("Clip", typeof(Geometry), typeof(UIElement), null);
        public static readonly DependencyProperty CacheModeProperty = DependencyProperty.Register("CacheMode", typeof(CacheMode), typeof(UIElement), null);

        public Visibility Visibility { get { return (Visibility)GetValue(VisibilityProperty); } set { SetValue(VisibilityProperty, value); } }
        public double Opacity { get { return (double)GetValue(OpacityProperty); } set { SetValue(OpacityProperty, value); } }
        public bool IsHitTestVisible { get { return (bool)GetValue(IsHitTestVisibleProperty); } set { SetValue(IsHitTestVisibleProperty, value); } }
        public Transform RenderTransform { get { return (Transform)GetValue(RenderTransformProperty); } set { SetValue(RenderTransformProperty, value); } }
        public Point RenderTransformOrigin { get { return (Point)GetValue(RenderTransformOriginProperty); } set { SetValue(RenderTransformOriginProperty, value); } }
        public Projection Projection { get { return (Projection)GetValue(ProjectionProperty); } set { SetValue(ProjectionProperty, value); } }
        public Geometry Clip { get { return (Geometry)GetValue(ClipProperty); } set { SetValue(ClipProperty, value); } }
        public CacheMode CacheMode { get { return (CacheMode)GetValue(CacheModeProperty); } set { SetValue(CacheModeProperty, value); } }

        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> DoubleTap;
        public event EventHandler<GestureEventArgs> Hold;
        public event EventHandler<ManipulationStartedEventArgs> ManipulationStarted;
        public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;
        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event MouseEventHandler LostMouseCapture;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;

        /// <summary>The element that holds this one in the visual tree.</summary>
        internal UIElement VisualParent;
        internal Size _desired, _render;
        internal Point _offset;
        internal bool _measured;

        public Size DesiredSize { get { return _desired; } }
        public Size RenderSize { get { return _render; } }

        internal virtual IEnumerable<UIElement> VisualChildren { get { return Enumerable.Empty<UIElement>(); } }

        /// <summary>
        /// Always returns true and records no capture; Silverlight's CaptureMouse returns false
        /// when capture cannot be taken, such as when the left button is not held down.
        /// </summary>
        public bool CaptureMouse() { return true; }
        /// <summary>
        /// Does nothing here, whereas Silverlight releases the capture and raises LostMouseCapture
        /// on the element that held it.
        /// </summary>
        public void ReleaseMouseCapture() { }

        public void Measure(Size availableSize)
        {
            _measured = true;
            // Recomputes the desired size on every call; Silverlight skips the measure when the
            // element is not invalidated and the available size is unchanged.
            _desired = Visibility == Visibility.Collapsed ? new Size() : MeasureCore(availableSize);
        }

        public void Arrange(Rect finalRect)
        {
            _offset = new Point(finalRect.X, finalRect.Y);
            _render = Visibility == Visibility.Collapsed ? new Size() : ArrangeCore(finalRect);
        }

        internal virtual Size MeasureCore(Size available) { return new Size(); }
        internal virtual Size ArrangeCore(Rect finalRect) { return new Size(finalRect.Width, finalRect.Height); }

        /// <summary>
        /// These three do nothing in this stub, so no layout pass is queued or run by them. In
        /// Silverlight they mark the element for a new measure or arrange, or run layout at once.
        /// </summary>
        public void InvalidateMeasure() { }
        public void InvalidateArrange() { }
        public void UpdateLayout() { }

        /// <summary>
        /// The result is a TranslateTransform: the difference of the two summed offsets. Only each
        /// ancestor's arrange offset and any TranslateTransform set as RenderTransform count.
        /// Scale, rotation, composite transforms and RenderTransformOrigin are ignored, while
        /// Silverlight's TransformToVisual composes the full transforms.
        /// </summary>
        public GeneralTransform TransformToVisual(UIElement visual)
        {
            var a = AbsolutePosition();
            var b = visual == null ? new Point() : visual.AbsolutePosition();
            return new TranslateTransform { X = a.X - b.X, Y = a.Y - b.Y };
        }

        /// <summary>The top-left corner of the last arrange, on the screen.</summary>
        internal Point AbsolutePosition()
        {
            double x = 0, y = 0;
            for (var e = this; e != null; e = e.VisualParent)
            {
                x += e._offset.X;
                y += e._offset.Y;
                var t = e.RenderTransform as TranslateTransform;
                if (t != null) { x += t.X; y += t.Y; }
            }
            return new Point(x, y);
        }

        internal bool RaiseTap(GestureEventArgs e) { if (Tap != null) Tap(this, e); return e.Handled; }
        internal void RaiseManipulationStarted(ManipulationStartedEventArgs e) { if (ManipulationStarted != null) ManipulationStarted(this, e); }
        internal void RaiseManipulationDelta(ManipulationDeltaEventArgs e) { if (ManipulationDelta != null) ManipulationDelta(this, e); }
        internal void RaiseManipulationCompleted(ManipulationCompletedEventArgs e) { if (ManipulationCompleted != null) ManipulationCompleted(this, e); }
        internal void RaiseKeyDown(KeyEventArgs e) { OnKeyDown(e); if (KeyDown != null) KeyDown(this, e); }
        internal void RaiseKeyUp(KeyEventArgs e) { OnKeyUp(e); if (KeyUp != null) KeyUp(this, e); }
        internal void RaiseGotFocus(RoutedEventArgs e) { OnGotFocus(e); if (GotFocus != null) GotFocus(this, e); }
        internal void RaiseLostFocus(RoutedEventArgs e) { OnLostFocus(e); if (LostFocus != null) LostFocus(this, e); }
        internal void RaiseMouseDown(MouseButtonEventArgs e) { OnMouseLeftButtonDown(e); if (MouseLeftButtonDown != null) MouseLeftButtonDown(this, e); }
        internal void RaiseMouseUp(MouseButtonEventArgs e) { OnMouseLeftButtonUp(e); if (MouseLeftButtonUp != null) MouseLeftButtonUp(this, e); }

        protected virtual void OnKeyDown(KeyEventArgs e) { }
        protected virtual void OnKeyUp(KeyEventArgs e) { }
        protected virtual void OnGotFocus(RoutedEventArgs e) { }
        protected virtual void OnLostFocus(RoutedEventArgs e) { }
        protected virtual void OnMouseLeftButtonDown(MouseButtonEventArgs e) { }
        protected virtual void OnMouseLeftButtonUp(MouseButtonEventArgs e) { }
    }

    public abstract partial class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty = Inherited(DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), null));
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register("Width", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register("Height", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty MinWidthProperty = DependencyProperty.Register("MinWidth", typeof(double), typeof(FrameworkElement), new PropertyMetadata(0.0));
        public static readonly DependencyProperty MinHeightProperty = DependencyProperty.Register("MinHeight", typeof(double), typeof(FrameworkElement), new PropertyMetadata(0.0));
        public static readonly DependencyProperty MaxWidthProperty = DependencyProperty.Register("MaxWidth", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.PositiveInfinity));
        public static readonly DependencyProperty MaxHeightProperty = DependencyProperty.Register("MaxHeight", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.PositiveInfinity));
        public static readonly DependencyProperty MarginProperty = DependencyProperty.Register("Margin", typeof(Thickness), typeof(FrameworkElement), null);
        public static readonly DependencyProperty HorizontalAlignmentProperty = DependencyProperty.Register("HorizontalAlignment", typeof(HorizontalAlignment), typeof(FrameworkElement), new PropertyMetadata(HorizontalAlignment.Stretch));
        public static readonly DependencyProperty VerticalAlignmentProperty = DependencyProperty.Register("VerticalAlignment", typeof(VerticalAlignment), typeof(FrameworkElement), new PropertyMetadata(VerticalAlignment.Stretch));
        public static readonly DependencyProperty StyleProperty = DependencyProperty.Register("Style", typeof(Style), typeof(FrameworkElement), new PropertyMetadata((d, e) => ((FrameworkElement)d).ApplyStyles()));
        public static readonly DependencyProperty NameProperty = DependencyProperty.Register("Name", typeof(string), typeof(FrameworkElement), null);
        public static readonly DependencyProperty TagProperty = DependencyProperty.Register("Tag", typeof(object), typeof(FrameworkElement), null);
        /// <summary>
        /// Not registered as inherited here, unlike Silverlight, where FlowDirection passes down
        /// from parent to children.
        /// </summary>
        public static readonly DependencyProperty FlowDirectionProperty = DependencyProperty.Register("FlowDirection", typeof(FlowDirection), typeof(FrameworkElement), null);

        static DependencyProperty Inherited(DependencyProperty dp) { dp.Inherits = true; return dp; }

        ResourceDictionary _resources;
        internal Dictionary<string, object> NameScope;
        internal DependencyObject _templatedParent;
        bool _loaded;
        Style _implicitStyle;

        public object DataContext { get { return GetValue(DataContextProperty); } set { SetValue(DataContextProperty, value); } }
        public double Width { get { return (double)GetValue(WidthProperty); } set { SetValue(WidthProperty, value); } }
        public double Height { get { return (double)GetValue(HeightProperty); } set { SetValue(HeightProperty, value); } }
        public double MinWidth { get { return (double)GetValue(MinWidthProperty); } set { SetValue(MinWidthProperty, value); } }
        public double MinHeight { get { return (double)GetValue(MinHeightProperty); } set { SetValue(MinHeightProperty, value); } }
        public double MaxWidth { get { return (double)GetValue(MaxWidthProperty); } set { SetValue(MaxWidthProperty, value); } }
        public double MaxHeight { get { return (double)GetValue(MaxHeightProperty); } set { SetValue(MaxHeightProperty, value); } }
        public Thickness Margin { get { return (Thickness)GetValue(MarginProperty); } set { SetValue(MarginProperty, value); } }
        public HorizontalAlignment HorizontalAlignment { get { return (HorizontalAlignment)GetValue(HorizontalAlignmentProperty); } set { SetValue(HorizontalAlignmentProperty, value); } }
        public VerticalAlignment VerticalAlignment { get { return (VerticalAlignment)GetValue(VerticalAlignmentProperty); } set { SetValue(VerticalAlignmentProperty, value); } }
        public Style Style { get { return (Style)GetValue(StyleProperty); } set { SetValue(StyleProperty, value); } }
        public string Name { get { return (string)GetValue(NameProperty); } set { SetValue(NameProperty, value); } }
        public object Tag { get { return GetValue(TagProperty); } set { SetValue(TagProperty, value); } }
        public FlowDirection FlowDirection { get { return (FlowDirection)GetValue(FlowDirectionProperty); } set { SetValue(FlowDirectionProperty, value); } }
        public double ActualWidth { get { return _render.Width; } }
        public double ActualHeight { get { return _render.Height; } }
        /// <summary>
        /// A plain CultureInfo property in this stub that starts null and is not inherited.
        /// Silverlight's Language is an XmlLanguage dependency property that children inherit.
        /// </summary>
        public Globalization.CultureInfo Language { get; set; }

        public ResourceDictionary Resources
        {
            get { return _resources ?? (_resources = new ResourceDictionary { Owner = this }); }
            set { _resources = value; }
        }

        /// <summary>The logical parent: the element that holds this one as content or child.</summary>
        public DependencyObject Parent { get; internal set; }

        public DependencyObject TemplatedParent { get { return _templatedParent; } }

        internal override DependencyObject InheritanceParent { get { return (DependencyObject)VisualParent ?? Parent ?? InheritanceOwner; } }

        /// <summary>For objects outside the visual tree (context menus): whose values they inherit.</summary>
        internal DependencyObject InheritanceOwner;

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        public event SizeChangedEventHandler SizeChanged;
        public event EventHandler LayoutUpdated;
        public event EventHandler<ValidationErrorEventArgs> BindingValidationError;

        internal bool IsLoaded { get { return _loaded; } }

        public BindingExpression SetBinding(DependencyProperty dp, Binding binding)
        {
            var be = new BindingExpression(this, dp, binding);
            SetBindingExpression(dp, be);
            be.Refresh();
            return be;
        }

        public BindingExpression GetBindingExpression(DependencyProperty dp)
        {
            BindingExpression be;
            return _bindings.TryGetValue(dp, out be) ? be : null;
        }

        public object FindName(string name)
        {
            for (DependencyObject d = this; d != null; d = d is FrameworkElement ? ((FrameworkElement)d).NameParent : null)
            {
                var fe = d as FrameworkElement;
                object o;
                if (fe != null && fe.NameScope != null && fe.NameScope.TryGetValue(name, out o)) return o;
            }
            return null;
        }

        DependencyObject NameParent { get { return NameScope != null && _templatedParent != null ? null : (DependencyObject)Parent ?? VisualParent ?? InheritanceOwner; } }

        internal void RegisterName(string name, object element)
        {
            if (NameScope == null) NameScope = new Dictionary<string, object>();
            NameScope[name] = element;
        }

        public virtual void OnApplyTemplate() { }

        internal override void OnPropertyChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            if (dp == DataContextProperty) PropagateInherited();
        }

        /// <summary>Tells this element and those below that inherit from it that DataContext changed.</summary>
        internal void PropagateInherited()
        {
            OnInheritedChanged();
            foreach (var c in LogicalAndVisualChildren())
                if (!c.HasLocalValue(DataContextProperty)) c.PropagateInherited();
        }

        internal IEnumerable<FrameworkElement> LogicalAndVisualChildren()
        {
            return VisualChildren.OfType<FrameworkElement>().Concat(ExtraChildren).Distinct();
        }

        /// <summary>Objects that inherit from this element without being in its visual tree.</summary>
        internal List<FrameworkElement> ExtraChildren = new List<FrameworkElement>();

        /// <summary>Links a child in: parents it, applies its template, loads it when this is loaded.</summary>
        internal void AddChild(UIElement child, bool logical)
        {
            if (child == null) return;
            child.VisualParent = this;
            var fe = child as FrameworkElement;
            if (fe == null) return;
            if (logical) fe.Parent = this;
            fe.OnEnteredTree();
            if (!fe.HasLocalValue(DataContextProperty)) fe.PropagateInherited();
            if (_loaded && !fe._loaded) Dispatcher.BeginInvoke(() => { if (_loaded) fe.RaiseLoaded(); });
        }

        internal void RemoveChild(UIElement child)
        {
            if (child == null) return;
            if (child.VisualParent == this) child.VisualParent = null;
            var fe = child as FrameworkElement;
            if (fe == null) return;
            if (fe.Parent == this) fe.Parent = null;
            if (fe._loaded) fe.RaiseUnloaded();
            if (!fe.HasLocalValue(DataContextProperty)) fe.PropagateInherited();
        }

        internal virtual void OnEnteredTree() { ApplyStyles(); }

        /// <summary>Sets the values of the explicit style (or the implicit one) under the local values.</summary>
        internal void ApplyStyles()
        {
            ClearStyleValues();
            var s = Style ?? _implicitStyle ?? DefaultStyle;
            var chain = new List<Style>();
            for (; s != null; s = s.BasedOn) chain.Insert(0, s);
            if (Style != null && DefaultStyle != null && !chain.Contains(DefaultStyle)) chain.Insert(0, DefaultStyle);
            foreach (var st in chain)
                foreach (var setter in st.Setters.OfType<Setter>())
                {
                    var dp = setter.Property ?? DependencyProperty.Find(st.TargetType ?? GetType(), setter.PropertyName);
                    if (dp != null) SetStyleValue(dp, setter.Value is string ? DependencyObject.Coerce(dp, setter.Value) : setter.Value);
                }
        }

        internal virtual Style DefaultStyle { get { return null; } }

        internal void RaiseLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            OnLoadedCore();
            foreach (var c in LogicalAndVisualChildren().ToList()) c.RaiseLoaded();
            if (Loaded != null) Loaded(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal virtual void OnLoadedCore() { }

        internal void RaiseUnloaded()
        {
            if (!_loaded) return;
            _loaded = false;
            foreach (var c in LogicalAndVisualChildren().ToList()) c.RaiseUnloaded();
            if (Unloaded != null) Unloaded(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal override IEnumerable<UIElement> VisualChildren { get { return Enumerable.Empty<UIElement>(); } }

        protected virtual Size MeasureOverride(Size availableSize)
        {
            var size = new Size();
            foreach (var c in VisualChildren)
            {
                c.Measure(availableSize);
                size = new Size(Math.Max(size.Width, c.DesiredSize.Width), Math.Max(size.Height, c.DesiredSize.Height));
            }
            return size;
        }

        protected virtual Size ArrangeOverride(Size finalSize)
        {
            foreach (var c in VisualChildren) c.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
            return finalSize;
        }

        static double Clamp(double v, double min, double max) { return Math.Max(min, Math.Min(max, v)); }

        internal override Size MeasureCore(Size available)
        {
            var m = Margin;
            double w = Math.Max(0, available.Width - m.Left - m.Right), h = Math.Max(0, available.Height - m.Top - m.Bottom);
            if (!double.IsNaN(Width)) w = Width;
            if (!double.IsNaN(Height)) h = Height;
            w = Clamp(w, MinWidth, MaxWidth);
            h = Clamp(h, MinHeight, MaxHeight);
            var size = MeasureOverride(new Size(w, h));
            double dw = double.IsNaN(Width) ? size.Width : Width, dh = double.IsNaN(Height) ? size.Height : Height;
            dw = Clamp(dw, MinWidth, MaxWidth) + m.Left + m.Right;
            dh = Clamp(dh, MinHeight, MaxHeight) + m.Top + m.Bottom;
            return new Size(Math.Min(dw, available.Width), Math.Min(dh, available.Height));
        }

        internal override Size ArrangeCore(Rect slot)
        {
            if (!_measured) Measure(new Size(slot.Width, slot.Height));
            var m = Margin;
            double sw = Math.Max(0, slot.Width - m.Left - m.Right), sh = Math.Max(0, slot.Height - m.Top - m.Bottom);
            double dw = Math.Max(0, _desired.Width - m.Left - m.Right), dh = Math.Max(0, _desired.Height - m.Top - m.Bottom);
            double w = !double.IsNaN(Width) ? Width : HorizontalAlignment == HorizontalAlignment.Stretch ? sw : Math.Min(dw, sw);
            double h = !double.IsNaN(Height) ? Height : VerticalAlignment == VerticalAlignment.Stretch ? sh : Math.Min(dh, sh);
            w = Clamp(w, MinWidth, MaxWidth);
            h = Clamp(h, MinHeight, MaxHeight);
            double x = slot.X + m.Left, y = slot.Y + m.Top;
            if (HorizontalAlignment == HorizontalAlignment.Center) x += (sw - w) / 2;
            else if (HorizontalAlignment == HorizontalAlignment.Right) x += sw - w;
            if (VerticalAlignment == VerticalAlignment.Center) y += (sh - h) / 2;
            else if (VerticalAlignment == VerticalAlignment.Bottom) y += sh - h;
            _offset = new Point(x, y);
            var old = _render;
            var size = ArrangeOverride(new Size(w, h));
            // RenderSize is the clamped w by h slot size, and the size ArrangeOverride returns is
            // discarded. In Silverlight the size returned by ArrangeOverride becomes RenderSize.
            var result = new Size(w, h);
            if (SizeChanged != null && (old.Width != result.Width || old.Height != result.Height))
            {
                var e = new SizeChangedEventArgs(old, result);
                Dispatcher.BeginInvoke(() => SizeChanged(this, e));
            }
            // Queued through the dispatcher after every arrange of this element. Silverlight
            // raises LayoutUpdated once per layout pass, not once per element arranged.
            if (LayoutUpdated != null) Dispatcher.BeginInvoke(() => LayoutUpdated(this, EventArgs.Empty));
            return result;
        }
    }
}
