// Stand-in for Silverlight's dependency property system (System.Windows): registration with
// defaults and changed callbacks, local, style and animated values, bindings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }
        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) : this(null, propertyChangedCallback) { }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }
        public object DefaultValue { get; set; }
        public PropertyChangedCallback PropertyChangedCallback { get; set; }
    }

    public struct DependencyPropertyChangedEventArgs
    {
        public DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }
        public DependencyProperty Property { get; }
        public object OldValue { get; }
        public object NewValue { get; }
    }

    public delegate void DependencyPropertyChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);

    public sealed class DependencyProperty
    {
        public static readonly object UnsetValue = new object();
        static readonly List<DependencyProperty> All = new List<DependencyProperty>();

        public string Name { get; private set; }
        public Type PropertyType { get; private set; }
        public Type OwnerType { get; private set; }
        public bool IsAttached { get; private set; }
        internal bool Inherits;
        PropertyMetadata _metadata;

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return Add(name, propertyType, ownerType, typeMetadata, false);
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return Add(name, propertyType, ownerType, defaultMetadata, true);
        }

        static DependencyProperty Add(string name, Type propertyType, Type ownerType, PropertyMetadata metadata, bool attached)
        {
            var dp = new DependencyProperty { Name = name, PropertyType = propertyType, OwnerType = ownerType, IsAttached = attached, _metadata = metadata };
            lock (All) All.Add(dp);
            return dp;
        }

        public PropertyMetadata GetMetadata(Type forType)
        {
            return _metadata;
        }

        internal PropertyChangedCallback Callback { get { return _metadata == null ? null : _metadata.PropertyChangedCallback; } }

        internal object DefaultValue
        {
            get
            {
                if (_metadata != null && _metadata.DefaultValue != null) return _metadata.DefaultValue;
                return PropertyType.IsValueType && Nullable.GetUnderlyingType(PropertyType) == null ? Activator.CreateInstance(PropertyType) : null;
            }
        }

        /// <summary>Finds the property named on the type or its bases (runs the static constructors).</summary>
        internal static DependencyProperty Find(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                var f = t.GetField(name + "Property", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (f != null && f.FieldType == typeof(DependencyProperty)) return (DependencyProperty)f.GetValue(null);
                lock (All)
                {
                    var dp = All.FirstOrDefault(p => p.OwnerType == t && p.Name == name);
                    if (dp != null) return dp;
                }
            }
            return null;
        }

        public override string ToString() { return OwnerType.Name + "." + Name; }
    }

    public abstract class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> _local = new Dictionary<DependencyProperty, object>();
        internal readonly Dictionary<DependencyProperty, object> _style = new Dictionary<DependencyProperty, object>();
        internal readonly Dictionary<DependencyProperty, object> _animated = new Dictionary<DependencyProperty, object>();
        internal readonly Dictionary<DependencyProperty, BindingExpression> _bindings = new Dictionary<DependencyProperty, BindingExpression>();

        /// <summary>Raised after any property's effective value changed (bindings listen here).</summary>
        internal event Action<DependencyProperty> EffectiveValueChanged;

        public Dispatcher Dispatcher { get { return Deployment.Current.Dispatcher; } }

        /// <summary>
        /// Always true here, whatever thread calls it; in Silverlight it returns false when called
        /// from a thread other than the one that owns the object's dispatcher.
        /// </summary>
        public bool CheckAccess() { return true; }

        /// <summary>The object values are inherited from (the parent element, or the owner of a menu).</summary>
        internal virtual DependencyObject InheritanceParent { get { return null; } }

        public object GetValue(DependencyProperty dp)
        {
            object v;
            if (_animated.TryGetValue(dp, out v)) return v;
            if (_local.TryGetValue(dp, out v)) return v;
            if (_style.TryGetValue(dp, out v)) return v;
            if (dp.Inherits)
            {
                var p = InheritanceParent;
                if (p != null) return p.GetValue(dp);
            }
            return dp.DefaultValue;
        }

        /// <summary>
        /// A bound property gives the last value its binding wrote into the local store here, or
        /// UnsetValue before the binding has written one; Silverlight returns the BindingExpression
        /// itself for a bound property.
        /// </summary>
        public object ReadLocalValue(DependencyProperty dp)
        {
            object v;
            return _local.TryGetValue(dp, out v) ? v : DependencyProperty.UnsetValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            BindingExpression be;
            if (_bindings.TryGetValue(dp, out be) && !be.Updating)
            {
                if (be.ParentBinding.Mode == BindingMode.TwoWay) { Change(dp, () => _local[dp] = value); be.UpdateSource(value); return; }
                _bindings.Remove(dp);
                be.Detach();
            }
            Change(dp, () => _local[dp] = Coerce(dp, value));
        }

        public void ClearValue(DependencyProperty dp)
        {
            BindingExpression be;
            if (_bindings.TryGetValue(dp, out be)) { _bindings.Remove(dp); be.Detach(); }
            Change(dp, () => _local.Remove(dp));
        }

        internal static object Coerce(DependencyProperty dp, object value) { return Coerce(dp.PropertyType, value); }

        /// <summary>The value as the type: enums and numbers converted, strings read as XAML would.</summary>
        internal static object Coerce(Type type, object value)
        {
            if (value == null || type.IsInstanceOfType(value) || value == DependencyProperty.UnsetValue) return value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (target.IsEnum && value is string) return Enum.Parse(target, (string)value, true);
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                    return Convert.ChangeType(value, target, Globalization.CultureInfo.InvariantCulture);
                if (value is string) return Markup.XamlValue.Convert((string)value, target, null);
            }
            catch (Exception) { }
            // A value that no step here can convert is stored as given, with no exception, so a
            // getter that casts it fails later; Silverlight's SetValue throws ArgumentException at
            // once for a value of the wrong type.
            return value;
        }

        internal void SetStyleValue(DependencyProperty dp, object value)
        {
            Change(dp, () => _style[dp] = Coerce(dp, value));
        }

        internal void ClearStyleValues()
        {
            foreach (var dp in _style.Keys.ToList()) Change(dp, () => _style.Remove(dp));
        }

        internal void SetAnimatedValue(DependencyProperty dp, object value)
        {
            Change(dp, () => _animated[dp] = Coerce(dp, value));
        }

        internal void ClearAnimatedValue(DependencyProperty dp)
        {
            Change(dp, () => _animated.Remove(dp));
        }

        internal void Change(DependencyProperty dp, Action act)
        {
            var old = GetValue(dp);
            act();
            var now = GetValue(dp);
            if (Equals(old, now)) return;
            NotifyChanged(dp, old, now);
        }

        internal void NotifyChanged(DependencyProperty dp, object old, object now)
        {
            var cb = dp.Callback;
            if (cb != null) cb(this, new DependencyPropertyChangedEventArgs(dp, old, now));
            OnPropertyChanged(dp, old, now);
            var h = EffectiveValueChanged;
            if (h != null) h(dp);
        }

        internal virtual void OnPropertyChanged(DependencyProperty dp, object oldValue, object newValue) { }

        internal bool HasLocalValue(DependencyProperty dp) { return _local.ContainsKey(dp) || _bindings.ContainsKey(dp); }

        internal void SetBindingExpression(DependencyProperty dp, BindingExpression be)
        {
            BindingExpression old;
            if (_bindings.TryGetValue(dp, out old)) old.Detach();
            _bindings[dp] = be;
        }

        internal void SetFromBinding(DependencyProperty dp, object value)
        {
            Change(dp, () => _local[dp] = Coerce(dp, value));
        }

        /// <summary>Called when the inherited values of this object (DataContext) may have changed.</summary>
        internal virtual void OnInheritedChanged()
        {
            foreach (var be in _bindings.Values.ToList()) be.Refresh();
        }
    }
}
