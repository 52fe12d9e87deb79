/*
 * Sets up the phone application and holds the data that pages hand to one another. The constructor
 * registers the unhandled-exception handler, builds a TransitionFrame as the root frame, and makes
 * it the RootVisual only after its first navigation. The handler for that first navigation then
 * unsubscribes itself. Both failure handlers break into the debugger only while one is attached.
 * The public fields are filled by one page and read by another: CachePhotos writes CurrentImgPath
 * and FileNames, and ShowPicPage reads the URI fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Collections.Generic;

namespace PicSearch
{
    public partial class App : Application
    {
        /// <summary>
        /// 提供对 Silverlight 电话应用程序的根框架的简便访问。
        /// </summary>
        /// <returns>电话应用程序的根框架。</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }
        /// <summary>
        /// ShowPicPage looks this up in SmallUriList, and the index it finds also picks the entry
        /// in BigUriList. The two lists must therefore be parallel, and the URI must be in
        /// SmallUriList, because IndexOf returning -1 would make the list access throw.
        /// </summary>
        public Uri CurrentSmallPicUri;
        public List<Uri> SmallUriList;
        public List<Uri> BigUriList;
        /// <summary>
        /// CachePhotos sets this to the Tag of the image last pressed, which is that file's
        /// isolated storage path.
        /// </summary>
        public string CurrentImgPath;
        /// <summary>
        /// CachePhotos assigns its own list object here before opening the slideshow, so removals
        /// it makes later show up in this list as well.
        /// </summary>
        public List<string> FileNames;
        /// <summary>
        /// 构造函数
        /// </summary>
        public App()
        {
            // 全局未经处理的异常处理程序。
            UnhandledException += new EventHandler<ApplicationUnhandledExceptionEventArgs>(Application_UnhandledException);

            // 标准 Silverlight 初始化
            InitializeComponent();

            // 特定于电话的初始化
            InitializePhoneApplication();

            // 在调试模式中显示图形分析信息。
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // 显示当前帧速率计数器。
                Application.Current.Host.Settings.EnableFrameRateCounter = true;

                // 禁用用于指示在特定帧的边界的应用程序空闲检测模式。
                //禁用此模式将允许在用户与应用程序交互时，尝试分析持久的页渲染。
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
        }

        // 应用程序启动时执行的代码。
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }

        // 应用程序激活时执行的代码。
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }

        // 应用程序停用时执行的代码。
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        // 应用程序关闭时执行代码(例如按下“后退”)。
        // 如果应用程序被终止，则本文中的代码不会被执行。
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }

        // 导航失败
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // Without a debugger the handler does nothing and leaves the failure unhandled.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // 当导航失败时，中断到调试器
                System.Diagnostics.Debugger.Break();
            }
        }

        // 一般未经处理的异常的处理程序
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // The exception is not marked handled here, so it continues as unhandled whether or
            // not a debugger is attached.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // 发生未经处理的异常；中断到调试器
                System.Diagnostics.Debugger.Break();
            }
        }

        #region 电话应用程序初始化

        // 避免双重初始化
        private bool phoneApplicationInitialized = false;

        // 请不要向此方法中添加任何其他代码
        private void InitializePhoneApplication()
        {
            // The flag set at the end keeps a second call from creating another frame and
            // subscribing the handlers twice.
            if (phoneApplicationInitialized)
                return;

            // 创建框架，但先不将它设置为 RootVisual；这允许初始
            // 屏幕保留活动状态，直到应用程序准备好呈现。
            RootFrame = new TransitionFrame();
            // On the first completed navigation this handler puts the frame on screen and then
            // removes itself, so it runs only once.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            //处理导航失败
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // 确保我们不再次初始化
            phoneApplicationInitialized = true;
        }

        // 请不要向此方法中添加任何其他代码
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // 将 RootVisual 设置为呈现应用程序的 RootFrame
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // 取消导航事件处理的关联；初始化后不再需要它
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }
}
