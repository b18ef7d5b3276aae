/*
 * Drives a running QuietVoice instance end to end, with its microphone input read from a generated
 * WAV named by the QUIETVOICE_MICROPHONE variable. Each test starts the app with fresh settings
 * and saved keys, then toggles recording through the tray item or a key. It then checks the app's
 * private fields, its result windows, the clipboard and target windows. Dictate is the shared
 * step, and it relies on the app's recording and busy fields to know when capture started and when
 * the outcome is settled. A refused speech key makes recognition fail, so the WAV is kept for
 * retry or inspection.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using QuietVoice;
using Xunit;

/// <summary>Jobs 4 to 9: dictation started with the shortcut or the tray item, with the microphone stand-in, and re-transcription.</summary>
public class DictationTests
{
    /// <summary>
    /// Final is the expected proofread output for the 1.5 s voiced segment, and Raw is the
    /// recognized text before polishing; the two differ only by the closing full stop.
    /// </summary>
    private const string Final = "约1.5秒语音。", Raw = "约1.5秒语音";

    /// <summary>
    /// The variable is set before RunningApp.Start so the launched app picks up the WAV, which has
    /// 1.5 s voiced then 3 s quiet, in 16 kHz 16-bit mono unless another format is passed.
    /// </summary>
    private static RunningApp StartWithMicrophone(string speechKey = Desktop.SpeechKey, WaveFormat format = null)
    {
        Environment.SetEnvironmentVariable("QUIETVOICE_MICROPHONE", Wav.Create(format ?? new WaveFormat(16000, 16, 1), (1.5, true), (3, false)));
        var program = RunningApp.Start(freshSettings: true);
        program.Save(speechKey, deepseekKey: Desktop.PolishKey);
        return program;
    }

    /// <summary>Records for the given time, toggled through the tray item unless told otherwise, and waits for the result.</summary>
    private static string Dictate(RunningApp program, int milliseconds = 2000, Action whileRecording = null, Action toggle = null)
    {
        // The same toggle both starts and stops recording, so it is called twice.
        toggle = toggle ?? (() => program.Click("开始 / 结束录音"));
        toggle();
        // Waiting for the recording flag before sleeping makes the duration count from actual
        // capture, not from the click.
        Desktop.WaitFor(() => program.Field<bool>("recording"), "recording");
        Thread.Sleep(milliseconds);
        // Runs after the sleep but before the stop toggle, so it still sees the app recording.
        whileRecording?.Invoke();
        toggle();
        // Both flags must be false: waiting on recording alone could return after the stop but
        // before recognition and insertion have settled.
        Desktop.WaitFor(() => !program.Field<bool>("busy") && !program.Field<bool>("recording"), "the result");
        // The path is returned after the run so callers can check whether the app kept or deleted
        // the recording.
        return program.Field<string>("wavPath");
    }

    [Fact]
    public void ShortcutDictationIsProofreadAndTypedIntoTheFocusedWindow()
    {
        using (var program = StartWithMicrophone())
        using (var target = new TargetWindow())
        {
            // Right Alt replaces the tray click here, and the status form's first control is read
            // on the UI thread while recording is still on.
            string wav = Dictate(program, toggle: () => Desktop.Keys("key Alt_R"), whileRecording: () =>
                Assert.Equal("正在聆听", Desktop.Run(() => Desktop.FindForm<QuietStatusForm>()?.Controls[0].Text)));
            Assert.Equal(Final, target.Finish());
            // After a successful typed insertion, the recording file is expected to be gone.
            Assert.False(File.Exists(wav));
        }
    }

    [Fact]
    public void BrowserTargetGetsPasteAndItsClipboardBack()
    {
        string browser = Path.Combine(Desktop.Home, "firefox");
        // A system dialog program copied under a browser's name makes the target window count as a
        // browser, which takes the paste path.
        if (!File.Exists(browser)) File.Copy("/usr/bin/zenity", browser);
        using (var program = StartWithMicrophone())
        using (var target = new TargetWindow(browser))
        {
            // The clipboard is seeded so the test can check it is put back after the paste.
            Desktop.Run(() => Clipboard.SetText("earlier"));
            Dictate(program);
            // The text stays on the clipboard for 500 ms while the browser reads it.
            Assert.Equal(Final, Desktop.Run(() => Clipboard.GetText()));
            Assert.Equal(Final, target.Finish());
            // Read once after the restore: Mono's clipboard calls run pending timers, and polling
            // would run the restore inside a read.
            Thread.Sleep(1000);
            Assert.Equal("earlier", Desktop.Run(() => Clipboard.GetText()));
        }
    }

    [Fact]
    public void RecordingUnderHalfASecondLeavesNothing()
    {
        using (var program = StartWithMicrophone())
        using (var target = new TargetWindow())
        {
            // With no sleep between the toggles, the recording stays shorter than half a second,
            // so no text, file or result window should remain.
            string wav = Dictate(program, 0);
            // Gives any late deletion or window time to show up before the assertions.
            Thread.Sleep(1000);
            Assert.False(File.Exists(wav));
            Assert.Equal("", target.Finish());
            Assert.Null(Desktop.FindForm<QuietResultForm>());
        }
    }

    [Fact]
    public void EscapeCancelsTheRecording()
    {
        using (var program = StartWithMicrophone())
        using (var target = new TargetWindow())
        {
            program.Click("开始 / 结束录音");
            Desktop.WaitFor(() => program.Field<bool>("recording"), "recording");
            // The path is captured while recording, because the cancel is expected to delete that
            // file.
            string wav = program.Field<string>("wavPath");
            Thread.Sleep(1000);
            Desktop.Keys("key Escape");
            // The wait includes the file's removal, so Escape must clear both flags and delete the
            // WAV.
            Desktop.WaitFor(() => !program.Field<bool>("recording") && !program.Field<bool>("busy") && !File.Exists(wav), "the cancel");
            Assert.Equal("", target.Finish());
        }
    }

    [Fact]
    public void TextWaitsWhenFocusMovedAndIsInsertedIntoTheOriginalWindow()
    {
        using (var program = StartWithMicrophone())
        using (var target = new TargetWindow())
        using (var other = new TargetWindow())
        {
            target.Focus();
            // Focus moves to the other window mid-recording, so the app should hold the text in a
            // result window instead of typing into the wrong one.
            Dictate(program, whileRecording: other.Focus);
            var result = Desktop.WaitForForm<QuietResultForm>();
            Assert.Equal(Final, Desktop.Run(() => result.Body.Text));
            // Post queues the click without waiting for it, and the next wait watches for the
            // form's disposal.
            Desktop.Post(() => result.InsertButton.PerformClick());
            Desktop.WaitFor(() => result.IsDisposed, "the result window to close");
            Assert.Equal(Final, target.Finish());
            Assert.Equal("", other.Finish());
        }
    }

    [Fact]
    public void FailedRecognitionKeepsTheRecordingForRetry()
    {
        using (var program = StartWithMicrophone(speechKey: "refused-key"))
        {
            string wav = Dictate(program);
            // A visible RetryButton marks the recovery form, whose control texts must include the
            // kept WAV path.
            var recovery = Desktop.WaitForForm<QuietResultForm>(form => form.RetryButton.Visible);
            Assert.True(File.Exists(wav));
            Assert.Contains(wav, Desktop.Run(() => string.Join(" ", recovery.Controls.Cast<Control>().Select(control => control.Text))));
            // Saving the working key before the retry lets the same kept file be recognized
            // successfully.
            program.Save(Desktop.SpeechKey, deepseekKey: Desktop.PolishKey);
            Desktop.Post(() => recovery.RetryButton.PerformClick());
            var result = Desktop.WaitForForm<QuietResultForm>(form => form.Text == "转写结果");
            Assert.Equal(Final, Desktop.Run(() => result.Body.Text));
        }
    }

    [Fact]
    public void SettingsRetranscribeAChosenWav()
    {
        using (var program = StartWithMicrophone())
        {
            var settings = program.OpenSettings();
            Desktop.Post(() => settings.RetryButton.PerformClick());
            var picker = Desktop.WaitForForm<Form>(form => form.Text == "选择要重新转写的录音");
            // The picker is focused by its window handle through the key tool, then a freshly
            // created WAV path is typed and confirmed.
            Desktop.Keys("windowfocus --sync " + Desktop.Run(() => picker.Handle.ToInt64()));
            Desktop.Keys("type " + Wav.Create((1.5, true), (0.5, false)));
            Desktop.Keys("key Return");
            var result = Desktop.WaitForForm<QuietResultForm>(form => form.Text == "转写结果");
            Assert.Equal(Final, Desktop.Run(() => result.Body.Text));
        }
    }

    [Fact]
    public void LastTranscriptSwitchesBetweenRawAndFinal()
    {
        using (var program = StartWithMicrophone())
        using (var target = new TargetWindow())
        {
            Dictate(program);
            program.Click("查看上次转写");
            var last = Desktop.WaitForForm<QuietResultForm>(form => form.Text == "上次转写");
            Assert.Equal(Final, Desktop.Run(() => last.Body.Text));
            // On the last-transcript form, these buttons switch the body between raw and final
            // text; Run waits for each click, so the body is read afterwards.
            Desktop.Run(() => last.RetryButton.PerformClick());
            Assert.Equal(Raw, Desktop.Run(() => last.Body.Text));
            Desktop.Run(() => last.InsertButton.PerformClick());
            Assert.Equal(Final, Desktop.Run(() => last.Body.Text));
        }
    }

    /// <summary>
    /// Three inputs that are not 16-bit mono: 24-bit, 32-bit float and 16-bit stereo.
    /// </summary>
    public static TheoryData<WaveFormat> Formats => new TheoryData<WaveFormat>
    {
        new WaveFormat(16000, 24, 1), WaveFormat.CreateIeeeFloatWaveFormat(16000, 1), new WaveFormat(16000, 16, 2),
    };

    [Theory]
    [MemberData(nameof(Formats))]
    public void MicrophoneFormatsAreRecordedAs16BitMono(WaveFormat format)
    {
        // A refused key keeps the recording, whose samples are then read back.
        using (var program = StartWithMicrophone("refused-key", format))
        {
            string wav = Dictate(program);
            Desktop.WaitForForm<QuietResultForm>(form => form.RetryButton.Visible);
            using (var reader = new WaveFileReader(wav))
            {
                // Whatever the microphone format, the saved file must be 16 kHz 16-bit mono.
                Assert.Equal(new WaveFormat(16000, 16, 1), reader.WaveFormat);
                var samples = new byte[reader.Length];
                reader.Read(samples, 0, samples.Length);
                // The peak is the largest absolute 16-bit sample across the data, read as
                // little-endian pairs; a wrong scale or channel mix in conversion would move it
                // out of the asserted band.
                int peak = Enumerable.Range(0, samples.Length / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(samples, i * 2)));
                Assert.InRange(peak, 9700, 9900);
            }
        }
    }
}
