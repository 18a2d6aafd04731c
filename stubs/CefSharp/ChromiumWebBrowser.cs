// Stand-in for CefSharp.WinForms.ChromiumWebBrowser: a WinForms control that renders no page and
// paints its address instead. Key presses, the context menu and the developer tools go through
// the handlers the program sets, the way the browser hands them on.
using System.Drawing;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly Browser browser;
        private readonly ContextMenuStrip menu = new ContextMenuStrip();

        public ChromiumWebBrowser(string address, IRequestContext requestContext = null)
        {
            Address = address;
            browser = new Browser(this);
            SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            menu.ItemClicked += (s, e) =>
            {
                if (MenuHandler != null && e.ClickedItem.Tag is CefMenuCommand)
                    MenuHandler.OnContextMenuCommand(this, browser, null, null, (CefMenuCommand)e.ClickedItem.Tag, CefEventFlags.None);
            };
            menu.Closed += (s, e) =>
            {
                if (MenuHandler != null) MenuHandler.OnContextMenuDismissed(this, browser, null);
            };
        }

        public string Address { get; private set; }
        public BrowserSettings BrowserSettings { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IJsDialogHandler JsDialogHandler { get; set; }

        public IBrowser GetBrowser()
        {
            return browser;
        }

        public void ShowDevTools()
        {
            browser.ShowDevTools();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Address ?? "", Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            bool isKeyboardShortcut = false;
            if (KeyboardHandler != null && KeyboardHandler.OnPreKeyEvent(this, browser, KeyType.RawKeyDown,
                    (int)e.KeyCode, 0, CefEventFlags.None, e.Alt, ref isKeyboardShortcut))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right) ShowContextMenu(e.Location);
        }

        /// <summary>
        /// Builds the page's menu, lets the handler change it or run it itself, and shows what is left.
        /// </summary>
        private void ShowContextMenu(Point location)
        {
            MenuModel model = new MenuModel();
            model.AddItem(CefMenuCommand.Back, "Back");
            model.AddItem(CefMenuCommand.Forward, "Forward");
            model.AddItem(CefMenuCommand.Reload, "Reload");
            if (MenuHandler != null)
            {
                MenuHandler.OnBeforeContextMenu(this, browser, null, null, model);
                if (MenuHandler.RunContextMenu(this, browser, null, null, model, null)) return;
            }
            menu.Items.Clear();
            for (int i = 0; i < model.Count; i++)
            {
                if (model.GetCommandIdAt(i) == CefMenuCommand.NotFound) menu.Items.Add(new ToolStripSeparator());
                else menu.Items.Add(model.GetLabelAt(i)).Tag = model.GetCommandIdAt(i);
            }
            if (menu.Items.Count > 0) menu.Show(this, location);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                browser.CloseDevTools();
                menu.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The browser behind the control; its developer tools are a plain window titled "DevTools".
        /// </summary>
        private class Browser : IBrowser
        {
            private readonly ChromiumWebBrowser owner;
            private Form devTools;

            public Browser(ChromiumWebBrowser owner)
            {
                this.owner = owner;
            }

            public void ShowDevTools()
            {
                if (devTools != null && !devTools.IsDisposed)
                {
                    devTools.Activate();
                    return;
                }
                devTools = new Form { Text = "DevTools", Size = new Size(800, 500) };
                devTools.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "DevTools: " + owner.Address });
                devTools.Show();
            }

            public void CloseDevTools()
            {
                if (devTools != null) devTools.Close();
                devTools = null;
            }
        }
    }
}
