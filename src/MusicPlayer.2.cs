/*
 * Decodes IMA ADPCM tracks to 16-bit stereo and streams them to the default waveOut device from
 * one background thread, which Start creates and Stop ends. Other threads steer it only through
 * the volatile fields: Song and Wanted choose what should sound, TargetLeft and TargetRight set
 * the gains, and Paused and Restart control pausing and replay. Run opens the device only when
 * something is audible and refills each of eight fixed unmanaged buffers as the driver returns
 * them. It closes the device once output has ramped to silence and no buffer is still queued.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace DeltaruneEmotes
{
    // Plays ADPCM tracks through one waveOut device on one background thread.
    // A song requested while another is still audible waits until that one
    // has faded instead of playing over it.
    static class MusicPlayer
    {
        public const int Rate = 44100;
        /// <summary>
        /// One buffer holds 44100 / 20 = 2205 frames, which is 50 ms of sound, so eight buffers can
        /// queue up to 400 ms ahead of the speaker.
        /// </summary>
        const int BufferFrames = Rate / 20;
        const int BufferCount = 8;
        const int WAVE_MAPPER = -1;
        const int CALLBACK_EVENT = 0x50000;
        const int WHDR_DONE = 1;

        static readonly int headerSize = Marshal.SizeOf(typeof(WaveHeader));
        /// <summary>
        /// The byte offset of dwFlags lets Run poll a header's done bit straight from unmanaged
        /// memory without marshaling the whole struct.
        /// </summary>
        static readonly int flagsOffset = (int)Marshal.OffsetOf(typeof(WaveHeader), "dwFlags");

        // IMA ADPCM step table.
        static readonly short[] Steps = {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55,
            60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
            337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411,
            1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358,
            5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500,
            20350, 22385, 24623, 27086, 29794, 32767
        };

        /// <summary>
        /// Index change for each 4-bit code. The sign bit (8) doesn't matter here: codes 0–3 and
        /// 8–11 lower the step index, and larger magnitudes raise it.
        /// </summary>
        static readonly sbyte[] IndexStep = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };

        class Channel
        {
            /// <summary>
            /// start is the channel's byte offset into the track data. value and index are the
            /// decoder's running predictor and step index, so frames must be decoded in order from
            /// the last Reset.
            /// </summary>
            public int start, value, index;

            public void Reset(int at) { start = at; value = index = 0; }

            public short Next(byte[] data, int frame)
            {
                // Two frames share each byte, with the even frame in the high nibble; frame 5, for
                // example, reads the low nibble of byte start + 2.
                var block = data[start + (frame >> 1)];
                int nibble = (frame & 1) == 0 ? block >> 4 : block & 0x0F;
                int step = Steps[index];
                // The index is clamped to 0–88, the bounds of the 89-entry Steps table.
                index = Math.Min(88, Math.Max(0, index + IndexStep[nibble]));
                int diff = step >> 3;
                if ((nibble & 4) != 0) diff += step;
                if ((nibble & 2) != 0) diff += step >> 1;
                if ((nibble & 1) != 0) diff += step >> 2;
                // Worked case: index 0 gives step 7. Nibble 5 adds 7 for bit 4 and 7 >> 2 = 1 for
                // bit 1, so diff is 8, the sample rises by 8 and the index moves to 4.
                value = (nibble & 8) != 0 ? value - diff : value + diff;
                value = Math.Max(-32768, Math.Min(32767, value));
                return (short)value;
            }
        }

        static readonly Channel left = new Channel(), right = new Channel();

        public static volatile bool Wanted;                  // play the current song, or fade it out
        public static volatile bool Paused;
        public static volatile Track Song;
        public static volatile float TargetLeft, TargetRight;// per-channel volume
        public static volatile int Restart;                  // bumped to play a one-shot track again from frame zero
        internal static long FramesWritten;
        internal static volatile bool DeviceOpen;
        internal static volatile Track Playing;

        static Thread thread;
        static volatile bool quit;

        public static void Start()
        {
            if (thread != null) return;
            quit = false;
            thread = new Thread(Run) { IsBackground = true, Name = "DeltaruneEmotes" };
            thread.Start();
        }

        public static void Stop()
        {
            quit = true;
            thread?.Join(500);
            thread = null;
        }

        static void Run()
        {
            var ready = new AutoResetEvent(false);
            var headers = new IntPtr[BufferCount];
            var data = new IntPtr[BufferCount];
            var inFlight = new bool[BufferCount];
            var pcm = new byte[BufferFrames * 4];
            for (int i = 0; i < BufferCount; i++)
            {
                headers[i] = Marshal.AllocHGlobal(headerSize);
                data[i] = Marshal.AllocHGlobal(pcm.Length);
            }

            var out_ = IntPtr.Zero;
            var paused = false;
            int at = 0;
            // seen holds the last Restart value acted on, so each bump resets a one-shot only
            // once.
            int seen = Restart;
            // left_ is the song gain of the most recently written buffer, either 1 or 0; zero
            // means any fade-out has finished.
            float left_ = 0f;
            float lastLeft = 0f, lastRight = 0f;

            try
            {
                // A thread that outlived Stop's join ends once Start has replaced it.
                while (!quit && thread == Thread.CurrentThread)
                {
                    // One buffer's playtime is the upper bound on how late a fade
                    // can start, so never sleep much longer than that period.
                    ready.WaitOne(20);

                    var song = Song;
                    bool audible = Wanted && song != null;

                    if (out_ == IntPtr.Zero)
                    {
                        if (!audible) continue;
                        var format = new WaveFormat
                        {
                            wFormatTag = 1,                  // PCM
                            nChannels = 2,
                            nSamplesPerSec = Rate,
                            wBitsPerSample = 16,
                            nBlockAlign = 4,
                            nAvgBytesPerSec = Rate * 4,
                        };
                        // CALLBACK_EVENT makes the driver signal ready whenever a buffer
                        // completes, which wakes WaitOne before its 20 ms timeout. If opening
                        // fails, the thread waits a second before trying again.
                        if (waveOutOpen(out out_, WAVE_MAPPER, ref format, ready.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CALLBACK_EVENT) != 0)
                        {
                            out_ = IntPtr.Zero;
                            Thread.Sleep(1000);
                            continue;
                        }
                        for (int i = 0; i < BufferCount; i++)
                        {
                            // Headers are prepared once per open and then reused. The finally
                            // block frees their memory only after Close has unprepared them.
                            Marshal.StructureToPtr(new WaveHeader { lpData = data[i], dwBufferLength = pcm.Length }, headers[i], false);
                            waveOutPrepareHeader(out_, headers[i], headerSize);
                            inFlight[i] = false;
                        }
                        Playing = null;
                        // A freshly opened device starts unpaused and from silence, so its first
                        // buffer ramps up from zero.
                        lastLeft = lastRight = left_ = 0f;
                        paused = false;
                        DeviceOpen = true;
                    }

                    // A new song starts once the last one has faded,
                    // so two never play over each other.
                    if (Playing != song && (Playing == null || left_ <= 0f))
                    {
                        if (song != null)
                        {
                            Playing = song;
                            at = 0;
                            left.Reset(song.leftStart);
                            right.Reset(song.rightStart);
                        }
                    }
                    var track = Playing;
                    // When Song has changed but the old track is still playing, the old track is
                    // treated as unwanted so that its next buffer fades it out. The switch above
                    // then happens on a later pass.
                    if (track != song) audible = false;

                    // One-shot clips start again from frame zero on every replay.
                    int restart = Restart;
                    // Resetting a one-shot once it is silent and faded makes a later request play
                    // it from the start rather than resume it.
                    if (track != null && track.oneShot && (seen != restart || (!audible && left_ <= 0f)))
                    {
                        at = 0;
                        left.Reset(track.leftStart);
                        right.Reset(track.rightStart);
                    }
                    seen = restart;

                    // The local copy makes waveOutPause and waveOutRestart run only when Paused
                    // changes.
                    if (Paused != paused)
                    {
                        paused = Paused;
                        if (paused) waveOutPause(out_);
                        else waveOutRestart(out_);
                    }

                    bool drained = false;
                    for (int i = 0; i < BufferCount; i++)
                    {
                        // A buffer still queued at the driver is skipped, and drained is set so
                        // that the device isn't closed while that buffer plays.
                        if (inFlight[i] && (Marshal.ReadInt32(headers[i], flagsOffset) & WHDR_DONE) == 0) { drained = true; continue; }
                        inFlight[i] = false;
                        if (track == null) continue;

                        // Nothing wanted and nothing left to fade: write no more buffers.
                        if (!audible && left_ <= 0f) continue;

                        // The gain jumps to its target here, but samples ramp linearly from
                        // lastLeft and lastRight across the buffer, so each fade lasts one 50 ms
                        // buffer. A fade from 0.8, for example, is at about 0.4 by frame 1102.
                        left_ = audible ? 1f : 0f;
                        var left = TargetLeft * left_;
                        var right = TargetRight * left_;
                        for (int f = 0; f < BufferFrames; f++)
                        {
                            var t = (f + 1f) / BufferFrames;
                            float l = lastLeft + (left - lastLeft) * t;
                            float r = lastRight + (right - lastRight) * t;
                            // A one-shot past its last frame writes silence and stops advancing. A
                            // looping track instead wraps to frame zero and resets both decoders,
                            // because ADPCM state can't pick up partway through a stream.
                            if (track.oneShot && at >= track.frames) l = r = 0f;
                            int s = 0, s2 = 0;
                            if (at < track.frames)
                            {
                                s = (int)(MusicPlayer.left.Next(track.data, at) * l);
                                s2 = (int)(MusicPlayer.right.Next(track.data, at) * r);
                                at++;
                            }
                            if (at >= track.frames && !track.oneShot)
                            {
                                at = 0;
                                MusicPlayer.left.Reset(track.leftStart);
                                MusicPlayer.right.Reset(track.rightStart);
                            }
                            // A gain above 1 could push a scaled sample past 16 bits, so each
                            // sample is clamped before being packed little-endian.
                            s = Math.Max(-32768, Math.Min(32767, s));
                            s2 = Math.Max(-32768, Math.Min(32767, s2));
                            pcm[f * 4] = (byte)s; pcm[f * 4 + 1] = (byte)(s >> 8);
                            pcm[f * 4 + 2] = (byte)s2; pcm[f * 4 + 3] = (byte)(s2 >> 8);
                        }
                        lastLeft = left;
                        lastRight = right;
                        Marshal.Copy(pcm, 0, data[i], pcm.Length);
                        waveOutWrite(out_, headers[i], headerSize);
                        inFlight[i] = drained = true;
                        FramesWritten += BufferFrames;
                    }

                    // Silence does not need a device held open waiting for it.
                    if (!audible && left_ <= 0f && !drained)
                        Close(ref out_, headers);
                }
            }
            catch (Exception x)
            {
                DeltaruneEmotesPlugin.Log.LogWarning("Music stream stopped: " + x);
            }
            finally
            {
                // Close runs before the buffers are freed, since the driver can still hold them
                // until reset and unprepare have run.
                Close(ref out_, headers);
                for (int i = 0; i < BufferCount; i++)
                {
                    Marshal.FreeHGlobal(headers[i]);
                    Marshal.FreeHGlobal(data[i]);
                }
                ready.Close();
            }
        }

        static void Close(ref IntPtr handle, IntPtr[] headers)
        {
            if (handle == IntPtr.Zero) return;
            // waveOutReset returns every queued buffer, which has to happen before the headers are
            // unprepared and the device is closed.
            waveOutReset(handle);
            foreach (var header in headers) waveOutUnprepareHeader(handle, header, headerSize);
            waveOutClose(handle);
            handle = IntPtr.Zero;
            DeviceOpen = false;
        }

        #region winmm

        [StructLayout(LayoutKind.Sequential)]
        struct WaveFormat
        {
            public short wFormatTag, nChannels;
            public int nSamplesPerSec, nAvgBytesPerSec;
            public short nBlockAlign, wBitsPerSample, cbSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WaveHeader
        {
            public IntPtr lpData;
            public int dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public int dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }

        [DllImport("winmm.dll")]
        static extern int waveOutOpen(out IntPtr handle, int deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, int flags);

        [DllImport("winmm.dll")]
        static extern int waveOutPrepareHeader(IntPtr handle, IntPtr header, int size);

        [DllImport("winmm.dll")]
        static extern int waveOutWrite(IntPtr handle, IntPtr header, int size);

        [DllImport("winmm.dll")]
        static extern int waveOutUnprepareHeader(IntPtr handle, IntPtr header, int size);

        [DllImport("winmm.dll")]
        static extern int waveOutPause(IntPtr handle);

        [DllImport("winmm.dll")]
        static extern int waveOutRestart(IntPtr handle);

        [DllImport("winmm.dll")]
        static extern int waveOutReset(IntPtr handle);

        [DllImport("winmm.dll")]
        static extern int waveOutClose(IntPtr handle);

        #endregion
    }
}
