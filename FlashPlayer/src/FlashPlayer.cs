/*
 * Opens a given URL in a CefSharp browser that can run PPAPI Flash from a pepflashplayer.dll
 * beside the executable. Program reads --url, --title and --devtools from the command line, adds
 * Flash and plugin switches to the CEF settings, and initializes CEF before it builds and runs a
 * FlashForm. Cef.Initialize has to come first, because the form's browser uses the global request
 * context. That context is the one FlashPreferenceHandler writes the plugin preference to once it
 * is ready. The form, the F12 keyboard handler and the context-menu handler all call the same
 * ToggleDevTools delegate, so they all share one open/closed flag.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace FlashPlayer
{
    /// <summary>
    /// 内部Flash窗体
    ///
    /// - 支持显示开发者工具
    /// </summary>
    public class FlashForm : Form
    {
        private readonly ChromiumWebBrowser wb;
        /// <summary>
        /// Only ToggleDevTools changes this flag, and it decides whether the next call closes or
        /// opens DevTools.
        /// </summary>
        private bool devToolsOpened;

        public FlashForm(string url, string title, bool openDevTools = false)
        {
            Text = string.IsNullOrEmpty(title) ? "FlashPlayer" : title;
            Name = Text;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Puts the window far outside normal desktop coordinates. With no border and no
            // taskbar button, the form does not show up in ordinary screen layouts.
            Location = new Point(-30000, -30000);
            Size = new Size(640, 480);

            // Uses the global request context, which is the same context FlashPreferenceHandler
            // sets the plugin preference on.
            wb = new ChromiumWebBrowser(url, Cef.GetGlobalRequestContext());
            // Turns plugins on for this browser so the Flash plugin registered through the
            // command-line switches can load.
            wb.BrowserSettings = new BrowserSettings { Plugins = CefState.Enabled };
            wb.Dock = DockStyle.Fill;
            Controls.Add(wb);

            // The browser handles F12 and the right-click menu itself, because key presses that
            // reach the page may not pass through the form's KeyDown.
            wb.KeyboardHandler = new F12KeyboardHandler(ToggleDevTools);
            wb.MenuHandler = new DevToolsMenuHandler(ToggleDevTools);

            // KeyPreview lets the form see F12 before its child controls do, which is a second
            // route to the toggle.
            KeyPreview = true;
            KeyDown += OnKeyDown;

            if (openDevTools)
            {
                // DevTools opens once, on the first Shown event, and not inside the constructor.
                Shown += (s, e) => ToggleDevTools();
            }

            FormClosed += (s, e) =>
            {
                // Frees the browser when the form closes; any exception during dispose is
                // swallowed.
                try { wb.Dispose(); } catch { }
            };
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F12)
            {
                ToggleDevTools();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// 切换开发者工具
        /// </summary>
        internal void ToggleDevTools()
        {
            try
            {
                if (devToolsOpened)
                {
                    wb.GetBrowser().CloseDevTools();
                    devToolsOpened = false;
                }
                else
                {
                    wb.ShowDevTools();
                    devToolsOpened = true;
                }
            }
            catch (Exception ex)
            {
                // The message box is guarded too, so a failure here can't escape out of a key or
                // menu callback.
                try { MessageBox.Show("打开开发者工具失败:" + ex.Message, "FlashPlayer"); }
                catch { }
            }
        }
    }

    /// <summary>
    /// F12 快捷键处理器
    /// </summary>
    internal class F12KeyboardHandler : CefSharp.IKeyboardHandler
    {
        private readonly Action toggleDevTools;
        public F12KeyboardHandler(Action toggleDevTools)
        {
            this.toggleDevTools = toggleDevTools;
        }

        public bool OnPreKeyEvent(IWebBrowser browserControl, CefSharp.IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            // Keys values are the Windows virtual-key codes; only RawKeyDown is matched so one
            // press toggles once, not again on the Char/KeyUp events.
            if (type == KeyType.RawKeyDown && windowsKeyCode == (int)Keys.F12)
            {
                toggleDevTools();
                // Returning true marks the key event as handled, so the page does not receive this
                // F12.
                isKeyboardShortcut = true;
                return true;
            }
            return false;
        }

        public bool OnKeyEvent(IWebBrowser browserControl, CefSharp.IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            return false;
        }
    }

    /// <summary>
    /// 右键菜单：开发者工具
    /// </summary>
    internal class DevToolsMenuHandler : CefSharp.IContextMenuHandler
    {
        /// <summary>
        /// CEF keeps command IDs from UserFirst upward for custom items, so this ID does not clash
        /// with the built-in commands.
        /// </summary>
        private const CefMenuCommand ShowDevTools = CefMenuCommand.UserFirst + 1;
        private readonly Action toggleDevTools;
        public DevToolsMenuHandler(Action toggleDevTools)
        {
            this.toggleDevTools = toggleDevTools;
        }

        public void OnBeforeContextMenu(IWebBrowser browserControl, CefSharp.IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Adds a separator and the DevTools item after whatever default items CEF has already
            // put in the model.
            model.AddSeparator();
            model.AddItem(ShowDevTools, "开发者工具 (F12)");
        }

        public bool OnContextMenuCommand(IWebBrowser browserControl, CefSharp.IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            if (commandId != ShowDevTools) return false;
            toggleDevTools();
            return true;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, CefSharp.IBrowser browser, IFrame frame) { }

        public bool RunContextMenu(IWebBrowser browserControl, CefSharp.IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // Returning false lets CEF show its own menu, which includes the item added above.
            return false;
        }
    }

    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            MainInner(args);
        }

        private static void MainInner(string[] args)
        {
            string url = null, title = null;
            bool openDevTools = false;
            // A value after --url or --title is read but not skipped, so the next pass checks it
            // as a flag as well. For example, "--url --devtools" sets url to "--devtools" and also
            // sets openDevTools. If a flag is repeated, the last value wins.
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "--url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    url = args[i + 1];
                }
                else if (string.Equals(args[i], "--title", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    title = args[i + 1];
                }
                else if (string.Equals(args[i], "--devtools", StringComparison.OrdinalIgnoreCase))
                {
                    openDevTools = true;
                }
            }

            // Without a URL, the program exits before CEF is initialized or any window is made.
            if (string.IsNullOrEmpty(url)) return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var settings = new CefSettings { Locale = "zh-CN" };
            settings.LogSeverity = LogSeverity.Disable;

            // 使用本地的 pepflashplayer.dll（做到零 Flash 下载依赖）
            var flashPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pepflashplayer.dll");
            // This fallback is used when the DLL's version info can't be read or has no
            // FileVersion.
            var flashVer = "32.0.0.171";
            try
            {
                var ver = FileVersionInfo.GetVersionInfo(flashPath);
                if (ver != null && !string.IsNullOrEmpty(ver.FileVersion))
                {
                    flashVer = ver.FileVersion.Replace(',', '.');
                }
            }
            catch { }
            settings.CefCommandLineArgs.Add("ppapi-flash-path", flashPath);
            settings.CefCommandLineArgs.Add("ppapi-flash-version", flashVer);

            // 通过命令行参数使 Flash 插件默认通过，避免授权弹窗。
            settings.CefCommandLineArgs.Add("always-authorize-plugins", "1");
            settings.CefCommandLineArgs.Add("allow-outdated-plugins", "1");
            // Turns off proxy auto-detection and proxy use, so requests go out directly.
            settings.CefCommandLineArgs.Add("proxy-auto-detect", "0");
            settings.CefCommandLineArgs.Add("no-proxy-server", "1");

            // Has to run before FlashForm is built, because the form calls
            // Cef.GetGlobalRequestContext.
            Cef.Initialize(settings, performDependencyCheck: true,
                browserProcessHandler: new FlashPreferenceHandler());

            Application.Run(new FlashForm(url, title, openDevTools));
        }
    }

    /// <summary>
    /// 通过 Chromium 偏好设置项强制启用 PPAPI Flash 并跳过插件授权弹窗。
    /// </summary>
    internal class FlashPreferenceHandler : IBrowserProcessHandler
    {
        void IBrowserProcessHandler.OnContextInitialized()
        {
            try
            {
                var ctx = Cef.GetGlobalRequestContext();
                // The preference is written only if the context exists and reports that it can be
                // set. Any exception is swallowed, so startup carries on without the preference.
                if (ctx != null && ctx.CanSetPreference("profile.default_content_setting_values.plugins"))
                {
                    ctx.SetPreference("profile.default_content_setting_values.plugins", 1, out _);
                }
            }
            catch { }
        }

        /// <summary>
        /// These members are empty implementations that the interface requires.
        /// </summary>
        void IBrowserProcessHandler.OnScheduleMessagePumpWork(long delay) { }
        public void Dispose() { }
    }
}
