/*
 * Drives one audio device's effect engine through a fixed-layout 4096-byte memory-mapped settings
 * file, plus a separate 64-byte file used to request per-band levels. The constructor takes a
 * per-endpoint named mutex so only one control window writes, then maps the file and checks its
 * header; Dispose releases everything in reverse. Set rewrites all settings inside a generation
 * counter at offset 8 that stays odd while writing. Engine-published blocks (meters, spectra,
 * peaks, dynamic change, band levels) are read with the same odd/even generation, retrying up to
 * three times and re-checking after a memory barrier. Optional blocks are gated by their own magic
 * words, so an older image leaves defaults, and Setup runs device installation with administrator
 * rights.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using MemoryMappedFiles = System.IO.MemoryMappedFiles;

internal sealed class DeviceEffect : IDisposable
{
    /// <summary>
    /// The 4096-byte settings mapping and its view; every offset used below lies inside it, the
    /// highest being the second OutputHold float at 4092.
    /// </summary>
    private MemoryMappedFiles.MemoryMappedFile mapping;
    private MemoryMappedFiles.MemoryMappedViewAccessor view;
    private FileStream file;
    /// <summary>
    /// Per-endpoint named mutex held from construction until Dispose; it is non-null only while
    /// owned.
    /// </summary>
    private Mutex writer;
    private FileStream bandFile;
    private MemoryMappedFiles.MemoryMappedFile bandMap;
    private MemoryMappedFiles.MemoryMappedViewAccessor bandView;
    /// <summary>
    /// Tick of the last attempt to open the band file, used to retry at most once per second.
    /// </summary>
    private uint bandOpenAttempt;
    /// <summary>
    /// Snapshot of one meter read: each array holds left at index 0 and right at index 1, every
    /// value is finite and non-negative, and Flags is the low byte of the engine's state word or 0
    /// while a reset is pending.
    /// </summary>
    internal sealed class MeterData
    {
        internal int Flags;
        internal readonly float[] TruePeak = new float[2];
        internal readonly float[] Input = new float[2];
        internal readonly float[] Output = new float[2];
        internal readonly float[] Pre = new float[2];
        internal readonly float[] InputHold = new float[2];
        internal readonly float[] OutputHold = new float[2];
    }

    /// <summary>
    /// Top-nibble value of the word at 148 that marks advanced support; SupportsAdvanced and
    /// ReadMeterView also accept the 0xC0000000 pattern tested by SupportsLimiterGain.
    /// </summary>
    internal const uint AdvancedAck = 0xB0000000;
    internal bool SupportsLimiterGain
    {
        // The word at 148 is split: the engine owns the top 16 bits (capability bits and limiter
        // reduction), while WriteAdvancedView owns the low 16 bits.
        get { return (view.ReadUInt32(148) & 0xC0000000) == 0xC0000000; }
    }
    internal bool SupportsLicensing
    {
        // Requires bits 31, 30 and 28 together, so any word that passes here also passes
        // SupportsLimiterGain.
        get { return (view.ReadUInt32(148) & 0xD0000000) == 0xD0000000; }
    }
    internal bool LicenceBypassed
    {
        get { return SupportsLicensing && (view.ReadUInt32(148) & 0x20000000) != 0; }
    }
    internal bool SupportsAdvanced
    {
        get
        {
            return SupportsLimiterGain ||
                (view.ReadUInt32(148) & 0xF0000000) == AdvancedAck;
        }
    }
    internal float LimiterReduction
    {
        get
        {
            // Reduction sits in bits 16..27 in hundredths, so a field of 250 reads as 2.5; it
            // reports 0 when advanced support is not acknowledged.
            return SupportsAdvanced
                ? (view.ReadUInt32(148) >> 16 & 0xFFF) / 100f
                : 0f;
        }
    }

    private void ReadAdvancedSettings(EqSettings s)
    {
        ReadAdvancedView(view, s);
    }
    /// <summary>
    /// Fills the limiter and mid/side fields only when the low half carries one of two markers: 0xA
    /// in bits 12..15 (gain stored in bits 3..11) or 0x38 in bits 8..15 (no gain). Otherwise the
    /// settings keep their defaults.
    /// </summary>
    private static void ReadAdvancedView(
        MemoryMappedFiles.MemoryMappedViewAccessor v, EqSettings s)
    {
        uint w = v.ReadUInt32(148);
        bool limiterGain = (w & 0xF000) == 0xA000;
        if (!limiterGain && (w & 0xFF00) != 0x3800)
        {
            return;
        }
        s.MidSide = (w & 1) != 0;
        s.LimiterEnabled = (w & 2) != 0;
        s.Limiter4x = (w & 4) != 0;
        s.LimiterCeiling = v.ReadSingle(152);
        s.LimiterRelease = v.ReadSingle(156);
        // Gain is stored in tenths of a dB, offset by 12: a field of 90 reads as 9.0 - 12 = -3 dB.
        s.LimiterGain = limiterGain ? ((w >> 3 & 0x1FF) / 10.0 - 12.0) : 0;
    }
    private void WriteAdvancedSettings(EqSettings s)
    {
        WriteAdvancedView(view, s);
    }
    /// <summary>
    /// Writes ceiling and release first, then the packed control word, replacing only its low 16
    /// bits.
    /// </summary>
    private static void WriteAdvancedView(
        MemoryMappedFiles.MemoryMappedViewAccessor v, EqSettings s)
    {
        v.Write(152, (float)s.LimiterCeiling);
        v.Write(156, (float)s.LimiterRelease);
        uint old = v.ReadUInt32(148) & 0xFFFF0000;
        // Zero gain uses the 0x3800 marker. Otherwise -3 dB becomes (9 x 10) << 3 = 720, giving
        // 0xA2D0. The value round-trips only while (gain + 12) x 10 stays within 0..511, the nine
        // bits ReadAdvancedView extracts.
        uint g = s.LimiterGain == 0
            ? 0x3800u
            : 0xA000u | (uint)Math.Round((s.LimiterGain + 12) * 10) << 3;
        v.Write(148, old | g |
            (s.MidSide ? 1u : 0u) |
            (s.LimiterEnabled ? 2u : 0u) |
            (s.Limiter4x ? 4u : 0u));
    }
    private const uint BandMeterMagic = 0x31424D51; // "QMB1"
    /// <summary>
    /// Requests levels for one band and returns them only when the engine has answered for that
    /// same band within 500 ms. False means no usable data, not an error. The band file is opened
    /// lazily and, after a failure, not retried for another second.
    /// </summary>
    public bool BandLevels(int band, out float left, out float right)
    {
        left = right = 0;
        uint now = unchecked((uint)Environment.TickCount);
        if (bandView == null)
        {
            // Unsigned tick subtraction keeps the one-second throttle correct across the TickCount
            // wrap.
            if (now - bandOpenAttempt < 1000)
            {
                return false;
            }
            bandOpenAttempt = now;
            try
            {
                string settingsPath = DeviceSetup.SettingsPath(
                    DeviceSetup.EndpointGuid(Device.Id));
                bandFile = new FileStream(settingsPath + ".band", FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.ReadWrite);
                // A new file is sized to 64 bytes; an existing file of any other size is rejected
                // rather than remapped.
                if (bandFile.Length == 0) bandFile.SetLength(64);
                if (bandFile.Length != 64)
                {
                    throw new InvalidDataException("Invalid band meter buffer.");
                }
                bandMap = MemoryMappedFiles.MemoryMappedFile.CreateFromFile(
                    bandFile, null, 64,
                    MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite,
                    HandleInheritability.None, true);
                bandView = bandMap.CreateViewAccessor();
                // Header: magic at 0 and version 1 at 4. The request fields follow at 8..19 and
                // the engine's reply at 20..47.
                bandView.Write(0, BandMeterMagic);
                bandView.Write(4, 1);
            }
            catch (Exception error) when (error is IOException || error is InvalidDataException)
            {
                // Opening failures, a band file of the wrong size among them, release whatever was
                // created, so the next attempt after the throttle starts from nothing.
                DisposeBandMeter();
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                DisposeBandMeter();
                return false;
            }
        }
        // Next even generation above the current one: both 4 and 5 give 6.
        int generation = (bandView.ReadInt32(8) + 2) & ~1;
        // Keep the generation odd while the selection changes,
        // then publish it even again.
        bandView.Write(8, generation | 1);
        // The barriers keep the band and tick writes inside the odd window, so a reader that sees
        // an even generation sees a complete request.
        Thread.MemoryBarrier();
        bandView.Write(12, band);
        bandView.Write(16, now);
        Thread.MemoryBarrier();
        bandView.Write(8, generation);
        // The reply uses the same generation check. An odd counter at 20 means the engine is
        // mid-write, and a changed counter after the barrier means the copy may be torn; three
        // failed tries give false.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            int ready = bandView.ReadInt32(20);
            if ((ready & 1) != 0) continue;
            int echoedBand = bandView.ReadInt32(24);
            float l = bandView.ReadSingle(32);
            float r = bandView.ReadSingle(36);
            uint txTick = bandView.ReadUInt32(40);
            uint magic = bandView.ReadUInt32(44);
            Thread.MemoryBarrier();
            if (ready != bandView.ReadInt32(20)) continue;
            // The field at 24 must echo the band just requested, so levels for the previous
            // selection are not shown after a switch.
            if (magic != BandMeterMagic
                 || echoedBand != band
                 || unchecked(now - txTick) > 500
                 || float.IsNaN(l) || float.IsInfinity(l)
                 || float.IsNaN(r) || float.IsInfinity(r)
                 || l < 0 || r < 0) return false;
            left = l; right = r;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Zeroes the request tick before releasing the view, then closes the mapping and file; it can
    /// be called repeatedly because each handle is nulled.
    /// </summary>
    private void DisposeBandMeter()
    {
        if (bandView != null)
        {
            bandView.Write(16, 0u);
            bandView.Dispose(); bandView = null;
        }
        if (bandMap != null)
        {
            bandMap.Dispose(); bandMap = null;
        }
        if (bandFile != null)
        {
            bandFile.Dispose(); bandFile = null;
        }
    }

    private const uint ProMagic = 0x3645334E;
    /// <summary>
    /// Self-check of the band wire. It builds an instance without running the constructor, so no
    /// mutex or settings file exists, and points bandView at a 64-byte mapping of its own, under a
    /// fresh name, whose reply fields the test writes itself.
    /// </summary>
    internal static void TestBandMeterWire()
    {
        using (var map = MemoryMappedFiles.MemoryMappedFile.CreateNew(
            "Local\\Native31.BandMeterTest." + Guid.NewGuid().ToString("N"), 64))
        using (var view = map.CreateViewAccessor())
        {
            var effect = (DeviceEffect)System.Runtime.Serialization
                .FormatterServices.GetUninitializedObject(
                    typeof(DeviceEffect));
            effect.bandView = view;
            // Even ready counter 2, echoed band 17, levels and a fresh tick: the first call must
            // accept them.
            view.Write(20, 2);
            view.Write(24, 17);
            view.Write(32, 0.1f);
            view.Write(36, 0.05f);
            view.Write(40, unchecked((uint)Environment.TickCount));
            view.Write(44, BandMeterMagic);
            float left, right;
            if (!effect.BandLevels(17, out left, out right)
                 || left != 0.1f || right != 0.05f)
            {
                throw new Exception(
                    "Fresh band meter levels rejected.");
            }
            // Band 18 differs from the echoed 17, so this call must fail.
            if (effect.BandLevels(18, out left, out right))
            {
                throw new Exception(
                    "Previous band levels displayed after selection.");
            }
            // A tick 1000 ms old exceeds the 500 ms limit.
            view.Write(40, unchecked((uint)(Environment.TickCount - 1000)));
            if (effect.BandLevels(17, out left, out right))
            {
                throw new Exception("Stale band meter levels accepted.");
            }
            view.Write(40, unchecked((uint)Environment.TickCount));
            view.Write(32, float.NaN);
            if (effect.BandLevels(17, out left, out right))
            {
                throw new Exception("Invalid band level accepted.");
            }
            view.Write(32, 0.1f);
            // An odd counter of 3 makes every attempt skip.
            view.Write(20, 3);
            if (effect.BandLevels(17, out left, out right))
            {
                throw new Exception(
                    "Partial band-meter publication accepted.");
            }
            // Detached before the mapping's using block ends; the instance is never disposed.
            effect.bandView = null;
        }
        Console.WriteLine("PASS: band-meter wire calibration, selected-band acknowledgement, stale/partial/invalid data rejection.");
    }
    /// <summary>
    /// ProMagic at 3236 is the engine's capability mark; the same value at 1744 marks that this
    /// side has written the dynamic-band block.
    /// </summary>
    public bool SupportsPro
    {
        get { return view.ReadUInt32(3236) == ProMagic; }
    }
    public bool MatchFrozen
    {
        get
        {
            return view.ReadUInt32(1744) == ProMagic &&
                view.ReadInt32(4020) != 0;
        }
    }
    /// <summary>
    /// Without the capability mark the status is derived: 2 when MatchReady, otherwise 1. With it,
    /// the engine's value at 4024 is returned.
    /// </summary>
    public int MatchStatus
    {
        get
        {
            if (!SupportsPro)
            {
                return MatchReady ? 2 : 1;
            }
            return view.ReadInt32(4024);
        }
    }
    /// <summary>
    /// Freezing is refused until matching reports ready; releasing is always allowed.
    /// </summary>
    public void HoldMatch(bool hold)
    {
        if (hold && !MatchReady)
        {
            throw new InvalidOperationException(
                "Allow matching to settle before freezing its gain.");
        }
        view.Write(4020, hold ? 1 : 0);
    }
    /// <summary>
    /// Clears any freeze and bumps the counter at 4036 by one, wrapping on overflow.
    /// </summary>
    public void RelearnMatch()
    {
        view.Write(4020, 0);
        view.Write(4036, view.ReadUInt32(4036) + 1);
    }
    /// <summary>
    /// Layout is 2 channels x 31 bands x 24 bytes from 1748, ending at 3236; channel 1, band 2
    /// lands at 1748 + 33 x 24 = 2540. The magic at 1744 is written after the whole block.
    /// </summary>
    private void WriteProSettings(EqSettings settings)
    {
        for (int ch = 0; ch < 2; ch++)
        {
            for (int band = 0; band < 31; band++)
            {
                DynamicBand d = (ch == 0 ? settings.Dynamic : settings.RightDynamic)[band];
                int off = 1748 + (ch * 31 + band) * 24;
                view.Write(off, d.Mode);
                view.Write(off + 4, (float)d.Threshold);
                view.Write(off + 8, (float)d.Ratio);
                view.Write(off + 12, (float)d.Range);
                view.Write(off + 16, (float)d.Attack);
                view.Write(off + 20, (float)d.Release);
            }
        }
        view.Write(1744, ProMagic);
    }
    /// <summary>
    /// Updates the existing DynamicBand objects in place, so both arrays must already hold 31
    /// instances; without the magic they keep their defaults.
    /// </summary>
    private void ReadProSettings(EqSettings settings)
    {
        if (view.ReadUInt32(1744) != ProMagic)
        {
            return;
        }
        for (int ch = 0; ch < 2; ch++)
        {
            for (int band = 0; band < 31; band++)
            {
                DynamicBand d = (ch == 0 ? settings.Dynamic : settings.RightDynamic)[band];
                int off = 1748 + (ch * 31 + band) * 24;
                d.Mode = view.ReadInt32(off);
                d.Threshold = view.ReadSingle(off + 4);
                d.Ratio = view.ReadSingle(off + 8);
                d.Range = view.ReadSingle(off + 12);
                d.Attack = view.ReadSingle(off + 16);
                d.Release = view.ReadSingle(off + 20);
            }
        }
    }
    /// <summary>
    /// Input spectrum: generation at 3492, length at 3504, and 128 floats from 3508 ending at 4020.
    /// Returns null when unsupported, when the length is not 128, or after three odd or changed
    /// generations.
    /// </summary>
    public float[] InputSpectrum()
    {
        if (!SupportsPro)
        {
            return null;
        }
        for (int attempt = 0; attempt < 3; attempt++)
        {
            int ready = view.ReadInt32(3492);
            if ((ready & 1) == 0 && view.ReadInt32(3504) == 128)
            {
                float[] values = new float[128];
                view.ReadArray(3508, values, 0, 128);
                Thread.MemoryBarrier();
                if (ready == view.ReadInt32(3492))
                {
                    return values;
                }
            }
        }
        return null;
    }
    /// <summary>
    /// Fills the caller's buffer without allocating; output uses 856/868/872 and input uses the Pro
    /// offsets. On a torn read it returns false, but the buffer already holds the partial copy.
    /// </summary>
    public bool ReadSpectrum(float[] values, bool input)
    {
        if (values == null || values.Length != 128)
        {
            throw new ArgumentException("A 128-bin buffer is required.");
        }
        if (input && !SupportsPro)
        {
            return false;
        }
        int generationOffset = input ? 3492 : 856;
        int lengthOffset = input ? 3504 : 868;
        int dataOffset = input ? 3508 : 872;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            int generation = view.ReadInt32(generationOffset);
            if ((generation & 1) == 0 && view.ReadInt32(lengthOffset) == 128)
            {
                view.ReadArray(dataOffset, values, 0, 128);
                Thread.MemoryBarrier();
                if (generation == view.ReadInt32(generationOffset))
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Reads one of 62 floats from 3244 at index channel x 31 + band, ending at 3492. The offset is
    /// computed without checks, so channel must be 0..1 and band 0..30. Returns 0 when unsupported
    /// or after three unstable reads.
    /// </summary>
    public float DynamicChange(int channel, int band)
    {
        if (!SupportsPro)
        {
            return 0;
        }
        for (int attempt = 0; attempt < 3; attempt++)
        {
            int generation = view.ReadInt32(3240);
            if ((generation & 1) == 0)
            {
                float value = view.ReadSingle(3244 + (channel * 31 + band) * 4);
                Thread.MemoryBarrier();
                if (generation == view.ReadInt32(3240))
                {
                    return value;
                }
            }
        }
        return 0;
    }
    internal MeterData ReadMeters()
    {
        return ReadMeterView(view);
    }
    private static float MeterLevel(float value)
    {  // NaN/infinite/negative meter data reads as silence
        return !float.IsNaN(value) && !float.IsInfinity(value)
            && value >= 0 ? value : 0; }
    /// <summary>
    /// Returns null without the meter magic or after three unstable reads. sampleMeters uses the
    /// same acknowledgement test as SupportsAdvanced, and true peak comes from the same floats as
    /// LeftPeak and RightPeak.
    /// </summary>
    private static MeterData ReadMeterView(
        MemoryMappedFiles.MemoryMappedViewAccessor view)
    {
        // Without the meter magic no meters are published; report none
        // rather than zeros that would look like silence.
        if (view.ReadUInt32(4040) != 0x3745334E) return null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            int seq = view.ReadInt32(4044);
            if ((seq & 1) != 0) continue;
            var d = new MeterData();
            uint ready = view.ReadUInt32(148) & 0xF0000000;
            bool sampleMeters = ready == AdvancedAck || (ready & 0xC0000000) == 0xC0000000;
            for (int ch = 0; ch < 2; ch++)
            {
                d.TruePeak[ch] = sampleMeters ? MeterLevel(view.ReadSingle(176 + ch * 4)) : 0;
                d.Input[ch] = MeterLevel(view.ReadSingle(4048 + ch * 4));
                d.Output[ch] = MeterLevel(view.ReadSingle(4056 + ch * 4));
                d.Pre[ch] = MeterLevel(view.ReadSingle(4064 + ch * 4));
                d.InputHold[ch] = MeterLevel(view.ReadSingle(4080 + ch * 4));
                d.OutputHold[ch] = MeterLevel(view.ReadSingle(4088 + ch * 4));
            }
            uint stateGeneration = view.ReadUInt32(4072);
            uint resetGeneration = view.ReadUInt32(4076) & 0x00FFFFFF;
            Thread.MemoryBarrier();
            if (seq == view.ReadInt32(4044))
            {
                // The upper 24 bits of the state word must equal the reset cookie: with cookie 5,
                // state 0x0503 gives 5, so flags are 3. Until the engine catches up with a new
                // cookie, holds, true peaks and flags read as zero.
                if (stateGeneration >> 8 != resetGeneration)
                {
                    Array.Clear(d.InputHold, 0, 2);
                    Array.Clear(d.OutputHold, 0, 2);
                    Array.Clear(d.TruePeak, 0, 2);
                    d.Flags = 0;
                }
                else
                {
                    d.Flags = unchecked((int)stateGeneration) & 0xFF;
                }
                return d;
            }
        }
        return null;
    }
    // Start a fresh meter epoch by bumping the 24-bit reset cookie.
    internal void ResetMeters()
    {
        // Addition binds before the mask, so the cookie wraps from 0xFFFFFF to 0, matching the
        // 24-bit comparison in ReadMeterView.
        view.Write(4076, view.ReadUInt32(4076) + 1 & 0x00FFFFFF);
        ClearClip();
    }
    public int SampleRate { get { return view.ReadInt32(164); } }
    public int Channels { get { return view.ReadInt32(168); } }
    public float LeftPeak { get { return view.ReadSingle(176); } }
    public float RightPeak { get { return view.ReadSingle(180); } }
    /// <summary>
    /// Reinterpreted as unsigned so a count above int.MaxValue stays positive.
    /// </summary>
    public long Clips { get { return unchecked((uint)view.ReadInt32(184)); } }
    public int Heartbeat { get { return view.ReadInt32(160); } }
    public int InitError { get { return view.ReadInt32(192); } }
    public bool Enabled { get { return view.ReadInt32(12) != 0; } }
    public bool Bypassed { get { return view.ReadInt32(16) != 0; } }
    /// <summary>
    /// On only when the magic at 1384 is present and the flag at 1388 is set.
    /// </summary>
    public bool LevelMatch
    {
        get
        {
            return view.ReadUInt32(1384) == 0x3345334E &&
                view.ReadInt32(1388) != 0;
        }
    }
    public bool SupportsLevelMatch
    {
        get { return view.ReadUInt32(1400) == 0x3345334E; }
    }
    public bool MatchReady
    {
        get { return view.ReadInt32(1396) != 0; }
    }
    // The engine's published correction, in dB, for UI display.
    public float MatchGainDb
    {
        get { return view.ReadSingle(1392); }
    }
    public void SetLevelMatch(bool value)
    {
        // Restore the Pro match header on an EQ-only settings image
        // before publishing the command.
        if (SupportsPro && view.ReadUInt32(1744) != ProMagic)
        {
            // Round-trips the current settings through Set, which writes the Pro magic at 1744.
            Set(ReadSettings(), Bypassed, Enabled);
        }
        // The flag is written first and the magic after a barrier, so the magic is not visible
        // before the new flag.
        view.Write(1388, value ? 1 : 0);
        Thread.MemoryBarrier();
        view.Write(1384, 0x3345334E);
    }
    public float Preamp { get { return view.ReadSingle(20); } }
    /// <summary>
    /// 31 floats from offset 24, ending at the advanced word at 148, widened to double.
    /// </summary>
    public double[] Gains
    {
        get
        {
            double[] g = new double[31];
            for (int i = 0; i < 31; i++)
            {
                g[i] = view.ReadSingle(24 + 4 * i);
            }
            return g;
        }
    }
    // Bits 0/1: left/right clip latches.
    public int ClipChannels { get { return view.ReadInt32(852) & 3; } }
    /// <summary>
    /// The upper half of the word at 852 is the engine's wide-gain mark; ClearClip clears only the
    /// low two bits, so the mark survives.
    /// </summary>
    public bool SupportsWideGain
    {
        get
        {
            return (view.ReadUInt32(852) & 0xFFFF0000) == 0x47520000;
        }
    }
    public bool SupportsWarmth
    {
        get { return view.ReadUInt32(1732) == 0x3545334E; }
    }
    public float WarmthCompDb
    {
        get { return view.ReadSingle(1736); }
    }
    public bool WarmthReady
    {
        get { return view.ReadUInt32(1740) != 0; }
    }
    public bool SupportsFeatures
    {
        get { return view.ReadUInt32(1428) == 0x3445334E; }
    }
    // Tell the engine to audition one band (-1 clears); Dispose()
    // clears it too.
    public void Audition(int band, int channel)
    {
        // Same header check as the constructor; it also returns quietly after Dispose has nulled
        // the view.
        if (view == null || view.ReadUInt32(0) != 0x3145334E
                || view.ReadUInt32(4) != 1)
        {
            return;
        }
        if (view.ReadUInt32(1404) != 0x3445334E)
        {
            view.Write(1408, 0u);
            view.Write(1412, 0u);
            Thread.MemoryBarrier();
            view.Write(1404, 0x3445334Eu);  // starts from unbypassed bands
        }
        // The timestamp is cleared first and set last, so a new band and channel are not paired
        // with a live timestamp; band -1 leaves it at 0.
        view.Write(1424, 0u);
        Thread.MemoryBarrier();
        view.Write(1416, band);
        view.Write(1420, channel);
        Thread.MemoryBarrier();
        if (band >= 0)
        {
            view.Write(1424, unchecked((uint)Environment.TickCount));
        }
    }
    /// <summary>
    /// Returns up to 16 float pairs for one channel, or an empty 0 x 2 array when the publication
    /// is older than maxAge or stays unstable.
    /// </summary>
    public float[,] Peaks(int channel)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            int seq = view.ReadInt32(1432);
            if ((seq & 1) != 0) continue;
            uint publishedTick = view.ReadUInt32(1436);
            uint rate = view.ReadUInt32(1440);
            // Age limit in ms: 48000 Hz gives 12288000 / 48000 = 256, raised to the 650 floor;
            // 8000 Hz or below gives 1536.
            uint maxAge = Math.Max(650, 12288000 / Math.Max(8000, rate));
            if (unchecked((uint)(Environment.TickCount - (int)publishedTick))
                > maxAge)
            {
                return new float[0, 2];
            }
            // The count is capped at 16 to match the 128-byte per-channel block (16 pairs of 8
            // bytes) from 1452. Channel 1 starts at 1580, the blocks end at 1708, and channel must
            // be 0 or 1.
            int count = (int)Math.Min(16u, view.ReadUInt32(1444 + channel * 4));
            float[,] peaks = new float[count, 2];
            for (int i = 0; i < count; i++)
            {
                peaks[i, 0] = view.ReadSingle(1452 + channel * 128 + i * 8);
                peaks[i, 1] = view.ReadSingle(1456 + channel * 128 + i * 8);
            }
            Thread.MemoryBarrier();
            if (seq == view.ReadInt32(1432))
            {
                return peaks;
            }
        }
        return new float[0, 2];
    }
    /// <summary>
    /// Output spectrum in a fresh array; a length other than 128 returns null at once instead of
    /// retrying.
    /// </summary>
    public float[] Spectrum()
    {
        float[] magnitudes = new float[128];
        for (int attempt = 0; attempt < 3; attempt++)
        {
            int seq = view.ReadInt32(856);
            if ((seq & 1) != 0) continue;
            if (view.ReadInt32(868) != 128) return null;
            view.ReadArray(872, magnitudes, 0, 128);
            System.Threading.Thread.MemoryBarrier();
            if (seq == view.ReadInt32(856)) return magnitudes;
        }
        return null;
    }
    private double[] ReadBands(int offset)
    {
        double[] b = new double[31];
        for (int i = 0; i < 31; i++) b[i] = view.ReadSingle(offset + 4 * i);
        return b;
    }
    private void WriteBands(int offset, double[] values)
    {
        for (int i = 0; i < 31; i++) view.Write(offset + 4 * i, (float)values[i]);
    }
    /// <summary>
    /// Builds settings from the image: gains and clamped preamp always, then each optional block
    /// only when its magic is present, so an older image yields defaults for the rest.
    /// </summary>
    public EqSettings ReadSettings()
    {
        EqSettings s = new EqSettings();
        s.Gain = Gains;
        // Never surface an out-of-range leftover preamp; Validate()
        // clamps the rest.
        s.Preamp = Math.Max(-30.0, Math.Min(12.0, Preamp));
        uint configMagic = view.ReadUInt32(200);
        if (configMagic == 0x3245334E)
        {
            s.Q = ReadBands(204); s.Frequency = ReadBands(328);
            s.RightGain = ReadBands(452); s.RightQ = ReadBands(576);
            s.RightFrequency = ReadBands(700);
            s.HPEnabled = view.ReadInt32(824) != 0; s.LPEnabled = view.ReadInt32(828) != 0;
            s.HPFrequency = view.ReadSingle(832); s.LPFrequency = view.ReadSingle(836);
            s.HPSlope = EqSettings.SlopeRead(view.ReadInt32(840));
            s.LPSlope = EqSettings.SlopeRead(view.ReadInt32(844));
            s.StereoLink = view.ReadInt32(848) != 0;
        }
        else
        {
            // Without the config block only the left gains are known, so Link() is applied to
            // them.
            s.Link();
        }
        // Band-bypass words: restore them whenever the session has
        // written them.
        if (view.ReadUInt32(1404) == 0x3445334E)
        {
            s.BandBypass = view.ReadUInt32(1408);
            s.RightBandBypass = view.ReadUInt32(1412);
        }
        if (view.ReadUInt32(1708) == 0x3545334E)
        {
            s.WarmthEnabled = view.ReadInt32(1712) != 0;
            s.WarmthDrive = view.ReadSingle(1716);
            s.WarmthTone = view.ReadSingle(1720);
            s.WarmthMix = view.ReadSingle(1724);
            s.WarmthCompensate = view.ReadInt32(1728) != 0;
        }
        ReadProSettings(s);
        ReadAdvancedSettings(s);
        s.InferGainRange();
        s.Validate();
        return s;
    }
    /// <summary>
    /// Validates the settings, refuses any the loaded engine cannot take, then rewrites every block
    /// inside one generation window; nothing is written when it throws.
    /// </summary>
    public void Set(EqSettings state, bool bypass, bool enabled)
    {
        state.Validate();
        if (state.LimiterGain != 0 && !SupportsLimiterGain)
        {
            throw new System.InvalidOperationException(
                "Restart Windows to load the limiter gain engine; gain has not been sent to the older engine.");
        }
        if (state.GainRange > 12 && !SupportsWideGain)
        {
            foreach (double[] curve in new[] { state.Gain, state.RightGain })
            {
                foreach (double g in curve)
                {
                    if (Math.Abs(g) > 12)
                    {
                        throw new System.InvalidOperationException(
                            "Restart Windows to load the updated ±24 dB engine; these gains have not been sent to the older engine.");
                    }
                }
            }
        }
        // A counter of 10 (or 11) becomes 12. 13 is written before any field and 12 after the
        // final barrier, so a reader that sees an even, unchanged counter saw one complete image.
        int next = view.ReadInt32(8) + 2 & ~1;
        view.Write(8, next | 1);
        Thread.MemoryBarrier();
        view.Write(12, enabled ? 1 : 0); view.Write(16, bypass ? 1 : 0);
        view.Write(20, (float)state.Preamp); WriteBands(24, state.Gain);
        WriteBands(204, state.Q); WriteBands(328, state.Frequency);
        WriteBands(452, state.RightGain); WriteBands(576, state.RightQ);
        WriteBands(700, state.RightFrequency);
        view.Write(824, state.HPEnabled ? 1 : 0); view.Write(828, state.LPEnabled ? 1 : 0);
        view.Write(832, (float)state.HPFrequency); view.Write(836, (float)state.LPFrequency);
        view.Write(840, EqSettings.SlopeWire(state.HPSlope)); view.Write(844, EqSettings.SlopeWire(state.LPSlope));
        // Each block's magic is written inside the same window, marking the block present for
        // ReadSettings.
        view.Write(848, state.StereoLink ? 1 : 0); view.Write(200, 0x3245334Eu);
        view.Write(1408, state.BandBypass); view.Write(1412, state.RightBandBypass);
        view.Write(1404, 0x3445334Eu);
        view.Write(1712, state.WarmthEnabled ? 1 : 0); view.Write(1716, (float)state.WarmthDrive);
        view.Write(1720, (float)state.WarmthTone); view.Write(1724, (float)state.WarmthMix);
        view.Write(1728, state.WarmthCompensate ? 1 : 0); view.Write(1708, 0x3545334Eu);
        WriteProSettings(state);
        WriteAdvancedSettings(state);
        Thread.MemoryBarrier();
        view.Write(8, next);
    }

    public readonly CoreAudio.Device Device;
    public readonly bool IsOutput;
    /// <summary>
    /// Takes the per-endpoint mutex without waiting, treating an abandoned mutex as owned. It then
    /// opens the existing settings file with FileMode.Open, so a device without one fails, and maps
    /// its first 4096 bytes.
    /// </summary>
    public DeviceEffect(CoreAudio.Device device, bool output)
    {
        Device = device; IsOutput = output;
        string id = DeviceSetup.EndpointGuid(device.Id);
        writer = new Mutex(false, "Local\\Native31.Controls." + id);
        bool owns;
        try { owns = writer.WaitOne(0); }
        catch (AbandonedMutexException) { owns = true; }
        if (!owns)
        {
            writer.Dispose(); writer = null;
            throw new InvalidOperationException("This device is already open in another Native31 control window.");
        }
        try
        {
            file = new FileStream(DeviceSetup.SettingsPath(id), FileMode.Open,
                FileAccess.ReadWrite, FileShare.ReadWrite);
            mapping = MemoryMappedFiles.MemoryMappedFile.CreateFromFile(file, null,
                4096, MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, true);
            view = mapping.CreateViewAccessor(0, 4096,
                MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite);
            if (view.ReadUInt32(0) != 0x3145334E || view.ReadUInt32(4) != 1)
            {
                throw new InvalidDataException("The device settings file has an unsupported format.");
            }
        }
        catch
        {
            // Dispose releases whatever was created, including the mutex held at this point,
            // before rethrowing.
            Dispose();
            throw;
        }
    }  // single-writer guarantee: one GUI per endpoint

    /// <summary>
    /// Read-modify-write: only gains and preamp change. The gains are cloned, so later changes to
    /// the caller's array do not alias the settings.
    /// </summary>
    public void Set(double[] gains, double preamp, bool bypass, bool enabled)
    {
        EqSettings s = ReadSettings(); s.Gain = (double[])gains.Clone(); s.Preamp = preamp;
        if (s.StereoLink) s.Link();
        Set(s, bypass, enabled);
    }

    /// <summary>
    /// Zeroes the clip count and the two clip latch bits, leaving the rest of the word at 852.
    /// </summary>
    public void ClearClip()
    {
        view.Write(184, 0);
        view.Write(852, view.ReadInt32(852) & ~3);
    }
    /// <summary>
    /// Order matters: Audition(-1, -1) needs the live view, and the mutex is released last so
    /// another window cannot take the device while the files are still open.
    /// </summary>
    public void Dispose()
    {
        DisposeBandMeter();
        if (view != null) { Audition(-1, -1); view.Dispose(); view = null; }
        if (mapping != null) { mapping.Dispose(); mapping = null; }
        if (file != null) { file.Dispose(); file = null; }
        if (writer != null) { writer.ReleaseMutex(); writer.Dispose(); writer = null; }
    }
    /// <summary>
    /// Runs the controller elevated with --action, Render or Capture, and the endpoint GUID. A
    /// nonzero exit becomes an exception carrying the first line of the setup error log when that
    /// file exists and is not empty.
    /// </summary>
    public static void Setup(string action, CoreAudio.Device device, bool output)
    {
        int code = AdminLauncher.RunController(Application.ExecutablePath,
            "--" + action + " " + (output ? "Render" : "Capture") + " "
            + DeviceSetup.EndpointGuid(device.Id));
        if (code != 0)
        {
            string log = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData),
                "Native31", "LastSetupError.txt");
            string message = File.Exists(log) && new FileInfo(log).Length > 0
                ? File.ReadAllLines(log)[0] : "See the setup log in ProgramData.";
            throw new InvalidOperationException("Device setup did not complete. " + message);
        }
    }
}
