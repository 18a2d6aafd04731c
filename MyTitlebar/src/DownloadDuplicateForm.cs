/*
 * Shows a fixed-size, borderless, rounded modal prompt that asks what to do with a download that
 * already exists, and reports the choice through the public Action field. The constructor fixes
 * the pixel layout and builds a bordered card holding the message and three buttons. It then clips
 * the window to a rounded region. Each button stores its DuplicateAction and closes the form. The
 * header, warning badge, title and close cross are painted rather than built from controls, so the
 * mouse overrides handle hover, close and dragging within the header band.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MyTitlebar
{
    public class DownloadDuplicateForm : Form
    {
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Stays Cancel unless a button sets it, so closing with Escape, the painted cross or any
        /// other way reads as a cancel to the caller.
        /// </summary>
        public DuplicateAction Action = DuplicateAction.Cancel;

        private bool _closeHover;

        private const int HeaderH = 58;
        private const int WinW = 500;
        private const int WinH = 214;

        public DownloadDuplicateForm()
        {
            // No scaling keeps the hard-coded pixel coordinates and the Region built from WinW and
            // WinH matching the actual client area.
            this.AutoScaleMode = AutoScaleMode.None;
            this.Text = "提示";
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

            // With no border the client area is the whole window, so this 14-pixel rounded clip
            // trims the window's own corners.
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
            box.Location = new Point(24, 66);
            box.Size = new Size(WinW - 48, 82);
            Controls.Add(box);

            string tip = "游戏已下载。\r\n可直接打开游戏，或重新下载。";

            Label lbl = new Label();
            // The label reuses HeaderH as its height; 12 + 58 leaves a 12-pixel bottom margin
            // inside the 82-pixel card.
            lbl.Bounds = new Rectangle(16, 12, WinW - 80, HeaderH);
            lbl.AutoSize = false;
            lbl.Font = DownloadTheme.BaseFont;
            lbl.ForeColor = DownloadTheme.TextSub;
            lbl.TextAlign = ContentAlignment.MiddleLeft;
            lbl.BackColor = DownloadTheme.CardBg;
            lbl.Text = tip;
            box.Controls.Add(lbl);

            // Buttons are 120 wide with 12-pixel gaps: 92 + 132 = 224, 224 + 132 = 356, and 356 +
            // 120 = 476 leaves the same 24-pixel right margin as the card.
            AddButton(DownloadButtonStyle.Ghost, "取消下载", DuplicateAction.Cancel, 92);
            AddButton(DownloadButtonStyle.Secondary, "重新下载", DuplicateAction.ReDownload, 224);
            AddButton(DownloadButtonStyle.Primary, "打开游戏", DuplicateAction.RunGame, 356);
        }

        private void AddButton(DownloadButtonStyle style, string text, DuplicateAction action, int x)
        {
            DownloadButton b = new DownloadButton(style);
            b.Location = new Point(x, 158);
            b.Size = new Size(120, 40);
            b.Text = text;
            b.Click += (s, e) =>
            {
                Action = action;
                Close();
            };
            Controls.Add(b);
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

            // A white disc centered at (34, 29), with an orange bar and dot both centered on x =
            // 34, forms the warning badge.
            g.FillEllipse(Brushes.White, 17, 12, 34, 34);
            using (SolidBrush warn = new SolidBrush(Color.FromArgb(230, 140, 20)))
            {
                g.FillRectangle(warn, 32, 18, 4, 14);
                g.FillEllipse(warn, 31, 35, 6, 6);
            }

            using (SolidBrush ts = new SolidBrush(Color.White))
                g.DrawString("重复下载", DownloadTheme.TitleFont, ts, 64, 15);

            int cx = w - 28, cy = 29;
            if (_closeHover)
            {
                using (SolidBrush hov = new SolidBrush(Color.FromArgb(66, 255, 255, 255)))
                    g.FillEllipse(hov, cx - 17, cy - 17, 34, 34);
            }
            using (Pen p = new Pen(Color.White, 1.8f))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                g.DrawLine(p, cx - 7, cy - 7, cx + 7, cy + 7);
                g.DrawLine(p, cx + 7, cy - 7, cx - 7, cy + 7);
            }
        }

        /// <summary>
        /// Accepts a 37-by-37 square around the cross center, slightly larger than the 34-pixel
        /// hover circle; with the 500-wide client the center is (472, 29), so a press at (460, 20)
        /// is inside.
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
            // Hover is re-evaluated only inside the header band, and only that band is repainted,
            // and only when the state flips.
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
                    Close();
                    return;
                }
                else
                {
                    // Any other left press in the header releases capture and sends
                    // WM_NCLBUTTONDOWN with HTCAPTION, so Windows drags the window as if by its
                    // title bar.
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            }
            base.OnMouseDown(e);
        }
    }
}
