/*
 * Starts a download requested by the embedded web page. It validates the address, then on the main
 * window's UI thread checks the download history for an earlier copy. If one exists, it asks the
 * user whether to run it, re-download or cancel, and otherwise opens a DownloadForm centered over
 * that window. Results go back to the page through its onBoxDownloadResult script function,
 * marshalled to the browser's thread.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace MyTitlebar
{
    public static class DownloadService
    {
        /// <summary>
        /// Enables TLS 1.0 to 1.2 for later web requests in this process; the exception is
        /// swallowed because one thrown from a static constructor would leave the whole class
        /// unusable.
        /// </summary>
        static DownloadService()
        {
            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }
        }

        public static void RequestDownload(WebBrowser host, string url, string saveName, string gameName, string packageName)
        {
            // A null or blank URL is ignored silently, while an address that is not http or https
            // is reported to the page as a failure.
            string address = (url ?? "").Trim();
            if (address.Length == 0) return;
            if (!address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                NotifyPage(host, false, "下载地址无效: " + address, "");
                return;
            }

            Form2 owner = Form2.Instance;
            if (owner == null || owner.IsDisposed) return;

            // The work runs on the owner's UI thread because it reads the browser's Url and shows
            // forms.
            Action work = () =>
            {
                string landing = GetPageUrl(host);

                string dupKey = DownloadHistory.MakeKey(gameName, saveName, address);
                if (!string.IsNullOrEmpty(dupKey))
                {
                    string existing = DownloadHistory.Get(dupKey);
                    if (existing != null)
                    {
                        DuplicateAction action;
                        using (DownloadDuplicateForm dup = new DownloadDuplicateForm())
                        {
                            dup.ShowDialog(owner);
                            action = dup.Action;
                        }
                        if (action == DuplicateAction.RunGame)
                        {
                            bool ok = EmulatorHelper.OpenGame(packageName);
                            // If opening by package name fails, the value stored in the history is
                            // passed to InstallAndRun as a second attempt.
                            if (!ok) ok = EmulatorHelper.InstallAndRun(existing) == "OK";
                            if (!ok)
                                MessageBox.Show(owner,
                                    "未能打开游戏，请确认已安装 MuMu 模拟器。",
                                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        // ReDownload falls through and starts a fresh DownloadForm with the same
                        // key.
                        if (action == DuplicateAction.Cancel) return;
                    }
                }

                DownloadForm f = new DownloadForm(host, address, saveName, landing, dupKey);
                CenterOnOwner(f, owner);
                f.Show(owner);
            };

            if (owner.InvokeRequired)
                owner.BeginInvoke(work);
            else
                work();
        }

        /// <summary>
        /// Example: owner bounds (100, 100, 1000, 700) and a 500 by 214 child give a location of
        /// (350, 343).
        /// </summary>
        private static void CenterOnOwner(Form child, Form owner)
        {
            try
            {
                if (child == null || owner == null || owner.IsDisposed) return;
                Rectangle r = owner.Bounds;
                int x = r.Left + (r.Width - child.Width) / 2;
                int y = r.Top + (r.Height - child.Height) / 2;
                child.StartPosition = FormStartPosition.Manual;
                child.Location = new Point(x, y);
            }
            catch { }
        }

        /// <summary>
        /// Returns the page's absolute URL only for http or https pages, and an empty string for
        /// other schemes, no page or any error.
        /// </summary>
        private static string GetPageUrl(WebBrowser host)
        {
            try
            {
                if (host == null || host.IsDisposed || host.Url == null) return "";
                Uri u = host.Url;
                if (!string.IsNullOrEmpty(u.Scheme) &&
                    (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                    return u.AbsoluteUri;
            }
            catch { }
            return "";
        }

        public static void NotifyPage(WebBrowser host, bool success, string message, string savePath)
        {
            if (host == null || host.IsDisposed) return;
            try
            {
                if (host.InvokeRequired)
                {
                    // Calls from other threads are posted to the browser's thread, since a
                    // WinForms control must be used on the thread that created it.
                    host.BeginInvoke(new Action(delegate { NotifyPageCore(host, success, message, savePath); }));
                    return;
                }
                NotifyPageCore(host, success, message, savePath);
            }
            catch { }
        }

        private static void NotifyPageCore(WebBrowser host, bool success, string message, string savePath)
        {
            try
            {
                if (host.IsDisposed || host.Document == null) return;
                // Passes success, message and save path to the page script, with nulls turned into
                // empty strings; any exception is swallowed.
                host.Document.InvokeScript("onBoxDownloadResult", new object[] { success, message ?? "", savePath ?? "" });
            }
            catch { }
        }
    }
}
