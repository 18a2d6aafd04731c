/*
 * Downloads one URL to a local file from a borderless rounded window. When shown, it probes the
 * server on a worker thread for a file name and size, then proposes a path in the last used or
 * default directory. Start validates that path and has a WebClient write to "<path>.part".
 * Progress events update the bar and speed, and completion moves the .part file over the target
 * and records it in DownloadHistory. Every outcome is reported to the host page through
 * DownloadService.NotifyPage. The _ended flag is shared by completion, the Cancel button, closing
 * the window and a failed start.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MyTitlebar
{
    // 自定义下载窗口
    public class DownloadForm : Form
    {
        /// <summary>
        /// Browser control passed to DownloadService.NotifyPage whenever an outcome is reported.
        /// </summary>
        private readonly WebBrowser _host;
        private readonly string _url;
        private readonly string _referer;
        /// <summary>
        /// Caller-supplied name; PickFileName prefers it over the name found by ProbeRemote.
        /// </summary>
        private readonly string _pageSaveName;
        /// <summary>
        /// Handed unchanged to DownloadHistory.Put, and only after the .part file was moved into
        /// place.
        /// </summary>
        private readonly string _key;                  // 下载历史 key
        /// <summary>
        /// Created only by StartDownload, so null means no transfer was ever started; OnCancelClick
        /// and OnFormClosed rely on that.
        /// </summary>
        private WebClient _wc;
        /// <summary>
        /// Proposed by OnShown, replaced by ChooseSavePath, then re-read from the text box and
        /// normalized by StartDownload.
        /// </summary>
        private string _finalPath;
        /// <summary>
        /// The transfer writes only here; the file reaches _finalPath only through the move in
        /// OnCompleted.
        /// </summary>
        private string _tmpPath;
        /// <summary>
        /// Set by OnCompleted, OnFormClosed and FinishAndNotify.
        /// </summary>
        private bool _ended;                           // 本次下载是否已结束
        private string _serverName;                    // 服务器返回的文件名
        /// <summary>
        /// -1 means unknown. It selects the percentage bar or the marquee in StartDownload and
        /// whether lblMeta shows a size.
        /// </summary>
        private long _totalBytes = -1;                 // 文件总大小

        /// <summary>
        /// _watch, _lastBytes and _lastStamp are the speed-sampling state, reset by each
        /// StartDownload.
        /// </summary>
        private Stopwatch _watch;
        private long _lastBytes;
        private long _lastStamp;
        /// <summary>
        /// True while the pointer is inside InCloseZone; it switches the header's hover circle on
        /// and off.
        /// </summary>
        private bool _closeHover;

        /// <summary>
        /// Used for header painting, close and drag hit tests, and as the y offset of the path box
        /// and browse button inside the card.
        /// </summary>
        private const int HeaderH = 58;   // 顶部圆角 header 高度
        private const int WinW = 560;
        private const int WinH = 348;

        /// <summary>
        /// ReleaseCapture and SendMessage are used only by BeginFormDrag.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        // 内部控件
        private Label lblName, lblMeta, lblStatus, pctLabel;
        private TextBox txtPath;
        private DownloadButton btnBrowse, btnStart, btnCancel;
        private DownloadProgress progress;

        public DownloadForm(WebBrowser host, string url, string saveName, string referer, string key)
        {
            _host = host;
            _url = url;
            _referer = referer;
            _pageSaveName = saveName;
            _key = key;

            // Layout uses fixed pixel coordinates and a Region built from WinW and WinH, so
            // scaling would misalign them.
            AutoScaleMode = AutoScaleMode.None;
            Text = "下载";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = true;
            BackColor = DownloadTheme.CardBg;
            DoubleBuffered = true;
            Font = DownloadTheme.BaseFont;
            ClientSize = new Size(WinW, WinH);
            // Lets Escape reach the form even while a child control has focus.
            KeyPreview = true;

            BuildUI();
            using (GraphicsPath path = DownloadTheme.RoundedPath(new Rectangle(0, 0, WinW, WinH), 14))
                Region = new Region(path);

            Shown += OnShown;
            FormClosed += OnFormClosed;
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Closing mid-download is handled by OnFormClosed, which cancels and cleans up.
                if (e.KeyCode == Keys.Escape) Close();
            };
        }

        // ---------------- 界面构建 ----------------
        private void BuildUI()
        {
            // Card
            DownloadRoundBox card = new DownloadRoundBox
            {
                FillColor = DownloadTheme.CardBg,
                BorderColor = DownloadTheme.CardBorder,
                Radius = 14,
                Location = new Point(24, 66),
                Size = new Size(512, 186)
            };
            Controls.Add(card);

            lblName = NewLabel(card, new Rectangle(20, 16, 322, 26), DownloadTheme.NameFont, DownloadTheme.TextMain, ContentAlignment.MiddleLeft);
            lblName.Text = "正在获取下载信息…";
            // Filled with the total size once the probe reports one.
            lblMeta = NewLabel(card, new Rectangle(352, 16, 140, 26), DownloadTheme.BaseFont, DownloadTheme.TextSub, ContentAlignment.MiddleRight);

            // 保存路径输入框（描边）
            DownloadRoundBox pathBox = new DownloadRoundBox
            {
                FillColor = Color.White,
                BorderColor = DownloadTheme.FieldBorder,
                Radius = 8,
                Location = new Point(20, HeaderH),
                Size = new Size(358, 40)
            };
            card.Controls.Add(pathBox);

            // Read-only, so the path changes only through OnShown or ChooseSavePath; StartDownload
            // reads this text, not _finalPath.
            txtPath = new TextBox
            {
                BorderStyle = BorderStyle.None,
                ReadOnly = true,
                BackColor = Color.White,
                ForeColor = DownloadTheme.TextMain,
                Location = new Point(14, 10),
                Width = 330
            };
            pathBox.Controls.Add(txtPath);

            // Stays disabled until the probe continuation has proposed a path.
            btnBrowse = new DownloadButton(DownloadButtonStyle.Ghost) { Location = new Point(388, HeaderH), Size = new Size(104, 40), Text = "选择位置", Enabled = false,
                BackColor = DownloadTheme.CardBg };
            btnBrowse.Click += delegate { ChooseSavePath(); };
            card.Controls.Add(btnBrowse);

            // Hidden until StartDownload.
            progress = new DownloadProgress { Location = new Point(20, 122), Width = 382, Visible = false };
            card.Controls.Add(progress);

            pctLabel = NewLabel(card, new Rectangle(408, 120, 84, 18), DownloadTheme.BaseFont, DownloadTheme.TextMain, ContentAlignment.MiddleLeft);
            pctLabel.Visible = false;

            lblStatus = NewLabel(card, new Rectangle(20, 148, 472, 20), DownloadTheme.BaseFont, DownloadTheme.TextMuted, ContentAlignment.MiddleLeft);

            // 底部按钮区
            btnStart = new DownloadButton(DownloadButtonStyle.Primary) { Location = new Point(416, 284), Size = new Size(120, 40), Text = "开始下载", Enabled = false };
            // btnStart is enabled only by the probe continuation, so StartDownload never runs
            // before txtPath holds a path.
            btnStart.Click += delegate { StartDownload(); };
            Controls.Add(btnStart);

            // Acts as Cancel while a transfer runs and as Close otherwise; see OnCancelClick.
            btnCancel = new DownloadButton(DownloadButtonStyle.Secondary) { Location = new Point(284, 284), Size = new Size(120, 40), Text = "取消" };
            btnCancel.Click += delegate { OnCancelClick(); };
            Controls.Add(btnCancel);
        }

        /// <summary>
        /// Fixed bounds with ellipsis, so long file names are cut off instead of resizing the
        /// label; the card colour is copied as background.
        /// </summary>
        private static Label NewLabel(Control parent, Rectangle bounds, Font font, Color color, ContentAlignment align)
        {
            Label l = new Label();
            l.Bounds = bounds;
            l.AutoSize = false;
            l.AutoEllipsis = true;
            l.Font = font;
            l.ForeColor = color;
            l.TextAlign = align;
            l.BackColor = DownloadTheme.CardBg;
            parent.Controls.Add(l);
            return l;
        }

        // ---------------- 绘制：顶部圆角 header ----------------
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The base clears the background first, then the header strip is painted over the top
            // HeaderH pixels.
            base.OnPaintBackground(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            int cw = ClientSize.Width;
            Rectangle hr = new Rectangle(0, 0, cw, HeaderH);
            // An angle of 90 degrees runs the gradient from HeaderTop at the top to HeaderBottom
            // at the bottom.
            using (LinearGradientBrush lb = new LinearGradientBrush(hr, DownloadTheme.HeaderTop, DownloadTheme.HeaderBottom, 90f))
                g.FillRectangle(lb, hr);

            // 左侧下载图标：白色圆底 + 灰线条箭头
            g.FillEllipse(Brushes.White, 17, 12, 34, 34);
            using (Pen ip = new Pen(Color.FromArgb(97, 97, 97), 2.4f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            })
            {
                g.DrawLine(ip, 34, 21, 34, 31);   // 竖线
                g.DrawLine(ip, 34, 31, 28, 26);   // 左钩
                g.DrawLine(ip, 34, 31, 40, 26);   // 右钩
                g.DrawLine(ip, 26, 35, 42, 35);   // 底线
            }
            using (SolidBrush tb = new SolidBrush(Color.White))
                g.DrawString("下载", DownloadTheme.TitleFont, tb, 64, 15f);

            // 关闭 ×
            int bx = cw - 28, cy = HeaderH / 2;
            // Hover highlight: a translucent white circle of radius 17 around the cross centre.
            if (_closeHover)
                using (SolidBrush hb = new SolidBrush(Color.FromArgb(66, 255, 255, 255)))
                    g.FillEllipse(hb, bx - 17, cy - 17, 34, 34);
            // The cross spans 14 pixels each way around (bx, cy), the same centre InCloseZone
            // tests.
            using (Pen xp = new Pen(Color.White, 1.8f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            })
            {
                g.DrawLine(xp, bx - 7, cy - 7, bx + 7, cy + 7);
                g.DrawLine(xp, bx + 7, cy - 7, bx - 7, cy + 7);
            }
        }

        /// <summary>
        /// Hit square of ±18 pixels around the cross centre. At the fixed width of 560, bx is 532
        /// and cy is 29, so x 514–550 and y 11–47 count.
        /// </summary>
        private bool InCloseZone(Point p)
        {
            if (p.Y < 0 || p.Y > HeaderH) return false;
            int bx = ClientSize.Width - 28, cy = HeaderH / 2;
            return Math.Abs(p.X - bx) <= 18 && Math.Abs(p.Y - cy) <= 18;
        }

        /// <summary>
        /// Repaints only the header strip, and only when the hover state flips, not on every move.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.Y <= HeaderH)
            {
                bool z = InCloseZone(e.Location);
                if (z != _closeHover)
                {
                    _closeHover = z;
                    Invalidate(new Rectangle(0, 0, ClientSize.Width, HeaderH));
                }
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Clears the hover circle when the pointer leaves the form.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            if (_closeHover)
            {
                _closeHover = false;
                Invalidate(new Rectangle(0, 0, ClientSize.Width, HeaderH));
            }
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Clicks reaching the form surface in the header either close the window or start a drag;
        /// clicks on child controls raise their own events.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && e.Y <= HeaderH)
            {
                if (InCloseZone(e.Location))
                {
                    Close();
                    return;
                }
                BeginFormDrag();
            }
            base.OnMouseDown(e);
        }

        private void BeginFormDrag()
        {
            // Releasing the capture taken by the mouse-down lets the system's caption drag take
            // over moving the window.
            ReleaseCapture();
            SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);   // WM_NCLBUTTONDOWN + HT_CAPTION
        }

        // ---------------- 启动时探测远程信息 ----------------
        private void OnShown(object sender, EventArgs e)
        {
            // The probe runs on the thread pool, and the continuation is scheduled on the UI
            // synchronization context so it can touch controls.
            SetStatus("正在获取下载信息…");
            Task.Run(delegate { return ProbeRemote(_url, _referer); })
                .ContinueWith(delegate(Task<RemoteInfo> t)
                {
                    // The window may have been closed before the probe returned.
                    if (IsDisposed) return;
                    // ProbeRemote catches its own errors, so a faulted task is rare; it leaves the
                    // size unknown and the server name unset.
                    if (t.Exception == null)
                    {
                        _serverName = t.Result.Name;
                        _totalBytes = t.Result.Length;
                    }
                    else
                    {
                        _totalBytes = -1;
                    }

                    string name = PickFileName();
                    // Fallback when neither name survives sanitizing: "download_" plus local time
                    // as yyyyMMdd_HHmmss plus ".bin".
                    if (name.Length == 0) name = "download_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bin";
                    lblName.Text = name;
                    lblMeta.Text = _totalBytes > 0 ? FormatSize(_totalBytes) : "";

                    // ResolveDefaultDir may create the downloads folder as a side effect.
                    _finalPath = Path.Combine(ResolveDefaultDir(), name);
                    txtPath.Text = _finalPath;
                    btnBrowse.Enabled = true;
                    btnStart.Enabled = true;
                    SetStatus("请选择保存位置，然后点击“开始下载”。");
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Probe result; Length stays -1 when the size is unknown.
        /// </summary>
        private class RemoteInfo
        {
            public string Name;   // 服务器给出的文件名
            public long Length = -1;
        }

        /// <summary>
        /// Sends HEAD first and falls back to GET only if HEAD throws (GetResponse throws on error
        /// statuses). The first response that arrives wins. If both fail, Length stays -1 and the
        /// name comes from the URL, which may be null.
        /// </summary>
        private static RemoteInfo ProbeRemote(string url, string referer)
        {
            RemoteInfo info = new RemoteInfo();
            string[] methods = new string[] { "HEAD", "GET" };
            foreach (string method in methods)
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = method;
                    req.AllowAutoRedirect = true;
                    req.Timeout = 15000;
                    req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) GameBox";
                    if (!string.IsNullOrEmpty(referer)) req.Referer = referer;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        // ContentLength is -1 when the response has no length header.
                        info.Length = resp.ContentLength;
                        string disp = ParseContentDispositionName(resp.Headers["Content-Disposition"]);
                        // Without a usable Content-Disposition, the last URL path segment is used.
                        if (string.IsNullOrEmpty(disp)) disp = FileNameFromUrl(url);
                        info.Name = disp;
                        return info;
                    }
                }
                catch { }
            }
            info.Name = FileNameFromUrl(url);
            return info;
        }

        // 文件名优先级：页面保存名（游戏名优先）> 服务器 Content-Disposition > URL 原名
        private string PickFileName()
        {
            // Each candidate is sanitized first, so one that becomes null falls through to the
            // next. An empty result makes OnShown use the timestamp name.
            return SanitizeFileName(_pageSaveName) ?? SanitizeFileName(_serverName) ?? "";
        }

        /// <summary>
        /// Trims, replaces every invalid file-name character with '_', then ".." with "_", and
        /// keeps at most 100 characters. Example: "a/b..c" becomes "a_b..c", then "a_b_c".
        /// Truncation can drop the extension. Blank input gives null.
        /// </summary>
        private static string SanitizeFileName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            s = s.Replace("..", "_");
            if (s.Length > 100) s = s.Substring(0, 100);
            return s.Length == 0 ? null : s;
        }

        private static string FileNameFromUrl(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                string path = uri.AbsolutePath;
                int idx = path.LastIndexOf('/');
                string name = idx >= 0 ? path.Substring(idx + 1) : path;
                if (name.Length == 0) return null;
                return Uri.UnescapeDataString(name);
            }
            catch { return null; }
        }

        /// <summary>
        /// Tries the extended filename* form first, then a quoted filename, then an unquoted token
        /// ending at ';' or whitespace. Example: filename*=UTF-8''na%C3%AFve.txt yields "naïve.txt"
        /// once the charset'lang' prefix is cut after the second apostrophe.
        /// </summary>
        private static string ParseContentDispositionName(string cd)
        {
            if (string.IsNullOrEmpty(cd)) return null;
            Match m = Regex.Match(cd, "filename\\*\\s*=\\s*([^;\\s]+)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string v = m.Groups[1].Value.Trim();
                int q1 = v.IndexOf('\'');
                int q2 = q1 >= 0 ? v.IndexOf('\'', q1 + 1) : -1;
                if (q1 >= 0 && q2 >= 0) v = v.Substring(q2 + 1); // charset'lang'name*
                // If decoding throws, the undecoded value is kept.
                try { v = Uri.UnescapeDataString(v); } catch { }
                if (v.Length > 0) return v;
            }
            // The quoted form can keep spaces and semicolons inside the quotes.
            m = Regex.Match(cd, "filename\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
            if (!m.Success) m = Regex.Match(cd, "filename\\s*=\\s*([^;\\s]+)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.Trim();
            return null;
        }

        /// <summary>
        /// Static, so it is shared by every DownloadForm for the life of the process; written by
        /// ResolveDefaultDir and ChooseSavePath.
        /// </summary>
        private static string _lastDir = "";
        /// <summary>
        /// Order: remembered directory if it still exists, else "downloads" under the startup path
        /// (created if needed), else the user's Personal folder.
        /// </summary>
        private static string ResolveDefaultDir()
        {
            if (!string.IsNullOrEmpty(_lastDir) && Directory.Exists(_lastDir)) return _lastDir;
            string d = Path.Combine(Application.StartupPath, "downloads");
            try
            {
                Directory.CreateDirectory(d);
                _lastDir = d;
                return d;
            }
            catch { }
            d = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            _lastDir = d;
            return d;
        }

        /// <summary>
        /// Cancelling the dialog changes nothing. OK updates the path, the text box and _lastDir,
        /// so later windows start in the chosen folder.
        /// </summary>
        private void ChooseSavePath()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "选择下载保存位置";
                dlg.Filter = "所有文件 (*.*)|*.*";
                // If extracting the name throws, the dialog starts with no file name.
                try { dlg.FileName = Path.GetFileName(_finalPath); } catch { }
                if (!string.IsNullOrEmpty(_lastDir) && Directory.Exists(_lastDir))
                    dlg.InitialDirectory = _lastDir;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _finalPath = dlg.FileName;
                    txtPath.Text = _finalPath;
                    _lastDir = Path.GetDirectoryName(_finalPath);
                }
            }
        }

        /// <summary>
        /// Each validation failure shows a warning and returns with Start still enabled; the UI
        /// switches to downloading only after every check passes.
        /// </summary>
        private void StartDownload()
        {
            string raw = txtPath.Text.Trim();
            // GetFullPath resolves a relative entry against the current directory.
            try { _finalPath = Path.GetFullPath(raw); }
            catch
            {
                MessageBox.Show(this, "保存路径无效。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string dir = Path.GetDirectoryName(_finalPath);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                MessageBox.Show(this, "保存目录不存在:\r\n" + dir, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A path ending in a separator has an empty file name.
            if (string.IsNullOrEmpty(Path.GetFileName(_finalPath)))
            {
                MessageBox.Show(this, "文件名不能为空。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Declining returns before anything changes; an existing file is deleted only after a
            // successful transfer, in OnCompleted.
            if (File.Exists(_finalPath))
            {
                if (MessageBox.Show(this, "文件已存在,是否覆盖?\r\n\r\n" + _finalPath, "提示",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }

            // Example: "D:\games\x.zip" downloads to "D:\games\x.zip.part".
            _tmpPath = _finalPath + ".part";
            try
            {
                // A leftover .part from an earlier attempt is removed; a delete failure is
                // ignored.
                if (File.Exists(_tmpPath)) File.Delete(_tmpPath);
            }
            catch { }

            // 切换到下载中状态
            btnStart.Enabled = false;
            btnBrowse.Enabled = false;
            btnStart.Text = "下载中…";
            progress.Visible = true;
            pctLabel.Visible = true;
            // Reset first so both branches start from the same state.
            progress.Marquee = false;
            // With a known size the bar shows percent; otherwise it runs as a marquee until a
            // progress event reports a total.
            if (_totalBytes > 0)
            {
                progress.Value = 0;
                pctLabel.Text = "0%";
            }
            else
            {
                progress.Marquee = true;      // 未知大小:跑马灯
                pctLabel.Text = "";
            }
            SetStatus("正在连接并下载…");

            _wc = new WebClient();
            _wc.Proxy = null;
            _wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) GameBox";
            if (!string.IsNullOrEmpty(_referer)) _wc.Headers[HttpRequestHeader.Referer] = _referer;
            // Started from the UI thread, WebClient raises these events through the captured
            // synchronization context, so the handlers update controls directly.
            _wc.DownloadProgressChanged += OnProgress;
            _wc.DownloadFileCompleted += OnCompleted;

            _watch = Stopwatch.StartNew();
            _lastBytes = 0;
            _lastStamp = 0;

            try
            {
                // Returns at once; the outcome arrives in OnCompleted. Only a synchronous throw
                // goes to FinishAndNotify.
                _wc.DownloadFileAsync(new Uri(_url), _tmpPath);
            }
            catch (Exception ex)
            {
                FinishAndNotify(false, "启动下载失败: " + ex.Message, "");
            }
        }

        /// <summary>
        /// The percentage is clamped to 0–100. Speed is sampled at least 0.4 s apart from the byte
        /// difference. Example: 512000 more bytes over 0.5 s is 1024000 B/s, shown as "1000.0
        /// KB/s". The first event only records a timestamp, and events between samples show no
        /// speed.
        /// </summary>
        private void OnProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            if (IsDisposed) return;
            if (e.TotalBytesToReceive > 0)
            {
                // Once the server reports a total, the marquee gives way to the percentage.
                progress.Marquee = false;
                progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                pctLabel.Text = progress.Value + "%";
            }
            long now = _watch.ElapsedMilliseconds;
            string speed = "";
            if (_lastStamp > 0)
            {
                double dt = (now - _lastStamp) / 1000.0;
                if (dt >= 0.4)
                {
                    double bps = (e.BytesReceived - _lastBytes) / dt;
                    speed = FormatSpeed(bps);
                    _lastBytes = e.BytesReceived;
                    _lastStamp = now;
                }
            }
            else
            {
                _lastStamp = now;
            }
            // Example status: "1.5 MB / 10.0 MB    1000.0 KB/s"; without a known total only the
            // received size is shown.
            string meta = FormatSize(e.BytesReceived);
            if (e.TotalBytesToReceive > 0) meta += " / " + FormatSize(e.TotalBytesToReceive);
            if (speed.Length > 0) meta += "    " + speed;
            SetStatus(meta);
        }

        private void OnCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // The window may already have been closed and the download reported as cancelled;
            // the .part the transfer still held open then is removed now.
            if (_ended) { CleanTmp(); return; }
            // Set first, so OnCancelClick and a later close treat the transfer as finished and do
            // not report it again.
            _ended = true;

            bool ok = false;
            string message;
            string saved = "";

            // Reached after CancelAsync from OnCancelClick.
            if (e.Cancelled)
            {
                message = "下载已取消";
                CleanTmp();
                progress.Marquee = false;
                FinishUI(ok);
                SetStatus(message);
            }
            else if (e.Error != null)
            {
                message = "下载失败: " + e.Error.Message;
                CleanTmp();
                progress.Marquee = false;
                FinishUI(ok);
                SetStatus(message, DownloadTheme.Danger);
            }
            else
            {
                try
                {
                    // The overwrite was confirmed in StartDownload; the old file is removed
                    // because File.Move does not replace an existing target.
                    if (File.Exists(_finalPath)) File.Delete(_finalPath);
                    File.Move(_tmpPath, _finalPath);
                    ok = true;
                    message = "下载完成";
                    saved = _finalPath;
                    progress.Marquee = false;
                    progress.Value = 100;
                    FinishUI(ok);
                    SetStatus("下载完成，文件已保存到本地", DownloadTheme.Success);
                    // History is written only after the move succeeds.
                    DownloadHistory.Put(_key, _finalPath);
                }
                catch (Exception ex)
                {
                    message = "保存文件失败: " + ex.Message;
                    CleanTmp();
                    progress.Marquee = false;
                    FinishUI(ok);
                    SetStatus(message, DownloadTheme.Danger);
                }
            }

            // 通知页面
            DownloadService.NotifyPage(_host, ok, message, saved);

            // 下载的是 Android 游戏时，弹窗让用户一键安装到 Android 模拟器
            if (ok && _finalPath != null && Path.GetExtension(_finalPath).Equals(".apk", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The modal prompt appears only for .apk files after success. Its exceptions
                    // are swallowed; the page has already been notified.
                    using (EmulatorPromptForm prompt = new EmulatorPromptForm(_finalPath))
                        prompt.ShowDialog(this);
                }
                catch { }
            }
        }

        // 按钮"取消"：未完成->取消下载；已完成->关闭
        private void OnCancelClick()
        {
            // While running, only requests cancellation and disables the button; OnCompleted
            // re-enables it as Close through FinishUI. Before a start or after the end, it closes
            // the window.
            if (_wc != null && !_ended)
            {
                _wc.CancelAsync();
                btnCancel.Enabled = false;
                SetStatus("正在取消…");
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// If the transfer is still running, marks it ended, cancels, removes the .part file and
        /// reports a cancellation to the page. The WebClient is disposed in every case.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // 下载未完成就关窗:取消并清理临时文件
            if (_wc != null && !_ended)
            {
                _ended = true;
                try { _wc.CancelAsync(); } catch { }
                CleanTmp();
                DownloadService.NotifyPage(_host, false, "下载已取消", "");
            }
            if (_wc != null)
            {
                try { _wc.Dispose(); } catch { }
                _wc = null;
            }
            progress.Marquee = false;
        }

        /// <summary>
        /// Final layout: Start hidden, Cancel restyled as a primary Close button, progress hidden.
        /// </summary>
        private void FinishUI(bool ok)
        {
            if (IsDisposed) return;
            btnStart.Visible = false;
            btnCancel.Text = "关闭";
            btnCancel.Style = DownloadButtonStyle.Primary;
            btnCancel.Enabled = true;
            btnBrowse.Enabled = false;
            progress.Visible = false;
            pctLabel.Visible = false;
        }

        /// <summary>
        /// Tolerates an unset path and a missing file, and ignores delete errors, so it can run
        /// more than once for the same transfer.
        /// </summary>
        private void CleanTmp()
        {
            try
            {
                if (!string.IsNullOrEmpty(_tmpPath) && File.Exists(_tmpPath)) File.Delete(_tmpPath);
            }
            catch { }
        }

        /// <summary>
        /// Used when DownloadFileAsync throws before any transfer begins. UI errors are swallowed
        /// so the page is still notified.
        /// </summary>
        private void FinishAndNotify(bool ok, string message, string saved)
        {
            _ended = true;
            CleanTmp();
            try
            {
                progress.Marquee = false;
                FinishUI(ok);
                SetStatus(message, ok ? DownloadTheme.Success : DownloadTheme.Danger);
            }
            catch { }
            DownloadService.NotifyPage(_host, ok, message, saved);
        }

        /// <summary>
        /// Both SetStatus overloads do nothing after disposal and show null as an empty string;
        /// this one resets the colour to TextSub.
        /// </summary>
        private void SetStatus(string text)
        {
            if (IsDisposed || lblStatus == null) return;
            lblStatus.ForeColor = DownloadTheme.TextSub;
            lblStatus.Text = text ?? "";
        }

        private void SetStatus(string text, Color color)
        {
            if (IsDisposed || lblStatus == null) return;
            lblStatus.ForeColor = color;
            lblStatus.Text = text ?? "";
        }

        /// <summary>
        /// Steps by 1024, with two decimals for GB and one for MB and KB. Examples: 1572864 gives
        /// "1.5 MB", 1023 gives "1023 B", and a negative value gives the unknown-size text.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 0) return "未知大小";
            if (bytes >= 1024.0 * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
            if (bytes >= 1024.0 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
            if (bytes >= 1024.0) return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes + " B";
        }

        /// <summary>
        /// The fractional part of the rate is truncated before formatting.
        /// </summary>
        private static string FormatSpeed(double bytesPerSec)
        {
            return FormatSize((long)bytesPerSec) + "/s";
        }
    }
}
