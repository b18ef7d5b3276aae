// Stand-in for NAudio.Wasapi's WasapiCapture, the microphone, on machines without WASAPI. It plays
// the WAV file named by QUIETVOICE_MICROPHONE as captured audio in that file's own format, 100 ms
// per DataAvailable at real-time pace, then silence until StopRecording. Without that file the
// constructor throws, as on a machine with no microphone.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IDisposable
    {
        private readonly byte[] audio;
        private volatile bool stopping;

        public WasapiCapture()
        {
            string path = Environment.GetEnvironmentVariable("QUIETVOICE_MICROPHONE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new InvalidOperationException("找不到麦克风。");
            using (WaveFileReader reader = new WaveFileReader(path))
            {
                WaveFormat = reader.WaveFormat;
                audio = new byte[reader.Length];
                reader.Read(audio, 0, audio.Length);
            }
        }

        public WaveFormat WaveFormat { get; private set; }
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            stopping = false;
            new Thread(Play) { IsBackground = true }.Start();
        }

        public void StopRecording()
        {
            stopping = true;
        }

        public void Dispose()
        {
            stopping = true;
        }

        private void Play()
        {
            int chunk = WaveFormat.AverageBytesPerSecond / 10 / WaveFormat.BlockAlign * WaveFormat.BlockAlign;
            Stopwatch clock = Stopwatch.StartNew();
            for (int index = 0; !stopping; index++)
            {
                // Each buffer is handed over once its 100 ms would have been captured; past the
                // end of the file it stays zero, which is silence in every supported format.
                int wait = (int)((index + 1) * 100 - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
                if (stopping) break;
                byte[] buffer = new byte[chunk];
                int offset = (int)Math.Min(audio.Length, (long)index * chunk);
                Buffer.BlockCopy(audio, offset, buffer, 0, Math.Min(chunk, audio.Length - offset));
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, chunk));
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }
    }
}
