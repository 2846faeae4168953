/*
 * A modal settings dialog: the constructor copies the current AppConfig values into text, combo
 * and radio controls, styled from Palette.Current through the small Label/Panel/Radio/Btn
 * builders, each of which adds what it builds to a parent's Controls. Nothing is written while the
 * dialog is open. Only SaveAndClose writes the controls back into AppConfig and persists them,
 * after making sure the packs folder exists. If the interface language changed, it then offers an
 * immediate restart. OnHandleCreated sets the window frame to match the chosen theme once the
 * native handle exists.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalneVia
{
    internal sealed class SettingsForm : Form
    {
        private readonly TextBox _folder = new TextBox();
        private readonly RadioButton _pOpen = new RadioButton(), _pClosed = new RadioButton();
        private readonly RadioButton _tDark = new RadioButton(), _tLight = new RadioButton();
        private readonly RadioButton _dChain = new RadioButton(), _dOrd = new RadioButton();
        private readonly ComboBox _scale = new ComboBox();
        private readonly ComboBox _lang = new ComboBox();
        private readonly ComboBox _units = new ComboBox();
        /// <summary>
        /// The entries of _scale are built from this array in the same order, so a combo index maps
        /// directly to a percentage here, both when the dialog loads and in SaveAndClose.
        /// </summary>
        private static readonly int[] _pcts = { 100, 125, 150, 175, 200 };

        public SettingsForm()
        {
            var p = Palette.Current;
            Text = Loc.Tr("Настройки — ZALRAREL Viewer Offline");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(600, 524);
            BackColor = p.FormBack;
            Font = new Font("Segoe UI", 10);

            Label(Loc.Tr("Папка с файлами моделей (.zalrarel3d):"), 20, 18, true);
            _folder.SetBounds(20, 44, 448, 28);
            _folder.BackColor = p.InputBack; _folder.ForeColor = p.InputFore;
            _folder.BorderStyle = BorderStyle.FixedSingle;
            _folder.Text = AppConfig.PacksFolder;
            Controls.Add(_folder);
            Btn(Loc.Tr("Обзор…"), 476, 42, 104, (s, e) =>
            {
                string d = FolderPicker.Pick(this, Loc.Tr("Папка, куда складываются файлы .zalrarel3d"),
                    Directory.Exists(_folder.Text) ? _folder.Text : "");
                if (d != null) _folder.Text = d;
            });

            Label(Loc.Tr("Язык интерфейса:"), 20, 92, true);
            _lang.DropDownStyle = ComboBoxStyle.DropDownList;
            _lang.FlatStyle = FlatStyle.Flat;
            _lang.BackColor = p.InputBack; _lang.ForeColor = p.InputFore;
            foreach (var l in Loc.Langs) _lang.Items.Add(l.Name);
            _lang.SetBounds(24, 116, 210, 28);
            // FindIndex returns -1 when the stored language code is not in Loc.Langs; the list
            // then falls back to the first language instead of having no selection.
            int li = Array.FindIndex(Loc.Langs, l => l.Code == AppConfig.Lang);
            _lang.SelectedIndex = li >= 0 ? li : 0;
            Controls.Add(_lang);

            Label(Loc.Tr("Единицы длины:"), 290, 92, true);
            _units.DropDownStyle = ComboBoxStyle.DropDownList;
            _units.FlatStyle = FlatStyle.Flat;
            _units.BackColor = p.InputBack; _units.ForeColor = p.InputFore;
            _units.Items.Add(Loc.Tr("Миллиметры (мм)"));
            _units.Items.Add(Loc.Tr("Дюймы (″)"));
            _units.SetBounds(294, 116, 210, 28);
            // Any stored value other than "in" is shown as millimetres.
            _units.SelectedIndex = AppConfig.Units == "in" ? 1 : 0;
            Controls.Add(_units);

            Label(Loc.Tr("Боковая панель во вьювере при открытии модели:"), 20, 156, true);
            // Each radio pair sits in its own panel because WinForms makes radio buttons with the
            // same parent mutually exclusive; this keeps the panel, theme and dimension choices
            // independent of each other.
            var pr = Panel(20, 176, 560, 28);
            Radio(pr, _pOpen, Loc.Tr("Выдвинута"), 4, 4);
            Radio(pr, _pClosed, Loc.Tr("Задвинута (только модель; язычок ❮ выдвигает)"), 150, 4);
            (AppConfig.PanelCollapsed ? _pClosed : _pOpen).Checked = true;

            Label(Loc.Tr("Тема программы:"), 20, 220, true);
            var tr = Panel(20, 240, 560, 28);
            Radio(tr, _tDark, Loc.Tr("Тёмная"), 4, 4);
            Radio(tr, _tLight, Loc.Tr("Светлая"), 150, 4);
            (AppConfig.LightTheme ? _tLight : _tDark).Checked = true;

            Label(Loc.Tr("Размеры присадки на чертеже детали (-R):"), 20, 284, true);
            var dr = Panel(20, 304, 560, 52);
            Radio(dr, _dChain, Loc.Tr("Цепью (от отверстия к отверстию)"), 4, 2);
            Radio(dr, _dOrd, Loc.Tr("От базы (все от одного угла; угол меняется кликом)"), 4, 26);
            (AppConfig.OrdinateDims ? _dOrd : _dChain).Checked = true;

            Label(Loc.Tr("Масштаб карточки детали (подсветка блока и присадка):"), 20, 372, true);
            _scale.DropDownStyle = ComboBoxStyle.DropDownList;
            _scale.FlatStyle = FlatStyle.Flat;
            _scale.BackColor = p.InputBack; _scale.ForeColor = p.InputFore;
            foreach (int pc in _pcts) _scale.Items.Add(pc + " %");
            _scale.SetBounds(24, 398, 150, 28);
            // The scale is matched as a whole percentage, for example 1.25 becomes 125 and selects
            // index 1. A stored value such as 1.3 gives 130, which is not in the list, so 100 % is
            // shown, and saving then writes 1.0.
            int pct = (int)Math.Round(AppConfig.CardScale * 100);
            int si = Array.IndexOf(_pcts, pct);
            _scale.SelectedIndex = si >= 0 ? si : 0;
            Controls.Add(_scale);
            // A MaximumSize width of 392 with height 0 makes the auto-sized hint wrap onto more
            // lines instead of running past the form edge.
            Label(Loc.Tr("на больших мониторах карточку удобнее увеличить (текст и шрифты масштабируются)"),
                184, 404).MaximumSize = new Size(392, 0);

            var ok = Btn(Loc.Tr("Сохранить"), 346, 466, 130, (s, e) => SaveAndClose(), true);
            var cancel = Btn(Loc.Tr("Отмена"), 486, 466, 94, (s, e) => { DialogResult = DialogResult.Cancel; Close(); });
            // Enter triggers Save and Esc triggers Cancel, so the keyboard follows the same paths
            // as the buttons.
            AcceptButton = ok; CancelButton = cancel;
        }

        private void SaveAndClose()
        {
            // An empty folder is allowed: it is stored as an empty string, and no directory is
            // created for it.
            string f = (_folder.Text ?? "").Trim();
            if (f.Length > 0 && !Directory.Exists(f))
            {
                // If the folder cannot be created, the return below leaves the dialog open and
                // nothing at all is saved, not even the other settings.
                try { Directory.CreateDirectory(f); }
                catch
                {
                    MessageBox.Show(this, Loc.Tr("Не удалось создать папку:\n") + f,
                        Loc.Tr("Настройки"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            AppConfig.PacksFolder = f;
            AppConfig.PanelCollapsed = _pClosed.Checked;
            AppConfig.LightTheme = _tLight.Checked;
            AppConfig.OrdinateDims = _dOrd.Checked;
            // Math.Max turns a SelectedIndex of -1 into 0, so the lookup cannot go out of range.
            AppConfig.CardScale = _pcts[Math.Max(0, _scale.SelectedIndex)] / 100.0;
            string newLang = Loc.Langs[Math.Max(0, _lang.SelectedIndex)].Code;
            // The comparison has to happen before AppConfig.Lang is overwritten on the next line;
            // otherwise a change would never be detected.
            bool langChanged = newLang != AppConfig.Lang;
            AppConfig.Lang = newLang;
            AppConfig.Units = _units.SelectedIndex == 1 ? "in" : "mm";
            // Settings are saved before the restart prompt, so a restarted process loads the new
            // language from the saved configuration.
            AppConfig.Save();
            DialogResult = DialogResult.OK;
            if (langChanged && MessageBox.Show(this, Loc.Tr("Язык интерфейса сменится после перезапуска программы. Перезапустить сейчас?"),
                    Loc.Tr("Настройки"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The dialog is closed with DialogResult already set to OK before
                // Application.Restart is called, so the caller sees a completed save either way.
                Close();
                Application.Restart();
            }
            else Close();
        }

        // Рамка и заголовок окна в светлой теме — белые (DWM), как во вьювере.
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The value passed is 1 for the dark theme and 0 for the light one; any failure of the
            // native call is ignored, and the frame simply keeps its default look.
            int v = AppConfig.LightTheme ? 0 : 1;
            try { DwmSetWindowAttribute(Handle, 20, ref v, 4); } catch { }
        }

        /// <summary>
        /// Heading labels (head = true) get a semibold font and the input text colour; plain labels
        /// use the palette's label colour.
        /// </summary>
        private Label Label(string t, int x, int y, bool head = false)
        {
            var p = Palette.Current;
            var l = new Label
            {
                Text = t,
                AutoSize = true,
                Location = new Point(x, y),
                ForeColor = head ? p.InputFore : p.Label
            };
            if (head) l.Font = new Font("Segoe UI Semibold", 10);
            Controls.Add(l);
            return l;
        }

        private Panel Panel(int x, int y, int w, int h)
        {
            var p = Palette.Current;
            var pn = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = p.FormBack };
            Controls.Add(pn);
            return pn;
        }

        /// <summary>
        /// Static because it attaches the button to the given parent panel rather than to the form;
        /// the transparent background lets the panel colour show through.
        /// </summary>
        private static void Radio(Control parent, RadioButton r, string t, int x, int y)
        {
            var p = Palette.Current;
            r.Text = t;
            r.AutoSize = true;
            r.Location = new Point(x, y);
            r.ForeColor = p.InputFore;
            r.BackColor = Color.Transparent;
            parent.Controls.Add(r);
        }

        /// <summary>
        /// The accent button uses fixed orange colours whatever the theme; other buttons take their
        /// colours from the palette.
        /// </summary>
        private Button Btn(string t, int x, int y, int w, EventHandler click, bool accent = false)
        {
            var p = Palette.Current;
            var b = new Button
            {
                Text = t,
                Location = new Point(x, y),
                Size = new Size(w, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = accent ? Color.FromArgb(255, 138, 30) : p.BtnBack,
                ForeColor = accent ? Color.White : p.BtnFore
            };
            b.FlatAppearance.BorderColor = accent ? Color.FromArgb(255, 138, 30) : p.BtnBorder;
            b.FlatAppearance.MouseOverBackColor = accent ? Color.FromArgb(255, 155, 60) : p.BtnHover;
            if (click != null) b.Click += click;
            Controls.Add(b);
            return b;
        }
    }
}
