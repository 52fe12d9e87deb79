/*
 * Searches a remote image service page by page and shows the thumbnails in rows of four, caching
 * each thumbnail as a JPEG in isolated storage so later searches reuse it. Enter in the search box
 * calls LoadPic, and LayoutUpdated asks for the next page once the list is scrolled to the bottom,
 * gated by IsBusy and IsMaxPage. LoadPic fetches a JSON list of thumbnail and full-size URLs, then
 * reads cached thumbnails or starts one tracked WebClient per missing one. Tapping a thumbnail
 * hands the shown URI lists to the app object and opens the viewer page, and a ten-second timer
 * redraws the background.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CodeTitans.JSon;
using Microsoft.Phone.Controls;

namespace PicSearch
{
	public partial class MainPage : PhoneApplicationPage
	{
		/// <summary>
		/// Null means no search is active; the back key, ClearSearch and the scroll trigger all
		/// test it.
		/// </summary>
		private string CurrentWord;
		private int CurrentPage;
		/// <summary>
		/// True from the start of LoadPic until the page's thumbnails are done; it stops
		/// LayoutUpdated from requesting another page meanwhile.
		/// </summary>
		private bool IsBusy;
		/// <summary>
		/// Set once the page number passes MaxPageNum or a page returns no usable items, which ends
		/// scroll loading for the word.
		/// </summary>
		private bool IsMaxPage;
		/// <summary>
		/// Fetches the JSON result list; the thumbnail downloads of the current page are kept apart
		/// in WebClientList.
		/// </summary>
		private WebClient SearchClient;
		private DispatcherTimer Timer;

		private int ColumnNum = 4;
		private int MaxPageNum = 20;
		/// <summary>
		/// Results per request; the request offset is page * PerPageNum, so page 2 asks for items
		/// from 80.
		/// </summary>
		private int PerPageNum = 40;
		private string InitSearchWord = "搜索图片";
		private double MaskDefaultOpacity = 0.5;
		private double MaskActiveOpacity = 0.8;
		/// <summary>
		/// Hold only the latest page's results, index-aligned with each other; the grid reads them
		/// by the same index.
		/// </summary>
		private List<Uri> SmallUris = new List<Uri>();
		private List<Uri> BigUris = new List<Uri>();
		private List<WebClient> WebClientList = new List<WebClient>();
		private IsolatedStorageFile Store = IsolatedStorageFile.GetUserStoreForApplication();
		/// <summary>
		/// Accumulate every thumbnail actually placed in the grid for the current word, in display
		/// order, for the viewer page.
		/// </summary>
		private List<Uri> SmallUriList = new List<Uri>();
		private List<Uri> BigUriList = new List<Uri>();

		public MainPage()
		{
			InitializeComponent();
			Loaded += new RoutedEventHandler(MainPage_Loaded);
			Unloaded += new RoutedEventHandler(MainPage_Unloaded);

			// Both directories must exist before files are written to or listed from them.
			if (!Store.DirectoryExists("small"))
				Store.CreateDirectory("small");

			if (!Store.DirectoryExists("big"))
				Store.CreateDirectory("big");

			SearchTextBox.Text = InitSearchWord;
			MaskStackPanel.Opacity = MaskDefaultOpacity;
			SetBackGroundImage();
		}

		/// <summary>
		/// With a search active, Back clears it and stays on the page; only with no search does the
		/// page let navigation go on.
		/// </summary>
		protected override void OnBackKeyPress(CancelEventArgs e)
		{
			if (CurrentWord != null)
			{
				ClearSearch();
				e.Cancel = true;
				return;
			}

			e.Cancel = false;
		}

		private void MainPage_Loaded(object sender, RoutedEventArgs e)
		{
			// Loaded can fire again when the page is shown again, so the old timer is stopped to
			// keep a single one ticking.
			if (Timer != null)
				Timer.Stop();

			Timer = new DispatcherTimer();
			Timer.Interval = new TimeSpan(0, 0, 10);
			Timer.Tick += (se, ev) =>
			{
				SetBackGroundImage();
			};
			Timer.Start();
		}

		private void MainPage_Unloaded(object sender, RoutedEventArgs e)
		{
			// Clients cancelled below are no longer in WebClientList, so their handlers never
			// clear IsBusy; resetting it here lets scroll loading resume.
			IsBusy = false;
			Timer.Stop();
			ClearWebClientList();
		}

		private void SetBackGroundImage()
		{
			// A random file from "big" becomes the background; with none stored, the bundled
			// background.jpg is used.
			string[] files = Store.GetFileNames("big/*");
			string path = "background.jpg";
			BitmapImage bitmap;

			if (files.Length > 0)
			{
				bitmap = new BitmapImage();
				int index = new Random().Next(files.Length);
				path = "big/" + files[index];

				using (IsolatedStorageFileStream stream = Store.OpenFile(path, FileMode.Open, FileAccess.Read))
				{
					bitmap.SetSource(stream);
				}
			}
			else
			{
				bitmap = new BitmapImage(new Uri(path, UriKind.Relative));
			}

			ImageBrush brush = new ImageBrush() { ImageSource = bitmap };
			brush.Stretch = Stretch.UniformToFill;

			App app = Application.Current as App;
			app.RootFrame.Background = brush;
		}

		private void LoadPic(string word, int page)
		{
			// Pages 0 through MaxPageNum are allowed, so at most 21 requests are made for one
			// word.
			if (page > MaxPageNum)
			{
				IsMaxPage = true;
				return;
			}

			IsBusy = true;
			IsMaxPage = false;
			// The previous page's downloads are cancelled and forgotten before this page starts.
			ClearWebClientList();

			Uri uri = new Uri("http://image.baidu.com/i?tn=baiduimagejson&rn=" + PerPageNum.ToString() + "&ie=utf8&word=" + Uri.EscapeDataString(word) + "&pn=" + (page * PerPageNum).ToString(), UriKind.Absolute);

			SearchClient = new WebClient();
			SearchClient.Headers["Referer"] = "http://image.baidu.com/";
			ProgressIndicator.IsVisible = true;
			ProgressIndicator.Text = "搜索中...";

			SearchClient.DownloadProgressChanged += (s, e) =>
			{
				ProgressIndicator.Text = "加载图片... ";
			};

			SearchClient.DownloadStringCompleted += (s, e) =>
			{
				// A cancelled request closes quietly; any other error shows the failure message.
				if (e.Error != null)
				{
					if (!e.Cancelled)
						MessageBox.Show("加载失败，请重试");

					ProgressIndicator.IsVisible = false;
					return;
				}

				string result = e.Result;
				IJSonObject data;

				try
				{
					IJSonObject json = new JSonReader().ReadAsJSonObject(result);
					data = json["data"];
				}
				catch (Exception)
				{
					// A body that is not the expected JSON is shown as a failed request.
					MessageBox.Show("加载失败，请重试");
					ProgressIndicator.IsVisible = false;
					return;
				}

				SmallUris.Clear();
				BigUris.Clear();

				// Items with a missing or malformed URL are skipped. Both URIs are parsed before
				// either is added, so both lists stay the same length and index-aligned.
				foreach (IJSonObject item in data.ArrayItems)
				{
					try
					{
						Uri thumbUri = new Uri(item["thumbURL"].StringValue, UriKind.Absolute);
						BigUris.Add(new Uri(item["objURL"].StringValue, UriKind.Absolute));
						SmallUris.Add(thumbUri);
					}
					catch (Exception)
					{
					}
				}

				// An empty page leaves CurrentPage unchanged.
				if (SmallUris.Count == 0)
				{
					MessageBox.Show("抱歉，没有搜索到图片。请换一个词试试。", "无结果", MessageBoxButton.OK);
					ProgressIndicator.IsVisible = false;
					IsBusy = false;
					// No page follows an empty one, so LayoutUpdated does not ask for it again.
					IsMaxPage = true;
					return;
				}

				CurrentPage = page;

				// Shared by the cached path and the download handlers below.
				int loadedCount = 0;
				StackPanel panel = new StackPanel();
				panel.Orientation = Orientation.Horizontal;

				for (int index = 0; index < SmallUris.Count; index++)
				{
					Uri smallUri = SmallUris[index];
					Uri bigUri = BigUris[index];
					string filename = new Regex("\\/|\\?|:|&|=|,").Replace(smallUri.ToString(), "_");
					filename = string.Concat("small/", filename);

					// A cached thumbnail is read at once, during this loop.
					if (Store.FileExists(filename))
					{
						loadedCount++;

						try
						{
							using (IsolatedStorageFileStream stream = Store.OpenFile(filename, FileMode.Open, FileAccess.Read))
							{
								BitmapImage bitmap = new BitmapImage();
								// Picking the row before adding means a full row of ColumnNum
								// images starts a new one.
								panel = GetOneStackPanel(panel);
								AppendBitmapImageToPanel(bitmap, panel, smallUri, bigUri);
								bitmap.SetSource(stream);
							}
						}
						catch (Exception)
						{
						}

						ProgressIndicator.IsVisible = false;

						// Clears IsBusy only when every thumbnail of the page was cached; when any
						// is downloading, RemoveWebClient clears it after the last download.
						if (loadedCount == SmallUris.Count)
							IsBusy = false;
					}
					else
					{
						// Registered in WebClientList so ClearWebClientList can cancel it and
						// RemoveWebClient can count it.
						WebClient wc = GetWebClientInstance();
						wc.Headers["Referer"] = "http://image.baidu.com/";
						wc.OpenReadCompleted += (s2, e2) =>
						{
							// Runs first even when the download failed or was cancelled, so the
							// count of this search's pending clients still reaches zero and
							// clears IsBusy.
							RemoveWebClient(wc);

							if (!e2.Cancelled && e2.Error == null)
							{
								try
								{
									loadedCount++;
									// The captured panel variable is shared, so downloads fill
									// rows in the order they finish, not in result order.
									panel = GetOneStackPanel(panel);

									BitmapImage bitmap = new BitmapImage();
									bitmap.SetSource(e2.Result);
									AppendBitmapImageToPanel(bitmap, panel, smallUri, bigUri);

									// Re-encodes the thumbnail as a JPEG at quality 90 under the
									// "small/" name, so the cached path finds it next time.
									WriteableBitmap writeable = new WriteableBitmap(bitmap);

									using (Stream stream = Store.OpenFile(filename, FileMode.Create))
									{
										writeable.SaveJpeg(stream, writeable.PixelWidth, writeable.PixelHeight, 0, 90);
									}
								}
								catch (Exception)
								{
								}
							}
						};
						wc.OpenReadAsync(smallUri);
					}
				}
			};

			SearchClient.DownloadStringAsync(uri);
		}

		/// <summary>
		/// Adds a 102-pixel square tile and records its URIs, so the display lists stay in grid
		/// order; the tap passes the same list objects to the app, not copies.
		/// </summary>
		private void AppendBitmapImageToPanel(BitmapImage map, Panel panel, Uri smallPicUri, Uri bigPicUri)
		{
			Image image = new Image();
			image.Source = map;
			image.Width = 102d;
			image.Height = 102d;
			image.Margin = new Thickness(0d, 5d, 8d, 0d);
			image.Stretch = Stretch.UniformToFill;
			image.Tap += (s, e) =>
			{
				App app = Application.Current as App;
				app.CurrentSmallPicUri = smallPicUri;
				app.SmallUriList = SmallUriList;
				app.BigUriList = BigUriList;
				NavigationService.Navigate(new Uri("/ShowPicPage.xaml", UriKind.Relative));
			};

			panel.Children.Add(image);
			SmallUriList.Add(smallPicUri);
			BigUriList.Add(bigPicUri);
		}

		private WebClient GetWebClientInstance()
		{
			WebClient client = new WebClient();
			WebClientList.Add(client);
			return client;
		}

		/// <summary>
		/// Fills rows of ColumnNum images. An empty panel is attached to the grid on first use, and
		/// a full row starts a new horizontal panel.
		/// </summary>
		private StackPanel GetOneStackPanel(StackPanel panel)
		{
			int count = panel.Children.Count;

			if (count == 0)
			{
				ImgListPanel.Children.Add(panel);
				return panel;
			}

			if (count < ColumnNum)
				return panel;

			// With four images, a new empty row is attached and returned; the passed panel stays
			// full.
			if (count == ColumnNum)
			{
				StackPanel newPanel = new StackPanel();
				newPanel.Orientation = Orientation.Horizontal;
				ImgListPanel.Children.Add(newPanel);
				return newPanel;
			}

			return panel;
		}

		private void ClearWebClientList()
		{
			if (SearchClient != null && SearchClient.IsBusy)
				SearchClient.CancelAsync();

			foreach (WebClient client in WebClientList)
			{
				if (client.IsBusy)
					client.CancelAsync();
			}

			// Handlers that fire later find their client gone, and RemoveWebClient returns early.
			WebClientList.Clear();
		}

		private void RemoveWebClient(WebClient wc)
		{
			if (wc.IsBusy)
				wc.CancelAsync();

			// A client that ClearWebClientList already dropped belongs to an older search and
			// leaves IsBusy to the current one.
			if (!WebClientList.Remove(wc))
				return;

			// The last download of the current page has finished.
			if (WebClientList.Count == 0)
			{
				IsBusy = false;
				ProgressIndicator.IsVisible = false;
			}
		}

		private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			string word = SearchTextBox.Text.Trim();

			// A new word resets paging, the grid and the display lists; the current word requests
			// CurrentPage again.
			if (e.Key == Key.Enter && word != "")
			{
				if (word != CurrentWord)
				{
					CurrentWord = word;
					CurrentPage = 0;
					ImgListPanel.Children.Clear();
					ImgListScrollViewer.ScrollToVerticalOffset(0d);
					SmallUriList.Clear();
					BigUriList.Clear();
				}

				LoadPic(CurrentWord, CurrentPage);
				// Disabling and re-enabling the box takes focus from it.
				SearchTextBox.IsEnabled = false;
				SearchTextBox.IsEnabled = true;
			}
		}

		private void SearchTextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			SearchTextBox.Opacity = 0.8;
			MaskStackPanel.Opacity = MaskDefaultOpacity;
		}

		private void SearchTextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			MaskStackPanel.Opacity = MaskActiveOpacity;
			SearchTextBox.Opacity = 1d;
			SearchTextBox.SelectAll();
		}

		private void AppBarIconCache_Click(object sender, EventArgs e)
		{
			ClearSearch();
			NavigationService.Navigate(new Uri("/CachePhotos.xaml", UriKind.Relative));
		}

		private void AppBarIconSettting_Click(object sender, EventArgs e)
		{
			ClearSearch();
		}

		/// <summary>
		/// A null CurrentWord stops scroll loading and lets Back leave the page; the display lists
		/// are cleared when the next word is entered.
		/// </summary>
		private void ClearSearch()
		{
			CurrentWord = null;
			CurrentPage = 0;
			ClearWebClientList();
			SearchTextBox.Text = InitSearchWord;
			ImgListPanel.Children.Clear();
			ImgListPanel.UpdateLayout();
			ImgListScrollViewer.UpdateLayout();
		}

		private void ImgListScrollViewer_LayoutUpdated(object sender, EventArgs e)
		{
			// Fires after every layout pass, including those caused by added tiles, so the flags
			// prevent repeated requests; content shorter than the viewport has a ScrollableHeight
			// of 0 and loads further pages until it fills or MaxPageNum is passed.
			if (!IsBusy && !IsMaxPage && CurrentWord != null && ImgListScrollViewer.ScrollableHeight - ImgListScrollViewer.VerticalOffset < 1d)
				LoadPic(CurrentWord, CurrentPage + 1);
		}

		private void AppBarIconAbout_Click(object sender, EventArgs e)
		{
			MessageBox.Show("作者：developer@mail.example\n日期：2012-02-20\n\n本软件搜索数据来源于百度图片搜索。", "关于软件", MessageBoxButton.OK);
		}
	}
}
