// Stand-in of Silverlight's XAML parser: builds element trees from embedded .xaml (literal values only, no markup extensions).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    internal static class XamlLoader
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml", P = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        static readonly string[] PresentationNamespaces = { "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Documents", "System.Windows.Shapes", "System.Windows.Media", "System.Windows.Media.Animation", "System.Windows.Navigation" };
        static readonly Dictionary<XName, Type> types = new Dictionary<XName, Type>();
        static readonly Dictionary<Assembly, XElement> themes = new Dictionary<Assembly, XElement>();
        static readonly HashSet<Assembly> referencesLoaded = new HashSet<Assembly>();
        static readonly object Skip = new object();

        class Scope
        {
            public object Component;
            public Dictionary<string, object> Names;
        }

        public static void LoadComponent(object component, Uri uri)
        {
            var root = Read(uri, out _) ?? throw new ArgumentException("No XAML resource " + uri);
            Fill(root, component, new Scope { Component = component, Names = NamesOf(component) ?? new Dictionary<string, object>() }, true);
        }

        public static Type GetComponentType(Uri xamlPath)
        {
            var cls = (string)Read(xamlPath, out var assembly)?.Attribute(X + "Class");
            return cls == null ? null : assembly.GetType(cls);
        }

        public static ControlTemplate FindDefaultTemplate(Type controlType)
        {
            XElement generic;
            lock (themes)
                if (!themes.TryGetValue(controlType.Assembly, out generic))
                    themes[controlType.Assembly] = generic = Read(controlType.Assembly, "Themes/Generic.xaml");
            var style = generic?.Descendants(P + "Style").FirstOrDefault(s => TypeOf((string)s.Attribute("TargetType"), s) == controlType);
            // Only the Template setter of the control's style in Themes/Generic.xaml is used. Its
            // other setters are dropped, unlike Silverlight, which applies the whole default
            // style.
            return style == null ? null : (Create(style, new Scope()) as Style)?.Setters.FirstOrDefault(s => s.Property == "Template")?.Value as ControlTemplate;
        }

        public static object Parse(string xaml) => Create(XElement.Parse(xaml), new Scope());

        internal static object Build(XElement xml, object component) => xml == null ? null : Create(xml, new Scope { Component = component });

        static XElement Read(Uri uri, out Assembly assembly)
        {
            var path = uri.OriginalString.TrimStart('/');
            var i = path.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            var name = i < 0 ? null : path.Substring(0, i);
            assembly = i < 0 ? Application.Current.GetType().Assembly : AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == name);
            return Read(assembly, i < 0 ? path : path.Substring(i + 11));
        }

        static XElement Read(Assembly assembly, string path)
        {
            var name = assembly.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, path, StringComparison.OrdinalIgnoreCase));
            if (name == null)
                return null;
            lock (referencesLoaded)
                if (referencesLoaded.Add(assembly))
                    foreach (var r in assembly.GetReferencedAssemblies())
                        try { Assembly.Load(r); } catch (Exception) { }
            using (var s = assembly.GetManifestResourceStream(name))
                return XElement.Load(s);
        }

        static Dictionary<string, object> NamesOf(object o) => (o as FrameworkElement)?.Names;

        static Type TypeOf(string qualifiedName, XElement context)
        {
            var i = qualifiedName?.IndexOf(':') ?? -1;
            var ns = i < 0 ? context.GetDefaultNamespace() : context.GetNamespaceOfPrefix(qualifiedName.Substring(0, i));
            return qualifiedName == null || ns == null ? null : TypeOf(ns + qualifiedName.Substring(i + 1));
        }

        static Type TypeOf(XName name)
        {
            var ns = name.NamespaceName;
            lock (types)
            {
                if (types.TryGetValue(name, out var type))
                    return type;
                var presentation = ns.StartsWith(P.NamespaceName);
                var namespaces = presentation ? PresentationNamespaces : ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0] } : new string[0];
                var assemblies = presentation ? new[] { typeof(XamlLoader).Assembly } : AppDomain.CurrentDomain.GetAssemblies();
                type = (from n in namespaces from a in assemblies select a.GetType(n + "." + name.LocalName)).FirstOrDefault(t => t != null);
                if (type != null)
                    types[name] = type;
                return type;
            }
        }

        static object Create(XElement e, Scope scope)
        {
            var type = TypeOf(e.Name);
            if (type != null && (type == typeof(string) || type.IsValueType))
                return Convert(e.Value, type, e) is var value && value != Skip ? value : null;
            if (type == null || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
                return null;
            var o = Activator.CreateInstance(type);
            if (scope.Names == null)
                scope.Names = NamesOf(o) ?? new Dictionary<string, object>();
            if (o is FrameworkTemplate template)
            {
                template.Xml = e.Elements().FirstOrDefault(c => !c.Name.LocalName.Contains("."));
                template.Component = scope.Component;
            }
            Fill(e, o, scope, !(o is FrameworkTemplate));
            return o;
        }

        static void Fill(XElement e, object o, Scope scope, bool content)
        {
            foreach (var a in e.Attributes())
            {
                var name = a.Name.LocalName;
                var dot = name.IndexOf('.');
                // If the handler method named in an event attribute is not on the component, the
                // attribute is silently ignored, where Silverlight fails to load the XAML.
                var ev = o.GetType().GetEvent(name);
                if (a.Name == X + "Name")
                {
                    // A repeated x:Name replaces the earlier entry here, whereas Silverlight
                    // rejects a duplicate name in one namescope.
                    scope.Names[a.Value] = o;
                    Set(o, null, "Name", a.Value, e);
                }
                else if (a.IsNamespaceDeclaration || a.Name.Namespace == X)
                    continue;
                else if (dot > 0)
                {
                    if (TypeOf((a.Name.Namespace == XNamespace.None ? e.GetDefaultNamespace() : a.Name.Namespace) + name.Substring(0, dot)) is Type owner)
                        Set(o, owner, name.Substring(dot + 1), a.Value, e);
                }
                else if (a.Name.Namespace != XNamespace.None)
                    continue;
                else if (ev == null)
                    Set(o, null, name, a.Value, e);
                else if (scope.Component?.GetType().GetMethod(a.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) is MethodInfo m)
                    ev.AddEventHandler(o, Delegate.CreateDelegate(ev.EventHandlerType, scope.Component, m));
            }
            if (!content)
                return;
            var contentName = o.GetType().GetCustomAttribute<ContentPropertyAttribute>(true)?.Name;
            var contentTarget = o is IDictionary || o is IList ? o : contentName == null ? null : Property(o, null, contentName)?.GetValue(o);
            if (!e.HasElements && e.Value.Trim().Length > 0)
                Set(o, null, contentName != null && !(contentTarget is IList) ? contentName : "Text", e.Value.Trim(), e);
            foreach (var c in e.Elements())
            {
                var name = c.Name.LocalName;
                var dot = name.IndexOf('.');
                if (dot < 0)
                {
                    var v = Create(c, scope);
                    if (v != null && !Add(contentTarget, c, v) && contentName != null)
                        Set(o, null, contentName, v, e);
                    continue;
                }
                var owner = TypeOf(c.Name.Namespace + name.Substring(0, dot));
                name = name.Substring(dot + 1);
                if (owner == null)
                    continue;
                if (!c.HasElements)
                {
                    Set(o, owner, name, c.Value.Trim(), c);
                    continue;
                }
                var target = Property(o, owner, name)?.GetValue(o) ?? owner.GetMethod("Get" + name, BindingFlags.Public | BindingFlags.Static)?.Invoke(null, new[] { o });
                foreach (var item in c.Elements())
                    if (Create(item, scope) is object v && !Add(target, item, v))
                        Set(o, owner, name, v, c);
            }
        }

        static bool Add(object target, XElement e, object v)
        {
            if (target is IDictionary d)
            {
                var key = (object)(string)e.Attribute(X + "Key") ?? (string)e.Attribute(X + "Name") ?? (object)(v as Style)?.TargetType;
                if (v is IDictionary merged)
                    foreach (DictionaryEntry entry in merged)
                        d[entry.Key] = entry.Value;
                else if (key != null)
                    d[key] = v;
                return true;
            }
            if (!(target is IList list) || list.IsFixedSize)
                return false;
            list.Add(v);
            return true;
        }

        static PropertyInfo Property(object o, Type owner, string name) =>
            owner == null || owner.IsInstanceOfType(o) ? o.GetType().GetProperties().FirstOrDefault(p => p.Name == name) : null;

        static void Set(object o, Type owner, string name, object value, XElement context)
        {
            var p = Property(o, owner, name);
            var m = p == null ? owner?.GetMethod("Set" + name, BindingFlags.Public | BindingFlags.Static) : null;
            var args = m?.GetParameters();
            var type = p?.CanWrite == true ? p.PropertyType : args?.Length == 2 && args[0].ParameterType.IsInstanceOfType(o) ? args[1].ParameterType : null;
            // A property that is not found or not writable is skipped, where Silverlight reports
            // the unknown attribute as XamlParseException.
            if (type == null)
                return;
            if (value is string s)
                value = Convert(s, type, context);
            if (value != Skip && type.IsInstanceOfType(value))
                if (p != null)
                    p.SetValue(o, value);
                else
                    m.Invoke(null, new[] { o, value });
        }

        static object Convert(string s, Type type, XElement context)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                // A value in braces is a markup extension such as Binding or StaticResource. It is
                // skipped, so the property keeps its default, while Silverlight evaluates it.
                if (s.StartsWith("{"))
                    return Skip;
                if (type == typeof(string) || type == typeof(object))
                    return s;
                if (type.IsEnum)
                    return Enum.Parse(type, s, true);
                if (type == typeof(Uri))
                    return new Uri(s, UriKind.RelativeOrAbsolute);
                if (type == typeof(Type))
                    return TypeOf(s, context) ?? Skip;
                if (type.IsPrimitive)
                    return System.Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
                // Other types convert only through a public static Parse(string). Without one, or
                // when conversion throws, the value is skipped instead of raising
                // XamlParseException as Silverlight does.
                var parse = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                return parse == null ? Skip : parse.Invoke(null, new object[] { s });
            }
            catch (Exception)
            {
                return Skip;
            }
        }
    }
}
