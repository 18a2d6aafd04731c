/*
 * Finds an Android emulator install on Windows and drives it, mostly through adb. Find checks for
 * running processes first, then fixed install folders, then uninstall entries in the registry, and
 * InfoFromName turns whichever match it gets into an EmulatorInfo. TryConnect and
 * IsPackageInstalled pass that result to FindAdb and GetPorts, then poll loopback serials with
 * RunAdb until one reports "device". OpenGame skips adb and starts the executable found by
 * FindMuMuNxMain with a package argument. A small reader for Android binary XML pulls the package
 * attribute out of an APK manifest, and most failures are swallowed and returned as false, "",
 * null or a status string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;

namespace MyTitlebar
{
    /// <summary>
    /// Its only fields are read-only arrays, so calls have no ordering rules between them; Find and
    /// the other search methods scan processes, disk and registry again on every call.
    /// </summary>
    public static class EmulatorHelper
    {
        /// <summary>
        /// Names are given without ".exe", which is the form Process.GetProcessesByName expects.
        /// Order matters in Find, because the first name with a live process wins and InfoFromName
        /// only sees which name matched.
        /// </summary>
        static readonly string[] ProcNames = new[] {
            "MuMuNxMain", "MuMuPlayer", "MuMuPlayer12",
            "MuMuVMMHeadless", "MuMuPlayerHeadless",
            "NemuPlayer", "NemuPlayerHeadless"
        };

        /// <summary>
        /// Paths relative to an install folder, tried in this order with the first existing file
        /// winning. The embedded backslashes work because Path.Combine appends a relative second
        /// part as given.
        /// </summary>
        static readonly string[] ExeNames = new[] {
            "nx_main\\MuMuNxMain.exe",
            "shell\\MuMuPlayer.exe",
            "MuMuPlayer.exe",
            "NemuPlayer.exe",
            "emulator\\nemu\\vmonitor\\bin\\NemuPlayer.exe",
            "emulator\\nemu\\vmonitor\\bin\\MuMuPlayer.exe"
        };

        /// <summary>
        /// Returns true at the first listed name with at least one process. A lookup that throws
        /// counts as not running for that name only.
        /// </summary>
        public static bool AnyRunning()
        {
            foreach (var n in ProcNames)
            {
                try
                {
                    if (Process.GetProcessesByName(n).Length > 0) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// The three stages run in priority order and the first hit returns. The result is null
        /// only when no process, fixed folder or registry entry produces a match.
        /// </summary>
        public static EmulatorInfo Find()
        {
            foreach (var n in ProcNames)
            {
                try
                {
                    // A process match carries no path, so exe and dir are passed empty and
                    // InfoFromName fills them from the default folder.
                    if (Process.GetProcessesByName(n).Length > 0)
                        return InfoFromName(n, "", "");
                }
                catch { }
            }

            // When ProgramFiles and ProgramFilesX86 resolve to the same folder, each folder name
            // is checked twice and the first hit still wins.
            var dirs = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Netease", "MuMu Player 12"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Netease", "MuMu Player 12"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Netease", "MuMu"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Netease", "MuMu")
            };
            foreach (var d in dirs)
            {
                if (!Directory.Exists(d)) continue;
                foreach (var n in ExeNames)
                {
                    var exe = Path.Combine(d, n);
                    if (File.Exists(exe))
                        return InfoFromName(n, exe, d);
                }
            }

            try
            {
                // Both the native and the WOW6432Node uninstall views are read, so entries written
                // by 32-bit and 64-bit installers are both seen.
                string[] roots = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
                string[] hives = { "LocalMachine", "CurrentUser" };
                foreach (var hiveName in hives)
                {
                    var hive = hiveName == "LocalMachine" ? Registry.LocalMachine : Registry.CurrentUser;
                    foreach (var root in roots)
                    {
                        using (var key = hive.OpenSubKey(root))
                        {
                            if (key == null) continue;
                            foreach (var sub in key.GetSubKeyNames())
                            {
                                using (var app = key.OpenSubKey(sub))
                                {
                                    if (app == null) continue;
                                    var name = SafeGet(app, "DisplayName");
                                    var loc = SafeGet(app, "InstallLocation");
                                    if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(loc)) continue;
                                    // Only entries whose display name contains the token are
                                    // considered, compared case-insensitively.
                                    if (string.IsNullOrEmpty(name) || name.IndexOf("MuMu", StringComparison.OrdinalIgnoreCase) < 0)
                                        continue;
                                    string dir = loc;
                                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                                    {
                                        var uninst = SafeGet(app, "UninstallString");
                                        if (!string.IsNullOrEmpty(uninst))
                                        {
                                            try { dir = Path.GetDirectoryName(uninst.Replace("\"", "").Trim()); }
                                            catch { }
                                        }
                                    }
                                    // In a matching folder there are three searches in turn: the
                                    // fixed relative paths, then a recursive search for known file
                                    // names, then the first top-level exe that is not an
                                    // uninstaller.
                                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                                    {
                                        foreach (var n in ExeNames)
                                        {
                                            var exe = Path.Combine(dir, n);
                                            if (File.Exists(exe))
                                                return InfoFromName(n, exe, dir);
                                        }
                                        var byName = FindEmulatorExeInDir(dir);
                                        if (!string.IsNullOrEmpty(byName))
                                            return InfoFromName(Path.GetFileName(byName), byName, dir);
                                        var any = FindFirstExe(dir);
                                        if (any != null)
                                            return InfoFromName(Path.GetFileName(any), any, dir);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            // A registry error anywhere above ends the whole scan, so that error also leads to
            // null.
            return null;
        }

        /// <summary>
        /// Hands the path to the shell's file association. "OK" only means that Process.Start did
        /// not throw.
        /// </summary>
        public static string InstallAndRun(string apk)
        {
            try
            {
                Process.Start(apk);
                return "OK";
            }
            catch { return "FAIL"; }
        }

        /// <summary>
        /// True means the process was started. It does not wait for the app to appear.
        /// </summary>
        public static bool OpenGame(string packageName)
        {
            if (string.IsNullOrWhiteSpace(packageName)) return false;
            // The check limits the argument to letters, digits, underscores and dots, so the value
            // cannot add extra command-line switches.
            if (!IsValidPackageName(packageName)) return false;

            string exe = FindMuMuNxMain();
            if (string.IsNullOrEmpty(exe)) return false;

            try
            {
                // With UseShellExecute false the executable is started directly, and the arguments
                // read like "-p com.example.game -v 1".
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = "-p " + packageName.Trim() + " -v 1",
                    UseShellExecute = false
                };
                // The working directory is the executable's folder. If that cannot be worked out,
                // the default stays in place.
                try { psi.WorkingDirectory = Path.GetDirectoryName(exe); } catch { }
                Process.Start(psi);
                return true;
            }
            catch { return false; }
        }

        static bool IsValidPackageName(string packageName)
        {
            // The value is trimmed before matching, so " com.a " passes. A value that is empty
            // after trimming fails, because + needs at least one character.
            return packageName != null && Regex.IsMatch(packageName.Trim(), @"^[A-Za-z0-9_.]+$");
        }

        /// <summary>
        /// First tries the main-module path of a running process under any of three names.
        /// Otherwise it probes candidate roots, where only nx_main\MuMuNxMain.exe counts as a
        /// match, and returns "" when none has it.
        /// </summary>
        static string FindMuMuNxMain()
        {
            string[] procNames = { "MuMuNxMain", "MuMuPlayer", "MuMuPlayer12" };
            foreach (var n in procNames)
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName(n))
                    {
                        try
                        {
                            // Reading MainModule can throw, for example when access is denied or
                            // the bitness differs. The catch is per process, so the next process
                            // is still tried.
                            string fn = p.MainModule.FileName;
                            if (!string.IsNullOrEmpty(fn)) return fn;
                        }
                        catch { }
                    }
                }
                catch { }
            }

            var roots = new List<string>();
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Netease", "MuMu Player 12"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Netease", "MuMu Player 12"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Netease", "MuMu"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Netease", "MuMu"));
            try
            {
                // Each logical drive root, such as "D:\", gets both folder names under Program
                // Files.
                var drives = System.IO.Directory.GetLogicalDrives();
                foreach (var drv in drives)
                {
                    roots.Add(Path.Combine(drv, "Program Files", "Netease", "MuMu Player 12"));
                    roots.Add(Path.Combine(drv, "Program Files", "Netease", "MuMu"));
                }
            }
            catch { }
            // Registry install locations go last, so the fixed and per-drive paths are checked
            // first.
            foreach (var p in FindMuMuInstallDirs())
            {
                if (!string.IsNullOrEmpty(p)) roots.Add(p);
            }

            foreach (var root in roots)
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                var paths = new[]
                {
                    Path.Combine(root, "nx_main", "MuMuNxMain.exe")
                };
                foreach (var p in paths)
                {
                    if (File.Exists(p)) return p;
                }
            }
            return "";
        }

        /// <summary>
        /// Collects the InstallLocation of every uninstall entry whose display name contains the
        /// token. Duplicates are kept, and an exception returns what was gathered up to that point.
        /// </summary>
        static List<string> FindMuMuInstallDirs()
        {
            var list = new List<string>();
            try
            {
                string[] roots = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
                var hives = new[] { Registry.LocalMachine, Registry.CurrentUser };
                foreach (var hive in hives)
                {
                    foreach (var root in roots)
                    {
                        using (var key = hive.OpenSubKey(root))
                        {
                            if (key == null) continue;
                            foreach (var sub in key.GetSubKeyNames())
                            {
                                using (var app = key.OpenSubKey(sub))
                                {
                                    if (app == null) continue;
                                    var name = SafeGet(app, "DisplayName");
                                    if (string.IsNullOrEmpty(name) || name.IndexOf("MuMu", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                    var loc = SafeGet(app, "InstallLocation");
                                    if (!string.IsNullOrEmpty(loc)) list.Add(loc);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// True when the lowercased name, folder or exe path contains any of the markers listed
        /// below. Null fields are treated as empty strings.
        /// </summary>
        static bool IsLeidian(EmulatorInfo em)
        {
            if (em == null) return false;
            var name = (em.Name ?? "").ToLowerInvariant();
            if (name.Contains("雷电") || name.Contains("ldplayer") || name.Contains("dnplayer") || name.Contains("leidian"))
                return true;
            var dir = (em.Dir ?? "").ToLowerInvariant();
            if (dir.Contains("leidian") || dir.Contains("ldplayer")) return true;
            var exe = (em.Exe ?? "").ToLowerInvariant();
            if (exe.Contains("leidian") || exe.Contains("ldplayer") || exe.Contains("dnplayer")) return true;
            return false;
        }

        /// <summary>
        /// Candidate folders are em.Dir, the exe's folder and that folder's parent, then four fixed
        /// paths. The first folder that holds ldconsole.exe wins, and "" means none did.
        /// </summary>
        static string FindLdConsole(EmulatorInfo em)
        {
            var list = new List<string>();
            if (em != null)
            {
                if (!string.IsNullOrEmpty(em.Dir)) list.Add(em.Dir);
                if (!string.IsNullOrEmpty(em.Exe))
                {
                    try
                    {
                        var d = Path.GetDirectoryName(em.Exe);
                        if (!string.IsNullOrEmpty(d)) list.Add(d);
                        var parent = Path.GetDirectoryName(d);
                        if (!string.IsNullOrEmpty(parent)) list.Add(parent);
                    }
                    catch { }
                }
            }
            string[] lds = { @"C:\leidian\LDPlayer9", @"D:\leidian\LDPlayer9", @"C:\leidian\LDPlayer4", @"D:\leidian\LDPlayer4" };
            foreach (var l in lds) list.Add(l);
            foreach (var d in list)
            {
                if (string.IsNullOrEmpty(d)) continue;
                try
                {
                    var p1 = Path.Combine(d, "ldconsole.exe");
                    if (File.Exists(p1)) return p1;
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// Returns stdout then stderr, joined by a newline, or "" if starting fails. ReadToEnd
        /// returns only after the child closes its streams, so the 30-second WaitForExit limit
        /// applies after that.
        /// </summary>
        static string RunProcess(string exe, string args)
        {
            try
            {
                using (var p = new Process())
                {
                    p.StartInfo.FileName = exe;
                    p.StartInfo.Arguments = args;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.Start();
                    string o = p.StandardOutput.ReadToEnd();
                    string e = p.StandardError.ReadToEnd();
                    if (!p.WaitForExit(30000))
                    {
                        try { p.Kill(); } catch { }
                    }
                    return o + "\n" + e;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Output is lowercased first, so "SUCCESS" also counts.
        /// </summary>
        static bool IsLdSuccess(string output)
        {
            if (string.IsNullOrEmpty(output)) return false;
            var o = output.ToLowerInvariant();
            return o.Contains("success") || o.Contains("succeed") || o.Contains("成功");
        }

        /// <summary>
        /// Tries the ports in GetPorts order. The connect output is ignored, and only a get-state
        /// of "device" lets the package listing run for that serial.
        /// </summary>
        public static bool IsPackageInstalled(string packageName)
        {
            if (string.IsNullOrWhiteSpace(packageName)) return false;
            if (!IsValidPackageName(packageName)) return false;
            try
            {
                var em = Find();
                string adb = FindAdb(em);
                if (string.IsNullOrEmpty(adb)) return false;
                var ports = GetPorts(em);
                foreach (var p in ports)
                {
                    string serial = "127.0.0.1:" + p;
                    RunAdb(adb, "connect " + serial);
                    if (RunAdb(adb, "-s " + serial + " get-state").Trim() != "device") continue;
                    string o = RunAdb(adb, "-s " + serial + " shell pm list packages " + packageName);
                    // The name is searched for in the combined stdout and stderr text, ignoring
                    // case.
                    if (o.IndexOf(packageName, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True means the monkey command was sent; its output is not checked. One monkey event
        /// restricted to the LAUNCHER category starts the package's launcher activity.
        /// </summary>
        public static bool RunPackage(string packageName)
        {
            if (string.IsNullOrWhiteSpace(packageName)) return false;
            if (!IsValidPackageName(packageName)) return false;
            string adb, serial;
            if (TryConnect(out adb, out serial) != "OK") return false;
            RunAdb(adb, "-s " + serial + " shell monkey -p " + packageName + " -c android.intent.category.LAUNCHER 1");
            return true;
        }

        /// <summary>
        /// Returns "FAIL", "NO_ADB", "NO_DEVICE" or "OK". Both out values are set to "" first, so
        /// they are defined on every return path.
        /// </summary>
        static string TryConnect(out string adb, out string serial)
        {
            adb = "";
            serial = "";
            var em = Find();
            if (em == null) return "FAIL";
            // The emulator is started only when its exe exists and none of ProcNames is running.
            // Nothing waits here; the retry loop in ConnectDevice gives it time to boot.
            if (!string.IsNullOrEmpty(em.Exe) && File.Exists(em.Exe) && !AnyRunning())
            {
                try { Process.Start(em.Exe); }
                catch { }
            }
            adb = FindAdb(em);
            if (string.IsNullOrEmpty(adb)) return "NO_ADB";
            serial = ConnectDevice(adb, em);
            if (string.IsNullOrEmpty(serial)) return "NO_DEVICE";
            return "OK";
        }

        /// <summary>
        /// Runs up to 20 rounds, each trying every port and then sleeping one second. It returns
        /// the first serial whose state is "device", or "" once all rounds fail.
        /// </summary>
        static string ConnectDevice(string adb, EmulatorInfo em)
        {
            var ports = GetPorts(em);
            for (int k = 0; k < 20; k++)
            {
                foreach (var p in ports)
                {
                    string serial = "127.0.0.1:" + p;
                    RunAdb(adb, "connect " + serial);
                    // Stderr comes after stdout following a newline, so the trimmed text equals
                    // "device" only when stdout says so and stderr is blank.
                    if (RunAdb(adb, "-s " + serial + " get-state").Trim() == "device") return serial;
                }
                System.Threading.Thread.Sleep(1000);
            }
            return "";
        }

        /// <summary>
        /// Chooses the order in which loopback ports are probed, based on the lowercased name; a
        /// null em or name uses the last list. The name InfoFromName sets lowercases to text that
        /// has the second branch's token but none of the first branch's, so Find results give 7555,
        /// 16384, 5555.
        /// </summary>
        static int[] GetPorts(EmulatorInfo em)
        {
            var name = em != null && em.Name != null ? em.Name.ToLowerInvariant() : "";
            if (name.Contains("mumu 12") || name.Contains("mumu模拟器 12") || name.Contains("mumu模拟器12"))
                return new[] { 16384, 7555, 5555 };
            if (name.Contains("mumu")) return new[] { 7555, 16384, 5555 };
            if (name.Contains("雷电") || name.Contains("ldplayer") || name.Contains("dnplayer")) return new[] { 5555, 5554, 5556, 16384 };
            return new[] { 16384, 7555, 5555, 5554 };
        }

        /// <summary>
        /// Search order is PATH, then this application's folder, then the emulator folders and
        /// their immediate subfolders, each tried for three file names. The first existing file
        /// wins, and "" means nothing was found.
        /// </summary>
        static string FindAdb(EmulatorInfo em)
        {
            var fromPath = FindOnPath("adb.exe");
            if (!string.IsNullOrEmpty(fromPath)) return fromPath;

            var here = Path.Combine(Application.StartupPath, "adb.exe");
            if (File.Exists(here)) return here;

            var dirs = new List<string>();
            if (em != null)
            {
                if (!string.IsNullOrEmpty(em.Dir)) dirs.Add(em.Dir);
                if (!string.IsNullOrEmpty(em.Exe))
                {
                    try
                    {
                        var d = Path.GetDirectoryName(em.Exe);
                        if (!string.IsNullOrEmpty(d)) dirs.Add(d);
                        var p = Path.GetDirectoryName(d);
                        if (!string.IsNullOrEmpty(p)) dirs.Add(p);
                    }
                    catch { }
                }
            }
            string[] names = { "adb.exe", "adb_server.exe", "nox_adb.exe" };
            foreach (var d in dirs)
            {
                if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) continue;
                foreach (var n in names)
                {
                    var p = Path.Combine(d, n);
                    if (File.Exists(p)) return p;
                }
                try
                {
                    foreach (var sub in Directory.GetDirectories(d))
                    {
                        foreach (var n in names)
                        {
                            var p = Path.Combine(sub, n);
                            if (File.Exists(p)) return p;
                        }
                    }
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// Splits PATH on ';' and skips blank entries. An entry that makes Path.Combine throw is
        /// skipped on its own.
        /// </summary>
        static string FindOnPath(string name)
        {
            try
            {
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                foreach (var dir in path.Split(';'))
                {
                    if (string.IsNullOrWhiteSpace(dir)) continue;
                    try
                    {
                        string full = Path.Combine(dir.Trim(), name);
                        if (File.Exists(full)) return full;
                    }
                    catch { }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Works like RunProcess but with a 15-second limit. Callers use the text as it comes back,
        /// stdout then a newline then stderr.
        /// </summary>
        static string RunAdb(string adb, string args)
        {
            try
            {
                using (var p = new Process())
                {
                    p.StartInfo.FileName = adb;
                    p.StartInfo.Arguments = args;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.Start();
                    string o = p.StandardOutput.ReadToEnd();
                    string e = p.StandardError.ReadToEnd();
                    if (!p.WaitForExit(15000))
                    {
                        try { p.Kill(); } catch { }
                    }
                    return o + "\n" + e;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// An APK is a zip archive, so the manifest entry is read into memory and handed to
        /// ParsePackage. A missing entry or any error gives "".
        /// </summary>
        static string GetApkPackage(string apk)
        {
            try
            {
                using (var fs = File.OpenRead(apk))
                using (var z = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    var entry = z.GetEntry("AndroidManifest.xml");
                    if (entry == null) return "";
                    byte[] data;
                    using (var s = entry.Open())
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        data = ms.ToArray();
                    }
                    return ParsePackage(data);
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Walks the chunks of an Android binary XML document. The file header type must be 3, and
        /// its total size, read at offset 4, limits the walk. A string-pool chunk (type 1) fills
        /// the list used for lookups, so element names resolve only after it. Start-element chunks
        /// (type 258) are checked for the manifest tag.
        /// </summary>
        static string ParsePackage(byte[] data)
        {
            if (data == null || data.Length < 8) return "";
            int type = ReadU16(data, 0);
            if (type != 3) return "";
            var strings = new List<string>();
            string result = "";
            int off = 8;
            int total = ReadU32(data, 4);
            while (off + 8 <= data.Length && off < total)
            {
                int t = ReadU16(data, off);
                int s = ReadU32(data, off + 4);
                // Each chunk's size is read at +4 and moves the offset on. A zero or negative
                // size, which happens when the top bit is set, ends the walk instead of looping in
                // place.
                if (s <= 0) break;
                if (t == 1) ParseStringPool(data, off, strings);
                else if (t == 258)
                {
                    // The element's name index sits at +20, after the 16-byte node header and the
                    // 4-byte namespace index.
                    int nameIdx = ReadU32(data, off + 20);
                    string elName = nameIdx >= 0 && nameIdx < strings.Count ? strings[nameIdx] : "";
                    if (elName == "manifest")
                    {
                        // attributeStart, attributeSize and attributeCount follow as 16-bit values
                        // at +24, +26 and +28.
                        int attrStart = ReadU16(data, off + 24);
                        int attrSize = ReadU16(data, off + 26);
                        int attrCount = ReadU16(data, off + 28);
                        for (int k = 0; k < attrCount; k++)
                        {
                            // Attribute records start attrStart bytes after the element data,
                            // which follows the 16-byte node header, and are attrSize bytes apart.
                            // For example, attrStart 20 and attrSize 20 put the third attribute
                            // (k = 2) at off + 76.
                            int a = off + 16 + attrStart + k * attrSize;
                            // In each attribute record the name index is at +4, the value's
                            // data-type byte at +15 and the value data at +16. Type 3 marks a
                            // string, whose data is a string-pool index.
                            int attrNameIdx = ReadU32(data, a + 4);
                            int attrValueType = a + 15 < data.Length ? data[a + 15] : 0;
                            int attrValueIdx = ReadU32(data, a + 16);
                            if (attrNameIdx >= 0 && attrNameIdx < strings.Count &&
                                strings[attrNameIdx] == "package" &&
                                attrValueType == 3 &&
                                attrValueIdx >= 0 && attrValueIdx < strings.Count)
                            {
                                // A later matching attribute overwrites an earlier one.
                                result = strings[attrValueIdx];
                            }
                        }
                    }
                }
                off += s;
            }
            return result;
        }

        /// <summary>
        /// Reads the string-pool header: string count at +8, flags at +16, and the start of string
        /// data at +20, measured from the chunk start. The offset table begins at +28, and an
        /// exception keeps the strings added so far.
        /// </summary>
        static void ParseStringPool(byte[] data, int off, List<string> strings)
        {
            try
            {
                int total = ReadU32(data, off + 8);
                int flags = ReadU32(data, off + 16);
                int strStart = ReadU32(data, off + 20);
                // Flag bit 0x0100 set selects the UTF-8 branch of ReadString. When it is clear,
                // strings use two-byte lengths and UTF-16.
                bool utf8 = (flags & 0x0100) != 0;
                int offs = off + 28;
                for (int i = 0; i < total; i++)
                {
                    // Each table entry is relative to strStart, so strStart 0x100 with entry 0x10
                    // reads at off + 0x110.
                    int so = ReadU32(data, offs + i * 4);
                    strings.Add(ReadString(data, off + strStart + so, utf8));
                }
            }
            catch { }
        }

        /// <summary>
        /// Out-of-range offsets give "", and trailing NUL characters are trimmed.
        /// </summary>
        static string ReadString(byte[] data, int off, bool utf8)
        {
            if (data == null || off < 0 || off >= data.Length) return "";
            if (utf8)
            {
                int len = data[off];
                int p = off + 1;
                // A length byte with its high bit set takes the next byte as well. For example,
                // 0x81 0x20 gives ((0x01 << 8) | 0x20) = 288.
                if ((len & 0x80) != 0) { len = ((len & 0x7F) << 8) | (p < data.Length ? data[p] : 0); p++; }
                // That was the length in characters; the length in bytes follows in the same form
                // and gives the span.
                len = p < data.Length ? data[p] : 0;
                p++;
                if ((len & 0x80) != 0) { len = ((len & 0x7F) << 8) | (p < data.Length ? data[p] : 0); p++; }
                // The byte count is clamped to the end of the data, and a non-positive count gives
                // "".
                if (p + len > data.Length) len = data.Length - p;
                if (len <= 0) return "";
                return Encoding.UTF8.GetString(data, p, len).TrimEnd((char)0);
            }
            // The UTF-16 form starts with a 16-bit character count, and the text that follows
            // takes twice that many bytes, clamped to the data that is left.
            int len2 = ReadU16(data, off);
            int p2 = off + 2;
            if (p2 + len2 * 2 > data.Length) len2 = (data.Length - p2) / 2;
            if (len2 <= 0) return "";
            return Encoding.Unicode.GetString(data, p2, len2 * 2).TrimEnd((char)0);
        }

        /// <summary>
        /// Little-endian. An out-of-range offset returns 0 instead of throwing.
        /// </summary>
        static int ReadU16(byte[] d, int o)
        {
            if (d == null || o < 0 || o + 2 > d.Length) return 0;
            return d[o] | (d[o + 1] << 8);
        }

        /// <summary>
        /// Little-endian. If the top byte is 0x80 or more the result is negative, which the
        /// callers' &gt;= 0 checks reject.
        /// </summary>
        static int ReadU32(byte[] d, int o)
        {
            if (d == null || o < 0 || o + 4 > d.Length) return 0;
            return d[o] | (d[o + 1] << 8) | (d[o + 2] << 16) | (d[o + 3] << 24);
        }

        /// <summary>
        /// Name gets the same fixed string on both branches. If the lowercased match name has one
        /// of the three tokens and no exe was given, the default folder and its first exe fill the
        /// gaps; a null from FindFirstExe ends up as "".
        /// </summary>
        static EmulatorInfo InfoFromName(string name, string exe, string dir)
        {
            var em = new EmulatorInfo();
            var n = (name ?? "").ToLowerInvariant();
            if (n.Contains("mumu") || n.Contains("nemu") || n.Contains("nx"))
            {
                em.Name = "MuMu 模拟器";
                if (string.IsNullOrEmpty(exe))
                {
                    var d = DefaultMuMuDir();
                    dir = d;
                    exe = FindFirstExe(d);
                }
            }
            else
            {
                em.Name = "MuMu 模拟器";
            }
            em.Exe = string.IsNullOrEmpty(exe) ? "" : exe;
            em.Dir = string.IsNullOrEmpty(dir) ? "" : dir;
            return em;
        }

        /// <summary>
        /// Checks only the two newer-version folders and returns the first one that exists, or "".
        /// </summary>
        static string DefaultMuMuDir()
        {
            var dirs = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Netease", "MuMu Player 12"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Netease", "MuMu Player 12")
            };
            foreach (var d in dirs) { if (Directory.Exists(d)) return d; }
            return "";
        }

        /// <summary>
        /// Tries ExeNames first, then the first top-level .exe whose lowercased name is not an
        /// uninstaller. GetFiles order is not guaranteed to be sorted, and null means nothing was
        /// found.
        /// </summary>
        static string FindFirstExe(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            foreach (var n in ExeNames)
            {
                var p = Path.Combine(dir, n);
                if (File.Exists(p)) return p;
            }
            try
            {
                foreach (var f in Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly))
                {
                    var nm = Path.GetFileName(f).ToLowerInvariant();
                    if (nm.StartsWith("uninst") || nm == "uninstall.exe") continue;
                    return f;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Searches all subfolders for a case-insensitive match on one of three file names and
        /// returns the first file that enumeration reaches. A folder that cannot be read throws
        /// during enumeration, which ends the search with "".
        /// </summary>
        static string FindEmulatorExeInDir(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return "";
            string[] candidates = { "MuMuPlayer.exe", "NemuPlayer.exe", "MuMuNxMain.exe" };
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir, "*.exe", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileName(f);
                    if (name.StartsWith("uninst", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.Equals("uninstall.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var c in candidates)
                    {
                        if (string.Equals(name, c, StringComparison.OrdinalIgnoreCase))
                            return f;
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// A missing value or a read error gives "", and other values come back as their ToString
        /// text.
        /// </summary>
        static string SafeGet(RegistryKey key, string valueName)
        {
            try
            {
                var v = key.GetValue(valueName);
                return v == null ? "" : v.ToString();
            }
            catch { return ""; }
        }
    }
}
