// Stand-in for CefSharp's start-up API (Cef, settings, request context): CefSharp is Windows-only
// and served by no registry here. It starts no Chromium; it keeps what the programs hand it.
using System.Collections.Generic;

namespace CefSharp
{
    public enum LogSeverity { Default, Verbose, Info, Warning, Error, Disable }

    public enum CefState { Default, Enabled, Disabled }

    public class CefSettings
    {
        public string Locale { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public class BrowserSettings
    {
        public CefState Plugins { get; set; }
    }

    public interface IRequestContext
    {
        bool CanSetPreference(string name);
        bool SetPreference(string name, object value, out string error);
        object GetPreference(string name);
    }

    /// <summary>
    /// Preferences kept by name; any name can be set, as nothing here enforces Chromium's list.
    /// </summary>
    public class RequestContext : IRequestContext
    {
        private readonly Dictionary<string, object> preferences = new Dictionary<string, object>();

        public bool CanSetPreference(string name)
        {
            return !string.IsNullOrEmpty(name);
        }

        public bool SetPreference(string name, object value, out string error)
        {
            if (!CanSetPreference(name))
            {
                error = "No preference name given";
                return false;
            }
            error = null;
            preferences[name] = value;
            return true;
        }

        public object GetPreference(string name)
        {
            object value;
            return name != null && preferences.TryGetValue(name, out value) ? value : null;
        }
    }

    public static class Cef
    {
        private static IRequestContext globalRequestContext;

        /// <summary>The settings the last Initialize was given; null before it.</summary>
        public static CefSettings Settings { get; private set; }

        public static bool Initialize(CefSettings settings, bool performDependencyCheck = true, IBrowserProcessHandler browserProcessHandler = null)
        {
            Settings = settings;
            globalRequestContext = new RequestContext();
            if (browserProcessHandler != null) browserProcessHandler.OnContextInitialized();
            return true;
        }

        public static IRequestContext GetGlobalRequestContext()
        {
            return globalRequestContext;
        }
    }
}
