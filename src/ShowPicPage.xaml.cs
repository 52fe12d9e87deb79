/*
 * Shows one picture at a time from App's parallel small and big URI lists, starting at
 * App.CurrentSmallPicUri, and pages through them with wrap-around. ShowPic shows the thumbnail at
 * once and then replaces it with the full picture. The full picture comes from a copy cached under
 * "big/" in isolated storage when one exists; otherwise it is downloaded with WebClient and saved
 * there as a JPEG. A new ShowPic call or unloading the page cancels the download in progress.
 * Tapping switches between a width of 480 and the original width, pinching scales the picture, and
 * saving writes a snapshot of the image element to the media library.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.IO.IsolatedStorage;

using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Media.Imaging;


using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;

using Microsoft.Phone.Info;

using Microsoft.Xna.Framework.Media;

namespace PicSearch
{
    public partial class ShowPicPage : PhoneApplicationPage
    {
        IsolatedStorageFile Store = IsolatedStorageFile.GetUserStoreForApplication();
        WebClient wc;
        /// <summary>
        /// This stays 0 until a full picture has loaded. Tapping switches sizes only when it is
        /// greater than 0.
        /// </summary>
        double OriWidth;
        double OriHeight;
        List<Uri> SmallUriList;
        List<Uri> BigUriList;
        Uri FirstSmallUri;
        Uri FirstBigUri;
        /// <summary>
        /// The same position is used in both URI lists.
        /// </summary>
        int Index;

        public ShowPicPage()
        {
            InitializeComponent();

            Unloaded += new RoutedEventHandler(ShowPicPage_Unloaded);

            App app = Application.Current as App;
            SmallUriList = app.SmallUriList;
            BigUriList = app.BigUriList;

            // The current small URI must be in the list, because a result of -1 would make the two
            // list accesses throw.
            Index = SmallUriList.IndexOf(app.CurrentSmallPicUri);
            FirstSmallUri = SmallUriList[Index];
            FirstBigUri = BigUriList[Index];

        }

        private void ShowPicPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Leaving the page cancels a download that is still running.
            if (wc != null && wc.IsBusy)
            {
                wc.CancelAsync();
            }
        }

        //显示图片
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // This shows the picture at Index, the same field that the previous and next buttons
            // move.
            ShowPic(Index);
            base.OnNavigatedTo(e);

        }
        private void ShowPic(int index)
        {

            Uri smallUri = SmallUriList[index];
            Uri bigUri = BigUriList[index];

            //先取消其他正在加载的图片
            if (wc != null && wc.IsBusy)
            {
                wc.CancelAsync();
            }

            ProgressIndicator.Text = "加载高清图...";
            ProgressIndicator.IsIndeterminate = true;
            ProgressIndicator.IsVisible = true;


            // Each call uses its own bitmap, and the download handler closes over it, so a late
            // completion can only change this call's bitmap.
            BitmapImage bitmap = new BitmapImage();

            //先加载缩略图
            bitmap.UriSource = smallUri;
            // The thumbnail is shown 480 wide until a tap switches it to the original width.
            PicImage.Width = 480;
            PicImage.Source = bitmap;

            //加源
            PicUrlTextBlock.Text = "来源：" + bigUri.ToString();

            //加载高清图
            string filename = "big/" + (new Regex(@"\/|\?|:|&|=|,")).Replace(bigUri.ToString(), "_");
            if (Store.FileExists(filename))
            {
                using (IsolatedStorageFileStream stream = Store.OpenFile(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    bitmap.SetSource(stream);
                    // Setting OriWidth lets a tap switch to the cached picture's original width.
                    OriWidth = bitmap.PixelWidth;

                }

                ProgressIndicator.IsVisible = false;
                return;

            }

            {
                // Each download gets a new client, which replaces the one that may just have been
                // cancelled.
                wc = new WebClient();
                wc.OpenReadCompleted += new OpenReadCompletedEventHandler(
                     delegate(Object se, OpenReadCompletedEventArgs ev)
                     {

                         // Both cancellation and network errors leave the thumbnail in place. A
                         // cancelled download leaves the indicator to the one that replaced it.
                         if (ev.Cancelled || ev.Error != null)
                         {
                             if (!ev.Cancelled)
                                 ProgressIndicator.IsVisible = false;
                             return;
                         }

                         try
                         {
                             // Decoding happens inside the try block, so a failure moves to the
                             // catch block while the indicator is still visible.
                             bitmap.SetSource(ev.Result);
                             OriWidth = bitmap.PixelWidth;
                             OriHeight = bitmap.PixelHeight;


                             ProgressIndicator.IsVisible = false;

                             //保存到独立存储


                             WriteableBitmap wBitmap = new WriteableBitmap(bitmap);

                             // FileMode.Create overwrites any earlier file with the same name.
                             using (Stream stream = Store.OpenFile(filename, System.IO.FileMode.Create))
                             {

                                 // OriWidth and OriHeight hold whole pixel counts, so the casts
                                 // lose nothing.
                                 wBitmap.SaveJpeg(stream, (int)OriWidth, (int)OriHeight, 0, 100);

                             }

                         }
                         catch (Exception)
                         {

                             // A picture that failed to decode goes back to the thumbnail. One that
                             // only failed to save has already hidden the indicator and stays.
                             ProgressIndicator.Text = "高清图加载失败。";
                             if (ProgressIndicator.IsVisible)
                                 bitmap.UriSource = smallUri;

                         }



                     });
            }

            // The picture's own URL is sent as the Referer header of its request.
            wc.Headers["Referer"] = bigUri.ToString();
            wc.OpenReadAsync(bigUri);
        }

        //点击查看缩略图或者原尺寸
        private void PicImage_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // For example, with an original width of 1200, taps switch the width 480 → 1200 → 480.
            if (OriWidth > 0)
            {
                PicImage.Width = PicImage.Width == 480 ? OriWidth : 480;
            }

        }

        //图像缩放
        private void ScrollViewer_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            double factor = e.DeltaManipulation.Scale.X;
            // Scale factors outside the range 0.3 to 3 are ignored. For example, width 480 with
            // factor 1.5 becomes Math.Floor(720) = 720.
            if (factor > 0.3 && factor < 3)
            {

                PicImage.Width = Math.Floor(PicImage.Width * factor);

            }

        }
        private void AppBarPrev_Click(object sender, EventArgs e)
        {

            // Going back from the first picture wraps to the last one.
            Index = Index > 0 ? Index - 1 : BigUriList.Count - 1;

            ShowPic(Index);


        }

        private void AppBarSave_Click(object sender, EventArgs e)
        {
            try
            {
                // 以当前时间生成文件名
                string fileName = DateTime.Now.ToFileTime().ToString() + ".jpg";

                // 创建新的流和 writeablebitmap 快照图像此处当前页显示
                MemoryStream ms = new MemoryStream();
                // The snapshot records the element as it is displayed, so the saved JPEG has the
                // current displayed size. A picture shown 480 wide is saved 480 wide, whatever its
                // original pixels.
                WriteableBitmap bitmap = new WriteableBitmap(PicImage, null);
                bitmap.SaveJpeg(ms, (int)PicImage.ActualWidth, (int)PicImage.ActualHeight, 0, 100);

                // 倒回流
                ms.Seek(0, SeekOrigin.Begin);

                // 使用媒体库保存快照图像

                MediaLibrary library = new MediaLibrary();
                // The JPEG stream was rewound first, so SavePicture reads it from its start.
                library.SavePicture(fileName, ms);

                ms.Close();
                MessageBox.Show("您可以在相册中查看刚刚保存的照片。", "保存成功", MessageBoxButton.OK);

            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, "保存失败", MessageBoxButton.OK);
            }

        }

        private void AppBarNext_Click(object sender, EventArgs e)
        {
            // Going forward from the last picture wraps to the first: with 10 pictures, Index 9
            // becomes (9 + 1) % 10 = 0.
            Index = (Index + 1) % BigUriList.Count;

            ShowPic(Index);

        }


    }
}
