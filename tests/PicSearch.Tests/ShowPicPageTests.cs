/*
 * Checks the big-picture page opened by tapping a search thumbnail: downloading and caching under
 * big/, keeping the thumbnail when the download fails, tap and pinch sizing, previous and next
 * with wrap-around, and saving to the picture library. Expected sizes come from Phone.Size, the
 * size the service gives catN.
 */
using System;
using System.IO;
using System.Linq;
using SkiaSharp;
using Xunit;

namespace PicSearch.Tests
{
    /// <summary>Each test searches once first, so that the thumbnails come from the cache in the service's order.</summary>
    public class ShowPicPageTests : Phone
    {
        public ShowPicPageTests() { Search(); }

        [Fact]
        public void TappingAThumbnailShowsItsBigPictureAndCachesIt()
        {
            // screens[3] follows the tap, screens[4] the back to the main page with its 40 cached
            // thumbnails.
            string[] screens = Search("tap Image 2", "back");
            Assert.Contains("progress: 加载高清图...", screens[3]);
            Assert.Contains("Image #PicImage width=480 picture " + Size(2) + "\n", screens[3]);
            Assert.Contains("TextBlock #PicUrlTextBlock \"来源：http://image.baidu.com/obj/cat02.jpg\"", screens[3]);
            Assert.DoesNotContain("progress", screens[3].Split("----")[1]);
            Assert.Equal(new[] { "http___image.baidu.com_obj_cat02.jpg" }, Store.GetFileNames("big/*"));
            Assert.Contains("---- MainPage", screens[4]);
            Assert.Equal(40, Count(screens[4], "Image width=102 picture 120x"));

            // A 50x60 file put in the cache is shown instead of the service's picture.
            Put("big/http___image.baidu.com_obj_cat02.jpg", 50, 60);
            Assert.Contains("Image #PicImage width=480 picture 50x60\n", Search("tap Image 2")[3]);
        }

        [Fact]
        public void AFailedDownloadKeepsTheThumbnail()
        {
            // Phone's Script consumes "offline" without making a screen, so screens[3] still
            // follows the tap.
            string screen = Search("offline", "tap Image 1")[3];
            Assert.Contains("Image #PicImage width=480 picture http://image.baidu.com/thumb/cat01.jpg \n", screen);
            Assert.DoesNotContain("progress", screen.Split("----")[1]);
            Assert.Empty(Store.GetFileNames("big/*"));
        }

        [Fact]
        public void TapTogglesTheWidthPinchScalesAndPrevNextWrapAround()
        {
            string[] screens = Search("tap Image 1", "tap PicImage", "tap PicImage", "pinch PicImage 1.5", "appbar 上一张", "appbar 下一张");
            // Size(1) is (160 + 37)x(120 + 53) = 197x173, so one tap shows the picture at its own
            // width 197, the next tap back at 480, and a 1.5 pinch at 720.
            Assert.Contains("Image #PicImage width=197 picture " + Size(1), screens[4]);
            Assert.Contains("Image #PicImage width=480 picture", screens[5]);
            Assert.Contains("Image #PicImage width=720 picture", screens[6]);
            // Going back from the first of the 40 results wraps to cat40; next returns to cat01.
            Assert.Contains("来源：http://image.baidu.com/obj/cat40.jpg", screens[7]);
            Assert.Contains("来源：http://image.baidu.com/obj/cat01.jpg", screens[8]);
        }

        [Fact]
        public void SaveWritesTheShownPictureIntoThePictureLibrary()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.Create), "Saved Pictures");
            // The folder's files before saving are kept so the new file is found by difference.
            string[] before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            Assert.Contains("[MessageBox] 保存成功: 您可以在相册中查看刚刚保存的照片。", Search("tap Image 1", "appbar 保存")[4]);
            string saved = Directory.GetFiles(folder).Except(before).Single();
            using SKBitmap picture = SKBitmap.Decode(saved);
            // The saved picture is scaled to width 480 keeping the ratio: 173 × 480 / 197 = 421 by
            // integer division.
            Assert.Equal((480, 173 * 480 / 197), (picture.Width, picture.Height));
            File.Delete(saved);
        }
    }
}
