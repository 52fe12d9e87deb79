/*
 * Checks the search page by sending commands to the phone shell through Phone's Run and Search and
 * matching the printed output, where element k follows the k-th command. The loopback service
 * answers "cat" with pictures cat01 to cat45, 40 to a page, and the app caches each thumbnail
 * under small/ by a name made from its URL. The tests cover the start screen and leaving, result
 * rows and paging, the no-result and failure boxes, focus styling, the app bar, and a background
 * that changes to a cached big picture.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace PicSearch.Tests
{
    public class MainPageTests : Phone
    {
        [Fact]
        public void StartShowsTheSearchPageAndBackLeaves()
        {
            string[] screens = Run("back");
            Assert.Contains("background: background.jpg 480x800", screens[0]);
            Assert.Contains("StackPanel #MaskStackPanel opacity=0.5\n", screens[0]);
            Assert.Contains("TextBox #SearchTextBox opacity=0.8 \"搜索图片\"", screens[0]);
            Assert.Contains("appbar: 缓存 | 设置 | 关于", screens[0]);
            // Back on the start page closes the app, so the output after it holds only the echoed
            // command and the closing line.
            Assert.Equal("back\napp closed\n", screens[1]);
        }

        [Fact]
        public void SearchShowsThumbnailsInRowsOfFourAndReadsThemFromTheCacheLater()
        {
            string[] screens = Search();
            Assert.Contains("progress: 搜索中...", screens[2]);
            // (?m) lets ^ match at each line start; a row is a StackPanel at indent 8 followed by
            // exactly four Images at indent 10, so 40 results give 10 rows.
            Assert.Equal(10, Count(screens[2], "(?m)^ {8}StackPanel\n( {10}Image width=102 picture 120x\\d+\n){4}"));
            Assert.Equal(40, Store.GetFileNames("small/*").Length);
            Assert.Contains("http___image.baidu.com_thumb_cat01.jpg", Store.GetFileNames("small/*"));

            // Overwriting the cached file with a 60x60 picture shows that the second search takes
            // the thumbnail from the cache, not from the service.
            Put("small/http___image.baidu.com_thumb_cat01.jpg", 60, 60);
            screens = Search();
            Assert.Contains("Image width=102 picture 60x60\n", screens[2]);
        }

        [Fact]
        public void ScrollingToTheBottomLoadsTheNextPage()
        {
            string[] screens = Search("scroll ImgListScrollViewer end", "scroll ImgListScrollViewer end",
                "scroll ImgListScrollViewer 0", "scroll ImgListScrollViewer end");
            // The service has 45 cat pictures, so the second page holds 5: 40 + 5 = 45.
            Assert.Equal(45, Count(screens[3], "Image width=102"));
            Assert.DoesNotContain("[MessageBox]", screens[3]);
            // The third page is empty and gives the no-result box.
            Assert.Contains("[MessageBox] 无结果", screens[4]);
            // Scrolling up and back down does not show the box again.
            Assert.DoesNotContain("[MessageBox]", screens[6]);

            // Again, with both pages read from the cache: the short last one too lets the next page load.
            Assert.Contains("[MessageBox] 无结果", Search("scroll ImgListScrollViewer end", "scroll ImgListScrollViewer end")[4]);
        }

        [Fact]
        public void SearchWithNoResultsOrNoServiceSaysSo()
        {
            Assert.Contains("[MessageBox] 无结果: 抱歉，没有搜索到图片。请换一个词试试。", Run("text SearchTextBox zebra", "key SearchTextBox Enter")[2]);
            // Phone's Script stops the service at "offline", so the search fails; the box has an
            // empty caption.
            Assert.Contains("[MessageBox] : 加载失败，请重试", Run("offline", "text SearchTextBox cat", "key SearchTextBox Enter")[2]);

            // An item without a big picture is skipped, and the next keeps its own.
            Put("small/http___image.baidu.com_thumb_cat02.jpg", 60, 60);
            string[] screens = RunAnswering("{\"data\":[{\"thumbURL\":\"http://image.baidu.com/thumb/cat01.jpg\"}," +
                "{\"thumbURL\":\"http://image.baidu.com/thumb/cat02.jpg\",\"objURL\":\"http://image.baidu.com/obj/cat02.jpg\"}]}",
                "text SearchTextBox cat", "key SearchTextBox Enter", "tap Image 1");
            // The item without objURL does not end the app, and only one thumbnail is listed, from
            // the cached 60x60 file.
            Assert.DoesNotContain("app ended", screens[2]);
            Assert.Contains("Image width=102 picture 60x60\n", screens[2]);
            // Tapping the first thumbnail opens cat02, since the first item was skipped.
            Assert.Contains("来源：http://image.baidu.com/obj/cat02.jpg", screens[3]);
        }

        [Fact]
        public void FocusDarkensTheMaskAndSelectsTheText()
        {
            string[] screens = Run("tap SearchTextBox", "tap MaskStackPanel");
            // Focus raises the mask to 0.8 and drops the text box's 0.8 opacity; tapping the mask
            // restores both.
            Assert.Contains("StackPanel #MaskStackPanel opacity=0.8\n", screens[1]);
            Assert.Contains("TextBox #SearchTextBox \"搜索图片\" focused selected\n", screens[1]);
            Assert.Contains("StackPanel #MaskStackPanel opacity=0.5\n", screens[2]);
            Assert.Contains("TextBox #SearchTextBox opacity=0.8 \"搜索图片\"\n", screens[2]);
        }

        [Fact]
        public void BackClearsTheSearchBeforeLeaving()
        {
            string[] screens = Search("back", "back");
            // The first back only clears: the placeholder returns and no Image is left; the second
            // back closes the app.
            Assert.Contains("\"搜索图片\"", screens[3]);
            Assert.DoesNotContain("Image", screens[3]);
            Assert.EndsWith("app closed\n", screens[4]);
        }

        [Fact]
        public void SettingsClearsTheSearchAndAboutShowsTheMessage()
        {
            string[] screens = Search("appbar 设置", "appbar 关于");
            Assert.DoesNotContain("Image", screens[3]);
            Assert.Contains("[MessageBox] 关于软件: 作者：developer@mail.example / 日期：2012-02-20", screens[4]);
        }

        [Fact]
        public void BackgroundBecomesACachedBigPictureEveryTenSeconds()
        {
            string[] screens = Search("tap Image 1", "back", "wait 9000", "wait 1000");
            string big = Regex.Match(screens[3], "来源：http://image.baidu.com/obj/cat(\\d+)").Groups[1].Value;
            Assert.Contains("background: background.jpg", screens[5]);
            // The tapped picture is the only one in big/, so after ten seconds the background is
            // identified by its size from Size; at nine it has not yet changed.
            Assert.Contains("background: " + Size(int.Parse(big)) + "\n", screens[6]);
        }
    }
}
