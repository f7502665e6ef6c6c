/*
 * Records the audio passing through the GameObject it is attached to into an in-memory 16-bit PCM
 * buffer, then writes that buffer out as a WAV file. Begin resets the counters and arms capture.
 * After that, the audio thread's OnAudioFilterRead clamps and converts each interleaved float
 * sample, tracking the peak level and the sample count as it goes. Finish disarms capture, writes
 * a 44-byte RIFF header followed by the buffered bytes, and returns the duration in seconds. One
 * lock guards all shared state because the callback runs off the main thread.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Jalrotec
{
    public class DemoAudioCapture : MonoBehaviour
    {
        readonly object gate = new object();
        MemoryStream samples;
        bool active;
        int rate;
        int channels;
        /// <summary>
        /// Holds the DSP clock time of the first audio block after Begin. A value of -1 means no
        /// block has arrived yet.
        /// </summary>
        public double FirstDsp { get; private set; }
        public float Peak { get; private set; }
        public long SampleValues { get; private set; }
        public void Begin()
        {
            lock (gate)
            {
                rate = AudioSettings.outputSampleRate;
                // The 64 MiB initial capacity holds about 349 seconds of 48000 Hz stereo audio
                // (192000 bytes a second) before the stream has to grow.
                samples = new MemoryStream(64 * 1024 * 1024);
                FirstDsp = -1;
                Peak = 0;
                SampleValues = 0;
                active = true;
            }
        }
        void OnAudioFilterRead(float[] data, int channelCount)
        {
            lock (gate)
            {
                if (!active) return;
                if (FirstDsp < 0) FirstDsp = AudioSettings.dspTime;
                channels = channelCount;
                foreach (var value in data)
                {
                    var level = Math.Abs(value);
                    if (level > Peak) Peak = level;
                    // The sample is clamped to -1..1 and scaled, so 0.5 becomes 16383. It is then
                    // written little-endian, low byte first, as WAV requires.
                    var sample = (short)(Math.Max(-1f, Math.Min(1f, value)) * 32767f);
                    samples.WriteByte((byte)(sample & 0xff));
                    samples.WriteByte((byte)((sample >> 8) & 0xff));
                }
                SampleValues += data.Length;
            }
        }
        public double Finish(string path)
        {
            lock (gate)
            {
                active = false;
                // Throws if no callback arrived since Begin. In that case no file is created.
                if (channels == 0 || SampleValues == 0) throw new InvalidOperationException("The game audio listener produced no samples.");
                using (var file = File.Create(path))
                using (var writer = new BinaryWriter(file))
                {
                    writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                    // The RIFF size field counts the data bytes plus the 36 header bytes that
                    // follow this field.
                    writer.Write((int)samples.Length + 36);
                    writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    writer.Write(16);
                    writer.Write((short)1);
                    writer.Write((short)channels);
                    writer.Write(rate);
                    writer.Write(rate * channels * 2);
                    writer.Write((short)(channels * 2));
                    writer.Write((short)16);
                    writer.Write(Encoding.ASCII.GetBytes("data"));
                    writer.Write((int)samples.Length);
                    samples.Position = 0;
                    samples.CopyTo(file);
                }
                // SampleValues counts values across all channels, so 96000 values at 48000 Hz
                // stereo give 96000 / 96000 = 1 second.
                var seconds = (double)SampleValues / (rate * channels);
                samples.Dispose(); samples = null;
                return seconds;
            }
        }
        void OnDestroy()
        {
            lock (gate) { active = false; samples?.Dispose(); samples = null; }
        }
    }
}
