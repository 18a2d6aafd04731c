using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MyTitlebar;
using Xunit;

namespace Tests
{
    public class DownloadTests
    {
        internal static string Downloads { get { return Path.Combine(Application.StartupPath, "downloads"); } }

        internal static string NewName(string prefix, string extension)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N") + extension;
        }

        /// <summary>Opens the main window the dialogs belong to and returns its page.</summary>
        internal static WebBrowser OpenPage()
        {
            Form2 main = new Form2("about:blank");
            main.Show();
            return Ui.All<WebBrowser>(main).Single();
        }

        internal static IEnumerable<string> Texts(Control form)
        {
            return Ui.All<Label>(form).Select(l => l.Text).ToList();
        }

        internal static void WaitForText(Control form, string start)
        {
            Ui.WaitFor(() => Texts(form).Any(t => t.StartsWith(start)), "the text " + start);
        }

        /// <summary>Shows the dialog if needed and waits until its probe has filled in name and size.</summary>
        internal static DownloadForm Probed(DownloadForm f)
        {
            if (!f.Visible) f.Show();
            Ui.WaitFor(() => Ui.ButtonOf(f, "开始下载").Enabled, "the end of the probe");
            return f;
        }

        internal static string SavePath(DownloadForm f)
        {
            return Ui.All<TextBox>(f).Single().Text;
        }

        [Fact]
        public void PageDownloadSavesTheFileRecordsItAndSaysDone()
        {
            byte[] body = new byte[300 * 1024];
            new Random(7).NextBytes(body);
            string name = NewName("pack", ".zip"), game = NewName("Game", "");
            string path = Path.Combine(Downloads, name);
            using (LoopbackServer server = new LoopbackServer(c => LoopbackServer.Send(c, body)))
            {
                Ui.Run(() =>
                {
                    ScriptBridge bridge = new ScriptBridge(OpenPage());
                    bridge.Download("  ", null, game, null);
                    bridge.Download("ftp://127.0.0.1/" + name, null, game, null);
                    Application.DoEvents();
                    Assert.Empty(Ui.Open<DownloadForm>());

                    bridge.Download(server.Prefix + "files/" + name, null, game, null);
                    DownloadForm f = Probed(Ui.Open<DownloadForm>().Single());
                    Assert.Equal(path, SavePath(f));
                    Assert.Contains(name, Texts(f));
                    Assert.Contains("300.0 KB", Texts(f));

                    Ui.ButtonOf(f, "开始下载").PerformClick();
                    WaitForText(f, "下载完成");
                });
            }
            Assert.Equal(body, File.ReadAllBytes(path));
            Assert.False(File.Exists(path + ".part"));
            Assert.Equal(path, DownloadHistory.Get(game));
            Assert.Contains(game + "\t" + path, File.ReadAllLines(Path.Combine(Downloads, "download_history.txt")));
        }

        [Fact]
        public void CancelOrCloseStopsASlowTransferAndRemovesThePart()
        {
            using (LoopbackServer server = new LoopbackServer(c =>
            {
                c.Response.ContentLength64 = 64 * 1024 * 1024;
                if (c.Request.HttpMethod == "HEAD") return;
                byte[] chunk = new byte[8 * 1024];
                for (int i = 0; i < 300; i++)
                {
                    c.Response.OutputStream.Write(chunk, 0, chunk.Length);
                    Thread.Sleep(50);
                }
            }))
            {
                List<string> parts = new List<string>();
                Ui.Run(() =>
                {
                    foreach (bool byButton in new[] { true, false })
                    {
                        DownloadForm f = Probed(new DownloadForm(null, server.Prefix + NewName("slow", ".bin"), null, "", ""));
                        string part = SavePath(f) + ".part";
                        parts.Add(part);
                        Ui.ButtonOf(f, "开始下载").PerformClick();
                        Ui.WaitFor(() => File.Exists(part) && Texts(f).Any(t => t.Contains(" / 64.0 MB")), "bytes arriving");
                        if (byButton)
                        {
                            Ui.ButtonOf(f, "取消").PerformClick();
                            WaitForText(f, "下载已取消");
                        }
                        else
                        {
                            f.Close();
                        }
                    }
                });
                Assert.All(parts, p => Assert.False(File.Exists(p)));
                Assert.All(parts, p => Assert.False(File.Exists(p.Substring(0, p.Length - 5))));
            }
        }

