/*
 * Parses an in-memory SDMA file into a Track for MusicPlayer, keeping the whole byte array and
 * recording where each channel's ADPCM block begins.
 */
using System;

namespace DeltaruneEmotes
{
    // "SDMA" file: sample rate, channel count and frame count, then one block of
    // 4-bit ADPCM per channel.
    sealed class Track
    {
        const int HeaderSize = 14;

        public readonly byte[] data;
        public readonly int frames;
        public readonly int leftStart;
        public readonly int rightStart;
        public bool oneShot;

        Track(byte[] data, int frames, int leftStart, int rightStart)
        {
            this.data = data;
            this.frames = frames;
            this.leftStart = leftStart;
            this.rightStart = rightStart;
        }

        public static Track Load(byte[] sdm)
        {
            // Header fields: the magic at 0, a 32-bit rate at 4, a 16-bit channel count at 8, and
            // a 32-bit frame count at 10.
            if (sdm == null || sdm.Length < HeaderSize || sdm[0] != 'S' || sdm[1] != 'D' || sdm[2] != 'M' || sdm[3] != 'A')
                return null;
            int rate = BitConverter.ToInt32(sdm, 4);
            int channels = BitConverter.ToInt16(sdm, 8);
            int frames = BitConverter.ToInt32(sdm, 10);
            // Two frames fit in a byte, rounded up, so 44101 frames need 22051 bytes per channel.
            int bytesPerChannel = (frames + 1) / 2;
            if (rate != MusicPlayer.Rate || channels < 1 || sdm.Length < HeaderSize + channels * bytesPerChannel)
                return null;
            // Mono tracks give both channels the same start.
            return new Track(sdm, frames, HeaderSize, channels > 1 ? HeaderSize + bytesPerChannel : HeaderSize);
        }
    }
}
