// Stand-in for Silverlight's XAML parser (Application.LoadComponent, templates, generic.xaml):
// reads the embedded markup with System.Xml and builds it by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    /// <summary>Turns attribute text into values of the property's type.</summary>
    internal static class XamlValue
    {
        internal static object Convert(string s, Type t, Func<string, Type> typeResolver)
        {
            var u = Nullable.GetUnderlyingType(t);
            if (u != null) { if (s == "" || s == "{x:Null}") return null; t = u; }
            if (t == typeof(string) || t == typeof(object)) return s;
            var conv = t.GetCustomAttribute<TypeConverterAttribute>();
            if (conv != null && Type.GetType(conv.ConverterTypeName) != null)
                return ((TypeConverter)Activator.CreateInstance(Type.GetType(conv.ConverterTypeName))).ConvertFrom(null, CultureInfo.InvariantCulture, s);
            var ci = CultureInfo.InvariantCulture;
            if (t.IsEnum) return Enum.Parse(t, s.Trim(), true);
            if (t == typeof(double)) return s == "Auto" ? double.NaN : s == "Infinity" ? double.PositiveInfinity : double.Parse(s, ci);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsPrimitive || t == typeof(decimal)) return System.Convert.ChangeType(s, t, ci);
            var n = s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x == "Auto" ? double.NaN : double.Parse(x, ci)).ToArray;
            if (t == typeof(Thickness)) { var v = n(); return v.Length == 1 ? new Thickness(v[0]) : v.Length == 2 ? new Thickness(v[0], v[1], v[0], v[1]) : new Thickness(v[0], v[1], v[2], v[3]); }
            if (t == typeof(CornerRadius)) { var v = n(); return v.Length == 1 ? new CornerRadius(v[0]) : new CornerRadius { TopLeft = v[0], TopRight = v[1], BottomRight = v[2], BottomLeft = v[3] }; }
            if (t == typeof(Point)) { var v = n(); return new Point(v[0], v[1]); }
            if (t == typeof(Size)) { var v = n(); return new Size(v[0], v[1]); }
            if (t == typeof(Rect)) { var v = n(); return new Rect(v[0], v[1], v[2], v[3]); }
            if (t == typeof(GridLength))
            {
                if (s == "Auto") return GridLength.Auto;
                if (s.EndsWith("*")) return new GridLength(s == "*" ? 1 : double.Parse(s.TrimEnd('*'), ci), GridUnitType.Star);
                return new GridLength(double.Parse(s, ci));
            }
            if (t == typeof(Color)) return Color.Parse(s);
            if (t.IsAssignableFrom(typeof(SolidColorBrush))) return new SolidColorBrush(Color.Parse(s));
            if (t == typeof(Uri)) return new Uri(s, UriKind.RelativeOrAbsolute);
            if (t == typeof(FontFamily)) return new FontFamily(s);
            if (t == typeof(FontWeight)) return typeof(FontWeights).GetProperty(s).GetValue(null);
            if (t == typeof(TimeSpan)) return TimeSpan.Parse(s, ci);
            if (t == typeof(Duration)) return s == "Automatic" ? Duration.Automatic : new Duration(TimeSpan.Parse(s, ci));
            if (t == typeof(Media.Animation.KeyTime)) return Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Parse(s, ci));
            if (t == typeof(PropertyPath)) return new PropertyPath(s);
            if (t == typeof(Type)) return typeResolver == null ? null : typeResolver(s);
            if (t == typeof(DateTime)) return DateTime.Parse(s, ci);
            if (t == typeof(CultureInfo)) return new CultureInfo(s);
            if (t.IsAssignableFrom(typeof(Media.Imaging.BitmapImage))) return new Media.Imaging.BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
            if (t == typeof(Input.InputScope))
            {
                var scope = new Input.InputScope();
                scope.Names.Add(new Input.InputScopeName((Input.InputScopeNameValue)Enum.Parse(typeof(Input.InputScopeNameValue), s)));
                return scope;
            }
            // A type not handled above fails with a FormatException here. Silverlight's parser
            // reports conversion failures as a XamlParseException.
            throw new FormatException("Cannot convert '" + s + "' to " + t.Name);
        }
    }
}

