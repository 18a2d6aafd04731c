using System.Drawing;
using System.Windows.Forms;
using CefSharp.WinForms;

namespace MyTitlebar
{
    /// <summary>
    /// 主窗口：顶部栏右端“极速模式”按钮，下方 IE 内核页面；下载对话框都以它为 owner。
    /// </summary>
    public class Form2 : Form
    {
        public static Form2 Instance;

        private readonly string _url;
        private readonly WebBrowser wb;
        private readonly Button btnFast;

        public Form2(string url)
        {
            Instance = this;
            _url = url;
            Text = "MyTitlebar";
            Size = new Size(1024, 720);
            StartPosition = FormStartPosition.CenterScreen;

            wb = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };
            // Every completed document, frames included, gets the alert hooks and window.external.
            wb.DocumentCompleted += (s, e) => AlertInterceptor.Attach(wb);
            Controls.Add(wb);

            // Added after the page so that it docks first and keeps the top strip.
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = DownloadTheme.HeaderBottom };
            btnFast = new Button { Text = "极速模式", Dock = DockStyle.Right, Width = 100, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
            btnFast.Click += (s, e) => SwitchToChromium();
            bar.Controls.Add(btnFast);
            Controls.Add(bar);

            Load += (s, e) => IeDialogWatcher.Start();
            FormClosed += (s, e) => IeDialogWatcher.Stop();

            wb.Navigate(url);
        }

        /// <summary>
        /// Replaces the IE page by a Chromium view on the same address.
        /// </summary>
        private void SwitchToChromium()
        {
            string address = wb.Url != null ? wb.Url.AbsoluteUri : _url;
            ChromiumWebBrowser cef = new ChromiumWebBrowser(address)
            {
                Dock = DockStyle.Fill,
                MenuHandler = new MenuHandler(),
                JsDialogHandler = new CefAlertDialogHandler()
            };
            Controls.Remove(wb);
            wb.Dispose();
            Controls.Add(cef);
            // Docks last, so the fill takes only what the bar leaves.
            cef.BringToFront();
            btnFast.Enabled = false;
        }
    }
}
