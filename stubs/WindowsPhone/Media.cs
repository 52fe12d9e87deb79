// Stand-in for Silverlight's System.Windows.Media and its imaging, and for XNA's MediaLibrary: pictures decoded and encoded with SkiaSharp.
using System;
using System.IO;
using SkiaSharp;
using System.Windows.Threading;

namespace System.Windows.Media
{
	public enum Stretch { None, Fill, Uniform, UniformToFill }
	public abstract class Brush { }
	public abstract class ImageSource { }
	public abstract class Transform { }

	public class ImageBrush : Brush
	{
		public ImageSource ImageSource { get; set; }
		public Stretch Stretch { get; set; }
	}

	public class CompositeTransform : Transform
	{
		public double ScaleX { get; set; } = 1d;
		public double ScaleY { get; set; } = 1d;
		public double TranslateX { get; set; }
		public double TranslateY { get; set; }
	}
}

namespace System.Windows.Media.Imaging
{
	public abstract class BitmapSource : ImageSource
	{
		internal SKBitmap Pixels;
		public int PixelWidth => Pixels?.Width ?? 0;
		public int PixelHeight => Pixels?.Height ?? 0;

		/// <summary>Decodes the picture; a stream that holds none throws, as on the phone.</summary>
		public void SetSource(Stream streamSource)
		{
			var copy = new MemoryStream();
			streamSource.CopyTo(copy);
			copy.Position = 0;
			Pixels = SKBitmap.Decode(copy) ?? throw new Exception("The picture could not be decoded.");
			Loaded();
		}

		internal virtual void Loaded() => Dispatcher.Dirty = true;
	}

	/// <summary>A relative UriSource is read from the app's folder; an absolute one is only recorded.</summary>
	public class BitmapImage : BitmapSource
	{
		private Uri uri;
		public BitmapImage() { }
		public BitmapImage(Uri uriSource) { UriSource = uriSource; }

		public Uri UriSource
		{
			get => uri;
			set
			{
				Pixels = null;
				if (!value.IsAbsoluteUri)
					using (var file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, value.OriginalString.TrimStart('/'))))
						SetSource(file);
				uri = value;
				Dispatcher.Dirty = true;
			}
		}

		internal override void Loaded() { uri = null; base.Loaded(); }
		public override string ToString() => (uri != null ? uri + " " : "") + (Pixels != null ? PixelWidth + "x" + PixelHeight : "");
	}

	public class WriteableBitmap : BitmapSource
	{
		public WriteableBitmap(BitmapSource source) { Pixels = source.Pixels.Copy(); }

		/// <summary>Takes the picture that an Image shows.</summary>
		public WriteableBitmap(UIElement element, Transform transform)
			: this((BitmapSource)((Controls.Image)element).Source) { }

		/// <summary>Scales to the size given and encodes a JPEG at the quality given.</summary>
		public void SaveJpeg(Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
		{
			using var scaled = Pixels.Resize(new SKImageInfo(targetWidth, targetHeight), SKSamplingOptions.Default)
				?? throw new ArgumentException("The size " + targetWidth + "x" + targetHeight + " can't be encoded.");
			using var image = SKImage.FromBitmap(scaled);
			image.Encode(SKEncodedImageFormat.Jpeg, quality).SaveTo(targetStream);
		}
	}
}

namespace Microsoft.Xna.Framework.Media
{
	/// <summary>The phone's picture library: the "Saved Pictures" folder under the user's Pictures folder.</summary>
	public class MediaLibrary
	{
		public void SavePicture(string name, Stream source)
		{
			string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.Create), "Saved Pictures");
			Directory.CreateDirectory(folder);
			using var file = File.Create(Path.Combine(folder, name));
			source.CopyTo(file);
		}
	}
}
