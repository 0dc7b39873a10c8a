/*
 * These tests drive MainForm, BatchDialog, ResizeDialog and SelectionInputDialog by reaching into
 * their private fields and methods. Each viewer or batch test builds its files in the TempDir
 * folder, opens a window on them, invokes commands by name and then checks the window's state or
 * the files written. Commands that raise modal prompts are answered by a WinForms Timer, whose
 * ticks still fire inside the modal message loop. The batch tests also use Program's named pipe,
 * so the last one explicitly ends its pipe server.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LiteView.Tests {
    /// <summary>MainForm driven through its own private commands; needs the X display.</summary>
    public class ViewerTests : TempDir {
        /// <summary>
        /// The crop and paint assertions expect a 40-pixel-wide image to be A for x below 20 and B
        /// from x 20 on.
        /// </summary>
        static readonly Color A = Color.FromArgb(200, 50, 10), B = Color.FromArgb(20, 100, 220);

        /// <summary>
        /// Returns only after the form has set "current", so callers can read the loaded image
        /// straight away.
        /// </summary>
        static MainForm Open(string path) {
            var f = new MainForm(path);
            f.Show();
            Assert.True(R.Pump(() => R.Get<LoadedImage>(f, "current") != null));
            return f;
        }

        /// <summary>
        /// Compares by file name alone, because currentPath holds the full path inside the temp
        /// folder.
        /// </summary>
        static string Path_(MainForm f) { return Path.GetFileName(R.Get<string>(f, "currentPath")); }
        static Bitmap Cur(MainForm f) { return (Bitmap)R.Get<LoadedImage>(f, "current").Image; }

        [Fact]
        public void FolderIsWalkedInNameOrder() {
            // The names are chosen so that plain ordinal sorting would differ from the expected
            // walk P1, p2, p10.
            foreach (string n in new[] { "p10.png", "P1.png", "p2.png" }) Img(n, 20, 10, A, B);
            using (var f = Open(Dir)) {
                Assert.Equal("P1.png", Path_(f));
                R.Call(f, "Navigate", 1);
                Assert.True(R.Pump(() => Path_(f) == "p2.png"));
                // GoTo takes a zero-based index, so 2 is the third file, p10.png.
                R.Call(f, "GoTo", 2);
                Assert.True(R.Pump(() => Path_(f) == "p10.png"));
                R.Call(f, "Navigate", 1);                           // no wrap past the end
                // Succeeds only if the path stays p10.png for the whole 500 ms wait.
                Assert.False(R.Pump(() => Path_(f) != "p10.png", 500));
                R.Call(f, "Navigate", -2);
                Assert.True(R.Pump(() => Path_(f) == "P1.png"));
            }
        }

        [Fact]
        public void NextAfterSavingAnIcoAsPngBesideItShowsTheNextFile() {
            // ImageMagick writes a 20x10 icon, so after a quarter turn the saved PNG must be
            // 10x20.
            Sh("convert", "-size 20x10 xc:red \"" + P("a.ico") + "\"");
            Img("b.png", 20, 10, A, B);
            using (var f = Open(P("a.ico")))
            using (var timer = new Timer { Interval = 300 }) {
                // Rotating marks the image modified, so the Navigate below has to go through the
                // save prompt before it moves on.
                R.Call(f, "Transform", RotateFlipType.Rotate90FlipNone);
                timer.Tick += delegate {                            // Yes to the prompt, then a.png in Save As
                    // The newest open form is the prompt or dialog; when it is the viewer itself,
                    // nothing is waiting yet.
                    Form d = Application.OpenForms.Cast<Form>().Last();
                    if (d == f) return;
                    // Only the Save As dialog has an editable drop-down, its file name box; the
                    // prompt has none, so for the prompt the accept button is simply clicked.
                    ComboBox name = d.Controls.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    if (name != null) name.Text = P("a.png");
                    d.AcceptButton.PerformClick();
                };
                timer.Start();
                // Navigate blocks in the modal dialogs until the timer has answered them.
                R.Call(f, "Navigate", 1);
                Assert.True(R.Pump(() => Path_(f) == "b.png"));
                Assert.Equal(new Size(10, 20), SizeOf(P("a.png")));
            }
        }

        [Fact]
        public void RotateUndoesAndCropKeepsSelection() {
            using (var f = Open(Img("e.png", 40, 20, A, B))) {
                R.Call(f, "Transform", RotateFlipType.Rotate90FlipNone);
                Assert.Equal(new Size(20, 40), Cur(f).Size);
                Assert.True(R.Get<bool>(f, "modified"));
                R.Call(f, "Undo");
                Assert.Equal(new Size(40, 20), Cur(f).Size);
                Assert.False(R.Get<bool>(f, "modified"));

                R.Get<ImageCanvas>(f, "canvas").SetSelection(new Rectangle(15, 5, 10, 6));
                // Cropping keeps x 15 to 24 of the image, so crop x 4 is image x 19 (colour A) and
                // crop x 5 is image x 20 (colour B).
                R.Call(f, "Crop");
                Assert.Equal(new Size(10, 6), Cur(f).Size);
                Assert.Equal(A.ToArgb(), Cur(f).GetPixel(4, 2).ToArgb());
                Assert.Equal(B.ToArgb(), Cur(f).GetPixel(5, 2).ToArgb());
                R.Set(f, "modified", false);                       // no save prompt on the way out
            }
        }

        [Fact]
        public void QuickSaveSelectionNumbersItsFiles() {
            using (var f = Open(Img("q.png", 40, 20, A, B))) {
                R.Get<ImageCanvas>(f, "canvas").SetSelection(new Rectangle(5, 5, 10, 6));
                // Each call writes the next numbered file beside the source image.
                R.Call(f, "QuickSaveSelection");
                R.Call(f, "QuickSaveSelection");
                Assert.Equal(new Size(10, 6), SizeOf(P("q_crop001.png")));
                Assert.Equal(new Size(10, 6), SizeOf(P("q_crop002.png")));
                // The original plus the two crops; nothing else may be written to the folder.
                Assert.Equal(3, Directory.GetFiles(Dir).Length);
                // Quick-saving writes the selection out but leaves the shown image uncropped.
                Assert.Equal(new Size(40, 20), Cur(f).Size);
            }
        }

        [Fact]
        public void PaintEditOfSelectionMergesInPlaceAndUndoes() {
            // Without the stand-in, EditInPaint would block on an error box.
            Assert.Contains(Environment.GetEnvironmentVariable("PATH").Split(':'), d => File.Exists(Path.Combine(d, "mspaint.exe")));
            // The selection covers x 10 to 24 and y 5 to 14, so its corner pixels are checked
            // along with the pixels just past each edge.
            using (var f = Open(Img("m.png", 40, 30, A, B))) {
                LoadedImage before = R.Get<LoadedImage>(f, "current");
                R.Get<ImageCanvas>(f, "canvas").SetSelection(new Rectangle(10, 5, 15, 10));
                R.Call(f, "EditInPaint");                          // stubs/mspaint.exe negates the file after 2 s
                // Read right after the session starts, so the finally block can delete the temp
                // file even if an assertion fails.
                string temp = R.Get<string>(f, "paintFile");
                try {
                    Assert.True(R.Pump(() => R.Get<LoadedImage>(f, "current") != before, 15000));
                    Func<int, int, int> px = (x, y) => Cur(f).GetPixel(x, y).ToArgb();
                    // Each channel becomes 255 minus its old value: A (200, 50, 10) turns into
                    // (55, 205, 245), and at (24, 14) B turns into (235, 155, 35).
                    Assert.Equal(Color.FromArgb(55, 205, 245).ToArgb(), px(10, 5));     // inside: inverted
                    Assert.Equal(Color.FromArgb(235, 155, 35).ToArgb(), px(24, 14));
                    Assert.Equal(A.ToArgb(), px(9, 5));                                 // outside: as it was
                    Assert.Equal(B.ToArgb(), px(25, 14));
                    Assert.Equal(A.ToArgb(), px(10, 4));
                    Assert.Equal(B.ToArgb(), px(24, 15));
                    R.Call(f, "Undo");
                    // Undo must restore the very LoadedImage object held before the edit, not a
                    // copy of it.
                    Assert.Same(before, R.Get<LoadedImage>(f, "current"));
                    Assert.Equal(A.ToArgb(), px(10, 5));
                    Assert.False(R.Get<bool>(f, "modified"));
                } finally {
                    // Ends the paint session whether or not the assertions passed.
                    R.Call(f, "StopPaintSession");
                    File.Delete(temp);
                }
            }
        }
    }

    public class BatchLaunchTests : TempDir {
        [Fact]
        public void LaterLaunchHandsItsFilesToTheOpenWindow() {
            string a = Img("a.png", 10, 10, Color.Red, Color.Blue), b = Img("b.png", 10, 10, Color.Red, Color.Blue);
            using (var dlg = new BatchDialog(Dir, new[] { a }, new Settings())) {
                dlg.Show();
                R.Call(typeof(Program), "StartPipeServer", dlg);
                // The array is cast to object so that it goes in as a single argument rather than
                // being spread over the argument list.
                Assert.True((bool)R.Call(typeof(Program), "SendToRunning", (object)new[] { b }));
                ListBox list = R.Get<ListBox>(dlg, "list");
                Assert.True(R.Pump(() => list.Items.Count == 2));
                // The handed-over file is appended after the dialog's own file a.png.
                Assert.Equal(b, list.Items[1]);
            }
        }

        [Fact]
        public void BatchWindowClosesWithItsButtonButNotWhileRunning() {
            string a = Img("a.png", 10, 10, Color.Red, Color.Blue);
            BatchDialog dlg = null;
            int ticks = 0;
            bool refused = false;
            using (var timer = new Timer { Interval = 200 }) {
                timer.Tick += delegate {
                    dlg = Application.OpenForms.OfType<BatchDialog>().FirstOrDefault();
                    if (dlg == null) return;
                    // The first tick clicks Cancel while running is true, then clears the flag, so
                    // only the click made during a run is expected to be refused.
                    if (++ticks == 1) {
                        R.Set(dlg, "running", true);
                        dlg.CancelButton.PerformClick();
                        R.Set(dlg, "running", false);
                    } else if (ticks == 2) {
                        // The dialog must still be visible here, proving the first click did not
                        // close it.
                        refused = dlg.Visible;
                        dlg.CancelButton.PerformClick();
                    } else dlg.Close();                       // the button did not close it
                };
                timer.Start();
                R.Call(typeof(Program), "RunBatch", (object)new[] { a });
            }
            Assert.True(refused);
            // Exactly two ticks show that the second click closed the dialog and ended RunBatch; a
            // third tick means the close fell to the fallback.
            Assert.Equal(2, ticks);
            // Lets RunBatch's pipe server end, so later tests get the pipe.
            dlg.Dispose();
            R.Call(typeof(Program), "SendToRunning", (object)new string[0]);
        }
    }

    public class DialogTests {
        [Fact]
        public void ResizeDialogComputesEachMode() {
            using (var d = new ResizeDialog(new Size(400, 200))) {
                // Reuses one dialog for every mode: it sets the named number box, checks the named
                // radio button and reads ResultSize after Accept.
                Func<string, string, int, Size> run = (radio, num, v) => {
                    R.Get<NumericUpDown>(d, num).Value = v;
                    R.Get<RadioButton>(d, radio).Checked = true;
                    Assert.True((bool)R.Call(d, "Accept"));
                    return d.ResultSize;
                };
                // 25 percent of 400x200 gives 100x50.
                Assert.Equal(new Size(100, 50), run("byPercent", "percent", 25));
                // The long side is 400, so 300 scales both sides by 0.75, giving 300x150.
                Assert.Equal(new Size(300, 150), run("byLongSide", "longSide", 300));
                Assert.Equal(new Size(200, 100), run("byPixels", "width", 200));   // height follows the ratio
            }
        }

        [Fact]
        public void SelectionDialogAcceptsRectangleInsideImage() {
            using (var d = new SelectionInputDialog(new Rectangle(5, 5, 10, 6), new Size(40, 20), false)) {
                // At x 30 the 10-pixel-wide selection ends exactly at the right edge of the
                // 40-pixel-wide image, so it still counts as inside.
                R.Get<NumericUpDown>(d, "x").Value = 30;
                R.Get<CheckBox>(d, "fixedBox").Checked = true;
                Assert.True((bool)R.Call(d, "Accept"));
                // Only x changes; y, width and height keep the values passed to the constructor.
                Assert.Equal(new Rectangle(30, 5, 10, 6), d.Result);
                Assert.True(d.Fixed);
            }
        }
    }
}
