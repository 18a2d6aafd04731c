// Stand-in for CefSharp's handler interfaces and their enums, shaped by what the programs
// implement and call. The menu model is the one the stand-in browser fills on a right click.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public interface IWebBrowser { }

    public interface IBrowser { void CloseDevTools(); }

    public interface IFrame { }

    public interface IContextMenuParams { }

    public interface IRunContextMenuCallback { }

    public interface IFileDialogCallback { }

    public interface IJsDialogCallback { void Continue(bool success); }

    public enum KeyType { RawKeyDown, KeyDown, KeyUp, Char }

    [Flags]
    public enum CefEventFlags { None = 0, ShiftDown = 2, ControlDown = 4, AltDown = 8 }

    public enum CefMenuCommand { NotFound = -1, Back = 1, Forward, Reload, UserFirst = 1000 }

    public enum CefJsDialogType { Alert, Confirm, Prompt }

    public enum CefFileDialogMode { Open, OpenMultiple, OpenFolder, Save }

    public interface IBrowserProcessHandler : IDisposable
    {
        void OnContextInitialized();
        void OnScheduleMessagePumpWork(long delay);
    }

    public interface IKeyboardHandler
    {
        bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
        bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
    }

    public interface IMenuModel
    {
        int Count { get; }
        bool Clear();
        bool AddItem(CefMenuCommand commandId, string label);
        bool AddSeparator();
        CefMenuCommand GetCommandIdAt(int index);
        string GetLabelAt(int index);
    }

    /// <summary>
    /// The items of one context menu in order; a separator has the command NotFound and no label.
    /// </summary>
    public class MenuModel : IMenuModel
    {
        private readonly List<KeyValuePair<CefMenuCommand, string>> items = new List<KeyValuePair<CefMenuCommand, string>>();

        public int Count { get { return items.Count; } }

        public bool Clear()
        {
            items.Clear();
            return true;
        }

        public bool AddItem(CefMenuCommand commandId, string label)
        {
            items.Add(new KeyValuePair<CefMenuCommand, string>(commandId, label));
            return true;
        }

        public bool AddSeparator()
        {
            return AddItem(CefMenuCommand.NotFound, null);
        }

        public CefMenuCommand GetCommandIdAt(int index)
        {
            return index >= 0 && index < items.Count ? items[index].Key : CefMenuCommand.NotFound;
        }

        public string GetLabelAt(int index)
        {
            return index >= 0 && index < items.Count ? items[index].Value : null;
        }
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface IJsDialogHandler
    {
        bool OnJSDialog(IWebBrowser browserControl, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage);
        bool OnBeforeUnloadDialog(IWebBrowser browserControl, IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback);
        void OnResetDialogState(IWebBrowser browserControl, IBrowser browser);
        void OnDialogDismissed(IWebBrowser browserControl, IBrowser browser);
    }

    public interface IDialogHandler
    {
        bool OnFileDialog(IWebBrowser browserControl, IBrowser browser, CefFileDialogMode mode, string title, string defaultFilePath, List<string> acceptFilters, IFileDialogCallback callback);
    }
}
