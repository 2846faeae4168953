using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace ZalneVia
{
    internal sealed class PackMeta
    {
        public string Path;             // путь к файлу пакета
        public string Login;
        public string Project;
        public string Title;
        public string Url;
        public string Created;
        public long GlbSize;            // размер модели (glb_size)
        public long FileSize;           // размер самого файла
        public double AnimSpeed = 1.0;  // скорость анимации по умолчанию
    }

    internal sealed class OpenPack
    {
        public PackMeta Meta;
        public System.Collections.Generic.Dictionary<string, byte[]> Files; // имя → содержимое
    }

    /// <summary>Контейнер офлайн-пакета .zalrarel3d: расшифровка и проверка подлинности. Формат (v3): заголовок
    /// из HeadLen байт ("ZALRAREL3", версия, metaLen, dataLen), затем зашифрованный блок метаданных из metaLen байт,
    /// затем зашифрованный блок данных из dataLen байт, в конце 32-байтный тег подлинности всего тела.
    /// ReadMeta подлинность не проверяет: для списка проектов читается только начало файла.</summary>
    internal static class Zalrarel2
    {
        /// <summary>
        /// ReadLayout interprets bytes 0–12 (magic 4, version 1, two lengths 4+4). All 17 bytes are
        /// still covered by the tag.
        /// </summary>
        private const int HeadLen = 17;
        private static readonly byte[] Magic = { 78, 87, 65, 51 }; // ZALRAREL3
        private struct Layout { public int Ver, MetaLen, DataLen; }

        private static bool ReadLayout(byte[] head, out Layout L)
        {
            L = new Layout();
            if (head == null || head.Length < HeadLen) return false;
            for (int i = 0; i < 4; i++) if (head[i] != Magic[i]) return false;
            L.Ver = head[4];
            // Поддерживается только версия 3.
            if (L.Ver != 3) return false;
            L.MetaLen = BitConverter.ToInt32(head, 5);
            L.DataLen = BitConverter.ToInt32(head, 9);
            // The 1 MB cap bounds the allocation in ReadMeta. DataLen is only checked for sign
            // here; ReadFull bounds it against the file length.
            return L.MetaLen > 0 && L.MetaLen <= 1024 * 1024 && L.DataLen > 0;
        }

        private static void ReadExact(Stream s, byte[] buf, int count)
        {
            int off = 0;
            while (off < count)
            {
                int n = s.Read(buf, off, count - off);
                // A short file throws here, and callers turn that into null or a message.
                if (n <= 0) throw new EndOfStreamException();
                off += n;
            }
        }

        /// <summary>Метаданные пакета без чтения тела: только заголовок и блок метаданных из начала файла.</summary>
        public static PackMeta ReadMeta(string path)
        {
            using (var fs = File.OpenRead(path))
            {
                byte[] head = new byte[HeadLen];
                try { ReadExact(fs, head, HeadLen); } catch { return null; }
                Layout L;
                if (!ReadLayout(head, out L)) return null;
                // Зашифрованные метаданные идут сразу после заголовка; тело пакета здесь не нужно.
                byte[] meta = new byte[L.MetaLen];
                fs.Seek(HeadLen, SeekOrigin.Begin);
                try { ReadExact(fs, meta, L.MetaLen); } catch { return null; }
                // This metadata is not covered by the tag check; only ReadFull performs it.
                PackMeta r = ParseMeta(Zalrarel2Crypto.DecryptBlock(meta));
                if (r == null) return null;
                r.Path = path;
                r.FileSize = new System.IO.FileInfo(path).Length;
                return r;
            }
        }

        /// <summary>Открывает пакет целиком: проверяет подлинность, расшифровывает мету и данные, достаёт архив с файлами.
        /// Границы блоков и тега берутся из размеров в заголовке.</summary>
        public static OpenPack ReadFull(string path)
        {
            byte[] file;
            Layout L;
            using (var fs = File.OpenRead(path))
            {
                byte[] head = new byte[HeadLen];
                try { ReadExact(fs, head, HeadLen); } catch { throw new InvalidOperationException(Loc.Tr("Не файл ZalneVia")); }
                if (!ReadLayout(head, out L)) throw new InvalidOperationException(Loc.Tr("Не файл ZalneVia"));

                // The sum is in long because the two lengths can overflow int. Example: MetaLen
                // 200 and DataLen 10000 give a body of 10217, with the tag at 10217–10248, so the
                // file needs at least 10249 bytes.
                long bodyLen = (long)HeadLen + L.MetaLen + L.DataLen;
                if (bodyLen > int.MaxValue || bodyLen + 32 > fs.Length)
                    throw new InvalidOperationException(Loc.Tr("Повреждён пакет"));
                file = new byte[bodyLen];
                // The tag covers the header too, so the body is reread from offset 0.
                fs.Seek(0, SeekOrigin.Begin);
                byte[] tag = new byte[32];
                try
                {
                    ReadExact(fs, file, (int)bodyLen);
                    ReadExact(fs, tag, 32);
                }
                catch { throw new InvalidOperationException(Loc.Tr("Повреждён пакет")); }

                // Verification happens before anything is decrypted, and both blocks come from the
                // buffer that was checked.
                if (!Zalrarel2Crypto.VerifyMac(file, (int)bodyLen, tag))
                    throw new InvalidOperationException(Loc.Tr("Файл повреждён или подделан (не прошёл проверку подлинности)"));
            }

            PackMeta meta = ParseMeta(Zalrarel2Crypto.DecryptBlock(file, HeadLen, L.MetaLen));
            if (meta == null) throw new InvalidOperationException(Loc.Tr("Повреждена мета пакета"));
            meta.Path = path;
            meta.FileSize = new System.IO.FileInfo(path).Length;

            // Данные — ZIP-архив, в нём обязательны model.glb и model.json.
            var files = MiniZip.ReadAll(Zalrarel2Crypto.DecryptBlock(file, HeadLen + L.MetaLen, L.DataLen));
            // The lookup is case-insensitive because MiniZip builds its dictionary with
            // OrdinalIgnoreCase.
            if (!files.ContainsKey("model.glb") || !files.ContainsKey("model.json"))
                throw new InvalidOperationException(Loc.Tr("В пакете нет модели"));

            return new OpenPack { Meta = meta, Files = files };
        }

        private static PackMeta ParseMeta(byte[] json)
        {
            try
            {
                var o = Js.Parse(json);
                if (o == null) return null; // пустой/битый блок
                var m = new PackMeta
                {
                    Login = Js.Str(o, "login"),
                    Project = Js.Str(o, "project"),
                    Title = Js.Str(o, "title") ?? Js.Str(o, "project"),
                    Url = Js.Str(o, "url"),
                    Created = Js.Str(o, "created")
                };
                double? sp = Js.Num(o, "animSpeed");
                if (sp.HasValue) m.AnimSpeed = sp.Value;
                double? gs = Js.Num(o, "glb_size");
                // The fractional part of glb_size is truncated.
                if (gs.HasValue) m.GlbSize = (long)gs.Value;
                // Login and project are required; without them the pack counts as unreadable.
                return string.IsNullOrEmpty(m.Login) || string.IsNullOrEmpty(m.Project) ? null : m;
            }
            catch { return null; }
        }
    }
}
