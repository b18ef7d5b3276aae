using System.Drawing;
using System.Windows.Forms;

namespace QuietVoice
{
    /// <summary>
    /// Holds a text for the user to check, edit and copy; callers show and wire the insert and
    /// retry buttons they need.
    /// </summary>
    internal sealed class QuietResultForm : Form
    {
        public readonly TextBox Body = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        public readonly Button CopyButton = new Button { Text = "复制", AutoSize = true };
        public readonly Button InsertButton = new Button { Text = "插入原输入框", AutoSize = true, Visible = false };
        public readonly Button RetryButton = new Button { Text = "重新转写", AutoSize = true, Visible = false };

        public QuietResultForm(string title, string subtitle, string text, string footer)
        {
            Text = title;
            Size = new Size(480, 320);
            StartPosition = FormStartPosition.CenterScreen;
            Body.Text = text;
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { CopyButton, InsertButton, RetryButton });
            Controls.Add(Body);
            Controls.Add(new Label { Text = subtitle, Dock = DockStyle.Top, AutoSize = false, Height = 36 });
            Controls.Add(buttons);
            Controls.Add(new Label { Text = footer, Dock = DockStyle.Bottom, AutoSize = false, Height = 32, ForeColor = Color.Gray });
        }
    }
}
