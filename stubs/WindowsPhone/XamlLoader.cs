// Stand-in for Silverlight's XAML parser: builds a page's elements by reflection.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace System.Windows
{
	internal class XamlLoader
	{
		internal static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
		private static readonly string[] Presentation = { "System.Windows.Controls", "System.Windows.Media", "System.Windows" };
		private readonly object root;
		private readonly object data;
		private readonly Dictionary<string, object> names = new Dictionary<string, object>();
		private readonly Dictionary<object, object> resources;

		/// <param name="data">The item that {Binding} paths are read from, inside a DataTemplate.</param>
		internal XamlLoader(object root, object data, Dictionary<object, object> resources = null)
		{
			this.root = root;
			this.data = data;
			this.resources = resources ?? (root as FrameworkElement)?.Resources ?? new Dictionary<object, object>();
			if (data == null && root is FrameworkElement page) page.Names = names;
		}

		private static Type TypeOf(XName name)
		{
			string ns = name.NamespaceName;
			IEnumerable<string> spaces = ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0] } : Presentation;
			return spaces.Select(s => typeof(XamlLoader).Assembly.GetType(s + "." + name.LocalName)).FirstOrDefault(t => t != null);
		}

		private object Create(XElement e)
		{
			Type type = TypeOf(e.Name);
			if (type == typeof(DataTemplate))
			{
				XElement content = e.Elements().First();
				return new DataTemplate { Build = item => (UIElement)new XamlLoader(root, item, resources).Create(content) };
			}
			// An element whose type is not found gives null and is skipped by Fill, where
			// Silverlight's parser throws.
			if (type == null) return null;
			object obj = Activator.CreateInstance(type);
			Fill(obj, e);
			return obj;
		}

		internal void Fill(object obj, XElement e)
		{
			Type type = obj.GetType();
			// Attributes that match no event or writable property, or whose text does not convert,
			// are dropped without error, where Silverlight rejects them.
			foreach (XAttribute a in e.Attributes().Where(a => !a.IsNamespaceDeclaration))
			{
				string name = a.Name.LocalName;
				if (a.Name == X + "Name")
				{
					names[a.Value] = obj;
					if (obj is FrameworkElement el) el.Name = a.Value;
				}
				else if (name.Contains('.'))
					Attach(e, a.Name, obj, a.Value);
				else if (type.GetEvent(name) is EventInfo ev)
					ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, root, a.Value));
				else if (a.Name.Namespace == XNamespace.None && type.GetProperty(name) is PropertyInfo p && p.CanWrite && Value(a.Value, p.PropertyType, out object v))
					p.SetValue(obj, v);
			}
			foreach (XElement child in e.Elements())
			{
				string name = child.Name.LocalName;
				if (name.Contains('.'))
				{
					List<XElement> items = child.Elements().ToList();
					PropertyInfo p = type.GetProperty(name.Split('.')[1]);
					object current = p?.GetValue(obj);
					if (current is IDictionary dictionary)
						items.ForEach(i => dictionary[(string)i.Attribute(X + "Key")] = resources[(string)i.Attribute(X + "Key")] = Create(i));
					else if (current is IList list && !p.CanWrite)
						items.ForEach(i => list.Add(Create(i)));
					else if (p != null)
						p.SetValue(obj, Create(items[0]));
					else
						Attach(e, child.Name, obj, Create(items[0]));
					continue;
				}
				object value = Create(child);
				if (value == null) continue;
				if (ContentOf(obj) is PropertyInfo content)
				{
					if (content.GetValue(obj) is IList list && !content.CanWrite) list.Add(value);
					else content.SetValue(obj, value);
				}
			}
		}

		private static PropertyInfo ContentOf(object obj) =>
			new[] { "Children", "Items", "Buttons", "Content", "Child" }.Select(n => obj.GetType().GetProperty(n)).FirstOrDefault(p => p != null);

		/// <summary>An attached property "Owner.Name", set through Owner.SetName; skipped when Owner has none.</summary>
		private void Attach(XElement e, XName attribute, object obj, object value)
		{
			string[] parts = attribute.LocalName.Split('.');
			XName owner = attribute.Namespace == XNamespace.None ? e.Name.Namespace + parts[0] : attribute.Namespace + parts[0];
			MethodInfo set = TypeOf(owner)?.GetMethod("Set" + parts[1]);
			if (set != null && (!(value is string text) || Value(text, set.GetParameters()[1].ParameterType, out value)))
				set.Invoke(null, new[] { obj, value });
		}

		/// <summary>Converts attribute text; {StaticResource} keys that are not found (the theme's) give no value.</summary>
		private bool Value(string text, Type type, out object value)
		{
			value = null;
			if (text.StartsWith("{StaticResource "))
				return resources.TryGetValue(text.Substring(16).TrimEnd('}'), out value);
			// A binding is read once when the element is built and never updates, unlike
			// Silverlight; only a property name with an optional [index] is understood.
			if (text.StartsWith("{Binding "))
			{
				string[] path = text.Substring(9).TrimEnd('}').Split('[', ']');
				value = data?.GetType().GetProperty(path[0])?.GetValue(data);
				if (path.Length > 1 && value is IList list)
				{
					int index = int.Parse(path[1]);
					value = index < list.Count ? list[index] : null;
				}
				return true;
			}
			if (type == typeof(string) || type == typeof(object)) value = text;
			else if (type.IsEnum) value = Enum.Parse(type, text);
			else if (type == typeof(bool)) value = bool.Parse(text);
			else if (type == typeof(double)) value = double.Parse(text, CultureInfo.InvariantCulture);
			else if (type == typeof(Uri)) value = new Uri(text, UriKind.RelativeOrAbsolute);
			else if (type == typeof(Media.ImageSource)) value = new BitmapImage(new Uri(text, UriKind.RelativeOrAbsolute));
			else if (type == typeof(Thickness))
			{
				double[] n = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
				value = n.Length == 4 ? new Thickness(n[0], n[1], n[2], n[3]) : new Thickness(n[0], n[0], n[0], n[0]);
			}
			return value != null;
		}
	}
}
