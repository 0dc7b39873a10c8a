/*
 * Shows one image through a zoom factor and a client-space offset, so a client point equals offset
 * + image point × zoom, and keeps a rectangular selection in image pixel coordinates. Zooming,
 * fitting and resizing all pass through ZoomAt, FitInternal or ClampOffsets, then repaint and
 * raise ViewChanged. Painting draws a checkerboard under transparent images, then either a cached
 * high-quality downscale or a direct draw of only the visible source pixels, then the selection
 * overlay and the message box. Mouse handlers choose a DragKind on press, update the pan,
 * selection or resize on each move, and tidy up on release. Aspect ratio and fixed size are
 * exclusive selection modes: setting one clears the other, and together they decide which handles
 * exist and how a drag shapes the box.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace LiteView
{
    internal class ImageCanvas : Control
    {
        /// <summary>
        /// Null means nothing is shown, and most view, input and selection methods then return
        /// early; imgW and imgH are cached from it in SetImage.
        /// </summary>
        private Image img;
        private int imgW, imgH;
        private bool animated;
        private bool hasAlpha;
        /// <summary>
        /// zoom is client pixels per image pixel; offX and offY are the client position of the
        /// image's top-left corner, kept whole by ClampOffsets.
        /// </summary>
        private float zoom = 1f, offX, offY;
        /// <summary>
        /// True while the view follows the window size; FitInternal sets it and every ZoomAt clears
        /// it, so ActualSize and stepping leave fit mode.
        /// </summary>
        private bool fitMode = true;

        /// <summary>
        /// scaled is a downscaled copy of img, valid only while scaledFor is the same image object
        /// and its size still equals ScaledW × ScaledH.
        /// </summary>
        private Bitmap scaled;
        private Image scaledFor;
        /// <summary>
        /// Set during zooming and resizing so painting uses fast interpolation and builds no cache;
        /// the timer tick clears it.
        /// </summary>
        private bool lowQuality;
        /// <summary>
        /// Restarted on every zoom or resize, so the tick fires 180 ms after the last one and
        /// brings back high-quality drawing.
        /// </summary>
        private readonly System.Windows.Forms.Timer hiQtimer = new System.Windows.Forms.Timer();
        private readonly TextureBrush checker;

        /// <summary>
        /// Selection in image pixels; an empty or zero-sized rectangle means no selection.
        /// </summary>
        private Rectangle sel;
        /// <summary>
        /// Width divided by height for aspect-locked selection; zero or less means free.
        /// </summary>
        private float ratio;
        /// <summary>
        /// SelectMode makes a plain left drag select instead of pan; WheelZoom swaps which wheel
        /// gesture zooms and which browses.
        /// </summary>
        private Size fixedSize = Size.Empty; public bool SelectMode, WheelZoom;

        /// <summary>
        /// Drawn on every paint when not empty; assigning it does not repaint by itself.
        /// </summary>
        public string Osd;

        private enum DragKind { None, Pan, NewSel, MoveSel, Resize }
        private DragKind drag;
        /// <summary>
        /// Handle index 0 to 7, clockwise from the top-left corner, as ordered by HandlePoints.
        /// </summary>
        private int dragHandle;
        private Point downPt;
        /// <summary>
        /// Snapshots taken at button press; each move recomputes from them and the total pointer
        /// travel instead of adding up small steps.
        /// </summary>
        private PointF offAtDown, imgAtDown;
        private Rectangle selAtDown;
        /// <summary>
        /// Becomes true once the pointer has moved more than 2 px on either axis since the press.
        /// </summary>
        private bool dragMoved;
        /// <summary>
        /// Sums partial wheel deltas until a full notch of 120 is reached.
        /// </summary>
        private int wheelAccum;

        public event EventHandler ViewChanged, SelectionChanged, EmptyDoubleClick;
        /// <summary>
        /// Receives -1 for a forward wheel notch and +1 for a backward one.
        /// </summary>
        public event Action<int> WheelStep;

        // zoom level list (ratios)
        private static readonly float[] zoomSteps = {
            0.02f, 0.05f, 0.08f, 0.1f, 0.125f, 0.167f, 0.2f, 0.25f, 0.333f, 0.4f, 0.5f,
            0.667f, 0.75f, 1f, 1.25f, 1.5f, 2f, 3f, 4f, 5f, 6f, 8f, 10f, 12f, 16f, 20f, 24f, 32f };

        public ImageCanvas()
        {
            // Double buffering with all painting in WM_PAINT prevents flicker, and ResizeRedraw
            // repaints on every size change.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true);
            BackColor = Color.FromArgb(30, 30, 30);
            ForeColor = Color.FromArgb(150, 150, 150);
            ImeMode = ImeMode.Disable;
            hiQtimer.Interval = 180;
            // The tick stops the timer so it fires only once per burst of zooming or resizing.
            hiQtimer.Tick += delegate
            {
                hiQtimer.Stop(); lowQuality = false; Invalidate();
            };
            // checkerboard for transparency
            Bitmap b = new Bitmap(16, 16);
            // A 16×16 tile with two white 8×8 squares on light grey; the brush repeats it as a
            // checkerboard.
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(Color.FromArgb(204, 204, 204));
                g.FillRectangle(Brushes.White, 0, 0, 8, 8);
                g.FillRectangle(Brushes.White, 8, 8, 8, 8);
            }
            checker = new TextureBrush(b);
            b.Dispose(); // the brush keeps its own copy of the tile
        }

        public Image Image { get { return img; } }
        public float Zoom { get { return zoom; } }
        public bool IsFit { get { return fitMode; } }
        /// <summary>
        /// Needs an image and a positive width and height; Selection reports Empty otherwise.
        /// </summary>
        public bool HasSelection { get { return img != null && sel.Width > 0 && sel.Height > 0; } }
        public Rectangle Selection { get { return HasSelection ? sel : Rectangle.Empty; } }
        public Size FixedSize { get { return fixedSize; } }

        private void Raise(EventHandler h)
        {
            if (h != null) h(this, EventArgs.Empty);
        }

        // ---------------- view ----------------
        public void SetImage(Image image, bool isAnimated, bool alpha, bool keepView)
        {
            // The old image stops animating before it is replaced, so its frame callback no longer
            // reaches this control.
            if (img != null && animated) ImageAnimator.StopAnimate(img, OnFrameChanged);
            // The old size decides whether keepView can hold the current zoom and offset.
            int ow = imgW, oh = imgH;
            img = image;
            animated = isAnimated && image != null;
            hasAlpha = alpha;
            imgW = image == null ? 0 : image.Width;
            imgH = image == null ? 0 : image.Height;
            // The cached downscale belongs to the previous image and is dropped.
            DisposeScaled();
            if (animated) ImageAnimator.Animate(img, OnFrameChanged);
            bool sameSize = (ow == imgW && oh == imgH);
            // Without keepView the selection is cleared; with it the selection is pulled back
            // inside the new bounds.
            if (!keepView) sel = Rectangle.Empty;
            else if (HasSelection) ClampSelection();
            // keepView holds zoom and offset only when the size is unchanged; an 800×600 image
            // replaced by a 600×800 one is refitted.
            if (!keepView || !sameSize) FitInternal(); else ClampOffsets();
            Invalidate();
            Raise(ViewChanged);
            Raise(SelectionChanged);
        }

        /// <summary>
        /// ImageAnimator raises frame changes on a worker thread, so Invalidate is marshalled to
        /// the UI thread; a handle destroyed in between makes BeginInvoke throw, and that is
        /// swallowed.
        /// </summary>
        private void OnFrameChanged(object o, EventArgs e)
        {
            if (!IsHandleCreated || IsDisposed) return;
            try { BeginInvoke(new MethodInvoker(Invalidate)); } catch { }
        }

        public void Fit()
        {
            FitInternal();
            Invalidate();
            Raise(ViewChanged);
        }

        /// <summary>
        /// Fit never enlarges: zoom = min(1, cw/imgW, ch/imgH). A 4000×3000 image in a 1000×600
        /// client gives min(1, 0.25, 0.2) = 0.2, shown at 800×600 with offX centred at 100.
        /// </summary>
        private void FitInternal()
        {
            fitMode = true;
            if (img == null) return;
            // A minimised or zero-sized client counts as 1 pixel, so the zoom never becomes zero.
            float cw = Math.Max(1, ClientSize.Width), ch = Math.Max(1, ClientSize.Height);
            zoom = Math.Min(1f, Math.Min(cw / imgW, ch / imgH));
            ClampOffsets();
        }

        private Point Center { get { return new Point(ClientSize.Width / 2, ClientSize.Height / 2); } }

        public void ActualSize()
        {
            ZoomAt(1f, Center);
        }

        public void ZoomStep(int dir)   // +1 / -1, centered
        {
            ZoomStep(dir, Center);
        }

        /// <summary>
        /// Moves to the nearest list entry strictly above or below the current zoom, with a 0.1%
        /// margin so an exact step is skipped. From a fit zoom of 0.23, up gives 0.25 and down 0.2;
        /// past either end the zoom stays, but ZoomAt still leaves fit mode.
        /// </summary>
        public void ZoomStep(int dir, Point at)
        {
            if (img == null) return;
            float z = zoom;
            if (dir > 0)
            {
                foreach (float s in zoomSteps)
                    if (s > zoom * 1.001f) { z = s; break; }
            }
            else
            {
                for (int i = zoomSteps.Length - 1; i >= 0; i--)
                    if (zoomSteps[i] < zoom * 0.999f) { z = zoomSteps[i]; break; }
            }
            ZoomAt(z, at);
        }

        /// <summary>
        /// Keeps the image point under `at` fixed. With at (500,300), offset (100,0) and zoom 0.2,
        /// that point is (2000,1500); at zoom 0.25 the offset becomes (0,-75), and the 1000×750
        /// image in a 1000×600 client stays at (0,-75) after clamping.
        /// </summary>
        public void ZoomAt(float z, Point at)
        {
            if (img == null) return;
            // Any requested zoom is limited to 1% … 6400%.
            z = Math.Max(0.01f, Math.Min(64f, z));
            float ix = (at.X - offX) / zoom, iy = (at.Y - offY) / zoom;
            zoom = z;
            fitMode = false;
            offX = at.X - ix * zoom;
            offY = at.Y - iy * zoom;
            ClampOffsets();
            lowQuality = true;
            hiQtimer.Stop(); hiQtimer.Start();
            Invalidate();
            Raise(ViewChanged);
        }

        /// <summary>
        /// An axis smaller than the client is centred. A larger one keeps its offset between client
        /// − size and 0, so no gap opens at either edge. Rounding keeps the image on whole pixels,
        /// matching the integer position the cached bitmap is drawn at.
        /// </summary>
        private void ClampOffsets()
        {
            if (img == null) return;
            float w = imgW * zoom, h = imgH * zoom;
            int cw = ClientSize.Width, ch = ClientSize.Height;
            offX = w <= cw ? (cw - w) / 2 : Math.Max(cw - w, Math.Min(0, offX));
            offY = h <= ch ? (ch - h) / 2 : Math.Max(ch - h, Math.Min(0, offY));
            offX = (float)Math.Round(offX);
            offY = (float)Math.Round(offY);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (img == null) return;
            // Fit mode refits to the new size; otherwise the current zoom stays and the offset is
            // only re-clamped.
            if (fitMode) FitInternal();
            else ClampOffsets();
            lowQuality = true;
            hiQtimer.Stop(); hiQtimer.Start();
            Raise(ViewChanged);
        }

        /// <summary>
        /// Inverse of the display mapping; ClampToImage limits a point to 0…imgW and 0…imgH, and
        /// SelScreen maps sel forward into client space.
        /// </summary>
        private PointF ToImage(Point p) { return new PointF((p.X - offX) / zoom, (p.Y - offY) / zoom); }
        private PointF ClampToImage(PointF p) { return new PointF(Math.Max(0, Math.Min(imgW, p.X)), Math.Max(0, Math.Min(imgH, p.Y))); }
        private RectangleF SelScreen() { return new RectangleF(offX + sel.X * zoom, offY + sel.Y * zoom, sel.Width * zoom, sel.Height * zoom); }

        // ---------------- drawing ----------------
        private void DisposeScaled() { if (scaled != null) { scaled.Dispose(); scaled = null; } scaledFor = null; }

        /// <summary>
        /// The cache size is the rounded displayed size, never below 1 pixel.
        /// </summary>
        private int ScaledW { get { return Math.Max(1, (int)Math.Round(imgW * zoom)); } }
        private int ScaledH { get { return Math.Max(1, (int)Math.Round(imgH * zoom)); } }

        private bool ScaledValid()
        {
            return scaled != null && ReferenceEquals(scaledFor, img) &&
                   scaled.Width == ScaledW && scaled.Height == ScaledH;
        }

        /// <summary>
        /// Returns false so the caller draws directly when the cache would exceed 80 million pixels
        /// or when resizing throws.
        /// </summary>
        private bool EnsureScaled()
        {
            if (ScaledValid()) return true;
            if ((long)ScaledW * ScaledH > 80 * 1000 * 1000) return false;
            DisposeScaled();
            try
            {
                scaled = ImageIO.Resize(img, ScaledW, ScaledH, InterpolationMode.HighQualityBicubic);
                scaledFor = img;
                return true;
            }
            catch { DisposeScaled(); return false; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // With no image only the hint text and the message box are drawn.
            if (img == null)
            {
                TextRenderer.DrawText(g, "이미지 파일을 끌어다 놓거나 Ctrl+O로 여세요\n\nCtrl+V: 클립보드 이미지 붙여넣기   ·   F1: 단축키 도움말",
                    Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                DrawOsd(g);
                return;
            }
            if (animated)
            {
                // Moves the animated image to its current frame before it is drawn.
                try { ImageAnimator.UpdateFrames(img); } catch { }
            }
            RectangleF rect = new RectangleF(offX, offY, imgW * zoom, imgH * zoom);
            // Only the part of the image inside the client is filled and drawn.
            RectangleF vis = RectangleF.Intersect(rect, ClientRectangle);
            if (vis.Width > 0 && vis.Height > 0)
            {
                if (hasAlpha)
                {
                    // Anchoring the checker to the image origin makes the pattern scroll with the
                    // image instead of staying still under it.
                    checker.ResetTransform();
                    checker.TranslateTransform(offX, offY);
                    g.FillRectangle(checker, vis);
                }
                // The cache is used only for still images shown below 100%, since an animated
                // frame would go stale. A valid cache is reused even while lowQuality is set, but
                // a new one is built only after the timer has cleared it.
                if (zoom < 0.999f && !animated)
                {
                    // cached high-quality downscale; while zooming or resizing, draw directly
                    // instead of building a new cache.
                    if (ScaledValid() || (!lowQuality && EnsureScaled()))
                    {
                        // The cached bitmap is already at display size, so it is copied 1:1 with
                        // no further resampling.
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.DrawImage(scaled, new Rectangle((int)offX, (int)offY, scaled.Width, scaled.Height),
                            0, 0, scaled.Width, scaled.Height, GraphicsUnit.Pixel);
                    }
                    else
                    {
                        DrawDirect(g, vis);
                    }
                }
                else
                {
                    DrawDirect(g, vis);
                }
                if (HasSelection) DrawSelection(g, vis);
            }
            DrawOsd(g);
        }

        /// <summary>
        /// Turns the visible client area into a whole-pixel source range, then places the
        /// destination from those whole pixels. At zoom 4 with offX −10, sx = floor(10/4) = 2 and
        /// dx = −10 + 8 = −2, so partial edge pixels line up with the full image.
        /// </summary>
        private void DrawDirect(Graphics g, RectangleF vis)
        {
            // source range covering the visible part of the image
            int sx = Math.Max(0, (int)Math.Floor((vis.Left - offX) / zoom));
            int sy = Math.Max(0, (int)Math.Floor((vis.Top - offY) / zoom));
            int sr = Math.Min(imgW, (int)Math.Ceiling((vis.Right - offX) / zoom));
            int sb = Math.Min(imgH, (int)Math.Ceiling((vis.Bottom - offY) / zoom));
            if (sr <= sx || sb <= sy) return;
            float dx = offX + sx * zoom, dy = offY + sy * zoom;
            float dw = (sr - sx) * zoom, dh = (sb - sy) * zoom;
            // The three points are the destination's upper-left, upper-right and lower-left
            // corners.
            PointF[] dest = { new PointF(dx, dy), new PointF(dx + dw, dy), new PointF(dx, dy + dh) };
            // Pixels stay crisp at exactly 100% or at 200% and above. Bilinear is used while
            // lowQuality or below 100%, and bicubic between 100% and 200%.
            bool nearest = zoom >= 2f || Math.Abs(zoom - 1f) < 0.001f;
            g.InterpolationMode = nearest ? InterpolationMode.NearestNeighbor
                : ((lowQuality || zoom < 1f) ? InterpolationMode.Bilinear : InterpolationMode.HighQualityBicubic);
            g.PixelOffsetMode = PixelOffsetMode.Half;
            using (ImageAttributes ia = new ImageAttributes())
            {
                // keep interpolation at the source edge instead of fading toward the canvas color
                ia.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(img, dest, new RectangleF(sx, sy, sr - sx, sb - sy), GraphicsUnit.Pixel, ia);
            }
        }

        /// <summary>
        /// Dims the visible image outside the selection, draws a white line under a black dashed
        /// one so the border shows on any colour, then draws the handles and a size readout in
        /// image pixels.
        /// </summary>
        private void DrawSelection(Graphics g, RectangleF vis)
        {
            RectangleF s = SelScreen();
            g.PixelOffsetMode = PixelOffsetMode.Default;
            g.SmoothingMode = SmoothingMode.None;
            using (Region r = new Region(vis))
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
            {
                r.Exclude(s);
                g.FillRegion(dim, r);
            }
            Rectangle sr = Rectangle.Round(s);
            using (Pen white = new Pen(Color.White)) using (Pen black = new Pen(Color.Black))
            {
                black.DashPattern = new float[] { 4, 4 };
                // Width and height minus one keep the outline inside the rounded rectangle that
                // the handles also use.
                g.DrawRectangle(white, sr.X, sr.Y, Math.Max(0, sr.Width - 1), Math.Max(0, sr.Height - 1));
                g.DrawRectangle(black, sr.X, sr.Y, Math.Max(0, sr.Width - 1), Math.Max(0, sr.Height - 1));
            }
            // handles
            {
            int hs = Ui.S(4);
            Point[] pts = HandlePoints(sr);
            for (int i = 0; i < 8; i++)
            {
                if (!HandleEnabled(i)) continue;
                Rectangle hr = new Rectangle(pts[i].X - hs, pts[i].Y - hs, hs * 2, hs * 2);
                g.FillRectangle(Brushes.White, hr);
                g.DrawRectangle(Pens.Black, hr);
            }
            // size readout
            string txt = sel.Width + " × " + sel.Height + "    X " + sel.X + ", Y " + sel.Y;
            Size tsz = TextRenderer.MeasureText(txt, Font);
            // The readout sits above the box, moves below it when it would leave the top, and is
            // shifted left so it stays inside the client width.
            int tx = Math.Max(0, Math.Min(sr.X, ClientSize.Width - tsz.Width));
            int ty = sr.Y - tsz.Height - Ui.S(6);
            if (ty < 0) ty = sr.Y + Ui.S(6);
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
                g.FillRectangle(bg, tx, ty, tsz.Width, tsz.Height);
            TextRenderer.DrawText(g, txt, Font, new Point(tx, ty), Color.White);
            }
        }

        private void DrawOsd(Graphics g)
        {
            // Draws a padded translucent box at the top-left holding the Osd text.
            if (string.IsNullOrEmpty(Osd)) return;
            Size sz = TextRenderer.MeasureText(Osd, Font);
            int pad = Ui.S(8);
            Rectangle r = new Rectangle(Ui.S(16), Ui.S(16), sz.Width + pad * 2, sz.Height + pad * 2);
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(190, 0, 0, 0)))
                g.FillRectangle(bg, r);
            TextRenderer.DrawText(g, Osd, Font, new Point(r.X + pad, r.Y + pad), Color.White);
        }

        /// <summary>
        /// Order is top-left, top-middle, top-right, right-middle, bottom-right, bottom-middle,
        /// bottom-left, left-middle, so even indices are corners; Right−1 and Bottom−1 match the
        /// drawn outline.
        /// </summary>
        private Point[] HandlePoints(Rectangle r)
        {
            int L = r.Left, T = r.Top, Rt = r.Right - 1, B = r.Bottom - 1;
            int mx = L + r.Width / 2, my = T + r.Height / 2;
            return new Point[] {
                new Point(L, T), new Point(mx, T), new Point(Rt, T), new Point(Rt, my),
                new Point(Rt, B), new Point(mx, B), new Point(L, B), new Point(L, my) };
        }

        // handle i (0..7): corners / edges. A fixed-size selection offers no handles; an
        // aspect-locked one only the corners (edge handles would change its shape).
        private bool HandleEnabled(int i)
        {
            if (!fixedSize.IsEmpty) return false;
            return ratio <= 0 || (i % 2 == 0);
        }

        /// <summary>
        /// Returns the first enabled handle whose centre lies within the square tolerance, else −1;
        /// on a tiny selection where handles overlap, the lower index wins.
        /// </summary>
        private int HitHandle(Point p)
        {
            int tol = Ui.S(7);
            Point[] pts = HandlePoints(Rectangle.Round(SelScreen()));
            for (int i = 0; i < 8; i++)
            {
                if (!HandleEnabled(i)) continue;
                if (Math.Abs(p.X - pts[i].X) <= tol && Math.Abs(p.Y - pts[i].Y) <= tol) return i;
            }
            return -1;
        }

        /// <summary>
        /// Priority on press: a middle button always pans. A left press on a handle resizes, inside
        /// the selection without Shift moves it, with SelectMode or Shift starts a new selection,
        /// and otherwise pans. Focus lets the control receive keys.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (img == null) return;
            downPt = e.Location;
            dragMoved = false;
            if (e.Button == MouseButtons.Middle) { BeginPan(); return; }
            if (e.Button != MouseButtons.Left) return;
            bool shift = (ModifierKeys & Keys.Shift) != 0;
            int h = HasSelection ? HitHandle(e.Location) : -1;
            if (h >= 0)
            {
                drag = DragKind.Resize; dragHandle = h; selAtDown = sel; return;
            }
            if (HasSelection && !shift && SelScreen().Contains(e.Location))
            {
                drag = DragKind.MoveSel; selAtDown = sel; imgAtDown = ToImage(e.Location); return;
            }
            if (SelectMode || shift)
            {
                PointF ip = ClampToImage(ToImage(e.Location));
                if (!fixedSize.IsEmpty)
                { // click selects a box of the target size centered on the cursor
                    // With a 200×100 fixed size, a click at (50,40) gives (−50,−10), which
                    // ClampSelection moves to (0,0); the drag then continues as a move so the box
                    // follows the pointer.
                    sel = new Rectangle((int)Math.Round(ip.X - fixedSize.Width / 2f),
                        (int)Math.Round(ip.Y - fixedSize.Height / 2f), fixedSize.Width, fixedSize.Height);
                    ClampSelection();
                    drag = DragKind.MoveSel; selAtDown = sel; imgAtDown = ip;
                    Invalidate(); Raise(SelectionChanged);
                    return;
                }
                // No rectangle is made yet; OnMouseMove builds one only after the pointer passes
                // the 2 px threshold.
                drag = DragKind.NewSel; imgAtDown = ip;
                return;
            }
            BeginPan();
        }

        private void BeginPan()
        {
            drag = DragKind.Pan;
            offAtDown = new PointF(offX, offY);
            Cursor = Cursors.SizeAll;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (img == null) return;
            if (drag != DragKind.None &&
                (Math.Abs(e.X - downPt.X) > 2 || Math.Abs(e.Y - downPt.Y) > 2)) dragMoved = true;
            switch (drag)
            {
                case DragKind.Pan:
                    // The offset is the press offset plus the total pointer travel, then clamped,
                    // so the image cannot be dragged past its edges.
                    offX = offAtDown.X + (e.X - downPt.X);
                    offY = offAtDown.Y + (e.Y - downPt.Y);
                    ClampOffsets();
                    Invalidate();
                    break;
                case DragKind.NewSel:
                    if (!dragMoved) break;
                    sel = FromAnchor(imgAtDown, ClampToImage(ToImage(e.Location)));
                    Invalidate(); Raise(SelectionChanged);
                    break;
                case DragKind.MoveSel:
                {
                    PointF cur = ToImage(e.Location);
                    // Restarting from selAtDown each time keeps the size exact while
                    // ClampSelection slides the box along the image edge.
                    sel = selAtDown;
                    sel.Offset((int)Math.Round(cur.X - imgAtDown.X), (int)Math.Round(cur.Y - imgAtDown.Y));
                    ClampSelection();
                    Invalidate(); Raise(SelectionChanged);
                    break;
                }
                case DragKind.Resize:
                    // The pointer is clamped to the image first, so a resize never reaches past
                    // its bounds.
                    ResizeSel(ClampToImage(ToImage(e.Location)));
                    Invalidate(); Raise(SelectionChanged);
                    break;
                default:
                    UpdateCursor(e.Location);
                    break;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The drag kind is read and reset before anything else, so a later move without a
            // button does nothing.
            DragKind d = drag;
            drag = DragKind.None;
            bool tinySel = false;
            // A new selection that never moved or is under 2 px on a side, or a left click that
            // only started a pan, clears the existing selection, so clicking outside the selection
            // deselects.
            if (d == DragKind.NewSel && (!dragMoved || sel.Width < 2 || sel.Height < 2)) tinySel = true;
            if (d == DragKind.Pan && !dragMoved && e.Button == MouseButtons.Left) tinySel = true;
            if (tinySel && !sel.IsEmpty)
            {
                sel = Rectangle.Empty; Invalidate(); Raise(SelectionChanged);
            }
            UpdateCursor(e.Location);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Fires only for a left double-click outside SelectMode and not on the selection.
            if (e.Button != MouseButtons.Left) return;
            if (SelectMode) return;
            if (HasSelection && SelScreen().Contains(e.Location)) return;
            Raise(EmptyDoubleClick);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // High-resolution wheels send deltas below 120; for example 40, 40, 40 add up to one
            // step, and any remainder is dropped once a step fires.
            wheelAccum += e.Delta;
            if (Math.Abs(wheelAccum) < 120) return;
            int dir = wheelAccum > 0 ? 1 : -1;
            wheelAccum = 0;
            bool ctrl = (ModifierKeys & Keys.Control) != 0;
            // CTRL+wheel (viewer setting "wheel zooms, CTRL+wheel browses" swaps the roles)
            // zooms toward the cursor; otherwise move to the previous/next file.
            if (img != null && ctrl != WheelZoom) ZoomStep(dir, e.Location);
            else if (WheelStep != null) WheelStep(-dir);
        }

        public void RefreshCursor() { UpdateCursor(PointToClient(Control.MousePosition)); }

        /// <summary>
        /// Shows a resize arrow over a handle, matching the direction each index moves, a move
        /// cursor inside the selection, and a cross when a press would start a selection.
        /// </summary>
        private void UpdateCursor(Point p)
        {
            if (img == null)
            { Cursor = Cursors.Default; return; }
            int h = HasSelection ? HitHandle(p) : -1;
            if (h >= 0)
            {
                switch (h)
                {
                    case 0: case 4: Cursor = Cursors.SizeNWSE; break;
                    case 2: case 6: Cursor = Cursors.SizeNESW; break;
                    case 1: case 5: Cursor = Cursors.SizeNS; break;
                    default: Cursor = Cursors.SizeWE; break;
                }
                return;
            }
            if (HasSelection && SelScreen().Contains(p)) { Cursor = Cursors.SizeAll; return; }
            if (SelectMode || (ModifierKeys & Keys.Shift) != 0) { Cursor = Cursors.Cross; return; }
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Builds a box between anchor and pointer in any direction. With a ratio, the larger
        /// implied size wins and is then cut to the room toward the image edge. With ratio 1.5,
        /// anchor (100,100) and pointer (400,150), height becomes 300/1.5 = 200, giving
        /// (100,100,300,200).
        /// </summary>
        private Rectangle FromAnchor(PointF a, PointF p)
        {
            float w = p.X - a.X, h = p.Y - a.Y;
            int sgn = w < 0 ? -1 : 1, sgnh = h < 0 ? -1 : 1;
            float aw = Math.Abs(w), ah = Math.Abs(h);
            if (ratio > 0)
            {
                float rw = sgn > 0 ? imgW - a.X : a.X;
                float rh = sgnh > 0 ? imgH - a.Y : a.Y;
                if (aw / ratio > ah) ah = aw / ratio; else aw = ah * ratio;
                if (aw > rw) { aw = rw; ah = aw / ratio; }
                if (ah > rh) { ah = rh; aw = ah * ratio; }
            }
            float x1 = sgn > 0 ? a.X : a.X - aw, y1 = sgnh > 0 ? a.Y : a.Y - ah;
            return Rectangle.FromLTRB(
                (int)Math.Round(x1), (int)Math.Round(y1),
                (int)Math.Round(x1 + aw), (int)Math.Round(y1 + ah));
        }

        /// <summary>
        /// Corner handles use the opposite corner as anchor through FromAnchor, so the ratio holds.
        /// Edge handles move one side only, and Min/Max flip the box when that side is dragged past
        /// its opposite.
        /// </summary>
        private void ResizeSel(PointF p)
        {
            Rectangle o = selAtDown;
            switch (dragHandle)
            {
                case 0: sel = FromAnchor(new PointF(o.Right, o.Bottom), p); break;
                case 2: sel = FromAnchor(new PointF(o.Left, o.Bottom), p); break;
                case 4: sel = FromAnchor(new PointF(o.Left, o.Top), p); break;
                case 6: sel = FromAnchor(new PointF(o.Right, o.Top), p); break;
                default:
                {
                    int l = o.Left, t = o.Top, r = o.Right, b = o.Bottom;
                    int px = (int)Math.Round(p.X), py = (int)Math.Round(p.Y);
                    if (dragHandle == 1) t = py;
                    else if (dragHandle == 5) b = py;
                    else if (dragHandle == 3) r = px;
                    else l = px;
                    sel = Rectangle.FromLTRB(Math.Min(l, r), Math.Min(t, b), Math.Max(l, r), Math.Max(t, b));
                    break;
                }
            }
            // Keeps at least a 1×1 box so the selection does not vanish during a resize.
            if (sel.Width < 1) sel.Width = 1;
            if (sel.Height < 1) sel.Height = 1;
            ClampSelection();
        }

        /// <summary>
        /// The size is reduced to the image first and the box is then moved, so a box larger than
        /// the image cannot be pushed to a negative position.
        /// </summary>
        private void ClampSelection()
        {
            if (sel.Width > imgW) sel.Width = imgW;
            if (sel.Height > imgH) sel.Height = imgH;
            sel.X = Math.Max(0, Math.Min(imgW - sel.Width, sel.X));
            sel.Y = Math.Max(0, Math.Min(imgH - sel.Height, sel.Y));
        }

        public void ClearSelection()
        {
            if (sel.IsEmpty) return;
            sel = Rectangle.Empty;
            Invalidate();
            Raise(SelectionChanged);
        }

        public void SelectAll()
        {
            if (img == null) return;
            sel = new Rectangle(0, 0, imgW, imgH);
            Invalidate();
            Raise(SelectionChanged);
        }

        public void SetSelection(Rectangle r)
        {
            if (img == null) return;
            sel = r;
            // Any rectangle passed in is forced to at least 1×1 and then fitted inside the image.
            if (sel.Width < 1) sel.Width = 1;
            if (sel.Height < 1) sel.Height = 1;
            ClampSelection();
            Invalidate();
            Raise(SelectionChanged);
        }

        /// <summary>
        /// An existing selection keeps its top-left corner and width, and its height becomes
        /// width/ratio, limited by the room below. With a 300×300 box at y 400 in a 500-high image
        /// and ratio 2, height becomes 150 and is cut to 100, and width becomes 200.
        /// </summary>
        public void SetRatio(float r)
        {
            ratio = r;
            fixedSize = Size.Empty;
            if (HasSelection && r > 0)
            {
                int h = (int)Math.Round(sel.Width / r);
                if (sel.Y + h > imgH) h = imgH - sel.Y;
                int w = (int)Math.Round(h * r);
                sel = new Rectangle(sel.X, sel.Y, Math.Max(1, w), Math.Max(1, h));
                ClampSelection();
                Raise(SelectionChanged);
            }
            Invalidate();
        }

        /// <summary>
        /// A new fixed size is centred on the current selection, or on the image when there is
        /// none; an empty size leaves the selection as it is.
        /// </summary>
        public void SetFixedSize(Size s)
        {
            fixedSize = s;
            ratio = 0;
            if (!s.IsEmpty && img != null)
            {
                Point c = HasSelection ? new Point(sel.X + sel.Width / 2, sel.Y + sel.Height / 2)
                                       : new Point(imgW / 2, imgH / 2);
                sel = new Rectangle(c.X - s.Width / 2, c.Y - s.Height / 2, s.Width, s.Height);
                ClampSelection();
                Raise(SelectionChanged);
            }
            Invalidate();
        }

        /// <summary>
        /// Moves the box in image pixels; ClampSelection stops it at the image edge instead of
        /// letting it shrink.
        /// </summary>
        public void Nudge(int dx, int dy)
        {
            if (!HasSelection) return;
            sel.Offset(dx, dy);
            ClampSelection();
            Invalidate();
            Raise(SelectionChanged);
        }

        protected override void Dispose(bool disposing)
        {
            // Stops the animation, frees the cache, brush and timer; the displayed image is not
            // disposed here.
            if (disposing)
            {
                if (img != null && animated) ImageAnimator.StopAnimate(img, OnFrameChanged);
                DisposeScaled();
                checker.Dispose();
                hiQtimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
