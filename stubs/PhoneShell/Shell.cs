// The host's part of the phone (a stand-in): boots App as the phone does, prints the screen and takes touches from typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PhoneShell
{
	public class Shell
	{
		private readonly TextReader input;
		private readonly TextWriter output;
		private bool closed;
		private ContextMenu menu;

		public Shell(TextReader input, TextWriter output)
		{
			this.input = input;
			this.output = output;
		}

		public static void Main() => new Shell(Console.In, Console.Out).Run();

		private static PhoneApplicationPage Page => PhoneApplicationFrame.Current?.Content as PhoneApplicationPage;

		/// <summary>Creates App, raises Launching and goes to the manifest's DefaultTask, then takes one command a line.</summary>
		public void Run()
		{
			Dispatcher.Begin();
			Dispatcher.Ended = ex => { output.WriteLine("app ended: " + ex.GetType().Name + ": " + ex.Message); closed = true; };
			MessageBox.Host = Box;
			string progress = null;
			Dispatcher.After = () =>
			{
				string now = Page?.Progress?.IsVisible == true ? Page.Progress.Text : null;
				if (now != null && now != progress) output.WriteLine("progress: " + now);
				progress = now;
			};
			Control.Focused = null;
			PhoneApplicationFrame.Current = null;
			Dispatcher.Run(() =>
			{
				Activator.CreateInstance(Assembly.Load("PicSearch").GetTypes().First(t => t.IsSubclassOf(typeof(Application))));
				PhoneApplicationService.Current.Raise("Launching");
				XElement task = XElement.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "WMAppManifest.xml")).Descendants("DefaultTask").First();
				PhoneApplicationFrame.Current.Navigate(new Uri("/" + (string)task.Attribute("NavigationPage"), UriKind.Relative));
			});
			Dispatcher.RunUntilQuiet();
			Print();
			string line;
			while (!closed && (line = input.ReadLine()) != null)
			{
				string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0) continue;
				output.WriteLine("> " + line);
				Dispatcher.Run(() =>
				{
					try { Do(words); }
					catch (ShellException ex) { output.WriteLine("! " + ex.Message); }
				});
				// On the phone a wait lets real time pass; here it only moves the Dispatcher's
				// clock forward, ticking each timer that falls due at once and without any real
				// delay.
				if (words[0] == "wait") Dispatcher.Wait(long.Parse(words[1]));
				Dispatcher.RunUntilQuiet();
				if (!closed) Print();
			}
			output.WriteLine("app closed");
			System.Threading.SynchronizationContext.SetSynchronizationContext(null);
		}

		private class ShellException : Exception
		{
			public ShellException(string message) : base(message) { }
		}

		private void Do(string[] w)
		{
			string last = w[w.Length - 1];
			switch (w[0])
			{
				case "show": case "wait": case "ok": case "cancel": break;
				case "tap":
					FrameworkElement tapped = Find(w);
					Control.Focus(tapped as TextBox);
					Touch(tapped, "MouseLeftButtonDown", "MouseLeftButtonUp", "Tap");
					break;
				case "doubletap": Touch(Find(w), "DoubleTap"); break;
				case "hold":
					FrameworkElement held = Find(w);
					Touch(held, "MouseLeftButtonDown");
					// A hold raises only MouseLeftButtonDown and no Hold gesture before opening
					// the nearest ContextMenu up the tree. On the phone, the toolkit's menu opens
					// on the Hold gesture, which the page's own handlers also get.
					menu = (ContextMenu)Up(held).Select(el => el.ContextMenu).FirstOrDefault(m => m != null) ?? throw new ShellException("no menu here");
					break;
				case "menu":
					MenuItem item = menu?.Items.OfType<MenuItem>().FirstOrDefault(i => (string)i.Header == Rest(w, 1)) ?? throw new ShellException("no menu item " + Rest(w, 1));
					menu = null;
					item.RaiseClick();
					break;
				case "text":
					var box = Find(w) as TextBox ?? throw new ShellException("not a TextBox");
					Control.Focus(box);
					// The whole text is set at once, with no key events. Typing on the phone
					// raises KeyDown for each key pressed.
					box.Text = Rest(w, box.Name == w[1] ? 2 : 3);
					break;
				case "key":
					Find(w).Bubble("KeyDown", new KeyEventArgs { Key = Enum.TryParse(last, out Key key) ? key : throw new ShellException("no key " + last) });
					break;
				case "back":
					if (!PhoneApplicationFrame.Current.BackKey()) closed = true;
					break;
				case "appbar":
					Page.ApplicationBar?.Buttons.OfType<ApplicationBarIconButton>().FirstOrDefault(b => b.Text == Rest(w, 1))?.RaiseClick();
					break;
				case "scroll":
					var viewer = Find(w) as ScrollViewer ?? throw new ShellException("not a ScrollViewer");
					viewer.ScrollToVerticalOffset(last == "end" ? viewer.ScrollableHeight : Number(last));
					break;
				case "pinch":
					FrameworkElement pinched = Find(w);
					Touch(pinched, "ManipulationStarted");
					// A pinch sends one ManipulationDelta carrying the whole scale. On the phone,
					// a pinch sends many small deltas while the fingers move.
					pinched.Bubble("ManipulationDelta", new ManipulationDeltaEventArgs { DeltaManipulation = new ManipulationDelta { Scale = new Point(Number(last), Number(last)) } });
					Touch(pinched, "ManipulationCompleted", "MouseLeftButtonUp");
					break;
				case "drag":
					FrameworkElement dragged = Find(w);
					double dx = Number(w[w.Length - 2]);
					Touch(dragged, "ManipulationStarted");
					((GestureListener)Up(dragged).Select(el => el.GestureListener).FirstOrDefault(g => g != null))
						?.RaiseDragDelta(new DragDeltaGestureEventArgs { HorizontalChange = dx, VerticalChange = Number(last) });
					var items = Page.Tree.OfType<ItemsControl>().FirstOrDefault(c => c is Panorama || c is Pivot);
					if (Math.Abs(dx) >= 100 && items != null && items.IsHitTestVisible)
						items.Select((items.SelectedIndex + (dx < 0 ? 1 : items.Items.Count - 1)) % items.Items.Count);
					Touch(dragged, "ManipulationCompleted", "MouseLeftButtonUp");
					break;
				default: throw new ShellException("unknown command " + w[0]);
			}
		}

		private static string Rest(string[] w, int from) => string.Join(" ", w.Skip(from));
		private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
		private static IEnumerable<UIElement> Up(UIElement el) { for (; el != null; el = el.Parent) yield return el; }

		private static void Touch(FrameworkElement el, params string[] events)
		{
			foreach (string name in events)
				el.Bubble(name, name switch
				{
					"Tap" or "DoubleTap" => new GestureEventArgs(),
					"ManipulationStarted" => new ManipulationStartedEventArgs(),
					"ManipulationCompleted" => new ManipulationCompletedEventArgs(),
					_ => new MouseButtonEventArgs(),
				});
		}

		/// <summary>An element by its x:Name, or "Type N", the Nth element of that type on the screen.</summary>
		private static FrameworkElement Find(string[] w)
		{
			if (Page?.FindName(w[1]) is FrameworkElement named) return named;
			int n = w.Length > 2 && int.TryParse(w[2], out int k) ? k : 1;
			return Screen(Page, 0).Select(s => s.el).Where(el => el.GetType().Name == w[1]).Skip(n - 1).FirstOrDefault()
				?? throw new ShellException("no " + w[1] + " " + n + " on the screen");
		}

		private static string Show(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

		/// <summary>The page's elements with what a person sees of each; a Pivot shows only its selected item.</summary>
		private static IEnumerable<(FrameworkElement el, string line)> Screen(FrameworkElement e, int depth)
		{
			var s = new StringBuilder(new string(' ', depth * 2) + e.GetType().Name);
			if (e.Name != null) s.Append(" #" + e.Name);
			if (e.Visibility == Visibility.Collapsed)
			{
				yield return (e, s + " collapsed");
				yield break;
			}
			if (e.Opacity != 1) s.Append(" opacity=" + Show(e.Opacity));
			if (!double.IsNaN(e.Width)) s.Append(" width=" + Show(e.Width));
			if (!e.IsHitTestVisible) s.Append(" not-hit-testable");
			if (e is TextBox box) s.Append(" \"" + box.Text + "\"" + (Control.Focused == box ? " focused" + (box.SelectionLength > 0 ? " selected" : "") : ""));
			if (e is TextBlock block) s.Append(" \"" + block.Text + "\"");
			if (e is Image image && image.Source != null) s.Append(" picture " + image.Source);
			if (e is ScrollViewer viewer) s.Append(" offset=" + Show(viewer.VerticalOffset) + " scrollable=" + Show(viewer.ScrollableHeight));
			if (e is Pivot || e is Panorama) s.Append(" selected=" + ((ItemsControl)e).SelectedIndex);
			if (e is PivotItem pivotItem) s.Append(" " + pivotItem.Header);
			if (e.Tag != null) s.Append(" tag=" + e.Tag);
			if (e.RenderTransform is CompositeTransform t && (t.ScaleX != 1 || t.ScaleY != 1 || t.TranslateX != 0 || t.TranslateY != 0))
				s.Append(" scale=" + Show(t.ScaleX) + "," + Show(t.ScaleY) + " translate=" + Show(t.TranslateX) + "," + Show(t.TranslateY));
			yield return (e, s.ToString());
			IEnumerable<FrameworkElement> kids = e is Pivot pivot ? new[] { (FrameworkElement)pivot.Items[pivot.SelectedIndex] } : e.Kids;
			foreach (FrameworkElement kid in kids)
				foreach (var line in Screen(kid, depth + 1))
					yield return line;
		}

		private void Print()
		{
			output.WriteLine("---- " + (Page?.GetType().Name ?? "(starting)"));
			if (PhoneApplicationFrame.Current?.Background is ImageBrush brush) output.WriteLine("background: " + brush.ImageSource);
			if (Page == null) return;
			if (Page.Progress?.IsVisible == true) output.WriteLine("progress: " + Page.Progress.Text);
			foreach (var line in Screen(Page, 0)) output.WriteLine(line.line);
			if (Page.ApplicationBar != null) output.WriteLine("appbar: " + string.Join(" | ", Page.ApplicationBar.Buttons.OfType<ApplicationBarIconButton>().Select(b => b.Text)));
			if (menu != null) output.WriteLine("menu: " + string.Join(" | ", menu.Items.OfType<MenuItem>().Select(i => i.Header)));
		}

		/// <summary>Shows a message box; for OK / Cancel the next line of input is the answer.</summary>
		private MessageBoxResult Box(string text, string caption, MessageBoxButton button)
		{
			output.WriteLine("[MessageBox] " + caption + ": " + text.Replace("\n", " / ") + (button == MessageBoxButton.OK ? " [ok]" : " [ok / cancel]"));
			// An OK-only box returns OK at once, without waiting for the user. On the phone,
			// MessageBox.Show blocks until the box is dismissed.
			if (button == MessageBoxButton.OK) return MessageBoxResult.OK;
			string answer = input.ReadLine();
			output.WriteLine("> " + answer);
			return answer?.Trim() == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
		}
	}
}
