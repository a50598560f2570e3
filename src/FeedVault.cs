using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FenveBex
{
    /// <summary>
    /// The source vault: widget-sources.dpapi is JSON under DPAPI for the current user, and a
    /// .fenvebex transfer file is the same JSON under a password.
    /// </summary>
    internal static class FeedVault
    {
        // "FVX1", then a 16-byte salt, a 16-byte IV, the AES-256-CBC ciphertext and an HMAC-SHA256
        // over everything before it.
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("FVX1");
        private const int SaltSize = 16, IvSize = 16, TagSize = 32, Iterations = 100000;

        internal static object Load(string path)
        {
            byte[] plain = Unprotect(File.ReadAllBytes(path));
            try { return Program.Json.DeserializeObject(Encoding.UTF8.GetString(plain)); }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>
        /// The protected bytes go to a temporary file beside the vault, which then replaces it, so a
        /// failed write never leaves a half-written vault. The plain JSON never reaches the disk.
        /// </summary>
        internal static void Save(string path, object value)
        {
            byte[] plain = Encoding.UTF8.GetBytes(Program.Json.Serialize(value));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                string temporary = path + ".tmp";
                File.WriteAllBytes(temporary, Protect(plain));
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>
        /// Moves an unreadable vault aside under a time-stamped name, so it can still be inspected.
        /// </summary>
        internal static void Quarantine(string path)
        {
            if (File.Exists(path)) File.Move(path, path + ".quarentena-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
        }

        internal static byte[] Protect(byte[] data) { return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser); }

        internal static byte[] Unprotect(byte[] data) { return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser); }

        internal static byte[] Export(byte[] plain, string pass) { return Protect(plain, pass); }

        internal static byte[] Import(byte[] data, string pass) { return Unprotect(data, pass); }

        internal static byte[] Protect(byte[] data, string pass)
        {
            byte[] salt = new byte[SaltSize], iv = new byte[IvSize];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(salt); rng.GetBytes(iv); }
            byte[] encryption, authentication; DeriveKeys(pass, salt, out encryption, out authentication);
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(encryption, iv))
            using (MemoryStream output = new MemoryStream())
            {
                output.Write(Magic, 0, Magic.Length); output.Write(salt, 0, salt.Length); output.Write(iv, 0, iv.Length);
                byte[] cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                output.Write(cipher, 0, cipher.Length);
                using (HMACSHA256 mac = new HMACSHA256(authentication)) { byte[] tag = mac.ComputeHash(output.ToArray()); output.Write(tag, 0, tag.Length); }
                return output.ToArray();
            }
        }

        /// <summary>
        /// A wrong password and any changed byte both fail the HMAC check, which throws
        /// CryptographicException before anything is decrypted.
        /// </summary>
        internal static byte[] Unprotect(byte[] data, string pass)
        {
            int header = Magic.Length + SaltSize + IvSize;
            if (data == null || data.Length < header + 16 + TagSize) throw new CryptographicException();
            for (int i = 0; i < Magic.Length; i++) if (data[i] != Magic[i]) throw new CryptographicException();
            byte[] salt = new byte[SaltSize], iv = new byte[IvSize];
            Buffer.BlockCopy(data, Magic.Length, salt, 0, SaltSize); Buffer.BlockCopy(data, Magic.Length + SaltSize, iv, 0, IvSize);
            byte[] encryption, authentication; DeriveKeys(pass, salt, out encryption, out authentication);
            using (HMACSHA256 mac = new HMACSHA256(authentication))
            {
                byte[] tag = mac.ComputeHash(data, 0, data.Length - TagSize);
                int difference = 0;
                for (int i = 0; i < TagSize; i++) difference |= tag[i] ^ data[data.Length - TagSize + i];
                if (difference != 0) throw new CryptographicException();
            }
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(encryption, iv))
                return decryptor.TransformFinalBlock(data, header, data.Length - header - TagSize);
        }

        private static void DeriveKeys(string pass, byte[] salt, out byte[] encryption, out byte[] authentication)
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pass ?? ""), salt, Iterations, HashAlgorithmName.SHA256))
            { encryption = derive.GetBytes(32); authentication = derive.GetBytes(32); }
        }
    }
}
