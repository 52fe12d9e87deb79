/*
 * Shows the pictures cached in the isolated storage folders "small" and "big", one pivot item per
 * folder, and lets the user delete them. Each item keeps its state in its own dictionary: its
 * controls, its file list, its bound rows and its read position stored as a string. Loading a
 * pivot item copies that state into the working fields, and unloading it saves the position back.
 * When the list is scrolled near its bottom, GetPhotos reads the next page of files, shrinks wide
 * ones and groups them into Photo rows. A timer then adds two rows per tick, and IsBusyAdding
 * holds off further loads until it finishes. The app bar deletes the whole folder ten files per
 * tick or reports the file count and free space, and tapping an image hands the file list to App
 * before opening the slideshow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PicSearch
{
    public partial class CachePhotos : PhoneApplicationPage
    {

        /// <summary>
        /// A single store handle serves all reads, deletes and listings on this page.
        /// </summary>
        private IsolatedStorageFile Store = IsolatedStorageFile.GetUserStoreForApplication();
        private ObservableCollection<Photo> Photos;
        private Image CurrentEditImage;

        /// <summary>
        /// This is the number of files read per load: 20 for the small item and 8 for the big one,
        /// set when a pivot item loads.
        /// </summary>
        private int OnePageNumber;
        /// <summary>
        /// This is the position in FileNames of the next file to read. Between pivot switches it
        /// lives as a string under the key "Index" in the item's dictionary.
        /// </summary>
        private int FileIndex;
        /// <summary>
        /// Pictures wider than this many pixels are re-encoded at this width when they are read.
        /// </summary>
        private int SmallImageWidth = 215;
        private List<string> FileNames;
        /// <summary>
        /// This is true while the timer is still adding rows, and the LayoutUpdated handler loads
        /// nothing during that time.
        /// </summary>
        private bool IsBusyAdding;

        /// <summary>
        /// This points at either SmallData or BigData, depending on the pivot item last loaded.
        /// </summary>
        private Dictionary<string, object> CurrentData;
        private Dictionary<string, object> SmallData = new Dictionary<string, object>();
        private Dictionary<string, object> BigData = new Dictionary<string, object>();

        // 控件
        private ListBox ImageListBox;
        private ScrollViewer ImageListScrollViewer;
        private StackPanel LoadingPanel;
        /// <summary>
        /// The same field holds either the row-adding timer or the delete-all timer, and delete-all
        /// stops whichever is running.
        /// </summary>
        private DispatcherTimer Timer;


        public CachePhotos()
        {
            InitializeComponent();

            // Pivot_LoadedPivotItem reads these keys back with casts, so each value must keep the
            // type stored here. "Index" is kept as a string and parsed with int.Parse.
            SmallData["folder"] = "small";
            SmallData["ImageListBox"] = SmallImageListBox;
            SmallData["ImageListViewer"] = SmallImageListScrollViewer;
            SmallData["LoadingPanel"] = SmallLoadingPanel;
            // The file list is read once, when the page is built.
            SmallData["FileNames"] = GetFileNames(SmallData["folder"] as string);
            SmallData["Photos"] = new ObservableCollection<Photo>();
            SmallData["Index"] = "0";

            BigData["folder"] = "big";
            BigData["ImageListBox"] = BigImageListBox;
            BigData["ImageListViewer"] = BigImageListScrollViewer;
            BigData["LoadingPanel"] = BigLoadingPanel;
            BigData["FileNames"] = GetFileNames(BigData["folder"] as string);
            BigData["Photos"] = new ObservableCollection<Photo>();
            BigData["Index"] = "0";
        }

        //当前选择项发生变化
        private void Pivot_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            // The item's Tag chooses which state becomes current, "small" or "big", and it also
            // sets the page size.
            string tag = ((PivotItem)e.Item).Tag.ToString();
            if (tag == "small")
            {
                CurrentData = SmallData;
                OnePageNumber = 20;
            }
            else if (tag == "big")
            {
                CurrentData = BigData;
                OnePageNumber = 8;
            }

            //更新引用
            ImageListBox = CurrentData["ImageListBox"] as ListBox;
            ImageListScrollViewer = CurrentData["ImageListViewer"] as ScrollViewer;
            LoadingPanel = CurrentData["LoadingPanel"] as StackPanel;
            FileNames = CurrentData["FileNames"] as List<string>;
            // This resumes reading where this item stopped before the pivot last left it.
            FileIndex = int.Parse(CurrentData["Index"] as string);

            Photos = CurrentData["Photos"] as ObservableCollection<Photo>;
            // Rebinding shows again the rows already loaded for this item, without reading any
            // files.
            ImageListBox.ItemsSource = Photos;
        }

        // 当前选择项即将/离开
        private void Pivot_UnloadedPivotItem(object sender, PivotItemEventArgs e)
        {
            // The scroll is reset and the read position is saved as a string, ready for int.Parse
            // when the item loads again.
            ImageListScrollViewer.ScrollToVerticalOffset(0);
            CurrentData["Index"] = FileIndex.ToString();
        }

        //获得文件夹下所有文件名
        private List<string> GetFileNames(string folder)
        {
            List<string> fnames = new List<string>();
            string[] filenames = Store.GetFileNames(folder + "/*");
            foreach (string filename in filenames)
            {
                fnames.Add(folder + "/" + filename);
            }
            return fnames;

        }

        private ObservableCollection<Photo> GetPhotos()
        {
            List<Photo> photos = new List<Photo>();
            // When every file has been read, photos stays empty, the loading panel collapses, and
            // an empty collection is returned.
            if (FileIndex < FileNames.Count)
            {
                int length = FileNames.Count - FileIndex;
                // For example, with 45 files, FileIndex 40 and a page size of 20, length is 5, so
                // GetRange(40, 5) is taken and FileIndex becomes 45.
                List<string> rangeFileNames = FileNames.GetRange(FileIndex, length > OnePageNumber ? OnePageNumber : length);
                // The position advances by the number of names taken, even if some of those files
                // are missing or fail to load.
                FileIndex += rangeFileNames.Count;
                Photo photo = new Photo();

                for (int i = 0; i < rangeFileNames.Count; i++)
                {
                    string filepath = rangeFileNames[i];
                    // Files deleted since the list was read are skipped.
                    if (!Store.FileExists(filepath)) continue;
                    using (IsolatedStorageFileStream isoFileStream = Store.OpenFile(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        BitmapImage bitmap = new BitmapImage();
                        try
                        {
                            bitmap.SetSource(isoFileStream);
                            // For example, a 1000 by 600 picture gives a height of 600 * 215 /
                            // 1000 = 129. It is saved as a 215 by 129 JPEG at quality 80, and that
                            // JPEG is loaded back into the same bitmap.
                            if (bitmap.PixelWidth > SmallImageWidth)
                            {
                                // The multiplication comes before the integer division, so the
                                // rounding happens only once, at the end.
                                int height = bitmap.PixelHeight * SmallImageWidth / bitmap.PixelWidth;
                                WriteableBitmap wbitmap = new WriteableBitmap(bitmap);
                                using (MemoryStream stream = new MemoryStream())
                                {
                                    wbitmap.SaveJpeg(stream, SmallImageWidth, height, 0, 80);
                                    stream.Seek(0, SeekOrigin.Begin);
                                    bitmap.SetSource(stream);
                                }

                            }
                            photo.Images.Add(bitmap);
                            photo.ImagePaths.Add(rangeFileNames[i]);
                        }
                        catch (OutOfMemoryException)
                        {
                            // A picture that runs out of memory is left out of the row, and its
                            // path is not added either.
                            MessageBox.Show("内存不足..");

                        }

                    }

                    // When a row holds ColumnNum images it is stored and a new, empty row is
                    // started.
                    if (photo.Images.Count == photo.ColumnNum)
                    {
                        photos.Add(photo);
                        photo = new Photo();
                    }

                }
                // This keeps the last row even when it is only partly filled.
                if (photo.Images.Count > 0 && photo.Images.Count < photo.ColumnNum)
                {
                    photos.Add(photo);
                }
            }

            // The panel stays visible while pages are still being read, and it collapses once a
            // load finds nothing left.
            if (photos.Count > 0)
            {
                LoadingPanel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                LoadingPanel.Visibility = System.Windows.Visibility.Collapsed;
            }
            return new ObservableCollection<Photo>(photos);

        }

        //删除
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing an image records it so that the context menu item knows which file to
            // delete. The file's path also goes to App.
            CurrentEditImage = sender as Image;
            App app = Application.Current as App;
            app.CurrentImgPath = CurrentEditImage.Tag as string;
        }
        private void ImageContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string filepath = (CurrentEditImage.Tag as string);
            if (Store.FileExists(filepath))
            {
                Store.DeleteFile(filepath);
                // Clearing the Source blanks the picture, but its row remains in the bound
                // collection.
                CurrentEditImage.Source = null;
                // Removing the path also keeps image taps from passing a deleted file in
                // app.FileNames. A shown picture was read before FileIndex, so the files after it
                // move down one and FileIndex with them.
                FileNames.Remove(filepath);
                FileIndex--;

            }

        }



        //动态添加图片
        private void AddPhotosToImagesList(ObservableCollection<Photo> photos)
        {
            IsBusyAdding = true;
            // The rows go to the item that read them, even if the pivot item changes meanwhile.
            ObservableCollection<Photo> target = Photos;
            // Each batch gets a new timer, which replaces the one in the field.
            Timer = new DispatcherTimer();
            Timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            Timer.Tick += new EventHandler(
                delegate(object se, EventArgs ev)
                {

                    // Two rows are added per 100 ms tick. The caller only passes a non-empty
                    // collection, so First always has an item. After the last row the timer stops
                    // and IsBusyAdding clears, which lets the next layout pass load more.
                    for (int i = 0; i < 2; i++)
                    {
                        target.Add(photos.First());
                        photos.RemoveAt(0);

                        if (photos.Count == 0)
                        {
                            Timer.Stop();
                            IsBusyAdding = false;
                            return;
                        }
                    }

                });
            Timer.Start();

        }

        //滚动到底部时加载更多图片
        private void ImageListScrollViewer_LayoutUpdated(object sender, EventArgs e)
        {
            // While rows are still being added, new pages are not read.
            if (IsBusyAdding)
            {
                return;
            }

            // Loading starts within 60 pixels of the bottom. Each added row triggers another
            // layout pass, so a list shorter than the screen, with ScrollableHeight 0, keeps
            // loading pages until it fills the screen or the files run out.
            if (ImageListScrollViewer != null && ImageListScrollViewer.ScrollableHeight - ImageListScrollViewer.VerticalOffset < 60)
            {
                ObservableCollection<Photo> data = GetPhotos();
                if (data.Count > 0)
                {
                    AddPhotosToImagesList(data);
                }



            }
        }

        private void AppBarIconDelete_Click(object sender, EventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("确定要清除所有缓存图片？", "确认", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                // This stops any timer still running, whether it is adding rows or doing an
                // earlier deletion, before the deletion starts.
                if (Timer != null)
                {
                    IsBusyAdding = false;
                    LoadingPanel.Visibility = System.Windows.Visibility.Collapsed;
                    Timer.Stop();

                }

                string[] photos = Store.GetFileNames(CurrentData["folder"] + "/*");
                int count = photos.Length;
                // If the folder is empty the method returns here, before the list is hidden.
                if (count == 0) return;

                // The scroll handler is unsubscribed so that no pages load while the list is
                // hidden during deletion.
                ImageListScrollViewer.LayoutUpdated -= new EventHandler(ImageListScrollViewer_LayoutUpdated);
                ImageListBox.Visibility = System.Windows.Visibility.Collapsed;
                Photos.Clear();
                LoadingPanel.Visibility = System.Windows.Visibility.Collapsed;

                ProgressIndicator.IsVisible = true;
                ProgressIndicator.Text = "开始删除...";

                // This counts the files processed so far for the progress text, which shows
                // "index/count".
                int index = 0;

                // The deletion works from a copy of the names, taking them off the front one at a
                // time.
                List<string> photoList = new List<string>(photos);
                string folder = CurrentData["folder"] as string;

                Timer = new System.Windows.Threading.DispatcherTimer();
                Timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                Timer.Tick += new EventHandler(
                    delegate(object se, EventArgs ev)
                    {

                        // Ten files are deleted per 100 ms tick. For example, 25 files take three
                        // ticks: 10, then 10, then 5, and the third tick stops the timer as soon
                        // as the list is empty.
                        for (int i = 0; i < 10; i++)
                        {
                            if (photoList.Count > 0)
                            {
                                index++;
                                ProgressIndicator.Text = "正在删除... " + index.ToString() + "/" + count;
                                // GetFileNames returned bare names here, so their folder is put back
                                // in front, even if the pivot item has changed since.
                                string filepath = folder + "/" + photoList.First();
                                if (Store.FileExists(filepath))
                                {
                                    Store.DeleteFile(filepath);

                                }
                                photoList.RemoveAt(0);
                            }
                            // When the list is empty the timer stops and the indicator hides. The
                            // list box stays collapsed and the scroll handler stays unsubscribed.
                            if (photoList.Count == 0)
                            {
                                Timer.Stop();
                                ProgressIndicator.IsVisible = false;
                                return;
                            }




                        }
                    });
                Timer.Start();



            }

        }

        private void AppBarIconInfo_Click(object sender, EventArgs e)
        {
            // Free space is divided by 1048576, which is 1024*1024, to give MB.
            string info = "共有图片个数：" + Store.GetFileNames(CurrentData["folder"] + "/*").Length.ToString() + '\n' + "剩余存储空间：" + (Store.AvailableFreeSpace / 1048576).ToString() + "MB";
            MessageBox.Show(info, "信息", MessageBoxButton.OK);

        }

        private void Image_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            App app = Application.Current as App;
            // App receives this same list object, along with any removals made to it later.
            app.FileNames = FileNames;
            NavigationService.Navigate(new Uri("/PanoramaSlideShow.xaml", UriKind.Relative));

        }




    }
}
