/*
 * Shared scaffolding for the tests. TempDir gives every test its own temporary folder and helpers
 * to draw sample images, run external tools and read back image sizes. R calls private members by
 * reflection and pumps the WinForms message loop. The assembly attribute turns off xUnit's
 * parallel runs, so tests that share state never overlap.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// WinForms, Settings and the registry are shared: run everything one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiteView.Tests {
    /// <summary>Each test class gets a fresh temp folder, deleted afterwards.</summary>
    public abstract class TempDir : IDisposable {
        /// <summary>
        /// xUnit builds a new test-class instance for each test, so every test gets its own folder.
        /// The 32-hex-digit Guid keeps folder names apart.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "lvt_" + Guid.NewGuid().ToString("N"));
        protected TempDir() { Directory.CreateDirectory(Dir); }
        /// <summary>
        /// Errors are swallowed so that a file still locked cannot fail a test whose assertions
        /// have already passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }

        protected string P(string name) { return Path.Combine(Dir, name); }

        /// <summary>A PNG, JPEG or BMP (by extension) with the left half a, right half b.</summary>
        protected string Img(string name, int w, int h, Color a, Color b) {
            using (var bmp = new Bitmap(w, h))
            using (var g = Graphics.FromImage(bmp)) {
                // SourceCopy makes the fill write color a exactly, alpha included. With the
                // default blending, a transparent a would leave the b background showing.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.Clear(b);
                using (var br = new SolidBrush(a)) g.FillRectangle(br, 0, 0, w / 2, h);
                string path = P(name);
                string e = ImageIO.Ext(path);
                // The format follows the extension: .bmp and .jpg map to their own formats, and
                // any other extension is saved as PNG.
                bmp.Save(path, e == ".bmp" ? ImageFormat.Bmp : e == ".jpg" ? ImageFormat.Jpeg : ImageFormat.Png);
                return path;
            }
        }

        /// <summary>
        /// The exit code is not checked, so a tool that fails shows up only later, as a missing or
        /// unchanged file.
        /// </summary>
        protected static void Sh(string exe, string args) {
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }))
                p.WaitForExit();
        }

        protected static Size SizeOf(string path) {
            using (var li = ImageIO.Load(path)) return li.Image.Size;
        }
    }

    internal static class R {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Accepts a Type for static members or an object for instance members. The inner exception
        /// is rethrown so tests see the method's own exception type, not TargetInvocationException.
        /// </summary>
        public static object Call(object o, string name, params object[] args) {
            Type t = o as Type ?? o.GetType();
            try { return t.GetMethod(name, All).Invoke(o is Type ? null : o, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static T Get<T>(object o, string field) {
            return (T)(o as Type ?? o.GetType()).GetField(field, All).GetValue(o is Type ? null : o);
        }

        /// <summary>
        /// Unlike Get, Set takes the object's runtime type, so it works only on instances.
        /// </summary>
        public static void Set(object o, string field, object v) { o.GetType().GetField(field, All).SetValue(o, v); }

        /// <summary>Runs the message loop until done() or the timeout.</summary>
        public static bool Pump(Func<bool> done, int ms = 5000) {
            // DoEvents lets queued messages and timers run, and the 10 ms sleep keeps the loop
            // from spinning. Checking done() once more means a condition met right at the timeout
            // still counts.
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }
    }
}
