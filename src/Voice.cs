/*
 * Reads a WAV's format and data chunks, scales the 16-bit samples by distance, the plugin's voice
 * volume, the game's master and SFX sliders and a pan, then writes a copy to a newly opened
 * waveOut device. Each line's handle, header and sample buffer stay in the playing list until
 * Cleanup sees the done flag or StopAll runs; Stop then resets, unprepares, closes and frees them.
 * At most eight lines play at once: a ninth stops the oldest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using RoR2.ConVar;

namespace HatKidAcolyte;

/// <summary>
/// Plays WAV voice lines through winmm's waveOut, scaled by the player's master and SFX volumes
/// and panned. waveOutWrite keeps reading the given memory, so each line's device and buffers
/// live until its header says done.
/// </summary>
static class Voice
{
    public static byte[] Load(Stream s)
    {
        using var memory = new MemoryStream();
        s.CopyTo(memory);
        return memory.ToArray();
    }

    const int MaxVoices = 8;
    static readonly List<Playing> playing = [];
    /// <summary>
    /// Header size and dwFlags byte offset, used by Cleanup to poll the done bit straight from
    /// unmanaged memory.
    /// </summary>
    static readonly int headerSize = Marshal.SizeOf<WaveHeader>();
    static readonly int flagsOffset = (int)Marshal.OffsetOf<WaveHeader>(nameof(WaveHeader.dwFlags));

    /// <summary>
    /// One line's waveOut handle plus the header and sample blocks from AllocHGlobal, all released
    /// together in Stop.
    /// </summary>
    class Playing
    {
        public IntPtr handle, header, data;
    }

    /// <param name="pan">-1 left, 1 right.</param>
    public static void Play(byte[] wav, float distanceVolume = 1f, float pan = 0f)
    {
        if (wav == null || !HatKidAcolytePlugin.PlayVoice) return;
        var volume = distanceVolume * HatKidAcolytePlugin.VoiceVolume
            * GameVolume("volume_master") * GameVolume("volume_sfx");
        // Lines whose combined gain is at or below 0.001 are skipped before any device is opened.
        if (volume <= 0.001f) return;
        try
        {
            // Finished lines are freed first, so the eight-voice limit counts only lines still
            // playing.
            Cleanup();
            if (playing.Count >= MaxVoices) Stop(playing[0]); // too many at once: drop the oldest
            //equal-power pan: centre ~0.707 each way, hard side 1.0
            var ang = (Math.Max(-1f, Math.Min(1f, pan)) + 1f) * (float)Math.PI / 4f;
            // Pan 0 gives an angle of pi/4, cos and sin about 0.707, times 1.414 gives 1.0 in each
            // ear; pan 1 gives pi/2, so left is 0 and right 1.414 capped to 1.
            var left = Math.Min(1, (float)Math.Cos(ang) * 1.41421356f);
            var right = Math.Min(1, (float)Math.Sin(ang) * 1.41421356f);
            ReadFormat(wav, out var format, out var dataStart, out var dataLength);
            var pcm = Scaled(wav, dataStart, dataLength, format.nChannels, volume * left, volume * right);

            // A non-zero result means no device was opened; nothing has been allocated yet.
            if (waveOutOpen(out var handle, WAVE_MAPPER, ref format, IntPtr.Zero, IntPtr.Zero, 0) != 0) return;

            var data = Marshal.AllocHGlobal(pcm.Length);
            Marshal.Copy(pcm, 0, data, pcm.Length);
            var header = Marshal.AllocHGlobal(headerSize);

            var h = new WaveHeader { lpData = data, dwBufferLength = pcm.Length };
            Marshal.StructureToPtr(h, header, false);
            waveOutPrepareHeader(handle, header, headerSize);
            waveOutWrite(handle, header, headerSize);

            // Appended last, so playing[0] is the oldest tracked line.
            playing.Add(new Playing { handle = handle, header = header, data = data });
        }
        catch (Exception exception)
        {
            // Audio is a flourish: never worth a failed cast.
            HatKidAcolytePlugin.Log.LogWarning($"Couldn't play a voice line: {exception.Message}");
        }
    }

    public static void Cleanup()
    {
        // Walks backwards because Stop removes entries from this list.
        for (var i = playing.Count - 1; i >= 0; i--)
        {
            var done = (Marshal.ReadInt32(playing[i].header, flagsOffset) & WHDR_DONE) != 0;
            if (done) Stop(playing[i]);
        }
    }

    public static void StopAll()
    {
        for (var i = playing.Count - 1; i >= 0; i--) Stop(playing[i]);
    }

    static void Stop(Playing p)
    {
        // Reset comes first so the device stops reading the buffer before it is unprepared and
        // freed.
        waveOutReset(p.handle);
        waveOutUnprepareHeader(p.handle, p.header, headerSize);
        waveOutClose(p.handle);
        Marshal.FreeHGlobal(p.header);
        Marshal.FreeHGlobal(p.data);
        playing.Remove(p);
    }

    static void ReadFormat(byte[] b, out WaveFormat format, out int dataStart, out int dataLength)
    {
        // Defaults to 44.1 kHz 16-bit stereo PCM with data at byte 44, used when no fmt or data
        // chunk is found.
        format = new WaveFormat { wFormatTag = 1, nChannels = 2, nSamplesPerSec = 44100, wBitsPerSample = 16 };
        dataStart = 44; dataLength = b.Length - 44;
        // Each chunk has a 4-byte id and a little-endian size, plus a pad byte when the size is
        // odd. Example: a 16-byte fmt chunk at 12 moves i to 36, and that data chunk's samples
        // start at 44.
        for (var i = 12; i + 8 <= b.Length;)
        {
            var size = BitConverter.ToInt32(b, i + 4);
            if (b[i] == 'f' && b[i + 1] == 'm' && b[i + 2] == 't')
            {
                format.wFormatTag = BitConverter.ToInt16(b, i + 8);
                format.nChannels = BitConverter.ToInt16(b, i + 10);
                format.nSamplesPerSec = BitConverter.ToInt32(b, i + 12);
                format.wBitsPerSample = BitConverter.ToInt16(b, i + 22);
            }
            else if (b[i] == 'd' && b[i + 1] == 'a' && b[i + 2] == 't' && b[i + 3] == 'a')
            {
                // Stops at the first data chunk, clamping its length to the bytes actually
                // present.
                dataStart = i + 8; dataLength = Math.Min(size, b.Length - dataStart); break;
            }
            i += 8 + size + (size & 1);
        }
        // Derived from the fields read; 16-bit stereo at 44100 Hz gives 4 bytes and 176400 bytes a
        // second.
        format.nBlockAlign = (short)(format.nChannels * format.wBitsPerSample / 8);
        format.nAvgBytesPerSec = format.nSamplesPerSec * format.nBlockAlign;
    }

    /// <summary>A copy of the 16-bit samples scaled per channel, for volume and pan.</summary>
    static byte[] Scaled(byte[] wav, int start, int length, int channels, float left, float right)
    {
        var pcm = new byte[length];
        for (var i = 0; i + 1 < length; i += 2)
        {
            //interleaved samples of 2 bytes; in stereo, odd samples are the right ear
            var ear = channels == 2 && (i / 2) % 2 == 1 ? right : channels == 2 ? left : (left + right) * 0.5f;
            var sample = (int)(BitConverter.ToInt16(wav, start + i) * ear);
            // Clamped to the 16-bit range, then written back low byte first.
            sample = Math.Max(short.MinValue, Math.Min(short.MaxValue, sample));
            pcm[i] = (byte)sample; pcm[i + 1] = (byte)(sample >> 8);
        }
        return pcm;
    }

    /// <summary>
    /// Returns 1 when the console or convar is missing, the value won't parse or anything throws;
    /// otherwise 50 gives 0.5, clamped to 0..1.
    /// </summary>
    static float GameVolume(string name)
    {
        try
        {
            var convar = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
            if (convar is BaseConVar c && float.TryParse(c.GetString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v))
                return Math.Max(0, Math.Min(1, v / 100f)); // the game stores its volume sliders as 0-100
        }
        catch { }
        return 1f;
    }

    [DllImport("winmm.dll")]
    private static extern int waveOutOpen(out IntPtr handle, int deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, int flags);
    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")]
    private static extern int waveOutReset(IntPtr handle);
    [DllImport("winmm.dll")]
    private static extern int waveOutClose(IntPtr handle);

    /// <summary>
    /// WAVE_MAPPER lets the system pick the output device; WHDR_DONE is the flag bit Cleanup polls.
    /// </summary>
    private const int WAVE_MAPPER = -1;
    private const int WHDR_DONE = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormat
    {
        public short wFormatTag, nChannels;
        public int nSamplesPerSec, nAvgBytesPerSec;
        public short nBlockAlign, wBitsPerSample, cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public IntPtr lpData;
        public int dwBufferLength, dwBytesRecorded;
        public IntPtr dwUser;
        public int dwFlags, dwLoops;
        public IntPtr lpNext, reserved;
    }
}
