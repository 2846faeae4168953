/*
 * Translates interface strings on request: callers pass the Russian text itself, and when English
 * mode is on, Tr looks that text up as a key in the En table. Init sets the mode from a language
 * code, Langs lists the codes with their display names, and the table is the only source of
 * English text. A text with no entry comes back unchanged, so an untranslated string shows in
 * Russian rather than failing.
 */
using System.Collections.Generic;

namespace ZalneVia
{
    /// <summary>Язык интерфейса: строки пишутся по-русски, Tr даёт их английский вариант.</summary>
    internal static class Loc
    {
        internal sealed class Lang
        {
            public string Code, Name;
        }

        /// <summary>
        /// These codes are what Init compares against; only "en" changes anything.
        /// </summary>
        public static readonly Lang[] Langs =
        {
            new Lang { Code = "ru", Name = "Русский" },
            new Lang { Code = "en", Name = "English" }
        };

        private static bool _en;

        /// <summary>Неизвестный код — как "ru".</summary>
        public static void Init(string code)
        {
            // The comparison is exact and case-sensitive, so "EN" or "en-US" also give Russian.
            _en = code == "en";
        }

        /// <summary>
        /// Callers translate when they build their controls, as MainForm does in its constructor,
        /// so a later Init does not relabel a window that already exists.
        /// </summary>
        public static string Tr(string text)
        {
            string t;
            // Null passes through untouched, and in Russian mode the lookup is skipped entirely.
            return _en && text != null && En.TryGetValue(text, out t) ? t : text;
        }

        /// <summary>
        /// Keys must match the Russian call text character for character, trailing line breaks such
        /// as "\n\n" included, or the lookup misses. The collection initializer calls Add, so a
        /// duplicate key throws while the class is first initialized and every Loc call then fails.
        /// A Russian text changed at a call site needs its key changed here too.
        /// </summary>
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "Произошла ошибка, но программа продолжит работу.\n\n", "An error occurred, but the program keeps running.\n\n" },
            { "Если это повторится — пришлите файл:\n", "If it happens again, please send this file:\n" },
            { "Не файл ZalneVia", "Not a ZalneVia file" },
            { "Повреждён пакет", "The pack is damaged" },
            { "Файл повреждён или подделан (не прошёл проверку подлинности)", "The file is damaged or forged (it failed the authenticity check)" },
            { "Повреждена мета пакета", "The pack's metadata is damaged" },
            { "В пакете нет модели", "The pack holds no model" },
            { "Пустой или повреждённый архив модели", "The model archive is empty or damaged" },
            { "Повреждён архив модели (нет оглавления)", "The model archive is damaged (no central directory)" },
            { "Повреждён архив модели (смещение оглавления)", "The model archive is damaged (central directory offset)" },
            { "Архив модели сжат неизвестным способом", "The model archive uses an unknown compression method" },
            { "Повреждён архив модели (размер не сходится)", "The model archive is damaged (size mismatch)" },
            { "Настройки — ZALRAREL Viewer Offline", "Settings — ZALRAREL Viewer Offline" },
            { "Настройки", "Settings" },
            { "Папка с файлами моделей (.zalrarel3d):", "Folder with model files (.zalrarel3d):" },
            { "Обзор…", "Browse…" },
            { "Папка, куда складываются файлы .zalrarel3d", "Folder where the .zalrarel3d files are kept" },
            { "Язык интерфейса:", "Interface language:" },
            { "Единицы длины:", "Length units:" },
            { "Миллиметры (мм)", "Millimetres (mm)" },
            { "Дюймы (″)", "Inches (″)" },
            { "Боковая панель во вьювере при открытии модели:", "Viewer side panel when a model opens:" },
            { "Выдвинута", "Expanded" },
            { "Задвинута (только модель; язычок ❮ выдвигает)", "Collapsed (model only; the ❮ tab expands it)" },
            { "Тема программы:", "Program theme:" },
            { "Тёмная", "Dark" },
            { "Светлая", "Light" },
            { "Размеры присадки на чертеже детали (-R):", "Drilling dimensions on the part drawing (-R):" },
            { "Цепью (от отверстия к отверстию)", "Chained (from hole to hole)" },
            { "От базы (все от одного угла; угол меняется кликом)", "Ordinate (all from one corner; a click changes the corner)" },
            { "Масштаб карточки детали (подсветка блока и присадка):", "Part card scale (block highlight and drilling):" },
            { "на больших мониторах карточку удобнее увеличить (текст и шрифты масштабируются)", "on large monitors a bigger card is easier to read (text and fonts scale)" },
            { "Сохранить", "Save" },
            { "Отмена", "Cancel" },
            { "Не удалось создать папку:\n", "Could not create the folder:\n" },
            { "Язык интерфейса сменится после перезапуска программы. Перезапустить сейчас?", "The interface language changes after a restart. Restart now?" },
            { "Название", "Title" },
            { "Логин", "Login" },
            { "Проект", "Project" },
            { "Создан", "Created" },
            { "Размер", "Size" },
            { "Ссылка", "Link" },
            { "Файлы пакета:", "Files of the pack:" },
            { "байт", "bytes" }
        };
    }
}
