using System.Drawing;
using System.Windows.Forms;

namespace QuietVoice
{
    /// <summary>
    /// The small bar that shows what the program is doing. It never takes the focus, because the
    /// text is typed into the window that has it.
    /// </summary>
    internal sealed class QuietStatusForm : Form
    {
        private readonly Label message = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White };
        private readonly ProgressBar meter = new ProgressBar { Dock = DockStyle.Bottom, Height = 6, Maximum = 100 };
        private readonly Timer meterTimer = new Timer { Interval = 100 };
        private volatile float level;

        public QuietStatusForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(40, 40, 40);
            Size = new Size(240, 40);
            Controls.Add(message);
            Controls.Add(meter);
            // The meter is redrawn on the UI thread from the last level the audio thread stored.
            meterTimer.Tick += (s, e) => meter.Value = (int)(level * 100);
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW: no focus on click, no taskbar button.
                parameters.ExStyle |= 0x08000000 | 0x00000080;
                return parameters;
            }
        }

        public void SetMessage(string text, bool recording)
        {
            message.Text = text;
            meter.Visible = recording;
            level = 0;
            meter.Value = 0;
            if (recording) meterTimer.Start();
            else meterTimer.Stop();
        }

        /// <summary>
        /// Called on the audio thread; it only stores the value, which is safe from any thread.
        /// </summary>
        public void SetLevel(float value)
        {
            level = System.Math.Max(0f, System.Math.Min(1f, value));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) meterTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
