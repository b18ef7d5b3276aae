using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using QuietVoice;
using Xunit;

/// <summary>Jobs 1, 2, 3, 10 and 11: start, settings, shortcut, guide and exit.</summary>
public class AppTests
{
    [Fact]
    public void StartShowsTrayHidesAndOpensSettingsWithoutKey()
    {
        using (var program = RunningApp.Start(freshSettings: true))
        {
            Desktop.WaitForForm<QuietSettingsForm>();
            Assert.False(Desktop.Run(() => program.App.Visible));
            Assert.Equal("Quiet Voice", Desktop.Run(() => program.Tray.Text));
            Assert.True(Desktop.Run(() => program.Tray.Visible));
            Assert.Equal(new[] { "设置", "查看上次转写", "开始 / 结束录音", "动画使用指南", "退出" },
                Desktop.Run(() => program.Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray()));
        }
    }

    [Fact]
    public void SettingsAreSavedEncryptedAndLoadedAtNextStart()
    {
        using (var program = RunningApp.Start(freshSettings: true))
            program.Save("speech-key-1", shortcut: 1, deepseekKey: "deepseek-key-1", polish: false, profile: 2);
        Assert.DoesNotContain("speech-key-1", Encoding.UTF8.GetString(File.ReadAllBytes(Desktop.SettingsFile)));
        using (var program = RunningApp.Start())
        {
            var settings = program.OpenSettings();
            Assert.Equal(new object[] { "speech-key-1", "deepseek-key-1", false, 1, 2 }, Desktop.Run(() => new object[] {
                settings.SpeechKey.Text, settings.DeepSeekKey.Text, settings.Polish.Checked, settings.Shortcut.SelectedIndex, settings.RecognitionProfile.SelectedIndex }));
        }
    }

    [Fact]
    public void TapOfRightAltAndChosenF8ToggleRecording()
    {
        Environment.SetEnvironmentVariable("QUIETVOICE_MICROPHONE", null);
        using (var program = RunningApp.Start(freshSettings: true))
        {
            program.Save(Desktop.SpeechKey);
            // Without a microphone the toggle ends in the program's own message.
            Desktop.Keys("key Alt_R");
            Desktop.CloseMessage("无法录音");
            Desktop.Keys("keydown Alt_R key a keyup Alt_R");
            Assert.False(Desktop.HasMessage());
            program.Save(Desktop.SpeechKey, shortcut: 2);
            Desktop.Keys("key Alt_R");
            Assert.False(Desktop.HasMessage());
            Desktop.Keys("key F8");
            Desktop.CloseMessage("无法录音");
        }
    }

    [Fact]
    public void HotkeyHeldByAnotherProgramIsReported()
    {
        using (var other = new OtherProgram())
        {
            other.Grab(OtherProgram.F8);
            using (var program = RunningApp.Start(freshSettings: true))
            {
                program.Save(Desktop.SpeechKey, shortcut: 2);
                Desktop.CloseMessage("Quiet Voice");
            }
        }
    }

    [Fact]
    public void GuideOpensFromTrayAndSettings()
    {
        // A stand-in for the browser on PATH records what it was asked to open.
        string bin = Path.Combine(Desktop.Home, "bin"), opened = Path.Combine(bin, "opened");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> " + opened + "\n");
        Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        using (var program = RunningApp.Start(freshSettings: true))
        {
            program.Click("动画使用指南");
            var settings = Desktop.WaitForForm<QuietSettingsForm>();
            Desktop.Post(() => settings.GuideButton.PerformClick());
            Desktop.WaitFor(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2, "the guide to open twice");
            string guide = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "使用指南.html");
            Assert.All(File.ReadAllLines(opened), line => Assert.Equal(guide, line));
        }
    }

    [Fact]
    public void ExitStopsRecordingAndRemovesTrayAndHotkeys()
    {
        Environment.SetEnvironmentVariable("QUIETVOICE_MICROPHONE", Wav.Create((5, true)));
        using (var program = RunningApp.Start(freshSettings: true))
        using (var other = new OtherProgram())
        {
            program.Save(Desktop.SpeechKey, shortcut: 2);
            var tray = program.Tray;
            Desktop.Keys("key F8");
            Desktop.WaitFor(() => program.Field<bool>("recording"), "recording");
            program.Click("退出");
            Desktop.WaitFor(() => program.App.IsDisposed, "exit");
            Assert.False(Desktop.Run(() => tray.Visible));
            // F8 and Escape are free again: another program can grab them and receives the keys.
            other.Grab(OtherProgram.F8);
            other.Grab(OtherProgram.Escape);
            Desktop.Keys("key F8 Escape");
            Assert.Equal(4, other.ReceivedKeys());
        }
    }
}

public class ShortcutTapDetectorTests
{
    private const uint RightAlt = 0xA5;

    [Fact]
    public void TapIsReportedOnceOnReleaseAndRepeatsKeepIt()
    {
        var detector = new ShortcutTapDetector();
        Assert.False(detector.Handle(RightAlt, true, false, RightAlt));
        Assert.False(detector.Handle(RightAlt, true, false, RightAlt));
        Assert.True(detector.Handle(RightAlt, false, true, RightAlt));
        Assert.False(detector.Handle(RightAlt, false, true, RightAlt));
    }

    [Fact]
    public void OtherKeyDuringPressSpoilsOnlyThatPress()
    {
        var detector = new ShortcutTapDetector();
        detector.Handle(RightAlt, true, false, RightAlt);
        detector.Handle('A', true, false, RightAlt);
        Assert.False(detector.Handle(RightAlt, false, true, RightAlt));
        detector.Handle(RightAlt, true, false, RightAlt);
        Assert.True(detector.Handle(RightAlt, false, true, RightAlt));
    }

    [Fact]
    public void ResetForgetsPressAndOtherKeysNeverTap()
    {
        var detector = new ShortcutTapDetector();
        detector.Handle(RightAlt, true, false, RightAlt);
        detector.Reset();
        Assert.False(detector.Handle(RightAlt, false, true, RightAlt));
        detector.Handle(0xA3, true, false, RightAlt);
        Assert.False(detector.Handle(0xA3, false, true, RightAlt));
    }
}
