/*
 * Gets a zip package from a local file or by download, checks it against the pinned SHA-256 in
 * PainelPin, unpacks it into a versioned folder under local application data, and loads its
 * assemblies only after hashing them again. Ensure must run first, because it fills the shared
 * hashes map that Load consults; when verification fails or has not run, that map is null and Load
 * throws. HostType hooks assembly resolution so three names are served through Load, then returns
 * the host type from the loaded assembly. Extraction writes to a temporary folder that is then
 * moved into place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FenveBex
{
    internal static class PainelPack
    {
        internal const string Version = "5.2.0";
        internal static string Override;
        internal static string BaseOverride;
        private static Dictionary<string, string> hashes;
        private static bool resolverInstalled;

        /// <summary>
        /// Joins the version with the first 12 hex characters of the pinned hash, so a new pin
        /// gives a new folder and a new URL.
        /// </summary>
        private static string Tag { get { return Version + "-" + PainelPin.Sha256.Substring(0, 12); } }
        internal static string Base { get { return BaseOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenveBex"); } }
        internal static string Dir { get { return Path.Combine(Base, "painel", Tag); } }
        internal static string Url { get { return "https://downloads.example/emulador-desktop/widget/releases/GeControl.Painel-" + Tag + ".zip"; } }
        internal static string Web { get { return Path.Combine(Dir, "web"); } }
        /// <summary>
        /// An 8-byte pointer means a 64-bit process, which selects "x64".
        /// </summary>
        internal static string Loader { get { return Path.Combine(Dir, IntPtr.Size == 8 ? "x64" : "x86"); } }
        internal static string Sha(byte[] data)
        {
            // Produces 64 lowercase hex characters with no separators, the same format as
            // PainelPin.Sha256.
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Returns a map from entry path to hash only when the stored pack.zip matches the pin and
        /// every file entry exists in dir with the same length and hash; any mismatch returns null,
        /// which makes Ensure reinstall.
        /// </summary>
        private static Dictionary<string, string> Verify(string dir)
        {
            string packPath = Path.Combine(dir, "pack.zip");
            if (!File.Exists(packPath)) return null;
            byte[] packBytes = File.ReadAllBytes(packPath);
            if (Sha(packBytes) != PainelPin.Sha256) return null;
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            using (ZipArchive archive = new ZipArchive(new MemoryStream(packBytes), ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in Entries(archive))
                {
                    string target = Path.Combine(dir, entry.FullName.Replace('/', '\\'));
                    if (!File.Exists(target)) return null;
                    byte[] source = Read(entry);
                    byte[] installed = File.ReadAllBytes(target);
                    string expected = Sha(source);
                    if (installed.Length != source.Length || Sha(installed) != expected) return null;
                    result[entry.FullName] = expected;
                }
            return result;
        }
        private static byte[] Read(ZipArchiveEntry e)
        {
            using (System.IO.Stream s = e.Open())
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                // Rejects an entry whose decompressed size differs from its declared size, since
                // Entries applies its limits to the declared size.
                if (m.Length != e.Length) throw new InvalidDataException();
                return m.ToArray();
            }
        }
        private static List<ZipArchiveEntry> Entries(ZipArchive archive)
        {
            List<ZipArchiveEntry> list = new List<ZipArchiveEntry>();
            long total = 0, maximum = 8388608;
            foreach (ZipArchiveEntry e in archive.Entries)
            {
                if (e.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                // A name must be segments of letters, digits, underscore or hyphen joined by
                // single dots or slashes, so absolute paths, backslashes and empty segments fail.
                // Each entry is capped at 8 MiB, and at most 96 files are accepted.
                if (!Regex.IsMatch(e.FullName, "\\A[A-Za-z0-9_-]+(?:[./][A-Za-z0-9_-]+)*\\z") || e.FullName.Contains("..") || e.Length > maximum || list.Count >= 96) throw new InvalidDataException("pack");
                total += e.Length;
                // Caps the declared size of all entries together at 32 MiB.
                if (total > 33554432) throw new InvalidDataException("pack");
                list.Add(e);
            }
            return list;
        }
        internal static async Task<bool> Ensure()
        {
            // A map kept from an earlier success skips both the disk check and the download.
            hashes = hashes ?? Verify(Dir);
            if (hashes != null) return true;
            byte[] package = Override != null ? File.ReadAllBytes(Override) : await Program.Download(Url, 33554432, 120000);
            // The hash is checked before anything is written, so a package that does not match
            // leaves the disk unchanged.
            if (Sha(package) != PainelPin.Sha256) throw new InvalidDataException("pack-sha");
            string temporary = Dir + ".tmp-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(temporary);
            try
            {
                File.WriteAllBytes(Path.Combine(temporary, "pack.zip"), package);
                using (ZipArchive archive = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
                    foreach (ZipArchiveEntry entry in Entries(archive))
                    {
                        string target = Path.Combine(temporary, entry.FullName.Replace('/', '\\'));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.WriteAllBytes(target, Read(entry));
                    }
            }
            catch { try { Directory.Delete(temporary, true); } catch { } throw; }
            // Renames an existing folder that failed verification, adding a UTC timestamp suffix,
            // so the move below can take its name.
            if (Directory.Exists(Dir)) Directory.Move(Dir, Dir + ".invalida-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            Directory.Move(temporary, Dir);
            // Verifies again after the move, so hashes describes the files actually on disk.
            hashes = Verify(Dir);
            return hashes != null;
        }
        /// <summary>
        /// Keyed by simple assembly name, so each assembly is loaded once per process.
        /// </summary>
        private static readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>();
        internal static Assembly Load(string name)
        {
            Assembly cached;
            if (loaded.TryGetValue(name, out cached)) return cached;
            string expected;
            // Only names listed in the verified map can load, and the file is hashed again here,
            // so any change after Ensure is rejected.
            if (hashes == null || !hashes.TryGetValue(name + ".dll", out expected)) throw new InvalidDataException("pack");
            byte[] raw = File.ReadAllBytes(Path.Combine(Dir, name + ".dll"));
            if (Sha(raw) != expected) throw new InvalidDataException("pack");
            // Loads from the bytes just hashed rather than from the path, so the code that runs is
            // the code that was checked.
            cached = Assembly.Load(raw);
            loaded[name] = cached;
            return cached;
        }
        internal static Type HostType()
        {
            if (!resolverInstalled)
            {
                // The flag is set before subscribing, so repeated calls attach the handler only
                // once.
                resolverInstalled = true;
                AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
                {
                    string name = new AssemblyName(e.Name).Name;
                    // Returning null for any other name lets normal resolution continue.
                    if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms" && name != "GeControl.Painel") return null;
                    return Load(name);
                };
            }
            return Load("GeControl.Painel").GetType("FenveBex.Painel.PainelHost", true);
        }
    }

    internal enum EtapaTransferencia { Baixando, Retomando, Verificando }
    internal static class PainelPin
    {
        internal const string Sha256 = "7fb05c2bddc697ca426b9aa750e1793b13a4e3a2f832735da8b44faef07c9ac8";
        internal const long Bytes = 658073;
    }
}
