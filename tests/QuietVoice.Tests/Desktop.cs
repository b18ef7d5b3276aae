using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs VoiceApp on one UI thread, as Program.Main does, with its settings in a temporary home and
/// the stand-in services of stubs/Services on loopback.
/// </summary>
internal static class Desktop
{
    public const string SpeechKey = "speech-key", PolishKey = "polish-key";
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "quietvoice-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>What the stand-in services printed, such as each recognition request.</summary>
    public static readonly List<string> ServiceLog = new List<string>();
    private static readonly Control marshal;

    static Desktop()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        // Mono reads the settings folder from XDG_CONFIG_HOME before HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        StartServices();
        Control created = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() => { created = new Control(); created.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        marshal = created;
    }

    private static void StartServices()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The test project builds the stand-in beside it: tests/QuietVoice.Tests/bin/<configuration>/net48.
        var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        string services = Path.Combine(output.FullName, "..", "..", "..", "..", "..", "stubs", "Services", "bin", output.Parent.Name, "net10.0", "Services.dll");
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{services}\" {port} --speech-key {SpeechKey} --polish-key {PolishKey}") { UseShellExecute = false, RedirectStandardOutput = true });
        process.OutputDataReceived += (s, e) => { lock (ServiceLog) ServiceLog.Add(e.Data); };
        process.BeginOutputReadLine();
        AppDomain.CurrentDomain.DomainUnload += (s, e) => process.Kill();
        Environment.SetEnvironmentVariable("QUIETVOICE_SPEECH_URL", $"ws://127.0.0.1:{port}/api/v3/sauc/bigmodel_nostream");
        Environment.SetEnvironmentVariable("QUIETVOICE_POLISH_URL", $"http://127.0.0.1:{port}/chat/completions");
        var clock = Stopwatch.StartNew();
        while (true)
        {
            try { using (new TcpClient("127.0.0.1", port)) return; }
            catch (SocketException) when (clock.ElapsedMilliseconds < 30000) { Thread.Sleep(200); }
        }
    }

    public static string SettingsFile => Path.Combine(Home, ".config", "QuietVoice", "settings.bin");

    public static T Run<T>(Func<T> action) => (T)marshal.Invoke(action);
    public static void Run(Action action) => marshal.Invoke(action);
    /// <summary>Starts an action that may open a modal window, without waiting for it.</summary>
    public static void Post(Action action) => marshal.BeginInvoke(action);

    public static void WaitFor(Func<bool> condition, string what, int milliseconds = 15000)
    {
        var clock = Stopwatch.StartNew();
        while (!Run(condition))
        {
            if (clock.ElapsedMilliseconds > milliseconds) throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }

    public static T FindForm<T>(Func<T, bool> match = null) where T : Form =>
        Run(() => Application.OpenForms.OfType<T>().FirstOrDefault(form => !form.IsDisposed && form.Visible && (match == null || match(form))));

    public static T WaitForForm<T>(Func<T, bool> match = null) where T : Form
    {
        WaitFor(() => FindForm(match) != null, typeof(T).Name);
        return FindForm(match);
    }

    /// <summary>Waits for a message box with this caption and closes it.</summary>
    public static void CloseMessage(string caption)
    {
        Form box = WaitForForm<Form>(form => form.GetType().Name == "MessageBoxForm" && form.Text == caption);
        Run(() => box.Close());
    }

    public static bool HasMessage() => FindForm<Form>(form => form.GetType().Name == "MessageBoxForm") != null;

    /// <summary>Presses keys on the X display the way a user's keyboard does.</summary>
    public static void Keys(string arguments)
    {
        using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
            xdotool.WaitForExit();
        Thread.Sleep(300);
    }

    public static void CloseAll() => Run(() =>
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Close();
    });
}

/// <summary>One running VoiceApp, reached through its tray menu and its windows.</summary>
internal sealed class RunningApp : IDisposable
{
    public readonly VoiceApp App;

    private RunningApp(VoiceApp app)
    {
        App = app;
    }

    public static RunningApp Start(bool freshSettings = false)
    {
        if (freshSettings && File.Exists(Desktop.SettingsFile)) File.Delete(Desktop.SettingsFile);
        OtherProgram.ResetFocus();
        return new RunningApp(Desktop.Run(() => { var app = new VoiceApp(); app.Show(); return app; }));
    }

    public T Field<T>(string name) => Desktop.Run(() => (T)typeof(VoiceApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App));

    public NotifyIcon Tray => Field<NotifyIcon>("tray");

    public void Click(string menuItem) => Desktop.Post(() => Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(item => item.Text == menuItem).PerformClick());

