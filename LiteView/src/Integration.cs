using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace LiteView {
    /// <summary>
    /// Windows integration for the current user only: right-click menu, "Open with", Send To,
    /// shortcuts and the installed-apps entry. Everything lives under HKEY_CURRENT_USER and the
    /// user's own folders, so no administrator rights are needed.
    /// </summary>
    internal static class Integration {
        /// <summary>설치할 항목. Install always writes the installed-apps entry.</summary>
        public class Options {
            public bool Desktop, StartMenu, ContextMenu, OpenWith, SendTo;
        }

        private const string AppName = "Elralia imgview";
        private const string ProgId = "ElraliaImgview.Image";
        private const string MenuKey = "ElraliaImgview";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName;
        private const string AppKey = @"Software\" + AppName;
        private const string CapabilitiesKey = AppKey + @"\Capabilities";
        private const string RegisteredApps = @"Software\RegisteredApplications";

        /// <summary>The formats the viewer reads (see the help text).</summary>
        private static readonly string[] Exts = {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".ico", ".webp",
            ".heic", ".heif", ".avif", ".jxr" };

        /// <summary>설치된 폴더. Null when the installed-apps entry is missing.</summary>
        public static string InstalledDir {
            get {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    return k == null ? null : k.GetValue("InstallLocation") as string;
            }
        }

        public static string DefaultInstallDir {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "Programs", AppName);
            }
        }

        /// <summary>True when the viewer is listed among the registered applications.</summary>
        public static bool IsOpenWithRegistered {
            get {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegisteredApps))
                    return k != null && k.GetValue(AppName) != null;
            }
        }

        public static void Install(string exe, Options o) {
            string q = "\"" + exe + "\"";
            // The entry goes first, so a half-finished install can still be removed from Settings.
            Set(UninstallKey, "DisplayName", AppName);
            Set(UninstallKey, "DisplayVersion", "1.0.0");
            Set(UninstallKey, "Publisher", "Elralia");
            Set(UninstallKey, "InstallLocation", Path.GetDirectoryName(exe));
            Set(UninstallKey, "DisplayIcon", exe);
            Set(UninstallKey, "UninstallString", q + " --uninstall");
            Set(UninstallKey, "NoModify", 1);
            Set(UninstallKey, "NoRepair", 1);

            if (o.ContextMenu) {
                // Numbered key names keep the sub-items in this order.
                string[,] items = {
                    { "01view", "보기", q + " \"%1\"" },
                    { "02png", "PNG로 변환", q + " --convert png \"%1\"" },
                    { "03jpg", "JPG로 변환", q + " --convert jpg \"%1\"" },
                    { "04resize", "크기 줄이기 (긴 변 1600)", q + " --resize 1600 \"%1\"" },
                    { "05batch", "일괄 변환", q + " --batch \"%1\"" },
                    { "06paint", "그림판 편집", "mspaint.exe \"%1\"" } };
                foreach (string ext in Exts) {
                    string menu = MenuPath(ext);
                    Set(menu, "MUIVerb", AppName);
                    Set(menu, "SubCommands", "");       // empty: the items come from the shell subkey
                    Set(menu, "Icon", exe);
                    for (int i = 0; i < items.GetLength(0); i++) {
                        string item = menu + @"\shell\" + items[i, 0];
                        Set(item, "MUIVerb", items[i, 1]);
                        Set(item + @"\command", "", items[i, 2]);
                    }
                }
            }
            if (o.OpenWith) RegisterOpenWith(exe);
            if (o.SendTo) WriteLink(SendToLink, exe, "--batch");
            if (o.StartMenu) WriteLink(StartMenuLink, exe, "");
            if (o.Desktop) WriteLink(DesktopLink, exe, "");
        }

        /// <summary>
        /// Lists the viewer in Explorer's "Open with" for the readable types and on the Windows
        /// default-apps page. It never takes over an association by itself.
        /// </summary>
        public static void RegisterOpenWith(string exe) {
            string open = "\"" + exe + "\" \"%1\"";
            string app = @"Software\Classes\Applications\" + Path.GetFileName(exe);
            Set(app, "FriendlyAppName", AppName);
            Set(app + @"\shell\open\command", "", open);

            string prog = @"Software\Classes\" + ProgId;
            Set(prog, "", AppName + " 이미지");
            Set(prog + @"\DefaultIcon", "", exe + ",0");
            Set(prog + @"\shell\open\command", "", open);

            Set(CapabilitiesKey, "ApplicationName", AppName);
            Set(CapabilitiesKey, "ApplicationDescription", "가볍게 열리는 이미지 뷰어");
            foreach (string ext in Exts) {
                Set(app + @"\SupportedTypes", ext, "");
                Set(@"Software\Classes\" + ext + @"\OpenWithProgids", ProgId, "");
                Set(CapabilitiesKey + @"\FileAssociations", ext, ProgId);
            }
            Set(RegisteredApps, AppName, CapabilitiesKey);
        }

        /// <summary>Removes what RegisterOpenWith wrote; missing keys and values are skipped.</summary>
        public static void UnregisterOpenWith(string exeFileName) {
            DeleteKey(@"Software\Classes\Applications\" + exeFileName);
            DeleteKey(@"Software\Classes\" + ProgId);
            DeleteKey(AppKey);
            foreach (string ext in Exts) DeleteValue(@"Software\Classes\" + ext + @"\OpenWithProgids", ProgId);
            DeleteValue(RegisteredApps, AppName);
        }

        /// <summary>Removes everything Install wrote. The program files are left to DeleteSelfLater.</summary>
        public static void Uninstall(string exe) {
            foreach (string ext in Exts) DeleteKey(MenuPath(ext));
            UnregisterOpenWith(Path.GetFileName(exe));
            foreach (string link in new[] { SendToLink, StartMenuLink, DesktopLink })
                if (File.Exists(link)) File.Delete(link);
            DeleteKey(UninstallKey);
        }

        /// <summary>
        /// A running exe cannot delete itself, so a hidden cmd.exe waits for this process to end,
        /// then removes the exe, and its folder if that is then empty.
        /// </summary>
        public static void DeleteSelfLater(string exe) {
            string dir = Path.GetDirectoryName(exe);
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c timeout /t 2 /nobreak > nul & del /f /q \"" + exe + "\" & rmdir /q \"" + dir + "\"") {
                UseShellExecute = false, CreateNoWindow = true,
                // cmd.exe must not sit in the folder it is about to remove.
                WorkingDirectory = Path.GetTempPath() });
        }

        private static string MenuPath(string ext) {
            return @"Software\Classes\SystemFileAssociations\" + ext + @"\shell\" + MenuKey;
        }

        private static string StartMenuLink {
            get { return Path.Combine(Folder(Environment.SpecialFolder.Programs, "Start Menu", "Programs"), AppName + ".lnk"); }
        }

        private static string SendToLink {
            get { return Path.Combine(Folder(Environment.SpecialFolder.SendTo, "SendTo"), AppName + " 일괄 변환.lnk"); }
        }

        private static string DesktopLink {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk"); }
        }

        /// <summary>
        /// A shell folder, or where Windows keeps it under %APPDATA%\Microsoft\Windows when the
        /// runtime does not know it (Mono returns "" for Programs and SendTo).
        /// </summary>
        private static string Folder(Environment.SpecialFolder f, params string[] fallback) {
            string path = Environment.GetFolderPath(f);
            if (path.Length > 0) return path;
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows");
            foreach (string part in fallback) path = Path.Combine(path, part);
            return path;
        }

        private static void Set(string key, string name, object value) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue(name, value);
        }

        private static void DeleteKey(string key) {
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
        }

        private static void DeleteValue(string key, string name) {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key, true))
                if (k != null) k.DeleteValue(name, false);
        }

        /// <summary>
        /// Writes a .lnk per [MS-SHLLINK] without COM: header, LinkInfo with the local path (ANSI
        /// and Unicode, since paths may be Korean), working folder, arguments and icon.
        /// </summary>
        private static void WriteLink(string lnk, string target, string args) {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            byte[] ansi = Encoding.Default.GetBytes(target + "\0");   // best effort; Unicode is authoritative
            byte[] wide = Encoding.Unicode.GetBytes(target + "\0");
            const int head = 0x24, volume = 0x11;                     // LinkInfo header, VolumeID with empty label
            int basePath = head + volume, suffix = basePath + ansi.Length;
            int baseWide = suffix + 1, suffixWide = baseWide + wide.Length;
            bool hasArgs = args.Length > 0;

            using (BinaryWriter w = new BinaryWriter(File.Create(lnk))) {
                // ShellLinkHeader
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                // HasLinkInfo | HasWorkingDir | HasArguments | HasIconLocation | IsUnicode
                w.Write(0x02 | 0x10 | (hasArgs ? 0x20 : 0) | 0x40 | 0x80);
                w.Write(0x80);                          // FILE_ATTRIBUTE_NORMAL
                w.Write(new byte[24]);                  // creation, access and write times
                w.Write(0); w.Write(0);                 // file size, icon index
                w.Write(1);                             // SW_SHOWNORMAL
                w.Write(new byte[12]);                  // hot key, reserved

                // LinkInfo: VolumeIDAndLocalBasePath, no network part
                w.Write(suffixWide + 2); w.Write(head); w.Write(1);
                w.Write(head); w.Write(basePath); w.Write(0); w.Write(suffix);
                w.Write(baseWide); w.Write(suffixWide);
                w.Write(volume); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);   // DRIVE_FIXED
                w.Write(ansi); w.Write((byte)0);        // LocalBasePath, empty CommonPathSuffix
                w.Write(wide); w.Write((short)0);       // and their Unicode forms

                // StringData, then the terminal block
                WriteString(w, Path.GetDirectoryName(target));
                if (hasArgs) WriteString(w, args);
                WriteString(w, target);
                w.Write(0);
            }
        }

        private static void WriteString(BinaryWriter w, string s) {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
