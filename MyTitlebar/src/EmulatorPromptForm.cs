/*
 * Shows a borderless, rounded completion dialog for a downloaded package and offers to install it
 * or fetch the emulator. The constructor looks for the emulator once, and the tip text is chosen
 * from that result. The install button calls EmulatorHelper.InstallAndRun afresh on every click
 * and, when it does not return "OK", falls back to a warning and the emulator website. The header,
 * check badge and close cross are painted, and the mouse overrides provide hover, close and
 * dragging within the header band.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MyTitlebar
{
    public class EmulatorPromptForm : Form
    {
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Package value shown after the installer label and passed to InstallAndRun.
        /// </summary>
        private readonly string _apk;
        /// <summary>
        /// Result of the single lookup in the constructor; null means no emulator was found, and it
        /// changes only the tip text.
        /// </summary>
        private readonly EmulatorInfo _emu;

        private Label lblState;
        private DownloadButton btnRun;
        private DownloadButton btnGetEmu;
        private bool _closeHover;

        private const int HeaderH = 58;
        private const int WinW = 560;
        private const int WinH = 352;

        public EmulatorPromptForm(string apk)
        {
            _apk = apk;
            // Find runs before BuildUI because BuildTip reads _emu while the labels are created.
            _emu = EmulatorHelper.Find();

            this.AutoScaleMode = AutoScaleMode.None;
            this.Text = "下载完成";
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
            KeyPreview = true;

            BuildUI();

            using (GraphicsPath path = DownloadTheme.RoundedPath(new Rectangle(0, 0, WinW, WinH), 14))
            {
                this.Region = new Region(path);
            }

            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) Close();
            };
        }

        private void BuildUI()
        {
            DownloadRoundBox box = new DownloadRoundBox();
            box.FillColor = DownloadTheme.CardBg;
            box.BorderColor = DownloadTheme.CardBorder;
            box.Radius = 14;
            // The 512-wide card leaves 24 pixels on each side; the labels inside are 464 wide from
            // x = 24, again leaving 24 on the right.
            box.Location = new Point(24, 70);
            box.Size = new Size(WinW - 48, 200);
            Controls.Add(box);

            NewLabel(box, new Rectangle(24, 20, 464, 32),
                DownloadTheme.TitleFont, DownloadTheme.TextMain, ContentAlignment.MiddleLeft).Text = "游戏已下载完成";
            NewLabel(box, new Rectangle(24, 60, 464, 22),
                DownloadTheme.BaseFont, DownloadTheme.TextMuted, ContentAlignment.MiddleLeft).Text = "安装包：" + _apk;
            // Kept in a field and aligned TopLeft so the two- or three-line tip starts at the top
            // of its 92-pixel area.
            lblState = NewLabel(box, new Rectangle(24, 92, 464, 92),
                DownloadTheme.BaseFont, DownloadTheme.TextSub, ContentAlignment.TopLeft);
            lblState.Text = BuildTip();

            btnRun = new DownloadButton(DownloadButtonStyle.Primary);
            // Buttons are right-aligned: 560 - 24 - 150 = 386 for install and 386 - 12 - 150 = 224
            // for the emulator download, on a row 18 pixels below the card's bottom at 270.
            btnRun.Location = new Point(WinW - 24 - 150, 288);
            btnRun.Size = new Size(150, 40);
            btnRun.Text = "安装游戏";
            btnRun.Click += (s, e) => { OnInstallGame(); };
            Controls.Add(btnRun);

            btnGetEmu = new DownloadButton(DownloadButtonStyle.Secondary);
            btnGetEmu.Location = new Point(WinW - 24 - 150 - 12 - 150, 288);
            btnGetEmu.Size = new Size(150, 40);
            btnGetEmu.Text = "下载模拟器";
            btnGetEmu.Click += (s, e) => { OpenSite("https://mumu.163.com/"); };
            Controls.Add(btnGetEmu);
        }

        private string BuildTip()
        {
            if (_emu != null)
                return "已检测到 MuMu 模拟器。\r\n" +
                       "点击下方“安装游戏”，将自动安装并打开游戏。";
            return "未检测到 MuMu 模拟器。\r\n" +
                   "运行安卓游戏需要 MuMu 模拟器。\r\n" +
                   "请点击下方“下载模拟器”前往官网安装。";
        }

        /// <summary>
        /// Any result other than "OK" is treated as no emulator: the user is warned and the site is
        /// opened so they can install it and click again.
        /// </summary>
        private void OnInstallGame()
        {
            if (EmulatorHelper.InstallAndRun(_apk) == "OK")
            {
                MessageBox.Show(this,
                    "已打开游戏安装包，模拟器将自动安装并运行游戏，请稍候…",
                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string tip = "未检测到 MuMu 模拟器。\r\n\r\n" +
                         "正在为您打开 MuMu 模拟器官网，下载安装后重新点击“安装游戏”即可。";
            MessageBox.Show(this, tip, "提示",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            OpenSite("https://mumu.163.com/");
        }

        private static void OpenSite(string url)
        {
            // Hands the address to Process.Start; if that throws, the address is shown in a
            // message box for manual entry.
            try { Process.Start(url); }
            catch
            {
                MessageBox.Show("无法打开浏览器，请手动访问：" + url, "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Creates a fixed-size label with the card background, adds it to the given parent and
        /// returns it so callers can set Text or keep a reference.
        /// </summary>
        private static Label NewLabel(Control parent, Rectangle bounds, Font font, Color color, ContentAlignment align)
        {
            Label l = new Label();
            l.Bounds = bounds;
            l.AutoSize = false;
            l.Font = font;
            l.ForeColor = color;
            l.TextAlign = align;
            l.BackColor = DownloadTheme.CardBg;
            parent.Controls.Add(l);
            return l;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            int w = ClientSize.Width;
            Rectangle header = new Rectangle(0, 0, w, HeaderH);
            using (LinearGradientBrush hb = new LinearGradientBrush(header, DownloadTheme.HeaderTop, DownloadTheme.HeaderBottom, 90f))
            {
                g.FillRectangle(hb, header);
            }

            // A white disc centered at (34, 29) holds a green tick drawn as two round-capped
            // strokes from (24, 30) through (31, 38) to (46, 21).
            g.FillEllipse(Brushes.White, 17, 12, 34, 34);
            using (Pen p = new Pen(Color.FromArgb(24, 146, 88), 3.2f))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                g.DrawLine(p, 24, 30, 31, 38);
                g.DrawLine(p, 31, 38, 46, 21);
            }

            using (SolidBrush ts = new SolidBrush(Color.White))
                g.DrawString("下载完成", DownloadTheme.TitleFont, ts, 64, 15);

            // The close cross and its hover circle are centered 28 pixels from the right edge,
            // matching the center InCloseZone tests.
            int cx = w - 28, cy = 29;
            if (_closeHover)
            {
                using (SolidBrush hov = new SolidBrush(Color.FromArgb(66, 255, 255, 255)))
                    g.FillEllipse(hov, cx - 17, cy - 17, 34, 34);
            }
            using (Pen cp = new Pen(Color.White, 1.8f))
            {
                cp.StartCap = LineCap.Round;
                cp.EndCap = LineCap.Round;
                g.DrawLine(cp, cx - 7, cy - 7, cx + 7, cy + 7);
                g.DrawLine(cp, cx + 7, cy - 7, cx - 7, cy + 7);
            }
        }

        /// <summary>
        /// The hit area is a 37-by-37 square around (w - 28, 29); with the 560-wide client that is
        /// x 514 to 550 and y 11 to 47.
        /// </summary>
        private bool InCloseZone(Point p)
        {
            if (p.Y < 0 || p.Y > HeaderH) return false;
            int cx = ClientSize.Width - 28;
            int cy = 29;
            return Math.Abs(p.X - cx) <= 18 && Math.Abs(p.Y - cy) <= 18;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Hover is re-evaluated only inside the header band, and the header strip is repainted
            // only when the state changes.
            if (e.Y <= HeaderH)
            {
                bool inClose = InCloseZone(e.Location);
                if (inClose != _closeHover)
                {
                    _closeHover = inClose;
                    this.Invalidate(new Rectangle(0, 0, ClientSize.Width, HeaderH));
                }
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (_closeHover)
            {
                _closeHover = false;
                this.Invalidate(new Rectangle(0, 0, ClientSize.Width, HeaderH));
            }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && e.Y <= HeaderH)
            {
                if (InCloseZone(e.Location))
                {
                    // Returns before the base call, so no MouseDown event is raised for the press
                    // that closes the dialog.
                    Close();
                    return;
                }
                else
                {
                    // Any other left press in the header releases capture and sends
                    // WM_NCLBUTTONDOWN with HTCAPTION, so Windows moves the window as if its title
                    // bar were dragged.
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            }
            base.OnMouseDown(e);
        }
    }
}
