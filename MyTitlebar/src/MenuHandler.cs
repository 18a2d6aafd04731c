/*
 * Clears every item from CefSharp's context menu before it is shown, so right-clicking a page
 * brings up no menu. The other members return false or do nothing, leaving CEF's default handling
 * in place.
 */
using CefSharp;

namespace MyTitlebar
{
    public class MenuHandler : IContextMenuHandler
    {
        public void OnBeforeContextMenu(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefSharp.IFrame frame, CefSharp.IContextMenuParams parameters, CefSharp.IMenuModel model)
        {
            // CEF displays no context menu when the model has no items.
            model.Clear();
        }

        public bool OnContextMenuCommand(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefSharp.IFrame frame, CefSharp.IContextMenuParams parameters, CefSharp.CefMenuCommand commandId, CefSharp.CefEventFlags eventFlags)
        {
            return false;
        }

        public void OnContextMenuDismissed(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefSharp.IFrame frame) { }

        /// <summary>
        /// Returning false lets CEF run its own menu, which is now empty.
        /// </summary>
        public bool RunContextMenu(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefSharp.IFrame frame, CefSharp.IContextMenuParams parameters, CefSharp.IMenuModel model, CefSharp.IRunContextMenuCallback callback)
        {
            return false;
        }
    }
}
