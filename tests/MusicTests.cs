/*
 * Drives the plug-in's audio end to end. Synthetic .sdm tracks are built in memory and loaded
 * through Track.Load. The stereo frames are then read back from the raw file that the device
 * writes, growing through the environment path set by the Host. The checks cover distance and side
 * gain, pausing, one-shot replay through Restart, header validation, and the ADPCM decoder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using DeltaruneEmotes;
using EmotesAPI;
using RoR2;
using UnityEngine;
using Xunit;

public class MusicTests : PluginTest
{
    public MusicTests(Host host) : base(host) { }

    // An .sdm of the given frames, every byte `fill`; 0x4C alternates up and down, a tone.
    static byte[] Sdm(int frames, byte fill = 0x4C, int rate = 44100, short channels = 1, int cut = 0)
    {
        // Each channel takes (frames + 1) / 2 bytes after the 14-byte header, which is two frames
        // per byte. For example, 101 frames gives 51 bytes per channel.
        var span = (frames + 1) / 2;
        // cut trims bytes off the end, making a file shorter than its header claims.
        var bytes = new byte[14 + channels * span - cut];
        "SDMA"u8.CopyTo(bytes);
        // Header layout: the tag at 0, the rate as an int at 4, the channel count as a short at 8,
        // and the frame count as an int at 10.
        BitConverter.GetBytes(rate).CopyTo(bytes, 4);
        BitConverter.GetBytes(channels).CopyTo(bytes, 8);
        BitConverter.GetBytes(frames).CopyTo(bytes, 10);
        Array.Fill(bytes, fill, 14, bytes.Length - 14);
        return bytes;
    }

    /// <summary>
    /// This reads as 0 until the device has created the file.
    /// </summary>
    long Written => File.Exists(host.output) ? new FileInfo(host.output).Length : 0;

    // The stereo frames written to the device since `from`.
    (short left, short right)[] Played(long from)
    {
        // ReadWrite sharing lets the read succeed while the voice keeps appending to the file.
        using var f = new FileStream(host.output, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Each stereo frame is two 16-bit samples, which is 4 bytes. Masking the low two bits
        // starts the read on a frame boundary.
        f.Position = from & ~3L;
        var b = new byte[f.Length - f.Position];
        f.ReadExactly(b);
        return Enumerable.Range(0, b.Length / 4).Select(i => (BitConverter.ToInt16(b, i * 4), BitConverter.ToInt16(b, i * 4 + 2))).ToArray();
    }

    [Fact]
    public void A_dancers_song_plays_on_the_device_at_their_distance_and_side_scaled_by_every_volume()
    {
        var emotes = (Array)typeof(DeltaruneEmotesPlugin).GetField("emotes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var pink = emotes.Cast<object>().First(e => (string)e.GetType().GetField("name").GetValue(e) == "Pink");
        var trackField = pink.GetType().GetField("track");
        var song = trackField.GetValue(pink);
        // The song is swapped back in the undo, so later tests hear Pink's real track.
        Undo(() => trackField.SetValue(pink, song));
        var tone = Track.Load(Sdm(44100));
        trackField.SetValue(pink, tone);

        var emotesVolume = Private<ConfigEntry<float>>(typeof(CustomEmotesAPI).Assembly.GetType("EmotesAPI.Settings"), "EmotesVolume");
        Undo(() => { emotesVolume.Value = 100; RoR2.Console.instance.FindConVar("volume_master").SetString("100"); RoR2.Console.instance.FindConVar("volume_sfx").SetString("100"); });
        emotesVolume.Value = 50;
        RoR2.Console.instance.FindConVar("volume_master").SetString("80");
        RoR2.Console.instance.FindConVar("volume_sfx").SetString("50");
        Set("Music", "Volume", 1.5f);

        Spawn(); // the listener, at the origin
        var dancer = Spawn("CommandoBody", new Vector3(35, 1, 0), local: false);
        Play("Pink", dancer);
        Step(0.05f);
        // 10 m of full volume, gone at 60: half at 35 m, on the camera's right.
        float gain = 0.5f * 1.38f * 1.5f * 0.8f * 0.5f * 0.5f;
        // The camera is at (0, 3, -8), so the direction to (35, 1, 0) has an x of about 35/35.96 ≈
        // 0.973. That makes pan about 0.34, and the left side gets about 0.66 of the right.
        float pan = Vector3.Dot((dancer.transform.position - host.camera.transform.position).normalized, Vector3.right) * 0.35f;
        Assert.Same(tone, MusicPlayer.Song);
        Assert.Equal(gain * (1 - pan), MusicPlayer.Music.TargetLeft, 4);
        Assert.Equal(gain, MusicPlayer.Music.TargetRight, 4);

        Assert.True(WaitFor(() => MusicPlayer.Music.DeviceOpen && MusicPlayer.Music.Playing == tone));
        long from = Written;
        // About 600 ms of output is collected, then the summed magnitudes per side are compared to
        // the expected pan ratio.
        Thread.Sleep(600);
        var played = Played(from);
        float left = played.Sum(f => Math.Abs((float)f.left)), right = played.Sum(f => Math.Abs((float)f.right));
        Assert.True(right > 1e6f);
        Assert.Equal(1 - pan, left / right, 2);

        PauseManager.isPaused = true;
        Step(0.02f);
        // The first sleep lets in-flight frames drain. After that the count must not grow at all
        // while paused.
        Thread.Sleep(600);
        long paused = MusicPlayer.Music.FramesWritten;
        Thread.Sleep(300);
        Assert.Equal(paused, MusicPlayer.Music.FramesWritten);
        PauseManager.isPaused = false;
        Step(0.02f);
        Assert.True(WaitFor(() => MusicPlayer.Music.FramesWritten > paused));

        // At 5 m the dancer is inside the 10 m full-volume range, so the gain doubles from the
        // half used at 35 m.
        dancer.transform.position = new Vector3(5, 1, 0);
        Step(0.02f);
        Assert.Equal(2 * gain, MusicPlayer.Music.TargetRight, 4);
        dancer.transform.position = new Vector3(70, 1, 0);
        Step(0.02f);
        // Past the 60 m range the song is still wanted but silent, so it can come back without
        // restarting.
        Assert.True(MusicPlayer.Wanted);
        Assert.Equal(0f, MusicPlayer.Music.TargetRight);

        Play("none", dancer);
        Step(0.02f);
        Assert.False(MusicPlayer.Wanted);
        // Once nothing is wanted, the device closes on its own.
        Assert.True(WaitFor(() => !MusicPlayer.Music.DeviceOpen));
    }

    [Fact]
    public void A_one_shot_plays_once_then_silence_until_Restart_is_bumped()
    {
        var voice = MusicPlayer.Music;
        var once = Track.Load(Sdm(4410));
        once.oneShot = true;
        Undo(() => voice.Wanted = false);
        long from = Written;
        voice.TargetLeft = voice.TargetRight = 1f;
        voice.Song = once;
        voice.Wanted = true;
        Assert.True(WaitFor(() => voice.Playing == once));
        Thread.Sleep(800);
        // Frames are counted as sounding by a nonzero left sample. 4410 is the track's full
        // length.
        int Sounding(long at) => Played(at).Count(f => f.left != 0);
        Assert.InRange(Sounding(from), 1000, 4410);

        long quiet = Written;
        Thread.Sleep(300);
        // The file keeps growing after the one-shot ends, but everything written after it is zero.
        Assert.True(Written > quiet);
        Assert.Equal(0, Sounding(quiet));

        long again = Written;
        // Bumping Restart makes the voice play the one-shot once more.
        voice.Restart++;
        Thread.Sleep(800);
        Assert.InRange(Sounding(again), 1000, 4410);
    }

    [Fact]
    public void Track_Load_takes_only_whole_44100_Hz_SDMA_files()
    {
        Assert.Null(Track.Load(null));
        var untagged = Sdm(100);
        untagged[0] = (byte)'X';
        Assert.Null(Track.Load(untagged));
        Assert.Null(Track.Load(Sdm(100, rate: 48000)));
        // Trimming even one byte makes a file shorter than its declared frames, and it is refused.
        Assert.Null(Track.Load(Sdm(100, cut: 1)));
        Assert.Null(Track.Load(Sdm(100, channels: 2, cut: 1)));

        var mono = Track.Load(Sdm(101));
        Assert.Equal(101, mono.frames);
        // A mono track reads both sides from the same bytes right after the header.
        Assert.Equal(14, mono.leftStart);
        Assert.Equal(14, mono.rightStart);
        var stereo = Track.Load(Sdm(101, channels: 2));
        // With 101 frames, each channel is 51 bytes, so the right channel starts at 14 + 51.
        Assert.Equal(14 + 51, stereo.rightStart);
    }

    [Fact]
    public void The_ADPCM_decoder_gives_the_known_samples_and_clamps_to_16_bits()
    {
        var type = typeof(MusicPlayer).GetNestedType("Channel", BindingFlags.NonPublic);
        var next = type.GetMethod("Next");
        short[] Decode(byte fill, int frames)
        {
            var channel = Activator.CreateInstance(type);
            // Every Decode call starts a new channel from 0, so each run is independent.
            type.GetMethod("Reset").Invoke(channel, new object[] { 0 });
            var data = Enumerable.Repeat(fill, frames).ToArray();
            return Enumerable.Range(0, frames).Select(f => (short)next.Invoke(channel, new object[] { data, f })).ToArray();
        }
        // Nibble 4 adds a step (7, then 11) and its eighth, moving 2 steps up; C takes the same away.
        Assert.Equal(new short[] { 7, -3, 9, -5 }, Decode(0x4C, 4));
        // Two hundred repeated up-steps drive the value to the limit, where it stops at
        // short.MaxValue instead of wrapping.
        Assert.Equal(short.MaxValue, Decode(0x77, 200).Last());
        Assert.Equal(short.MinValue, Decode(0xFF, 200).Last());
    }
}
