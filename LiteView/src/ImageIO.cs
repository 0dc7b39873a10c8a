/*
 * Reads, writes and transforms images for the viewer, the batch window and the command line.
 * JPG PNG BMP GIF TIFF ICO go through System.Drawing; WebP HEIC HEIF AVIF JXR go through the
 * Windows Imaging Component in LoadWic, kept in a method of its own so that a runtime without WPF
 * fails only on those formats. Every transform returns a new 32bpp premultiplied Bitmap and leaves
 * its input as it was. ReadExif reads a JPEG's EXIF block from the file's bytes, and WriteExif writes
 * it where the encoder did not (libgdiplus), so EXIF survives a save either way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace LiteView
{
    internal static class ImageIO
    {
        private static readonly string[] gdiExts = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".ico" };
        private static readonly string[] wicExts = { ".webp", ".heic", ".heif", ".avif", ".jxr" };
        private static readonly string[] writableExts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };
        /// <summary>
        /// The filter order of MainForm.AskSavePath: 1 PNG, 2 JPEG, 3 BMP, 4 GIF, 5 TIFF.
        /// </summary>
        private static readonly string[] filterExts = { ".png", ".jpg", ".bmp", ".gif", ".tif" };

        public static readonly string OpenFilter =
            "이미지 파일|" + string.Join(";", gdiExts.Concat(wicExts).Select(e => "*" + e)) + "|모든 파일|*.*";

        public static string Ext(string path) { return Path.GetExtension(path).ToLowerInvariant(); }
        public static bool IsSupported(string path) { return gdiExts.Contains(Ext(path)) || wicExts.Contains(Ext(path)); }
        public static bool IsJpeg(string path) { return Ext(path) == ".jpg" || Ext(path) == ".jpeg"; }
        public static bool IsWritable(string path) { return writableExts.Contains(Ext(path)); }
        /// <summary>Paint opens what System.Drawing reads.</summary>
        public static bool PaintCanOpen(string path) { return gdiExts.Contains(Ext(path)); }

        public static int FilterIndexForExt(string ext)
        {
            string e = ext.ToLowerInvariant();
            if (e == ".jpeg") e = ".jpg";
            if (e == ".tiff") e = ".tif";
            return Math.Max(0, Array.IndexOf(filterExts, e)) + 1;
        }

        public static string ExtForFilterIndex(int i)
        {
            return i >= 1 && i <= filterExts.Length ? filterExts[i - 1] : ".png";
        }

        /// <summary>
        /// The readable files of a folder in Explorer's order: case-insensitive, with runs of
        /// digits compared as numbers, so "img2" comes before "img10".
        /// </summary>
        public static List<string> ListFolder(string dir)
        {
            List<string> list = Directory.GetFiles(dir).Where(IsSupported).ToList();
            list.Sort((a, b) => NaturalCompare(Path.GetFileName(a), Path.GetFileName(b)));
            return list;
        }

        private static int NaturalCompare(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    string na = a.Substring(si, i - si).TrimStart('0'), nb = b.Substring(sj, j - sj).TrimStart('0');
                    if (na.Length != nb.Length) return na.Length - nb.Length;
                    int c = string.CompareOrdinal(na, nb);
                    if (c != 0) return c;
                }
                else
                {
                    int c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            int rest = (a.Length - i) - (b.Length - j);
            // Names that differ only in leading zeros ("img01", "img1") still get a fixed order.
            return rest != 0 ? rest : string.CompareOrdinal(a, b);
        }

        // ---------------- reading ----------------

        public static LoadedImage Load(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (wicExts.Contains(Ext(path)))
            {
                LoadedImage w = LoadWic(bytes);
                w.FormatName = Ext(path).TrimStart('.').ToUpperInvariant();
                w.FileSize = bytes.Length;
                return w;
            }
            MemoryStream ms = new MemoryStream(bytes);
            Image img;
            try { img = Image.FromStream(ms); }
            catch { ms.Dispose(); throw; }
            LoadedImage li = new LoadedImage { Image = img, Stream = ms, FileSize = bytes.Length };
            li.Animated = img.FrameDimensionsList.Contains(FrameDimension.Time.Guid) && img.GetFrameCount(FrameDimension.Time) > 1;
            li.HasAlpha = Image.IsAlphaPixelFormat(img.PixelFormat) || (img.Flags & (int)ImageFlags.HasAlpha) != 0;
            li.FormatName = FormatName(img.RawFormat);
            try { li.Props = img.PropertyItems; } catch { li.Props = new PropertyItem[0]; }
            // libgdiplus may give a JPEG's values in the file's byte order, so the file's own bytes win.
            if (img.RawFormat.Equals(ImageFormat.Jpeg)) { PropertyItem[] own = ReadExif(bytes); if (own.Length > 0) li.Props = own; }
            return li;
        }

        private static string FormatName(ImageFormat f)
        {
            if (f.Equals(ImageFormat.Jpeg)) return "JPEG";
            if (f.Equals(ImageFormat.Png)) return "PNG";
            if (f.Equals(ImageFormat.Bmp) || f.Equals(ImageFormat.MemoryBmp)) return "BMP";
            if (f.Equals(ImageFormat.Gif)) return "GIF";
            if (f.Equals(ImageFormat.Tiff)) return "TIFF";
            if (f.Equals(ImageFormat.Icon)) return "ICO";
            return "";
        }

        /// <summary>
        /// First frame through WPF's BitmapDecoder, which uses whatever WIC codecs Windows has. Not
        /// inlined, so only a call of this method needs PresentationCore.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static LoadedImage LoadWic(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(ms,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                var frame = decoder.Frames[0];
                var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                Bitmap bmp = new Bitmap(bgra.PixelWidth, bgra.PixelHeight, PixelFormat.Format32bppArgb);
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
                try { bgra.CopyPixels(System.Windows.Int32Rect.Empty, data.Scan0, data.Stride * data.Height, data.Stride); }
                finally { bmp.UnlockBits(data); }
                bool alpha = frame.Format.Masks.Count == 4;
                return new LoadedImage { Image = alpha ? bmp : Flatten(bmp), HasAlpha = alpha, Props = new PropertyItem[0] };
            }
        }

        // ---------------- writing ----------------

        /// <summary>
        /// The format comes from the path's extension. JPEG, BMP and GIF get a copy flattened onto
        /// white, and the EXIF properties go onto the copy, so the image on screen is untouched.
        /// </summary>
        public static void Save(Image img, string path, int quality, PropertyItem[] props)
        {
            string ext = Ext(path);
            ImageFormat format = ext == ".png" ? ImageFormat.Png : IsJpeg(path) ? ImageFormat.Jpeg
                : ext == ".bmp" ? ImageFormat.Bmp : ext == ".gif" ? ImageFormat.Gif
                : ext == ".tif" || ext == ".tiff" ? ImageFormat.Tiff : null;
            if (format == null) throw new NotSupportedException("저장할 수 없는 형식입니다: " + ext);
            bool opaque = format.Equals(ImageFormat.Jpeg) || format.Equals(ImageFormat.Bmp) || format.Equals(ImageFormat.Gif);
            bool exif = props != null && (format.Equals(ImageFormat.Jpeg) || format.Equals(ImageFormat.Tiff));
            using (Bitmap copy = opaque ? Flatten(img) : Redraw(img, img.Width, img.Height, PixelFormat.Format32bppArgb, null))
            using (MemoryStream ms = new MemoryStream())
            {
                if (exif)
                    foreach (PropertyItem p in props)
                        try { copy.SetPropertyItem(p); } catch { }
                if (format.Equals(ImageFormat.Jpeg))
                {
                    ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (EncoderParameters ep = new EncoderParameters(1))
                    {
                        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                        copy.Save(ms, codec, ep);
                    }
                }
                else copy.Save(ms, format);
                byte[] bytes = ms.ToArray();
                if (exif && format.Equals(ImageFormat.Jpeg)) bytes = WriteExif(bytes, props);
                File.WriteAllBytes(path, bytes);
            }
        }

        // ---------------- transforms ----------------

        /// <summary>
        /// Draws img into a new bitmap of the given size; null background keeps transparency.
        /// TileFlipXY keeps resampled edges from fading toward the empty surroundings.
        /// </summary>
        private static Bitmap Redraw(Image img, int w, int h, PixelFormat fmt, Color? background,
            InterpolationMode mode = InterpolationMode.NearestNeighbor)
        {
            Bitmap b = new Bitmap(w, h, fmt);
            try
            {
                using (Graphics g = Graphics.FromImage(b))
                using (ImageAttributes ia = new ImageAttributes())
                {
                    if (background.HasValue) g.Clear(background.Value);
                    else g.CompositingMode = CompositingMode.SourceCopy;
                    g.InterpolationMode = mode;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    ia.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(img, new Rectangle(0, 0, w, h), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, ia);
                }
                return b;
            }
            catch { b.Dispose(); throw; }
        }

        public static Bitmap Resize(Image img, int w, int h, InterpolationMode mode)
        {
            return Redraw(img, w, h, PixelFormat.Format32bppPArgb, null, mode);
        }

        public static Bitmap ToPArgb(Image img)
        {
            return Redraw(img, img.Width, img.Height, PixelFormat.Format32bppPArgb, null);
        }

        /// <summary>Opaque copy with white under any transparency.</summary>
        public static Bitmap Flatten(Image img)
        {
            return Redraw(img, img.Width, img.Height, PixelFormat.Format24bppRgb, Color.White);
        }

        public static Bitmap Crop(Image img, Rectangle r)
        {
            Bitmap b = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(img, new Rectangle(0, 0, r.Width, r.Height), r, GraphicsUnit.Pixel);
            }
            return b;
        }

        public static Bitmap RotateFlip(Image img, RotateFlipType t)
        {
            using (Bitmap b = ToPArgb(img))
            {
                // libgdiplus frees the pixels of a bitmap that has been drawn on twice when it is
                // rotated, so the rotation works on an untouched copy.
                Bitmap c = b.Clone(new Rectangle(Point.Empty, b.Size), b.PixelFormat);
                c.RotateFlip(t);
                return c;
            }
        }

        /// <summary>
        /// A copy of baseImg whose pixels at pt are replaced by part, alpha included.
        /// </summary>
        public static Bitmap Paste(Image baseImg, Image part, Point pt)
        {
            Bitmap b = ToPArgb(baseImg);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(part, new Rectangle(pt, part.Size), 0, 0, part.Width, part.Height, GraphicsUnit.Pixel);
            }
            return b;
        }

        // ---------------- EXIF ----------------

        private static PropertyItem Find(PropertyItem[] props, int id)
        {
            return props == null ? null : props.FirstOrDefault(p => p.Id == id && p.Value != null);
        }

        public static string ExifText(PropertyItem[] props, int id)
        {
            PropertyItem p = Find(props, id);
            return p == null ? null : Encoding.UTF8.GetString(p.Value).TrimEnd('\0', ' ');
        }

        public static double? ExifRational(PropertyItem[] props, int id)
        {
            PropertyItem p = Find(props, id);
            if (p == null || p.Value.Length < 8) return null;
            double num = p.Type == 10 ? BitConverter.ToInt32(p.Value, 0) : BitConverter.ToUInt32(p.Value, 0);
            double den = p.Type == 10 ? BitConverter.ToInt32(p.Value, 4) : BitConverter.ToUInt32(p.Value, 4);
            return den == 0 ? (double?)null : num / den;
        }

        public static int? ExifShort(PropertyItem[] props, int id)
        {
            PropertyItem p = Find(props, id);
            return p == null || p.Value.Length < 2 ? (int?)null : BitConverter.ToUInt16(p.Value, 0);
        }

        /// <summary>Bytes of one element of each TIFF field type; index is the type.</summary>
        private static readonly int[] typeSizes = { 1, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8 };
        private const int ExifIfd = 34665, GpsIfd = 34853;
        /// <summary>Tags of the main directory that describe the picture rather than its layout.</summary>
        private static readonly int[] ifd0Tags = { 270, 271, 272, 274, 282, 283, 296, 305, 306, 315, 531, 33432 };

        /// <summary>
        /// The main, EXIF and GPS directories of a JPEG's APP1 "Exif" block as property items,
        /// values in little-endian order as GDI+ gives them; an empty array when there is none.
        /// </summary>
        private static PropertyItem[] ReadExif(byte[] jpg)
        {
            var list = new List<PropertyItem>();
            try
            {
                int pos = 2;
                while (pos + 4 <= jpg.Length && jpg[pos] == 0xFF && jpg[pos + 1] != 0xDA)
                {
                    int len = (jpg[pos + 2] << 8) | jpg[pos + 3];
                    if (jpg[pos + 1] == 0xE1 && Encoding.ASCII.GetString(jpg, pos + 4, 4) == "Exif")
                    {
                        int t = pos + 10;
                        bool big = jpg[t] == 'M';
                        Func<int, int, uint> rd = (o, n) =>
                        {
                            uint v = 0;
                            for (int k = 0; k < n; k++) v |= (uint)jpg[t + o + (big ? n - 1 - k : k)] << (8 * k);
                            return v;
                        };
                        var dirs = new Queue<int>();
                        dirs.Enqueue((int)rd(4, 4));
                        while (dirs.Count > 0)
                        {
                            int d = dirs.Dequeue(), count = (int)rd(d, 2);
                            for (int e = 0; e < count; e++)
                            {
                                int at = d + 2 + e * 12, id = (int)rd(at, 2), type = (int)rd(at + 2, 2), n = (int)rd(at + 4, 4);
                                if (type < 1 || type >= typeSizes.Length) continue;
                                if (id == ExifIfd || id == GpsIfd) { dirs.Enqueue((int)rd(at + 8, 4)); continue; }
                                int size = typeSizes[type], total = size * n, off = total <= 4 ? at + 8 : (int)rd(at + 8, 4);
                                if (total > 65535 || t + off + total > jpg.Length) continue;
                                byte[] v = new byte[total];
                                // Multi-byte numbers are turned to little-endian element by element;
                                // a rational is two 4-byte numbers.
                                int unit = size == 8 ? 4 : size;
                                for (int k = 0; k < total; k += unit)
                                {
                                    uint x = unit == 1 ? jpg[t + off + k] : rd(off + k, unit);
                                    for (int b = 0; b < unit; b++) v[k + b] = (byte)(x >> (8 * b));
                                }
                                list.Add(NewProp(id, (short)type, v));
                            }
                        }
                        break;
                    }
                    pos += 2 + len;
                }
            }
            catch { }
            return list.ToArray();
        }

        private static PropertyItem NewProp(int id, short type, byte[] value)
        {
            var p = (PropertyItem)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(PropertyItem));
            p.Id = id; p.Type = type; p.Len = value.Length; p.Value = value;
            return p;
        }

        /// <summary>
        /// Puts the properties into a JPEG as an APP1 "Exif" block right after SOI and any JFIF
        /// block, unless the encoder already wrote one.
        /// </summary>
        private static byte[] WriteExif(byte[] jpg, PropertyItem[] props)
        {
            int pos = 2;
            while (pos + 4 <= jpg.Length && jpg[pos] == 0xFF && jpg[pos + 1] >= 0xE0 && jpg[pos + 1] <= 0xEF)
            {
                if (jpg[pos + 1] == 0xE1) return jpg;
                if (jpg[pos + 1] != 0xE0) break;
                pos += 2 + ((jpg[pos + 2] << 8) | jpg[pos + 3]);
            }
            var main = props.Where(p => ifd0Tags.Contains(p.Id)).ToList();
            var exif = props.Where(p => p.Id >= 33434 && p.Id < 0xC000 && p.Id != ExifIfd && p.Id != GpsIfd && p.Id != 40965 && !ifd0Tags.Contains(p.Id)).ToList();
            var gps = props.Where(p => p.Id < 32).ToList();
            if (main.Count + exif.Count + gps.Count == 0) return jpg;

            var tiff = new MemoryStream();
            var w = new BinaryWriter(tiff);
            w.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 });
            // Each directory's pointer entry is patched once the directory it points to is placed.
            var pointers = new Dictionary<int, long>();
            WriteIfd(w, main, pointers, exif.Count > 0 ? ExifIfd : 0, gps.Count > 0 ? GpsIfd : 0);
            if (exif.Count > 0) { Patch(w, pointers[ExifIfd], tiff.Length); WriteIfd(w, exif, pointers); }
            if (gps.Count > 0) { Patch(w, pointers[GpsIfd], tiff.Length); WriteIfd(w, gps, pointers); }
            byte[] body = tiff.ToArray();

            var o = new MemoryStream();
            o.Write(jpg, 0, pos);
            int segLen = 2 + 6 + body.Length;
            o.Write(new byte[] { 0xFF, 0xE1, (byte)(segLen >> 8), (byte)segLen }, 0, 4);
            o.Write(Encoding.ASCII.GetBytes("Exif\0\0"), 0, 6);
            o.Write(body, 0, body.Length);
            o.Write(jpg, pos, jpg.Length - pos);
            return o.ToArray();
        }

        private static void Patch(BinaryWriter w, long at, long value)
        {
            long end = w.BaseStream.Position;
            w.BaseStream.Position = at;
            w.Write((uint)value);
            w.BaseStream.Position = end;
        }

        /// <summary>
        /// Writes one directory, sorted by tag, with its values after it; the position of each
        /// pointer entry's value (ids in ptrIds, 0 for none) goes into pointers for Patch.
        /// </summary>
        private static void WriteIfd(BinaryWriter w, List<PropertyItem> items, Dictionary<int, long> pointers, params int[] ptrIds)
        {
            var entries = items.Select(p => new { Id = p.Id, Type = (int)p.Type, Value = p.Value }).ToList();
            foreach (int id in ptrIds) if (id != 0) entries.Add(new { Id = id, Type = 4, Value = new byte[4] });
            entries.Sort((a, b) => a.Id.CompareTo(b.Id));
            long data = w.BaseStream.Position + 2 + entries.Count * 12 + 4;
            w.Write((ushort)entries.Count);
            var blobs = new MemoryStream();
            foreach (var e in entries)
            {
                int size = e.Type < typeSizes.Length ? typeSizes[e.Type] : 1;
                w.Write((ushort)e.Id); w.Write((ushort)e.Type); w.Write((uint)(e.Value.Length / size));
                if (ptrIds.Contains(e.Id)) pointers[e.Id] = w.BaseStream.Position;
                if (e.Value.Length <= 4) { w.Write(e.Value); w.Write(new byte[4 - e.Value.Length]); }
                else
                {
                    w.Write((uint)(data + blobs.Length));
                    blobs.Write(e.Value, 0, e.Value.Length);
                    if (blobs.Length % 2 == 1) blobs.WriteByte(0);
                }
            }
            w.Write(0u);
            w.Write(blobs.ToArray());
        }
    }
}
