/*
 * Streams audio on two background threads, one per Voice (Music and Sound), each decoding a
 * Track's 4-bit ADPCM stereo data and feeding it to the Windows waveOut API. The static properties
 * forward to Music, except Paused, which sets both voices. Each Voice thread polls the volatile
 * fields that callers set, opens the device only while something should be heard, and fades the
 * volume linearly across each 50 ms buffer. Song changes and stops first fade the current track to
 * silence, then switch tracks or close the device once every queued buffer has finished.
 */
using System;

using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using UnityEngine;
using System.Security.Permissions;
using System.Security;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using System.Linq;
using USRV = UnityEngine.SceneManagement.SceneManager;
using Path = System.IO.Path;
using System.CodeDom.Compiler;



namespace DeltaruneEmotes;

internal static class MusicPlayer
{
    public const Int32 Rate = 44100;
    /// <summary>
    /// 2205 frames at 44100 Hz is 50 ms per buffer, so eight buffers queue up to 0.4 s ahead; each
    /// frame is 4 bytes (two 16-bit samples).
    /// </summary>
    const Int32 BufferFrames = 2205, BufferCount = 8;

    public static Boolean Wanted { get => Music.Wanted; set => Music.Wanted = value; }
    public static Boolean Paused { set { Music.Paused = value; Sound.Paused = value; } }
    public static Track Song { get => Music.Song; set => Music.Song = value; }
    public static Single TargetLeft { set => Music.TargetLeft = value; }
    public static Single TargetRight { set => Music.TargetRight = value; }
    public static Int32 Restart { get => Music.Restart; set => Music.Restart = value; }
    public static void Start()
    {
        Music.Start();
        Sound.Start();
    }
    public static void Stop()
    {
        Music.Stop();
        Sound.Stop();
    }

    #region ADPCM

