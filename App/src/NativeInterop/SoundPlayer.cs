using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace App.NativeInterop
{
    /// <summary>
    /// The ring's ticks and page flip, synthesized in code and mixed into one always-open output,
    /// so ticks that overlap are each heard.
    /// </summary>
    internal static class SoundPlayer
    {
        const int Rate = 44100;
        /// <summary>
        /// 0 off, 1 normal, 2 quiet, 3 loud; Volumes is indexed by it.
        /// </summary>
        public static int Level = 1;
        /// <summary>
        /// 0..5: Soft, Crisp, Deep, Pop, Tap, Thud, the order of the Settings cards.
        /// </summary>
        public static int Style;
        public static bool On { get { return Level != 0; } }
        static readonly float[] Volumes = { 0, 0.5f, 0.22f, 0.9f };

        /// <summary>
        /// Per style: start and end pitch in Hz, length in ms, and how much noise is mixed in.
        /// </summary>
        static readonly double[,] Shapes =
        {
            { 1800, 1500, 22, 0.05 },
            { 4200, 3600, 10, 0.35 },
            { 240, 160, 45, 0.1 },
            { 900, 300, 28, 0 },
            { 2500, 2000, 7, 0.6 },
            { 110, 60, 55, 0.25 }
        };
        static readonly float[][] Ticks = new float[6][];
        static readonly float[] Flip = Synthesize(620, 1240, 70, 0.02);
        static readonly object gate = new object();
        static WaveOutEvent output;
        static MixingSampleProvider mixer;
        static bool failed;

        static SoundPlayer()
        {
            for (int i = 0; i < Ticks.Length; i++) Ticks[i] = Synthesize(Shapes[i, 0], Shapes[i, 1], Shapes[i, 2], Shapes[i, 3]);
        }

        /// <summary>
        /// A sine sweeping from f0 to f1 with some noise, under a fast attack and an exponential
        /// decay.
        /// </summary>
        static float[] Synthesize(double f0, double f1, double ms, double noise)
        {
            int n = (int)(Rate * ms / 1000);
            var s = new float[n];
            var rnd = new Random(7);
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / n;
                phase += 2 * Math.PI * (f0 + (f1 - f0) * t) / Rate;
                double env = Math.Min(1, i / (Rate * 0.001)) * Math.Exp(-5 * t);
                s[i] = (float)(env * ((1 - noise) * Math.Sin(phase) + noise * (rnd.NextDouble() * 2 - 1)));
            }
            return s;
        }

        public static void LoadSettings()
        {
            Level = Math.Max(0, Math.Min(3, RegistrySettings.ReadSetting("SoundLevel", 1)));
            Style = Math.Max(0, Math.Min(Ticks.Length - 1, RegistrySettings.ReadSetting("SoundStyle", 0)));
        }

        public static void SetLevel(int level)
        {
            Level = level;
            RegistrySettings.WriteSetting("SoundLevel", level);
        }

        /// <summary>
        /// Plays one tick so the choice is heard.
        /// </summary>
        public static void SetStyle(int style)
        {
            Style = style;
            RegistrySettings.WriteSetting("SoundStyle", style);
            PlayTick();
        }

        public static void PlayTick() { Play(Ticks[Style]); }
        public static void PlayFlip() { Play(Flip); }

        /// <summary>
        /// Opens the output once; 4 buffers of 10 ms keep ticks 12 ms apart from landing in the
        /// same buffer. A failure is logged once and the program goes on silent.
        /// </summary>
        public static void EnsureRunning()
        {
            lock (gate)
            {
                if (output != null || failed) return;
                try
                {
                    mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1)) { ReadFully = true };
                    var o = new WaveOutEvent { DesiredLatency = 40, NumberOfBuffers = 4 };
                    o.Init(mixer);
                    o.Play();
                    output = o;
                }
                catch (Exception ex)
                {
                    failed = true;
                    Logger.WriteLog("sound: no output: " + ex.Message);
                }
            }
        }

        static void Play(float[] samples)
        {
            if (!On) return;
            EnsureRunning();
            if (output != null) mixer.AddMixerInput(new Clip(samples, Volumes[Level]));
        }

        /// <summary>One playing sound, read once at its volume.</summary>
        sealed class Clip : ISampleProvider
        {
            readonly float[] samples;
            readonly float volume;
            int pos;
            public Clip(float[] samples, float volume) { this.samples = samples; this.volume = volume; }
            public WaveFormat WaveFormat { get { return mixer.WaveFormat; } }

            public int Read(float[] buffer, int offset, int count)
            {
                int n = Math.Min(count, samples.Length - pos);
                for (int i = 0; i < n; i++) buffer[offset + i] = samples[pos + i] * volume;
                pos += n;
                return n;
            }
        }
    }
}
