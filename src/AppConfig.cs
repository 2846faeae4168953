/*
 * Keeps the program's settings in one Data object held in a static field, with static properties
 * that read and write straight through to it. Load replaces that object from config.json in Dir,
 * and Save writes the whole object back, so a property change stays in memory until Save runs. Any
 * failure in Load falls back to a fresh Data.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace ZalneVia
{
    /// <summary>Настройки программы: config.json в папке данных пользователя (там же error.log).</summary>
    internal static class AppConfig
    {
        /// <summary>
        /// Writable, and Load and Save rebuild the file path from it on every call, so a new value
        /// takes effect at the next call.
        /// </summary>
        public static string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalneVia");

        internal sealed class Data
        {
            /// <summary>
            /// These defaults survive when config.json lacks a key, since Newtonsoft.Json creates
            /// Data first and then sets only the members it finds.
            /// </summary>
            public string PacksFolder = "", Lang = "ru", Units = "mm";
            public bool PanelCollapsed, LightTheme, OrdinateDims;
            public double CardScale = 1.0;
        }

        private static Data _d = new Data();

        public static string PacksFolder { get { return _d.PacksFolder; } set { _d.PacksFolder = value; } }
        public static string Lang { get { return _d.Lang; } set { _d.Lang = value; } }
        public static string Units { get { return _d.Units; } set { _d.Units = value; } }
        public static bool PanelCollapsed { get { return _d.PanelCollapsed; } set { _d.PanelCollapsed = value; } }
        public static bool LightTheme { get { return _d.LightTheme; } set { _d.LightTheme = value; } }
        public static bool OrdinateDims { get { return _d.OrdinateDims; } set { _d.OrdinateDims = value; } }
        public static double CardScale { get { return _d.CardScale; } set { _d.CardScale = value; } }

        /// <summary>Нет файла или он битый — настройки по умолчанию.</summary>
        public static void Load()
        {
            // A file holding the JSON literal null deserializes to null, hence the ??; a partly
            // readable file still ends in the catch and keeps none of its values.
            try { _d = JsonConvert.DeserializeObject<Data>(File.ReadAllText(Path.Combine(Dir, "config.json"))) ?? new Data(); }
            catch { _d = new Data(); }
        }

        public static void Save()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "config.json"), JsonConvert.SerializeObject(_d, Formatting.Indented));
        }
    }
}
