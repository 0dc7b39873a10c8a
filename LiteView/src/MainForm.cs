/*
 * Runs the viewer's main window. The menu, toolbar, context menu and key table all call the same
 * command methods, and the form keeps the current image, its path and the folder's file list in
 * step with an ImageCanvas. Images are decoded on worker threads through a path-keyed task cache.
 * ShowIndex adopts a result only if no newer navigation has started, then prefetches the
 * neighbours and evicts everything outside that window. Each edit derives a new LoadedImage and
 * pushes the old one onto a bounded undo list, setting the modified flag that ConfirmDiscard
 * checks before anything replaces the image. A paint handoff writes a file, starts the system
 * paint program and watches that file, merging saved changes back as an undoable edit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace LiteView
{
    /// <summary>
    /// Ownership rule used throughout: a LoadedImage that came from the cache (currentFromCache)
    /// belongs to the cache and is disposed by eviction. Once edited, saved or pasted, the image
    /// belongs to the form and is disposed when it is replaced or dropped from undo.
    /// </summary>
    internal class MainForm : Form
    {
        const string AppName = "Elralia imgview";
        readonly Settings settings;
        readonly ImageCanvas canvas;

        MenuStrip menu;
        ToolStrip tool;
        StatusStrip status;
        /// <summary>
        /// Left to right: the springing message, then selection, position in folder, pixel
        /// dimensions, file size and format, and zoom.
        /// </summary>
        ToolStripStatusLabel stMsg, stSel, stIndex, stDim, stSize, stZoom;
        ToolStripButton btnSelMode;
        ToolStripComboBox cbRatio;
        ToolStripMenuItem miSelMode, miWheelZoom;
        /// <summary>
        /// Each item's Tag holds the format code ("png", "jpg" or "same"), and UpdateQuickFmtChecks
        /// compares it with settings.QuickFormat.
        /// </summary>
        readonly List<ToolStripMenuItem> miQuickFmt = new List<ToolStripMenuItem>();
        /// <summary>
        /// Keys are matched exactly, modifiers included, so Shift+Left (nudge) and Left (previous
        /// image) are separate entries.
        /// </summary>
        readonly Dictionary<Keys, Action> keymap = new Dictionary<Keys, Action>();
        /// <summary>
        /// While this timer runs, a flashed message owns stMsg and UpdateStatus does not overwrite
        /// it; the tick hands the label back.
        /// </summary>
        readonly Timer msgTimer = new Timer();

        /// <summary>
        /// Set while code changes cbRatio itself, so the SelectedIndexChanged handler does not
        /// apply the ratio a second time.
        /// </summary>
        bool ratioUpdating;
        List<string> files = new List<string>();
        /// <summary>
        /// -1 means no position in the folder list, for example after the last file is deleted.
        /// </summary>
        int index = -1;
        string currentPath;
        LoadedImage current;
        /// <summary>
        /// True when current is the same object stored in the cache, so switching images must not
        /// dispose it.
        /// </summary>
        bool currentFromCache;
        bool modified;
        /// <summary>
        /// Lets Undo keep the modified flag on after a save, since undoing past a save leaves the
        /// view different from the file on disk.
        /// </summary>
        bool savedSinceLoad;
        /// <summary>
        /// Oldest first; PushUndo trims it to ten entries, disposing whatever falls off the front.
        /// </summary>
        readonly List<LoadedImage> undo = new List<LoadedImage>();

        /// <summary>
        /// Keys are full paths compared without case, matching Windows file names; values may still
        /// be running decodes.
        /// </summary>
        readonly Dictionary<string, Task<LoadedImage>> cache =
            new Dictionary<string, Task<LoadedImage>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bumped by every ShowIndex call; an awaiting call whose token no longer matches knows a
        /// newer navigation superseded it.
        /// </summary>
        int loadToken;

        bool fullscreen;
        /// <summary>
        /// Window state before entering fullscreen, restored on exit and saved on close instead of
        /// the fullscreen Maximized state.
        /// </summary>
        FormWindowState prevState;

        FileSystemWatcher paintWatcher;
        readonly Timer paintTimer = new Timer();
        string paintFile;
        /// <summary>
        /// One of PaintOriginal, PaintWhole or PaintSelection. StopPaintSession resets it to
        /// PaintOriginal, which ShowLoaded also treats as nothing to stop.
        /// </summary>
        int paintMode;
        /// <summary>
        /// The selection in image pixels that was sent to paint; its size is compared with what
        /// paint saves back.
        /// </summary>
        Rectangle paintRegion;
        /// <summary>
        /// The LoadedImage the paint result must still be merged into; any other current image
        /// means the result is discarded.
        /// </summary>
        LoadedImage paintBase;
        /// <summary>
        /// Last write time already handled, so repeated watcher events for one save load the file
        /// only once.
        /// </summary>
        DateTime paintLastWrite;
        /// <summary>
        /// Counts failed loads of the watched file, such as while paint is still writing it; after
        /// ten the retries stop.
        /// </summary>
        int paintRetries;

        /// <summary>
        /// Parallel to ratioValues by index; the combo box and the ratio menu both use these
        /// positions.
        /// </summary>
        static readonly string[] ratioNames =
            { "자유 비율", "1:1", "4:3", "3:4", "16:9", "9:16", "3:2", "2:3", "현재 이미지 비율" };
        /// <summary>
        /// Width divided by height; 0 means free selection and -1 is replaced in ApplyRatio by the
        /// open image's own ratio.
        /// </summary>
        static readonly float[] ratioValues =
            { 0f, 1f, 4f / 3f, 3f / 4f, 16f / 9f, 9f / 16f, 3f / 2f, 2f / 3f, -1f };

        /// <summary>
        /// Returns the virtual key behind a key message the IME has processed; ProcessCmdKey uses
        /// it to recover letters typed while the IME is active.
        /// </summary>
        [DllImport("imm32.dll")]
        static extern int ImmGetVirtualKey(IntPtr hWnd);

        /// <summary>
        /// Order matters here: settings come first because later steps read them, and the canvas
        /// must exist before the menus are built, since method groups such as canvas.Fit are bound
        /// to it there.
        /// </summary>
        public MainForm(string startPath)
        {
            settings = Settings.Load();
            Text = AppName;
            Font = Ui.Font;
            AllowDrop = true;
            ImeMode = ImeMode.Disable;
            // If the executable's associated icon cannot be read, the form keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Size = new Size(Ui.S(1120), Ui.S(780));
            StartPosition = FormStartPosition.CenterScreen;
            // Saved bounds are used only if they overlap some screen's working area, so a window
            // last placed on a monitor that is gone still opens centred.
            if (!settings.Bounds.IsEmpty &&
                Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(settings.Bounds)))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = settings.Bounds;
            }
            // Maximized is set after Bounds so that restoring from maximized returns to the saved
            // normal bounds.
            if (settings.Maximized) WindowState = FormWindowState.Maximized;

            // Start loading the requested image before any window work; the bits
            // are decoded on a worker thread and adopted when the form is ready.
            if (!string.IsNullOrEmpty(startPath) && File.Exists(startPath))
                GetOrStart(Path.GetFullPath(startPath));

            // The canvas raises view, selection, double-click and wheel events; wheel steps go
            // straight to Navigate with their signed step.
            canvas = new ImageCanvas { Dock = DockStyle.Fill, AllowDrop = true, WheelZoom = settings.WheelZoom };
            canvas.ViewChanged += (s, e) => UpdateStatus();
            canvas.SelectionChanged += (s, e) => UpdateSelStatus();
            canvas.EmptyDoubleClick += (s, e) => ToggleFullscreen();
            canvas.WheelStep += Navigate;
            // Both canvas and form accept drops, because the docked canvas covers most of the
            // client area and would otherwise swallow them.
            canvas.DragEnter += OnDragEnterAny;
            canvas.DragDrop += OnDragDropAny;
            DragEnter += OnDragEnterAny;
            DragDrop += OnDragDropAny;

            canvas.ContextMenuStrip = BuildContextMenu();
            BuildMenu();
            BuildToolbar();
            BuildStatus();
            BuildKeys();

            // WinForms docks the last-added controls first, so status and menu take their edges,
            // the toolbar sits under the menu, and the canvas, added first, fills what remains.
            Controls.Add(canvas);
            Controls.Add(tool);
            Controls.Add(menu);
            Controls.Add(status);
            MainMenuStrip = menu;

            // Ends a flashed message: clears the fullscreen on-screen text and lets UpdateStatus
            // restore the normal path text.
            msgTimer.Tick += (s, e) =>
            {
                msgTimer.Stop();
                if (canvas.Osd != null) { canvas.Osd = null; canvas.Invalidate(); }
                UpdateStatus();
            };

            // A debounce: every watcher event restarts this 700 ms timer, so the file is read only
            // after paint has been quiet for that long.
            paintTimer.Interval = 700;
            paintTimer.Tick += (s, e) => OnPaintFileChanged();

            // The start file is opened once the window is visible, so any dialog has an owner; the
            // decode begun earlier is picked up through the same cache entry.
            Shown += (s, e) =>
            {
                canvas.Focus();
                if (!string.IsNullOrEmpty(startPath)) OpenPath(startPath);
            };
            // Clears stale paint handoff files left over from earlier runs.
            CleanupTemp();
            UpdateAll();
        }

        // ---- UI construction ------------------------------------------------

        ToolStripMenuItem MI(string text, string keys, Action a)
        {
            // The shortcut text is only displayed; the real key handling is the keymap in
            // ProcessCmdKey, so both must be changed together.
            var mi = new ToolStripMenuItem(text);
            if (keys != null) mi.ShortcutKeyDisplayString = keys;
            mi.Click += (s, e) => a();
            return mi;
        }

        /// <summary>
        /// Groups already-built items under one drop-down menu entry.
        /// </summary>
        static ToolStripMenuItem Sub(string text, params ToolStripItem[] items)
        {
            var mi = new ToolStripMenuItem(text);
            mi.DropDownItems.AddRange(items);
            return mi;
        }

        static ToolStripSeparator Sep() { return new ToolStripSeparator(); }

        /// <summary>
        /// Builds the main menu. Every command item calls the same method as its toolbar button and
        /// key entry.
        /// </summary>
        void BuildMenu()
        {
            menu = new MenuStrip();

            // Kept in a field so ToggleSelectMode can keep its check mark in step with the toolbar
            // button.
            miSelMode = MI("선택 모드 (드래그 = 영역 선택)", "S", ToggleSelectMode);
            miWheelZoom = MI("마우스 휠로 확대/축소 (끄면 휠 = 이미지 넘기기)", null, ToggleWheelZoom);
            miWheelZoom.Checked = settings.WheelZoom;

            var ratioMenu = new ToolStripMenuItem("선택 비율");
            // k copies the loop variable because a C# for-loop variable is shared by all the
            // lambdas; without it every item would call SetRatioIndex(9).
            for (var i = 0; i < ratioNames.Length; i++)
            {
                var k = i;
                ratioMenu.DropDownItems.Add(MI(ratioNames[i], null, () => SetRatioIndex(k)));
            }

            // "same" means the open file's own writable format (DefaultSaveExt); the others become
            // "." plus the code in QuickSaveSelection.
            var quickFormats = new[]
            {
                new[] { "png", "PNG" },
                new[] { "jpg", "JPG" },
                new[] { "same", "원본과 같은 형식" }
            };
            foreach (var fmt in quickFormats)
            {
                var code = fmt[0];
                var item = MI(fmt[1], null, () => SetQuickFormat(code));
                item.Tag = code;
                miQuickFmt.Add(item);
            }
            UpdateQuickFmtChecks();

            // The vertical-flip entry passes Rotate180FlipX, which is the same RotateFlipType
            // value as RotateNoneFlipY. End uses files.Count - 1 evaluated at click time, so it
            // follows the current list.
            menu.Items.AddRange(new ToolStripItem[]
            {
                Sub("파일(&F)",
                    MI("열기...", "Ctrl+O", OpenDialog),
                    MI("클립보드 이미지 붙여넣기", "Ctrl+V", PasteClipboard),
                    Sep(),
                    MI("저장 (덮어쓰기)", "Ctrl+S", () => Save(true)),
                    MI("다른 이름으로 저장 / 형식 변환...", "Ctrl+Shift+S", () => SaveAs()),
                    Sep(),
                    MI("일괄 변환 / 크기 변경...", "Ctrl+B", BatchConvert),
                    Sep(),
                    MI("이름 바꾸기...", "F2", Rename),
                    MI("휴지통으로 삭제", "Del", DeleteCurrent),
                    MI("탐색기에서 위치 열기", "Ctrl+Shift+E", ShowInExplorer),
                    MI("이미지 정보", "I", ShowInfo),
                    Sep(),
                    MI("종료", "Alt+F4", Close)),
                Sub("선택(&S)",
                    miSelMode,
                    MI("전체 선택", "Ctrl+A", canvas.SelectAll),
                    MI("선택 해제", "Esc", canvas.ClearSelection),
                    MI("선택 영역 숫자로 지정 / 고정 크기...", "Ctrl+Shift+A", EnterSelection),
                    ratioMenu,
                    Sep(),
                    MI("선택 영역 저장...", "Ctrl+Alt+S", SaveSelectionAs),
                    MI("선택 영역 빠른 저장", "Q", QuickSaveSelection),
                    Sub("빠른 저장 형식", miQuickFmt.ToArray()),
                    MI("복사 (선택 영역 또는 전체)", "Ctrl+C", CopyToClipboard),
                    MI("선택 영역만 남기기 (자르기)", "Ctrl+Shift+X", Crop)),
                Sub("편집(&E)",
                    MI("실행 취소", "Ctrl+Z", Undo),
                    Sep(),
                    MI("오른쪽으로 회전", "R", () => Transform(RotateFlipType.Rotate90FlipNone)),
                    MI("왼쪽으로 회전", "L", () => Transform(RotateFlipType.Rotate270FlipNone)),
                    MI("좌우 뒤집기", "H", () => Transform(RotateFlipType.RotateNoneFlipX)),
                    MI("상하 뒤집기", "V", () => Transform(RotateFlipType.Rotate180FlipX)),
                    Sep(),
                    MI("크기 변경...", "Ctrl+W", ResizeImage),
                    Sep(),
                    MI("그림판으로 편집 (선택 영역만 또는 전체)", "E", EditInPaint)),
                Sub("보기(&V)",
                    MI("창에 맞춤", "0", canvas.Fit),
                    MI("원본 크기 (100%)", "1", canvas.ActualSize),
                    MI("확대", "+", () => canvas.ZoomStep(1)),
                    MI("축소", "-", () => canvas.ZoomStep(-1)),
                    Sep(),
                    MI("전체 화면", "Enter", ToggleFullscreen),
                    Sep(),
                    MI("이전 이미지", "←", () => Navigate(-1)),
                    MI("다음 이미지", "→", () => Navigate(1)),
                    MI("첫 이미지", "Home", () => GoTo(0)),
                    MI("마지막 이미지", "End", () => GoTo(files.Count - 1)),
                    Sep(),
                    miWheelZoom),
                Sub("설정(&O)",
                    MI("JPEG 저장 품질...", null, AskDefaultQuality),
                    Sep(),
                    MI("탐색기 '연결 프로그램' 목록에 등록", null, RegisterOpenWith),
                    MI("등록 해제", null, UnregisterOpenWith),
                    MI("Windows 기본 앱 설정 열기", null, () => Shell("ms-settings:defaultapps")),
                    Sep(),
                    MI("단축키 도움말", "F1", ShowHelp))
            });
        }

        /// <summary>
        /// After any toolbar action, focus goes back to the canvas, which is where keyboard use
        /// continues.
        /// </summary>
        ToolStripButton TB(string text, string tip, Action a)
        {
            var b = new ToolStripButton(text);
            b.ToolTipText = tip;
            b.DisplayStyle = ToolStripItemDisplayStyle.Text;
            b.Click += (s, e) => { a(); canvas.Focus(); };
            return b;
        }

        /// <summary>
        /// Builds the toolbar, including the selection-mode toggle and the ratio combo that share
        /// state with the menu.
        /// </summary>
        void BuildToolbar()
        {
            tool = new ToolStrip();
            tool.GripStyle = ToolStripGripStyle.Hidden;
            tool.Padding = new Padding(Ui.S(4), Ui.S(2), Ui.S(4), Ui.S(2));

            btnSelMode = TB("선택 모드", "드래그로 영역 선택 (S)\n선택 모드가 아니어도 Shift+드래그로 언제든 선택됩니다",
                ToggleSelectMode);

            cbRatio = new ToolStripComboBox();
            cbRatio.DropDownStyle = ComboBoxStyle.DropDownList;
            cbRatio.Items.AddRange(ratioNames);
            // Index 0 is set before the handler is attached, so building the toolbar applies no
            // ratio.
            cbRatio.SelectedIndex = 0;
            cbRatio.AutoSize = false;
            cbRatio.Width = Ui.S(130);
            cbRatio.ToolTipText = "선택 영역 비율";
            cbRatio.SelectedIndexChanged += (s, e) =>
            {
                // Skips changes made by SetRatioIndex or EnterSelection, which apply the ratio
                // themselves or reset it.
                if (ratioUpdating) return;
                ApplyRatio(cbRatio.SelectedIndex);
                // Focus leaves the combo so ProcessCmdKey resumes dispatching letters and arrows
                // to the keymap.
                canvas.Focus();
            };

            tool.Items.AddRange(new ToolStripItem[]
            {
                TB("열기", "열기 (Ctrl+O)", OpenDialog),
                TB("◀", "이전 이미지 (←)", () => Navigate(-1)),
                TB("▶", "다음 이미지 (→)", () => Navigate(1)),
                new ToolStripSeparator(),
                TB("맞춤", "창에 맞춤 (0)", canvas.Fit),
                TB("100%", "원본 크기 (1)", canvas.ActualSize),
                TB("확대", "확대 (+, Ctrl+휠)", () => canvas.ZoomStep(1)),
                TB("축소", "축소 (-, Ctrl+휠)", () => canvas.ZoomStep(-1)),
                new ToolStripSeparator(),
                TB("좌회전", "왼쪽으로 회전 (L)", () => Transform(RotateFlipType.Rotate270FlipNone)),
                TB("우회전", "오른쪽으로 회전 (R)", () => Transform(RotateFlipType.Rotate90FlipNone)),
                new ToolStripSeparator(),
                btnSelMode,
                cbRatio,
                TB("선택 저장", "선택 영역을 다른 이름으로 저장 (Ctrl+Alt+S)", SaveSelectionAs),
                TB("빠른 저장", "선택 영역을 원본 폴더에 자동 이름으로 바로 저장 (Q)", QuickSaveSelection),
                TB("복사", "선택 영역(없으면 전체)을 클립보드로 복사 (Ctrl+C)", CopyToClipboard),
                TB("자르기", "선택 영역만 남기기 (Ctrl+Shift+X)", Crop),
                new ToolStripSeparator(),
                TB("크기 변경", "크기 변경 (Ctrl+W)", ResizeImage),
                TB("다른 이름 저장", "다른 이름으로 저장 / 형식 변환 (Ctrl+Shift+S)", () => SaveAs()),
                TB("그림판 편집", "그림판으로 편집 (E) — 선택 영역이 있으면 그 부분만 보내고, 저장하면 자동으로 합쳐집니다", EditInPaint),
                TB("일괄 변환", "여러 파일 형식 변환 / 크기 변경 (Ctrl+B)", BatchConvert)
            });
        }

        /// <summary>
        /// The message label springs to take all spare width, so the fixed-width parts line up on
        /// the right.
        /// </summary>
        void BuildStatus()
        {
            status = new StatusStrip();
            stMsg = new ToolStripStatusLabel();
            stMsg.Spring = true;
            stMsg.TextAlign = ContentAlignment.MiddleLeft;
            stSel = Part(); stIndex = Part(); stDim = Part(); stSize = Part(); stZoom = Part();
            status.Items.AddRange(new ToolStripItem[] { stMsg, stSel, stIndex, stDim, stSize, stZoom });
        }

        /// <summary>
        /// Creates one fixed status segment with a left divider.
        /// </summary>
        static ToolStripStatusLabel Part()
        {
            return new ToolStripStatusLabel()
            {
                BorderSides = ToolStripStatusLabelBorderSides.Left,
                Padding = new Padding(Ui.S(4), 0, Ui.S(4), 0)
            };
        }

        /// <summary>
        /// Right-click menu on the canvas; the Opening handler changes it to fit whether a
        /// selection exists.
        /// </summary>
        ContextMenuStrip BuildContextMenu()
        {
            var cm = new ContextMenuStrip();
            var selItems = new[]
            {
                MI("선택 영역 저장...", "Ctrl+Alt+S", SaveSelectionAs),
                MI("선택 영역 빠른 저장", "Q", QuickSaveSelection),
                MI("선택 영역만 남기기 (자르기)", "Ctrl+Shift+X", Crop),
                MI("선택 해제", "Esc", canvas.ClearSelection)
            };
            var copy = MI("복사", "Ctrl+C", CopyToClipboard);
            var paint = MI("그림판으로 편집", "E", EditInPaint);
            cm.Items.AddRange(selItems);
            cm.Items.AddRange(new ToolStripItem[]
            {
                copy,
                Sep(),
                paint,
                MI("크기 변경...", "Ctrl+W", ResizeImage),
                MI("오른쪽으로 회전", "R", () => Transform(RotateFlipType.Rotate90FlipNone)),
                MI("왼쪽으로 회전", "L", () => Transform(RotateFlipType.Rotate270FlipNone)),
                Sep(),
                MI("다른 이름으로 저장 / 형식 변환...", "Ctrl+Shift+S", () => SaveAs()),
                MI("일괄 변환...", "Ctrl+B", BatchConvert),
                Sep(),
                MI("창에 맞춤", "0", canvas.Fit),
                MI("원본 크기", "1", canvas.ActualSize),
                MI("전체 화면", "Enter", ToggleFullscreen),
                Sep(),
                MI("이미지 정보", "I", ShowInfo),
                MI("탐색기에서 위치 열기", "Ctrl+Shift+E", ShowInExplorer)
            });
            // Runs each time the menu opens: the selection-only commands are hidden without a
            // selection, and copy and paint say whether they act on the selection or the whole
            // image.
            cm.Opening += (s, e) =>
            {
                var hasSel = canvas.HasSelection;
                foreach (var mi in selItems) mi.Visible = hasSel;
                copy.Text = hasSel ? "선택 영역 복사" : "전체 이미지 복사";
                paint.Text = hasSel ? "선택 영역을 그림판으로 편집" : "그림판으로 편집";
            };
            return cm;
        }

        /// <summary>
        /// A later registration for the same key combination replaces the earlier one.
        /// </summary>
        void K(Keys k, Action a) { keymap[k] = a; }

        /// <summary>
        /// Keys.Next and Keys.Prior are Page Down and Page Up. Plus is registered bare, with Shift
        /// (typed "+" on the main row), on the keypad and with Ctrl.
        /// </summary>
        void BuildKeys()
        {
            K(Keys.Right, () => Navigate(1));
            K(Keys.Left, () => Navigate(-1));
            K(Keys.Down, () => Navigate(1));
            K(Keys.Up, () => Navigate(-1));
            K(Keys.Next, () => Navigate(1));
            K(Keys.Prior, () => Navigate(-1));
            K(Keys.Space, () => Navigate(1));
            K(Keys.Back, () => Navigate(-1));
            K(Keys.Home, () => GoTo(0));
            K(Keys.End, () => GoTo(files.Count - 1));
            Action zin = () => canvas.ZoomStep(1), zout = () => canvas.ZoomStep(-1);
            K(Keys.Oemplus, zin); K(Keys.Oemplus | Keys.Shift, zin); K(Keys.Add, zin); K(Keys.Oemplus | Keys.Control, zin);
            K(Keys.OemMinus, zout); K(Keys.Subtract, zout); K(Keys.OemMinus | Keys.Control, zout);
            K(Keys.D0, canvas.Fit); K(Keys.NumPad0, canvas.Fit); K(Keys.F, canvas.Fit);
            K(Keys.Control | Keys.D0, canvas.Fit);
            K(Keys.D1, canvas.ActualSize); K(Keys.NumPad1, canvas.ActualSize);
            K(Keys.Multiply, canvas.ActualSize); K(Keys.Control | Keys.D1, canvas.ActualSize);
            K(Keys.Enter, ToggleFullscreen);
            K(Keys.F11, ToggleFullscreen);
            K(Keys.Escape, OnEscape);
            K(Keys.Control | Keys.O, OpenDialog);
            K(Keys.Control | Keys.V, PasteClipboard);
            K(Keys.Control | Keys.S, () => Save(true));
            K(Keys.Control | Keys.Shift | Keys.S, () => SaveAs());
            K(Keys.Control | Keys.B, BatchConvert);
            K(Keys.F2, Rename);
            K(Keys.Delete, DeleteCurrent);
            K(Keys.Control | Keys.Shift | Keys.E, ShowInExplorer);
            K(Keys.I, ShowInfo); K(Keys.Control | Keys.I, ShowInfo);
            K(Keys.F1, ShowHelp);
            K(Keys.S, ToggleSelectMode);
            K(Keys.Control | Keys.A, canvas.SelectAll);
            K(Keys.Control | Keys.Shift | Keys.A, EnterSelection);
            K(Keys.Control | Keys.Alt | Keys.S, SaveSelectionAs);
            K(Keys.Q, QuickSaveSelection);
            K(Keys.Control | Keys.C, CopyToClipboard);
            K(Keys.Control | Keys.Shift | Keys.X, Crop);
            K(Keys.Control | Keys.Z, Undo);
            K(Keys.R, () => Transform(RotateFlipType.Rotate90FlipNone));
            K(Keys.L, () => Transform(RotateFlipType.Rotate270FlipNone));
            K(Keys.H, () => Transform(RotateFlipType.RotateNoneFlipX));
            K(Keys.V, () => Transform(RotateFlipType.Rotate180FlipX));
            K(Keys.Control | Keys.W, ResizeImage);
            K(Keys.E, EditInPaint);
            K(Keys.Control | Keys.E, EditInPaint);
            K(Keys.Shift | Keys.Left, () => canvas.Nudge(-1, 0));
            K(Keys.Shift | Keys.Right, () => canvas.Nudge(1, 0));
            K(Keys.Shift | Keys.Up, () => canvas.Nudge(0, -1));
            K(Keys.Shift | Keys.Down, () => canvas.Nudge(0, 1));
            K(Keys.Shift | Keys.Control | Keys.Left, () => canvas.Nudge(-10, 0));
            K(Keys.Shift | Keys.Control | Keys.Right, () => canvas.Nudge(10, 0));
            K(Keys.Shift | Keys.Control | Keys.Up, () => canvas.Nudge(0, -10));
            K(Keys.Shift | Keys.Control | Keys.Down, () => canvas.Nudge(0, 10));
        }

        // Alphabet shortcuts must work regardless of the Korean/English (한/영)
        // IME state. While the IME handles a key, .NET reports it as
        // Keys.ProcessKey; the real virtual key is recovered from the IME.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // While the ratio combo has focus, keys go to its own handling, so arrows change the
            // ratio instead of the image.
            if (cbRatio != null && cbRatio.Focused)
                return base.ProcessCmdKey(ref msg, keyData);

            // For example, pressing R while the IME is in Korean mode arrives as ProcessKey; the
            // recovered virtual key R is combined with any held modifiers before the lookup.
            if ((keyData & Keys.KeyCode) == Keys.ProcessKey)
            {
                var vk = ImmGetVirtualKey(msg.HWnd);
                if (vk > 0) keyData = (Keys)vk | (keyData & Keys.Modifiers);
            }
            Action a;
            // A matched key is consumed; anything else falls through so menu mnemonics and normal
            // control keys still work.
            if (keymap.TryGetValue(keyData, out a)) { a(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---- status ---------------------------------------------------------

        void UpdateAll()
        {
            // Refreshes the title, status segments and selection text together after any change to
            // current, path or modified.
            UpdateTitle();
            UpdateStatus();
            UpdateSelStatus();
        }

        /// <summary>
        /// The leading dot marks unsaved changes; a pasted image with no path is titled as a
        /// clipboard image.
        /// </summary>
        void UpdateTitle()
        {
            if (current == null) { Text = AppName; return; }
            var name = currentPath != null ? Path.GetFileName(currentPath) : "클립보드 이미지";
            Text = (modified ? "● " : "") + name + " - " + AppName;
        }

        /// <summary>
        /// The folder position shows only when files[index] is still the current path, so a pasted
        /// image or a list out of step shows nothing.
        /// </summary>
        void UpdateStatus()
        {
            if (!msgTimer.Enabled)
            {
                stMsg.ForeColor = SystemColors.ControlText;
                stMsg.Text = current != null ? (currentPath ?? "클립보드 이미지 (아직 저장 안 됨)") : "";
            }
            var inFolder = currentPath != null && index >= 0 && index < files.Count &&
                           string.Equals(files[index], currentPath, StringComparison.OrdinalIgnoreCase);
            stIndex.Text = inFolder ? (index + 1) + " / " + files.Count : "";
            if (current != null && current.Image != null)
            {
                stDim.Text = current.Image.Width + " × " + current.Image.Height;
                stSize.Text = (current.FileSize > 0 ? Ui.FileSize(current.FileSize) + " · " : "") + current.FormatName;
                // Zoom is a factor, so 0.456 shows as 46%, with a suffix while the canvas is in
                // fit mode.
                stZoom.Text = (Math.Round(canvas.Zoom * 100)) + "%" + (canvas.IsFit ? " 맞춤" : "");
            }
            else stDim.Text = stSize.Text = stZoom.Text = "";
        }

        /// <summary>
        /// Shows the selection's size and top-left corner in image pixels, or the fixed size when
        /// one is set and nothing is selected.
        /// </summary>
        void UpdateSelStatus()
        {
            if (canvas.HasSelection)
            {
                var r = canvas.Selection;
                stSel.Text = "선택 " + r.Width + " × " + r.Height + "  (" + r.X + ", " + r.Y + ")";
            }
            else
                stSel.Text = canvas.FixedSize.IsEmpty
                    ? ""
                    : "고정 크기 " + canvas.FixedSize.Width + " × " + canvas.FixedSize.Height;
        }

        /// <summary>
        /// Restarting the timer lets a newer message get its full duration. In fullscreen the
        /// status bar is hidden, so the text is also drawn on the canvas.
        /// </summary>
        void Flash(string msg, int ms = 4000)
        {
            stMsg.Text = msg;
            stMsg.ForeColor = Color.FromArgb(0, 102, 204);
            if (fullscreen) { canvas.Osd = msg; canvas.Invalidate(); }
            msgTimer.Stop();
            msgTimer.Interval = ms;
            msgTimer.Start();
        }

        /// <summary>
        /// Modal error box owned by the form.
        /// </summary>
        void Error(string msg)
        {
            MessageBox.Show(this, msg, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Launch failures are ignored; the user simply sees nothing open.
        /// </summary>
        static void Shell(string target)
        {
            try { Process.Start(target); } catch { }
        }

        // ---- opening --------------------------------------------------------

        void OnDragEnterAny(object s, DragEventArgs e)
        {
            // Only file drops are accepted; other data leaves the effect at None.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Only the first dropped path is opened. The open is deferred with BeginInvoke so the drop
        /// handler returns before OpenPath can show a save prompt.
        /// </summary>
        void OnDragDropAny(object s, DragEventArgs e)
        {
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0) return;
            var first = paths[0];
            Activate();
            BeginInvoke(new Action(() => OpenPath(first)));
        }

        /// <summary>
        /// Starts in the current image's folder when there is one.
        /// </summary>
        void OpenDialog()
        {
            using (var d = new OpenFileDialog())
            {
                d.Title = "이미지 열기";
                d.Filter = ImageIO.OpenFilter;
                if (currentPath != null) d.InitialDirectory = Path.GetDirectoryName(currentPath);
                if (d.ShowDialog(this) == DialogResult.OK) OpenPath(d.FileName);
            }
        }

        /// <summary>
        /// A folder opens its first image. A file is located within its folder's listing; if the
        /// listing does not include it, it is put in front at index 0 so it can still be shown and
        /// navigated from.
        /// </summary>
        void OpenPath(string p)
        {
            if (!ConfirmDiscard()) return;
            try
            {
                if (Directory.Exists(p))
                {
                    var list = ImageIO.ListFolder(p);
                    if (list.Count == 0) { Flash("폴더에 이미지가 없습니다."); return; }
                    files = list;
                    ShowIndex(0, 1);
                }
                else if (File.Exists(p))
                {
                    var full = Path.GetFullPath(p);
                    var list = ImageIO.ListFolder(Path.GetDirectoryName(full));
                    var i = list.FindIndex(x => string.Equals(x, full, StringComparison.OrdinalIgnoreCase));
                    if (i < 0) { list.Insert(0, full); i = 0; }
                    files = list;
                    ShowIndex(i, 1);
                }
                else Flash("파일을 찾을 수 없습니다: " + p);
            }
            catch (Exception e) { Error(e.Message); }
        }

        /// <summary>
        /// Example: with 5 files at index 4, Navigate(1) gives 5, which is past the end, so only a
        /// message appears.
        /// </summary>
        void Navigate(int d)
        {
            if (files.Count == 0) return;
            var i = (index < 0 ? 0 : index) + d;
            if (i < 0) { Flash("첫 번째 이미지입니다."); return; }   // no wrap: a burst of
            if (i >= files.Count) { Flash("마지막 이미지입니다."); return; } // events must not flip
            ShowIndex(i, d);                                         // back to the first image
        }

        /// <summary>
        /// Jumps to any valid index other than the current one; the direction only decides which
        /// neighbour Prefetch starts first.
        /// </summary>
        void GoTo(int i)
        {
            if (i >= 0 && i < files.Count && i != index)
                ShowIndex(i, i >= index ? 1 : -1);
        }

        /// <summary>
        /// async void: the first part runs at once, and the rest resumes on the UI thread after the
        /// decode, by which time the user may have moved on. Exceptions from the await are
        /// swallowed; the task's status decides what happens next.
        /// </summary>
        async void ShowIndex(int i, int dir)
        {
            // A Save As from the save prompt re-lists the folder, possibly another one: the target
            // is found again in the new list, and when it is not there the saved image stays.
            var target = files[i];
            if (!ConfirmDiscard()) return;
            i = files.IndexOf(target);
            if (i < 0) return;
            index = i;
            var path = files[i];
            var token = ++loadToken;
            var task = GetOrStart(path);
            // The loading text appears only when the decode is still running and no flashed
            // message is showing.
            if (!task.IsCompleted && !msgTimer.Enabled)
                stMsg.Text = "불러오는 중... " + Path.GetFileName(path);
            try { await task; } catch { }
            if (token != loadToken) return; // navigated away while decoding; keep it cached

            LoadedImage li = null;
            string err = null;
            if (task.Status == TaskStatus.RanToCompletion) li = task.Result;
            else
            {
                // A faulted or cancelled decode is dropped and tried once more on the UI thread. A
                // success replaces the cache entry; a failure leaves li null, so the canvas is
                // cleared and the error is flashed.
                cache.Remove(path);
                try { li = ImageIO.Load(path); cache[path] = Task.FromResult(li); }
                catch (Exception e) { err = e.Message; }
            }
            // Any image reaching here has just been stored in the cache, so a non-null li is
            // always cache-owned.
            ShowLoaded(li, path, li != null);
            if (err != null) Flash("열 수 없는 이미지: " + Path.GetFileName(path) + " — " + err, 6000);
            // Prefetch and Evict run after the image is shown, so eviction keeps the new
            // position's neighbours.
            Prefetch(dir);
            Evict();
        }

        /// <summary>
        /// Switches the view to li, resetting edit state. An original-file paint session is kept
        /// because it watches the file on disk, not the image in memory.
        /// </summary>
        void ShowLoaded(LoadedImage li, string path, bool fromCache)
        {
            if (paintMode != PaintOriginal) StopPaintSession();
            var oldCurrent = current;
            var oldFromCache = currentFromCache;
            var oldUndo = new List<LoadedImage>(undo);
            undo.Clear(); // cached entries may not be disposed and a stale restore
                          // would hide edits already saved to disk
            current = li;
            currentFromCache = fromCache;
            currentPath = path;
            modified = false;
            savedSinceLoad = false;
            if (li != null)
                canvas.SetImage(li.Image, li.Animated, li.HasAlpha, false);
            else
                canvas.SetImage(null, false, false, false);
            // Undo entries are form-owned, since PushUndo detached them, so all are disposed
            // except li itself.
            foreach (var u in oldUndo)
                if (!ReferenceEquals(u, li)) u.Dispose();
            // The old image is disposed only if the form owned it; a cache-owned one is left for
            // Evict.
            if (oldCurrent != null && !ReferenceEquals(oldCurrent, li) && !oldFromCache)
                oldCurrent.Dispose();
            UpdateAll();
        }

        /// <summary>
        /// Makes sure each path has a single decode, so the start-up load, prefetches and ShowIndex
        /// share one task. A faulted task stays here until ShowIndex removes it.
        /// </summary>
        Task<LoadedImage> GetOrStart(string path)
        {
            Task<LoadedImage> t;
            if (cache.TryGetValue(path, out t)) return t;
            t = Task.Run(() => ImageIO.Load(path));
            cache[path] = t;
            return t;
        }

        /// <summary>
        /// Warms the next image in the direction of travel first, then the one behind. Example: at
        /// index 3 going back, 2 and then 4.
        /// </summary>
        void Prefetch(int dir)
        {
            var step = dir < 0 ? -1 : 1;
            var next = index + step;
            var prev = index - step;
            if (next >= 0 && next < files.Count) GetOrStart(files[next]);
            if (prev >= 0 && prev < files.Count) GetOrStart(files[prev]);
        }

        /// <summary>
        /// Keeps only the current index and its two neighbours, plus the current path; at index 5
        /// the entries for 4, 5 and 6 survive. Everything else is removed and disposed once
        /// finished.
        /// </summary>
        void Evict()
        {
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = index - 1; i <= index + 1; i++)
                if (i >= 0 && i < files.Count) keep.Add(files[i]);
            if (currentPath != null) keep.Add(currentPath);
            foreach (var k in cache.Keys.ToList())
                if (!keep.Contains(k)) { DisposeWhenDone(cache[k]); cache.Remove(k); }
        }

        // Evicted cache entries may still be the current image.
        void DisposeWhenDone(Task<LoadedImage> t)
        {
            // current is captured now, when the entry is evicted; the continuation runs on the
            // thread pool after the decode finishes and spares only that object.
            var cur = current;
            t.ContinueWith(x =>
            {
                if (x.Status == TaskStatus.RanToCompletion && x.Result != null && !ReferenceEquals(x.Result, cur))
                    x.Result.Dispose();
            });
        }

        /// <summary>
        /// Called before the current image is edited or saved: the cache entry is dropped and the
        /// form takes over disposing the object, so navigating back decodes the file again.
        /// </summary>
        void DetachFromCache()
        {
            if (currentFromCache)
            {
                if (currentPath != null) cache.Remove(currentPath);
                currentFromCache = false;
            }
        }

        /// <summary>
        /// Re-lists the current image's folder after a file appears or changes name there, putting
        /// the current path first if the listing leaves it out.
        /// </summary>
        void RefreshFileList()
        {
            if (currentPath == null) return;
            files = ImageIO.ListFolder(Path.GetDirectoryName(currentPath));
            index = files.FindIndex(x => string.Equals(x, currentPath, StringComparison.OrdinalIgnoreCase));
            if (index < 0) { files.Insert(0, currentPath); index = 0; }
            UpdateStatus();
        }

        /// <summary>
        /// Yes saves without the overwrite question, and a cancelled Save As keeps the image. No
        /// clears modified, so the second check that OpenPath and then ShowIndex make does not ask
        /// again.
        /// </summary>
        bool ConfirmDiscard()
        {
            if (!modified || current == null) return true;
            var r = MessageBox.Show(this, "변경된 내용이 있습니다. 저장할까요?", AppName,
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return false;
            if (r == DialogResult.Yes) return Save(false);
            modified = false;
            return true;
        }

        // ---- clipboard ------------------------------------------------------

        void PasteClipboard()
        {
            // A copied file is opened like a drop. Otherwise the clipboard bitmap becomes an
            // unsaved, pathless image marked modified, which goes through Save As when saved.
            try
            {
                if (Clipboard.ContainsFileDropList())
                {
                    var drop = Clipboard.GetFileDropList();
                    if (drop.Count > 0) { OpenPath(drop[0]); return; }
                }
                using (var img = GetClipboardImage())
                {
                    if (img == null) { Flash("클립보드에 이미지가 없습니다."); return; }
                    if (!ConfirmDiscard()) return;
                    var li = new LoadedImage();
                    li.HasAlpha = Image.IsAlphaPixelFormat(img.PixelFormat);
                    li.Image = ImageIO.ToPArgb(img);
                    li.FormatName = "클립보드";
                    ShowLoaded(li, null, false);
                    // Set after ShowLoaded, which always resets modified to false.
                    modified = true;
                    UpdateAll();
                    Flash("클립보드 이미지를 붙여넣었습니다. Ctrl+Shift+S로 저장할 수 있습니다.");
                }
            }
            catch (Exception e) { Error("붙여넣기 실패: " + e.Message); }
        }

        /// <summary>
        /// The "PNG" clipboard format is tried first because it can carry transparency. Failing
        /// that, the plain clipboard image is used.
        /// </summary>
        static Image GetClipboardImage()
        {
            var obj = Clipboard.GetDataObject();
            if (obj == null) return null;
            if (obj.GetDataPresent("PNG"))
            {
                var ms = obj.GetData("PNG") as MemoryStream;
                if (ms != null)
                {
                    try
                    {
                        // Image.FromStream needs its stream for the image's whole life, so the
                        // decoded image is copied into an independent Bitmap.
                        using (var src = Image.FromStream(ms))
                            return new Bitmap(src);
                    }
                    catch { }
                }
            }
            return Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
        }

        // ---- edit operations ------------------------------------------------

        bool HasImage()
        {
            // Guard for commands that need pixels; it tells the user when nothing is open.
            if (current != null && current.Image != null) return true;
            Flash("열린 이미지가 없습니다.");
            return false;
        }

        /// <summary>
        /// Detaches first so the entry pushed is form-owned and can be disposed when the list goes
        /// over ten; the eleventh push disposes the oldest.
        /// </summary>
        void PushUndo()
        {
            DetachFromCache();
            undo.Add(current);
            while (undo.Count > 10) { undo[0].Dispose(); undo.RemoveAt(0); }
        }

        /// <summary>
        /// op works on the current bitmap. If it throws, the error is shown and nothing changes. On
        /// success the old image goes to undo and a derived LoadedImage wraps the result. Edited
        /// images are always passed to the canvas as not animated.
        /// </summary>
        void ApplyEdit(Func<Image, Bitmap> op, bool keepView, string done)
        {
            if (!HasImage()) return;
            Bitmap result;
            try
            {
                Cursor = Cursors.WaitCursor;
                result = op(current.Image);
            }
            catch (Exception e) { Error("작업하지 못했습니다: " + e.Message); return; }
            finally { Cursor = Cursors.Default; }

            var old = current;
            PushUndo();
            current = old.Derive(result);
            modified = true;
            canvas.SetImage(result, false, current.HasAlpha, keepView);
            UpdateAll();
            if (done != null) Flash(done);
        }

        /// <summary>
        /// Swaps back the last pushed image and disposes the one being undone, which is form-owned.
        /// The view is kept when the size did not change. Example: edit, save, undo leaves modified
        /// true because the file holds the edited version.
        /// </summary>
        void Undo()
        {
            if (undo.Count == 0) { Flash("되돌릴 작업이 없습니다."); return; }
            var prev = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            var old = current;
            current = prev;
            var sameSize = old.Image.Width == prev.Image.Width && old.Image.Height == prev.Image.Height;
            canvas.SetImage(prev.Image, prev.Animated, prev.HasAlpha, sameSize);
            old.Dispose();
            modified = undo.Count > 0 || savedSinceLoad;
            UpdateAll();
            Flash("실행 취소했습니다.");
        }

        /// <summary>
        /// The view is reset because a quarter turn swaps width and height.
        /// </summary>
        void Transform(RotateFlipType t)
        {
            ApplyEdit(img => ImageIO.RotateFlip(img, t), false, null);
        }

        /// <summary>
        /// Returns Rectangle.Empty as a "stop here" signal after telling the user what is missing.
        /// </summary>
        Rectangle RequireSelection()
        {
            if (!HasImage()) return Rectangle.Empty;
            if (!canvas.HasSelection)
            {
                Flash("먼저 영역을 선택하세요 — Shift+드래그, 또는 S키로 선택 모드를 켜고 드래그");
                return Rectangle.Empty;
            }
            return canvas.Selection;
        }

        /// <summary>
        /// The rectangle is captured by the lambda, so the crop uses the selection as it was when
        /// the command ran.
        /// </summary>
        void Crop()
        {
            var r = RequireSelection();
            if (r.IsEmpty) return;
            ApplyEdit(img => ImageIO.Crop(img, r), false,
                "선택 영역만 남겼습니다 (" + r.Width + " × " + r.Height + "). Ctrl+Z로 되돌릴 수 있습니다.");
        }

        /// <summary>
        /// Mode and size come from ResizeDialog. An unchanged size returns early, so it leaves no
        /// undo entry and no modified flag.
        /// </summary>
        void ResizeImage()
        {
            if (!HasImage()) return;
            using (var d = new ResizeDialog(current.Image.Size))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var size = d.ResultSize;
                var mode = d.Mode;
                if (size == current.Image.Size) return;
                ApplyEdit(img => ImageIO.Resize(img, size.Width, size.Height, mode), false,
                    "크기를 바꿨습니다: " + size.Width + " × " + size.Height);
            }
        }

        // ---- selection ------------------------------------------------------

        void ToggleSelectMode()
        {
            // Keeps the canvas mode, toolbar button and menu check in step, and updates the cursor
            // at once.
            canvas.SelectMode = !canvas.SelectMode;
            btnSelMode.Checked = miSelMode.Checked = canvas.SelectMode;
            canvas.RefreshCursor();
            Flash(canvas.SelectMode
                ? "선택 모드: 드래그해서 영역을 지정하세요. (S 또는 Esc로 끄기)"
                : "보기 모드: 드래그하면 이미지가 움직입니다.");
        }

        /// <summary>
        /// Used by the ratio menu: it moves the combo under the guard flag, then applies the ratio
        /// exactly once.
        /// </summary>
        void SetRatioIndex(int i)
        {
            ratioUpdating = true;
            cbRatio.SelectedIndex = i;
            ratioUpdating = false;
            ApplyRatio(i);
        }

        /// <summary>
        /// Float division is needed: a 1920 × 1080 image gives 1.777, whereas int division would
        /// give 1. With no image open, -1 becomes 0, a free ratio.
        /// </summary>
        void ApplyRatio(int i)
        {
            var r = ratioValues[i];
            if (r < 0) r = current != null ? (float)current.Image.Width / current.Image.Height : 0;
            canvas.SetRatio(r);
            UpdateSelStatus();
        }

        /// <summary>
        /// Starts from the current selection or the whole image. A numeric entry resets the ratio
        /// to free. A fixed size also turns on select mode so it can be placed by dragging.
        /// </summary>
        void EnterSelection()
        {
            if (!HasImage()) return;
            var initial = canvas.HasSelection
                ? canvas.Selection
                : new Rectangle(0, 0, current.Image.Width, current.Image.Height);
            using (var d = new SelectionInputDialog(initial, current.Image.Size, !canvas.FixedSize.IsEmpty))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                ratioUpdating = true;
                cbRatio.SelectedIndex = 0;
                ratioUpdating = false;
                var r = d.Result;
                canvas.SetFixedSize(d.Fixed ? r.Size : Size.Empty);
                canvas.SetSelection(r);
                if (d.Fixed && !canvas.SelectMode) ToggleSelectMode();
                UpdateSelStatus();
            }
        }

        /// <summary>
        /// Each press undoes one layer, in order: fullscreen, then selection, then fixed size, then
        /// select mode.
        /// </summary>
        void OnEscape()
        {
            if (fullscreen) { ToggleFullscreen(); return; }
            if (canvas.HasSelection) { canvas.ClearSelection(); return; }
            if (!canvas.FixedSize.IsEmpty) { canvas.SetFixedSize(Size.Empty); UpdateSelStatus(); return; }
            if (canvas.SelectMode) ToggleSelectMode();
        }

        // ---- saving ---------------------------------------------------------

        string DefaultSaveExt()
        {
            // Keeps the open file's format when the saver can write it; anything else, and pasted
            // images, default to PNG.
            if (currentPath != null && ImageIO.IsWritable(currentPath)) return ImageIO.Ext(currentPath);
            return ".png";
        }

        /// <summary>
        /// Pasted images get a generic name, which is also the prefix for crop file names.
        /// </summary>
        string BaseName()
        {
            return currentPath != null ? Path.GetFileNameWithoutExtension(currentPath) : "이미지";
        }

        /// <summary>
        /// Pasted images save into the user's Pictures folder by default.
        /// </summary>
        string BaseDir()
        {
            return currentPath != null
                ? Path.GetDirectoryName(currentPath)
                : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        }

        /// <summary>
        /// If the chosen name ends in an extension the saver cannot write, the selected filter's
        /// extension is appended, so "a.xyz" with the PNG filter becomes "a.xyz.png". Returns null
        /// on cancel.
        /// </summary>
        string AskSavePath(string title, string name, string ext)
        {
            using (var d = new SaveFileDialog())
            {
                d.Title = title;
                d.Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg;*.jpeg|BMP (*.bmp)|*.bmp|GIF (*.gif)|*.gif|TIFF (*.tif)|*.tif;*.tiff";
                d.FilterIndex = ImageIO.FilterIndexForExt(ext);
                d.InitialDirectory = BaseDir();
                d.FileName = name;
                d.AddExtension = true;
                d.DefaultExt = ext.TrimStart('.');
                d.OverwritePrompt = true;
                if (d.ShowDialog(this) != DialogResult.OK) return null;
                var path = d.FileName;
                if (!ImageIO.IsWritable(path)) path += ImageIO.ExtForFilterIndex(d.FilterIndex);
                return path;
            }
        }

        /// <summary>
        /// Only JPEG targets ask; the choice is stored as the new default. Returning false aborts
        /// the save.
        /// </summary>
        bool AskQuality(string path, out int q)
        {
            q = settings.JpegQuality;
            if (!ImageIO.IsJpeg(path)) return true;
            using (var d = new QualityDialog(q))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return false;
                q = d.Quality;
                settings.JpegQuality = q;
                settings.Save();
                return true;
            }
        }

        /// <summary>
        /// Changes the default JPEG quality used by overwrite saves and quick saves.
        /// </summary>
        void AskDefaultQuality()
        {
            using (var d = new QualityDialog(settings.JpegQuality))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                settings.JpegQuality = d.Quality;
                settings.Save();
                Flash("JPEG 품질: " + d.Quality);
            }
        }

        /// <summary>
        /// Shows a wait cursor during the write; any failure is reported with the path and turns
        /// into false.
        /// </summary>
        bool WriteImage(Image img, string path, int quality, PropertyItem[] props)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                ImageIO.Save(img, path, quality, props);
                return true;
            }
            catch (Exception e)
            {
                Error("저장하지 못했습니다.\n" + path + "\n\n" + e.Message);
                return false;
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Refreshes the stored file size from disk; if that read fails, the old size stays.
        /// </summary>
        void AfterSaved(string path)
        {
            modified = false;
            savedSinceLoad = true;
            try { current.FileSize = new FileInfo(path).Length; } catch { }
            UpdateAll();
        }

        /// <summary>
        /// With no path, or a format the saver cannot write, this becomes Save As. confirm is false
        /// when ConfirmDiscard already asked the user. After writing, the cache entry is dropped so
        /// the next visit decodes the new file.
        /// </summary>
        bool Save(bool confirm)
        {
            if (!HasImage()) return false;
            if (currentPath == null || !ImageIO.IsWritable(currentPath))
                return SaveAs();
            if (confirm)
            {
                var r = MessageBox.Show(this, "원본 파일을 덮어쓸까요?\n\n" + currentPath, "저장",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes) return false;
            }
            if (!WriteImage(current.Image, currentPath, settings.JpegQuality, current.Props)) return false;
            DetachFromCache();
            AfterSaved(currentPath);
            Flash("저장했습니다: " + Path.GetFileName(currentPath));
            return true;
        }

        /// <summary>
        /// The current image now stands for the new file: its path changes and the folder list is
        /// rebuilt around it, which may be a different folder.
        /// </summary>
        bool SaveAs()
        {
            if (!HasImage()) return false;
            var path = AskSavePath("다른 이름으로 저장 / 형식 변환", BaseName(), DefaultSaveExt());
            if (path == null) return false;
            int q;
            if (!AskQuality(path, out q)) return false;
            if (!WriteImage(current.Image, path, q, current.Props)) return false;
            DetachFromCache();
            currentPath = Path.GetFullPath(path);
            RefreshFileList();
            AfterSaved(currentPath);
            Flash("저장했습니다: " + Path.GetFileName(path));
            return true;
        }

        /// <summary>
        /// Re-lists only when the new file landed in the current image's folder, so it appears in
        /// navigation.
        /// </summary>
        void AfterExtraFileSaved(string p)
        {
            if (currentPath != null &&
                string.Equals(Path.GetDirectoryName(Path.GetFullPath(p)),
                              Path.GetDirectoryName(currentPath), StringComparison.OrdinalIgnoreCase))
                RefreshFileList();
        }

        /// <summary>
        /// Writes only the cropped region to a new file; the open image, its path and modified
        /// state stay as they were.
        /// </summary>
        void SaveSelectionAs()
        {
            var r = RequireSelection();
            if (r.IsEmpty) return;
            var path = AskSavePath("선택 영역 저장 (" + r.Width + " × " + r.Height + ")", BaseName() + "_crop", DefaultSaveExt());
            if (path == null) return;
            int q;
            if (!AskQuality(path, out q)) return;
            using (var sub = ImageIO.Crop(current.Image, r))
                if (!WriteImage(sub, path, q, current.Props)) return;
            AfterExtraFileSaved(path);
            Flash("선택 영역(" + r.Width + " × " + r.Height + ")을 저장했습니다: " + Path.GetFileName(path), 6000);
        }

        /// <summary>
        /// Picks the first free numbered name in the image's folder: if photo_crop001.png exists,
        /// photo_crop002.png is written. The default JPEG quality is used without asking.
        /// </summary>
        void QuickSaveSelection()
        {
            var r = RequireSelection();
            if (r.IsEmpty) return;
            var ext = settings.QuickFormat == "same" ? DefaultSaveExt() : "." + settings.QuickFormat;
            var dir = BaseDir();
            string path;
            var n = 1;
            do { path = Path.Combine(dir, BaseName() + "_crop" + n.ToString("000") + ext); n++; }
            while (File.Exists(path));
            using (var sub = ImageIO.Crop(current.Image, r))
                if (!WriteImage(sub, path, settings.JpegQuality, current.Props)) return;
            AfterExtraFileSaved(path);
            Flash("빠른 저장: " + Path.GetFileName(path) + "  (" + r.Width + " × " + r.Height + ")", 6000);
        }

        /// <summary>
        /// Persists the choice immediately and moves the check mark.
        /// </summary>
        void SetQuickFormat(string code)
        {
            settings.QuickFormat = code;
            settings.Save();
            UpdateQuickFmtChecks();
        }

        void UpdateQuickFmtChecks()
        {
            foreach (var mi in miQuickFmt) mi.Checked = (string)mi.Tag == settings.QuickFormat;
        }

        /// <summary>
        /// Places two forms on the clipboard: a bitmap from ImageIO.Flatten for plain image
        /// formats, and a PNG stream that keeps transparency. copy = true asks Windows to keep the
        /// data after the program exits, before the usings dispose the local objects.
        /// </summary>
        void CopyToClipboard()
        {
            if (!HasImage()) return;
            var hasSel = canvas.HasSelection;
            try
            {
                using (var src = hasSel
                    ? ImageIO.Crop(current.Image, canvas.Selection)
                    : ImageIO.ToPArgb(current.Image))
                using (var flat = ImageIO.Flatten(src))
                using (var png = new MemoryStream())
                {
                    src.Save(png, ImageFormat.Png);
                    var data = new DataObject();
                    // Mono's clipboard keeps the objects themselves, so it gets copies that the
                    // usings leave alone.
                    data.SetData(DataFormats.Bitmap, true, new Bitmap(flat));
                    data.SetData("PNG", false, new MemoryStream(png.ToArray()));
                    Clipboard.SetDataObject(data, true);
                    Flash((hasSel ? "선택 영역" : "전체 이미지") + "을 복사했습니다 (" + src.Width + " × " + src.Height + ")");
                }
            }
            catch (Exception e) { Error("복사하지 못했습니다: " + e.Message); }
        }

        /// <summary>
        /// Rebuilds the file list only if the dialog reports writing into the folder being viewed.
        /// </summary>
        void BatchConvert()
        {
            var dir = currentPath != null ? Path.GetDirectoryName(currentPath) : null;
            using (var d = new BatchDialog(dir, null, settings))
            {
                d.ShowDialog(this);
                if (dir != null && d.OutputDirs.Contains(dir)) RefreshFileList();
            }
        }

        // ---- paint handoff --------------------------------------------------

        const int PaintOriginal = 0, PaintWhole = 1, PaintSelection = 2;

        /// <summary>
        /// Three cases. A selection is cropped to a temporary PNG. An unmodified original that
        /// paint can open is edited in place. Anything else, including edited or pasted images,
        /// goes out whole as a temporary PNG. Temporary files use quality 100 and no metadata.
        /// </summary>
        void EditInPaint()
        {
            if (!HasImage()) return;
            int mode;
            Rectangle region = Rectangle.Empty;
            string target;
            try
            {
                if (canvas.HasSelection)
                {
                    mode = PaintSelection;
                    region = canvas.Selection;
                    target = NewTempPath();
                    using (var sub = ImageIO.Crop(current.Image, region))
                        ImageIO.Save(sub, target, 100, null);
                }
                else if (currentPath != null && !modified && ImageIO.PaintCanOpen(currentPath))
                {
                    mode = PaintOriginal;
                    target = currentPath;
                }
                else
                {
                    mode = PaintWhole;
                    target = NewTempPath();
                    ImageIO.Save(current.Image, target, 100, null);
                }
            }
            catch (Exception e) { Error("그림판으로 보낼 파일을 만들지 못했습니다: " + e.Message); return; }

            // The session starts before paint launches so the first save is not missed; if the
            // launch fails, the session is torn down again.
            StartPaintSession(target, mode, region);
            try
            {
                // The path is quoted so folders with spaces reach paint as one argument.
                Process.Start(new ProcessStartInfo("mspaint.exe", "\"" + target + "\"") { UseShellExecute = true });
            }
            catch (Exception e)
            {
                StopPaintSession();
                Error("그림판을 실행할 수 없습니다: " + e.Message);
                return;
            }
            Flash(mode != PaintSelection
                ? "그림판에서 고친 뒤 저장(Ctrl+S)하면 " + (mode == PaintOriginal ? "여기에 자동으로 다시 불러옵니다." : "이 이미지에 반영됩니다. (원본 파일은 Ctrl+S로 따로 저장)")
                : "선택 영역을 그림판으로 보냈습니다. 고친 뒤 저장(Ctrl+S)하면 원래 자리에 자동으로 합쳐집니다.",
                10000);
        }

        /// <summary>
        /// Per-user temp subfolder named after the program, holding only handoff files.
        /// </summary>
        static string TempDir
        {
            get { return Path.Combine(Path.GetTempPath(), AppName); }
        }

        /// <summary>
        /// Creates the folder on demand and names the file after the current time down to
        /// milliseconds.
        /// </summary>
        static string NewTempPath()
        {
            Directory.CreateDirectory(TempDir);
            return Path.Combine(TempDir, "편집_" + DateTime.Now.ToString("HHmmss_fff") + ".png");
        }

        /// <summary>
        /// Deletes handoff files older than two days. Errors, such as a file still open in paint,
        /// are ignored.
        /// </summary>
        static void CleanupTemp()
        {
            try
            {
                if (!Directory.Exists(TempDir)) return;
                foreach (var f in Directory.GetFiles(TempDir))
                    if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-2)) File.Delete(f);
            }
            catch { }
        }

        /// <summary>
        /// Only one file is watched at a time, so any earlier session is stopped. The current write
        /// time is the baseline, so the file this program just wrote does not count as an edit.
        /// SynchronizingObject delivers watcher events on the UI thread.
        /// </summary>
        void StartPaintSession(string file, int mode, Rectangle region)
        {
            StopPaintSession();
            paintFile = file;
            paintMode = mode;
            paintRegion = region;
            paintBase = current;
            paintRetries = 0;
            try { paintLastWrite = File.GetLastWriteTimeUtc(file); } catch { }
            paintWatcher = new FileSystemWatcher(Path.GetDirectoryName(file), Path.GetFileName(file));
            paintWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            paintWatcher.SynchronizingObject = this;
            paintWatcher.Changed += OnPaintFsEvent;
            paintWatcher.Created += OnPaintFsEvent;
            paintWatcher.Renamed += OnPaintFsEvent;
            paintWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// All three event kinds just restart the debounce timer; replacing the file by rename
        /// counts as a save too.
        /// </summary>
        void OnPaintFsEvent(object s, FileSystemEventArgs e) { paintTimer.Stop(); paintTimer.Start(); }

        /// <summary>
        /// Stops the watcher and any pending reload, and forgets the base image so a late timer
        /// tick finds no file and returns.
        /// </summary>
        void StopPaintSession()
        {
            if (paintWatcher != null)
            {
                paintWatcher.EnableRaisingEvents = false;
                paintWatcher.Dispose();
                paintWatcher = null;
            }
            paintTimer.Stop();
            paintFile = null;
            paintMode = PaintOriginal;
            paintBase = null;
        }

        /// <summary>
        /// Runs after the debounce. It skips events with an unchanged write time. If the file
        /// cannot be read yet, it retries on the timer up to ten times, roughly seven seconds.
        /// </summary>
        void OnPaintFileChanged()
        {
            paintTimer.Stop();
            var file = paintFile;
            if (file == null || !File.Exists(file)) return;
            DateTime lw;
            try { lw = File.GetLastWriteTimeUtc(file); }
            catch { return; }
            if (lw == paintLastWrite) return; // unchanged since the last load
            LoadedImage loaded;
            try { loaded = ImageIO.Load(file); }
            catch
            {
                if (++paintRetries < 10) paintTimer.Start();
                return;
            }
            paintRetries = 0;
            paintLastWrite = lw;

            // Original-file mode: if the file is open and unedited, the new decode replaces it and
            // becomes the cache entry, and undo is cleared because the file is now the baseline.
            // If the viewer holds unsaved edits, those win. If another image is showing, only the
            // stale cache entry is dropped.
            if (paintMode == PaintOriginal)
            {
                var viewing = current != null && string.Equals(currentPath, file, StringComparison.OrdinalIgnoreCase);
                if (viewing && !modified)
                {
                    var oldCurrent = current;
                    var oldUndo = new List<LoadedImage>(undo);
                    undo.Clear();
                    cache.Remove(file);
                    current = loaded;
                    currentFromCache = true;
                    cache[file] = Task.FromResult(loaded);
                    savedSinceLoad = false;
                    canvas.SetImage(loaded.Image, loaded.Animated, loaded.HasAlpha, true);
                    oldCurrent.Dispose();
                    foreach (var u in oldUndo) u.Dispose();
                    UpdateAll();
                    Flash("그림판에서 저장한 내용을 다시 불러왔습니다.");
                }
                else
                {
                    Task<LoadedImage> stale;
                    if (!viewing && cache.TryGetValue(file, out stale))
                    {
                        cache.Remove(file);
                        DisposeWhenDone(stale);
                    }
                    loaded.Dispose();
                    if (viewing) Flash("뷰어에서 수정 중이라 그림판에서 저장한 내용을 다시 불러오지 않았습니다.", 6000);
                }
                return;
            }

            // Any edit or navigation after the handoff replaces current, so a selection from an
            // older image is never pasted into a different one.
            if (current == null || !ReferenceEquals(current, paintBase))
            {
                loaded.Dispose();
                Flash("이미지가 바뀌어서 그림판 편집 내용을 반영하지 않았습니다.", 6000);
                return;
            }

            Bitmap result = null;
            try
            {
                // Only meaningful for selection mode; a paint result the same size as the region
                // is pasted back at its top-left corner.
                var sameSize = loaded.Image.Width == paintRegion.Width && loaded.Image.Height == paintRegion.Height;
                if (paintMode == PaintWhole)
                {
                    result = ImageIO.ToPArgb(loaded.Image);
                }
                else if (sameSize)
                {
                    result = ImageIO.Paste(current.Image, loaded.Image, paintRegion.Location);
                }
                else
                {
                    // Yes pastes at the original top-left and records the new size, so later saves
                    // of the same file match it. No switches the session to whole-image mode.
                    // Cancel leaves result null; that save is not offered again because its write
                    // time is already recorded.
                    var r = MessageBox.Show(this,
                        "그림판에서 선택 영역의 크기가 바뀌었습니다 (" + paintRegion.Width + "×" + paintRegion.Height +
                        " → " + loaded.Image.Width + "×" + loaded.Image.Height + ").\n\n" +
                        "[예]  원래 자리(왼쪽 위 기준)에 붙여넣기\n" +
                        "[아니요]  편집한 그림으로 전체 이미지를 바꾸기",
                        AppName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (r == DialogResult.Yes)
                    {
                        result = ImageIO.Paste(current.Image, loaded.Image, paintRegion.Location);
                        paintRegion.Size = loaded.Image.Size;
                    }
                    else if (r == DialogResult.No)
                    {
                        result = ImageIO.ToPArgb(loaded.Image);
                        paintMode = PaintWhole;
                    }
                }
            }
            catch (Exception e) { Error("그림판 편집 내용을 반영하지 못했습니다: " + e.Message); }
            finally { loaded.Dispose(); }
            if (result == null) return;

            // Merged as a normal undoable edit. paintBase follows the new image so later saves
            // from paint apply on top of it. The view is kept only when the dimensions did not
            // change.
            var old = current;
            PushUndo();
            current = old.Derive(result);
            modified = true;
            canvas.SetImage(result, false, current.HasAlpha, result.Width == old.Image.Width && result.Height == old.Image.Height);
            paintBase = current;
            UpdateAll();
            Activate();
            Flash("그림판 편집 내용을 반영했습니다. (Ctrl+Z 되돌리기 · Ctrl+S 저장)", 6000);
        }

        // ---- file operations ------------------------------------------------

        void Rename()
        {
            // Pasted images have no file, so they are ignored. A name typed without an extension
            // keeps the old one: "beach" for "IMG_1.jpg" becomes "beach.jpg". The cache key and
            // list entry move to the new path. A paint session on the old name is stopped because
            // its watcher follows the old file name.
            if (currentPath == null) return;
            var old = currentPath;
            var oldName = Path.GetFileName(old);
            using (var d = new InputDialog("이름 바꾸기", "새 파일 이름:", oldName))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var name = d.Value.Trim();
                if (name.Length == 0 || name == oldName) return;
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                { Error("파일 이름에 쓸 수 없는 문자가 있습니다."); return; }
                if (Path.GetExtension(name).Length == 0) name += Path.GetExtension(oldName);
                var np = Path.Combine(Path.GetDirectoryName(old), name);
                try { File.Move(old, np); }
                catch (Exception e) { Error("이름을 바꾸지 못했습니다: " + e.Message); return; }
                Task<LoadedImage> t;
                if (cache.TryGetValue(old, out t)) { cache.Remove(old); cache[np] = t; }
                if (index >= 0 && index < files.Count) files[index] = np;
                if (paintFile != null && string.Equals(paintFile, old, StringComparison.OrdinalIgnoreCase))
                    StopPaintSession();
                currentPath = np;
                UpdateAll();
                Flash("이름을 바꿨습니다: " + name);
            }
        }

        /// <summary>
        /// Sends the file to the Recycle Bin through the VisualBasic FileSystem API. modified is
        /// cleared first so the next image opens without a save prompt for a deleted file. The same
        /// index now holds the following file; deleting the last of 5 (index 4) shows index 3.
        /// </summary>
        void DeleteCurrent()
        {
            if (currentPath == null || !File.Exists(currentPath)) return;
            var r = MessageBox.Show(this,
                Path.GetFileName(currentPath) + "\n\n이 파일을 휴지통으로 보낼까요?", "삭제",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;
            var del = currentPath;
            try { FileSystem.DeleteFile(del, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); }
            catch (Exception e) { Error("삭제하지 못했습니다: " + e.Message); return; }
            if (paintFile != null && string.Equals(paintFile, del, StringComparison.OrdinalIgnoreCase))
                StopPaintSession();
            var i = files.FindIndex(x => string.Equals(x, del, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) files.RemoveAt(i);
            modified = false;
            if (files.Count == 0)
            {
                // With nothing left, the canvas is cleared and Evict, with no index or path to
                // keep, drops every cache entry.
                index = -1;
                ShowLoaded(null, null, false);
                Evict();
            }
            else
                ShowIndex(Math.Min(Math.Max(i, 0), files.Count - 1), 1);
            Flash("휴지통으로 보냈습니다: " + Path.GetFileName(del));
        }

        /// <summary>
        /// Explorer's /select switch opens the folder with this file highlighted; failures are
        /// ignored.
        /// </summary>
        void ShowInExplorer()
        {
            if (currentPath == null) return;
            try { Process.Start("explorer.exe", "/select,\"" + currentPath + "\""); }
            catch { }
        }

        /// <summary>
        /// Megapixels use long multiplication so very large images cannot overflow int; 6000 × 4000
        /// shows 24.0. Photo fields are read by numeric tag from the stored properties, and the
        /// section appears only when one of the first four is present. Exposure under a second
        /// prints as a reciprocal, so 0.004 shows as 1/250.
        /// </summary>
        void ShowInfo()
        {
            if (!HasImage()) return;
            var sb = new StringBuilder();
            if (currentPath != null)
            {
                sb.AppendLine("파일 이름:  " + Path.GetFileName(currentPath));
                sb.AppendLine("폴더:  " + Path.GetDirectoryName(currentPath));
            }
            else sb.AppendLine("클립보드 이미지 (저장 안 됨)");
            sb.AppendLine("형식:  " + current.FormatName + (current.Animated ? " (움직이는 이미지)" : ""));
            sb.AppendLine("크기:  " + current.Image.Width + " × " + current.Image.Height + " 픽셀  (" +
                (((long)current.Image.Width * current.Image.Height) / 1000000.0).ToString("0.0") + " 메가픽셀)");
            if (current.FileSize > 0) sb.AppendLine("파일 크기:  " + Ui.FileSize(current.FileSize) + "  (" + current.FileSize.ToString("N0") + " 바이트)");
            sb.AppendLine("해상도:  " + Math.Round(current.Image.HorizontalResolution) + " × " + Math.Round(current.Image.VerticalResolution) + " DPI");
            sb.AppendLine("투명도:  " + (current.HasAlpha ? "있음" : "없음"));
            if (currentPath != null && File.Exists(currentPath))
            {
                sb.AppendLine("만든 날짜:  " + File.GetCreationTime(currentPath).ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("수정한 날짜:  " + File.GetLastWriteTime(currentPath).ToString("yyyy-MM-dd HH:mm:ss"));
            }
            if (modified) sb.AppendLine("※ 뷰어에서 수정했지만 아직 저장하지 않았습니다.");

            var props = current.Props;
            var make = ImageIO.ExifText(props, 271);
            var model = ImageIO.ExifText(props, 272);
            var dt = ImageIO.ExifText(props, 36867);
            var exp = ImageIO.ExifRational(props, 33434);
            var fn = ImageIO.ExifRational(props, 33437);
            var fl = ImageIO.ExifRational(props, 37386);
            var iso = ImageIO.ExifShort(props, 34855);
            if (make != null || model != null || dt != null || exp.HasValue)
            {
                sb.AppendLine();
                sb.AppendLine("[촬영 정보]");
                if (make != null || model != null) sb.AppendLine("카메라:  " + ((make ?? "") + " " + (model ?? "")).Trim());
                if (dt != null) sb.AppendLine("촬영 일시:  " + dt);
                if (exp.HasValue) sb.AppendLine("노출 시간:  " + (exp.Value < 1 ? "1/" + Math.Round(1 / exp.Value) : exp.Value.ToString("0.#")) + "초");
                if (fn.HasValue) sb.AppendLine("조리개:  f/" + fn.Value.ToString("0.0"));
                if (iso.HasValue) sb.AppendLine("ISO:  " + iso.Value);
                if (fl.HasValue) sb.AppendLine("초점 거리:  " + fl.Value.ToString("0.#") + "mm");
            }
            using (var d = new TextDialog("이미지 정보", sb.ToString().Replace("\r\n", "\n")))
                d.ShowDialog(this);
        }

        /// <summary>
        /// Static text; it must be kept in step by hand with BuildKeys and the menus.
        /// </summary>
        void ShowHelp()
        {
            using (var d = new TextDialog("단축키 도움말",
@"Elralia imgview 단축키

[보기]
  ← → / PgUp PgDn / Space Backspace / 마우스 휠 :  이전·다음 이미지
  Home / End :  첫·마지막 이미지
  Ctrl+휠, + / - :  확대·축소 (마우스 위치 기준)
  0 또는 F :  창에 맞춤        1 :  원본 크기(100%)
  드래그 (또는 가운데 버튼 드래그) :  확대한 이미지 이동
  Enter / F11 / 더블클릭 :  전체 화면 (Esc로 나가기)

[부분 선택·저장]
  Shift+드래그 :  언제든 영역 선택
  S :  선택 모드 켜기·끄기 (켜면 그냥 드래그 = 선택)
  선택 영역 안을 드래그 :  영역 옮기기,  모서리·변의 점 :  크기 조절
  Shift+화살표 :  선택 영역 1픽셀 이동  (Ctrl+Shift+화살표: 10픽셀)
  Ctrl+A :  전체 선택        Esc :  선택 해제
  Ctrl+Shift+A :  선택 영역을 숫자로 지정 / 고정 크기
  툴바의 비율 상자 :  1:1, 4:3, 16:9 등 비율 고정 선택
  Ctrl+Alt+S :  선택 영역 다른 이름으로 저장 (형식 선택)
  Q :  선택 영역 빠른 저장 (원본 폴더에 이름_crop001.png 식으로 바로 저장)
  Ctrl+C :  복사 (선택 영역, 없으면 전체)
  Ctrl+Shift+X :  선택 영역만 남기기 (자르기)
  마우스 오른쪽 버튼 :  자주 쓰는 기능 메뉴

[편집·저장]
  R / L :  오른쪽·왼쪽 회전        H / V :  좌우·상하 뒤집기
  Ctrl+W :  크기 변경 (픽셀 / 퍼센트 / 긴 변 기준)
  E :  그림판으로 편집 — 선택 영역이 있으면 그 부분만 보내고,
       그림판에서 저장하면 원래 자리에 자동으로 합쳐집니다
  Ctrl+Z :  실행 취소
  Ctrl+S :  저장 (덮어쓰기)
  Ctrl+Shift+S :  다른 이름으로 저장 / 형식 변환 (PNG·JPG·BMP·GIF·TIFF)
  Ctrl+B :  여러 파일 일괄 변환 / 크기 변경

[파일]
  Ctrl+O :  열기        Ctrl+V :  클립보드 이미지 붙여넣기
  F2 :  이름 바꾸기     Del :  휴지통으로 삭제
  I :  이미지 정보      Ctrl+Shift+E :  탐색기에서 위치 열기

읽을 수 있는 형식: JPG PNG BMP GIF(움직임) TIFF ICO WebP HEIC AVIF JXR
(HEIC·AVIF는 Windows에 해당 확장(코덱)이 설치되어 있어야 합니다)"))
            { d.ShowDialog(this); }
        }

        /// <summary>
        /// Entering hides the strips, removes the border and maximizes, after remembering the
        /// previous state. Leaving restores border, state and strips, and clears any on-screen
        /// message.
        /// </summary>
        void ToggleFullscreen()
        {
            if (!fullscreen)
            {
                prevState = WindowState;
                menu.Visible = tool.Visible = status.Visible = false;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;   // drop any maximized restore bounds first
                WindowState = FormWindowState.Maximized;
                fullscreen = true;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = prevState;
                menu.Visible = tool.Visible = status.Visible = true;
                fullscreen = false;
                canvas.Osd = null;
            }
            canvas.Focus();
        }

        /// <summary>
        /// Flips wheel behaviour and persists it at once; the message describes what the plain
        /// wheel and Ctrl+wheel now do.
        /// </summary>
        void ToggleWheelZoom()
        {
            settings.WheelZoom = !settings.WheelZoom;
            canvas.WheelZoom = settings.WheelZoom;
            miWheelZoom.Checked = settings.WheelZoom;
            settings.Save();
            Flash(settings.WheelZoom
                ? "마우스 휠: 확대/축소 (Ctrl+휠: 이미지 넘기기)"
                : "마우스 휠: 이미지 넘기기 (Ctrl+휠: 확대/축소)");
        }

        /// <summary>
        /// Registers the executable's full path, then offers to open the Windows default-apps page,
        /// since registering alone does not make this program the default.
        /// </summary>
        void RegisterOpenWith()
        {
            try
            {
                Integration.RegisterOpenWith(Application.ExecutablePath);
                var r = MessageBox.Show(this,
                    "탐색기의 '연결 프로그램' 목록에 Elralia imgview를 등록했습니다.\n\n" +
                    "이미지를 더블클릭하면 항상 Elralia imgview로 열리게 하려면 Windows 기본 앱 설정에서 Elralia imgview를 고르세요.\n" +
                    "지금 기본 앱 설정을 열까요?",
                    AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes) Shell("ms-settings:defaultapps");
            }
            catch (Exception e) { Error("등록하지 못했습니다: " + e.Message); }
        }

        /// <summary>
        /// Unregistration is keyed by the executable's file name only.
        /// </summary>
        void UnregisterOpenWith()
        {
            try { Integration.UnregisterOpenWith(Path.GetFileName(Application.ExecutablePath));
                  Flash("연결 프로그램 등록을 해제했습니다."); }
            catch (Exception e) { Error("해제하지 못했습니다: " + e.Message); }
        }

        /// <summary>
        /// Closing is cancelled if the user cancels saving changes. Window placement is saved from
        /// the state before fullscreen. When the window is maximized or fullscreen, RestoreBounds
        /// gives the normal-state rectangle, so the next start restores a sensible size.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!ConfirmDiscard()) { e.Cancel = true; return; }
            StopPaintSession();
            var state = fullscreen ? prevState : WindowState;
            settings.Maximized = state == FormWindowState.Maximized;
            settings.Bounds = (WindowState == FormWindowState.Normal && !fullscreen) ? Bounds : RestoreBounds;
            settings.Save();
            base.OnFormClosing(e);
        }
    }
}
