using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZalneVia
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Под отладчиком программа не запускается.
            Security.Guard();

            // Последний рубеж: необработанное исключение в обработчике событий UI (клик по кнопке,
            // смена выделения в списке и т. п.) обычно убивает процесс целиком — «программа просто
            // закрылась» без каких-либо объяснений. Здесь исключение перехватывается, пишется в
            // error.log, а работа продолжается; нарушается конкретное действие, но не весь сеанс.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // CatchException only takes effect if set before the first control or form is created,
            // so this block runs before MainForm is constructed.
            Application.ThreadException += (s, e) => ReportError(e.Exception);
            // This catches exceptions from threads other than the UI thread. Logging here does not
            // stop the runtime from ending the process afterwards.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => ReportError(e.ExceptionObject as Exception);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The language code comes from the config, so AppConfig.Load must run before Loc.Init.
            AppConfig.Load();
            Loc.Init(AppConfig.Lang);
            // Если пакет открыт двойным кликом (ассоциация .zalrarel3d) — его путь придёт в аргументах.
            string open = args.FirstOrDefault(a => a != null &&
                a.EndsWith(".zalrarel3d", StringComparison.OrdinalIgnoreCase));
            Application.Run(new MainForm(open));
        }

        /// <summary>Пишет ошибку в error.log и сообщает пользователю. Программа не закрывается.</summary>
        internal static void ReportError(Exception ex)
        {
            // ExceptionObject can be a non-Exception object, and the cast then gives null, so
            // nothing is logged or shown.
            if (ex == null) return;
            // A failure to write the log is swallowed so the reporter itself never throws from
            // inside an exception handler.
            try
            {
                Directory.CreateDirectory(AppConfig.Dir);
                string path = Path.Combine(AppConfig.Dir, "error.log");
                File.AppendAllText(path,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + MainForm.AppVersion
                    + Environment.NewLine + ex + Environment.NewLine
                    + new string('-', 70) + Environment.NewLine);
            }
            catch { }
            // Просто сообщение и путь к файлу лога.
            try
            {
                MessageBox.Show(Loc.Tr("Произошла ошибка, но программа продолжит работу.\n\n")
                              + Loc.Tr("Если это повторится — пришлите файл:\n")
                              + Path.Combine(AppConfig.Dir, "error.log"),
                    "ZALRAREL Viewer Offline", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
        }
    }

    /// <summary>Защита от отладчика: при обнаружении отладчика процесс немедленно завершается.</summary>
    internal static class Security
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool IsDebuggerPresent();
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool CheckRemoteDebuggerPresent(IntPtr h, ref bool present);

        public static bool DebuggerAttached()
        {
            try
            {
                // The managed and native checks see different kinds of debugger, so both are tried
                // before the remote check.
                if (System.Diagnostics.Debugger.IsAttached || IsDebuggerPresent()) return true;
                bool r = false;
                CheckRemoteDebuggerPresent(
                    System.Diagnostics.Process.GetCurrentProcess().Handle, ref r);
                return r;
            }
            catch { return false; }
        }

        public static void Guard()
        {
            // FailFast ends the process at once, so the exception handlers registered in Main
            // never see it.
            if (DebuggerAttached()) Environment.FailFast(null);
        }
    }
}
