// Stand-in for Microsoft.Phone and the Windows Phone toolkit: the frame and its pages, pivot, panorama, gestures, menus, tray and app bar.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
	public class PhoneApplicationPage : ContentControl
	{
		internal ProgressIndicator Progress;
		public NavigationService NavigationService { get; internal set; }
		public ApplicationBar ApplicationBar { get; set; }
		protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
		protected internal virtual void OnNavigatedFrom(NavigationEventArgs e) { }
		protected internal virtual void OnBackKeyPress(CancelEventArgs e) { }
	}

	/// <summary>Builds the page whose XAML is at the address given; left pages stay on the back stack.</summary>
	public class PhoneApplicationFrame : ContentControl
	{
		private readonly Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage>();
		internal static PhoneApplicationFrame Current;
		public PhoneApplicationFrame() { Current = this; }
		public event EventHandler<NavigationEventArgs> Navigated;
		public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

		public bool Navigate(Uri source)
		{
			Dispatcher.Post(() => Open(source));
			return true;
		}

		private void Open(Uri source)
		{
			PhoneApplicationPage page;
			try
			{
				Assembly app = Application.Current.GetType().Assembly;
				using var xaml = app.GetManifestResourceStream(source.OriginalString.TrimStart('/')) ?? throw new InvalidOperationException("No page at " + source);
				page = (PhoneApplicationPage)Activator.CreateInstance(app.GetType((string)XElement.Load(xaml).Attribute(XamlLoader.X + "Class")));
			}
			catch (Exception ex)
			{
				var e = new NavigationFailedEventArgs { Uri = source, Exception = ex is TargetInvocationException ? ex.InnerException : ex };
				NavigationFailed?.Invoke(this, e);
				if (!e.Handled) ExceptionDispatchInfo.Throw(e.Exception);
				return;
			}
			if (Content is PhoneApplicationPage old)
			{
				Leave(old, source);
				backStack.Push(old);
			}
			Enter(page, source);
		}

		private static void Leave(PhoneApplicationPage page, Uri uri)
		{
			page.OnNavigatedFrom(new NavigationEventArgs { Uri = uri });
			page.RaiseTree("Unloaded", new RoutedEventArgs());
		}

		private void Enter(PhoneApplicationPage page, Uri uri)
		{
			page.NavigationService = new NavigationService(this);
			Content = page;
			var e = new NavigationEventArgs { Uri = uri };
			Navigated?.Invoke(this, e);
			page.OnNavigatedTo(e);
			page.RaiseTree("Loaded", new RoutedEventArgs());
		}

		/// <summary>The Back key: the page may cancel it; on the first page the app closes (false).</summary>
		internal bool BackKey()
		{
			var page = (PhoneApplicationPage)Content;
			var e = new CancelEventArgs();
			page.OnBackKeyPress(e);
			if (e.Cancel) return true;
			if (backStack.Count == 0)
			{
				PhoneApplicationService.Current?.Raise("Closing");
				return false;
			}
			Leave(page, null);
			Enter(backStack.Pop(), null);
			return true;
		}
	}

	/// <summary>
	/// No page transitions are played here. The toolkit's TransitionFrame animates each navigation.
	/// </summary>
	public class TransitionFrame : PhoneApplicationFrame { }

	public class PivotItemEventArgs : EventArgs
	{
		public PivotItem Item { get; internal set; }
	}

	public class PivotItem : ContentControl { public object Header { get; set; } }
	public class PanoramaItem : ContentControl { public object Header { get; set; } }
	public class Panorama : ItemsControl { }

	/// <summary>Raises LoadedPivotItem for the first item when it loads, and Unloaded / Loaded when the selection moves.</summary>
	public class Pivot : ItemsControl
	{
		private bool loaded;

		public Pivot()
		{
			Loaded += (s, e) =>
			{
				if (!loaded) Raise("LoadedPivotItem", new PivotItemEventArgs { Item = (PivotItem)Items[SelectedIndex] });
				loaded = true;
			};
		}

		public event EventHandler<PivotItemEventArgs> LoadedPivotItem { add => On("LoadedPivotItem", value); remove => Off("LoadedPivotItem", value); }
		public event EventHandler<PivotItemEventArgs> UnloadedPivotItem { add => On("UnloadedPivotItem", value); remove => Off("UnloadedPivotItem", value); }

		internal override void Select(int index)
		{
			var old = (PivotItem)Items[SelectedIndex];
			base.Select(index);
			Raise("UnloadedPivotItem", new PivotItemEventArgs { Item = old });
			Raise("LoadedPivotItem", new PivotItemEventArgs { Item = (PivotItem)Items[index] });
		}
	}

	public class DragDeltaGestureEventArgs : EventArgs
	{
		public double HorizontalChange { get; internal set; }
		public double VerticalChange { get; internal set; }
	}

	public class GestureListener
	{
		public event EventHandler<DragDeltaGestureEventArgs> DragDelta;
		internal void RaiseDragDelta(DragDeltaGestureEventArgs e) => DragDelta?.Invoke(this, e);
	}

	public static class GestureService
	{
		public static void SetGestureListener(UIElement element, GestureListener value) => element.GestureListener = value;
	}

	public class ContextMenu { public IList Items { get; } = new List<MenuItem>(); }

	public static class ContextMenuService
	{
		public static void SetContextMenu(UIElement element, ContextMenu value) => element.ContextMenu = value;
	}

	public class MenuItem
	{
		public object Header { get; set; }
		public event RoutedEventHandler Click;
		internal void RaiseClick() => Click?.Invoke(this, new RoutedEventArgs());
	}
}

