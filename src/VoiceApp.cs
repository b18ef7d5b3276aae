/*
 * Runs as a hidden tray form that records the microphone on a shortcut, streams each buffer to a
 * live recognition session while also writing a mono 16-bit WAV, then optionally polishes the text
 * and types or pastes it into the window that was in front when recording began. Toggle starts and
 * stops a recording; the capture callback converts and fans out each buffer; a background task
 * waits for capture to stop before ProcessAudio posts the result back to the UI thread with
 * BeginInvoke. The recording, busy, targetWindow, wavPath and liveSession fields are shared across
 * these steps, and busy blocks new toggles while a task runs. Settings are kept encrypted per
 * Windows user with DPAPI, and a WAV whose recognition failed is kept so it can be retried.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using QuietVoice;

/// <summary>
/// The form stays invisible (zero opacity, minimized, hidden on Shown); it supplies a window handle
/// for hotkey messages and a UI thread for BeginInvoke.
/// </summary>
internal sealed class VoiceApp : Form {
    /// <summary>
    /// Matches the low-level keyboard hook callback signature. The instance is stored in
    /// keyboardHook so the garbage collector cannot reclaim it while the native hook still calls
    /// it.
    /// </summary>
    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardEvent {
        /// <summary>
        /// Mirrors KBDLLHOOKSTRUCT; only vkCode is read.
        /// </summary>
        public uint vkCode, scanCode, flags, time;
        public IntPtr extra;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT {
        public int type;
        public InputUnion data;
    }
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion {
        [FieldOffset(0)] public KEYBDINPUT keyboard;
        [FieldOffset(0)] public MOUSEINPUT mouse;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT {
        public ushort vk, scan;
        public uint flags, time;
        public IntPtr extra;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT {
        public int dx, dy;
        public uint mouseData, flags, time;
        public IntPtr extra;
    }
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int idHook, HookProc callback, IntPtr module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Auto)] private static extern IntPtr GetModuleHandle(string moduleName);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    /// <summary>
    /// SendInput returns how many events were injected, and callers compare that with the count
    /// they sent.
    /// </summary>
    [DllImport("user32.dll", SetLastError=true)] private static extern uint SendInput(uint count, INPUT[] inputs, int size);
    private readonly NotifyIcon tray;
    private readonly QuietStatusForm status;
    private readonly JavaScriptSerializer json;
    private readonly string dataDir;
    /// <summary>
    /// An empty volcKey means recognition is not configured; Toggle opens settings instead of
    /// recording.
    /// </summary>
    private string volcKey = "", deepseekKey = "";
    private bool polish = true;
    /// <summary>
    /// One of "raw", "smooth" or "ai", matching the profile list in ShowSettings.
    /// </summary>
    private string recognitionProfile = "smooth";
    /// <summary>
    /// One of "RightAlt", "RightCtrl", "F8" or "CtrlAltSpace". The last two use RegisterHotKey, and
    /// the others use the keyboard hook.
    /// </summary>
    private string shortcut = "RightAlt";
    private HookProc keyboardHook;
    private IntPtr hookHandle = IntPtr.Zero;
    /// <summary>
    /// Receives every key down and up from the hook and returns true when a Toggle should run.
    /// </summary>
    private readonly ShortcutTapDetector tapDetector = new ShortcutTapDetector();
    /// <summary>
    /// recording is true between a successful start and stop. busy is true while a stop, cancel or
    /// retry task runs, and it is cleared on the UI thread.
    /// </summary>
    private bool recording, busy;
    /// <summary>
    /// The window that was in front when recording started. Insertion only proceeds while it is
    /// still the foreground window.
    /// </summary>
    private IntPtr targetWindow;
    private string wavPath;
    private DateTime started;
    private WasapiCapture capture;
    private WaveFileWriter recordingWriter;
    /// <summary>
    /// Lets the capture callback flush the WAV at most every 500 ms.
    /// </summary>
    private DateTime lastWriterFlush;
    /// <summary>
    /// Set by RecordingStopped. The stop and cancel tasks wait on it before disposing the writer.
    /// </summary>
    private ManualResetEventSlim stopped;
    private WaveFormat capturedFormat;
    private DoubaoRecognizer.LiveSession liveSession;
    /// <summary>
    /// Written on the capture thread when converting or writing fails, then rethrown by the stop
    /// task.
    /// </summary>
    private Exception captureError;
    /// <summary>
    /// Kept only in memory for ShowLastTranscript.
    /// </summary>
    private string lastRaw = "", lastOutput = "";

    public VoiceApp() {
        json = new JavaScriptSerializer();
        dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuietVoice");
        ShowInTaskbar = false;
        WindowState = FormWindowState.Minimized;
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        Opacity = 0;
        // Settings load before anything reads the key or shortcut.
        LoadSettings();
        status = new QuietStatusForm { StartPosition = FormStartPosition.Manual };
        var menu = new ContextMenuStrip();
        menu.Items.Add("设置", null, (s,e)=>ShowSettings());
        menu.Items.Add("查看上次转写", null, (s,e)=>ShowLastTranscript());
        menu.Items.Add("开始 / 结束录音", null, (s,e)=>Toggle());
        menu.Items.Add("动画使用指南", null, (s,e)=>OpenGuide());
        menu.Items.Add("退出", null, (s,e)=>Close());
        tray = new NotifyIcon {
            Icon = QuietStyle.AppIcon(), Text = "Quiet Voice", Visible = true, ContextMenuStrip = menu
        };
        tray.DoubleClick += (s,e)=>ShowSettings();
        // Hides the form as soon as it first appears, and asks for settings on first run when no
        // recognition key exists.
        Shown += (s,e)=>{ Hide(); if(string.IsNullOrWhiteSpace(volcKey)) ShowSettings(); };
        // Reading Handle inside ConfigureShortcut creates the window handle, so the hotkey can be
        // registered before the form is shown.
        ConfigureShortcut();
    }

    private void ConfigureShortcut() {
        // Both hotkey id 1 and any existing hook are removed first, so only one shortcut mechanism
        // is active after a change.
        UnregisterHotKey(Handle, 1);
        if(hookHandle != IntPtr.Zero){ UnhookWindowsHookEx(hookHandle); hookHandle = IntPtr.Zero; }
        tapDetector.Reset();
        if(shortcut == "F8" || shortcut == "CtrlAltSpace") {
            // 0x77 is VK_F8. For CtrlAltSpace the modifiers are MOD_ALT|MOD_CONTROL with VK_SPACE
            // (0x20).
            bool ok = shortcut == "F8" ? RegisterHotKey(Handle, 1, 0, 0x77) : RegisterHotKey(Handle, 1, 0x0001 | 0x0002, 0x20);
            if(!ok) MessageBox.Show("所选快捷键已被其他软件占用，请在设置中换一个。", "Quiet Voice");
        } else {
            keyboardHook = KeyboardCallback;
            string moduleName = Process.GetCurrentProcess().MainModule.ModuleName;
            const int WH_KEYBOARD_LL = 13;
            // WH_KEYBOARD_LL with thread id 0 is a global hook. Its events arrive through this
            // thread's message loop.
            hookHandle = SetWindowsHookEx(WH_KEYBOARD_LL, keyboardHook, GetModuleHandle(moduleName), 0);
            if(hookHandle == IntPtr.Zero) MessageBox.Show("无法启用单键快捷键，请在设置中改用 F8 或组合键。", "Quiet Voice");
        }
    }

    private IntPtr KeyboardCallback(int code, IntPtr wParam, IntPtr lParam) {
        if(code >= 0) {
            int message = wParam.ToInt32();
            // Keydown and syskeydown both count, because Right Alt produces the sys variants.
            bool down = message == 0x100 || message == 0x104;
            bool up = message == 0x101 || message == 0x105;
            if(down || up) {
                var key = (KeyboardEvent)Marshal.PtrToStructure(lParam, typeof(KeyboardEvent));
                // 0xA3 is VK_RCONTROL. Any other hook shortcut, in practice RightAlt, uses
                // VK_RMENU (0xA5).
                uint configured = shortcut == "RightCtrl" ? 0xA3u : 0xA5u;
                // BeginInvoke defers Toggle so the hook returns quickly, and IsHandleCreated
                // guards against posting before a handle exists.
                if(tapDetector.Handle(key.vkCode, down, up, configured) && IsHandleCreated)
                    BeginInvoke((Action)(()=>Toggle()));
            }
        }
        // Every event is passed on, so the shortcut key still reaches other applications.
        return CallNextHookEx(hookHandle, code, wParam, lParam);
    }

    private void OpenGuide() {
        string guide = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "使用指南.html");
        if(File.Exists(guide)) Process.Start(new ProcessStartInfo(guide){UseShellExecute=true});
        else MessageBox.Show("请重新安装最新版以获取使用指南。", "Quiet Voice");
    }

    protected override void WndProc(ref Message m) {
        // 0x0312 is WM_HOTKEY. Id 1 is the configured shortcut, and id 2 is Esc, which is
        // registered only while recording.
        if(m.Msg == 0x0312 && m.WParam.ToInt32() == 1) Toggle();
        if(m.Msg == 0x0312 && m.WParam.ToInt32() == 2) CancelRecording();
        base.WndProc(ref m);
    }

    private void SetStatus(string text) {
        status.SetMessage(text, recording);
        // The status window is centred near the bottom of the working area on the target window's
        // screen. For example, a 1920-wide area and a 300-wide status give Left = 810.
        var b = targetWindow == IntPtr.Zero ? Screen.PrimaryScreen.WorkingArea : Screen.FromHandle(targetWindow).WorkingArea;
        status.Location = new Point(b.Left + (b.Width - status.Width)/2, b.Bottom - status.Height - 26);
        if(!status.Visible) status.Show();
    }

    private void Toggle() {
        if(busy) return;
        if(!recording) {
            if(string.IsNullOrWhiteSpace(volcKey)) { ShowSettings(); return; }
            // The foreground window is captured before anything else, so the text later returns to
            // where the user was typing.
            targetWindow = GetForegroundWindow();
            wavPath = Path.Combine(Path.GetTempPath(), "quietvoice-" + Guid.NewGuid().ToString("N") + ".wav");
            try {
                captureError = null;
                stopped = new ManualResetEventSlim(false);
                capture = new WasapiCapture();
                capturedFormat = capture.WaveFormat;
                // The WAV is always mono 16-bit at the device rate, matching what ConvertCapture
                // produces.
                recordingWriter = new WaveFileWriter(wavPath, new WaveFormat(capturedFormat.SampleRate, 16, 1));
                lastWriterFlush = DateTime.UtcNow;
                liveSession = new DoubaoRecognizer.LiveSession(capturedFormat.SampleRate, volcKey, recognitionProfile);
                // Runs on the capture thread. Each buffer is converted once, then used for the
                // level meter, the file and the live session.
                capture.DataAvailable += (s,e) => {
                    try {
                        byte[] converted = ConvertCapture(e.Buffer, e.BytesRecorded);
                        status.SetLevel(MeasureLevel(converted));
                        // The lock pairs with the stop, cancel and close paths, which dispose the
                        // writer under the same lock.
                        lock(recordingWriter) {
                            recordingWriter.Write(converted, 0, converted.Length);
                            // Periodic flushes keep the file on disk usable up to the last flush
                            // if recognition or the process fails later.
                            if((DateTime.UtcNow - lastWriterFlush).TotalMilliseconds >= 500) {
                                recordingWriter.Flush();
                                lastWriterFlush = DateTime.UtcNow;
                            }
                        }
                        liveSession.Push(converted);
                    } catch(Exception error) { captureError = error; }
                };
                capture.RecordingStopped += (s,e) => stopped.Set();
                capture.StartRecording();
                recording = true;
                // Esc (0x1B) becomes hotkey 2 only for the length of this recording.
                RegisterHotKey(Handle, 2, 0, 0x1B);
                started = DateTime.UtcNow;
                SetStatus("正在聆听");
            } catch(Exception ex) {
                // Undoes whatever was created before the failure. The fields are left in place.
                if(liveSession != null) liveSession.Finish();
                if(capture != null) capture.Dispose();
                if(recordingWriter != null) recordingWriter.Dispose();
                status.Hide();
                MessageBox.Show(ex.Message, "无法录音");
            }
        } else {
            // recording is cleared first, so Esc and a second toggle cannot act on this recording
            // again.
            recording = false;
            UnregisterHotKey(Handle, 2);
            try { capture.StopRecording(); } catch(Exception ex) {
                liveSession.Finish();
                capture.Dispose();
                if(recordingWriter != null) recordingWriter.Dispose();
                status.Hide();
                MessageBox.Show(ex.Message, "录音失败");
                return;
            }
            // busy holds off new recordings until the task below posts busy = false.
            busy = true; SetStatus("正在整理文字");
            string file = wavPath;
            var session = liveSession;
            // Local copies tie the task to this recording's objects: a new recording may replace
            // the fields before the finally block runs.
            WaveFileWriter writer = recordingWriter;
            WasapiCapture recorder = capture;
            Task.Run(()=>{
                try {
                    // StopRecording returns before capture has fully ended, so the task waits for
                    // RecordingStopped (up to 5 s) before finishing the session and closing the
                    // file.
                    if(!stopped.Wait(5000)) throw new Exception("录音设备未及时结束");
                    session.Finish();
                    lock(writer) writer.Dispose();
                    if(captureError != null) throw captureError;
                    // Presses shorter than 500 ms are discarded silently and the temporary WAV is
                    // deleted.
                    if((DateTime.UtcNow - started).TotalMilliseconds < 500) {
                        BeginInvoke((Action)(()=>{ busy=false; status.Hide(); Cleanup(); }));
                        return;
                    }
                    // Passes the live session's result task. ProcessAudio blocks on it in this
                    // worker thread.
                    ProcessAudio(file, false, session.Result);
                } catch(Exception e) {
                    session.Finish();
                    // The kept file gets its final header here too.
                    lock(writer) writer.Dispose();
                    BeginInvoke((Action)(()=>{ busy=false; status.Hide(); MessageBox.Show(e.Message + "\n录音保存在：" + file, "录音失败"); }));
                }
                finally { recorder.Dispose(); }
            });
        }
    }
    /// <summary>
    /// Stops without recognition: the live session is aborted, and the WAV is finalized and then
    /// deleted in the background. busy stays true until that finishes.
    /// </summary>
    private void CancelRecording() {
        if(!recording || busy) return;
        recording = false;
        busy = true;
        UnregisterHotKey(Handle, 2);
        liveSession.Abort();
        try { capture.StopRecording(); } catch { }
        string file = wavPath;
        WaveFileWriter writer = recordingWriter;
        WasapiCapture recorder = capture;
        status.Hide();
        Task.Run(() => {
            try {
                stopped.Wait(5000);
                lock(writer) writer.Dispose();
                try { File.Delete(file); } catch { }
            } finally {
                recorder.Dispose();
                BeginInvoke((Action)(() => busy = false));
            }
        });
    }
    /// <summary>
    /// Turns one captured buffer into 16-bit little-endian mono by averaging channels. For example,
    /// a stereo float frame of 0.5 and -0.1 gives 0.4/2 = 0.2, which becomes (short)(0.2*32767) =
    /// 6553.
    /// </summary>
    private byte[] ConvertCapture(byte[] input, int length) {
        int channels = capturedFormat.Channels;
        int bytesPerSample = capturedFormat.BitsPerSample / 8;
        int frameSize = channels * bytesPerSample;
        // Formats below 16 bits per sample are rejected, which stops the conversion in the capture
        // callback.
        if(channels < 1 || bytesPerSample < 2 || frameSize == 0) throw new Exception("不支持的麦克风音频格式");
        using(var output = new MemoryStream(length / frameSize * 2)) {
            // A trailing partial frame is dropped.
            for(int offset = 0; offset + frameSize <= length; offset += frameSize) {
                double mixed = 0.0;
                for(int channel = 0; channel < channels; channel++) {
                    int p = offset + channel * bytesPerSample;
                    double value;
                    // The extensible format tag at 32 bits is read as float. Other 32-bit formats
                    // fall through to the error below.
                    if(capturedFormat.BitsPerSample == 32 && (capturedFormat.Encoding == WaveFormatEncoding.IeeeFloat || capturedFormat.Encoding == WaveFormatEncoding.Extensible))
                        value = BitConverter.ToSingle(input, p);
                    else if(capturedFormat.BitsPerSample == 16) value = BitConverter.ToInt16(input, p) / 32768.0;
                    else if(capturedFormat.BitsPerSample == 24) {
                        int packed = input[p] | (input[p + 1] << 8) | (input[p + 2] << 16);
                        // Sign-extends 24-bit samples. Bytes 00 00 80 give 0x800000, which becomes
                        // -8388608 and maps to -1.0.
                        if((packed & 0x800000) != 0) packed |= unchecked((int)0xff000000);
                        value = packed / 8388608.0;
                    } else throw new Exception("不支持的麦克风采样位数");
                    mixed += value;
                }
                // Clamping to [-1, 1] keeps loud mixes from wrapping around when cast to short.
                short sample = (short)(Math.Max(-1.0, Math.Min(1.0, mixed / channels)) * 32767.0);
                output.WriteByte((byte)(sample & 0xff));
                output.WriteByte((byte)((sample >> 8) & 0xff));
            }
            return output.ToArray();
        }
    }

    /// <summary>
    /// Rough level meter: it reads every 32nd 16-bit sample (a 64-byte step), averages the absolute
    /// values and scales by 3500, capped at 1. An average of 1750 gives 0.5, and an empty buffer
    /// gives 0.
    /// </summary>
    private static float MeasureLevel(byte[] pcm) {
        long sum = 0; int samples = 0;
        for(int i = 0; i + 1 < pcm.Length; i += 64) {
            sum += Math.Abs(BitConverter.ToInt16(pcm, i));
            samples++;
        }
        if(samples == 0) return 0;
        return Math.Min(1f, (float)sum / samples / 3500f);
    }
    /// <summary>
    /// Runs on a worker thread and ends by posting to the UI thread. manualRetry marks a
    /// user-started retry, whose WAV is kept and whose text goes to a window rather than being
    /// inserted.
    /// </summary>
    private void ProcessAudio(string file, bool manualRetry = false, Task<string> liveResult = null) {
        string raw = null, output = null, error = null;
        try {
            // Without a live result the file is recognized from disk, which is how retries work.
            raw = liveResult == null ? Recognize(file) : liveResult.GetAwaiter().GetResult();
            if(string.IsNullOrWhiteSpace(raw)) throw new Exception("语音识别没有返回文字。录音已保留，可重新转写。");
            output = raw;
            if(polish && !string.IsNullOrWhiteSpace(deepseekKey)) {
                // Any polishing failure falls back to the raw text.
                try { output = TextPolisher.Polish(raw, deepseekKey); } catch { output = raw; }
            }
        } catch(Exception e) {
            error = e.Message;
            var partial = e as PartialRecognitionException;
            // A partial recognition still surfaces the text received so far in the recovery
            // window.
            if(partial != null) raw = partial.PartialText;
        }
        BeginInvoke((Action)(()=>{
            busy=false; status.Hide();
            if(error != null) {
                // On error the file is not deleted, so ShowRecovery can offer a retry.
                lastRaw = raw ?? ""; lastOutput = lastRaw;
                ShowRecovery(raw, error, file);
                return;
            }
            lastRaw = raw; lastOutput = output;
            // The temporary recording is deleted only after a successful automatic pass.
            if(!manualRetry) Cleanup();
            if(string.IsNullOrWhiteSpace(output)) return;
            if(manualRetry) ShowResult(output, false);
            else if(GetForegroundWindow() != targetWindow) ShowResult(output, true);
            else {
                int inserted = InsertText(output);
                // Whatever could not be delivered, for example because focus moved partway
                // through, is offered in a result window with an insert button.
                if(inserted < output.Length) ShowResult(output.Substring(inserted), true);
            }
        }));
    }

    private string Recognize(string file) {
        return DoubaoRecognizer.Recognize(file, volcKey, recognitionProfile);
    }

    /// <summary>
    /// Types text with KEYEVENTF_UNICODE events and returns how many characters were delivered. It
    /// stops early if focus leaves targetWindow or SendInput injects fewer events than requested.
    /// Characters outside the Basic Multilingual Plane are sent as their two UTF-16 units.
    /// </summary>
    private int TypeUnicodeCount(string text) {
        int size = Marshal.SizeOf(typeof(INPUT));
        int delivered = 0;
        for(int i = 0; i < text.Length; i++) {
            if(GetForegroundWindow() != targetWindow) return delivered;
            char c = text[i];
            if(c == '\r' || c == '\n') {
                // Line breaks are sent as Shift+Enter.
                INPUT[] enter = new INPUT[4];
                enter[0].type = 1; enter[0].data.keyboard.vk = 0x10;
                enter[1].type = 1; enter[1].data.keyboard.vk = 0x0D;
                enter[2].type = 1; enter[2].data.keyboard.vk = 0x0D; enter[2].data.keyboard.flags = 2;
                enter[3].type = 1; enter[3].data.keyboard.vk = 0x10; enter[3].data.keyboard.flags = 2;
                if(SendInput(4, enter, size) != 4) return delivered;
                // A CRLF pair is sent as one Shift+Enter. For "a\r\nb", delivered goes 1, 3, 4.
                if(c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            } else {
                INPUT[] input = new INPUT[2];
                // Flag 4 is KEYEVENTF_UNICODE, with the character in scan. The release adds
                // KEYEVENTF_KEYUP, giving 6.
                input[0].type = 1; input[0].data.keyboard.scan = c; input[0].data.keyboard.flags = 4;
                input[1].type = 1; input[1].data.keyboard.scan = c; input[1].data.keyboard.flags = 6;
                if(SendInput(2, input, size) != 2) return delivered;
            }
            delivered = i + 1;
        }
        return text.Length;
    }

    /// <summary>
    /// Compares the target process name with a fixed list. Any lookup failure counts as not a
    /// browser.
    /// </summary>
    private bool IsBrowserTarget() {
        try {
            uint pid; GetWindowThreadProcessId(targetWindow, out pid);
            if(pid == 0) return false;
            string name = Process.GetProcessById((int)pid).ProcessName.ToLowerInvariant();
            return name == "chrome" || name == "msedge" || name == "firefox" || name == "brave" || name == "qqbrowser" || name == "360se";
        } catch { return false; }
    }

    /// <summary>
    /// Browser targets get clipboard paste, and all others get simulated typing.
    /// </summary>
    private int InsertText(string text) {
        return IsBrowserTarget() ? PasteText(text) : TypeUnicodeCount(text);
    }

    private int PasteText(string text) {
        // Returns all or nothing: 0 when focus has changed or Ctrl+V could not be sent, otherwise
        // the full length.
        if(GetForegroundWindow() != targetWindow) return 0;
        IDataObject previous = null;
        try {
            // GetDataObject is a live view of the clipboard, so its data is copied before our text
            // replaces it; a format that can't be read is left out.
            IDataObject current = Clipboard.GetDataObject();
            if(current != null) { previous = new DataObject(); foreach(string format in current.GetFormats(false)) try { object value = current.GetData(format); if(value != null) previous.SetData(format, value); } catch { } }
            Clipboard.SetText(text);
        }
        catch { return TypeUnicodeCount(text); }
        int size = Marshal.SizeOf(typeof(INPUT));
        INPUT[] input = new INPUT[4];
        // Ctrl down, V down, V up, Ctrl up.
        input[0].type=1; input[0].data.keyboard.vk=0x11;
        input[1].type=1; input[1].data.keyboard.vk=0x56;
        input[2].type=1; input[2].data.keyboard.vk=0x56; input[2].data.keyboard.flags=2;
        input[3].type=1; input[3].data.keyboard.vk=0x11; input[3].data.keyboard.flags=2;
        bool delivered = GetForegroundWindow() == targetWindow && SendInput(4, input, size) == 4;
        // Waits 500 ms after a sent paste so the target can read the clipboard first, or restores
        // almost at once if nothing was sent.
        var restore = new System.Windows.Forms.Timer { Interval = delivered ? 500 : 1 };
        restore.Tick += (s,e)=>{ restore.Stop(); restore.Dispose();
            // The previous contents are put back only while the clipboard still holds our text, so
            // anything copied in the meantime is left alone.
            try { if(Clipboard.ContainsText() && Clipboard.GetText() == text) { if(previous != null) Clipboard.SetDataObject(previous,true); else Clipboard.Clear(); } } catch { }
        };
        restore.Start();
        return delivered ? text.Length : 0;
    }

    /// <summary>
    /// With canInsert, the insert button restores focus to targetWindow, waits 150 ms and inserts.
    /// Any undelivered tail is left in the window for another try.
    /// </summary>
    private void ShowResult(string text, bool canInsert) {
        var window = new QuietResultForm(canInsert ? "文字已准备好" : "转写结果",
            canInsert ? "输入焦点已经变化。文字已留在这里，可以复制或插入原输入框。" : "可以核对、编辑，再复制到需要的位置。",
            text, "当前运行期间保留上次转写；退出后清除。部分结果的原录音另行保留。");
        window.CopyButton.Click += (s,e)=>Clipboard.SetText(window.Body.Text);
        if(canInsert) {
            window.InsertButton.Visible = true;
            window.InsertButton.Click += async(s,e)=>{
                string final = window.Body.Text; window.Hide();
                bool restored = targetWindow != IntPtr.Zero && SetForegroundWindow(targetWindow);
                if(!restored) { window.Show(); return; }
                await Task.Delay(150);
                int inserted = InsertText(final);
                if(inserted == final.Length) window.Close();
                else { window.Body.Text = final.Substring(inserted); window.Show(); }
            };
        }
        window.Show(); window.Activate();
    }

    private void ShowRecovery(string partial, string reason, string file) {
        bool hasPartial = !string.IsNullOrWhiteSpace(partial);
        string displayText = hasPartial ? partial : "尚未收到可用文字。点击下方按钮重新转写这段录音。";
        var window = new QuietResultForm("录音已保留",
            hasPartial ? "识别中断，但已收到的文字没有丢失。你可以先复制，也可以重试整段录音。" : "识别中断，录音文件已保留。可以重新转写，不必再说一遍。",
            displayText, reason + "  ·  " + file);
        window.CopyButton.Enabled = hasPartial;
        window.CopyButton.Click += (s,e)=>Clipboard.SetText(window.Body.Text);
        window.RetryButton.Visible = true;
        // The retry passes no live result, so the kept WAV is recognized again from disk.
        window.RetryButton.Click += (s,e)=>{ if(busy) return; window.Close(); busy = true; SetStatus("正在重新转写"); Task.Run(()=>ProcessAudio(file, true)); };
        window.Show(); window.Activate();
    }

    /// <summary>
    /// Shows the final text and reuses the retry and insert buttons to switch between the raw and
    /// final versions.
    /// </summary>
    private void ShowLastTranscript() {
        if(string.IsNullOrWhiteSpace(lastRaw)) return;
        var window = new QuietResultForm("上次转写", "识别原文始终可查看；整理结果如果改变了重要信息，请以原文为准。",
            lastOutput, "只在当前运行期间保留文字，退出程序后清除。");
        window.RetryButton.Text = "识别原文"; window.RetryButton.Visible=true;
        window.RetryButton.Click += (s,e)=>window.Body.Text=lastRaw;
        window.InsertButton.Text = "最终文字"; window.InsertButton.Visible=true;
        window.InsertButton.Click += (s,e)=>window.Body.Text=lastOutput;
        window.CopyButton.Click += (s,e)=>Clipboard.SetText(window.Body.Text);
        window.Show(); window.Activate();
    }

    private void ShowSettings() {
        var window = new QuietSettingsForm(volcKey, deepseekKey, polish, shortcut, recognitionProfile);
        window.GuideButton.Click += (s,e)=>OpenGuide();
        window.SaveButton.Click += (s,e)=>{
            volcKey = window.SpeechKey.Text.Trim();
            deepseekKey = window.DeepSeekKey.Text.Trim();
            polish = window.Polish.Checked;
            string[] profiles = {"raw","smooth","ai"};
            // A SelectedIndex of -1 becomes 0 through Math.Max, selecting the first entry.
            recognitionProfile = profiles[Math.Max(0, window.RecognitionProfile.SelectedIndex)];
            string[] shortcuts={"RightAlt","RightCtrl","F8","CtrlAltSpace"};
            string nextShortcut = shortcuts[Math.Max(0,window.Shortcut.SelectedIndex)];
            // Hooks and hotkeys are rebuilt only when the shortcut actually changes.
            if(shortcut != nextShortcut) { shortcut=nextShortcut; ConfigureShortcut(); }
            SaveSettings(); window.Close();
        };
        // Lets the user pick any kept WAV and run it through ProcessAudio as a manual retry.
        window.RetryButton.Click += (s,e)=>{
            if(busy || recording) { MessageBox.Show("请先结束当前录音或识别。", "Quiet Voice"); return; }
            if(string.IsNullOrWhiteSpace(volcKey)) { MessageBox.Show("请先保存豆包语音 API Key。", "Quiet Voice"); return; }
            using(var picker = new OpenFileDialog { Title="选择要重新转写的录音", InitialDirectory=Path.GetTempPath(), Filter="WAV 录音 (*.wav)|*.wav" }) {
                if(picker.ShowDialog(window) != DialogResult.OK) return;
                string selectedFile = picker.FileName;
                window.Close(); busy=true; SetStatus("正在重新识别…");
                Task.Run(()=>ProcessAudio(selectedFile, true));
            }
        };
        window.Show(); window.Activate();
    }

    /// <summary>
    /// Any failure (missing file, decryption or parse error) silently leaves the defaults in place.
    /// </summary>
    private void LoadSettings() {
        try {
            string path = Path.Combine(dataDir, "settings.bin");
            if(!File.Exists(path)) return;
            byte[] protectedBytes = File.ReadAllBytes(path);
            // DPAPI with CurrentUser scope, so only the same Windows user can decrypt the file.
            byte[] bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            var data = json.DeserializeObject(Encoding.UTF8.GetString(bytes)) as System.Collections.Generic.Dictionary<string, object>;
            if(data.ContainsKey("volcKey")) volcKey = Convert.ToString(data["volcKey"]);
            if(data.ContainsKey("deepseekKey")) deepseekKey = Convert.ToString(data["deepseekKey"]);
            if(data.ContainsKey("polish")) polish = Convert.ToBoolean(data["polish"]);
            if(data.ContainsKey("shortcut")) shortcut = Convert.ToString(data["shortcut"]);
            if(data.ContainsKey("recognitionProfile")) recognitionProfile = Convert.ToString(data["recognitionProfile"]);
            else if(!string.IsNullOrWhiteSpace(volcKey)) recognitionProfile = "ai";
        } catch { }
    }

    private void SaveSettings() {
        Directory.CreateDirectory(dataDir);
        string settingsJson = json.Serialize(new { volcKey=volcKey, deepseekKey=deepseekKey, polish=polish, shortcut=shortcut, recognitionProfile=recognitionProfile });
        byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(settingsJson), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Path.Combine(dataDir, "settings.bin"), protectedBytes);
    }
    /// <summary>
    /// Deletes the current recording's WAV, ignoring errors.
    /// </summary>
    private void Cleanup() { try { if(wavPath != null && File.Exists(wavPath)) File.Delete(wavPath); } catch { } }

    protected override void OnFormClosed(FormClosedEventArgs e) {
        UnregisterHotKey(Handle, 2);
        // A recording still in progress at exit is aborted, given up to 1 s to stop, and its
        // writer is finalized under the shared lock.
        if(recording && capture != null) {
            if(liveSession != null) liveSession.Abort();
            try { capture.StopRecording(); if(stopped != null) stopped.Wait(1000); } catch { }
            try { if(recordingWriter != null) lock(recordingWriter) recordingWriter.Dispose(); } catch { }
            capture.Dispose();
        }
        UnregisterHotKey(Handle, 1);
        if(hookHandle != IntPtr.Zero) UnhookWindowsHookEx(hookHandle);
        // The tray icon is hidden before disposal so it does not remain in the notification area.
        tray.Visible = false; tray.Dispose(); status.Dispose();
        base.OnFormClosed(e);
    }
}
