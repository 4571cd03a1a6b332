/*
 * Plays a TestSignal on one output endpoint for the Test signals window, apart from the engine the
 * rack controls. Start opens the endpoint in shared mode on a thread of its own and returns at
 * once, so the window sees "OPENING OUTPUT", then "PLAYING · device", and after Stop "STOPPING"
 * until the output has closed; a one-shot sweep or a timed signal stops by itself at its end.
 * The status after a failure is "OUTPUT ERROR · " and the failure's message. Update hands a
 * changed signal to the running generator. Generator is the signal itself: stereo float samples
 * at the endpoint's rate, made from the source, routing, peak level and length of a TestSignal.
 */
using System;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

sealed class TestSignalPlayer
{
    readonly object gate = new object();
    volatile bool running;
    volatile string status = "STOPPED";
    /// <summary>Set by Stop until the session's thread has closed the output.</summary>
    bool stopping;
    TestSignal signal;
    Generator generator;

    public bool Running { get { return running; } }
    public string Status { get { return status; } }

    /// <summary>Opens the output endpoint with the given Id and plays signal on it.</summary>
    internal void Start(string deviceId, TestSignal signal)
    {
        lock (gate)
        {
            if (running) return;
            running = true; stopping = false; this.signal = signal; generator = null;
            status = "OPENING OUTPUT";
        }
        Thread session = new Thread(delegate() { Play(deviceId); });
        session.IsBackground = true;
        session.Start();
    }

    /// <summary>Plays signal from now on in place of the one playing.</summary>
    internal void Update(TestSignal signal)
    {
        lock (gate)
        {
            this.signal = signal;
            if (generator != null) generator.Update(signal);
        }
    }

    internal void Stop()
    {
        lock (gate)
        {
            if (!running || stopping) return;
            stopping = true; status = "STOPPING";
            Monitor.PulseAll(gate);
        }
    }

    void Play(string deviceId)
    {
        string ending = "STOPPED";
        try
        {
            MMDevice device;
            using (MMDeviceEnumerator enumerator = new MMDeviceEnumerator()) device = enumerator.GetDevice(deviceId);
            using (WasapiOut output = new WasapiOut(device, AudioClientShareMode.Shared, true, 100))
            {
                Exception failure = null;
                bool ended = false;
                // WasapiOut was made on this thread, which has no synchronisation context, so it
                // reports the end on its own playback thread.
                output.PlaybackStopped += delegate(object sender, StoppedEventArgs e)
                {
                    lock (gate) { failure = e.Exception; ended = true; Monitor.PulseAll(gate); }
                };
                Generator source;
                lock (gate) source = generator = new Generator(signal, output.OutputWaveFormat.SampleRate);
                output.Init(source);
                lock (gate)
                {
                    if (!stopping) { status = "PLAYING · " + device.FriendlyName; output.Play(); }
                    while (!stopping && !ended) Monitor.Wait(gate);
                }
                output.Stop();
                if (failure != null) ending = "OUTPUT ERROR · " + failure.Message;
            }
        }
        catch (Exception failure) { ending = "OUTPUT ERROR · " + failure.Message; }
        lock (gate) { generator = null; running = false; status = ending; }
    }

    internal sealed class Generator : ISampleProvider
    {
        /// <summary>
        /// Brings Pink, whose RMS is 1.72 for white noise spread evenly over -1 to 1, to an RMS of
        /// a quarter of the ceiling, so that it is seldom clipped at the ceiling.
        /// </summary>
        const double PinkScale = 0.25 / 1.72;
        readonly int rate;
        readonly Random random = new Random();
        /// <summary>Two sections of high pass, then two of low pass, for band-limited noise.</summary>
        readonly Equalizer.Biquad[] band = { new Equalizer.Biquad(), new Equalizer.Biquad(), new Equalizer.Biquad(), new Equalizer.Biquad() };
        readonly double[] tones = new double[31];
        volatile TestSignal signal;
        int mode = -1;
        long position;
        double phase, pink0, pink1, pink2, bandFrequency, bandOctaves;