namespace Microsoft.Phone.Shell
{
	public enum IdleDetectionMode { Enabled, Disabled }
	public class LaunchingEventArgs : EventArgs { }
	public class ActivatedEventArgs : EventArgs { }
	public class DeactivatedEventArgs : EventArgs { }
	public class ClosingEventArgs : EventArgs { }

	public class PhoneApplicationService
	{
		public static PhoneApplicationService Current { get; private set; }
		public PhoneApplicationService() { Current = this; }
		public IdleDetectionMode UserIdleDetectionMode { get; set; }
		public event EventHandler<LaunchingEventArgs> Launching;
		public event EventHandler<ActivatedEventArgs> Activated;
		public event EventHandler<DeactivatedEventArgs> Deactivated;
		public event EventHandler<ClosingEventArgs> Closing;

		/// <summary>
		/// Activated and Deactivated are never raised, and any name other than Launching raises
		/// Closing. On the phone, those two come when the user leaves the app and returns to it.
		/// </summary>
		internal void Raise(string name)
		{
			if (name == "Launching") Launching?.Invoke(this, new LaunchingEventArgs());
			else Closing?.Invoke(this, new ClosingEventArgs());
		}
	}

	public static class SystemTray
	{
		/// <summary>
		/// Only a PhoneApplicationPage is accepted, and any other element fails the cast. The
		/// phone's SystemTray sets the indicator on any DependencyObject.
		/// </summary>
		public static void SetProgressIndicator(UIElement element, ProgressIndicator value) => ((Controls.PhoneApplicationPage)element).Progress = value;
	}

	public class ProgressIndicator
	{
		public bool IsIndeterminate { get; set; }
		public bool IsVisible { get; set; }
		public string Text { get; set; }
	}

	public class ApplicationBar
	{
		public bool IsVisible { get; set; }
		public bool IsMenuEnabled { get; set; }
		public IList Buttons { get; } = new List<ApplicationBarIconButton>();
	}

	public class ApplicationBarIconButton
	{
		public Uri IconUri { get; set; }
		public string Text { get; set; }
		public bool IsEnabled { get; set; } = true;
		public event EventHandler Click;
		/// <summary>
		/// Click is raised even when IsEnabled is false. On the phone, a disabled app bar button
		/// can't be pressed.
		/// </summary>
		internal void RaiseClick() => Click?.Invoke(this, EventArgs.Empty);
	}
}
