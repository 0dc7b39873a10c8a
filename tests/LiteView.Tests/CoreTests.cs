/*
 * Tests the viewer's core with xUnit: the Settings file round trip, the --convert and --resize
 * command line, ImageIO's loading, saving, listing and pixel transforms, and BatchDialog's output
 * naming and size rules. Private members are reached by reflection, either directly or through R,
 * and all classes except SettingsTests derive from TempDir, so each test writes into its own
 * temporary folder. Sample images come from Img or from the external convert and exiftool programs
 * run by Sh, so the tests that call Sh need both on the PATH.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace LiteView.Tests {
    public class SettingsTests {
        /// <summary>
        /// The path is read from Settings' private static FilePath property, so the test writes and
        /// deletes the same file that Settings.Load reads.
        /// </summary>
        static readonly string File_ = (string)typeof(Settings).GetProperty("FilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void SavedFileLoadsBackAndBadLinesFallBack() {
            // The finally block deletes the file even when an assertion fails, so no hand-written
            // settings reach a later test.
            try {
                // A negative Bounds.X and an '=' inside BatchOut are included because the round
                // trip below expects both to come back unchanged.
                new Settings { JpegQuality = 77, QuickFormat = "same", WheelZoom = true, Maximized = true,
                               Bounds = new Rectangle(-5, 10, 640, 480), BatchOut = @"C:\a=b" }.Save();
                Settings s = Settings.Load();
                // Both arrays are compared element by element, so one assertion covers all six
                // values.
                Assert.Equal(new object[] { 77, "same", true, true, new Rectangle(-5, 10, 640, 480), @"C:\a=b" },
                             new object[] { s.JpegQuality, s.QuickFormat, s.WheelZoom, s.Maximized, s.Bounds, s.BatchOut });

                // Rewrites the file by hand. The 50 is expected to survive the later JpegQuality=0
                // and JpegQuality=101, so out-of-range lines are dropped rather than clamped, and
                // the line without '=' is skipped rather than failing the load.
                File.WriteAllLines(File_, new[] { "JpegQuality=50", "no equals sign", "JpegQuality=0", "JpegQuality=101",
                                                  "QuickFormat=jpg", "Bounds=10,10,199,400", "WheelZoom=1" });
                s = Settings.Load();
                Assert.Equal(50, s.JpegQuality);
                // A Bounds that is 199 wide is expected to load as Rectangle.Empty rather than as
                // the rectangle it names.
                Assert.Equal(Rectangle.Empty, s.Bounds);
                Assert.Equal("jpg", s.QuickFormat);
                // WheelZoom=1 is expected to read as true.
                Assert.True(s.WheelZoom);
            } finally { File.Delete(File_); }
        }
    }

    public class CommandLineTests : TempDir {
        /// <summary>
        /// The args array is wrapped in an object[] so that Invoke passes it as Main's single
        /// string[] parameter instead of spreading it over the parameters.
        /// </summary>
        static void Main(params string[] args) {
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        [Fact]
        public void ConvertWritesBesideSkipsSameFormatAndNumbers() {
            string a = Img("a.jpg", 40, 30, Color.Red, Color.Blue), b = Img("b.bmp", 20, 10, Color.Red, Color.Blue);
            string c = Img("c.png", 20, 10, Color.Red, Color.Blue);
            // The upper-case format name "PNG" is expected to work. a.jpg and b.bmp each get a
            // .png beside them, and c.png is already PNG, so it is skipped and no "c (1).png"
            // appears.
            Main("--convert", "PNG", a, b, c);
            Assert.Equal(new Size(40, 30), SizeOf(P("a.png")));
            Assert.True(File.Exists(P("b.png")));
            // a.png now exists, so converting a again is expected to write "a (1).png" rather than
            // overwrite it.
            Main("--convert", "png", a);
            Main("--convert", "gif", a);                      // unknown format: nothing at all
            // Ordinal sorting gives a fixed order on any culture, and the exact list proves that
            // the gif request and the skipped c.png wrote nothing.
            Assert.Equal(new[] { "a (1).png", "a.jpg", "a.png", "b.bmp", "b.png", "c.png" },
                         Directory.GetFiles(Dir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
        }

        [Fact]
        public void ResizeShrinksLongSideKeepsExifAndLeavesSmallOnes() {
            string big = P("big.jpg"), small = P("small.jpg");
            // Builds a 300x200 JPEG, and exiftool then sets the Make tag (271) that the test reads
            // back after resizing.
            Sh("convert", "-size 300x200 xc:red \"" + big + "\"");
            Sh("exiftool", "-q -overwrite_original -Make=TestCam \"" + big + "\"");
            Sh("convert", "-size 80x60 xc:blue \"" + small + "\"");
            // --resize 100 limits the long side to 100, so 300x200 becomes 100x67 (200 * 100 / 300
            // = 66.7, rounded) and is written as big_100.jpg. small.jpg has a long side of 80, so
            // no file is expected for it.
            Main("--resize", "100", big, small);
            Assert.Equal(new[] { "big.jpg", "big_100.jpg", "small.jpg" }, Directory.GetFiles(Dir).Select(Path.GetFileName).OrderBy(x => x));
            using (var li = ImageIO.Load(P("big_100.jpg"))) {
                Assert.Equal(new Size(100, 67), li.Image.Size);
                Assert.Equal("TestCam", ImageIO.ExifText(li.Props, 271));
            }
        }
    }

    public class ImageIOTests : TempDir {
        [Fact]
        public void JpegSaveKeepsExifOfEachDirectory() {
            // Intel and Motorola byte order; GDI+ may hand the latter's values over unswapped.
            foreach (string order in new[] { "II", "MM" }) {
                string src = P(order + ".jpg"), dst = P(order + "_dst.jpg");
                // The image is 3000x2000 so that the file exceeds the 64 KB size noted here.
                Sh("convert", "-size 3000x2000 xc:red \"" + src + "\"");   // over 64 KB: libgdiplus then reads EXIF itself
                // Sets one tag of each kind checked below in the chosen byte order: Make as text,
                // Orientation as the raw number 6, ISO as a short, and ExposureTime and
                // GPSAltitude as rationals.
                Sh("exiftool", "-q -overwrite_original -ExifByteOrder=" + order + " -Make=TestCam -Orientation#=6 -ISO=800 -ExposureTime=1/250 -GPSAltitude=123.5 \"" + src + "\"");
                // The loaded property list goes back into Save, so the tags read from dst below
                // show what Save carried over.
                using (var li = ImageIO.Load(src)) ImageIO.Save(li.Image, dst, 90, li.Props);
                using (var li = ImageIO.Load(dst)) {
                    Assert.Equal("TestCam", ImageIO.ExifText(li.Props, 271));          // main directory, text
                    Assert.Equal(6, ImageIO.ExifShort(li.Props, 274));                  // main directory, short
                    Assert.Equal(800, ImageIO.ExifShort(li.Props, 34855));
                    Assert.Equal(1 / 250.0, ImageIO.ExifRational(li.Props, 33434));     // EXIF directory
                    Assert.Equal(123.5, ImageIO.ExifRational(li.Props, 6));             // GPS directory
                    Assert.Null(ImageIO.ExifText(li.Props, 305));                       // missing tag
                    Assert.Null(ImageIO.ExifRational(li.Props, 37386));
                    Assert.Null(ImageIO.ExifShort(li.Props, 41987));
                }
            }
            // A null property list is expected to give null from all three readers instead of
            // throwing.
            Assert.Null(ImageIO.ExifText(null, 271));
            Assert.Null(ImageIO.ExifRational(null, 33434));
            Assert.Null(ImageIO.ExifShort(null, 274));
        }

        [Fact]
        public void JpegOfTransparentPngIsWhiteWhereClear() {
            // Img draws with SourceCopy, so the left half (columns 0 to 9) is truly transparent
            // and the right half is red.
            string png = Img("t.png", 20, 10, Color.Transparent, Color.Red);
            using (var li = ImageIO.Load(png)) ImageIO.Save(li.Image, P("t.jpg"), 95, li.Props);
            using (var li = ImageIO.Load(P("t.jpg"))) {
                // (3,5) lies in the clear half and (16,5) in the red half. JPEG has no alpha, so
                // clear pixels are expected to come out near white, not black, and the limits
                // allow for compression.
                Color clear = ((Bitmap)li.Image).GetPixel(3, 5), red = ((Bitmap)li.Image).GetPixel(16, 5);
                Assert.True(clear.R > 245 && clear.G > 245 && clear.B > 245, clear.ToString());
                Assert.True(red.R > 230 && red.G < 30 && red.B < 30, red.ToString());
            }
        }

        [Fact]
        public void OnlyMultiFrameGifIsAnimated() {
            // -delay with three xc: inputs makes a three-frame GIF, while the second call makes a
            // single-frame GIF that must not count as animated.
            Sh("convert", "-delay 20 -size 20x20 xc:red xc:blue xc:green \"" + P("a.gif") + "\"");
            Sh("convert", "-size 20x20 xc:red \"" + P("s.gif") + "\"");
            using (var li = ImageIO.Load(P("a.gif"))) Assert.True(li.Animated);
            using (var li = ImageIO.Load(P("s.gif"))) Assert.False(li.Animated);
        }

        [Fact]
        public void ListFolderKeepsReadableFilesInNaturalOrder() {
            // The files are empty because only their names matter: notes.txt and the extensionless
            // "raw" must be left out, and the upper-case .PNG must be kept.
            foreach (string n in new[] { "img10.png", "Z.PNG", "img2.jpg", "notes.txt", "a1.gif", "A1.png", "img1.bmp", "raw" })
                File.WriteAllBytes(P(n), new byte[0]);
            var names = ImageIO.ListFolder(Dir).Select(Path.GetFileName).ToList();
            // A1.png and a1.gif differ only in case, so their order against each other is not
            // fixed. Sorting the first two ordinally checks that both lead the list without
            // depending on that order.
            Assert.Equal(new[] { "A1.png", "a1.gif" }, names.Take(2).OrderBy(x => x, StringComparer.Ordinal));
            // Digit runs are expected to compare by value (img1, img2, img10 rather than img1,
            // img10, img2), and case is ignored, so Z.PNG comes after the img names.
            Assert.Equal(new[] { "img1.bmp", "img2.jpg", "img10.png", "Z.PNG" }, names.Skip(2));
        }

        [Fact]
        public void SaveFilterIndexMapsBothWays() {
            // Filter indexes start at 1. The upper-case .JPEG maps to 2 and .tiff to 5, and .webp,
            // which has no save filter, falls back to 1.
            Assert.Equal(2, ImageIO.FilterIndexForExt(".JPEG"));
            Assert.Equal(5, ImageIO.FilterIndexForExt(".tiff"));
            Assert.Equal(1, ImageIO.FilterIndexForExt(".webp"));
            // Every index from 1 to 5 must survive the round trip through its extension and back.
            for (int i = 1; i <= 5; i++) Assert.Equal(i, ImageIO.FilterIndexForExt(ImageIO.ExtForFilterIndex(i)));
            // Index 6 lies past the last filter and is expected to give .png.
            Assert.Equal(".png", ImageIO.ExtForFilterIndex(6));
        }

        [Fact]
        public void PasteReplacesPixelsIncludingAlpha() {
            using (var b = new Bitmap(10, 10))
            using (var part = new Bitmap(4, 4)) {                 // new Bitmap is fully transparent
                using (var g = Graphics.FromImage(b)) g.Clear(Color.Red);
                // The part covers (2,3) to (5,6). Its pixels are expected to replace the target's,
                // alpha included, rather than blend with them, so both corners turn clear while
                // (6,6) and (2,2), just outside, stay red.
                using (var r = ImageIO.Paste(b, part, new Point(2, 3))) {
                    Assert.Equal(0, r.GetPixel(2, 3).A);
                    Assert.Equal(0, r.GetPixel(5, 6).A);
                    Assert.Equal(Color.Red.ToArgb(), r.GetPixel(6, 6).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), r.GetPixel(2, 2).ToArgb());
                }
                // (3,4) is inside the pasted area yet still red, so Paste returned a new bitmap
                // and left b as it was.
                Assert.Equal(Color.Red.ToArgb(), b.GetPixel(3, 4).ToArgb());
            }
        }

        [Fact]
        public void TransformsReturnNewBitmapsAndKeepInput() {
            using (var b = new Bitmap(30, 20)) {
                using (var g = Graphics.FromImage(b)) g.Clear(Color.Blue);
                b.SetPixel(5, 4, Color.Red);
                // The crop starts at the single red pixel (5,4), so that pixel becomes the crop's
                // (0,0).
                using (var c = ImageIO.Crop(b, new Rectangle(5, 4, 10, 6)))
                using (var s = ImageIO.Resize(b, 15, 10, InterpolationMode.NearestNeighbor))
                using (var t = ImageIO.RotateFlip(b, RotateFlipType.Rotate90FlipNone)) {
                    Assert.Equal(new Size(10, 6), c.Size);
                    Assert.Equal(Color.Red.ToArgb(), c.GetPixel(0, 0).ToArgb());
                    Assert.Equal(new Size(15, 10), s.Size);
                    // Turning 90 degrees clockwise makes 30x20 into 20x30, and the red pixel moves
                    // to (20 - 1 - 4, 5) = (15, 5).
                    Assert.Equal(new Size(20, 30), t.Size);
                    Assert.Equal(Color.Red.ToArgb(), t.GetPixel(15, 5).ToArgb());   // (x,y) -> (h-1-y, x)
                }
                // The input must keep its size and pixels, and (4,4) staying blue shows that only
                // the one pixel was made red.
                Assert.Equal(new Size(30, 20), b.Size);
                Assert.Equal(Color.Red.ToArgb(), b.GetPixel(5, 4).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), b.GetPixel(4, 4).ToArgb());
            }
        }
    }

    public class BatchTests : TempDir {
        /// <summary>
        /// Options is a private nested type, so instances are made with Activator and filled field
        /// by field through R.Set.
        /// </summary>
        static readonly Type OptT = typeof(BatchDialog).GetNestedType("Options", BindingFlags.NonPublic);

        /// <summary>
        /// Fixes the output to .jpg at quality 90 in OutDir, with the suffix "_s" and no
        /// overwriting, and varies only the resize mode, the value and NoUpscale.
        /// </summary>
        static object Opt(int mode, int val, bool noUp, string outDir = null) {
            object o = Activator.CreateInstance(OptT);
            foreach (var kv in new (string, object)[] { ("Ext", ".jpg"), ("Quality", 90), ("ResizeMode", mode), ("ResizeVal", val),
                     ("NoUpscale", noUp), ("SameDir", false), ("OutDir", outDir), ("Suffix", "_s"), ("Overwrite", false) })
                R.Set(o, kv.Item1, kv.Item2);
            return o;
        }

        [Fact]
        public void ConvertsToJpgInOutFolderWithSuffixSizeAndNumber() {
            string big = Img("big.png", 400, 200, Color.Red, Color.Blue), small = Img("small.png", 50, 40, Color.Red, Color.Blue);
            string outDir = P("out");
            Directory.CreateDirectory(outDir);
            // An empty big_s.jpg takes the plain name, so with Overwrite false the output for big
            // is expected as "big_s (1).jpg".
            File.WriteAllBytes(Path.Combine(outDir, "big_s.jpg"), new byte[0]);
            // Mode 1 with 100 shrinks 400x200 to 100x50. NoUpscale keeps small.png at 50x40
            // instead of enlarging it.
            object o = Opt(1, 100, true, outDir);
            // ProcessOne is private and static, so it is called on the Type. It returns the path
            // it wrote.
            string a = (string)R.Call(typeof(BatchDialog), "ProcessOne", big, o), b = (string)R.Call(typeof(BatchDialog), "ProcessOne", small, o);
            Assert.Equal(Path.Combine(outDir, "big_s (1).jpg"), a);
            Assert.Equal(Path.Combine(outDir, "small_s.jpg"), b);
            Assert.Equal(new Size(100, 50), SizeOf(a));
            Assert.Equal(new Size(50, 40), SizeOf(b));
            // The output is checked as real JPEG data, not just a .jpg name over PNG data.
            using (var li = ImageIO.Load(a)) Assert.Equal("JPEG", li.FormatName);
            Assert.Equal(new Size(400, 200), SizeOf(big));
        }

        [Fact]
        public void TargetSizeModes() {
            // Every case starts from 400x200.
            Func<int, int, bool, Size> t = (m, v, up) => (Size)R.Call(typeof(BatchDialog), "TargetSize", new Size(400, 200), Opt(m, v, up));
            // Mode 0 keeps the size and ignores the value. Mode 1 with 100 gives 100x50, mode 2
            // with 200 gives 200x100, and mode 3 with 150 gives 300x150, each keeping the 2:1
            // ratio.
            Assert.Equal(new Size(400, 200), t(0, 100, true));
            Assert.Equal(new Size(100, 50), t(1, 100, true));
            Assert.Equal(new Size(200, 100), t(2, 200, true));
            Assert.Equal(new Size(300, 150), t(3, 150, true));
            // Mode 4 scales by a percentage: 25 gives 100x50 and 1 gives 4x2.
            Assert.Equal(new Size(100, 50), t(4, 25, true));
            Assert.Equal(new Size(4, 2), t(4, 1, true));
            // NoUpscale caps mode 2's 800 at the original 400x200, and without it the image grows
            // to 800x400.
            Assert.Equal(new Size(400, 200), t(2, 800, true));
            Assert.Equal(new Size(800, 400), t(2, 800, false));
            // 1 percent of 50x1 is 0.5x0.01, and the expected 1x1 shows that neither side falls
            // below one pixel.
            Assert.Equal(new Size(1, 1), (Size)R.Call(typeof(BatchDialog), "TargetSize", new Size(50, 1), Opt(4, 1, true)));
        }
    }
}
