// Stand-in of Xamarin.Forms' XAML loader (Xamarin.Forms.Xaml): builds the element tree of an embedded .xaml at run
// time for the InitializeComponent() that the build step (stubs/Xamarin.Forms.Build) writes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions
    {
        Skip = 1,
        Compile = 2
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly | AttributeTargets.Module)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        /// <summary>
        /// The argument is ignored and the attribute keeps no value, unlike Xamarin.Forms, whose
        /// XamlCompilationAttribute stores the option in its XamlCompilationOptions property.
        /// </summary>
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
        }
    }

    public class XamlParseException : Exception
    {
        /// <summary>
        /// Only a message is carried here, with no line or position in the XAML, unlike
        /// Xamarin.Forms, whose XamlParseException can also take the IXmlLineInfo of the failing
        /// node and exposes it as XmlInfo.
        /// </summary>
        public XamlParseException(string message) : base(message)
        {
        }
    }

    public class XamlLoader
    {
        const string X = "http://schemas.microsoft.com/winfx/2009/xaml";
        const string Forms = "http://xamarin.com/schemas/2014/forms";
        const string ImplicitStyle = "{implicit}";

        readonly object _Root;
        readonly Dictionary<string, object> _Names = new Dictionary<string, object>();

        XamlLoader(object root)
        {
            _Root = root;
        }

        /// <summary>Fills root from the embedded resource; answers the elements by x:Name.</summary>
        public static Dictionary<string, object> Load(object root, string resourceName)
        {
            var assembly = root.GetType().Assembly;
            foreach (var reference in assembly.GetReferencedAssemblies())
            {
                Assembly.Load(reference);
            }
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                var loader = new XamlLoader(root);
                loader.Fill(root, XDocument.Load(stream).Root, new List<ResourceDictionary>());
                return loader._Names;
            }
        }

        object Create(XElement element, List<ResourceDictionary> scope)
        {
            if (element.Name.LocalName == "DataTemplate")
            {
                var content = element.Elements().Single();
                return new DataTemplate(() => Create(content, scope));
            }
            var type = FindType(element.Name);
            object value;
            var arguments = element.Element(XName.Get("Arguments", X));
            if (arguments != null)
            {
                value = Activator.CreateInstance(type, arguments.Elements().Select(a => Create(a, scope)).ToArray());
            }
            else if (!element.HasElements && element.Value.Trim() != "")
            {
                value = ConvertTo(element.Value.Trim(), type);
            }
            else
            {
                value = Activator.CreateInstance(type);
            }
            Fill(value, element, scope);
            return value;
        }

        void Fill(object target, XElement element, List<ResourceDictionary> scope)
        {
            if (element.Elements().Any(e => e.Name.LocalName.EndsWith(".Resources")))
            {
                scope = new List<ResourceDictionary>(scope) { (ResourceDictionary)target.GetType().GetProperty("Resources").GetValue(target) };
            }
            var name = element.Attribute(XName.Get("Name", X))?.Value;
            if (name != null)
            {
                _Names[name] = target;
                if (target is Element named)
                {
                    named.StyleId = name;
                }
            }
            if (target is VisualElement visual && element.Attribute("Style") == null
                && TryFind(scope, ImplicitStyle + target.GetType().Name, out var implicitStyle))
            {
                visual.Style = (Style)implicitStyle;
            }
            foreach (var attribute in element.Attributes().OrderBy(a => a.Name.LocalName != "Style"))
            {
                if (!attribute.IsNamespaceDeclaration && attribute.Name.Namespace == XNamespace.None)
                {
                    SetAttribute(target, attribute.Name.LocalName, attribute.Value, scope);
                }
            }
            foreach (var child in element.Elements().Where(e => e.Name.NamespaceName != X))
            {
                if (child.Name.LocalName.Contains('.'))
                {
                    SetPropertyElement(target, child, scope);
                }
                else if (target is ResourceDictionary dictionary)
                {
                    AddResource(dictionary, child, scope);
                }
                else
                {
                    ((BindableObject)target).AddChild(Create(child, scope));
                }
            }
        }

        void AddResource(ResourceDictionary dictionary, XElement element, List<ResourceDictionary> scope)
        {
            var value = Create(element, scope);
            dictionary[element.Attribute(XName.Get("Key", X))?.Value ?? ImplicitStyle + ((Style)value).TargetType] = value;
        }

        void SetPropertyElement(object target, XElement element, List<ResourceDictionary> scope)
        {
            var name = element.Name.LocalName.Substring(element.Name.LocalName.IndexOf('.') + 1);
            var existing = target.GetType().GetProperty(name)?.GetValue(target);
            var children = element.Elements().ToList();
            if (existing is ResourceDictionary dictionary)
            {
                if (children.Count == 1 && children[0].Name.LocalName == "ResourceDictionary")
                {
                    children = children[0].Elements().ToList();
                }
                children.ForEach(c => AddResource(dictionary, c, scope));
            }
            else if (existing is IList list)
            {
                children.ForEach(c => list.Add(Create(c, scope)));
            }
            else
            {
                var values = children.Select(c => Create(c, scope)).ToList();
                SetProperty(target, target.GetType().GetProperty(name) == null ? element.Name.LocalName : name,
                    values.Count == 1 ? values[0] : values);
            }
        }

        void SetAttribute(object target, string name, string text, List<ResourceDictionary> scope)
        {
            var eventInfo = target.GetType().GetEvent(name);
            if (eventInfo != null)
            {
                var handler = _Root.GetType().GetMethod(text, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new XamlParseException("No method " + text + " for event " + name);
                eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, _Root, handler));
                return;
            }
            SetProperty(target, name, text.StartsWith("{") ? MarkupExtension(text, scope) : text);
        }

        /// <summary>Sets a property, or keeps the value in the element's bag (attached properties, attributes no code reads).</summary>
        public static void SetProperty(object target, string name, object value)
        {
            var property = name.Contains('.') ? null : target.GetType().GetProperty(name);
            if (property?.SetMethod != null && !(value is Binding))
            {
                property.SetValue(target, ConvertTo(value, property.PropertyType));
            }
            else if (target is BindableObject bindable)
            {
                bindable.Values[name] = value;
            }
        }

        object MarkupExtension(string text, List<ResourceDictionary> scope)
        {
            text = text.Trim();
            text = text.Substring(1, text.Length - 2).Trim();
            int space = text.IndexOf(' ');
            var kind = space < 0 ? text : text.Substring(0, space);
            var rest = space < 0 ? "" : text.Substring(space + 1).Trim();
            switch (kind)
            {
                case "StaticResource":
                    if (!TryFind(scope, rest, out var resource))
                    {
                        throw new XamlParseException("StaticResource not found for key " + rest);
                    }
                    return resource;
                case "x:Reference":
                    // In this stub x:Reference gives a delegate that looks the name up in _Names
                    // when it is called, not the element. Xamarin.Forms' x:Reference resolves to
                    // the named element itself.
                    return (Func<object>)(() => _Names[rest]);
                case "Binding":
                    var binding = new Binding();
                    foreach (var part in SplitArguments(rest))
                    {
                        int equals = part.IndexOf('=');
                        if (equals < 0)
                        {
                            binding.Path = part;
                            continue;
                        }
                        var value = part.Substring(equals + 1).Trim();
                        SetProperty(binding, part.Substring(0, equals).Trim(), value.StartsWith("{") ? MarkupExtension(value, scope) : value);
                    }
                    return binding;
            }
            // Only StaticResource, x:Reference and Binding are recognised, and any other extension
            // throws here. Xamarin.Forms also handles extensions such as DynamicResource,
            // x:Static, x:Type and TemplateBinding.
            throw new XamlParseException("Unknown markup extension " + kind);
        }

        static IEnumerable<string> SplitArguments(string text)
        {
            int depth = 0, start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || (text[i] == ',' && depth == 0))
                {
                    if (text.Substring(start, i - start).Trim() != "")
                    {
                        yield return text.Substring(start, i - start).Trim();
                    }
                    start = i + 1;
                }
                else if (text[i] == '{')
                {
                    depth++;
                }
                else if (text[i] == '}')
                {
                    depth--;
                }
            }
        }

        /// <summary>{StaticResource}: the element's resources, the page's, then the Application's.</summary>
        static bool TryFind(List<ResourceDictionary> scope, string key, out object value)
        {
            foreach (var dictionary in Enumerable.Reverse(scope).Append(Application.Current?.Resources))
            {
                if (dictionary != null && dictionary.TryGetValue(key, out value))
                {
                    return true;
                }
            }
            value = null;
            return false;
        }

        static Type FindType(XName name)
        {
            var ns = name.NamespaceName == Forms ? "Xamarin.Forms"
                : name.NamespaceName.StartsWith("clr-namespace:") ? name.NamespaceName.Substring(14).Split(';')[0]
                : throw new XamlParseException("Unknown namespace " + name.NamespaceName);
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(ns + "." + name.LocalName)).FirstOrDefault(t => t != null)
                ?? throw new XamlParseException("Type " + ns + "." + name.LocalName + " not found");
        }

        public static object ConvertTo(object value, Type type)
        {
            if (value == null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(string))
            {
                return value.ToString();
            }
            if (value is string text)
            {
                if (type.IsEnum)
                {
                    return Enum.Parse(type, text);
                }
                var implicitOperator = type.GetMethod("op_Implicit", new[] { typeof(string) });
                if (implicitOperator != null)
                {
                    return implicitOperator.Invoke(null, new object[] { text });
                }
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
