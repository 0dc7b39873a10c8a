/*
 * Collects image paths into a list box and converts each one into the chosen format and size,
 * saving it to a chosen folder or next to the original. Paths come from drag and drop, a file
 * picker, the current folder or AddExternal, and are deduplicated without regard to case. Start
 * reads the controls into an Options snapshot, validates the suffix and output folder, and stores
 * the folder and JPEG quality in Settings. It then runs ProcessOne on each file in turn on a
 * background task, which uses TargetSize for the new dimensions, and progress reaches the UI
 * through Progress<int>. The running flag, set through SetBusy, blocks a second start and cancels
 * closing while work is in progress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections;

namespace LiteView
{
    /// <summary>일괄 변환 / 크기 변경 창.</summary>
    /// 작업 중엔 창을 닫을 수 없고, 끝나면 저장 폴더를 바로 열 수 있음.
    internal class BatchDialog : DialogBase
    {
        readonly ListBox list;
        readonly ComboBox fmt, resizeMode;
        readonly NumericUpDown quality, resizeVal;
        readonly CheckBox noUpscale, sameDir, overwrite;
        readonly TextBox outDir, suffix;
        readonly ProgressBar bar;
        readonly Label info;
        readonly Settings settings;
        readonly string currentDir;
        bool running;

        /// 변환 결과가 저장된 폴더.
        public readonly HashSet<string> OutputDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static readonly string[] formatExts = { null, ".jpg", ".png", ".bmp", ".gif", ".tif" };

        public BatchDialog(string currentDir, IEnumerable<string> initial, Settings settings) : base("일괄 변환 / 크기 변경")
        {
            this.currentDir = currentDir;
            this.settings = settings;

            list = new ListBox { Size = new Size(Ui.S(600), Ui.S(170)), SelectionMode = SelectionMode.MultiExtended,
                                 HorizontalScrollbar = true, IntegralHeight = false, AllowDrop = true };
            // Only file drops get the Copy effect; any other drag data leaves the effect unset.
            list.DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // The as-cast yields null for non-file data, and AddPaths ignores null.
            list.DragDrop += (s, e) => AddPaths(e.Data.GetData(DataFormats.FileDrop) as string[]);
            list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) RemoveSelected(); };

            var pickHeader = Ui.Header("1. 변환할 파일  (파일이나 폴더를 여기로 끌어다 놓아도 됩니다)");
            pickHeader.Margin = new Padding(0, 0, 0, Ui.S(3));
            Body.Controls.Add(pickHeader);
            Body.Controls.Add(list);
            Body.Controls.Add(Ui.Row(Ui.Btn("파일 추가...", delegate { AddFiles(); }),
                                     Ui.Btn("현재 폴더 전체", delegate { if (currentDir != null) AddPaths(new[] { currentDir }); }),
                                     Ui.Btn("선택 제거", delegate { RemoveSelected(); }),
                                     Ui.Btn("모두 비우기", delegate { list.Items.Clear(); UpdateInfo(); })));

            fmt = Ui.Combo(160, "원본 형식 유지", "JPG", "PNG", "BMP", "GIF", "TIFF");
            quality = Ui.Num(1, 100, settings.JpegQuality, 64);
            Body.Controls.Add(Ui.Header("2. 저장 형식"));
            Body.Controls.Add(Ui.Row(fmt, Ui.L("    JPG 품질"), quality));

            resizeMode = Ui.Combo(160, "크기 그대로", "긴 변을 (픽셀)", "가로를 (픽셀)", "세로를 (픽셀)", "비율 (%)");
            resizeVal = Ui.Num(1, 60000, 1920, 90);
            resizeVal.Enabled = false;
            noUpscale = Ui.Check("원래보다 크게 늘리지 않기", true);
            // Switching modes fixes values that do not suit the new unit: percent caps anything
            // over 1000 at 50, and the pixel modes raise anything under 16 to 1920. For example,
            // going from long side 1920 to percent gives 50.
            resizeMode.SelectedIndexChanged += delegate {
                resizeVal.Enabled = resizeMode.SelectedIndex > 0;
                if (resizeMode.SelectedIndex == 4 && resizeVal.Value > 1000) resizeVal.Value = 50;
                else if (resizeMode.SelectedIndex > 0 && resizeMode.SelectedIndex < 4 && resizeVal.Value < 16) resizeVal.Value = 1920;
            };
            Body.Controls.Add(Ui.Header("3. 크기"));
            Body.Controls.Add(Ui.Row(resizeMode, resizeVal, noUpscale));

            sameDir = Ui.Check("원본과 같은 폴더에 저장", false);
            outDir = new TextBox { Width = Ui.S(440), Margin = new Padding(3, Ui.S(5), 3, 3),
                                   Text = string.IsNullOrEmpty(settings.BatchOut)
                                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Elralia imgview 변환")
                                        : settings.BatchOut };
            var browse = Ui.Btn("찾아보기...", delegate { BrowseOut(); });
            // When saving next to the originals, the folder box and its browse button have nothing
            // to do.
            sameDir.CheckedChanged += delegate { outDir.Enabled = browse.Enabled = !sameDir.Checked; };
            suffix = new TextBox { Width = Ui.S(120), Margin = new Padding(3, Ui.S(5), 3, 3) };
            overwrite = Ui.Check("같은 이름 파일이 있으면 덮어쓰기 (끄면 \"이름 (1)\"처럼 번호를 붙임)", false);
            Body.Controls.Add(Ui.Header("4. 저장 위치와 이름"));
            Body.Controls.Add(sameDir);
            Body.Controls.Add(Ui.Row(Ui.L("저장 폴더"), outDir, browse));
            Body.Controls.Add(Ui.Row(Ui.L("파일 이름 뒤에 붙일 글자 (예: _small)"), suffix));
            Body.Controls.Add(overwrite);

            bar = new ProgressBar { Size = new Size(Ui.S(600), Ui.S(16)), Margin = new Padding(0, Ui.S(14), 0, Ui.S(4)) };
            info = Ui.L("");
            Body.Controls.Add(bar);
            Body.Controls.Add(info);

            var go = Ui.Btn("변환 시작", delegate { Start(); });
            var close = Ui.Btn("닫기", null);
            close.DialogResult = DialogResult.Cancel;
            CancelButton = close;
            var buttons = Ui.Row(go, close);
            buttons.Anchor = AnchorStyles.Right;
            buttons.Margin = new Padding(0, Ui.S(8), 0, 0);
            Body.Controls.Add(buttons);
            // Closing is refused while running, so the controls the progress callback updates stay
            // alive until the loop ends.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (running) e.Cancel = true; };

            if (initial != null) AddPaths(System.Linq.Enumerable.ToArray(initial));
            UpdateInfo();
        }

        void UpdateInfo() { info.Text = "파일 " + list.Items.Count + "개"; }

        /// 단독 작업창으로 보이게 함.
        public void MakeStandalone()
        {
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        }

        /// 실행 중에 창이 다시 호출됐을 때 받은 파일들을 추가.
        public void AddExternal(string[] paths)
        {
            AddPaths(paths);
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Expands folders through ImageIO.ListFolder and keeps other paths as they are, then adds
        /// only files ImageIO.IsSupported accepts. The set is seeded with the current items and
        /// grows as files are added, so repeats within one drop are skipped too.
        /// </summary>
        void AddPaths(string[] paths)
        {
            if (paths == null) return;
            var have = new HashSet<string>(list.Items.Cast<string>(), StringComparer.OrdinalIgnoreCase);
            // Suspends list redrawing while many items may be added.
            list.BeginUpdate();
            foreach (string p in paths)
            {
                IEnumerable<string> files = Directory.Exists(p) ? (IEnumerable<string>)ImageIO.ListFolder(p) : new[] { p };
                foreach (string f in files) if (ImageIO.IsSupported(f) && have.Add(f)) list.Items.Add(f);
            }
            list.EndUpdate();
            UpdateInfo();
        }

        void AddFiles()
        {
            using (var dlg = new OpenFileDialog { Filter = ImageIO.OpenFilter, Multiselect = true })
            {
                if (currentDir != null) dlg.InitialDirectory = currentDir;
                if (dlg.ShowDialog(this) == DialogResult.OK) AddPaths(dlg.FileNames);
            }
        }

        void RemoveSelected()
        {
            // Copies the selection first, because removing items changes SelectedItems while it
            // would be enumerated.
            var sel = list.SelectedItems.Cast<object>().ToList();
            foreach (object o in sel) list.Items.Remove(o);
            UpdateInfo();
        }

        void BrowseOut()
        {
            using (var fb = new FolderBrowserDialog { Description = "변환한 파일을 저장할 폴더" })
            {
                if (Directory.Exists(outDir.Text)) fb.SelectedPath = outDir.Text;
                if (fb.ShowDialog(this) == DialogResult.OK) outDir.Text = fb.SelectedPath;
            }
        }

        /// <summary>
        /// Disables every Body control except the progress bar and info label, which are the only
        /// controls updated during work.
        /// </summary>
        void SetBusy(bool busy)
        {
            running = busy;
            foreach (Control c in Body.Controls) if (c != bar && c != info) c.Enabled = !busy;
            // After the loop re-enables everything, the folder box again follows the same-folder
            // checkbox.
            if (!busy) outDir.Enabled = !sameDir.Checked;
        }

        /// 변환에 필요한 옵션.
        private class Options
        {
            public string Ext;           // null 이면 원본 형식 유지
            /// <summary>
            /// ResizeMode mirrors the resize combo index 0–4; ResizeVal is pixels for modes 1–3 and
            /// percent for mode 4.
            /// </summary>
            public int Quality, ResizeMode, ResizeVal;
            public bool NoUpscale, SameDir, Overwrite;
            public string OutDir, Suffix;
        }

        /// 백그라운드 스레드에서 파일 목록을 순차 처리. outputs 에는 저장된 실제 경로를 모두 남김.
        async void Start()
        {
            if (running) return;
            var items = list.Items.Cast<string>().ToList();
            if (items.Count == 0) { MessageBox.Show(this, "변환할 파일을 먼저 추가하세요.", Text); return; }

            // Control values are read here on the UI thread, so the background loop only reads
            // this object.
            var o = new Options {
                Ext = formatExts[fmt.SelectedIndex],
                Quality = (int)quality.Value,
                ResizeMode = resizeMode.SelectedIndex,
                ResizeVal = (int)resizeVal.Value,
                NoUpscale = noUpscale.Checked,
                SameDir = sameDir.Checked,
                OutDir = outDir.Text.Trim(),
                Suffix = suffix.Text.Trim(),
                Overwrite = overwrite.Checked
            };
            // The suffix becomes part of every output file name, so invalid characters are
            // rejected before any work starts.
            if (o.Suffix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            { MessageBox.Show(this, "붙일 글자에 파일 이름으로 쓸 수 없는 문자가 있습니다.", Text); return; }
            if (!o.SameDir)
            {
                if (o.OutDir.Length == 0) { MessageBox.Show(this, "저장 폴더를 지정하세요.", Text); return; }
                try { Directory.CreateDirectory(o.OutDir); }
                catch (Exception ex) { MessageBox.Show(this, "저장 폴더를 만들 수 없습니다.\n" + ex.Message, Text); return; }
            }
            // Asks only when results go next to the originals with no suffix and overwriting on.
            // In that case a.jpg kept as JPG would be written back onto a.jpg.
            if (o.SameDir && o.Suffix.Length == 0 && o.Overwrite &&
                MessageBox.Show(this, "원본 파일이 변환 결과로 덮어써질 수 있습니다. 계속할까요?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            // Saving to the same folder keeps the previously stored output folder instead of
            // clearing it.
            settings.BatchOut = sameDir.Checked ? settings.BatchOut : o.OutDir;
            settings.JpegQuality = o.Quality;
            settings.Save();

            SetBusy(true);
            bar.Maximum = items.Count;
            bar.Value = 0;
            int ok = 0;
            var errors = new List<string>();
            var outputs = new List<string>();
            // Created on the UI thread, so reports from the worker run this callback there to
            // update the bar and label.
            var prog = new Progress<int>(i => { bar.Value = i; info.Text = i + " / " + items.Count + " 처리 중..."; });

            await Task.Run(() =>
            {
                // Files are handled one at a time. A failure records the file name and message,
                // and the loop moves on. Each item reports i+1, so the bar ends at items.Count.
                for (int i = 0; i < items.Count; i++)
                {
                    try { outputs.Add(ProcessOne(items[i], o)); ok++; }
                    catch (Exception ex) { errors.Add(Path.GetFileName(items[i]) + ": " + ex.Message); }
                    ((IProgress<int>)prog).Report(i + 1);
                }
            });

            // Runs after the await, back on the UI thread, once the worker has finished filling
            // outputs.
            foreach (string f in outputs) OutputDirs.Add(Path.GetDirectoryName(f));
            SetBusy(false);
            info.Text = "완료: 성공 " + ok + "개" + (errors.Count > 0 ? ", 실패 " + errors.Count + "개" : "");
            // The error box lists at most 15 failures and adds "..." when there are more. Opening
            // the folder is offered only when every file succeeded and a separate folder was used.
            if (errors.Count > 0)
                MessageBox.Show(this, "일부 파일을 변환하지 못했습니다.\n\n" +
                    string.Join("\n", errors.Take(15)) + (errors.Count > 15 ? "\n..." : ""),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (!o.SameDir && MessageBox.Show(this, ok + "개 파일을 변환했습니다. 저장 폴더를 열까요?", Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                try { Process.Start("explorer.exe", "\"" + o.OutDir + "\""); } catch { }
        }

        /// 파일 하나를 읽어 옵션대로 저장한 다음, 실제로 쓰인 경로를 돌려줌.
        static string ProcessOne(string src, Options o)
        {
            // The using block disposes the loaded image after it has been saved.
            using (var loaded = ImageIO.Load(src))
            {
                Image img = loaded.Image;
                Size target = TargetSize(img.Size, o);
                // With the source format kept, a writable source extension is reused, and anything
                // else falls back to PNG.
                string ext = o.Ext ?? (ImageIO.IsWritable(src) ? ImageIO.Ext(src) : ".png");
                string dir = o.SameDir ? Path.GetDirectoryName(src) : o.OutDir;
                string name = Path.GetFileNameWithoutExtension(src) + o.Suffix;
                string dest = Path.Combine(dir, name + ext);
                // Without overwrite, numbered names are tried until one is free. If
                // photo_small.jpg and photo_small (1).jpg exist, the result is photo_small
                // (2).jpg.
                if (File.Exists(dest) && !o.Overwrite)
                {
                    int n = 1;
                    do { dest = Path.Combine(dir, name + " (" + n + ")" + ext); n++; } while (File.Exists(dest));
                }
                // An unchanged size saves the loaded image directly; otherwise a resized copy is
                // made and disposed after saving, and both pass along loaded.Props.
                if (target == img.Size) ImageIO.Save(img, dest, o.Quality, loaded.Props);
                else using (var resized = ImageIO.Resize(img, target.Width, target.Height, InterpolationMode.HighQualityBicubic))
                    ImageIO.Save(resized, dest, o.Quality, loaded.Props);
                return dest;
            }
        }

        /// <summary>
        /// Computes a single factor applied to both sides, so the aspect ratio is kept. For
        /// 4000×3000 with long side 1920, f=0.48 gives 1920×1440, and 50% gives 2000×1500. Mode 0
        /// leaves f at 1.
        /// </summary>
        static Size TargetSize(Size s, Options o)
        {
            double f = 1;
            switch (o.ResizeMode)
            {
                case 1: f = (double)o.ResizeVal / Math.Max(s.Width, s.Height); break;
                case 2: f = (double)o.ResizeVal / s.Width; break;
                case 3: f = (double)o.ResizeVal / s.Height; break;
                case 4: f = o.ResizeVal / 100.0; break;
            }
            // With no-upscale, 800×600 asked for long side 1920 has f=2.4, which is capped to 1,
            // so the original size is returned.
            if (o.NoUpscale && f > 1) f = 1;
            // A factor within rounding of 1 returns the original Size, so ProcessOne's equality
            // check skips resizing.
            if (Math.Abs(f - 1) < 1e-9) return s;
            // Math.Max keeps each side at least 1 pixel: 10×1 at 10% rounds to 1×0 and becomes
            // 1×1.
            return new Size(Math.Max(1, (int)Math.Round(s.Width * f)), Math.Max(1, (int)Math.Round(s.Height * f)));
        }
    }
}
