/*
 * Runs Integration.Install, Uninstall and DeleteSelfLater against the real HKEY_CURRENT_USER and
 * the user's shell folders, then checks registry keys, shortcut files, the bytes of one .lnk and
 * the command line passed to cmd.exe. Each test makes its own folder with a small exe file through
 * NewExe, and each test that installs ends with Uninstall, so no keys or links carry over to the
 * next one.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace LiteView.Tests {
    /// <summary>
    /// Install and uninstall as SetupForm.Accept calls them. The runner points HOME at a temp
    /// folder; the tests share the registry, so they stay in this one (sequential) class.
    /// </summary>
    public class IntegrationTests {
        /// <summary>
        /// The paths are written out literally so the tests pin down the registry layout itself,
        /// not Integration's private constants. MenuKey is the "view" command under .png, and
        /// AppKey is the Applications entry named after the exe file.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Elralia imgview";
        private const string MenuKey = @"Software\Classes\SystemFileAssociations\.png\shell\ElraliaImgview\shell\01view\command";
        private const string AppKey = @"Software\Classes\Applications\Elralia imgview.exe\shell\open\command";

        private static string NewExe() {
            // The folder name has a space and non-ASCII text, so quoting and the Unicode path in
            // the shortcut are exercised. The Guid keeps separate runs apart.
            string dir = Path.Combine(Path.GetTempPath(), "설치 " + Guid.NewGuid().ToString("N"), "Elralia imgview");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "Elralia imgview.exe");
            File.WriteAllBytes(exe, new byte[] { 0x4D, 0x5A });
            return exe;
        }

        private static bool Key(string path) {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(path)) return k != null;
        }

        /// <summary>
        /// Mirrors Integration's fallback to %APPDATA%\Microsoft\Windows for runtimes that report
        /// no shell folder.
        /// </summary>
        private static string Link(Environment.SpecialFolder f, string fallback, string name) {
            string dir = Environment.GetFolderPath(f);
            if (dir.Length == 0)
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", fallback);
            return Path.Combine(dir, name);
        }

        private static string SendTo { get { return Link(Environment.SpecialFolder.SendTo, "SendTo", "Elralia imgview 일괄 변환.lnk"); } }
        private static string StartMenu { get { return Link(Environment.SpecialFolder.Programs, Path.Combine("Start Menu", "Programs"), "Elralia imgview.lnk"); } }
        private static string Desktop { get { return Link(Environment.SpecialFolder.DesktopDirectory, null, "Elralia imgview.lnk"); } }

        private static Integration.Options All() {
            return new Integration.Options { Desktop = true, StartMenu = true, ContextMenu = true, OpenWith = true, SendTo = true };
        }

        [Fact]
        public void InstallThenUninstallLeavesNothing() {
            string exe = NewExe();
            // Precondition: no installed-apps entry may exist from an earlier run, or this first
            // check fails.
            Assert.Null(Integration.InstalledDir);
            Integration.Install(exe, All());

            Assert.Equal(Path.GetDirectoryName(exe), Integration.InstalledDir);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                Assert.Equal("\"" + exe + "\" --uninstall", k.GetValue("UninstallString"));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(MenuKey))
                Assert.Equal("\"" + exe + "\" \"%1\"", k.GetValue(""));
            Assert.True(Key(AppKey));
            Assert.True(Integration.IsOpenWithRegistered);
            Assert.True(File.Exists(SendTo) && File.Exists(StartMenu) && File.Exists(Desktop));

            Integration.Uninstall(exe);
            Assert.Null(Integration.InstalledDir);
            // The ProgId class key written by RegisterOpenWith must go as well.
            Assert.False(Key(MenuKey) || Key(AppKey) || Key(@"Software\Classes\ElraliaImgview.Image"));
            Assert.False(Integration.IsOpenWithRegistered);
            Assert.False(File.Exists(SendTo) || File.Exists(StartMenu) || File.Exists(Desktop));
        }

        [Fact]
        public void UncheckedItemsAreLeftOut() {
            string exe = NewExe();
            Integration.Options o = All();
            // Turns off only the context menu and Send To, while the other three options stay on.
            o.ContextMenu = false; o.SendTo = false;
            Integration.Install(exe, o);
            try {
                Assert.False(Key(MenuKey));
                Assert.False(File.Exists(SendTo));
                Assert.True(Key(AppKey) && File.Exists(StartMenu) && File.Exists(Desktop));
                // The installed-apps entry is written whatever the options say.
                Assert.NotNull(Integration.InstalledDir);
            } finally { Integration.Uninstall(exe); }
        }

        [Fact]
        public void ShortcutReadsBack() {
            string exe = NewExe();
            // Only SendTo is chosen because that is the one shortcut with arguments, "--batch".
            Integration.Install(exe, new Integration.Options { SendTo = true });
            try {
                byte[] b = File.ReadAllBytes(SendTo);
                Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
                int info = 0x4C;                            // no IDList, so LinkInfo follows the header
                // The second int of LinkInfo is its header size, and a header that includes the
                // Unicode offsets must be at least 0x24 bytes.
                Assert.True(BitConverter.ToInt32(b, info + 4) >= 0x24);
                // The offset at LinkInfo + 28 points at the Unicode base path. The scan steps two
                // bytes at a time until it reaches a two-byte zero terminator.
                int at = info + BitConverter.ToInt32(b, info + 28), end = at;
                while (b[end] != 0 || b[end + 1] != 0) end += 2;
                Assert.Equal(exe, Encoding.Unicode.GetString(b, at, end - at));
                // The first int of LinkInfo is its total size, so adding it lands on StringData.
                int s = info + BitConverter.ToInt32(b, info);   // StringData: working folder, then arguments
                // Skips the working folder: a two-byte character count, then two bytes per
                // character.
                s += 2 + 2 * BitConverter.ToUInt16(b, s);
                Assert.Equal("--batch", Encoding.Unicode.GetString(b, s + 2, 2 * BitConverter.ToUInt16(b, s)));
            } finally { Integration.Uninstall(exe); }
        }

        [Fact]
        public void DeleteSelfLaterRemovesTheFolderOnlyWhenEmpty() {
            // The bin folder sits beside the install folder, so putting cmd.exe in it never makes
            // the install folder non-empty.
            string exe = NewExe(), bin = Path.GetDirectoryName(exe) + " bin", log = Path.Combine(bin, "args");
            Directory.CreateDirectory(bin);
            // The script records its arguments in a .part file and renames it only when complete,
            // so the wait loop below never reads a half-written log.
            File.WriteAllText(Path.Combine(bin, "cmd.exe"), "#!/bin/sh\necho \"$*\" > \"" + log + ".part\" && mv \"" + log + ".part\" \"" + log + "\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(bin, "cmd.exe") + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // bin goes first on the PATH so that the cmd.exe started by DeleteSelfLater is this
            // script. The finally restores the PATH even if Process.Start throws.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try { Integration.DeleteSelfLater(exe); } finally { Environment.SetEnvironmentVariable("PATH", path); }
            // Waits at most 50 x 100 ms = 5 s for the log. The expected rmdir has no /s, so it
            // removes the folder only when it is empty.
            for (int i = 0; i < 50 && !File.Exists(log); i++) System.Threading.Thread.Sleep(100);
            // The stand-in gets the arguments split, without their quotes.
            Assert.Equal("/c timeout /t 2 /nobreak > nul & del /f /q " + exe + " & rmdir /q " + Path.GetDirectoryName(exe),
                         File.ReadAllText(log).TrimEnd('\n'));
        }
    }
}
