using System.Drawing;
using System.Windows.Forms;

namespace CamsXmlSigLib
{
    /// <summary>
    /// Asks for the token's user PIN in a masked box. Enter (or the OK button) sets pin to what was
    /// typed; Esc, the cancel button or closing the window leave it null.
    /// </summary>
    public class PinDialog : Form
    {
        public string pin;

        public PinDialog()
        {
            TextBox pinBox = new TextBox() { UseSystemPasswordChar = true, Location = new Point(12, 36), Width = 260 };
            Button ok = new Button() { Text = "Đồng ý", DialogResult = DialogResult.OK, Location = new Point(116, 70) };
            Button cancel = new Button() { Text = "Hủy bỏ", DialogResult = DialogResult.Cancel, Location = new Point(197, 70) };
            ok.Click += (sender, e) => pin = pinBox.Text;

            Text = "Nhập mã PIN";
            ClientSize = new Size(284, 106);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(new Label() { Text = "Vui lòng nhập mã PIN của Usb Token:", Location = new Point(12, 12), AutoSize = true });
            Controls.Add(pinBox);
            Controls.Add(ok);
            Controls.Add(cancel);
        }
    }
}
