// Stand-in for Silverlight's System.Windows: the application, the element base classes and the message box.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
	public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
	public class RoutedEventArgs : EventArgs { }
	public enum Visibility { Visible, Collapsed }
	public enum MessageBoxButton { OK, OKCancel }
	public enum MessageBoxResult { None, OK, Cancel }
	public struct Point { public double X, Y; public Point(double x, double y) { X = x; Y = y; } }

	public struct Thickness
	{
		public double Left, Top, Right, Bottom;
		public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
	}

	public class ApplicationUnhandledExceptionEventArgs : EventArgs
	{
		public Exception ExceptionObject { get; internal set; }
		public bool Handled { get; set; }
	}

	public class SilverlightHost { public Settings Settings { get; } = new Settings(); }
	public class Settings { public bool EnableFrameRateCounter { get; set; } }

	public class Application
	{
		public static Application Current { get; private set; }
		public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
		public UIElement RootVisual { get; set; }
		public SilverlightHost Host { get; } = new SilverlightHost();
		public IList ApplicationLifetimeObjects { get; } = new List<object>();

		public Application() { Current = this; }

		/// <summary>Builds the XAML embedded at "/Assembly;component/Name.xaml" onto the given object.</summary>
		public static void LoadComponent(object component, Uri resourceLocator)
		{
			// The assembly named in the URI is ignored: the resource is looked up in the
			// component's own assembly under the text after "component/", while Silverlight
			// resolves the named assembly.
			string name = resourceLocator.OriginalString.Split("component/").Last();
			using var stream = component.GetType().Assembly.GetManifestResourceStream(name);
			new XamlLoader(component, null).Fill(component, Xml.Linq.XElement.Load(stream));
		}

		internal bool RaiseUnhandled(Exception ex)
		{
			var e = new ApplicationUnhandledExceptionEventArgs { ExceptionObject = ex };
			UnhandledException?.Invoke(this, e);
			return e.Handled;
		}
	}

	public static class MessageBox
	{
		/// <summary>The host shows the box and, for OK / Cancel, gives the user's answer.</summary>
		internal static Func<string, string, MessageBoxButton, MessageBoxResult> Host = (text, caption, button) => MessageBoxResult.OK;

		/// <summary>
		/// Unless a host replaces Host, both overloads return OK at once, even for OKCancel, where
		/// Silverlight shows a modal box and waits for the user.
		/// </summary>
		public static MessageBoxResult Show(string messageBoxText) => Host(messageBoxText, "", MessageBoxButton.OK);
		public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button) => Host(messageBoxText, caption, button);
	}

	public class DataTemplate
	{
		internal Func<object, UIElement> Build;
	}

	/// <summary>Events are kept by name, so the XAML loader and the host can wire and raise any of them.</summary>
	public abstract class UIElement
	{
		private Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
		private Visibility visibility;
		internal FrameworkElement Parent;
		internal object ContextMenu, GestureListener;

		public double Opacity { get; set; } = 1d;
		public Visibility Visibility { get => visibility; set => Set(ref visibility, value); }
		public bool IsHitTestVisible { get; set; } = true;
		public Transform RenderTransform { get; set; }

		public event EventHandler<Input.GestureEventArgs> Tap { add => On("Tap", value); remove => Off("Tap", value); }
		public event EventHandler<Input.GestureEventArgs> DoubleTap { add => On("DoubleTap", value); remove => Off("DoubleTap", value); }
		public event Input.MouseButtonEventHandler MouseLeftButtonDown { add => On("MouseLeftButtonDown", value); remove => Off("MouseLeftButtonDown", value); }
		public event Input.MouseButtonEventHandler MouseLeftButtonUp { add => On("MouseLeftButtonUp", value); remove => Off("MouseLeftButtonUp", value); }
		public event EventHandler<Input.ManipulationStartedEventArgs> ManipulationStarted { add => On("ManipulationStarted", value); remove => Off("ManipulationStarted", value); }
		public event EventHandler<Input.ManipulationDeltaEventArgs> ManipulationDelta { add => On("ManipulationDelta", value); remove => Off("ManipulationDelta", value); }
		public event EventHandler<Input.ManipulationCompletedEventArgs> ManipulationCompleted { add => On("ManipulationCompleted", value); remove => Off("ManipulationCompleted", value); }
		public event Input.KeyEventHandler KeyDown { add => On("KeyDown", value); remove => Off("KeyDown", value); }

		protected void On(string name, Delegate d) => handlers[name] = Delegate.Combine(handlers.GetValueOrDefault(name), d);
		protected void Off(string name, Delegate d) => handlers[name] = Delegate.Remove(handlers.GetValueOrDefault(name), d);

		internal bool Raise(string name, object e)
		{
			Delegate d = handlers.GetValueOrDefault(name);
			if (d == null) return false;
			try { d.DynamicInvoke(this, e); }
			catch (TargetInvocationException ex) { ExceptionDispatchInfo.Throw(ex.InnerException); }
			return true;
		}

		/// <summary>Raises a routed event on this element and then on each ancestor.</summary>
		internal void Bubble(string name, object e)
		{
			for (UIElement el = this; el != null; el = el.Parent) el.Raise(name, e);
		}

		protected static void Set<T>(ref T field, T value)
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return;
			field = value;
			Dispatcher.Dirty = true;
		}
	}

	public class FrameworkElement : UIElement
	{
		private double width = double.NaN, height = double.NaN;
		private Thickness margin;
		internal Dictionary<string, object> Names;

		public string Name { get; set; }
		public object Tag { get; set; }
		public double Width { get => width; set => Set(ref width, value); }
		public double Height { get => height; set => Set(ref height, value); }
		public Thickness Margin { get => margin; set => Set(ref margin, value); }
		public double ActualWidth { get; internal set; }
		public double ActualHeight { get; internal set; }
		public Dictionary<object, object> Resources { get; } = new Dictionary<object, object>();

		public event RoutedEventHandler Loaded { add => On("Loaded", value); remove => Off("Loaded", value); }
		public event RoutedEventHandler Unloaded { add => On("Unloaded", value); remove => Off("Unloaded", value); }
		public event EventHandler LayoutUpdated { add => On("LayoutUpdated", value); remove => Off("LayoutUpdated", value); }

		/// <summary>
		/// Only the root that a XamlLoader filled with no data item has Names; any other element
		/// gives null, while Silverlight searches the namescope the element belongs to.
		/// </summary>
		public object FindName(string name) => Names?.GetValueOrDefault(name);

		public void UpdateLayout() => (Application.Current?.RootVisual as FrameworkElement)?.Measure();

		internal virtual IEnumerable<FrameworkElement> Kids => Enumerable.Empty<FrameworkElement>();

		/// <summary>All elements of this tree, this one first, in document order.</summary>
		internal IEnumerable<FrameworkElement> Tree => new[] { this }.Concat(Kids.SelectMany(k => k.Tree));

		/// <summary>Raises the event on every element of this tree that has handlers for it.</summary>
		internal void RaiseTree(string name, object e)
		{
			foreach (FrameworkElement el in Tree.ToList()) el.Raise(name, e);
		}

		/// <summary>Lays the tree out with no pixels: only heights, and an Image's width.</summary>
		internal double Measure()
		{
			if (Visibility == Visibility.Collapsed) return ActualHeight = 0;
			double h = MeasureContent();
			ActualHeight = double.IsNaN(Height) ? h : Height;
			// ActualWidth changes only when Width is set and otherwise keeps its last value, 0 at
			// first, where Silverlight reports the arranged width.
			if (!double.IsNaN(Width)) ActualWidth = Width;
			return ActualHeight;
		}

		/// <summary>Children stacked; a horizontal StackPanel is as high as its tallest child.</summary>
		internal virtual double MeasureContent()
		{
			bool across = this is StackPanel panel && panel.Orientation == Orientation.Horizontal;
			double h = 0;
			foreach (FrameworkElement kid in Kids)
			{
				double kh = kid.Measure() + kid.Margin.Top + kid.Margin.Bottom;
				h = across ? Math.Max(h, kh) : h + kh;
			}
			return h;
		}
	}

	/// <summary>A child list that sets each child's parent and asks for a new layout when it changes.</summary>
	public class ElementCollection : Collection<UIElement>
	{
		private readonly FrameworkElement owner;
		internal ElementCollection(FrameworkElement owner) { this.owner = owner; }
		/// <summary>
		/// A child that already has a parent is taken over without a check, where Silverlight
		/// throws; removed children keep their Parent.
		/// </summary>
		protected override void InsertItem(int index, UIElement item) { item.Parent = owner; base.InsertItem(index, item); Dispatcher.Dirty = true; }
		protected override void RemoveItem(int index) { base.RemoveItem(index); Dispatcher.Dirty = true; }
		protected override void ClearItems() { base.ClearItems(); Dispatcher.Dirty = true; }
	}
}

namespace System.Windows.Documents { internal class Stand_in { } }
namespace System.Windows.Media.Animation { internal class Stand_in { } }
namespace Microsoft.Phone.Info { internal class Stand_in { } }
