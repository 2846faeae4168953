using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZalneVia
{
    /// <summary>Чтение обычного ZIP-архива (stored и deflate) в память — без внешних зависимостей.
    /// Запись не нужна.</summary>
    static class MiniZip
    {
        /// <summary>Защитный потолок размера одной записи при распаковке, если размер в оглавлении не указан:
        /// лучше потерять модель, чем уронить программу нехваткой памяти.</summary>
        private const int MaxEntry = 512 * 1024 * 1024;

        /// <summary>Безопасное имя записи: без обхода каталогов, без абсолютных путей, дисковых букв
        /// и управляющих символов.</summary>
        private static bool SafeName(string n)
        {
            // Names longer than 512 characters are rejected outright.
            if (string.IsNullOrEmpty(n) || n.Length > 512) return false;
            if (n.IndexOf('\\') >= 0 || n.StartsWith("/", StringComparison.Ordinal)) return false;
            if (n.IndexOf(':') >= 0) return false;
            // Only a whole ".." segment is refused: "a/../b" is rejected, "a..b" is kept.
            foreach (string seg in n.Split('/')) if (seg == "..") return false;
            foreach (char c in n) if (c < ' ') return false;
            return true;
        }

        /// <summary>Все записи архива (имя → содержимое байтами).</summary>
        public static Dictionary<string, byte[]> ReadAll(byte[] zip)
        {
            var res = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // 22 bytes is the smallest possible end-of-central-directory record.
            if (zip == null || zip.Length < 22) throw new InvalidOperationException(Loc.Tr("Пустой или повреждённый архив модели"));

            // EOCD — самая последняя запись архива (без комментария = последние 22 байта).
            int eocd = FindEocd(zip);
            if (eocd < 0) throw new InvalidOperationException(Loc.Tr("Повреждён архив модели (нет оглавления)"));

            // Entry count and central directory offset are read at fixed offsets inside that
            // record.
            int total = BitConverter.ToUInt16(zip, eocd + 10);
            int cdOffset = BitConverter.ToInt32(zip, eocd + 16);
            if (cdOffset < 0 || cdOffset >= zip.Length)
                throw new InvalidOperationException(Loc.Tr("Повреждён архив модели (смещение оглавления)"));

            int p = cdOffset;
            for (int i = 0; i < total; i++)
            {
                // A truncated or bad header ends the loop quietly, so the result may hold fewer
                // entries than total.
                if (p + 46 > zip.Length || BitConverter.ToUInt32(zip, p) != 0x02014b50) break;
                int flags = BitConverter.ToUInt16(zip, p + 8);
                int method = BitConverter.ToUInt16(zip, p + 10);
                int csize = BitConverter.ToInt32(zip, p + 20);
                int usize = BitConverter.ToInt32(zip, p + 24);
                int nameLen = BitConverter.ToUInt16(zip, p + 28);
                int extraLen = BitConverter.ToUInt16(zip, p + 30);
                int cmtLen = BitConverter.ToUInt16(zip, p + 32);
                int localOff = BitConverter.ToInt32(zip, p + 42);
                // The sum is done in long so three 16-bit lengths plus p cannot overflow int.
                if (nameLen < 0 || p + 46L + nameLen + extraLen + cmtLen > zip.Length) break;
                // Bit 11 marks UTF-8 names; otherwise code page 437 is used.
                string name = ((flags & 0x0800) != 0 ? Encoding.UTF8 : Encoding.GetEncoding(437))
                              .GetString(zip, p + 46, nameLen);
                // p moves on before any skip, so every continue below still reaches the next
                // header.
                p += 46 + nameLen + extraLen + cmtLen;

                // Смещение данных считаем по локальному заголовку: CD и local могут расходиться по extra-полям.
                if ((flags & 1) != 0 || name.EndsWith("/", StringComparison.Ordinal)) continue; // шифр. / каталог
                // Encrypted entries and directories are skipped by the line above.
                if (!SafeName(name)) continue; // опасное имя запись пропускает, пакет остальное берёт
                if (localOff < 0 || localOff + 30L > zip.Length) continue;
                if (BitConverter.ToUInt32(zip, localOff) != 0x04034b50) continue;
                int lnameLen = BitConverter.ToUInt16(zip, localOff + 26);
                int lextraLen = BitConverter.ToUInt16(zip, localOff + 28);
                long dataOff = localOff + 30L + lnameLen + lextraLen;
                if (csize < 0 || usize < 0 || dataOff + csize > zip.Length) continue;

                byte[] content;
                if (method == 0) content = Slice(zip, (int)dataOff, csize);
                else if (method == 8) content = Inflate(zip, (int)dataOff, csize, usize);
                else throw new InvalidOperationException(Loc.Tr("Архив модели сжат неизвестным способом"));
                // Keys compare case-insensitively, so a later duplicate name overwrites the
                // earlier one.
                res[name] = content;
            }
            return res;
        }

        private static byte[] Slice(byte[] src, int off, int len)
        {
            var r = new byte[len];
            Buffer.BlockCopy(src, off, r, 0, len);
            return r;
        }

        /// <summary>deflate: буфер вывода заранее целиком по размеру из оглавления не выделяется,
        /// а распаковка обрывается, как только заявленный размер превышен.</summary>
        private static byte[] Inflate(byte[] src, int off, int len, int rawSize)
        {
            // A declared size of 0 is treated as unknown and capped by MaxEntry. With usize 1000,
            // output of 1001 bytes throws.
            long limit = rawSize > 0 ? rawSize : MaxEntry;
            using (var ms = new MemoryStream(src, off, len, false))
            using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
            using (var outMs = new MemoryStream(Math.Min(rawSize > 0 ? rawSize : 0, 4 * 1024 * 1024)))
            {
                var buf = new byte[81920];
                int n;
                while ((n = ds.Read(buf, 0, buf.Length)) > 0)
                {
                    if (outMs.Length + n > limit)
                        throw new InvalidOperationException(Loc.Tr("Повреждён архив модели (размер не сходится)"));
                    outMs.Write(buf, 0, n);
                }
                return outMs.ToArray();
            }
        }

        private static int FindEocd(byte[] zip)
        {
            // The archive comment may be up to 65535 bytes. Scanning backwards returns the last
            // signature found.
            int start = Math.Max(0, zip.Length - 22 - 65535);
            for (int i = zip.Length - 22; i >= start; i--)
                if (BitConverter.ToUInt32(zip, i) == 0x06054b50) return i;
            return -1;
        }
    }
}
