/*
 * Calls DoubaoRecognizer and TextPolisher directly, as VoiceApp does, against services reached
 * through Desktop settings. The tests check joined recognition text, cutting of long audio, error
 * messages, request options recorded in Desktop.ServiceLog, and a streamed live session. Each
 * class's static constructor runs an empty Desktop.Run, so Desktop is initialised before its first
 * test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NAudio.Wave;
using QuietVoice;
using Xunit;

/// <summary>DoubaoRecognizer as VoiceApp calls it, against the stand-in speech service.</summary>
public class RecognitionTests
{
    static RecognitionTests() => Desktop.Run(() => { });

    [Fact]
    public void ShortWavIsRecognised()
    {
        Assert.Equal("约1.5秒语音", DoubaoRecognizer.Recognize(Wav.Create((1.5, true), (0.5, false)), Desktop.SpeechKey));
    }

    [Fact]
    public void LongWavIsCutAtItsQuietGapAndJoined()
    {
        // Streamed in real time, so it takes 31 s; the quiet gap lies in the 22–28 s search window.
        string wav = Wav.Create((23, true), (0.5, false), (7.5, true));
        // Each part's text is concatenated with no separator between them.
        Assert.Equal("约23.0秒语音约7.5秒语音", DoubaoRecognizer.Recognize(wav, Desktop.SpeechKey));
    }

    [Fact]
    public void QuietAudioAndRefusedKeyEndInErrors()
    {
        // A WAV with only quiet audio must end in an error rather than empty text.
        Assert.Contains("未返回可用文字", Assert.ThrowsAny<Exception>(() => DoubaoRecognizer.Recognize(Wav.Create((2, false)), Desktop.SpeechKey)).Message);
        // Mono's WebSocket hides the refused handshake's status (401), so only the error is certain.
        Assert.Contains("豆包语音", Assert.ThrowsAny<Exception>(() => DoubaoRecognizer.Recognize(Wav.Create((1, true)), "wrong-key")).Message);
    }

    [Theory]
    [InlineData("raw", "\"enable_ddc\":false")]
    [InlineData("ai", "hotwords")]
    public void ProfileShapesTheRequest(string profile, string expected)
    {
        DoubaoRecognizer.Recognize(Wav.Create((0.5, true)), Desktop.SpeechKey, profile);
        // The log is shared with the service, so it is locked while reading; the last request line
        // is the one this call produced.
        lock (Desktop.ServiceLog) Assert.Contains(expected, Desktop.ServiceLog.Last(line => line != null && line.StartsWith("request:")));
    }

    [Fact]
    public async Task LiveSessionJoinsSegmentsAndAbortGivesNothing()
    {
        // Skip(44) drops the canonical WAV header, leaving raw 16-bit samples.
        byte[] audio = File.ReadAllBytes(Wav.Create((20.4, true), (1, false), (2, true))).Skip(44).ToArray();
        var live = new DoubaoRecognizer.LiveSession(16000, Desktop.SpeechKey);
        // Chunks of 3200 bytes are 0.1 s each at 16 kHz 16-bit mono (16000 × 2 = 32000 bytes per
        // second).
        for (int offset = 0; offset < audio.Length; offset += 3200) live.Push(audio.Skip(offset).Take(3200).ToArray());
        live.Finish();
        Assert.Equal("约20.4秒语音约2.0秒语音", await live.Result);
        var aborted = new DoubaoRecognizer.LiveSession(16000, Desktop.SpeechKey);
        // One second of audio is pushed, then Abort must complete Result with empty text rather
        // than an exception.
        aborted.Push(audio.Take(32000).ToArray());
        aborted.Abort();
        Assert.Equal("", await aborted.Result);
    }
}

/// <summary>TextPolisher as VoiceApp calls it.</summary>
public class PolisherTests
{
    static PolisherTests() => Desktop.Run(() => { });

    [Fact]
    public void ProofreadEditIsKept()
    {
        // Removing filler and adding punctuation is an accepted edit.
        Assert.Equal("我想去北京。", TextPolisher.Polish("嗯我想去北京", Desktop.PolishKey));
    }

    /// <summary>
    /// Each reply drops words, adds a particle, changes a number, drops a negation or turns a
    /// question into a statement, and Polish must return the raw text unchanged.
    /// </summary>
    [Theory]
    [InlineData("我明天想去北京看看长城", "我想去北京。")]
    [InlineData("我想去北京", "我想去北京吧。")]
    [InlineData("买3.5斤苹果", "买35斤苹果。")]
    [InlineData("我不想去", "我想去。")]
    [InlineData("你明天来吗", "你明天来。")]
    [InlineData("你明天来吗？", "你明天来吗。")]
    public void EditThatChangesMeaningFallsBackToRaw(string raw, string reply)
    {
        // This test answers the chat request itself with the reply under test.
        var listener = new HttpListener();
        // Next's upper bound is exclusive, so the port falls in 20000–29999.
        int port = new Random().Next(20000, 30000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request with a chat-completion shaped JSON body whose first choice's
        // message content is the reply under test.
        Task.Run(() =>
        {
            HttpListenerContext context = listener.GetContext();
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { choices = new[] { new { message = new { content = reply } } } }));
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });
        string service = Environment.GetEnvironmentVariable("QUIETVOICE_POLISH_URL");
        // The previous URL is saved and restored in finally, so later tests reach the usual polish
        // service.
        Environment.SetEnvironmentVariable("QUIETVOICE_POLISH_URL", $"http://127.0.0.1:{port}/chat/completions");
        try { Assert.Equal(raw, TextPolisher.Polish(raw, Desktop.PolishKey)); }
        finally { Environment.SetEnvironmentVariable("QUIETVOICE_POLISH_URL", service); listener.Close(); }
    }
}
