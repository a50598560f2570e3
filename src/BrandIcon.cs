/*
 * Loads brand icons and a header picture, checks them, and reports the results. The application
 * icon is rebuilt once from the executable's own Win32 icon resources into .ico bytes and cached.
 * The tray icons are gzip-compressed manifest resources. Because both end up in the same .ico
 * layout, Load reads either one the same way: a 6-byte header, then 16-byte directory entries with
 * the byte size at entry+8 and the data offset at entry+12. Load turns the frame nearest a
 * requested size into a managed Icon through a native handle. Verify checks every resource and
 * frame, the executable's shell-extracted icon, the header and the two tray themes, writes PNG
 * images to a directory, and returns a dictionary of findings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FenveBex
{
    internal static class BrandIcon
    {
        internal const string ApplicationResource = "FenveBex.Brand.PE", DarkResource = "FenveBex.Brand.Tray.Dark.ico.gz",
                              LightResource = "FenveBex.Brand.Tray.Light.ico.gz";
        private const string HeaderResource = "FenveBex.Brand.Header.png";
        /// <summary>
        /// Frame sizes in the order every icon must list them. ReadPeIcon, Load and Verify all
        /// index directory entries by position in this array, so each resource must hold exactly
        /// these eight frames in this order.
        /// </summary>
        internal static readonly int[] Sizes = { 16, 20, 24, 32, 40, 48, 64, 256 };
        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint ExtractIconEx(string file, int index, IntPtr[] large, IntPtr[] small, uint count);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr CreateIconFromResourceEx(byte[] data, uint length, bool icon, uint version,
                                                             int width, int height, uint flags);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "FindResourceW")]
        private static extern IntPtr FindResource(IntPtr module, IntPtr name, IntPtr type);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern uint SizeofResource(IntPtr module, IntPtr resource);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr LoadResource(IntPtr module, IntPtr resource);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr LockResource(IntPtr resource);
        /// <summary>
        /// Passing IntPtr.Zero as the module makes the Win32 resource calls search the executable
        /// that started the process. The resource's bytes are copied into a managed array; a
        /// missing resource, an empty one or one above 64 KiB throws InvalidDataException.
        /// </summary>
        private static byte[] PeResource(int type, int id)
        {
            IntPtr resource = FindResource(IntPtr.Zero, new IntPtr(id), new IntPtr(type));
            if (resource == IntPtr.Zero) throw new InvalidDataException("Marca IxvoMex ausente no PE");
            uint length = SizeofResource(IntPtr.Zero, resource);
            IntPtr locked = LockResource(LoadResource(IntPtr.Zero, resource));
            if (locked == IntPtr.Zero || length == 0 || length > 65536) throw new InvalidDataException("Recurso de ícone inválido");
            byte[] data = new byte[length];
            System.Runtime.InteropServices.Marshal.Copy(locked, data, 0, data.Length);
            return data;
        }
        private static byte[] ReadPeIcon()
        {
            // Type 14 is the Win32 icon-group resource type. Its individual frames are type-3 icon
            // resources, fetched below by id.
            byte[] group = PeResource(14, 32512);
            // A group is a 6-byte header plus one 14-byte entry per frame. With eight sizes it
            // must be exactly 6 + 112 = 118 bytes, and its count field at offset 4 must read 8.
            if (group.Length != 6 + 14 * Sizes.Length || BitConverter.ToUInt16(group, 4) != Sizes.Length)
                throw new InvalidDataException("Grupo de ícones do IxvoMex inválido");
            byte[][] images = new byte[Sizes.Length][];
            using (MemoryStream ico = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ico))
            {
                // The group header's reserved, type and count fields have the same layout as an
                // .ico file header, so they are copied unchanged.
                writer.Write(group, 0, 6);
                // The first frame's data starts right after the .ico header and its eight 16-byte
                // entries, at 6 + 128 = 134.
                int offset = 6 + 16 * Sizes.Length;
                for (int i = 0; i < Sizes.Length; i++)
                {
                    int entry = 6 + 14 * i;
                    // The last two bytes of a 14-byte group entry hold the frame's resource id,
                    // where an .ico entry keeps a 4-byte file offset instead.
                    byte[] image = PeResource(3, BitConverter.ToUInt16(group, entry + 12));
                    if (image.Length != BitConverter.ToUInt32(group, entry + 8)) throw new InvalidDataException("Quadro de ícone incompleto");
                    images[i] = image;
                    // The first 12 bytes of the group entry (dimensions, colours, planes, bit
                    // count, byte size) are kept and the running file offset is appended, turning
                    // each 14-byte entry into a 16-byte one. The offset then advances by the
                    // frame's length, so frames lie back to back in directory order.
                    writer.Write(group, entry, 12); writer.Write(offset); offset += image.Length;
                }
                // The images are written after all entries and in the same order, so the offsets
                // recorded above point at them.
                foreach (byte[] image in images) writer.Write(image);
                return ico.ToArray();
            }
        }
        /// <summary>
        /// The .ico bytes are built on first use and the same array is reused afterwards. With the
        /// default Lazy mode, an exception from ReadPeIcon is cached too, so a failure repeats on
        /// every later call.
        /// </summary>
        private static readonly Lazy<byte[]> peIcon = new Lazy<byte[]>(ReadPeIcon);

        /// <summary>
        /// A name ending in ".gz" (ordinal, case-sensitive) is gunzipped; any other manifest
        /// resource is copied as is. A name with no manifest stream throws InvalidDataException.
        /// </summary>
        private static byte[] Bytes(string name)
        {
            if (name == ApplicationResource) return peIcon.Value;
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (source == null) throw new InvalidDataException("Marca IxvoMex ausente: " + name);
                using (MemoryStream output = new MemoryStream())
                {
                    if (name.EndsWith(".gz", StringComparison.Ordinal))
                        using (GZipStream gzip = new GZipStream(source, CompressionMode.Decompress)) gzip.CopyTo(output);
                    else source.CopyTo(output);
                    return output.ToArray();
                }
            }
        }
        internal static Icon LoadApplication() { return Load(ApplicationResource, 32); }
        internal static Icon LoadApplication(int pixels) { return Load(ApplicationResource, pixels); }
        internal static Icon LoadTray(bool light, int pixels)
        {
            return Load(light ? LightResource : DarkResource, pixels);
        }
        /// <summary>
        /// Picks the listed size with the smallest absolute difference from pixels. Because the
        /// test is strict, a tie keeps the earlier, smaller size. For example, 28 is 4 away from
        /// both 24 and 32, so 24 wins; 100 gives 36 for 64 and 156 for 256, so 64 wins.
        /// </summary>
        private static Icon Load(string name, int pixels)
        {
            byte[] ico = Bytes(name);
            int selected = 0, distance = int.MaxValue;
            for (int i = 0; i < Sizes.Length; i++)
            {
                int value = Math.Abs(Sizes[i] - pixels);
                if (value < distance) { selected = i; distance = value; }
            }
            int entry = 6 + selected * 16, size = Sizes[selected];
            // The checked casts throw OverflowException for values above int.MaxValue. BlockCopy
            // throws if offset plus length runs past the array.
            int length = checked((int)BitConverter.ToUInt32(ico, entry + 8));
            int offset = checked((int)BitConverter.ToUInt32(ico, entry + 12));
            byte[] image = new byte[length];
            Buffer.BlockCopy(ico, offset, image, 0, length);
            // 0x00030000 is the format version this Win32 call expects for icon data. Passing the
            // frame's own size as width and height avoids scaling.
            IntPtr handle = CreateIconFromResourceEx(image, (uint)image.Length, true, 0x00030000, size, size, 0);
            if (handle == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "Quadro IxvoMex " + size);
            // An Icon from FromHandle does not own the native handle. A clone is returned for the
            // caller to dispose, and the handle is destroyed in finally even if cloning fails.
            try { using (Icon value = Icon.FromHandle(handle)) return (Icon)value.Clone(); }
            finally { DestroyIcon(handle); }
        }
        /// <summary>
        /// A copy is returned because a GDI+ Bitmap built from a stream needs that stream to stay
        /// open, and this one is disposed on return.
        /// </summary>
        internal static Bitmap LoadHeader()
        {
            using (MemoryStream stream = new MemoryStream(Bytes(HeaderResource)))
            using (Bitmap value = new Bitmap(stream)) return new Bitmap(value);
        }
        /// <summary>
        /// In high-contrast mode the window colour's brightness decides. Otherwise the per-user
        /// theme value is read; a missing key, a missing value (default 0) or any exception gives
        /// false.
        /// </summary>
        internal static bool LightTaskbar()
        {
            if (SystemInformation.HighContrast) return SystemColors.Window.GetBrightness() > 0.5f;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize"))
                    return key != null && Convert.ToInt32(key.GetValue("SystemUsesLightTheme", 0)) != 0;
            }
            catch { return false; }
        }
        /// <summary>
        /// Draws at a fixed 32x32 box shifted 2 left and 4 up from the given point. The saved state
        /// restores the caller's interpolation and pixel-offset modes afterwards.
        /// </summary>
        internal static void DrawHeader(Graphics graphics, Bitmap image, float x, float y)
        {
            GraphicsState saved = graphics.Save();
            try
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(image, new RectangleF(x - 2, y - 4, 32, 32));
            }
            finally { graphics.Restore(saved); }
        }
        /// <summary>
        /// Counts, among pixels with alpha above 100, "cyan" ones (green and blue each above 1.25
        /// times red) and "purple" ones (red above 1.1 times green, blue above 1.2 times green).
        /// For example, RGB 40,200,220 is cyan because 200 and 220 both exceed 50. has_mark needs
        /// at least 4 cyan and 1 purple.
        /// </summary>
        private static Dictionary<string, object> Inspect(Bitmap image)
        {
            int cyan = 0, purple = 0;
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    Color pixel = image.GetPixel(x, y);
                    if (pixel.A > 100 && pixel.G > pixel.R * 1.25 && pixel.B > pixel.R * 1.25) cyan++;
                    if (pixel.A > 100 && pixel.R > pixel.G * 1.1 && pixel.B > pixel.G * 1.2) purple++;
                }
            return new Dictionary<string, object>{{"width", image.Width},{"height", image.Height},{"cyan_pixels", cyan},
                                                  {"purple_pixels", purple},{"corner_alpha", image.GetPixel(0,0).A},
                                                  {"has_mark", cyan >= 4 && purple >= 1}};
        }
        private static bool HasMark(Bitmap image)
        {
            return (bool)Inspect(image)["has_mark"];
        }
        internal static Dictionary<string, object> Verify(string executable, string directory)
        {
            var result = new Dictionary<string, object>(); bool pass = true; var frames = new List<object>();
            Directory.CreateDirectory(directory);
            string[] names = { ApplicationResource, DarkResource, LightResource };
            for (int index = 0; index < names.Length; index++)
            {
                string resource = names[index];
                // Reserved 0, type 1 (icon) and a count of 8 mark an .ico header that matches
                // Sizes. Unless structure holds, ok starts false for every frame of this resource.
                byte[] ico = Bytes(resource); bool structure = ico.Length >= 6 && BitConverter.ToUInt16(ico, 0) == 0 &&
                    BitConverter.ToUInt16(ico, 2) == 1 && BitConverter.ToUInt16(ico, 4) == Sizes.Length;
                pass &= structure;
                for (int i = 0; i < Sizes.Length; i++)
                {
                    int entry = 6 + i * 16, expected = Sizes[i]; bool ok = structure && entry + 16 <= ico.Length;
                    if (ok)
                    {
                        // In the .ico format, a width or height byte of 0 means 256.
                        int width = ico[entry] == 0 ? 256 : ico[entry], height = ico[entry + 1] == 0 ? 256 : ico[entry + 1];
                        uint length = BitConverter.ToUInt32(ico, entry + 8), offset = BitConverter.ToUInt32(ico, entry + 12);
                        // Each frame must be square at its listed size, declare 32 bits per pixel
                        // at entry+6, and have data that ends inside the file.
                        ok = width == expected && height == expected && BitConverter.ToUInt16(ico, entry + 6) == 32 && offset + length <= ico.Length;
                    }
                    using (Icon native = Load(resource, expected))
                    using (Bitmap bitmap = native.ToBitmap())
                    {
                        Dictionary<string, object> details = Inspect(bitmap);
                        details["handle_width"] = native.Width; details["handle_height"] = native.Height;
                        ok &= bitmap.Width == expected && bitmap.Height == expected && (bool)details["has_mark"];
                        // Tray frames must have a transparent top-left pixel; the application icon
                        // is exempt.
                        if (resource != ApplicationResource) ok &= bitmap.GetPixel(0, 0).A == 0;
                        pass &= ok; frames.Add(new { resource, pixels = expected, pass = ok, details });
                    }
                }
            }
            IntPtr[] large = new IntPtr[1], small = new IntPtr[1];
            bool nativePe = false; uint extracted = 0; Dictionary<string, object> peLarge = null, peSmall = null;
            try
            {
                // Asks the shell for one large and one small icon at index 0 of the executable.
                // Both must carry the mark for nativePe. The finally block destroys whatever
                // handles came back, even if inspection or saving throws.
                extracted = ExtractIconEx(executable, 0, large, small, 1);
                if (extracted > 0 && large[0] != IntPtr.Zero && small[0] != IntPtr.Zero)
                using (Icon largeIcon = Icon.FromHandle(large[0]),
                           smallIcon = Icon.FromHandle(small[0]))
                using (Bitmap nativeLarge = largeIcon.ToBitmap(),
                              nativeSmall = smallIcon.ToBitmap())
                {
                    peLarge = Inspect(nativeLarge);
                    peSmall = Inspect(nativeSmall);
                    nativePe = (bool)peLarge["has_mark"] && (bool)peSmall["has_mark"];
                    nativeLarge.Save(Path.Combine(directory, "brand-pe-large.png"), ImageFormat.Png);
                    nativeSmall.Save(Path.Combine(directory, "brand-pe-small.png"), ImageFormat.Png);
                }
            }
            finally
            {
                if (large[0] != IntPtr.Zero) DestroyIcon(large[0]);
                if (small[0] != IntPtr.Zero) DestroyIcon(small[0]);
            }
            bool headerMark;
            // The header must be 256x256, carry the mark and have a transparent top-left pixel.
            using (Bitmap header = LoadHeader()) headerMark = header.Width == 256 && header.Height == 256 && HasMark(header) && header.GetPixel(0,0).A == 0;
            bool themeDiffers = false;
            using (Icon dark = LoadTray(false, 16), light = LoadTray(true, 16))
            using (Bitmap darkImage = dark.ToBitmap(), lightImage = light.ToBitmap())
            {
                // Any single differing pixel between the 16-pixel dark and light frames counts as
                // the themes differing.
                for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++)
                    if (darkImage.GetPixel(x, y) != lightImage.GetPixel(x, y)) themeDiffers = true;
            }
            Directory.CreateDirectory(directory);
            // The sheet's top half keeps the dark fill and its bottom half is white. Row 0 shows
            // dark tray frames and row 1 light ones, using the first seven sizes (16 to 64,
            // skipping 256) spaced 70 px apart. The last icon spans x 428 to 492, which stays
            // inside the 512 width.
            using (Bitmap sheet = new Bitmap(512, 192))
            using (Graphics graphics = Graphics.FromImage(sheet))
            {
                graphics.Clear(Color.FromArgb(16, 21, 31));
                graphics.FillRectangle(Brushes.White, 0, 96, 512, 96);
                for (int theme = 0; theme < 2; theme++)
                    for (int index = 0; index < 7; index++)
                    {
                        int size = Sizes[index];
                        using (Icon icon = Load(theme == 0 ? DarkResource : LightResource, size))
                            graphics.DrawIcon(icon, new Rectangle(8 + index * 70, 8 + theme * 96, size, size));
                    }
                sheet.Save(Path.Combine(directory, "brand-contact.png"), ImageFormat.Png);
            }
            // The overall pass also needs the shell icon, header and theme checks.
            // system_light_taskbar is reported only and does not affect pass.
            pass &= nativePe && headerMark && themeDiffers;
            result["pass"] = pass; result["frames"] = frames; result["pe_native_large_small"] = nativePe;
            result["pe_extraction_count"] = extracted; result["pe_large_handle"] = large[0] != IntPtr.Zero;
            result["pe_small_handle"] = small[0] != IntPtr.Zero; result["pe_large"] = peLarge; result["pe_small"] = peSmall;
            result["header_mark"] = headerMark; result["theme_variants_differ"] = themeDiffers;
            result["system_light_taskbar"] = LightTaskbar(); return result;
        }
    }
}
