/*
 * Checks the program end to end with xUnit: pack reading and its refusals, the main window, the
 * settings dialog, the config file, translation coverage, error reporting and the started process.
 * Each test gets a fresh instance with its own temporary folder, which the constructor points
 * AppConfig.Dir at and Dispose deletes. Pack builds pack files through PackMaker, and
 * ClosingDialogs lets a test run code that opens modal windows with no one to close them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using ZalneVia.Stubs;

// The program's settings and language are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalneVia.Tests
{
    public sealed class Tests : IDisposable
    {
        /// <summary>
        /// The reading test expects the Cyrillic title back intact, GlbSize as 4 from the
        /// fractional 4.7, AnimSpeed as 1.5 and the created text verbatim.
        /// </summary>
        private const string Meta = "{\"login\":\"ivan\",\"project\":\"kitchen\",\"title\":\"Кухня\",\"url\":\"u\","
            + "\"created\":\"2026-03-01T10:00:00\",\"animSpeed\":1.5,\"glb_size\":4.7}";
        /// <summary>
        /// Eight bytes used as the body of every file except model.json; the main window test
        /// expects their length shown as 8.
        /// </summary>
        private static readonly byte[] Glb = { 103, 108, 84, 70, 2, 0, 0, 0 };
        private readonly string _tmp = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "zv-" + Guid.NewGuid().ToString("N"))).FullName;

        public Tests()
        {
            // Settings live in a temporary folder, never the user's own.
            AppConfig.Dir = Path.Combine(_tmp, "cfg");
            // No config.json exists yet in the new folder, so this resets every setting an earlier
            // test may have left behind.
            AppConfig.Load();
            // Loc keeps its mode in a static field, and the translation test leaves it on another
            // language.
            Loc.Init("ru");
        }

        public void Dispose()
        {
            Directory.Delete(_tmp, true);
        }

        private string Pack(string name, string meta, params string[] files)
        {
            string path = Path.Combine(_tmp, name);
            File.WriteAllBytes(path, PackMaker.Make(Encoding.UTF8.GetBytes(meta),
                files.ToDictionary(f => f, f => f == "model.json" ? Encoding.UTF8.GetBytes("{}") : Glb)));
            return path;
        }

        /// <summary>Runs an action that shows a message box, and closes every modal window it opens.</summary>
        private static void ClosingDialogs(Action act)
        {
            // A Windows Forms timer ticks on the UI thread only while a message loop runs, and a
            // modal window runs its own loop, so the tick fires while act waits inside it and
            // closes every modal form found.
            using (var t = new Timer { Interval = 300 })
            {
                // ToList takes a copy first, since closing a form removes it from
                // Application.OpenForms during the loop.
                t.Tick += (s, e) => { foreach (var f in Application.OpenForms.OfType<Form>().Where(f => f.Modal).ToList()) f.Close(); };
                t.Start();
                act();
            }
        }

        [Fact]
        public void Start_ShowsTheMainWindowAndKeepsRunning()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalneVia.exe");
            // The built program runs as a separate Mono process with XDG_CONFIG_HOME set to the
            // temporary folder; the error.log check below looks under _tmp/ZalneVia, the layout
            // AppConfig.Dir builds from that base.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardError = true };
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = _tmp;
            using (var p = Process.Start(psi))
            {
                bool ended = p.WaitForExit(5000);
                if (!ended) p.Kill();
                // Passing means the process was still alive after five seconds; if it ended, its
                // error output becomes the failure message.
                Assert.False(ended, p.StandardError.ReadToEnd());
            }
            Assert.False(File.Exists(Path.Combine(_tmp, "ZalneVia", "error.log")));
        }

        [Fact]
        public void ReadFull_OpensPackWithModelAndMeta()
        {
            var pk = Zalrarel2.ReadFull(Pack("a.zalrarel3d", Meta, "model.glb", "model.json", "../evil.bin"));
            // The upper-case key must find the entry stored as model.glb, and the name with ../
            // must be absent from the files.
            Assert.Equal(Glb, pk.Files["MODEL.GLB"]);
            Assert.Equal("{}", Encoding.UTF8.GetString(pk.Files["model.json"]));
            Assert.False(pk.Files.ContainsKey("../evil.bin"));
            Assert.Equal(new object[] { "Кухня", "ivan", "kitchen", "u", "2026-03-01T10:00:00", 1.5, 4L },
                new object[] { pk.Meta.Title, pk.Meta.Login, pk.Meta.Project, pk.Meta.Url, pk.Meta.Created, pk.Meta.AnimSpeed, pk.Meta.GlbSize });
        }

        [Fact]
        public void ReadFull_RefusesBadPacksWithTheirMessage()
        {
            Action<string, string> refused = (path, msg) =>
                Assert.Equal(msg, Assert.Throws<InvalidOperationException>(() => Zalrarel2.ReadFull(path)).Message);

            string forged = Pack("forged.zalrarel3d", Meta, "model.glb", "model.json");
            byte[] b = File.ReadAllBytes(forged);
            b[b.Length - 40] ^= 1; // data block, just before the tag
            File.WriteAllBytes(forged, b);
            refused(forged, "Файл повреждён или подделан (не прошёл проверку подлинности)");
            Assert.Equal("ivan", Zalrarel2.ReadMeta(forged).Login);

            string cut = Pack("cut.zalrarel3d", Meta, "model.glb", "model.json");
            b = File.ReadAllBytes(cut);
            // Dropping one byte from the end must give the general damaged-pack message, not the
            // authenticity one.
            File.WriteAllBytes(cut, b.Take(b.Length - 1).ToArray());
            refused(cut, "Повреждён пакет");

            File.WriteAllText(Path.Combine(_tmp, "text.zalrarel3d"), "no pack at all");
            refused(Path.Combine(_tmp, "text.zalrarel3d"), "Не файл ZalneVia");
            Assert.Null(Zalrarel2.ReadMeta(Path.Combine(_tmp, "text.zalrarel3d")));

            refused(Pack("nomodel.zalrarel3d", Meta, "model.glb"), "В пакете нет модели");
            // Metadata without a login counts as damaged, and ReadMeta then returns null, which
            // keeps such a file out of the main window's list.
            string nologin = Pack("nologin.zalrarel3d", "{\"project\":\"p\"}", "model.glb", "model.json");
            refused(nologin, "Повреждена мета пакета");
            Assert.Null(Zalrarel2.ReadMeta(nologin));
        }

        [Fact]
        public void MainForm_ListsPacksAndOpensTheOneGivenAtStart()
        {
            Pack("one.zalrarel3d", Meta, "model.glb", "model.json");
            string two = Pack("two.zalrarel3d", "{\"login\":\"olga\",\"project\":\"wardrobe\"}", "model.glb", "model.json");
            File.WriteAllText(Path.Combine(_tmp, "junk.zalrarel3d"), "junk");
            AppConfig.PacksFolder = _tmp;
            using (var f = new MainForm(two))
            {
                f.Show();
                // Processing pending messages lets the Shown event run, which opens the pack
                // passed to the constructor.
                Application.DoEvents();
                var list = f.Controls.OfType<ListView>().Single();
                // Rows come in directory order, so the project column is sorted before comparing;
                // the junk file must not make a third row.
                Assert.Equal(new[] { "kitchen", "wardrobe" },
                    list.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text).OrderBy(t => t));
                string view = f.Controls.OfType<TextBox>().Single().Text;
                Assert.Contains("olga", view);
                Assert.Contains("model.glb — 8 байт", view);
            }
        }

        private static Control Find(Control root, string text)
        {
            // Depth-first search by control text; Select is lazy, so FirstOrDefault stops at the
            // first match and returns null when none is found.
            return root.Controls.Cast<Control>().Select(c => c.Text == text ? c : Find(c, text)).FirstOrDefault(c => c != null);
        }

        [Fact]
        public void Settings_SaveCreatesTheFolderAndStoresEverything_OrKeepsTheDialogOpen()
        {
            string blocker = Path.Combine(_tmp, "file");
            File.WriteAllText(blocker, "");
            using (var f = new SettingsForm())
            {
                f.Show();
                var folderBox = f.Controls.OfType<TextBox>().Single();
                // A folder under an existing file cannot be created, so Save must fail, keep the
                // dialog visible and write no config.json.
                folderBox.Text = Path.Combine(blocker, "sub");
                ClosingDialogs(() => ((Button)Find(f, "Сохранить")).PerformClick());
                Assert.True(f.Visible);
                Assert.False(File.Exists(Path.Combine(AppConfig.Dir, "config.json")));

                string folder = Path.Combine(_tmp, "new", "packs");
                folderBox.Text = folder;
                ((RadioButton)Find(f, "Светлая")).Checked = true;
                ((Button)Find(f, "Сохранить")).PerformClick();
                // The second attempt must close with OK, create the missing nested folder and
                // persist values that a fresh Load reads back.
                Assert.Equal(DialogResult.OK, f.DialogResult);
                Assert.True(Directory.Exists(folder));
                AppConfig.Load();
                Assert.Equal(folder, AppConfig.PacksFolder);
                Assert.True(AppConfig.LightTheme);
            }
        }

        [Fact]
        public void Config_BrokenFileGivesDefaults()
        {
            Directory.CreateDirectory(AppConfig.Dir);
            // Cut-off JSON makes Load throw inside, so the whole Data is replaced by defaults and
            // the partial "en" value is not kept.
            File.WriteAllText(Path.Combine(AppConfig.Dir, "config.json"), "{\"Lang\":\"en\",\"LightTheme\":");
            AppConfig.Load();
            Assert.Equal("ru", AppConfig.Lang);
            Assert.Equal(1.0, AppConfig.CardScale);
        }

        [Fact]
        public void Loc_EnglishCoversEveryTrString_AndUnknownCodeIsRussian()
        {
            string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src");
            // Collects the literal text of every Loc.Tr call in the sources, escapes resolved, so
            // a new call without an English entry makes the Cyrillic check fail; calls with a
            // non-literal argument are not seen.
            var texts = Directory.GetFiles(src, "*.cs").SelectMany(p => Regex.Matches(File.ReadAllText(p), "Loc\\.Tr\\(\"((?:[^\"\\\\]|\\\\.)*)\"\\)")
                .Cast<Match>().Select(m => Regex.Unescape(m.Groups[1].Value))).Distinct().ToList();
            Assert.True(texts.Count > 40);
            Loc.Init("en");
            Assert.DoesNotContain(texts, t => Regex.IsMatch(Loc.Tr(t), "[А-Яа-яЁё]"));
            Loc.Init("de");
            Assert.Equal("Отмена", Loc.Tr("Отмена"));
        }

        [Fact]
        public void ReportError_WritesErrorLogAndGoesOn()
        {
            ClosingDialogs(() => Program.ReportError(new ApplicationException("boom in a click")));
            // The report is expected in error.log under AppConfig.Dir, which the constructor moved
            // to the temporary folder.
            Assert.Contains("boom in a click", File.ReadAllText(Path.Combine(AppConfig.Dir, "error.log")));
        }

        [Fact]
        public void Guard_SeesNoDebuggerWhenNativeChecksFail()
        {
            Assert.False(Security.DebuggerAttached());
        }
    }
}
