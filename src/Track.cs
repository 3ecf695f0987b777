using System;

namespace DeltaruneEmotes
{
    /// <summary>
    /// A music track read from an .sdm file: a 14-byte header, then each channel's samples.
    /// </summary>
    internal sealed class Track
    {
        const int HEADER = 14;
        const int SAMPLE_RATE = 44100;

        public readonly byte[] data;
        public readonly int frames;
        public readonly int leftStart;    // byte offsets of each channel's 4-bit samples
        public readonly int rightStart;

        // Whether the track plays once and stops.
        public bool oneShot = false;

        Track(byte[] data, int frames, int leftStart, int rightStart)
        {
            this.data = data;
            this.frames = frames;
            this.leftStart = leftStart;
            this.rightStart = rightStart;
        }

        /// <summary>The track, or null if the bytes aren't a 44.1 kHz .sdm.</summary>
        public static Track Load(byte[] sdm)
        {
            if (sdm == null || sdm.Length < 14 ||
                sdm[0] != (byte)'S' || sdm[1] != (byte)'D' || sdm[2] != (byte)'M' || sdm[3] != (byte)'A')
            {
                return null;
            }
            // Header: "SDMA", the rate at byte 4, the channel count at byte 8 and the sample count
            // at byte 10, 14 bytes in all, read in the machine's byte order.
            int sampleRate = BitConverter.ToInt32(sdm, 4);
            int channels = BitConverter.ToInt16(sdm, 8);
            int samples = BitConverter.ToInt32(sdm, 10);
            // For example, 5 samples take 3 bytes.
            int span = (samples + 1) / 2;  // 4-bit samples, two to a byte
            if (sampleRate != SAMPLE_RATE || channels < 1 || sdm.Length < 14 + channels * span)
            {
                return null;
            }
            // Mono points both channels at the same bytes, and channels past the second are never
            // addressed.
            return new Track(sdm, samples, HEADER, channels > 1 ? HEADER + span : HEADER);
        }
    }
}
