// Stand-in for Silverlight's input events and navigation types.
namespace System.Windows.Input
{
	/// <summary>
	/// Only None and Enter exist here, so the shell's key command rejects every other key name that
	/// Silverlight defines.
	/// </summary>
	public enum Key { None, Enter }
	public delegate void KeyEventHandler(object sender, KeyEventArgs e);
	public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
	public class KeyEventArgs : RoutedEventArgs { public Key Key { get; internal set; } }
	public class MouseButtonEventArgs : RoutedEventArgs { }
	public class GestureEventArgs : RoutedEventArgs { }
	public class ManipulationStartedEventArgs : RoutedEventArgs { }
	public class ManipulationCompletedEventArgs : RoutedEventArgs { }
	public class ManipulationDelta { public Point Scale { get; internal set; } }
	public class ManipulationDeltaEventArgs : RoutedEventArgs { public ManipulationDelta DeltaManipulation { get; internal set; } }
}

namespace System.Windows.Navigation
{
	public class NavigationEventArgs : EventArgs { public Uri Uri { get; internal set; } }

	public class NavigationFailedEventArgs : EventArgs
	{
		public Uri Uri { get; internal set; }
		public Exception Exception { get; internal set; }
		public bool Handled { get; set; }
	}

	public class NavigationService
	{
		private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;
		internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame) { this.frame = frame; }
		public bool Navigate(Uri source) => frame.Navigate(source);
	}
}
