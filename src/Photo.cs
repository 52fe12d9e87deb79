/*
 * Data holder pairing a list of image sources with a list of path strings, with an index and a
 * column count defaulting to four.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace PicSearch
{
	public class Photo
	{
		public int ColumnNum { get; set; }

		public int Index { get; set; }

		public List<ImageSource> Images { get; set; }

		public List<string> ImagePaths { get; set; }

		public Photo()
		{
			ColumnNum = 4;
			Images = new List<ImageSource>();
			ImagePaths = new List<string>();
		}
	}
}
