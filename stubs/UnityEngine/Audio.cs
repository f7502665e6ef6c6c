// Stand-in for Unity's audio: clips, sources, the listener and the output device. It is not Unity:
// the device is a software mixer that, once a frame, mixes the playing sources for the time that
// passed, hands each block to the OnAudioFilterRead of behaviours on the listener's object and
// advances AudioSettings.dspTime by what it mixed. Nothing reaches a sound card.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
        public bool preloadAudioData { get; internal set; } = true;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        /// <summary>A clip whose samples are read only when its data is loaded (the placeholders' narration).</summary>
        internal static AudioClip Deferred(string name, int lengthSamples, int channels, int frequency)
        { var clip = Create(name, lengthSamples, channels, frequency, false); clip.loadState = AudioDataLoadState.Unloaded; clip.preloadAudioData = false; return clip; }
        public bool SetData(float[] values, int offset) { Array.Copy(values, 0, data, offset * channels, Math.Min(values.Length, data.Length - offset * channels)); return true; }
        public bool GetData(float[] values, int offset)
        {
            if (loadState != AudioDataLoadState.Loaded) return false;
            Array.Copy(data, offset * channels, values, 0, Math.Min(values.Length, data.Length - offset * channels));
            return true;
        }
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        internal float Sample(int frame, int channel) => data[frame * channels + Math.Min(channel, channels - 1)];
    }

    public sealed class AudioSource : Behaviour
    {
        sealed class Voice { public AudioClip clip; public double position; public float volume, pitch; }
        Voice main;
        readonly List<Voice> shots = new List<Voice>();
        bool paused;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public bool isPlaying => main != null && !paused && !Held;
        public float time
        {
            get => main != null && main.clip ? (float)(main.position / main.clip.frequency) : 0f;
            set { if (main != null && main.clip) main.position = Mathf.Clamp(value, 0, main.clip.length) * main.clip.frequency; }
        }
        bool Held => AudioListener.pause && !ignoreListenerPause;
        void OnEnable() { if (playOnAwake && clip && main == null) Play(); }
        public void Play() { main = clip ? new Voice { clip = clip } : null; paused = false; if (main != null && clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData(); }
        public void Stop() { main = null; paused = false; shots.Clear(); }
        public void Pause() => paused = true;
        public void UnPause() => paused = false;
        public void PlayOneShot(AudioClip shot, float volumeScale = 1f) { if (shot) shots.Add(new Voice { clip = shot, volume = volumeScale, pitch = pitch }); }

        /// <summary>Adds this source's next frames into the stereo block and moves its clock on.</summary>
        internal void Mix(float[] block, int frames, int rate)
        {
            if (paused || Held || !isActiveAndEnabled) return;
            float gain = mute ? 0f : volume;
            if (main != null && !Add(main, block, frames, rate, gain, pitch, loop)) main = null;
            for (int i = shots.Count - 1; i >= 0; i--) if (!Add(shots[i], block, frames, rate, gain * shots[i].volume, shots[i].pitch, false)) shots.RemoveAt(i);
        }
        static bool Add(Voice voice, float[] block, int frames, int rate, float gain, float pitch, bool loop)
        {
            var c = voice.clip;
            if (!c || c.samples == 0 || c.loadState != AudioDataLoadState.Loaded) return false;
            double step = c.frequency * (double)pitch / rate;
            for (int f = 0; f < frames; f++)
            {
                if (voice.position >= c.samples) { if (!loop) return false; voice.position %= c.samples; }
                // Takes the nearest earlier frame with no interpolation, unlike Unity's resampler;
                // a 44100 Hz clip at pitch 1 steps 44100 / 48000 = 0.91875 clip frames per output
                // frame.
                int at = (int)voice.position;
                block[2 * f] += c.Sample(at, 0) * gain;
                block[2 * f + 1] += c.Sample(at, 1) * gain;
                voice.position += step;
            }
            if (voice.position >= c.samples && !loop) return false;
            return true;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000 here; Unity reports the rate of the actual output device.
        /// </summary>
        public static int outputSampleRate => 48000;
        public static double dspTime { get; private set; }
        static double owed;
        internal static void Reset() { dspTime = 0; owed = 0; AudioListener.volume = 1f; AudioListener.pause = false; }
        /// <summary>Mixes the sources for the seconds that passed, in blocks of 1024 frames, as the output device does.</summary>
        internal static void Mix(float seconds)
        {
            owed += seconds * outputSampleRate;
            const int size = 1024;
            while (owed >= size)
            {
                owed -= size;
                var block = new float[size * 2];
                foreach (var source in PlayerLoop.All<AudioSource>()) source.Mix(block, size, outputSampleRate);
                for (int i = 0; i < block.Length; i++) block[i] *= AudioListener.volume;
                foreach (var listener in PlayerLoop.All<AudioListener>())
                    if (listener.isActiveAndEnabled)
                        foreach (var b in listener.GetComponents<MonoBehaviour>())
                            if (b.isActiveAndEnabled && PlayerLoop.HasMethod(b, "OnAudioFilterRead")) b.Send("OnAudioFilterRead", block, 2);
                dspTime += size / (double)outputSampleRate;
            }
        }
    }
}
