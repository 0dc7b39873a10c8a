using System;
using System.Drawing;
using System.Windows.Forms;

namespace LiteView {
    /// <summary>
    /// 모든 창이 함께 쓰는 글꼴, DPI 배율과 컨트롤 만들기. Sizes passed in are at 96 dpi and go
    /// through S, so Ui.S(14) is 14 px at 96 dpi and 21 px at 144 dpi.
    /// </summary>
    internal static class Ui {
        public static readonly Font Font = new Font("Malgun Gothic", 9f);
        private static readonly float scale = ReadScale();

        private static float ReadScale() {
            // Without a screen to ask, the scale stays 1.
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f; }
            catch { return 1f; }
        }

        public static int S(int px) { return (int)Math.Round(px * scale); }

        public static Button Btn(string text, EventHandler click) {
            Button b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(S(88), S(28)),
                                    Padding = new Padding(S(6), 0, S(6), 0) };
            if (click != null) b.Click += click;
            return b;
        }

        /// <summary>왼쪽에서 오른쪽으로 늘어서는 한 줄.</summary>
        public static FlowLayoutPanel Row(params Control[] items) {
            FlowLayoutPanel row = new FlowLayoutPanel {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
            row.Controls.AddRange(items);
            return row;
        }

        /// <summary>
        /// The top margin lines the text up with the buttons and boxes beside it in a Row.
        /// </summary>
        public static Label L(string text) {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(3, S(7), 3, 3) };
        }

        public static Label Header(string text) {
            Label h = L(text);
            h.Font = new Font(Font, FontStyle.Bold);
            h.Margin = new Padding(0, S(12), 0, S(2));
            return h;
        }

        public static CheckBox Check(string text, bool on) {
            return new CheckBox { Text = text, Checked = on, AutoSize = true, Margin = new Padding(3, S(3), 3, S(3)) };
        }

        /// <summary>고를 수만 있는 목록, 첫 항목이 선택된 채로.</summary>
        public static ComboBox Combo(int width, params string[] items) {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(width),
                                        Margin = new Padding(3, S(4), 3, 3) };
            c.Items.AddRange(items);
            if (items.Length > 0) c.SelectedIndex = 0;
            return c;
        }

        public static NumericUpDown Num(int min, int max, int value, int width) {
            return new NumericUpDown { Minimum = min, Maximum = max, Value = value,
                                       Width = S(width), Margin = new Padding(3, S(4), 3, 3) };
        }

        /// <summary>1234567 → "1.2 MB".</summary>
        public static string FileSize(long bytes) {
            if (bytes < 1024) return bytes + " B";
            string[] units = { "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = -1;
            do { v /= 1024; i++; } while (v >= 1024 && i < units.Length - 1);
            return v.ToString(v < 10 ? "0.0" : "0") + " " + units[i];
        }
    }
}
