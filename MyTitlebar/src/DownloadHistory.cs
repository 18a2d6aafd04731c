using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace MyTitlebar
{
    // 下载历史记录：游戏名/文件名 -> 保存路径，持久化写到 downloads/download_history.txt
    public static class DownloadHistory
    {
        /// <summary>
        /// Null until first used; created lazily under _lock by Get or Put.
        /// </summary>
        private static Dictionary<string, string> _cache;
        private static bool _loaded;
        private static readonly object _lock = new object();

        private static string FilePath
        {
            get
            {
                // Also creates the downloads folder as a side effect, so a save can succeed even
                // on a fresh install.
                string dir = Path.Combine(Application.StartupPath, "downloads");
                try { Directory.CreateDirectory(dir); } catch { }
                return Path.Combine(dir, "download_history.txt");
            }
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            if (_cache == null) _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _loaded = true;
            try
            {
                string fp = FilePath;
                if (!File.Exists(fp)) return;
                string[] lines = File.ReadAllLines(fp);
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    int tab = line.IndexOf('\t');
                    // Format is one "key<TAB>path" per line; lines without a key before the tab
                    // are skipped.
                    if (tab <= 0) continue;
                    string k = line.Substring(0, tab).Trim();
                    string v = tab + 1 < line.Length ? line.Substring(tab + 1).Trim() : "";
                    // Keys are case-insensitive and the first occurrence wins; a key Put while
                    // the file could not be read wins over the file.
                    if (k.Length > 0 && !_cache.ContainsKey(k)) _cache[k] = v;
                }
            }
            // A failed read is tried again by the next Get or Put.
            catch { _loaded = false; }
        }

        // 没有游戏名时用文件名做 key
        public static string MakeKey(string gameName, string saveName, string url)
        {
            // Order: game name as it is, then save name, then the URL file name; the last two lose
            // their extension. Example: "Foo.apk" becomes "Foo". Empty means no history.
            string k = (gameName ?? "").Trim();
            if (k.Length > 0) return k;
            k = (saveName ?? "").Trim();
            if (k.Length == 0) k = FileNameFromUrl(url) ?? "";
            if (k.Length == 0) return "";
            try { k = Path.GetFileNameWithoutExtension(k); } catch { }
            return k.Trim();
        }

        public static string Get(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            lock (_lock)
            {
                EnsureLoaded();
                string v;
                return _cache.TryGetValue(key, out v) ? v : null;
            }
        }

        public static void Put(string key, string path)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            lock (_lock)
            {
                EnsureLoaded();
                // Rewrites the whole file on each Put; a write failure is ignored and the change
                // stays only in memory. So does a change made before the file could be read, which
                // would otherwise overwrite the saved entries.
                _cache[key] = path ?? "";
                if (!_loaded) return;
                try
                {
                    List<string> lines = new List<string>();
                    foreach (KeyValuePair<string, string> kv in _cache)
                        lines.Add(kv.Key + "\t" + kv.Value);
                    File.WriteAllLines(FilePath, lines.ToArray());
                }
                catch { }
            }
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
    }
}
