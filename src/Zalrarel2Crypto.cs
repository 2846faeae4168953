using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalneVia
{
    /// <summary>Шифр пакета .zalrarel3d: блок = 16 байт IV + AES-256-CBC (PKCS7); тег = HMAC-SHA256.</summary>
    internal static class Zalrarel2Crypto
    {
        internal static readonly byte[] CipherKey = Encoding.ASCII.GetBytes("ZalneVia.pack.v3.cipher.key.0001");
        internal static readonly byte[] MacKey = Encoding.ASCII.GetBytes("ZalneVia.pack.v3.mac.key.0000001");

        public static byte[] DecryptBlock(byte[] block)
        {
            return block == null ? null : DecryptBlock(block, 0, block.Length);
        }

        /// <summary>Открытый текст или null, если блок короткий или не расшифровывается.</summary>
        public static byte[] DecryptBlock(byte[] buf, int offset, int length)
        {
            // IV and at least one cipher block.
            if (buf == null || length < 32 || length % 16 != 0) return null;
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = CipherKey;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    byte[] iv = new byte[16];
                    Buffer.BlockCopy(buf, offset, iv, 0, 16);
                    aes.IV = iv;
                    using (var d = aes.CreateDecryptor())
                        return d.TransformFinalBlock(buf, offset + 16, length - 16);
                }
            }
            catch { return null; }
        }

        /// <summary>HMAC-SHA256 первых length байт против 32-байтного тега, за постоянное время.</summary>
        public static bool VerifyMac(byte[] buf, int length, byte[] tag)
        {
            if (tag == null || tag.Length != 32) return false;
            byte[] mac;
            using (var h = new HMACSHA256(MacKey)) mac = h.ComputeHash(buf, 0, length);
            int diff = 0;
            for (int i = 0; i < 32; i++) diff |= mac[i] ^ tag[i];
            return diff == 0;
        }
    }
}
