/*
 * Shows a list of pack files from the configured folder and, for the chosen one, a text summary of
 * its metadata and contained files. The constructor builds the controls, applies colours from
 * Palette and fills the list; activating a row, or a path passed at start, calls Open, which reads
 * the whole pack through Zalrarel2.ReadFull. Each row keeps its file path in Tag, which is the
 * link between the list and Open. After the settings dialog closes with OK, colours and the list
 * are rebuilt from the new settings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ZalneVia
{
    /// <summary>Главное окно: список пакетов из папки настроек и просмотр открытого пакета.
    /// Модель в 3D здесь не рисуется — вид перечисляет мету и файлы пакета.</summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Read once from the assembly's version when the class is first used.
        /// </summary>
        public static readonly string AppVersion = typeof(MainForm).Assembly.GetName().Version.ToString();

        private readonly Panel _top = new Panel();
        private readonly ListView _list = new ListView();
        private readonly TextBox _view = new TextBox();
        private readonly Button _settings = new Button();

        public MainForm(string open)
        {
            Text = "ZALRAREL Viewer Offline";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 640);
            Font = new Font("Segoe UI", 10);

            // Docking goes from the last added control back, so the fill view is added first.
            _view.Multiline = true;
            _view.ReadOnly = true;
            _view.ScrollBars = ScrollBars.Vertical;
            _view.BorderStyle = BorderStyle.None;
            _view.Dock = DockStyle.Fill;
            Controls.Add(_view);

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.MultiSelect = false;
            _list.HideSelection = false;
            _list.BorderStyle = BorderStyle.FixedSingle;
            _list.Dock = DockStyle.Left;
            _list.Width = 640;
            // Column order matches the cell order LoadList gives each row: title, login, project,
            // created, size.
            _list.Columns.Add(Loc.Tr("Название"), 170);
            _list.Columns.Add(Loc.Tr("Логин"), 100);
            _list.Columns.Add(Loc.Tr("Проект"), 120);
            _list.Columns.Add(Loc.Tr("Создан"), 140);
            _list.Columns.Add(Loc.Tr("Размер"), 100);
            // Double-click and Enter both activate the row.
            _list.ItemActivate += (s, e) => { if (_list.SelectedItems.Count > 0) Open((string)_list.SelectedItems[0].Tag); };
            Controls.Add(_list);

            _top.Dock = DockStyle.Top;
            _top.Height = 52;
            _settings.Text = Loc.Tr("Настройки");
            _settings.SetBounds(12, 10, 130, 32);
            _settings.FlatStyle = FlatStyle.Flat;
            _settings.Click += (s, e) =>
            {
                // Language is not reapplied here, so column headers and button text keep the
                // language chosen at start.
                using (var f = new SettingsForm())
                    if (f.ShowDialog(this) == DialogResult.OK) { ApplyTheme(); LoadList(); }
            };
            _top.Controls.Add(_settings);
            Controls.Add(_top);

            ApplyTheme();
            LoadList();
            // Пакет из командной строки открывается, когда окно уже на экране.
            if (open != null) Shown += (s, e) => Open(open);
        }

        private void ApplyTheme()
        {
            // Palette.Current reads AppConfig.LightTheme on each call, so this picks up a theme
            // saved a moment ago.
            var p = Palette.Current;
            BackColor = _top.BackColor = p.FormBack;
            _list.BackColor = _view.BackColor = p.InputBack;
            _list.ForeColor = _view.ForeColor = p.InputFore;
            _settings.BackColor = p.BtnBack;
            _settings.ForeColor = p.BtnFore;
            _settings.FlatAppearance.BorderColor = p.BtnBorder;
            _settings.FlatAppearance.MouseOverBackColor = p.BtnHover;
        }

        /// <summary>Все .zalrarel3d из папки пакетов; файлы, что не читаются как пакет, пропускаются.</summary>
        private void LoadList()
        {
            _list.Items.Clear();
            string dir = AppConfig.PacksFolder;
            // No folder set, or one that is gone, leaves the list empty rather than raising.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            // Only the top folder is searched, not its subfolders.
            foreach (string f in Directory.GetFiles(dir, "*.zalrarel3d"))
            {
                PackMeta m = Zalrarel2.ReadMeta(f);
                if (m == null) continue;
                _list.Items.Add(new ListViewItem(new[] { m.Title, m.Login, m.Project, m.Created, Bytes(m.FileSize) }) { Tag = f });
            }
        }

        /// <summary>Пакет, что не открылся (не пакет, повреждён, подделан, без модели), даёт сообщение; окно не меняется.</summary>
        private void Open(string path)
        {
            OpenPack pk;
            // Only InvalidOperationException, which carries the user-facing reason, is caught; any
            // other exception leaves this method.
            try { pk = Zalrarel2.ReadFull(path); }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(this, ex.Message, "ZALRAREL Viewer Offline", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            PackMeta m = pk.Meta;
            var sb = new StringBuilder();
            sb.AppendLine(m.Title).AppendLine();
            sb.AppendLine(Loc.Tr("Логин") + ": " + m.Login);
            sb.AppendLine(Loc.Tr("Проект") + ": " + m.Project);
            sb.AppendLine(Loc.Tr("Создан") + ": " + m.Created);
            sb.AppendLine(Loc.Tr("Ссылка") + ": " + m.Url).AppendLine();
            sb.AppendLine(Loc.Tr("Файлы пакета:"));
            // Each entry is a name and its byte array, and only the length is shown.
            foreach (var f in pk.Files) sb.AppendLine("  " + f.Key + " — " + Bytes(f.Value.Length));
            _view.Text = sb.ToString();
            // A zero-length selection at the start leaves no text highlighted and the caret at the
            // top.
            _view.Select(0, 0);
        }

        private static string Bytes(long n)
        {
            // N0 groups digits by the current culture with no decimals: with English on and an
            // English culture, 1234567 gives "1,234,567 bytes" and 8 gives "8 bytes".
            return n.ToString("N0") + " " + Loc.Tr("байт");
        }
    }
}
