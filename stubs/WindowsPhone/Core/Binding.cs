// Stand-in for Silverlight's data binding (System.Windows.Data): Binding with Path, Source,
// ElementName, RelativeSource, Converter and StringFormat, kept current through
// INotifyPropertyChanged and dependency property changes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace System.Windows
{
    public class PropertyPath
    {
        public PropertyPath(string path) { Path = path; }
        public PropertyPath(object parameter) { Path = parameter is DependencyProperty ? ((DependencyProperty)parameter).Name : Convert.ToString(parameter); Property = parameter as DependencyProperty; }
        public string Path { get; private set; }
        internal DependencyProperty Property;
    }
}

namespace System.Windows.Data
{
    public enum BindingMode { OneWay = 1, OneTime = 2, TwoWay = 3 }
    public enum RelativeSourceMode { TemplatedParent = 1, Self = 2 }
    public enum UpdateSourceTrigger { Default, Explicit, PropertyChanged }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public class RelativeSource
    {
        public RelativeSource() { }
        public RelativeSource(RelativeSourceMode mode) { Mode = mode; }
        public RelativeSourceMode Mode { get; set; }
    }

    public abstract class BindingBase
    {
        public object FallbackValue { get; set; }
        public string StringFormat { get; set; }
        public object TargetNullValue { get; set; }
    }

    public class Binding : BindingBase
    {
        public Binding() { Mode = BindingMode.OneWay; }
        public Binding(string path) : this() { Path = new PropertyPath(path); }
        public PropertyPath Path { get; set; }
        public object Source { get; set; }
        public string ElementName { get; set; }
        public RelativeSource RelativeSource { get; set; }
        public BindingMode Mode { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public CultureInfo ConverterCulture { get; set; }
        public UpdateSourceTrigger UpdateSourceTrigger { get; set; }
        public bool ValidatesOnExceptions { get; set; }
        public bool NotifyOnValidationError { get; set; }
    }

    public class BindingExpression
    {
        internal readonly DependencyObject Target;
        internal readonly DependencyProperty TargetProperty;
        public Binding ParentBinding { get; private set; }
        internal bool Updating;
        readonly List<Action> _unsubscribe = new List<Action>();
        object _leafOwner;
        string _leafName;

        internal BindingExpression(DependencyObject target, DependencyProperty dp, Binding binding)
        {
            Target = target;
            TargetProperty = dp;
            ParentBinding = binding;
        }

        public object DataItem { get { return ResolveSource(); } }

        object ResolveSource()
        {
            var b = ParentBinding;
            if (b.Source != null) return b.Source;
            var fe = Target as FrameworkElement;
            if (b.RelativeSource != null)
                return b.RelativeSource.Mode == RelativeSourceMode.Self ? Target : (fe == null ? null : fe.TemplatedParent);
            if (b.ElementName != null) return fe == null ? null : fe.FindName(b.ElementName);
            if (TargetProperty == FrameworkElement.DataContextProperty)
            {
                var p = Target.InheritanceParent;
                return p == null ? null : p.GetValue(FrameworkElement.DataContextProperty);
            }
            return Target.GetValue(FrameworkElement.DataContextProperty);
        }

        internal void Detach()
        {
            foreach (var u in _unsubscribe) u();
            _unsubscribe.Clear();
        }

