using System;
using System.Windows.Forms;

namespace QuietVoice
{
    /// <summary>
    /// The settings window. VoiceApp reads the fields when SaveButton is clicked; the order of the
    /// two lists must stay the order of the codes VoiceApp maps their indexes to.
    /// </summary>
    internal sealed class QuietSettingsForm : Form
    {
        public readonly TextBox SpeechKey = new TextBox { Width = 300 };
        public readonly TextBox DeepSeekKey = new TextBox { Width = 300 };
        public readonly CheckBox Polish = new CheckBox { Text = "整理（用 DeepSeek 校对标点和口头禅）", AutoSize = true };
        public readonly ComboBox RecognitionProfile = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        public readonly ComboBox Shortcut = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        public readonly Button SaveButton = new Button { Text = "保存", AutoSize = true };
        public readonly Button GuideButton = new Button { Text = "使用指南", AutoSize = true };
        public readonly Button RetryButton = new Button { Text = "重新转写录音…", AutoSize = true };

        public QuietSettingsForm(string speechKey, string deepseekKey, bool polish, string shortcut, string recognitionProfile)
        {
            Text = "Quiet Voice 设置";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.CenterScreen;
            SpeechKey.Text = speechKey;
            DeepSeekKey.Text = deepseekKey;
            Polish.Checked = polish;
            RecognitionProfile.Items.AddRange(new object[] { "原文（raw）", "顺滑（smooth）", "AI 热词（ai）" });
            RecognitionProfile.SelectedIndex = Array.IndexOf(new[] { "raw", "smooth", "ai" }, recognitionProfile);
            Shortcut.Items.AddRange(new object[] { "单击右 Alt", "单击右 Ctrl", "F8", "Ctrl+Alt+Space" });
            Shortcut.SelectedIndex = Array.IndexOf(new[] { "RightAlt", "RightCtrl", "F8", "CtrlAltSpace" }, shortcut);
            TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
            table.Controls.Add(new Label { Text = "豆包语音 API Key", AutoSize = true });
            table.Controls.Add(SpeechKey);
            table.Controls.Add(new Label { Text = "DeepSeek API Key", AutoSize = true });
            table.Controls.Add(DeepSeekKey);
            table.Controls.Add(new Label { Text = "识别方式", AutoSize = true });
            table.Controls.Add(RecognitionProfile);
            table.Controls.Add(new Label { Text = "快捷键", AutoSize = true });
            table.Controls.Add(Shortcut);
            table.Controls.Add(new Label());
            table.Controls.Add(Polish);
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.AddRange(new Control[] { SaveButton, GuideButton, RetryButton });
            table.Controls.Add(new Label());
            table.Controls.Add(buttons);
            Controls.Add(table);
        }
    }
}