        [Fact]
        public void NameComesFromSaveNameThenServerThenUrl()
        {
            using (LoopbackServer server = new LoopbackServer(c =>
            {
                string path = c.Request.Url.AbsolutePath;
                if (path.StartsWith("/nohead/") && c.Request.HttpMethod == "HEAD")
                    c.Response.StatusCode = 405;
                else if (path.StartsWith("/star/"))
                    LoopbackServer.Send(c, new byte[3], "attachment; filename=\"plain.zip\"; filename*=UTF-8''%E6%B8%B8%E6%88%8F%201.zip");
                else if (path.StartsWith("/quoted/"))
                    LoopbackServer.Send(c, new byte[3], "attachment; filename=\"my game; v2.zip\"");
                else if (path.StartsWith("/nohead/"))
                    LoopbackServer.Send(c, new byte[3], "attachment; filename=got.zip");
                else if (path.StartsWith("/bare/"))
                    LoopbackServer.Send(c, new byte[3], "attachment; filename=bare.zip; size=3");
                else
                    LoopbackServer.Send(c, new byte[3]);
            }))
            {
                string[][] cases =
                {
                    new[] { "star/x.bin", null, "游戏 1.zip" },
                    new[] { "quoted/x.bin", null, "my game; v2.zip" },
                    new[] { "bare/x.bin", null, "bare.zip" },
                    new[] { "url/%E4%B8%AD%E6%96%87%20game.apk", null, "中文 game.apk" },
                    new[] { "quoted/x.bin", "存档.zip", "存档.zip" },
                    new[] { "bare/x.bin", "../a/b.zip", "__a_b.zip" },
                    new[] { "nohead/x.bin", null, "got.zip" },
                };
                List<string> names = new List<string>();
                Ui.Run(() =>
                {
                    foreach (string[] c in cases)
                    {
                        using (DownloadForm f = Probed(new DownloadForm(null, server.Prefix + c[0], c[1], "", "")))
                        {
                            names.Add(Path.GetFileName(SavePath(f)));
                            f.Close();
                        }
                    }
                });
                Assert.Equal(cases.Select(c => c[2]), names);
            }
        }

        [Fact]
        public void KnownKeyAsksFirstCancelOpensNothingReDownloadOpensTheDialog()
        {
            string game = NewName("Dup", "");
            DownloadHistory.Put(game, Path.Combine(Downloads, game + ".zip"));
            string[] picks = { "取消下载", "重新下载" };
            int asked = 0;
            Ui.Run(() =>
            {
                ScriptBridge bridge = new ScriptBridge(OpenPage());
                using (Ui.Answer(f =>
                {
                    if (!(f is DownloadDuplicateForm)) return false;
                    Ui.ButtonOf(f, picks[asked++]).PerformClick();
                    return true;
                }))
                {
                    bridge.Download("http://127.0.0.1:9/a.zip", null, game, null);
                    Assert.Empty(Ui.Open<DownloadForm>());
                    bridge.Download("http://127.0.0.1:9/a.zip", null, game, null);
                    Assert.Single(Ui.Open<DownloadForm>());
                }
            });
            Assert.Equal(2, asked);
        }

        [Fact]
        public void HistoryKeysAndFile()
        {
            Assert.Equal("Game", DownloadHistory.MakeKey(" Game ", "save.apk", "http://h/a.apk"));
            Assert.Equal("save", DownloadHistory.MakeKey(" ", "save.apk", "http://h/a.apk"));
            Assert.Equal("好 游戏", DownloadHistory.MakeKey(null, null, "http://h/p/%E5%A5%BD%20%E6%B8%B8%E6%88%8F.apk?v=1"));
            Assert.Equal("", DownloadHistory.MakeKey(null, "", "http://h/"));

            // A file written before this run: keys differing only in case keep the first.
            string file = Path.Combine(Downloads, "download_history.txt");
            Directory.CreateDirectory(Downloads);
            File.WriteAllLines(file, new[] { "Case\t/first.apk", "CASE\t/second.apk", "\t/nokey.apk", "" });
            typeof(DownloadHistory).GetField("_cache", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            typeof(DownloadHistory).GetField("_loaded", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            Assert.Equal("/first.apk", DownloadHistory.Get("case"));
            DownloadHistory.Put("New", "/new.apk");
            Assert.Equal(new[] { "Case\t/first.apk", "New\t/new.apk" }, File.ReadAllLines(file));
        }
    }
}