namespace System.Windows
{
    internal static class XamlLoader
    {
        internal static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        static readonly string[] DefaultNamespaces = { "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Media", "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Shapes", "System.Windows.Documents", "System.Windows.Data", "System.Windows.Input" };
        static readonly Dictionary<string, Type> TypeCache = new Dictionary<string, Type>();
        static readonly Dictionary<Assembly, ResourceDictionary> Generic = new Dictionary<Assembly, ResourceDictionary>();
        static ResourceDictionary _theme;
        static bool _loadingTheme;

        /// <summary>A template's markup and the scope it was written in.</summary>
        internal class TemplateSource
        {
            internal XElement Element;
            internal List<ResourceDictionary> Scopes;
            internal object EventRoot;
        }

        class Context
        {
            internal object EventRoot;
            internal FrameworkElement NameScopeOwner;
            internal DependencyObject TemplatedParent;
            internal List<ResourceDictionary> Scopes = new List<ResourceDictionary>();
        }

        /// <summary>
        /// Only URIs of the form "/Assembly;component/path" resolve, and the path is matched
        /// against the assembly's manifest resource names, ignoring case. Silverlight reads
        /// component XAML from the assembly's .g.resources resource set.
        /// </summary>
        internal static Stream OpenResource(Uri uri)
        {
            var s = uri.OriginalString;
            int semi = s.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (semi < 0) return null;
            var asmName = s.Substring(0, semi).TrimStart('/');
            var path = s.Substring(semi + 11);
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, asmName, StringComparison.OrdinalIgnoreCase));
            return asm == null ? null : OpenResource(asm, path);
        }

        static Stream OpenResource(Assembly asm, string path)
        {
            var name = asm.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, path, StringComparison.OrdinalIgnoreCase));
            return name == null ? null : asm.GetManifestResourceStream(name);
        }

        internal static void LoadComponent(object component, Uri uri)
        {
            using (var s = OpenResource(uri))
            {
                if (s == null) throw new IOException("No resource " + uri);
                var root = XDocument.Load(s).Root;
                var ctx = new Context { EventRoot = component, NameScopeOwner = component as FrameworkElement };
                if (ctx.NameScopeOwner != null && ctx.NameScopeOwner.NameScope == null) ctx.NameScopeOwner.NameScope = new Dictionary<string, object>();
                Populate(component, root, ctx);
            }
        }

        internal static ResourceDictionary Theme
        {
            get
            {
                if (_theme == null)
                    using (var s = OpenResource(typeof(XamlLoader).Assembly, "Theme.xaml"))
                    {
                        _loadingTheme = true;
                        try { _theme = (ResourceDictionary)Create(XDocument.Load(s).Root, new Context()); }
                        finally { _loadingTheme = false; }
                    }
                return _theme;
            }
        }

        internal static Style FindDefaultStyle(Type type)
        {
            ResourceDictionary dict;
            lock (Generic)
                if (!Generic.TryGetValue(type.Assembly, out dict))
                {
                    using (var s = OpenResource(type.Assembly, "themes/generic.xaml"))
                        dict = s == null ? new ResourceDictionary() : (ResourceDictionary)Create(XDocument.Load(s).Root, new Context());
                    Generic[type.Assembly] = dict;
                }
            return dict[type] as Style;
        }

        internal static FrameworkElement BuildTemplate(TemplateSource src, DependencyObject templatedParent)
        {
            var ctx = new Context { EventRoot = src.EventRoot, TemplatedParent = templatedParent, Scopes = new List<ResourceDictionary>(src.Scopes) };
            return Create(src.Element, ctx) as FrameworkElement;
        }

        internal static DependencyProperty FindAttached(string typeName, string prop)
        {
            var t = ResolveType(Presentation, typeName) ?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes).FirstOrDefault(x => x.Name == typeName);
            return t == null ? null : DependencyProperty.Find(t, prop);
        }

        /// <summary>A property of the type by name, or an attached one written Owner.Property.</summary>
        internal static DependencyProperty ResolveProperty(Type type, string name)
        {
            int dot = name.IndexOf('.');
            return dot < 0 ? DependencyProperty.Find(type, name) : FindAttached(name.Substring(0, dot), name.Substring(dot + 1));
        }

        static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        static Type ResolveType(string xmlns, string name)
        {
            var key = xmlns + "|" + name;
            lock (TypeCache)
            {
                Type t;
                if (TypeCache.TryGetValue(key, out t)) return t;
                IEnumerable<string> namespaces;
                if (xmlns.StartsWith("clr-namespace:"))
                {
                    var rest = xmlns.Substring(14);
                    int semi = rest.IndexOf(';');
                    // Only the namespace part of a clr-namespace is kept and any ";assembly=" part
                    // is dropped. The type must therefore be in an assembly already loaded, and
                    // the first match in load order wins. Silverlight resolves the assembly the
                    // markup names.
                    namespaces = new[] { semi < 0 ? rest : rest.Substring(0, semi) };
                }
                else namespaces = DefaultNamespaces;
                foreach (var ns in namespaces)
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        t = asm.GetType(ns + "." + name, false);
                        if (t != null) break;
                    }
                    if (t != null) break;
                }
                if (t != null) TypeCache[key] = t;
                return t;
            }
        }

        static Type TypeOf(XElement e, string prefixedName)
        {
            int colon = prefixedName.IndexOf(':');
            var ns = colon < 0 ? e.GetDefaultNamespace() : e.GetNamespaceOfPrefix(prefixedName.Substring(0, colon));
            var t = ResolveType(ns == null || ns == XNamespace.None ? Presentation : ns.NamespaceName, colon < 0 ? prefixedName : prefixedName.Substring(colon + 1));
            if (t == null) throw new InvalidOperationException("Unknown type " + prefixedName);
            return t;
        }

        static object Create(XElement e, Context ctx)
        {
            if (e.Name.Namespace == X)
            {
                if (e.Name.LocalName == "Null") return null;
                if (e.Name.LocalName == "String") return e.Value;
                if (e.Name.LocalName == "Double") return double.Parse(e.Value, CultureInfo.InvariantCulture);
            }
            var type = ResolveType(e.Name.NamespaceName, e.Name.LocalName);
            if (type == null) throw new InvalidOperationException("Unknown element " + e.Name);
            if (!e.HasElements && e.Value.Trim().Length > 0 && (type.IsValueType || type.GetConstructor(Type.EmptyTypes) == null))
                return XamlValue.Convert(e.Value.Trim(), type, s => TypeOf(e, s));
            var obj = Activator.CreateInstance(type);
            var template = obj as FrameworkTemplate;
            if (template != null)
            {
                var content = e.Elements().FirstOrDefault(c => !c.Name.LocalName.Contains("."));
                template.Source = content == null ? null : new TemplateSource { Element = content, Scopes = new List<ResourceDictionary>(ctx.Scopes), EventRoot = ctx.EventRoot };
                foreach (var a in e.Attributes()) if (!a.IsNamespaceDeclaration && a.Name.Namespace != X) SetProperty(template, a.Name.LocalName, a.Value, e, ctx);
                return template;
            }
            var fe = obj as FrameworkElement;
            if (fe != null)
            {
                fe._templatedParent = ctx.TemplatedParent;
                if (ctx.NameScopeOwner == null)
                {
                    fe.NameScope = new Dictionary<string, object>();
                    ctx.NameScopeOwner = fe;
                }
            }
            var sb = obj as Media.Animation.Storyboard;
            if (sb != null) sb.Scope = ctx.NameScopeOwner;
            Populate(obj, e, ctx);
            return obj;
        }

        static void Populate(object obj, XElement e, Context ctx)
        {
            var type = obj.GetType();
            int pushed = 0;
            foreach (var pe in e.Elements().Where(c => c.Name.LocalName.EndsWith(".Resources")))
            {
                var dict = (ResourceDictionary)type.GetProperty("Resources").GetValue(obj);
                ctx.Scopes.Add(dict);
                pushed++;
                FillDictionary(dict, pe.Elements(), ctx);
            }
            var rd = obj as ResourceDictionary;
            if (rd != null) { ctx.Scopes.Add(rd); pushed++; }

            var name = (string)e.Attribute(X + "Name") ?? (string)e.Attribute("Name");
            if (name != null)
            {
                if (obj is FrameworkElement) ((FrameworkElement)obj).Name = name;
                else { var np = type.GetProperty("Name"); if (np != null && np.CanWrite && np.PropertyType == typeof(string)) np.SetValue(obj, name); }
                var owner = ctx.NameScopeOwner;
                // RegisterName overwrites an existing entry, so a repeated x:Name keeps the last
                // element. Silverlight rejects a duplicate name within one name scope with a
                // XamlParseException.
                if (owner != null) owner.RegisterName(name, obj);
            }
            foreach (var a in e.Attributes())
            {
                if (a.IsNamespaceDeclaration || a.Name.Namespace == X || a.Name.LocalName == "Name" || a.Name.Namespace == XNamespace.Xml) continue;
                if (a.Name.LocalName.Contains("."))
                {
                    var dot = a.Name.LocalName.IndexOf('.');
                    var owner = ResolveType(a.Name.Namespace == XNamespace.None ? e.Name.NamespaceName : a.Name.NamespaceName, a.Name.LocalName.Substring(0, dot));
                    var dp = owner == null ? null : DependencyProperty.Find(owner, a.Name.LocalName.Substring(dot + 1));
                    // An attached attribute whose owner type or property cannot be resolved is
                    // skipped without error, whereas Silverlight fails the parse.
                    if (dp != null) SetDependencyValue((DependencyObject)obj, dp, a.Value, null, e, ctx);
                    continue;
                }
                SetProperty(obj, a.Name.LocalName, a.Value, e, ctx);
            }
            var contentName = ContentPropertyName(type);
            foreach (var node in e.Nodes())
            {
                var text = node as XText;
                if (text != null)
                {
                    if (contentName != null && text.Value.Trim().Length > 0) SetProperty(obj, contentName, text.Value.Trim(), e, ctx);
                    continue;
                }
                var child = node as XElement;
                if (child == null || child.Name.LocalName.EndsWith(".Resources")) continue;
                if (child.Name.LocalName.Contains("."))
                {
                    var prop = child.Name.LocalName.Substring(child.Name.LocalName.IndexOf('.') + 1);
                    var ownerName = child.Name.LocalName.Substring(0, child.Name.LocalName.IndexOf('.'));
                    var owner = ResolveType(child.Name.NamespaceName, ownerName);
                    if (owner != null && !owner.IsAssignableFrom(type))
                    {
                        var dp = DependencyProperty.Find(owner, prop);
                        var items = child.Elements().Select(c => Create(c, ctx)).ToList();
                        if (dp != null && items.Count == 1 && dp.PropertyType.IsInstanceOfType(items[0]) && !(items[0] is IList && dp.PropertyType == typeof(IList)))
                            ((DependencyObject)obj).SetValue(dp, items[0]);
                        else if (dp != null)
                        {
                            var list = ((DependencyObject)obj).GetValue(dp) as IList;
                            if (list == null) { list = new List<VisualStateGroup>(); ((DependencyObject)obj).SetValue(dp, list); }
                            foreach (var i in items) list.Add(i);
                        }
                        continue;
                    }
                    AddToProperty(obj, prop, child, ctx);
                }
                else if (obj is ResourceDictionary) FillDictionary((ResourceDictionary)obj, new[] { child }, ctx);
                else if (contentName != null) AddToProperty(obj, contentName, child, ctx, Create(child, ctx));
                else if (obj is IList) ((IList)obj).Add(Create(child, ctx));
            }
            ctx.Scopes.RemoveRange(ctx.Scopes.Count - pushed, pushed);
        }

        static string ContentPropertyName(Type type)
        {
            var attr = type.GetCustomAttribute<ContentPropertyAttribute>(true);
            return attr == null ? null : attr.Name;
        }

        static void FillDictionary(ResourceDictionary dict, IEnumerable<XElement> items, Context ctx)
        {
            foreach (var c in items)
            {
                var value = Create(c, ctx);
                if (value is ResourceDictionary && c.Attribute(X + "Key") == null) { dict.MergedDictionaries.Add((ResourceDictionary)value); continue; }
                object key = (string)c.Attribute(X + "Key") ?? (string)c.Attribute(X + "Name");
                if (key == null && value is Style) key = ((Style)value).TargetType;
                if (key == null && value is ControlTemplate) key = ((ControlTemplate)value).TargetType;
                // An entry with no x:Key that is neither a Style nor a ControlTemplate is dropped
                // without error. Silverlight requires a key on such resources and fails the parse.
                if (key != null) dict[key] = value;
            }
        }

        /// <summary>Sets or adds the child element(s) to a property: collections get each item added.</summary>
        static void AddToProperty(object obj, string prop, XElement holder, Context ctx, object single = null)
        {
            var pi = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
            var dp = obj is DependencyObject ? DependencyProperty.Find(obj.GetType(), prop) : null;
            object current = pi != null ? pi.GetValue(obj) : dp != null ? ((DependencyObject)obj).GetValue(dp) : null;
            var values = single != null ? new List<object> { single } : holder.Elements().Select(c => Create(c, ctx)).ToList();
            if (single == null && !holder.HasElements && holder.Value.Trim().Length > 0) { SetProperty(obj, prop, holder.Value.Trim(), holder, ctx); return; }
            var propType = pi != null ? pi.PropertyType : dp != null ? dp.PropertyType : typeof(object);
            var rd = current as ResourceDictionary;
            if (rd != null && !(values.Count == 1 && values[0] is ResourceDictionary)) { FillDictionary(rd, holder.Elements(), ctx); return; }
            if (current is IList && !(values.Count == 1 && propType.IsInstanceOfType(values[0]) && propType != typeof(object)))
            {
                foreach (var v in values) ((IList)current).Add(v);
                return;
            }
            if (values.Count == 0) return;
            if (dp != null) ((DependencyObject)obj).SetValue(dp, values[0]);
            else if (pi != null && pi.CanWrite) pi.SetValue(obj, values[0]);
            else if (current != null && current.GetType().GetMethod("Add") != null) foreach (var v in values) current.GetType().GetMethod("Add").Invoke(current, new[] { v });
        }

        static void SetProperty(object obj, string name, string value, XElement e, Context ctx)
        {
            var type = obj.GetType();
            var ev = type.GetEvent(name);
            if (ev != null)
            {
                var root = ctx.EventRoot;
                var m = root == null ? null : root.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A handler name with no matching method on the event root is skipped without
                // error; Silverlight fails the load when a handler named in markup is missing.
                if (m != null) ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, root, m));
                return;
            }
            if (obj is Setter && name == "Property") { ((Setter)obj).PropertyName = value; return; }
            var pi = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
            var dp = obj is DependencyObject ? DependencyProperty.Find(type, name) : null;
            if (dp != null) { SetDependencyValue((DependencyObject)obj, dp, value, pi, e, ctx); return; }
            // An attribute that matches no event, CLR property or dependency property is ignored
            // here. A Binding on a property that is not a dependency property is also dropped at
            // the next step. Silverlight throws a parse error in both cases.
            if (pi == null) return;
            var v = Evaluate(value, pi.PropertyType, pi, e, ctx);
            if (v is Binding) return;
            pi.SetValue(obj, v);
        }

        static void SetDependencyValue(DependencyObject obj, DependencyProperty dp, string value, PropertyInfo pi, XElement e, Context ctx)
        {
            var v = Evaluate(value, dp.PropertyType, pi, e, ctx);
            var b = v as Binding;
            if (b != null)
            {
                var be = new BindingExpression(obj, dp, b);
                obj.SetBindingExpression(dp, be);
                be.Refresh();
                return;
            }
            if (pi != null && pi.CanWrite && pi.DeclaringType.IsInstanceOfType(obj) && !(pi.PropertyType.IsValueType && v == null)) pi.SetValue(obj, v);
            else obj.SetValue(dp, v);
        }

        static object Evaluate(string value, Type type, PropertyInfo pi, XElement e, Context ctx)
        {
            if (value.StartsWith("{") && !value.StartsWith("{}")) return MarkupExtension(value, type, e, ctx);
            if (value.StartsWith("{}")) value = value.Substring(2);
            var conv = pi == null ? null : pi.GetCustomAttribute<TypeConverterAttribute>();
            if (conv != null)
            {
                var ct = Type.GetType(conv.ConverterTypeName) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(conv.ConverterTypeName.Split(',')[0])).FirstOrDefault(t => t != null);
                if (ct != null) return ((TypeConverter)Activator.CreateInstance(ct)).ConvertFrom(null, CultureInfo.InvariantCulture, value);
            }
            return XamlValue.Convert(value, type, s => TypeOf(e, s));
        }

        static List<string> SplitArgs(string s)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            bool quote = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\') i++;
                else if (s[i] == '\'') quote = !quote;
                else if (!quote && s[i] == '{') depth++;
                else if (!quote && s[i] == '}') depth--;
                else if (!quote && depth == 0 && s[i] == ',') { parts.Add(s.Substring(start, i - start).Trim()); start = i + 1; }
            }
            var last = s.Substring(start).Trim();
            if (last.Length > 0) parts.Add(last);
            return parts;
        }

        static object MarkupExtension(string value, Type type, XElement e, Context ctx)
        {
            var inner = value.Substring(1, value.Length - 2).Trim();
            int sp = inner.IndexOf(' ');
            var kind = sp < 0 ? inner : inner.Substring(0, sp);
            var args = SplitArgs(sp < 0 ? "" : inner.Substring(sp + 1));
            switch (kind)
            {
                case "x:Null": return null;
                case "StaticResource": return FindResource(args[0], ctx);
                case "x:Type": return TypeOf(e, args[0]);
                case "x:Static":
                    {
                        var full = args[0];
                        int dot = full.LastIndexOf('.');
                        var t = TypeOf(e, full.Substring(0, dot));
                        var m = (MemberInfo)t.GetProperty(full.Substring(dot + 1)) ?? t.GetField(full.Substring(dot + 1));
                        return m is PropertyInfo ? ((PropertyInfo)m).GetValue(null) : ((FieldInfo)m).GetValue(null);
                    }
                case "RelativeSource": return new RelativeSource((RelativeSourceMode)Enum.Parse(typeof(RelativeSourceMode), args[0]));
                case "TemplateBinding":
                    // In this stub TemplateBinding becomes an ordinary Binding whose source is the
                    // templated parent, rather than Silverlight's separate one-way template
                    // binding expression.
                    return new Binding(args[0]) { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) };
                case "Binding":
                    {
                        var b = new Binding();
                        foreach (var a in args)
                        {
                            int eq = a.IndexOf('=');
                            if (eq < 0 || a.StartsWith("{")) { b.Path = new PropertyPath(a); continue; }
                            var k = a.Substring(0, eq).Trim();
                            var v = a.Substring(eq + 1).Trim().Trim('\'');
                            // A backslash in a markup extension takes the next character as it is (\{ \} \, \').
                            bool ext = v.StartsWith("{");
                            if (!ext) v = System.Text.RegularExpressions.Regex.Replace(v, @"\\(.)", "$1");
                            var pi = typeof(Binding).GetProperty(k);
                            if (pi == null) continue;
                            pi.SetValue(b, ext ? MarkupExtension(v, pi.PropertyType, e, ctx) : pi.PropertyType == typeof(object) ? v : XamlValue.Convert(v, pi.PropertyType, s => TypeOf(e, s)));
                        }
                        return b;
                    }
            }
            throw new InvalidOperationException("Unknown markup extension " + value);
        }

        static object FindResource(string key, Context ctx)
        {
            object v;
            for (int i = ctx.Scopes.Count - 1; i >= 0; i--) if (ctx.Scopes[i].TryGet(key, out v)) return v;
            if (Application.Current != null && Application.Current.Resources.TryGet(key, out v)) return v;
            if (!_loadingTheme && Theme.TryGet(key, out v)) return v;
            throw new InvalidOperationException("No resource " + key);
        }
    }
}
