/*
 * Tests MyTitlebar's main window, Form2: starting it through the non-public Program.Main with a
 * URL, the alert interception on both the WebBrowser page and the Chromium browser, and the "极速模式"
 * button that swaps the page for a ChromiumWebBrowser. Values seen on the UI thread are kept in
 * locals and asserted after Ui.Run returns. IeDialogWatcher's private static timer field, read by
 * reflection, tells whether the watcher is running.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using MyTitlebar;
using Xunit;

namespace Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// The message expected in place of each warning alert.
        /// </summary>
        private const string Prompt = "请点击右上角\"极速模式\"打开游戏";

        private sealed class Callback : IJsDialogCallback
        {
            /// <summary>
            /// Stays null when Continue was never called.
            /// </summary>
            public bool? Continued;
            public void Continue(bool success) { Continued = success; }
        }

        private static bool WatcherRunning()
        {
            // A non-null static timer means the watcher is running; null means it is stopped.
            return typeof(IeDialogWatcher).GetField("timer", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null) != null;
        }

        [Fact]
        public void StartOpensForm2OnTheUrlWithWatcherRunning()
        {
            Form2 seen = null;
            bool instanceSet = false, watching = false;
            WebBrowser page = null;
            MethodInfo main = typeof(Form2).Assembly.GetType("MyTitlebar.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            Ui.Run(() =>
            {
                using (Ui.Answer(f =>
                {
                    if (!(f is Form2)) return false;
                    seen = (Form2)f;
                    // Checked while the form is still open, before Close.
                    instanceSet = Form2.Instance == seen;
                    watching = WatcherRunning();
                    page = Ui.All<WebBrowser>(f).Single();
                    f.Close();
                    return true;
                }))
                {
                    // The URL array is wrapped in an object array so that it is passed as Main's
                    // single parameter.
                    main.Invoke(null, new object[] { new[] { "http://127.0.0.1:9/game" } });
                }
            });

            Assert.NotNull(Cef.Settings);
            Assert.True(instanceSet);
            Assert.True(watching);
            // Read after Main returned, so the watcher must have stopped when the form closed.
            Assert.False(WatcherRunning());
            Assert.Equal(DockStyle.Fill, page.Dock);
            Assert.True(page.ScriptErrorsSuppressed);
        }

        [Fact]
        public void WarningAlertsShowTheFastModePromptOthersPass()
        {
            List<string> shown = new List<string>();
            Callback warned = new Callback(), plain = new Callback();
            // Each flag starts at the opposite of its expected value, so an unset flag fails the
            // test.
            bool suppressWarned = false, suppressPlain = false, warnedHandled = true, plainHandled = true;
            Ui.Run(() =>
            {
                using (Ui.RecordMessages(shown))
                {
                    ScriptBridge bridge = new ScriptBridge(new WebBrowser());
                    // Only the first alert is expected to be replaced by the prompt; the second is
                    // expected to show nothing.
                    bridge.OnIeAlert("请使用Chrome浏览器访问");
                    bridge.OnIeAlert("欢迎回来");
                    CefAlertDialogHandler handler = new CefAlertDialogHandler();
                    // The warning dialog is expected to be handled, suppressed and continued with
                    // true. The plain one returns false and leaves its callback untouched, so
                    // CefSharp applies its default handling.
                    warnedHandled = handler.OnJSDialog(null, null, "", CefJsDialogType.Alert, "您的浏览器版本过低", "", warned, ref suppressWarned);
                    plainHandled = handler.OnJSDialog(null, null, "", CefJsDialogType.Alert, "保存成功", "", plain, ref suppressPlain);
                }
            });

            // One prompt comes from the IE alert and one from the Chromium warning; neither plain
            // alert added a message.
            Assert.Equal(new[] { Prompt, Prompt }, shown);
            Assert.True(warnedHandled);
            Assert.True(suppressWarned);
            Assert.True(warned.Continued);
            Assert.False(plainHandled);
            Assert.False(suppressPlain);
            Assert.Null(plain.Continued);
        }

        [Fact]
        public void ShouldReplaceIgnoresCaseAndEmptyText()
        {
            // The lowercase "ie" and the uppercase "CHROME" both match; null and empty text both
            // return false.
            Assert.True(AlertInterceptor.ShouldReplace("请勿使用ie浏览器"));
            Assert.True(AlertInterceptor.ShouldReplace("请使用CHROME打开"));
            Assert.False(AlertInterceptor.ShouldReplace("请使用手机打开"));
            Assert.False(AlertInterceptor.ShouldReplace(""));
            Assert.False(AlertInterceptor.ShouldReplace(null));
        }

        [Fact]
        public void FastModeSwapsThePageForChromiumWithHandlers()
        {
            ChromiumWebBrowser cef = null;
            bool pageLeft = true, belowBar = false;
            Ui.Run(() =>
            {
                // Built directly, without Main, so no watcher is started here.
                Form2 main = new Form2("http://127.0.0.1:9/game");
                main.Show();
                Button fast = Ui.ButtonOf(main, "极速模式");
                Assert.Equal(DockStyle.Right, fast.Dock);
                fast.PerformClick();
                // Lets queued messages run before the controls are inspected.
                Application.DoEvents();
                cef = Ui.All<ChromiumWebBrowser>(main).Single();
                pageLeft = Ui.All<WebBrowser>(main).Any();
                // True only when the bar holding the button is docked at the top and the browser
                // starts at or below its bottom edge.
                belowBar = cef.Top >= fast.Parent.Bottom && fast.Parent.Dock == DockStyle.Top;
            });

            Assert.Equal("http://127.0.0.1:9/game", cef.Address);
            Assert.False(pageLeft);
            Assert.True(belowBar);
            Assert.IsType<MenuHandler>(cef.MenuHandler);
            Assert.IsType<CefAlertDialogHandler>(cef.JsDialogHandler);

            // What a right click would show: the page's items, all taken out by the handler.
            MenuModel model = new MenuModel();
            model.AddItem(CefMenuCommand.Back, "Back");
            model.AddItem(CefMenuCommand.Reload, "Reload");
            cef.MenuHandler.OnBeforeContextMenu(cef, cef.GetBrowser(), null, null, model);
            // Every item the page offered is removed, and RunContextMenu returns false.
            Assert.Equal(0, model.Count);
            Assert.False(cef.MenuHandler.RunContextMenu(cef, cef.GetBrowser(), null, null, model, null));
        }
    }
}
