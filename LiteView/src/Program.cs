/*
 * Dispatches on the first command-line argument. A conversion or resize flag runs a loop over the
 * given files with no viewer window. The batch flag opens one batch window, or forwards its files
 * to a window already open. The uninstall flag removes the integration and the user data, and
 * anything else opens the viewer on the first argument. Batch launches pair a named mutex with a
 * named pipe: a later launch writes full paths into the pipe, and a background thread in the
 * owning process hands them to the window on its UI thread. Settings reads and writes a key=value
 * file, falling back to defaults on any bad line or error.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LiteView
{
    internal static class Program
    {
        /// <summary>
        /// Used as the caption of every message box and as the name of the application data folder
        /// deleted on uninstall.
        /// </summary>
        private const string AppName = "Elralia imgview";
        /// <summary>
        /// Both SendToRunning and StartPipeServer use this name, so the two sides always meet on
        /// the same pipe.
        /// </summary>
        private const string BatchPipe = "ElraliaImgview.Batch";

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args)
        {
            // Any failure of the native call is swallowed, so startup continues without DPI
            // awareness.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only exceptions on the Windows Forms UI thread reach this handler, which shows them
            // instead of ending the process.
            Application.ThreadException += (s, e) =>
            {
                MessageBox.Show("예기치 않은 오류가 발생했습니다.\n\n" + e.Exception.Message,
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // Only the flag is lowercased; the file arguments keep their case.
            string first = args.Length > 0 ? args[0].ToLowerInvariant() : "";

            if (first == "--convert")
            {
                // With fewer than three arguments, such as the flag and a format alone, the run
                // ends silently.
                if (args.Length >= 3) RunConvert(args[1].ToLowerInvariant(), 0, args.Skip(2).ToArray());
                return;
            }
            if (first == "--resize")
            {
                int edge;
                // The edge must parse as a positive integer, so 0 or a non-number does nothing. A
                // null format tells ConvertOne to keep the source format where possible.
                if (args.Length >= 3 && int.TryParse(args[1], out edge) && edge > 0)
                    RunConvert(null, edge, args.Skip(2).ToArray());
                return;
            }
            if (first == "--batch") { RunBatch(args.Skip(1).ToArray()); return; }
            if (first == "--uninstall") { RunUninstall(); return; }

            // The viewer receives the first argument unchanged, or null when there is none.
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
        }

        private static void RunConvert(string fmt, int edge, string[] files)
        {
            // An unknown format ends the whole run before any file is touched, with no message.
            if (fmt != null && fmt != "png" && fmt != "jpg") return;
            Settings s = Settings.Load();
            var failed = new System.Collections.Generic.List<string>();
            foreach (string f in files)
            {
                // A failing file is recorded and the loop goes on, so one bad file never stops the
                // rest.
                try { ConvertOne(f, fmt, edge, s.JpegQuality); }
                catch (Exception ex) { failed.Add(Path.GetFileName(f) + ": " + ex.Message); }
            }
            if (failed.Count > 0)
                MessageBox.Show("변환하지 못한 파일이 있습니다.\n\n" + string.Join("\n", failed.Take(15)),
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static void ConvertOne(string src, string fmt, int edge, int quality)
        {
            string srcExt = ImageIO.Ext(src);
            // An explicit format gives ".png" or ".jpg". In resize mode the source extension is
            // kept when ImageIO.IsWritable accepts it; otherwise the output falls back to PNG.
            string target = fmt != null ? "." + fmt : (ImageIO.IsWritable(src) ? srcExt : ".png");
            // In resize mode fmt is null, so sameFormat is false and the skip below applies only
            // to pure conversions.
            bool sameFormat = fmt == "png" ? srcExt == ".png"
                : fmt == "jpg" ? ImageIO.IsJpeg(src) : false;
            if (edge == 0 && sameFormat) return;      // 무손실: 같은 형식이면 아예 다시 저장하지 않음

            using (LoadedImage li = ImageIO.Load(src))
            {
                Image img = li.Image;
                Bitmap resized = null;
                if (edge > 0)
                {
                    int longSide = Math.Max(img.Width, img.Height);
                    // Example: with edge 1600, a 4000x3000 image gives k = 0.4 and a 1600x1200
                    // result, while a 1200x900 image returns here and no file is written.
                    if (longSide <= edge) return;      // 원본보다 긴 변을 늘리지 않음
                    double k = (double)edge / longSide;
                    // Math.Max(1, ...) keeps a very thin image from rounding one side down to
                    // zero.
                    resized = ImageIO.Resize(img,
                        Math.Max(1, (int)Math.Round(img.Width * k)),
                        Math.Max(1, (int)Math.Round(img.Height * k)),
                        System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic);
                }
                try
                {
                    string dir = Path.GetDirectoryName(Path.GetFullPath(src));
                    // Resized output gets the edge appended, so photo.jpg at 1600 becomes
                    // photo_1600.jpg.
                    string stem = Path.GetFileNameWithoutExtension(src) + (edge > 0 ? "_" + edge : "");
                    string dst = Path.Combine(dir, stem + target);
                    int n = 1;
                    // The counter grows until a free name is found, such as photo_1600 (1).jpg, so
                    // existing files are never overwritten.
                    while (File.Exists(dst)) { dst = Path.Combine(dir, stem + " (" + (n++) + ")" + target); }
                    ImageIO.Save(resized ?? img, dst, quality, li.Props);
                }
                finally { if (resized != null) resized.Dispose(); }
            }
        }

        // --batch: 이미 실행 중인 일괄 창이 있으면 파일 목록만 거기로 넘긴다
        private static void RunBatch(string[] files)
        {
            bool created;
            // created is true only in the process that made this mutex first.
            using (new System.Threading.Mutex(true, "Local\\ElraliaImgviewBatch", out created))
            {
                // If forwarding fails after all retries, this process falls through and opens its
                // own window.
                if (!created && SendToRunning(files)) return;

                string firstDir = files.Length > 0 ? Path.GetDirectoryName(Path.GetFullPath(files[0])) : null;
                var dlg = new BatchDialog(firstDir, files, Settings.Load());
                dlg.MakeStandalone();
                // The server starts before ShowDialog, but it waits for the window handle
                // before delivering anything. Shown modally, so 닫기 and Esc close it.
                StartPipeServer(dlg);
                dlg.ShowDialog();
            }
        }

        private static bool SendToRunning(string[] files)
        {
            // Each attempt waits up to 200 ms to connect, plus 100 ms after a failure, so giving
            // up takes about 15 seconds at most.
            for (int attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    using (var p = new System.IO.Pipes.NamedPipeClientStream(".", BatchPipe,
                        System.IO.Pipes.PipeDirection.Out))
                    {
                        p.Connect(200);
                        // Full paths let a receiver with another working directory resolve them.
                        // They are sent one per line in UTF-8 without a byte order mark.
                        using (var w = new StreamWriter(p, new System.Text.UTF8Encoding(false)))
                            foreach (string f in files) w.WriteLine(Path.GetFullPath(f));
                        // Disposing the writer closes the pipe, which ends the server's ReadLine
                        // loop.
                        return true;
                    }
                }
                catch { System.Threading.Thread.Sleep(100); }
            }
            return false;
        }

        private static void StartPipeServer(BatchDialog dlg)
        {
            var t = new System.Threading.Thread(delegate()
            {
                while (!dlg.IsDisposed)
                {
                    try
                    {
                        // A fresh single-instance server is made for each sender, so launches are
                        // served one after another.
                        using (var p = new System.IO.Pipes.NamedPipeServerStream(BatchPipe,
                            System.IO.Pipes.PipeDirection.In, 1))
                        {
                            p.WaitForConnection();
                            var lines = new System.Collections.Generic.List<string>();
                            using (var r = new StreamReader(p, System.Text.Encoding.UTF8))
                            {
                                string line;
                                while ((line = r.ReadLine()) != null) if (line.Length > 0) lines.Add(line);
                            }
                            // BeginInvoke needs a window handle, so delivery waits while the form
                            // is still being created.
                            while (!dlg.IsHandleCreated && !dlg.IsDisposed)
                                System.Threading.Thread.Sleep(50);
                            if (dlg.IsDisposed) break;
                            // AddExternal runs on the UI thread; this thread only reads the pipe.
                            dlg.BeginInvoke((Action)(() => dlg.AddExternal(lines.ToArray())));
                        }
                    }
                    catch { System.Threading.Thread.Sleep(100); }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        private static void RunUninstall()
        {
            if (MessageBox.Show("Elralia imgview를 제거할까요?\n\n마우스 오른쪽 메뉴, 연결 프로그램, 바로 가기도 함께 지워집니다.",
                "Elralia imgview 제거", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            string exe = Application.ExecutablePath;
            // The installed folder is read before Integration.Uninstall runs.
            string dir = Integration.InstalledDir;
            // An error here is shown but does not stop the deletion of user data.
            try { Integration.Uninstall(exe); }
            catch (Exception ex) { MessageBox.Show("제거 중 오류: " + ex.Message, AppName); }
            try
            {
                string appdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
                // This deletes the whole settings folder; a missing folder or any error is
                // ignored.
                Directory.Delete(appdata, true);
            }
            catch { }
            MessageBox.Show("Elralia imgview를 제거했습니다.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // 실행 중인 실행 파일은 지울 수 없으므로 프로세스 종료 후 삭제해 둔다
            if (dir != null)
            {
                // Paths are compared without trailing backslashes and ignoring case. The delayed
                // self-delete runs only when the executable lives in the installed folder.
                string d = Path.GetFullPath(dir).TrimEnd('\\');
                if (string.Equals(d, Path.GetDirectoryName(exe).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    Integration.DeleteSelfLater(exe);
            }
        }
    }

    internal class Settings
    {
        public int JpegQuality = 92;
        public string QuickFormat = "png";      // 빠른 변환 기본 형식: png | jpg | same
        public bool WheelZoom = false;          // 마우스 휠 = 확대/축소 (기본은 이전/다음 사진)
        public bool Maximized = false;
        /// <summary>
        /// Empty means no saved window position.
        /// </summary>
        public Rectangle Bounds = Rectangle.Empty;
        public string BatchOut = "";

        private static string FilePath
        {
            get
            {
                // RunUninstall deletes this same folder.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Elralia imgview", "settings.ini");
            }
        }

        public static Settings Load()
        {
            Settings s = new Settings();
            // Any exception returns the values parsed so far, with defaults for the rest.
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (string line in File.ReadAllLines(FilePath, System.Text.Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    // A line with no '=' or with an empty key is skipped, and unknown keys fall
                    // through the switch.
                    if (i <= 0) continue;
                    // The value is everything after the first '=', so it may contain '=' itself.
                    string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                    switch (k)
                    {
                        case "JpegQuality":
                            int q; if (int.TryParse(v, out q) && q >= 1 && q <= 100) s.JpegQuality = q; break;
                        case "QuickFormat":
                            if (v == "png" || v == "jpg" || v == "same") s.QuickFormat = v; break;
                        // Only "1" is true; any other text, even "true", gives false.
                        case "WheelZoom": s.WheelZoom = (v == "1"); break;
                        case "Maximized": s.Maximized = (v == "1"); break;
                        case "BatchOut": s.BatchOut = v; break;
                        case "Bounds":
                            Rectangle r = ParseRect(v);
                            if (r != Rectangle.Empty) s.Bounds = r;
                            break;
                    }
                }
            }
            catch { }
            return s;
        }

        private static Rectangle ParseRect(string v)
        {
            string[] p = v.Split(',');
            if (p.Length != 4) return Rectangle.Empty;
            int x, y, w, h;
            // A width under 200 or a height under 150 is rejected, so the "0,0,0,0" saved for an
            // empty Bounds loads back as Empty.
            if (int.TryParse(p[0], out x) && int.TryParse(p[1], out y) &&
                int.TryParse(p[2], out w) && int.TryParse(p[3], out h) && w >= 200 && h >= 150)
                return new Rectangle(x, y, w, h);
            return Rectangle.Empty;
        }

        public void Save()
        {
            try
            {
                // The folder is created on the first save; any write error is ignored.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Every key is written each time, in the key=value form that Load parses.
                File.WriteAllLines(FilePath, new string[] {
                    "JpegQuality=" + JpegQuality,
                    "QuickFormat=" + QuickFormat,
                    "WheelZoom=" + (WheelZoom ? "1" : "0"),
                    "Maximized=" + (Maximized ? "1" : "0"),
                    "Bounds=" + Bounds.X + "," + Bounds.Y + "," + Bounds.Width + "," + Bounds.Height,
                    "BatchOut=" + BatchOut
                }, System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }
}
