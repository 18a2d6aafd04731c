/*
 * Finds browser-compatibility warnings in page messages and replaces each one with a single
 * information prompt, using one of three routes. In a WinForms WebBrowser page, injected script
 * wraps alert and confirm and forwards matching messages to ScriptBridge.OnIeAlert through
 * window.external. A 200 ms timer scans top-level dialog windows and closes those whose text
 * matches. A CefSharp dialog handler suppresses matching JavaScript dialogs. Every route decides
 * through ShouldReplace and then calls ShowReplacePrompt. Attach does nothing until a document is
 * loaded, and a marker element stops it from injecting twice into one document.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MyTitlebar
{
    public static class AlertInterceptor
    {
        /// <summary>
        /// Phrases are matched as substrings, and both sides are lowercased, so entries that differ
        /// only in case match the same text. InterceptJs keeps its own lowercase list inside the
        /// page, separate from this one.
        /// </summary>
        static readonly string[] WarnKeywords = new[] {
            "不要使用IE", "禁止使用IE", "请勿使用IE", "请别使用IE", "不能使用IE", "无法使用IE", "不支持IE", "请更换浏览器", "请使用Chrome", "请使用chrome",
            "请使用谷歌", "请使用极速模式", "请使用360", "非IE浏览器", "请使用非IE", "浏览器不兼容", "浏览器不支持", "浏览器不受支持", "您的浏览器不兼容",
            "您的浏览器版本过低", "浏览器版本过低", "当前浏览器不兼容", "为了流畅体验", "不要使用IE浏览器", "请勿使用IE浏览器"
        };

        /// <summary>
        /// Returns true as soon as any keyword occurs in the text, and false for null or empty
        /// text. For example, a message containing "请使用Chrome浏览器" lowercases to "请使用chrome浏览器" and
        /// matches the "请使用chrome" entry.
        /// </summary>
        public static bool ShouldReplace(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            var t = text.ToLowerInvariant();
            foreach (var k in WarnKeywords)
                if (t.Contains(k.ToLowerInvariant())) return true;
            return false;
        }

        /// <summary>
        /// MessageBox.Show is modal and blocks its caller until the user dismisses it.
        /// </summary>
        public static void ShowReplacePrompt()
        {
            MessageBox.Show("请点击右上角\"极速模式\"打开游戏", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The window.__alertIntercepted flag makes a second run in the same window a no-op.
        /// Matching messages go to window.external.OnIeAlert when that exists. Errors from that
        /// call are swallowed. On a match, alert returns nothing and confirm returns false, so the
        /// page sees a cancel. Other messages pass through to the saved original functions.
        /// </summary>
        private const string InterceptJs = @"
(function() {
    if (window.__alertIntercepted) return;
    window.__alertIntercepted = true;
    var keywords = ['不要使用ie','请勿使用ie','禁止使用ie','请别使用ie','不能使用ie','无法使用ie','不支持ie','请更换浏览器','请使用chrome','请使用谷歌','请使用极速模式','请使用360','非ie浏览器','浏览器不兼容','浏览器不支持','浏览器不受支持','您的浏览器不兼容','您的浏览器版本过低','浏览器版本过低','当前浏览器不兼容','为了流畅体验','不要使用ie浏览器','请勿使用ie浏览器'];
    function isBlocked(msg) {
        var s = (msg || '').toString().toLowerCase();
        for (var i = 0; i < keywords.length; i++) {
            if (s.indexOf(keywords[i]) > -1) return true;
        }
        return false;
    }
    var origAlert = window.alert;
    window.alert = function(msg) {
        if (isBlocked(msg)) {
            try {
                var ext = window.external;
                if (ext && ext.OnIeAlert) { ext.OnIeAlert((msg || '').toString()); return; }
            } catch (e) {}
            return;
        }
        if (origAlert) return origAlert.call(window, msg);
    };
    var origConfirm = window.confirm;
    window.confirm = function(msg) {
        if (isBlocked(msg)) {
            try {
                var ext = window.external;
                if (ext && ext.OnIeAlert) { ext.OnIeAlert((msg || '').toString()); return false; }
            } catch (e) {}
            return false;
        }
        if (origConfirm) return origConfirm.call(window, msg);
        return false;
    };
})();
";

        /// <summary>
        /// Every exception is swallowed. A missing control or an unloaded document just returns, so
        /// injection happens only once a document exists.
        /// </summary>
        public static void Attach(WebBrowser wb)
        {
            try
            {
                if (wb == null || wb.IsDisposed) return;
                if (wb.Document == null || wb.Document.DomDocument == null) return;
                // An existing scripting object is kept rather than replaced, so OnIeAlert reaches
                // C# only when the bridge is the one installed.
                if (wb.ObjectForScripting == null)
                    wb.ObjectForScripting = new ScriptBridge(wb);

                // The marker element makes repeat calls on the same document do nothing. A newly
                // loaded document has no marker, so it gets a fresh injection.
                if (wb.Document.GetElementById("__alert_intercept__") != null) return;
                var script = wb.Document.CreateElement("script");
                script.SetAttribute("id", "__alert_intercept__");
                var head = wb.Document.GetElementsByTagName("head");
                // The script goes into head if there is one, otherwise into body; with neither,
                // nothing is injected.
                if (head.Count > 0) head[0].AppendChild(script);
                else if (wb.Document.Body != null) wb.Document.Body.AppendChild(script);
                else return;
                // If setting InnerText throws, the script text is set through the text attribute
                // instead; a failure of both is ignored.
                try { script.InnerText = InterceptJs; }
                catch { try { script.SetAttribute("text", InterceptJs); } catch { } }
            }
            catch { }
        }
    }

    /// <summary>
    /// ComVisible lets the WebBrowser control expose these public methods to page script as
    /// window.external.
    /// </summary>
    [ComVisible(true)]
    public class ScriptBridge
    {
        readonly WebBrowser _host;
        /// <summary>
        /// With this constructor _host stays null, and Download then passes that null to
        /// DownloadService.
        /// </summary>
        public ScriptBridge() { }
        public ScriptBridge(WebBrowser host) { _host = host; }
        /// <summary>
        /// The message is checked again in C#, so only text that ShouldReplace accepts brings up
        /// the prompt.
        /// </summary>
        public void OnIeAlert(string message)
        {
            if (AlertInterceptor.ShouldReplace(message))
                AlertInterceptor.ShowReplacePrompt();
        }
        /// <summary>
        /// Parameters are object so that script can pass any value or leave out trailing arguments;
        /// each one is converted through ToStr.
        /// </summary>
        public void Download(object url, object saveName = null, object gameName = null, object packageName = null)
        {
            DownloadService.RequestDownload(_host, ToStr(url), ToStr(saveName), ToStr(gameName), ToStr(packageName));
        }
        static string ToStr(object o)
        {
            // Both null and DBNull become null; anything else becomes its ToString result.
            if (o == null || o is System.DBNull) return null;
            return o.ToString();
        }
    }

    public static class IeDialogWatcher
    {
        static System.Windows.Forms.Timer timer;
        /// <summary>
        /// A modal prompt pumps messages, so timer ticks still fire while it is open; this flag
        /// makes those ticks skip instead of starting a nested scan.
        /// </summary>
        static bool inScan;

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")] static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);
        [DllImport("user32.dll")] static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll")] static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hWnd);

        const uint WM_CLOSE = 0x10;
        const int IDC_STATIC = 0xFFFF;

        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Calling Start a second time does nothing. A WinForms timer ticks on the UI thread that
        /// created it and needs a running message loop.
        /// </summary>
        public static void Start()
        {
            if (timer != null) return;
            timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                if (inScan) return;
                inScan = true;
                try { EnumWindows(ScanProc, IntPtr.Zero); }
                catch { }
                inScan = false;
            };
            timer.Start();
        }

        public static void Stop()
        {
            // Clearing the field allows Start to create a new timer later.
            if (timer != null) { timer.Stop(); timer.Dispose(); timer = null; }
        }

        /// <summary>
        /// Always returns true, so EnumWindows goes on through all top-level windows.
        /// </summary>
        static bool ScanProc(IntPtr hWnd, IntPtr lParam)
        {
            if (!IsWindow(hWnd)) return true;
            var cls = new System.Text.StringBuilder(64);
            GetClassName(hWnd, cls, cls.Capacity);
            // "#32770" is the standard Windows dialog class, which message boxes use.
            if (cls.ToString() != "#32770") return true;
            var text = new System.Text.StringBuilder(4096);
            var stat = GetDlgItem(hWnd, IDC_STATIC);
            // The text comes from the dialog's static label when there is one; if that is missing
            // or empty, the window title is read instead.
            if (stat != IntPtr.Zero) GetWindowText(stat, text, text.Capacity);
            if (text.Length == 0) GetWindowText(hWnd, text, text.Capacity);
            if (AlertInterceptor.ShouldReplace(text.ToString()))
            {
                // PostMessage queues the close and does not wait for it, then the prompt is shown
                // modally.
                PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                AlertInterceptor.ShowReplacePrompt();
            }
            return true;
        }
    }

    public class CefAlertDialogHandler : CefSharp.IJsDialogHandler, CefSharp.IDialogHandler
    {
        public bool OnJSDialog(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser,
            string originUrl, CefSharp.CefJsDialogType dialogType, string messageText,
            string defaultPromptText, CefSharp.IJsDialogCallback callback, ref bool suppressMessage)
        {
            try
            {
                // On a match the page dialog is suppressed, the prompt is shown, and the callback
                // continues with true, so a confirm resolves as accepted here.
                if (AlertInterceptor.ShouldReplace(messageText))
                {
                    suppressMessage = true;
                    AlertInterceptor.ShowReplacePrompt();
                    callback.Continue(true);
                    return true;
                }
            }
            catch { }
            // A message that doesn't match, or any exception, returns false, which leaves CEF to
            // show its default dialog.
            return false;
        }

        public bool OnBeforeUnloadDialog(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser,
            string messageText, bool isReload, CefSharp.IJsDialogCallback callback)
        {
            return false;
        }

        public void OnResetDialogState(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser) { }
        public void OnDialogDismissed(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser) { }
        public bool OnFileDialog(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser,
            CefSharp.CefFileDialogMode mode, string title, string defaultFilePath,
            System.Collections.Generic.List<string> acceptFilters,
            CefSharp.IFileDialogCallback callback)
        {
            // Returning false keeps CEF's default file dialog.
            return false;
        }
    }
}
