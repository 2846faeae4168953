// Stand-in for the online service's export, which can't be had here: it writes a real .zalrarel3d
// pack in the format that Zalrarel2 reads (header, encrypted meta, encrypted ZIP of the files,
// HMAC-SHA256 tag), with the keys of Zalrarel2Crypto. For tries and tests only.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace ZalneVia.Stubs
{
    internal static class PackMaker
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: mono PackMaker.exe OUT.zalrarel3d META.json FILE...");
                return 2;
            }
            var files = args.Skip(2).ToDictionary(Path.GetFileName, File.ReadAllBytes);
            File.WriteAllBytes(args[0], Make(File.ReadAllBytes(args[1]), files));
            return 0;
        }

        /// <summary>The pack's bytes: meta is the UTF-8 JSON, files go into the ZIP under their names.</summary>
        public static byte[] Make(byte[] meta, IDictionary<string, byte[]> files)
        {
            byte[] zip;
            using (var ms = new MemoryStream())
            {
                using (var za = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (var f in files)
                        using (var s = za.CreateEntry(f.Key).Open()) s.Write(f.Value, 0, f.Value.Length);
                zip = ms.ToArray();
            }
            byte[] metaBlock = Encrypt(meta), dataBlock = Encrypt(zip);
            using (var ms = new MemoryStream())
            {
                var w = new BinaryWriter(ms);
                w.Write(new byte[] { 78, 87, 65, 51, 3 }); // Zalrarel2.Magic, version 3
                w.Write(metaBlock.Length);
                w.Write(dataBlock.Length);
                w.Write(0);
                w.Write(metaBlock);
                w.Write(dataBlock);
                using (var h = new HMACSHA256(Zalrarel2Crypto.MacKey)) w.Write(h.ComputeHash(ms.ToArray()));
                return ms.ToArray();
            }
        }

        private static byte[] Encrypt(byte[] plain)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Zalrarel2Crypto.CipherKey;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateIV();
                using (var e = aes.CreateEncryptor())
                    return aes.IV.Concat(e.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
            }
        }
    }
}
