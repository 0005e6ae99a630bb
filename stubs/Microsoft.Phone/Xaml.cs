// Stand-in for the Silverlight XAML parser: builds an embedded .xaml onto its object, wiring events
// to the root's methods, converting attribute text, binding {Binding} and filling property elements.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Xml.Linq;

namespace System.Windows
{
    internal static class Xaml
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly string[] Defaults = { "System.Windows.Controls", "System.Windows.Media", "System.Windows.Media.Animation", "System.Windows.Shapes", "System.Windows" };

        static XElement Read(Assembly assembly, string name)
        {
            using var stream = assembly.GetManifestResourceStream(name.TrimStart('/'));
            return stream == null ? null : XElement.Load(stream);
        }

        // The x:Class of the app's page at that path, or null for an unknown page.
        internal static Type ClassOf(string path)
        {
            var assembly = Application.Current.GetType().Assembly;
            var root = Read(assembly, path);
            return root == null ? null : assembly.GetType((string)root.Attribute(X + "Class"));
        }

        internal static void Load(object component, Uri uri)
        {
            var path = uri.OriginalString;
            // The resource name is the text after "component/", and the assembly named in the URI
            // is ignored: the .xaml always comes from the component's own assembly, whereas
            // Silverlight's LoadComponent loads it from the assembly the URI names.
            Build(component, Read(component.GetType().Assembly, path.Substring(path.IndexOf("component/") + 10)), component);
        }

        internal static DependencyObject Build(XElement element)
        {
            var o = Activator.CreateInstance(TypeOf(element.Name));
            Build(o, element, o);
            return (DependencyObject)o;
        }

        static Type TypeOf(XName name)
        {
            var clr = Regex.Match(name.NamespaceName, "^clr-namespace:([^;]+)(;assembly=(.+))?");
            var names = clr.Success ? [$"{clr.Groups[1]}.{name.LocalName}, {(clr.Groups[3].Success ? clr.Groups[3].Value : "Microsoft.Phone")}"]
                : Defaults.Select(ns => $"{ns}.{name.LocalName}, Microsoft.Phone");
            return names.Select(n => Type.GetType(n)).FirstOrDefault(t => t != null) ?? throw new InvalidOperationException("Unknown element " + name);
        }

        static void Build(object o, XElement element, object root)
        {
            foreach (var a in element.Attributes())
            {
                if (a.Name == X + "Name" && root is FrameworkElement scope) scope.Names[a.Value] = o;
                if (a.IsNamespaceDeclaration || a.Name.Namespace != XNamespace.None) continue;
                var ev = o.GetType().GetEvent(a.Name.LocalName);
                var p = o.GetType().GetProperty(a.Name.LocalName);
                var binding = Regex.Match(a.Value, @"^\{Binding\s+([\w.]+)\s*(,\s*Mode=(\w+))?\s*\}$");
                if (ev != null) ev.AddEventHandler(o, Delegate.CreateDelegate(ev.EventHandlerType, root, a.Value));
                else if (p == null) continue;
                else if (binding.Success) ((FrameworkElement)o).Bindings.Add((p, binding.Groups[1].Value, binding.Groups[3].Value == "TwoWay"));
                else p.SetValue(o, Convert(a.Value, p.PropertyType));
            }
            foreach (var c in element.Elements())
            {
                int dot = c.Name.LocalName.IndexOf('.');
                if (dot > 0) Fill(o, o.GetType().GetProperty(c.Name.LocalName.Substring(dot + 1)), c.Elements(), root);
                else Fill(o, new[] { "Children", "Items", "Buttons", "Content" }.Select(o.GetType().GetProperty).First(p => p != null), [c], root);
            }
        }

        static void Fill(object o, PropertyInfo property, IEnumerable<XElement> children, object root)
        {
            foreach (var c in children)
            {
                object v = c.Name.LocalName == "DataTemplate" ? new DataTemplate { Xaml = c.Elements().Single() } : Activator.CreateInstance(TypeOf(c.Name));
                if (v is FrameworkElement kid && o is FrameworkElement parent) { kid.Parent = parent; parent.Kids.Add(kid); }
                if (v is not DataTemplate) Build(v, c, root);
                var current = property.GetValue(o);
                if (current is IList list) list.Add(v);
                else if (current is IDictionary dictionary) dictionary.Add((string)c.Attribute(X + "Key") ?? (string)c.Attribute(X + "Name"), v);
                else property.SetValue(o, v);
            }
        }

        internal static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            if (value is not string text) return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(Uri)) return new Uri(text, UriKind.RelativeOrAbsolute);
            if (type != typeof(Thickness)) return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            var n = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            // Only one or four comma-separated numbers are read as a Thickness here; two numbers
            // give every side the first value in this stub, while Silverlight reads two values as
            // left and right, then top and bottom.
            return n.Length == 4 ? new Thickness(n[0], n[1], n[2], n[3]) : new Thickness(n[0], n[0], n[0], n[0]);
        }
    }
}
