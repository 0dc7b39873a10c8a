using System.Drawing;
using System.Windows.Forms;

namespace LiteView {
    /// <summary>대화상자의 골격: 고정 크기 창과 위에서 아래로 쌓이는 본문.</summary>
    internal class DialogBase : Form {
        protected readonly FlowLayoutPanel Body;

        public DialogBase(string title) {
            Text = title; Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            AutoSize = true;
            // GrowAndShrink lets the fixed dialog size itself to the body panel, so subclasses add
            // controls to Body and never set a size.
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            Body = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(Ui.S(14)), Location = Point.Empty
            };
            Controls.Add(Body);
        }

        /// <summary>
        /// 확인·취소. Accept가 거짓이면 대화상자가 닫히지 않는다.
        /// </summary>
        protected void AddButtons(string okText) {
            Button ok = Ui.Btn(okText, null);
            Button cancel = Ui.Btn("취소", null); cancel.DialogResult = DialogResult.Cancel;
            // DialogResult is set only once Accept agrees, so a failed Accept leaves the dialog
            // open with its input intact (Mono closes a modal form as soon as it is set).
            ok.Click += delegate { if (Accept()) DialogResult = DialogResult.OK; };
            AcceptButton = ok; CancelButton = cancel;

            FlowLayoutPanel row = Ui.Row(ok, cancel);
            row.Margin = new Padding(0, Ui.S(14), 0, 0);
            // In a top-down flow panel, a right anchor pushes the button row to the right edge of
            // the widest control above it.
            row.Anchor = AnchorStyles.Right;
            Body.Controls.Add(row);
        }

        protected virtual bool Accept() { return true; }
    }
}
