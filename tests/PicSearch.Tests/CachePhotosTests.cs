/*
 * Checks the cached-pictures page reached through the 缓存 app bar button, against a store the
 * constructor fills with 30 thumbnails under small/ and 10 large pictures under big/. Each test
 * drives the shell through Phone.Run, whose result holds the screen at start in element 0 and the
 * output after the k-th command in element k. The tests compare that text and the store's files.
 * They cover paged loading in both pivot items, deleting one picture or all of small/ after a
 * confirmation, the info box, and the three-item slideshow with its wrapping, zoom and pan.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PicSearch.Tests
{
    /// <summary>30 thumbnails in small/ (p1..p30, 101 to 130 wide) and 10 tall pictures in big/.</summary>
    public class CachePhotosTests : Phone
    {
        /// <summary>
        /// Phone's constructor runs first and empties the store, so each test starts with just
        /// these 40 files.
        /// </summary>
        public CachePhotosTests()
        {
            foreach (int i in Enumerable.Range(1, 30)) Put("small/p" + i, 100 + i, 160);
            foreach (int i in Enumerable.Range(1, 10)) Put("big/b" + i, 430, 1200);
        }

        /// <summary>What the slideshow's Image N shows of small/'s file at index i of the store's own order.</summary>
        private static string Slide(int n, int i)
        {
            // GetFileNames gives bare names, so Substring(1) drops the "p": for "p7" the width is
            // 107, and Slide(1, i) expects "Image #Image1 width=214 picture 107x160", the Image
            // being twice the picture's width.
            int width = 100 + int.Parse(Store.GetFileNames("small/*")[i].Substring(1));
            return "Image #Image" + n + " width=" + width * 2 + " picture " + width + "x160";
        }

        [Fact]
        public void PagesLoadAsTheListNearsItsBottomAndEachItemKeepsItsPlace()
        {
            string[] screens = Run("appbar 缓存", "wait 1000", "scroll SmallImageListScrollViewer end", "wait 1000",
                "scroll SmallImageListScrollViewer end", "drag Pivot 1 -300 0", "wait 1000", "drag Pivot 1 300 0");
            // After the first wait one page of 20 is listed and the loading panel is still
            // visible.
            Assert.Equal(20, Count(screens[2], "tag=small/"));
            Assert.Contains("StackPanel #SmallLoadingPanel\n", screens[2]);
            Assert.Equal(30, Count(screens[4], "tag=small/"));
            Assert.Contains("StackPanel #SmallLoadingPanel collapsed\n", screens[5]);
            // Big pictures appear at half size, 430x1200 giving 215x600.
            Assert.Equal(8, Count(screens[7], "picture 215x600 tag=big/"));
            Assert.Contains("Pivot selected=0", screens[8]);
            // Coming back to the first item keeps all 30 thumbnails.
            Assert.Equal(30, Count(screens[8], "tag=small/"));
        }

        [Fact]
        public void DeletingOnePictureDeletesItsFileAndBlanksIt()
        {
            string[] screens = Run("appbar 缓存", "wait 1000", "hold Image 3", "menu 删除", "scroll SmallImageListScrollViewer end", "wait 1000");
            // Match index 2 is the third thumbnail, the one "hold Image 3" acts on, so the test
            // follows the store's own order.
            string path = Regex.Matches(screens[2], "tag=(small/p\\d+)")[2].Groups[1].Value;
            Assert.Contains("menu: 删除", screens[3]);
            // The deleted item keeps its tag but loses its picture, so its line ends right after
            // the tag.
            Assert.Contains(" Image tag=" + path + "\n", screens[4]);
            Assert.False(Store.FileExists(path));
            Assert.Equal(29, Store.GetFileNames("small/*").Length);
            // The first page's 20 items, one of them blank, plus the 10 files still unlisted give
            // 30.
            Assert.Equal(30, Count(screens[6], "tag=small/"));
        }

        [Fact]
        public void DeleteAllAsksThenDeletesTenEveryTenthOfASecond()
        {
            string[] screens = Run("appbar 缓存", "wait 1000", "appbar 删除", "cancel");
            Assert.Contains("[MessageBox] 确认: 确定要清除所有缓存图片？ [ok / cancel]", screens[3]);
            // Cancel leaves every file in place.
            Assert.Equal(30, Store.GetFileNames("small/*").Length);

            // Switching to the other item meanwhile keeps deleting in this one.
            screens = Run("appbar 缓存", "wait 1000", "appbar 删除", "ok", "wait 100", "drag Pivot 1 -300 0", "wait 300");
            Assert.Contains("progress: 开始删除...", screens[4]);
            Assert.Contains("progress: 正在删除... 10/30\n", screens[5]);
            Assert.Contains("progress: 正在删除... 20/30\n", screens[7]);
            // The part after the first "----" has no progress line, so the indicator is gone once
            // the wait ends.
            Assert.DoesNotContain("progress", screens[7].Split("----")[1]);
            Assert.Empty(Store.GetFileNames("small/*"));
            // Only small/ is cleared.
            Assert.Equal(10, Store.GetFileNames("big/*").Length);
        }

        [Fact]
        public void InfoShowsTheCountAndTheFreeSpace()
        {
            // AvailableFreeSpace is a long, so dividing by 1048576 (1024 × 1024) truncates to
            // whole megabytes: 5,000,000 bytes shows as 4.
            Assert.Contains("[MessageBox] 信息: 共有图片个数：30 / 剩余存储空间：" + Store.AvailableFreeSpace / 1048576 + "MB",
                Run("appbar 缓存", "appbar 信息")[2]);
        }

        [Fact]
        public void TheSlideshowSwipesThroughTheFilesWrappingAtBothEnds()
        {
            string[] screens = Run("appbar 缓存", "wait 1000", "tap Image 2", "drag Panorama1 -300 0", "wait 500",
                "back", "tap Image 1", "drag Panorama1 300 0", "wait 500", "drag Panorama1 -300 0");
            // Tapping the thumbnail at index 1 puts it in item 1, the next file (2) in item 2 and
            // the previous (0) in item 3.
            Assert.Contains(Slide(1, 1), screens[3]);
            Assert.Contains(Slide(2, 2), screens[3]);
            Assert.Contains(Slide(3, 0), screens[3]);
            Assert.Contains("Panorama #Panorama1 selected=1", screens[4]);
            // After swiping to item 2, which shows index 2, item 3 is refilled with index 3.
            Assert.Contains(Slide(3, 3), screens[5]);
            // Opening at index 0, the item behind wraps to the last file, index 29.
            Assert.Contains(Slide(3, 29), screens[7]);
            Assert.Contains("Panorama #Panorama1 selected=2", screens[8]);
            // Swiping back to item 3 (index 29) refills item 2 with index 28.
            Assert.Contains(Slide(2, 28), screens[9]);
            Assert.Contains("Panorama #Panorama1 selected=0", screens[10]);
        }

        [Fact]
        public void PinchZoomsADragPansAndDoubleTapResets()
        {
            string[] screens = Run("appbar 缓存", "wait 1000", "tap Image 1", "pinch Image1 2", "drag Image1 150 20", "doubletap Image1");
            Assert.Contains("scale=2,2 translate=0,0", screens[4]);
            Assert.Contains("scale=2,2 translate=150,20", screens[5]);
            // While zoomed, the horizontal drag pans the picture instead of swiping, so the
            // panorama stays on item 1.
            Assert.Contains("Panorama #Panorama1 selected=0", screens[5]);
            // No "scale=" at all: double tap removes the transform rather than setting it back to
            // 1.
            Assert.DoesNotContain("scale=", screens[6]);
        }
    }
}