        /// <summary>
        /// Refresh subscribes to the source and reapplies its value on every change, whatever the
        /// Mode, so a OneTime binding keeps following its source here. Silverlight reads a OneTime
        /// binding only once.
        /// </summary>
        internal void Refresh()
        {
            Detach();
            object value = ResolveSource();
            bool ok = true;
            _leafOwner = null;
            _leafName = null;
            var path = ParentBinding.Path == null ? "" : ParentBinding.Path.Path ?? "";
            var segments = path.Length == 0 || path == "." ? new string[0] : path.Split('.');
            for (int i = 0; i < segments.Length; i++)
            {
                if (value == null) { ok = false; break; }
                Subscribe(value);
                _leafOwner = value;
                _leafName = segments[i].Trim().Trim('(', ')');
                value = Read(value, _leafName, out ok);
                if (!ok) break;
            }
            if (segments.Length == 0 && value != null) Subscribe(value);
            if (!ok) value = ParentBinding.FallbackValue;
            else
            {
                if (value == null && ParentBinding.TargetNullValue != null) value = ParentBinding.TargetNullValue;
                if (ParentBinding.Converter != null)
                    value = ParentBinding.Converter.Convert(value, TargetProperty.PropertyType, ParentBinding.ConverterParameter, ParentBinding.ConverterCulture ?? CultureInfo.CurrentCulture);
                if (ParentBinding.StringFormat != null)
                    value = string.Format(CultureInfo.CurrentCulture, ParentBinding.StringFormat.Contains("{") ? ParentBinding.StringFormat : "{0:" + ParentBinding.StringFormat + "}", value);
            }
            if (value == DependencyProperty.UnsetValue) value = null;
            Updating = true;
            try { Target.SetFromBinding(TargetProperty, value); }
            finally { Updating = false; }
        }

        void Subscribe(object source)
        {
            var npc = source as INotifyPropertyChanged;
            if (npc != null)
            {
                // Any PropertyChanged refreshes the whole path, whatever property it names, and
                // one raised off the UI thread is handed to the dispatcher. Silverlight refreshes
                // only for a matching or empty property name and does not marshal the change to
                // the UI thread.
                PropertyChangedEventHandler h = (s, e) => Deployment.Current.Dispatcher.Run(Refresh);
                npc.PropertyChanged += h;
                _unsubscribe.Add(() => npc.PropertyChanged -= h);
            }
            var d = source as DependencyObject;
            if (d != null && d != Target)
            {
                Action<DependencyProperty> h = p => Refresh();
                d.EffectiveValueChanged += h;
                _unsubscribe.Add(() => d.EffectiveValueChanged -= h);
            }
        }

        internal static object Read(object obj, string name, out bool ok)
        {
            ok = true;
            int br = name.IndexOf('[');
            if (br >= 0)
            {
                if (br > 0) { obj = Read(obj, name.Substring(0, br), out ok); if (!ok || obj == null) return null; }
                var key = name.Substring(br + 1, name.IndexOf(']') - br - 1);
                if (obj is System.Collections.IList) return ((System.Collections.IList)obj)[int.Parse(key)];
                var ix = obj.GetType().GetProperty("Item");
                if (ix == null) { ok = false; return null; }
                return ix.GetValue(obj, new object[] { Convert.ChangeType(key, ix.GetIndexParameters()[0].ParameterType) });
            }
            int dot = name.LastIndexOf('.');
            var d = obj as DependencyObject;
            if (d != null)
            {
                var dp = DependencyProperty.Find(d.GetType(), dot < 0 ? name : name.Substring(dot + 1));
                if (dp != null) return d.GetValue(dp);
            }
            var pi = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            if (pi == null) { ok = false; return null; }
            return pi.GetValue(pi.GetMethod.IsStatic ? null : obj);
        }

        internal void UpdateSource(object value)
        {
            if (_leafOwner == null || Updating) return;
            if (ParentBinding.Converter != null)
            {
                var pt = _leafOwner.GetType().GetProperty(_leafName);
                value = ParentBinding.Converter.ConvertBack(value, pt == null ? typeof(object) : pt.PropertyType, ParentBinding.ConverterParameter, ParentBinding.ConverterCulture ?? CultureInfo.CurrentCulture);
            }
            // An exception from the source setter propagates as it is, whatever
            // ValidatesOnExceptions says, whereas Silverlight reports it as a validation error
            // when that flag is set.
            Updating = true;
            try
            {
                var d = _leafOwner as DependencyObject;
                var dp = d == null ? null : DependencyProperty.Find(d.GetType(), _leafName);
                if (dp != null) d.SetValue(dp, value);
                else
                {
                    var pi = _leafOwner.GetType().GetProperty(_leafName);
                    if (pi != null && pi.CanWrite) pi.SetValue(_leafOwner, DependencyObject.Coerce(pi.PropertyType, value));
                }
            }
            finally { Updating = false; }
        }

        public void UpdateSource() { UpdateSource(Target.GetValue(TargetProperty)); }
    }
}