        internal Generator(TestSignal signal, int rate)
        {
            this.signal = signal; this.rate = rate;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);
        }

        public WaveFormat WaveFormat { get; private set; }

        internal void Update(TestSignal signal) { this.signal = signal; }

        /// <summary>
        /// Fills whole stereo frames and returns the samples written; 0 once a one-shot sweep or a
        /// timed signal has reached Seconds.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            TestSignal s = signal;
            // A new source starts from its beginning; other changes carry on where it is.
            if (s.Mode != mode) { mode = s.Mode; position = 0; phase = 0; }
            bool sweep = s.Mode >= 1 && s.Mode <= 3;
            long length = (long)Math.Round(s.Seconds * rate);
            double peak = Math.Pow(10, s.Level / 20);
            if (s.Mode == 6 && (s.Frequency != bandFrequency || s.Octaves != bandOctaves))
            {
                bandFrequency = s.Frequency; bandOctaves = s.Octaves;
                double width = Math.Pow(2, s.Octaves / 2), top = Math.Min(s.Frequency * width, 0.45 * rate);
                for (int pass = 0; pass < 2; pass++)
                {
                    band[pass].Cut(s.Frequency / width, rate, true, 4, pass);
                    band[2 + pass].Cut(top, rate, false, 4, pass);
                }
            }
            int frames = 0;
            for (; frames < count / 2; frames++)
            {
                if (position >= length && (sweep || s.Timed))
                {
                    if (!sweep || !s.Loop) break;
                    position = 0; phase = 0;
                }
                double x, progress = (double)position / length;
                switch (s.Mode)
                {
                    case 1: x = Tone(s.Frequency * Math.Pow(s.End / s.Frequency, progress)); break;
                    case 2: x = Tone(s.Frequency + (s.End - s.Frequency) * progress); break;
                    case 3: x = Tone(Engine.Frequencies[(int)(position * Engine.Frequencies.Length / length)]); break;
                    case 4: x = Math.Max(-1, Math.Min(1, Pink() * PinkScale)); break;
                    case 5: x = random.NextDouble() * 2 - 1; break;
                    case 6:
                        x = Pink();
                        foreach (Equalizer.Biquad section in band) x = section.Run(x, 0);
                        // Pink noise has the same power in every octave, so the band is raised by
                        // the share of the ten octaves from 20 Hz to 20 kHz that it keeps.
                        x = Math.Max(-1, Math.Min(1, x * PinkScale * Math.Sqrt(10 / s.Octaves)));
                        break;
                    case 7:
                        x = 0;
                        for (int i = 0; i < tones.Length; i++)
                        {
                            x += Math.Sin(tones[i]) / tones.Length;
                            tones[i] = (tones[i] + 2 * Math.PI * Engine.Frequencies[i] / rate) % (2 * Math.PI);
                        }
                        break;
                    default: x = Tone(s.Frequency); break;
                }
                position++;
                float left = (float)(x * peak);
                buffer[offset + frames * 2] = s.Channel == 2 ? 0 : left;
                buffer[offset + frames * 2 + 1] = s.Channel == 1 ? 0 : s.Channel == 3 ? -left : left;
            }
            return frames * 2;
        }

        /// <summary>The next sample of a unit sine whose frequency may change from sample to sample.</summary>
        double Tone(double frequency)
        {
            double x = Math.Sin(phase);
            phase = (phase + 2 * Math.PI * frequency / rate) % (2 * Math.PI);
            return x;
        }

        /// <summary>White noise through three one-pole filters that sum to a -3 dB/octave slope.</summary>
        double Pink()
        {
            double white = random.NextDouble() * 2 - 1;
            pink0 = 0.99765 * pink0 + white * 0.0990460;
            pink1 = 0.96300 * pink1 + white * 0.2965164;
            pink2 = 0.57000 * pink2 + white * 1.0526913;
            return pink0 + pink1 + pink2 + white * 0.1848;
        }
    }
}
