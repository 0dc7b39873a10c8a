/*
 * Persists viewer and batch preferences as key=value lines in a UTF-8 text file under the roaming
 * application data folder. Load starts from the field defaults and overwrites only keys whose
 * values pass their checks, while Save rewrites every field. Both swallow all exceptions, so a
 * missing or unreadable file yields defaults and a failed write goes unnoticed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LiteView
{
    /// <summary>창 크기·형식·품질 설정을 %APPDATA% 에 저장.</summary>
    internal class Settings
    {
        public bool WheelZoom;
        /// <summary>
        /// This default is kept when the key is missing or the stored value falls outside 1–100.
        /// </summary>
        public int JpegQuality = 92;
        public string QuickFormat = "png";     // 빠른 저장 기본 형식 (png/jpg/same)
        public bool Maximized;
        /// <summary>
        /// Empty means no saved window position. Load replaces it only with a width of at least 200
        /// and a height of at least 150.
        /// </summary>
        public Rectangle Bounds = Rectangle.Empty;
        public string BatchOut = "";

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // The line splits at the first '=', so a value such as a folder path may
                    // itself contain '='. Lines with no '=' or an empty key are skipped.
                    int k = line.IndexOf('=');
                    if (k <= 0) continue;
                    string key = line.Substring(0, k).Trim();
                    string val = line.Substring(k + 1).Trim();
                    switch (key)
                    {
                        case "JpegQuality":
                            int q;
                            if (int.TryParse(val, out q) && q >= 1 && q <= 100) s.JpegQuality = q;
                            break;
                        case "QuickFormat":
                            if (val == "png" || val == "jpg" || val == "same") s.QuickFormat = val;
                            break;
                        case "WheelZoom":
                            // Any value other than "1" reads as false.
                            s.WheelZoom = val == "1";
                            break;
                        case "Maximized":
                            s.Maximized = val == "1";
                            break;
                        case "BatchOut":
                            s.BatchOut = val;
                            break;
                        case "Bounds":
                            // Expects x,y,w,h as Save writes it, and ignores entries with the
                            // wrong count or non-numeric parts.
                            string[] p = val.Split(',');
                            int x, y, w, h;
                            if (p.Length == 4 && int.TryParse(p[0], out x) && int.TryParse(p[1], out y)
                                && int.TryParse(p[2], out w) && int.TryParse(p[3], out h) && w >= 200 && h >= 150)
                                s.Bounds = new Rectangle(x, y, w, h);
                            break;
                    }
                }
            }
            catch { }
            return s;
        }

        public void Save()
        {
            try
            {
                // Creates the settings folder before the first write, and succeeds if it already
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, new[] {
                    "JpegQuality=" + JpegQuality,
                    "QuickFormat=" + QuickFormat,
                    "WheelZoom=" + (WheelZoom ? "1" : "0"),
                    "Maximized=" + (Maximized ? "1" : "0"),
                    "Bounds=" + Bounds.X + "," + Bounds.Y + "," + Bounds.Width + "," + Bounds.Height,
                    "BatchOut=" + BatchOut
                }, Encoding.UTF8);
            }
            catch { }
        }

        static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    "Elralia imgview", "settings.ini");
            }
        }
    }
}
