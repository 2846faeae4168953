/*
 * Shows the standard folder dialog with a title and start folder, returns the chosen path or null
 * on cancel, and disposes the dialog afterwards.
 */
using System.Windows.Forms;

namespace ZalneVia
{
    internal static class FolderPicker
    {
        /// <summary>Выбранная папка или null, если выбор отменён.</summary>
        public static string Pick(IWin32Window owner, string title, string startFolder)
        {
            using (var d = new FolderBrowserDialog { Description = title, SelectedPath = startFolder })
                return d.ShowDialog(owner) == DialogResult.OK ? d.SelectedPath : null;
        }
    }
}
