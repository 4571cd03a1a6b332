/*
 * Measures EBU R128 loudness for the Loudness window from what the engine publishes in a 1568-byte
 * memory-mapped file beside the device's settings file (settings path + ".loudness"). Like the
 * band-meter file, the session creates the file, writes the header and its request inside an
 * odd/even generation, and reads the engine's reply inside the engine's own odd/even sequence,
 * retrying up to three times and re-checking after a memory barrier. All fields are little-endian.
 *
 *    0  uint   magic 0x314C4D51 ("QML1"), written by the session
 *    4  int    version 1, written by the session
 *    8  int    request generation: the session makes it the next even number above the one it
 *              finds, keeping it odd while it writes the request; the even value names the session
 *   12  uint   session tick (Environment.TickCount), refreshed on every poll and 0 once closed
 *   16  int    reply sequence: odd while the engine writes 20..1567, even once the reply is whole
 *   20  int    the request generation the engine is publishing for
 *   24  uint   engine tick (Environment.TickCount) of its last publication, every 100 ms
 *   28  int    blocks published since the engine answered that generation, from 0
 *   32  64 slots of 24 bytes, block n in slot n % 64, each six floats: input energy, input true
 *       peak left, input true peak right, output energy, output true peak left, output true peak
 *       right. A block covers 100 ms; its energy is the sum over the channels of their K-weighted
 *       mean square (BS.1770 weights 1 for left and right), and a true peak is a linear amplitude.
 *
 * The session is Incomplete until the engine's reply names its generation, and Connected while
 * the engine tick is at most 500 ms old. Poll takes the blocks published since the last poll (the
 * latest 64 if more) into Tracks[0] (input) and Tracks[1] (output) while Running, and drops them
 * while paused. The constructor rejects an existing file of another size; Poll throws
 * InvalidDataException when the header is not this magic and version, or when the block count is
 * negative or a block holds a negative, NaN or infinite value.
 */
using System;
using System.IO;
using System.Threading;
using MemoryMappedFiles = System.IO.MemoryMappedFiles;

sealed class LoudnessSession : IDisposable
{
    private const uint Magic = 0x314C4D51; // "QML1"
    private const int Slots = 64;
    private const int Size = 32 + Slots * 24;
    private FileStream file;
    private MemoryMappedFiles.MemoryMappedFile map;
    private MemoryMappedFiles.MemoryMappedViewAccessor view;
    /// <summary>The even request generation this session wrote at 8.</summary>
    private readonly int generation;
    /// <summary>Blocks of this session's answer already read.</summary>
    private int consumed;
    private readonly LoudnessTrack[] tracks = { new LoudnessTrack(), new LoudnessTrack() };

    internal LoudnessSession(string settingsPath)
    {
        try
        {
            file = new FileStream(settingsPath + ".loudness", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.ReadWrite);
            // A new file is sized; an existing file of any other size is rejected rather than
            // remapped.
            if (file.Length == 0) file.SetLength(Size);
            if (file.Length != Size) throw new InvalidDataException("Invalid loudness buffer.");
            map = MemoryMappedFiles.MemoryMappedFile.CreateFromFile(file, null, Size,
                MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, true);
            view = map.CreateViewAccessor();
            view.Write(0, Magic);
            view.Write(4, 1);
            generation = (view.ReadInt32(8) + 2) & ~1;
            view.Write(8, generation | 1);
            Thread.MemoryBarrier();
            view.Write(12, unchecked((uint)Environment.TickCount));
            Thread.MemoryBarrier();
            view.Write(8, generation);
        }
        catch
        {
            Dispose();
            throw;
        }
        Incomplete = true;
    }

    internal LoudnessTrack[] Tracks { get { return tracks; } }
    internal bool Running { get; private set; }
    internal bool Connected { get; private set; }
    internal bool Incomplete { get; private set; }
    internal string State
    {
        get
        {
            if (Incomplete) return "WAITING FOR THE ENGINE TO ANSWER";
            if (!Connected) return "NO AUDIO FROM THE ENGINE";
            return Running ? "MEASURING" : "PAUSED";
        }
    }

    internal void Start() { Running = true; }
    internal void Pause() { Running = false; }
    internal void Reset()
    {
        tracks[0].Clear();
        tracks[1].Clear();
    }

    internal void Poll()
    {
        uint now = unchecked((uint)Environment.TickCount);
        if (view.ReadUInt32(0) != Magic || view.ReadInt32(4) != 1)
            throw new InvalidDataException("The loudness file has another format.");
        view.Write(12, now);
        for (int attempt = 0; attempt < 3; attempt++)
        {
            int sequence = view.ReadInt32(16);
            if ((sequence & 1) != 0) continue;
            int answered = view.ReadInt32(20);
            uint tick = view.ReadUInt32(24);
            int published = view.ReadInt32(28);
            // A count below the one already read means the engine counts again from 0; the
            // blocks it published since are read from the next poll on.
            int first = Math.Max(consumed, published - Slots);
            float[] blocks = new float[answered == generation && published > first ? (published - first) * 6 : 0];
            for (int n = 0; n < blocks.Length / 6; n++)
                view.ReadArray(32 + (first + n) % Slots * 24, blocks, n * 6, 6);
            Thread.MemoryBarrier();
            if (sequence != view.ReadInt32(16)) continue;
            Incomplete = answered != generation;
            Connected = !Incomplete && unchecked(now - tick) <= 500;
            if (Incomplete) return;
            if (published < 0) throw new InvalidDataException("Invalid loudness block count.");
            foreach (float value in blocks)
                if (!(value >= 0) || float.IsInfinity(value)) throw new InvalidDataException("Invalid loudness block.");
            consumed = published;
            if (!Running) return;
            for (int n = 0; n < blocks.Length; n += 6)
            {
                tracks[0].Add(blocks[n], blocks[n + 1], blocks[n + 2]);
                tracks[1].Add(blocks[n + 3], blocks[n + 4], blocks[n + 5]);
            }
            return;
        }
    }

    /// <summary>
    /// Zeroes the session tick so the engine sees the session closed, then releases the view,
    /// mapping and file; each handle is nulled, so a failed constructor can call it too.
    /// </summary>
    public void Dispose()
    {
        if (view != null)
        {
            view.Write(12, 0u);
            view.Dispose(); view = null;
        }
        if (map != null)
        {
            map.Dispose(); map = null;
        }
        if (file != null)
        {
            file.Dispose(); file = null;
        }
    }
}
