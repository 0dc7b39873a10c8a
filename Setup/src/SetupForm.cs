/*
 * Runs a two-step installer. Main shows SetupForm, whose Accept checks the chosen folder and waits
 * until no copy of the viewer is running. It then writes the embedded payload into that folder and
 * registers the selected shell integrations through Integration.Install. Only after an OK result
 * does Main read InstalledExe and the open-with state and show DoneForm. DoneForm's choices then
 * decide whether the default-apps settings page opens and whether the installed program starts.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LiteView {
    internal class SetupForm : DialogBase {
        private readonly TextBox dirBox;
        private readonly CheckBox desktop, startMenu, contextMenu, openWith, sendTo;
        /// <summary>
        /// Assigned only after the copy and the registration have both succeeded, so it is non-null
        /// whenever ShowDialog returned OK.
        /// </summary>
        public string InstalledExe;                     // 설치 뒤 마무리(실행·설정)에서 쓴다

        public SetupForm() : base("Elralia imgview 설치") {
            // This form has no owner window, so it overrides DialogBase's hidden-taskbar and
            // centred-on-parent defaults.
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Label title = Ui.L("Elralia imgview 1.0.0");
            title.Font = new Font(Ui.Font.FontFamily, Ui.Font.Size * 1.6f, FontStyle.Bold);
            title.Margin = new Padding(0, 0, 0, Ui.S(2));
            Body.Controls.Add(title);
            Body.Controls.Add(Ui.L("가볍게 열리는 이미지 뷰어 — 부분 저장, 형식·크기 변환, 그림판 연동"));

            dirBox = new TextBox {
                Width = Ui.S(420), Margin = new Padding(3, Ui.S(5), 3, 3),
                Text = Integration.InstalledDir ?? Integration.DefaultInstallDir };
            Body.Controls.Add(Ui.Header("설치 위치"));
            Body.Controls.Add(Ui.Row(dirBox, Ui.Btn("찾아보기...", delegate { Browse(); })));

            contextMenu = Ui.Check("마우스 오른쪽 메뉴 추가 (보기 · PNG/JPG 변환 · 크기 줄이기 · 일괄 변환 · 그림판 편집)", true);
            openWith = Ui.Check("'연결 프로그램' 목록에 등록 (이미지 더블클릭으로 열 수 있게)", true);
            sendTo = Ui.Check("'보내기' 메뉴에 일괄 변환 추가 (여러 파일을 한 번에)", true);
            startMenu = Ui.Check("시작 메뉴에 바로 가기", true);
            desktop = Ui.Check("바탕 화면에 바로 가기", true);

            Body.Controls.Add(Ui.Header("설치할 항목"));
            Body.Controls.AddRange(new Control[] { contextMenu, openWith, sendTo, startMenu, desktop });

            Label notes = Ui.L("관리자 권한 없이 현재 사용자 계정에 설치됩니다.\n제거: Windows 설정 → 앱 → 설치된 앱 → Elralia imgview");
            notes.ForeColor = SystemColors.GrayText; Body.Controls.Add(notes);
            AddButtons("설치");
        }

        private void Browse() {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.Description = "설치할 폴더를 고르세요 (그 안에 'Elralia imgview' 폴더가 만들어집니다)";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    dirBox.Text = Path.Combine(dialog.SelectedPath, "Elralia imgview");
            }
        }

        protected override bool Accept() {
            string dir = dirBox.Text.Trim();
            // A blank entry returns false with no message, and the dialog stays open.
            if (dir.Length == 0) return false;
            // Relative input is resolved against the current directory, and malformed paths throw
            // here, which keeps the dialog open.
            try { dir = Path.GetFullPath(dir); }
            catch {
                MessageBox.Show(this, "설치 위치가 올바르지 않습니다.", Text);
                return false;
            }

            // 실행 중인 파일은 덮어쓸 수 없다.
            while (Process.GetProcessesByName(Path.GetFileNameWithoutExtension("Elralia imgview.exe")).Length > 0)
                if (MessageBox.Show(this, "Elralia imgview가 실행 중입니다. 모두 닫은 뒤 [다시 시도]를 누르세요.",
                                    Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
                    return false;

            string target = Path.Combine(dir, "Elralia imgview.exe");
            Cursor = Cursors.WaitCursor;
            try {
                Directory.CreateDirectory(dir);
                // File.Create truncates an existing file, so a reinstall replaces the previous
                // executable in place.
                using (Stream from = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.exe"))
                using (FileStream to = File.Create(target)) from.CopyTo(to);
                Integration.Install(target, new Integration.Options
                    { Desktop = desktop.Checked, StartMenu = startMenu.Checked, ContextMenu = contextMenu.Checked,
                      OpenWith = openWith.Checked, SendTo = sendTo.Checked });
            } catch (Exception ex) {
                // A failure in folder creation, copying or registration is reported here, and the
                // form stays open so the user can change options and retry.
                MessageBox.Show(this, "설치하지 못했습니다.\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            } finally { Cursor = Cursors.Default; }
            InstalledExe = target;
            return true;
        }
    }

    /// <summary>끝난 뒤 '실행'과 '기본 앱으로 설정'을 묻는다.</summary>
    internal class DoneForm : DialogBase {
        private readonly CheckBox run, defaults;
        public bool Run { get { return run.Checked; } }
        public bool OpenDefaults { get { return defaults.Checked; } }

        public DoneForm(bool openWith) : base("Elralia imgview 설치 완료") {
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            Body.Controls.Add(Ui.L("설치를 마쳤습니다.\n\n" +
                "· 이미지 파일을 마우스 오른쪽 버튼으로 누르면 'Elralia imgview' 메뉴가 나옵니다.\n" +
                "   (Windows 11은 '더 많은 옵션 표시' 또는 Shift+오른쪽 클릭에 있습니다)\n" +
                "· 여러 파일을 고른 뒤 '보내기 → Elralia imgview 일괄 변환'으로 한 번에 변환할 수 있습니다."));
            run = Ui.Check("지금 Elralia imgview 실행", true);
            // The option is only offered, and pre-checked, when open-with registration is actually
            // present after install.
            defaults = Ui.Check("기본 앱 설정 열기 (이미지 더블클릭 시 항상 Elralia imgview로 열기)", openWith);
            defaults.Enabled = openWith;
            Body.Controls.Add(run); Body.Controls.Add(defaults);

            // Finish sets OK directly without an Accept step. Closing the window any other way
            // yields a non-OK result, and Main then skips both follow-up actions.
            Button finish = Ui.Btn("마침", null); finish.DialogResult = DialogResult.OK;
            finish.Anchor = AnchorStyles.Right;
            finish.Margin = new Padding(0, Ui.S(14), 0, 0);
            AcceptButton = finish;
            Body.Controls.Add(finish);
        }
    }

    internal static class SetupProgram {
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main() {
            // The call is unavailable on some systems, and its failure is ignored.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string exe; bool openWith;
            using (SetupForm setup = new SetupForm()) {
                if (setup.ShowDialog() != DialogResult.OK) return;
                // This reads the registration state from Integration rather than the checkbox,
                // because the form is disposed once the block ends.
                exe = setup.InstalledExe; openWith = Integration.IsOpenWithRegistered;
            }
            using (DoneForm done = new DoneForm(openWith)) {
                if (done.ShowDialog() != DialogResult.OK) return;
                // Each action swallows its own failure, so a settings page that cannot open does
                // not stop the program from launching.
                if (done.OpenDefaults) { try { Process.Start("ms-settings:defaultapps"); } catch { } }
                if (done.Run) { try { Process.Start(exe); } catch { } }
            }
        }
    }
}
