/*
 * Tests the FlashPlayer program by invoking its non-public static Program.Main through reflection
 * on the shared UI thread. Ui.Answer catches the FlashForm once it is shown, and RunFlash runs the
 * test's checks inside that answer and then closes the form, which lets Main return. Values seen
 * on the UI thread are kept in locals and asserted after Ui.Run returns. One test starts the real
 * executable as a separate process, and one drives the F12 keyboard handler and the DevTools menu
 * handler directly with null browser arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using FlashPlayer;
using Xunit;

namespace Tests
{
    public class FlashPlayerTests
    {
        private static bool DevToolsOpen()
        {
            // A DevTools window is recognised only by its title and by being visible among the
            // open forms.
            return Application.OpenForms.Cast<Form>().Any(f => f.Text == "DevTools" && f.Visible);
        }

        /// <summary>
        /// Runs FlashPlayer's Main as the program starts it; once its window is shown, calls
        /// whileOpen with it and then closes it, which ends Main.
        /// </summary>
        private static FlashForm RunFlash(Action<FlashForm> whileOpen, params string[] args)
        {
            FlashForm seen = null;
            // Main is static and non-public, so both binding flags are needed to find it.
            MethodInfo main = typeof(FlashForm).Assembly.GetType("FlashPlayer.Program")
                .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            Ui.Run(() =>
            {
                using (Ui.Answer(f =>
                {
                    if (!(f is FlashForm)) return false;
                    seen = (FlashForm)f;
                    try { whileOpen(seen); }
                    finally { seen.Close(); }
                    return true;
                }))
                {
                    // args is wrapped in an object array because Invoke takes the parameter list;
                    // Main's single parameter is the whole string array.
                    main.Invoke(null, new object[] { args });
                }
            });
            // Stays null if no FlashForm was ever shown, for example when Main returned early.
            return seen;
        }

        [Fact]
        public void StartWithoutUrlExitsAtOnceWithNoWindow()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FlashPlayer.exe");
            // The trailing "--url" has no value. UseShellExecute false starts the executable
            // directly, so ExitCode can be read.
            using (Process p = Process.Start(new ProcessStartInfo(exe, "--title T --devtools --url") { UseShellExecute = false }))
            {
                // Allows 20 seconds; the program is expected to exit on its own with code 0.
                Assert.True(p.WaitForExit(20000), "FlashPlayer kept running without a url");
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void StartOpensHiddenWindowOnUrlWithFlashSwitches()
        {
            ChromiumWebBrowser wb = null;
            // The assertions expect option names to match regardless of case, the later --url to
            // win, and a trailing --title with no value to keep "Game".
            FlashForm form = RunFlash(f => wb = Ui.All<ChromiumWebBrowser>(f).Single(),
                "--URL", "http://127.0.0.1:9/first", "--Title", "Game", "--url", "http://127.0.0.1:9/game.swf", "--title");

            Assert.Equal("Game", form.Text);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Assert.False(form.ShowInTaskbar);
            Assert.Equal(new System.Drawing.Point(-30000, -30000), form.Location);
            Assert.Equal(new System.Drawing.Size(640, 480), form.Size);
            Assert.Equal("http://127.0.0.1:9/game.swf", wb.Address);
            Assert.Equal(CefState.Enabled, wb.BrowserSettings.Plugins);

            // Cef.Settings is still readable after the window has closed, because it is
            // process-wide state.
            CefSettings settings = Cef.Settings;
            Assert.Equal("zh-CN", settings.Locale);
            Assert.Equal(LogSeverity.Disable, settings.LogSeverity);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pepflashplayer.dll"), settings.CefCommandLineArgs["ppapi-flash-path"]);
            // No plug-in file beside the program: the version falls back.
            Assert.Equal("32.0.0.171", settings.CefCommandLineArgs["ppapi-flash-version"]);
            Assert.Equal("1", settings.CefCommandLineArgs["always-authorize-plugins"]);
            Assert.Equal("1", settings.CefCommandLineArgs["no-proxy-server"]);
            // The plug-in content setting is read from the global request context's preferences
            // and must be 1.
            Assert.Equal(1, Cef.GetGlobalRequestContext().GetPreference("profile.default_content_setting_values.plugins"));
        }

        [Fact]
        public void DevToolsToggleFromStartF12AndContextMenu()
        {
            // Each flag starts at the opposite of its expected value, so a callback that never
            // sets it fails the test.
            bool openedAtStart = false, afterFormF12 = true, afterBrowserF12 = false, afterMenu = true, browserKeyHandled = false;
            FlashForm form = RunFlash(f =>
            {
                ChromiumWebBrowser wb = Ui.All<ChromiumWebBrowser>(f).Single();
                Ui.WaitFor(DevToolsOpen, "DevTools opened by --devtools");
                openedAtStart = true;

                // F12 on the form is expected to toggle DevTools closed.
                Ui.Raise(f, "OnKeyDown", new KeyEventArgs(Keys.F12));
                afterFormF12 = DevToolsOpen();

                KeyEventArgs key = new KeyEventArgs(Keys.F12);
                // F12 on the browser control must be marked handled and must reopen DevTools.
                Ui.Raise(wb, "OnKeyDown", key);
                browserKeyHandled = key.Handled;
                afterBrowserF12 = DevToolsOpen();

                MenuModel model = new MenuModel();
                wb.MenuHandler.OnBeforeContextMenu(wb, wb.GetBrowser(), null, null, model);
                // Finds the menu item by its label; null labels are treated as empty strings.
                int item = Enumerable.Range(0, model.Count).Single(i => (model.GetLabelAt(i) ?? "").Contains("开发者工具"));
                // An assertion failing here is caught by Ui.Answer, which closes the form and
                // fails the test at the end of Ui.Run.
                Assert.True(wb.MenuHandler.OnContextMenuCommand(wb, wb.GetBrowser(), null, null, model.GetCommandIdAt(item), CefEventFlags.None));
                afterMenu = DevToolsOpen();
            }, "--url", "http://127.0.0.1:9/game.swf", "--DevTools");

            // No --title was given, so the default title is expected.
            Assert.Equal("FlashPlayer", form.Text);
            Assert.True(openedAtStart);
            Assert.False(afterFormF12);
            Assert.True(browserKeyHandled);
            Assert.True(afterBrowserF12);
            Assert.False(afterMenu);
        }

        [Fact]
        public void HandlersToggleOnlyForTheirOwnKeyAndCommand()
        {
            int toggles = 0;
            F12KeyboardHandler keys = new F12KeyboardHandler(() => toggles++);
            bool shortcut = false;
            // 0x7B and 0x7A are the Windows virtual-key codes for F12 and F11. A key-up event,
            // another key, and OnKeyEvent must all leave the counter at 0; only a RawKeyDown of
            // F12 in OnPreKeyEvent toggles and sets shortcut.
            Assert.False(keys.OnPreKeyEvent(null, null, KeyType.KeyUp, 0x7B, 0, CefEventFlags.None, false, ref shortcut));
            Assert.False(keys.OnPreKeyEvent(null, null, KeyType.RawKeyDown, 0x7A, 0, CefEventFlags.None, false, ref shortcut));
            Assert.False(shortcut);
            Assert.False(keys.OnKeyEvent(null, null, KeyType.RawKeyDown, 0x7B, 0, CefEventFlags.None, false));
            Assert.Equal(0, toggles);
            Assert.True(keys.OnPreKeyEvent(null, null, KeyType.RawKeyDown, 0x7B, 0, CefEventFlags.None, false, ref shortcut));
            Assert.True(shortcut);
            Assert.Equal(1, toggles);

            // Shares the toggles counter, so the final count of 1 shows that the menu calls below
            // toggled nothing.
            DevToolsMenuHandler menu = new DevToolsMenuHandler(() => toggles++);
            MenuModel model = new MenuModel();
            model.AddItem(CefMenuCommand.Reload, "Reload");
            menu.OnBeforeContextMenu(null, null, null, null, model);
            // The handler keeps the existing Reload item at index 0.
            Assert.Equal(CefMenuCommand.Reload, model.GetCommandIdAt(0));
            Assert.False(menu.OnContextMenuCommand(null, null, null, null, CefMenuCommand.Reload, CefEventFlags.None));
            // Returning false from RunContextMenu leaves the menu to CefSharp's default display.
            Assert.False(menu.RunContextMenu(null, null, null, null, model, null));
            Assert.Equal(1, toggles);
        }
    }
}
