// Stand-in for Silverlight's System.Windows.Controls: panels, text, pictures, scrolling and lists, laid out without pixels.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace System.Windows.Controls
{
	public enum Orientation { Vertical, Horizontal }

	public class SelectionChangedEventArgs : RoutedEventArgs { }

	public class Panel : FrameworkElement
	{
		public Panel() { Children = new ElementCollection(this); }
		public ElementCollection Children { get; }
		public Brush Background { get; set; }
		internal override IEnumerable<FrameworkElement> Kids => Children.OfType<FrameworkElement>();
	}

	public class StackPanel : Panel
	{
		private Orientation orientation;
		public Orientation Orientation { get => orientation; set => Set(ref orientation, value); }
	}

	public class Grid : Panel { }

	public class Image : FrameworkElement
	{
		private ImageSource source;
		public ImageSource Source { get => source; set => Set(ref source, value); }
		public Stretch Stretch { get; set; }

		/// <summary>Without a Width the picture's own width; the height follows the picture's shape.</summary>
		internal override double MeasureContent()
		{
			var bitmap = Source as BitmapSource;
			ActualWidth = double.IsNaN(Width) ? bitmap?.PixelWidth ?? 0 : Width;
			return bitmap == null || bitmap.PixelWidth == 0 ? 0 : bitmap.PixelHeight * ActualWidth / bitmap.PixelWidth;
		}
	}

	public class TextBlock : FrameworkElement
	{
		public string Text { get; set; } = "";
		/// <summary>
		/// Every TextBlock measures 30 high, whatever its text. In Silverlight, the height follows
		/// the font, the number of lines and the wrapping.
		/// </summary>
		internal override double MeasureContent() => 30;
	}

	public class Control : FrameworkElement
	{
		private bool enabled = true;
		internal static Control Focused;

		public Brush Background { get; set; }

		/// <summary>Disabling the focused control takes its focus.</summary>
		public bool IsEnabled
		{
			get => enabled;
			set { enabled = value; if (!value && Focused == this) Focus(null); }
		}

		public event RoutedEventHandler GotFocus { add => On("GotFocus", value); remove => Off("GotFocus", value); }
		public event RoutedEventHandler LostFocus { add => On("LostFocus", value); remove => Off("LostFocus", value); }

		/// <summary>
		/// Focus always succeeds here, even for a disabled control. Silverlight's Focus returns
		/// false when the control can't take focus.
		/// </summary>
		public bool Focus() { Focus(this); return true; }

		internal static void Focus(Control control)
		{
			if (Focused == control) return;
			Control old = Focused;
			Focused = control;
			old?.Raise("LostFocus", new RoutedEventArgs());
			control?.Raise("GotFocus", new RoutedEventArgs());
		}
	}

	public class TextBox : Control
	{
		private string text = "";
		public string Text { get => text; set { text = value ?? ""; SelectionLength = 0; } }
		public int SelectionLength { get; private set; }
		public void SelectAll() => SelectionLength = text.Length;
		internal override double MeasureContent() => 30;
	}

	public class ContentControl : Control
	{
		private object content;
		public object Content
		{
			get => content;
			set { if (value is UIElement el) el.Parent = this; Set(ref content, value); }
		}
		internal override IEnumerable<FrameworkElement> Kids => Content is FrameworkElement el ? new[] { el } : base.Kids;
	}

	/// <summary>The viewport is the screen less the system tray and app bar, unless a Height is set.</summary>
	public class ScrollViewer : ContentControl
	{
		private double offset;
		public double VerticalOffset => offset;
		public double ScrollableHeight { get; private set; }
		public void ScrollToVerticalOffset(double offset) => Set(ref this.offset, Math.Max(0, offset));

		internal override double MeasureContent()
		{
			double extent = base.MeasureContent();
			double viewport = double.IsNaN(Height) ? 800 - 32 - 72 : Height;
			ScrollableHeight = Math.Max(0, extent - viewport);
			offset = Math.Min(offset, ScrollableHeight);
			return viewport;
		}
	}

	public class ItemsControl : Control
	{
		private int selected;
		public ItemsControl() { Items = new ElementCollection(this); }
		public ElementCollection Items { get; }
		internal override IEnumerable<FrameworkElement> Kids => Items.OfType<FrameworkElement>();

		public int SelectedIndex { get => selected; set => Select(value); }
		public event SelectionChangedEventHandler SelectionChanged { add => On("SelectionChanged", value); remove => Off("SelectionChanged", value); }

		internal virtual void Select(int index)
		{
			if (index == selected) return;
			Set(ref selected, index);
			Raise("SelectionChanged", new SelectionChangedEventArgs());
		}
	}

	public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

	/// <summary>Makes a row from ItemTemplate for each item and follows an observable source's changes.</summary>
	public class ListBox : ItemsControl
	{
		private IEnumerable source;
		public DataTemplate ItemTemplate { get; set; }

		public IEnumerable ItemsSource
		{
			get => source;
			set
			{
				if (source is INotifyCollectionChanged old) old.CollectionChanged -= SourceChanged;
				source = value;
				if (source is INotifyCollectionChanged now) now.CollectionChanged += SourceChanged;
				SourceChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			}
		}

		private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				for (int i = 0; i < e.NewItems.Count; i++)
					Items.Insert(e.NewStartingIndex + i, ItemTemplate.Build(e.NewItems[i]));
				return;
			}
			// Any change other than Add, including a Remove, rebuilds every row from ItemTemplate,
			// so each row becomes a new element. Silverlight's ListBox updates only the rows that
			// changed.
			Items.Clear();
			foreach (object item in source ?? Array.Empty<object>())
				Items.Add(ItemTemplate.Build(item));
		}
	}
}