    public QuietVoice.QuietSettingsForm OpenSettings()
    {
        Click("设置");
        return Desktop.WaitForForm<QuietVoice.QuietSettingsForm>();
    }

    /// <summary>Fills the settings window and saves; shortcut and profile are list indexes.</summary>
    public void Save(string speechKey, int shortcut = 0, string deepseekKey = "", bool polish = true, int profile = 1)
    {
        var settings = Desktop.FindForm<QuietVoice.QuietSettingsForm>() ?? OpenSettings();
        Desktop.Run(() =>
        {
            settings.SpeechKey.Text = speechKey;
            settings.DeepSeekKey.Text = deepseekKey;
            settings.Polish.Checked = polish;
            settings.Shortcut.SelectedIndex = shortcut;
            settings.RecognitionProfile.SelectedIndex = profile;
        });
        Desktop.Post(() => settings.SaveButton.PerformClick());
        Desktop.WaitFor(() => settings.IsDisposed || Desktop.HasMessage(), "settings to close");
    }

    public void Dispose()
    {
        Desktop.CloseAll();
        Desktop.WaitFor(() => App.IsDisposed, "the program to close");
    }
}

/// <summary>Another X client, to hold or watch a key as another program would.</summary>
internal sealed class OtherProgram : IDisposable
{
    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
    [DllImport("libX11.so.6")] private static extern int XGrabKey(IntPtr display, int keycode, uint modifiers, IntPtr window, bool ownerEvents, int pointerMode, int keyboardMode);
    [DllImport("libX11.so.6")] private static extern int XSync(IntPtr display, bool discard);
    [DllImport("libX11.so.6")] private static extern int XPending(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XSetInputFocus(IntPtr display, IntPtr focus, int revertTo, IntPtr time);
    private readonly IntPtr display = XOpenDisplay(IntPtr.Zero);

    public const int F8 = 0xFFC5, Escape = 0xFF1B;

    public void Grab(int keysym)
    {
        XGrabKey(display, XKeysymToKeycode(display, (IntPtr)keysym), 0, XDefaultRootWindow(display), false, 1, 1);
        XSync(display, false);
    }

    /// <summary>How many key presses and releases of the grabbed keys reached this program.</summary>
    public int ReceivedKeys()
    {
        XSync(display, false);
        return XPending(display);
    }

    /// <summary>
    /// Gives the keyboard focus back to the pointer's window, as on a fresh display; a focus left on
    /// a closed window would keep the keys from every window, the root's grabs included.
    /// </summary>
    public static void ResetFocus()
    {
        using (var other = new OtherProgram())
        {
            XSetInputFocus(other.display, (IntPtr)1, 1, IntPtr.Zero);
            XSync(other.display, false);
        }
    }

    public void Dispose() => XCloseDisplay(display);
}

/// <summary>Writes WAV files of tone (sound) and silence in a given format.</summary>
internal static class Wav
{
    public static string Create(params (double seconds, bool sound)[] parts) => Create(new NAudio.Wave.WaveFormat(16000, 16, 1), parts);

    public static string Create(NAudio.Wave.WaveFormat format, params (double seconds, bool sound)[] parts)
    {
        string path = Path.Combine(Desktop.Home, Guid.NewGuid().ToString("N") + ".wav");
        using (var writer = new NAudio.Wave.WaveFileWriter(path, format))
        {
            int index = 0;
            foreach (var part in parts)
                for (int end = index + (int)Math.Round(part.seconds * format.SampleRate); index < end; index++)
                    for (int channel = 0; channel < format.Channels; channel++)
                        writer.WriteSample(part.sound ? (float)(0.3 * Math.Sin(index * 2 * Math.PI * 440 / format.SampleRate)) : 0f);
        }
        return path;
    }
}

/// <summary>
/// A window of another program to dictate into: a zenity text entry, focused as a click would
/// focus it; Finish presses Return, which makes zenity print what its entry holds.
/// </summary>
internal sealed class TargetWindow : IDisposable
{
    private readonly Process process;
    public readonly long Window;

    public TargetWindow(string program = "zenity")
    {
        string title = "target-" + Guid.NewGuid().ToString("N");
        process = Process.Start(new ProcessStartInfo(program, "--entry --title " + title + " --text target") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        var search = Process.Start(new ProcessStartInfo("xdotool", "search --sync --name " + title) { UseShellExecute = false, RedirectStandardOutput = true });
        Window = long.Parse(search.StandardOutput.ReadLine());
        search.WaitForExit();
        Focus();
    }

    public void Focus() => Desktop.Keys("windowfocus --sync " + Window);

    public string Finish()
    {
        Focus();
        Desktop.Keys("key Return");
        return process.StandardOutput.ReadToEnd().TrimEnd('\n');
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
    }
}
