/*
 * Shows a modal dialog with one label and one text box, prefilled with a default value. It returns
 * the typed text when OK is chosen, or null otherwise.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TordeLio
{
    /// <summary>
    /// 没有 Microsoft.VisualBasic 时，用它替代 Interaction.InputBox：一个浅色风格的小输入框。
    /// 返回 null 表示用户点了取消。
    /// </summary>
    internal static class TextPrompt
    {
        public static string Ask(IWin32Window owner, string title, string label, string def)
        {
            // The font is disposed together with the form once the dialog returns.
            using (Font font = new Font("Microsoft YaHei UI", 9f))
            using (Form f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false; f.MaximizeBox = false; f.ShowIcon = false;
                f.ClientSize = new Size(420, 128);
                f.Font = font;
                f.BackColor = Color.White;
                Label l = new Label(); l.Text = label; l.SetBounds(16, 14, 388, 20);
                TextBox tb = new TextBox(); tb.Text = def ?? ""; tb.SetBounds(16, 38, 388, 23);
                Button ok = new Button(); ok.Text = "确定"; ok.DialogResult = DialogResult.OK;
                ok.SetBounds(240, 80, 78, 28);
                Button cancel = new Button(); cancel.Text = "取消"; cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(326, 80, 78, 28);
                f.Controls.Add(l); f.Controls.Add(tb); f.Controls.Add(ok); f.Controls.Add(cancel);
                // Enter triggers OK and Esc triggers Cancel, through the dialog-result buttons.
                f.AcceptButton = ok; f.CancelButton = cancel;
                // Focuses the box and selects the default text, so typing replaces it.
                f.Shown += delegate { tb.Focus(); tb.SelectAll(); };
                // Closing the window also counts as not OK and returns null.
                return f.ShowDialog(owner) == DialogResult.OK ? tb.Text : null;
            }
        }
    }
}
