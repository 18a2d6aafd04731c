/*
 * Tests the emulator helper against a MuMu installation that MuMuInstall builds for each test. It
 * copies the "mumu" folder from the test output into a temporary directory, writes the list of
 * installed packages, and registers that directory under the current user's Uninstall key so
 * EmulatorHelper.Find can locate it. Started and Launches read back the log files under nx_main
 * and shell that the tests expect the emulator's programs to write. Each test keeps its work
 * inside a using block so the registry entry and folder are removed, and window tests run through
 * Ui.Run with Ui.Answer handling the dialogs they expect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using MyTitlebar;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A copy of the MuMu stand-ins in a temporary folder, registered as an installed program in
    /// the current user's Uninstall entries (Mono keeps a registry of its own) until disposed.
    /// </summary>
    internal sealed class MuMuInstall : IDisposable
    {
        /// <summary>
        /// Every instance uses this one fixed key name, so two MuMuInstall objects alive at once
        /// would share and overwrite one entry. The assembly-wide attribute in Ui.cs keeps tests
        /// from running in parallel.
        /// </summary>
        private const string Entry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MuMuPlayer-Tests";
        /// <summary>
        /// Named by DownloadTests.NewName with the prefix "mumu" and no suffix, under the system
        /// temp folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), DownloadTests.NewName("mumu", ""));

        public MuMuInstall(params string[] installedPackages)
        {
            string from = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mumu");
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // from.Length + 1 also skips the separator after the source folder. For example,
                // from ending in "mumu" and a file at "mumu/shell/x" gives "shell/x" under Dir.
                string to = Path.Combine(Dir, file.Substring(from.Length + 1));
                // File.Copy does not create folders, so each file's parent directory is made
                // first; CreateDirectory does nothing if the directory already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            // Writes one package per line. With no arguments it writes an empty file, so no
            // package counts as installed. The shell folder must already exist from the copy
            // above.
            File.WriteAllLines(Path.Combine(Dir, "shell", "packages.txt"), installedPackages);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Entry))
            {
                key.SetValue("DisplayName", "MuMu模拟器12");
                // FindReturnsTheRegisteredEmulatorOrNull expects Find to return this folder as
                // Dir.
                key.SetValue("InstallLocation", Dir);
            }
        }

        /// <summary>The argument lines the emulator was started with, waiting for the first ones.</summary>
        public string[] Started(int atLeast)
        {
            // Polls every 50 ms until the log has at least atLeast lines or 20 seconds pass, then
            // returns whatever is there, or an empty array. A timeout therefore shows up as a
            // failed equality assertion, not an exception.
            string log = Path.Combine(Dir, "nx_main", "started.txt");
            Stopwatch sw = Stopwatch.StartNew();
            while ((!File.Exists(log) || File.ReadAllLines(log).Length < atLeast) && sw.Elapsed.TotalSeconds < 20)
                Thread.Sleep(50);
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        public string[] Launches()
        {
            // Reads once with no waiting, so the caller relies on the launch already being
            // recorded when RunPackage returns.
            string log = Path.Combine(Dir, "shell", "launches.txt");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        public void Dispose()
        {
            // false means no exception is thrown when the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(Entry, false);
            // Failures are ignored; a file still held open leaves the folder behind.
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    public class EmulatorTests
    {
        [Fact]
        public void FindReturnsTheRegisteredEmulatorOrNull()
        {
            using (MuMuInstall mumu = new MuMuInstall())
            {
                EmulatorInfo em = EmulatorHelper.Find();
                Assert.Equal(mumu.Dir, em.Dir);
                Assert.EndsWith("MuMuNxMain.exe", em.Exe);
                Assert.True(File.Exists(em.Exe));
            }
            // Runs after Dispose removed the Uninstall entry, so with no key registered Find must
            // return null.
            Assert.Null(EmulatorHelper.Find());
        }

        [Fact]
        public void OpenGameStartsTheEmulatorOnlyForAPlainPackageName()
        {
            using (MuMuInstall mumu = new MuMuInstall())
            {
                // Input containing ';' and a blank name are both rejected. The single-line result
                // of Started(1) below shows that neither rejected call logged a start.
                Assert.False(EmulatorHelper.OpenGame("a;b"));
                Assert.False(EmulatorHelper.OpenGame(" "));
                Assert.True(EmulatorHelper.OpenGame("com.demo.game"));
                Assert.Equal(new[] { "-p com.demo.game -v 1" }, mumu.Started(1));
            }
        }

        [Fact]
        public void AdbSeesInstalledPackagesAndLaunchesThem()
        {
            using (MuMuInstall mumu = new MuMuInstall("com.demo.game"))
            {
                Assert.True(EmulatorHelper.IsPackageInstalled("com.demo.game"));
                Assert.False(EmulatorHelper.IsPackageInstalled("com.other.game"));
                Assert.True(EmulatorHelper.RunPackage("com.demo.game"));
                Assert.Equal(new[] { "com.demo.game" }, mumu.Launches());
                // A path to an APK that does not exist makes InstallAndRun return the string
                // "FAIL".
                Assert.Equal("FAIL", EmulatorHelper.InstallAndRun(Path.Combine(mumu.Dir, "missing.apk")));
            }
        }

        private static string TipOf(EmulatorPromptForm prompt)
        {
            // Single throws if no text, or more than one text, contains the marker, so each prompt
            // must show exactly one such line.
            return DownloadTests.Texts(prompt).Single(t => t.Contains("检测到"));
        }

        [Fact]
        public void FinishedApkOpensThePromptSayingWhetherTheEmulatorIsThere()
        {
            // Filled on the UI thread by the answer callback and read only after Ui.Run has
            // returned.
            string tip = null, tipWithout = null;
            using (MuMuInstall mumu = new MuMuInstall())
            using (LoopbackServer server = new LoopbackServer(c => LoopbackServer.Send(c, new byte[2048])))
            {
                Ui.Run(() =>
                {
                    using (Ui.Answer(f =>
                    {
                        // Returning false leaves every other window untouched, so the download
                        // form stays open while the test waits.
                        if (!(f is EmulatorPromptForm)) return false;
                        tip = TipOf((EmulatorPromptForm)f);
                        f.Close();
                        return true;
                    }))
                    {
                        DownloadForm d = DownloadTests.Probed(new DownloadForm(null, server.Prefix + DownloadTests.NewName("game", ".apk"), null, "", ""));
                        Ui.ButtonOf(d, "开始下载").PerformClick();
                        // Pumps messages until the prompt callback has stored its tip; fails after
                        // the default 30 seconds.
                        Ui.WaitFor(() => tip != null, "the emulator prompt");
                    }
                });
            }
            // Runs after the MuMuInstall above was disposed, so no emulator is registered when
            // this prompt is built.
            Ui.Run(() =>
            {
                using (EmulatorPromptForm prompt = new EmulatorPromptForm("game.apk")) tipWithout = TipOf(prompt);
            });
            Assert.StartsWith("已检测到 MuMu 模拟器", tip);
            Assert.StartsWith("未检测到 MuMu 模拟器", tipWithout);
        }

        [Fact]
        public void DuplicateOpenGameStartsTheEmulatorOrWarns()
        {
            string game = DownloadTests.NewName("Open", "");
            // Records the game as already downloaded, so both Download calls below are expected to
            // show DownloadDuplicateForm.
            DownloadHistory.Put(game, Path.Combine(DownloadTests.Downloads, game + ".apk"));
            List<string> messages = new List<string>();
            using (MuMuInstall mumu = new MuMuInstall())
            {
                Ui.Run(() =>
                {
                    ScriptBridge bridge = new ScriptBridge(DownloadTests.OpenPage());
                    using (Ui.RecordMessages(messages))
                    using (Ui.Answer(f =>
                    {
                        if (!(f is DownloadDuplicateForm)) return false;
                        // Answers each duplicate prompt by choosing the button that opens the game
                        // rather than downloading again.
                        Ui.ButtonOf(f, "打开游戏").PerformClick();
                        return true;
                    }))
                    {
                        bridge.Download("http://127.0.0.1:9/g.apk", null, game, "com.demo.game");
                        // No package to open and the saved file gone: the user is told.
                        bridge.Download("http://127.0.0.1:9/g.apk", null, game, null);
                    }
                    // Choosing to open the game must not leave a DownloadForm open.
                    Assert.Empty(Ui.Open<DownloadForm>());
                });
                // Exactly one start line is expected, so the second call, which has no package,
                // started nothing.
                Assert.Equal(new[] { "-p com.demo.game -v 1" }, mumu.Started(1));
            }
            // The list was filled on the UI thread inside Run and is checked only after the
            // install is disposed.
            Assert.Equal(new[] { "未能打开游戏，请确认已安装 MuMu 模拟器。" }, messages);
        }
    }
}