    static readonly Int16[] Steps =
    {
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50,
        55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408,
        449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024,
        3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385,
        24623, 27086, 29794, 32767
    };
    static readonly SByte[] IndexStep = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };
    /// <summary>
    /// Decoder state for one channel: start is the byte offset of its nibble stream, value is the
    /// last sample, and index is the position in Steps.
    /// </summary>
    class Channel
    {
        public Int32 start, value, index;
        public void Reset(Int32 at) { start = at; value = index = 0; }
        public Int16 Next(Byte[] data, Int32 frame)
        {
            // Two frames share a byte: even frames take the high nibble and odd frames the low
            // one.
            var b = data[start + (frame >> 1)];
            var nibble = (frame & 1) == 0 ? b >> 4 : b & 0xF;
            var step = Steps[index];
            // The index is clamped to 0..88, the bounds of the Steps table, so the next lookup
            // cannot go out of range.
            index = Math.Min(88, Math.Max(0, index + IndexStep[nibble]));
            // Example: index 0 (step 7) and nibble 5: the difference is 7>>3=0, plus 7 for bit 4,
            // plus 7>>2=1 for bit 1, giving 8; bit 8 is clear, so value rises by 8, and index
            // moves to 4.
            var difference = step >> 3;
            if ((nibble & 4) != 0) difference += step;
            if ((nibble & 2) != 0) difference += step >> 1;
            if ((nibble & 1) != 0) difference += step >> 2;
            value = (nibble & 8) != 0 ? value - difference : value + difference;
            // The running value is clamped, not just the return value, so later nibbles keep
            // building from a valid 16-bit sample.
            value = Math.Max(Int16.MinValue, Math.Min(Int16.MaxValue, value));
            return (Int16)value;
        }
    }

    #endregion

    #region winmm interop

    [StructLayout(LayoutKind.Sequential)]
    struct WaveFormat
    {
        public Int16 wFormatTag, nChannels;
        public Int32 nSamplesPerSec, nAvgBytesPerSec;
        public Int16 nBlockAlign, wBitsPerSample, cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WaveHeader
    {
        public IntPtr lpData;
        public Int32 dwBufferLength, dwBytesRecorded;
        public IntPtr dwUser;
        public Int32 dwFlags, dwLoops;
        public IntPtr lpNext, reserved;
    }

    const Int32 WAVE_MAPPER = -1, CALLBACK_EVENT = 0x00050000, WHDR_DONE = 1;
    static readonly Int32 headerSize = Marshal.SizeOf(typeof(WaveHeader));
    /// <summary>
    /// Where dwFlags sits in unmanaged memory, so Run can read the done bit straight from a header
    /// the device owns.
    /// </summary>
    static readonly Int32 flagsOffset = (Int32)Marshal.OffsetOf(typeof(WaveHeader), nameof(WaveHeader.dwFlags));

    [DllImport("winmm.dll")] static extern Int32 waveOutOpen(out IntPtr handle, Int32 deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, Int32 flags);
    [DllImport("winmm.dll")] static extern Int32 waveOutPrepareHeader(IntPtr handle, IntPtr header, Int32 size);
    [DllImport("winmm.dll")] static extern Int32 waveOutWrite(IntPtr handle, IntPtr header, Int32 size);
    [DllImport("winmm.dll")] static extern Int32 waveOutUnprepareHeader(IntPtr handle, IntPtr header, Int32 size);
    [DllImport("winmm.dll")] static extern Int32 waveOutPause(IntPtr handle);
    [DllImport("winmm.dll")] static extern Int32 waveOutRestart(IntPtr handle);
    [DllImport("winmm.dll")] static extern Int32 waveOutReset(IntPtr handle);
    [DllImport("winmm.dll")] static extern Int32 waveOutClose(IntPtr handle);

    #endregion

    #region Stream

    public sealed class Voice
    {
        readonly String name;
        /// <summary>
        /// Written by callers on other threads and read once per loop pass by Run; volatile so each
        /// pass sees the latest value.
        /// </summary>
        public volatile Boolean Wanted, Paused;
        public volatile Track Song;
        public volatile Single TargetLeft, TargetRight;
        /// <summary>
        /// A counter: any change restarts a oneShot track from its first frame.
        /// </summary>
        public volatile Int32 Restart;
        internal Int64 FramesWritten;
        internal volatile Boolean DeviceOpen;
        internal volatile Track Playing;
        Thread thread;
        volatile Boolean quit;
        readonly Channel left = new Channel(), right = new Channel();

        public Voice(String name) { this.name = name; }

        public void Start()
        {
            if (thread != null) return;
            quit = false;
            thread = new Thread(Run) { IsBackground = true, Name = name };
            thread.Start();
        }

        public void Stop() { quit = true; thread?.Join(500); thread = null; }

        void Run()
        {
            var wake = new AutoResetEvent(false);
            var headers = new IntPtr[BufferCount];
            var buffers = new IntPtr[BufferCount];
            var queued = new Boolean[BufferCount];
            for (var i = 0; i < BufferCount; i++)
            {
                headers[i] = Marshal.AllocHGlobal(headerSize);
                buffers[i] = Marshal.AllocHGlobal(BufferFrames * 4);
            }
            // Managed scratch buffer filled per frame, then copied into the unmanaged buffer the
            // device reads.
            var data = new Byte[BufferFrames * 4];
            IntPtr handle = default;
            var paused = false;
            Int32 position = 0;
            // Starts equal to Restart so that a count set before the thread started does not
            // trigger a restart.
            Int32 seen = Restart;
            // presence is 1 while the track should be heard and 0 once faded out; fromLeft and
            // fromRight are the gains at the end of the last buffer written.
            Single presence = 0, fromLeft = 0, fromRight = 0;
            try
            {
                // A thread that outlived Stop's join ends once Start has replaced it.
                while (!quit && thread == Thread.CurrentThread)
                {
                    // With CALLBACK_EVENT the device signals this event when a buffer finishes;
                    // the 20 ms timeout still wakes the loop to catch property changes.
                    wake.WaitOne(20);
                    var song = Song;
                    var wanted = Wanted && song != null;
                    if (handle == IntPtr.Zero)
                    {
                        if (!wanted) continue;
                        var format = new WaveFormat { wFormatTag = 1, nChannels = 2, nSamplesPerSec = Rate, wBitsPerSample = 16, nBlockAlign = 4, nAvgBytesPerSec = Rate * 4 };
                        // If the device cannot be opened, the loop waits one second and tries
                        // again.
                        if (waveOutOpen(out handle, WAVE_MAPPER, ref format, wake.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CALLBACK_EVENT) != 0) { handle = IntPtr.Zero; Thread.Sleep(1000); continue; }
                        for (var i = 0; i < BufferCount; i++)
                        {
                            Marshal.StructureToPtr(new WaveHeader { lpData = buffers[i], dwBufferLength = BufferFrames * 4 }, headers[i], false);
                            waveOutPrepareHeader(handle, headers[i], headerSize);
                            queued[i] = false;
                        }
                        // Clearing Playing makes the next step load the current song from its
                        // start.
                        Playing = null;
                        presence = fromLeft = fromRight = 0; paused = false; DeviceOpen = true;
                    }

                    if (!ReferenceEquals(Playing, song))
                        if (Playing == null || presence <= 0) if (song != null) { Playing = song; position = 0; left.Reset(song.leftStart); right.Reset(song.rightStart); }
                    var song2 = Playing;
                    // While the old track is still fading, treating it as unwanted makes the loop
                    // below ramp its volume down to zero.
                    if (!ReferenceEquals(song2, song)) wanted = false;
                    var restart = Restart;
                    if (song2 != null && song2.oneShot)
                        if (seen != restart || (!wanted && presence <= 0)) { position = 0; left.Reset(song2.leftStart); right.Reset(song2.rightStart); }
                    seen = restart;

                    if (Paused != paused)
                    {
                        paused = Paused;
                        if (paused) waveOutPause(handle); else waveOutRestart(handle);
                    }

                    var queuedAny = false;
                    for (var i = 0; i < BufferCount; i++)
                    {
                        // A buffer still queued without WHDR_DONE belongs to the device and must
                        // not be refilled.
                        if (queued[i] && (Marshal.ReadInt32(headers[i], flagsOffset) & WHDR_DONE) == 0) { queuedAny = true; continue; }
                        queued[i] = false;
                        if (song2 == null || (!wanted && presence <= 0)) continue;
                        // When unwanted, this buffer ramps from the last gain down to 0, and the
                        // presence of 0 stops rendering after it.
                        presence = wanted ? 1 : 0;
                        var left2 = TargetLeft * presence;
                        var right2 = TargetRight * presence;
                        for (var frame = 0; frame < BufferFrames; frame++)
                        {
                            // Example: going from gain 0 to 1, frame 0 gets 1/2205 and frame 2204
                            // gets exactly 1, so the next buffer starts where this one ends.
                            var blend = (frame + 1f) / BufferFrames;
                            var hold = fromLeft + (left2 - fromLeft) * blend;
                            var hold2 = fromRight + (right2 - fromRight) * blend;
                            // A oneShot track past its end writes silence.
                            if (song2.oneShot && position >= song2.frames) hold = hold2 = 0;
                            Int32 sampleLeft = 0, sampleRight = 0;
                            if (position < song2.frames)
                            {
                                sampleLeft = (Int32)(left.Next(song2.data, position) * hold);
                                sampleRight = (Int32)(right.Next(song2.data, position) * hold2);
                                position++;
                            }
                            // A looping track wraps inside the buffer, resetting both decoders to
                            // their channel starts.
                            if (position >= song2.frames && !song2.oneShot) { position = 0; left.Reset(song2.leftStart); right.Reset(song2.rightStart); }
                            // Clamping keeps gains above 1 from wrapping when the sample is cut to
                            // 16 bits.
                            sampleLeft = Math.Max(Int16.MinValue, Math.Min(Int16.MaxValue, sampleLeft));
                            sampleRight = Math.Max(Int16.MinValue, Math.Min(Int16.MaxValue, sampleRight));
                            // Samples are written little-endian and interleaved left then right,
                            // matching the 16-bit stereo format opened above.
                            data[frame * 4] = (Byte)sampleLeft;
                            data[frame * 4 + 1] = (Byte)(sampleLeft >> 8);
                            data[frame * 4 + 2] = (Byte)sampleRight;
                            data[frame * 4 + 3] = (Byte)(sampleRight >> 8);
                        }
                        fromLeft = left2; fromRight = right2;
                        Marshal.Copy(data, 0, buffers[i], data.Length);
                        waveOutWrite(handle, headers[i], headerSize);
                        queued[i] = queuedAny = true;
                        FramesWritten += BufferFrames;
                    }
                    // The device closes only when the track is unwanted, has faded out, and no
                    // buffer is still playing.
                    if (!wanted && presence <= 0 && !queuedAny) Close(ref handle, headers, this);
                }
            }
            catch (Exception e) { DeltaruneEmotesPlugin.Log.LogWarning("Music stream stopped: " + e); }
            finally
            {
                Close(ref handle, headers, this);
                for (var i = 0; i < BufferCount; i++) { Marshal.FreeHGlobal(headers[i]); Marshal.FreeHGlobal(buffers[i]); }
                wake.Close();
            }
        }
    }

    static void Close(ref IntPtr handle, IntPtr[] headers, Voice voice)
    {
        if (handle == IntPtr.Zero) return;
        // Resetting first hands every queued buffer back, so the headers can then be unprepared
        // before the handle closes.
        waveOutReset(handle);
        foreach (var header in headers) waveOutUnprepareHeader(handle, header, headerSize);
        waveOutClose(handle);
        handle = IntPtr.Zero;
        voice.DeviceOpen = false;
    }

    public static readonly Voice Music = new Voice(nameof(DeltaruneEmotes) + " music");
    public static readonly Voice Sound = new Voice(nameof(DeltaruneEmotes) + " sound");

    #endregion
}
