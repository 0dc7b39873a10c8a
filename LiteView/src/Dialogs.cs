using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LiteView {
    /// <summary>읽기 전용 글(이미지 정보, 단축키 도움말)과 닫기 단추 하나.</summary>
    internal class TextDialog : DialogBase {
        public TextDialog(string title, string text) : base(title) {
            // Callers pass "\n"-separated text; Lines gives the box the line breaks it needs.
            string[] lines = (text ?? "").Replace("\r", "").TrimEnd('\n').Split('\n');
            Size need = TextRenderer.MeasureText(string.Join("\n", lines), Ui.Font);
            int maxW = Ui.S(640), maxH = Ui.S(520);
            // Room for the vertical bar is always kept, so it never pushes a line out of view.
            int w = need.Width + Ui.S(16) + SystemInformation.VerticalScrollBarWidth;
            int h = need.Height + Ui.S(12) + (w > maxW ? SystemInformation.HorizontalScrollBarHeight : 0);
            TextBox box = new TextBox {
                Multiline = true, ReadOnly = true, WordWrap = false, Lines = lines,
                BackColor = SystemColors.Window, Margin = new Padding(0),
                ScrollBars = (w > maxW ? ScrollBars.Horizontal : ScrollBars.None) | (h > maxH ? ScrollBars.Vertical : ScrollBars.None),
                Size = new Size(Math.Max(Ui.S(320), Math.Min(maxW, w)), Math.Min(maxH, h)) };
            Body.Controls.Add(box);

            Button close = Ui.Btn("닫기", null); close.DialogResult = DialogResult.OK;
            close.Anchor = AnchorStyles.Right;
            close.Margin = new Padding(0, Ui.S(14), 0, 0);
            AcceptButton = close; CancelButton = close;
            Body.Controls.Add(close);
            // Focus lands on the box so the keys scroll it; without this the whole text starts out
            // selected.
            Shown += delegate { box.Select(0, 0); box.ScrollToCaret(); };
        }
    }

    /// <summary>한 줄 입력(이름 바꾸기).</summary>
    internal class InputDialog : DialogBase {
        private readonly TextBox box;
        public string Value;

        public InputDialog(string title, string prompt, string value) : base(title) {
            Value = value ?? "";
            Label label = Ui.L(prompt); label.Margin = new Padding(3, 0, 3, Ui.S(2));
            box = new TextBox { Width = Ui.S(360), Text = Value, Margin = new Padding(3, Ui.S(3), 3, 3) };
            Body.Controls.Add(label); Body.Controls.Add(box);
            AddButtons("확인");
            // Only the name before the extension is selected, so typing replaces "IMG_1" of
            // "IMG_1.jpg" and keeps ".jpg".
            Shown += delegate {
                int dot = box.Text.LastIndexOf('.');
                box.Focus();
                box.Select(0, dot > 0 ? dot : box.Text.Length);
            };
        }

        protected override bool Accept() { Value = box.Text; return true; }
    }

    /// <summary>JPEG 저장 품질 1~100: 숫자 상자와 슬라이더가 같은 값을 보인다.</summary>
    internal class QualityDialog : DialogBase {
        private readonly NumericUpDown num;
        public int Quality;

        public QualityDialog(int quality) : base("JPEG 저장 품질") {
            Quality = Math.Max(1, Math.Min(100, quality));
            num = Ui.Num(1, 100, Quality, 64);
            TrackBar bar = new TrackBar {
                Minimum = 1, Maximum = 100, Value = Quality, TickFrequency = 10,
                SmallChange = 1, LargeChange = 10, Width = Ui.S(300) };
            // Each handler only assigns a different value, so the pair settles after one round.
            bar.ValueChanged += delegate { if (num.Value != bar.Value) num.Value = bar.Value; };
            num.ValueChanged += delegate { if (bar.Value != (int)num.Value) bar.Value = (int)num.Value; };

            Body.Controls.Add(Ui.Row(Ui.L("JPEG 품질 (1~100)"), num));
            Body.Controls.Add(bar);
            Label hint = Ui.L("높을수록 화질이 좋고 파일이 커집니다. (보통 85~95)");
            hint.ForeColor = SystemColors.GrayText; Body.Controls.Add(hint);
            AddButtons("확인");
        }

        protected override bool Accept() { Quality = (int)num.Value; return true; }
    }

    /// <summary>크기 변경: 픽셀, 퍼센트, 긴 변 기준 중 하나와 보간 방식.</summary>
    internal class ResizeDialog : DialogBase {
        private static readonly InterpolationMode[] modes =
            { InterpolationMode.HighQualityBicubic, InterpolationMode.HighQualityBilinear, InterpolationMode.NearestNeighbor };
        private readonly Size current;
        private readonly RadioButton byPixels, byPercent, byLongSide;
        private readonly NumericUpDown width, height, percent, longSide;
        private readonly CheckBox keepRatio;
        private readonly ComboBox quality;
        private bool linking;
        public Size ResultSize;
        public InterpolationMode Mode = InterpolationMode.HighQualityBicubic;

        public ResizeDialog(Size current) : base("크기 변경") {
            this.current = ResultSize = current;
            byPixels = Radio("픽셀 지정", true);
            byPercent = Radio("퍼센트", false);
            byLongSide = Radio("긴 변 기준", false);
            width = Ui.Num(1, 100000, Math.Max(1, current.Width), 80);
            height = Ui.Num(1, 100000, Math.Max(1, current.Height), 80);
            percent = Ui.Num(1, 1000, 50, 80);
            longSide = Ui.Num(1, 100000, Math.Max(1, Math.Max(current.Width, current.Height)), 80);
            keepRatio = Ui.Check("가로세로 비율 유지", true);
            keepRatio.Margin = new Padding(Ui.S(119), Ui.S(3), 3, Ui.S(3));
            quality = Ui.Combo(200, "고품질 (바이큐빅)", "부드럽게 (바이리니어)", "픽셀 유지 (최근접)");

            // Radios in separate rows do not group themselves, so each one clears the others.
            foreach (RadioButton r in new[] { byPixels, byPercent, byLongSide })
                r.CheckedChanged += (s, e) => { if (((RadioButton)s).Checked) Untick((RadioButton)s); };
            // Typing in a box picks its way of sizing; merely tabbing through does not. Nothing
            // here may read Value, which would commit the half-typed number.
            width.TextChanged += delegate { byPixels.Checked = true; };
            height.TextChanged += delegate { byPixels.Checked = true; };
            percent.TextChanged += delegate { byPercent.Checked = true; };
            longSide.TextChanged += delegate { byLongSide.Checked = true; };
            width.ValueChanged += delegate { Link(width, height, current.Height, current.Width); };
            height.ValueChanged += delegate { Link(height, width, current.Width, current.Height); };
            keepRatio.CheckedChanged += delegate { if (keepRatio.Checked) Link(width, height, current.Height, current.Width); };

            Body.Controls.Add(Ui.L("현재 크기: " + current.Width + " × " + current.Height + " 픽셀"));
            Body.Controls.Add(Ui.Row(byPixels, width, Ui.L("×"), height));
            Body.Controls.Add(keepRatio);
            Body.Controls.Add(Ui.Row(byPercent, percent, Ui.L("%")));
            Body.Controls.Add(Ui.Row(byLongSide, longSide, Ui.L("픽셀")));
            Body.Controls.Add(Ui.Row(Ui.L("보간 방식"), quality));
            AddButtons("확인");
        }

        private static RadioButton Radio(string text, bool on) {
            return new RadioButton { Text = text, Checked = on, AutoSize = true, MinimumSize = new Size(Ui.S(110), 0),
                                     Margin = new Padding(3, Ui.S(6), 3, 3) };
        }

        private void Untick(RadioButton keep) {
            foreach (RadioButton r in new[] { byPixels, byPercent, byLongSide }) if (r != keep) r.Checked = false;
        }

        /// <summary>비율 유지일 때 바뀐 쪽에 맞춰 다른 쪽을 고친다.</summary>
        private void Link(NumericUpDown changed, NumericUpDown other, int otherSide, int changedSide) {
            if (keepRatio.Checked && !linking && changedSide > 0) {
                linking = true;
                other.Value = Math.Min(other.Maximum, Math.Max(1, (int)Math.Round((double)changed.Value * otherSide / changedSide)));
                linking = false;
            }
        }

        private Size Compute() {
            if (byPixels.Checked) return new Size((int)width.Value, (int)height.Value);
            double f = byPercent.Checked ? (double)percent.Value / 100
                                         : (double)longSide.Value / Math.Max(1, Math.Max(current.Width, current.Height));
            // Each side is at least 1 pixel, as in batch conversion.
            return new Size(Math.Max(1, (int)Math.Round(current.Width * f)), Math.Max(1, (int)Math.Round(current.Height * f)));
        }

        protected override bool Accept() {
            // Reading Value commits a number still being typed, which can move the other box
            // through the ratio link, so the first Compute only settles the boxes.
            Compute();
            ResultSize = Compute();
            Mode = modes[Math.Max(0, quality.SelectedIndex)];
            return true;
        }
    }

    /// <summary>선택 영역을 숫자로 지정하고, 고정 크기로 쓸지 고른다.</summary>
    internal class SelectionInputDialog : DialogBase {
        private readonly Size image;
        private readonly NumericUpDown x, y, w, h;
        private readonly CheckBox fixedBox;
        public Rectangle Result;
        public bool Fixed;

        public SelectionInputDialog(Rectangle initial, Size imageSize, bool @fixed) : base("선택 영역 지정") {
            image = imageSize; Result = initial; Fixed = @fixed;
            // The ranges reach past the image on purpose, so Accept is what refuses such values.
            x = Ui.Num(-100000, 100000, initial.X, 90);
            y = Ui.Num(-100000, 100000, initial.Y, 90);
            w = Ui.Num(0, 100000, initial.Width, 90);
            h = Ui.Num(0, 100000, initial.Height, 90);
            fixedBox = Ui.Check("고정 크기 (드래그하면 이 크기로 선택)", @fixed);

            Body.Controls.Add(Ui.L("이미지 크기: " + imageSize.Width + " × " + imageSize.Height + " 픽셀"));
            Body.Controls.Add(Ui.Row(Cap("X"), x, Cap("Y"), y));
            Body.Controls.Add(Ui.Row(Cap("너비"), w, Cap("높이"), h));
            Body.Controls.Add(fixedBox);
            AddButtons("확인");
        }

        private static Label Cap(string text) {
            Label l = Ui.L(text); l.MinimumSize = new Size(Ui.S(40), 0);
            return l;
        }

        protected override bool Accept() {
            Rectangle r = new Rectangle((int)x.Value, (int)y.Value, (int)w.Value, (int)h.Value);
            string why = null;
            if (r.Width < 1 || r.Height < 1) why = "너비와 높이는 1 이상이어야 합니다.";
            else if (r.X < 0 || r.Y < 0 || r.Right > image.Width || r.Bottom > image.Height)
                why = "선택 영역이 이미지 밖으로 나갑니다 (이미지 크기 " + image.Width + " × " + image.Height + ").";
            if (why != null) {
                MessageBox.Show(this, why, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            Result = r; Fixed = fixedBox.Checked;
            return true;
        }
    }
}
