/*
 * Shows stored images full-screen in a three-item panorama used as a rotating buffer: the selected
 * item holds the current image and the other two hold the next and previous. Each selection change
 * moves the index by one with wrap-around, resets all zoom transforms, and 400 ms later reloads
 * the item now ahead or behind; IsBusy marks that pending reload so a quick second swipe loads its
 * own item directly. Pinch zooms and drag pans only the selected item, double-tap resets it, and
 * the panorama ignores touches while zoomed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Phone.Controls;

namespace PicSearch
{
	public partial class PanoramaSlideShow : PhoneApplicationPage
	{
		/// <summary>
		/// Taken from the app object; when the start path is not in the list, IndexOf gives -1,
		/// which leads to the first and last files as neighbours.
		/// </summary>
		private List<string> FileNames;
		private int CurrentPivotItemIndex;
		private int CurrentImageIndex;
		private string CurrentImagePath;
		private int CurrentImageWidth;
		/// <summary>
		/// Transforms[i] and Images[i] belong to panorama item i.
		/// </summary>
		private CompositeTransform[] Transforms;
		private DispatcherTimer Timer;
		private bool IsBusy;
		private IsolatedStorageFile Store = IsolatedStorageFile.GetUserStoreForApplication();
		private App APP = Application.Current as App;
		private Image[] Images = new Image[0];

		public PanoramaSlideShow()
		{
			InitializeComponent();
			FileNames = APP.FileNames;
			CurrentImageIndex = FileNames.IndexOf(APP.CurrentImgPath);
			Images = new Image[] { Image1, Image2, Image3 };
			Transforms = new CompositeTransform[] { transform1, transform2, transform3 };
			Loaded += new RoutedEventHandler(SlideShow_Loaded);
			Unloaded += new RoutedEventHandler(PanoramaSlideShow_Unloaded);
		}

		private void PanoramaSlideShow_Unloaded(object sender, RoutedEventArgs e)
		{
			if (Timer != null)
			{
				Timer.Stop();
				Timer = null;
			}
		}

		private void SlideShow_Loaded(object sender, RoutedEventArgs e)
		{
			// The start image goes into item 0, matching CurrentPivotItemIndex starting at 0.
			string path = CurrentImagePath = APP.CurrentImgPath;

			if (Store.FileExists(path))
				SetPhoto(path, Image1);

			SetPrevAndNextPhoto();
		}

		private void Panorama_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			int selected = Panorama1.SelectedIndex;
			bool isNext = false;

			for (int index = 0; index < Transforms.Length; index++)
			{
				if (Transforms[index].ScaleX != 1d)
				{
					Transforms[index].ScaleX = 1d;
					Transforms[index].ScaleY = 1d;
				}

				if (Transforms[index].TranslateX != 0d)
				{
					Transforms[index].TranslateX = 0d;
					Transforms[index].TranslateY = 0d;
				}
			}

			// Forward is a step of +1 or a wrap from item 2 to 0 (-2); every other change counts
			// as backward.
			if (selected - CurrentPivotItemIndex == 1 || selected - CurrentPivotItemIndex == -2)
			{
				CurrentImageIndex = (CurrentImageIndex + 1) % FileNames.Count;
				isNext = true;
			}
			else if (CurrentImageIndex > 0)
			{
				CurrentImageIndex--;
			}
			else
			{
				CurrentImageIndex = FileNames.Count - 1;
			}

			CurrentPivotItemIndex = selected;
			CurrentImagePath = FileNames[CurrentImageIndex];

			// The previous swipe's reload is still pending, so the newly selected item may hold a
			// stale image and is loaded now.
			if (IsBusy)
			{
				if (Timer != null)
					Timer.Stop();

				SetPhoto(FileNames[CurrentImageIndex], Images[selected]);
			}

			Timer = new DispatcherTimer();
			Timer.Interval = new TimeSpan(0, 0, 0, 0, 400);
			Timer.Tick += (se, ev) =>
			{
				if (isNext)
					SetNextPhoto();
				else
					SetPrevPhoto();

				Timer.Stop();
				IsBusy = false;
			};
			Timer.Start();
			IsBusy = true;
		}

		private void SetPrevPhoto()
		{
			int pivot = CurrentPivotItemIndex;
			// The previous image goes into item (pivot + 2) % 3, one step back; from item 0 that
			// is item 2.
			SetPhoto(FileNames[CurrentImageIndex > 0 ? CurrentImageIndex - 1 : FileNames.Count - 1], Images[(pivot + 2) % 3]);
		}

		private void SetNextPhoto()
		{
			int pivot = CurrentPivotItemIndex;
			SetPhoto(FileNames[(CurrentImageIndex + 1) % FileNames.Count], Images[(pivot + 1) % 3]);
		}

		private void SetPrevAndNextPhoto()
		{
			int pivot = CurrentPivotItemIndex;
			SetPhoto(FileNames[(CurrentImageIndex + 1) % FileNames.Count], Images[(pivot + 1) % 3]);
			SetPhoto(FileNames[CurrentImageIndex > 0 ? CurrentImageIndex - 1 : FileNames.Count - 1], Images[(pivot + 2) % 3]);
		}

		private void SetPhoto(string path, Image image)
		{
			using (IsolatedStorageFileStream stream = Store.OpenFile(path, FileMode.Open, FileAccess.Read))
			{
				BitmapImage bitmap = new BitmapImage();
				bitmap.SetSource(stream);
				// Shown at twice the pixel width, capped at 480: 100 pixels shows as 200, 300
				// pixels as 480.
				image.Width = bitmap.PixelWidth > 240 ? 480 : bitmap.PixelWidth * 2;
				image.Source = bitmap;

				if (path == CurrentImagePath)
					CurrentImageWidth = bitmap.PixelWidth;
			}
		}

		private void LayoutRoot_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
		{
			int selected = Panorama1.SelectedIndex;
			CompositeTransform transform = Transforms[selected];

			// While zoomed the panorama stops hit testing so gestures zoom or pan instead of
			// swiping; MouseLeftButtonUp turns it back on.
			if (transform.ScaleX != 1d)
			{
				Panorama1.IsHitTestVisible = false;
				return;
			}

			Panorama1.IsHitTestVisible = true;
		}

		private void LayoutRoot_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
		{
			int selected = Panorama1.SelectedIndex;
			double scale = e.DeltaManipulation.Scale.X;
			CompositeTransform transform = Transforms[selected];

			// Each step's scale is applied only inside 0.3 to 3; the total zoom has no bound.
			if (scale > 0.3 && scale < 3d)
			{
				transform.ScaleX *= scale;
				transform.ScaleY *= scale;
			}
		}

		private void LayoutRoot_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
		{
		}

		private void GestureListener_DragDelta(object sender, DragDeltaGestureEventArgs e)
		{
			int selected = Panorama1.SelectedIndex;
			CompositeTransform transform = Transforms[selected];

			// Panning applies only while the image is zoomed.
			if (transform.ScaleY != 1d)
			{
				transform.TranslateX += e.HorizontalChange;
				transform.TranslateY += e.VerticalChange;
			}
		}

		private void LayoutRoot_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			int selected = Panorama1.SelectedIndex;
			CompositeTransform transform = Transforms[selected];
			transform.ScaleX = 1d;
			transform.ScaleY = 1d;
			transform.TranslateX = 0d;
			transform.TranslateY = 0d;
		}

		private void LayoutRoot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			Panorama1.IsHitTestVisible = true;
		}
	}
}
