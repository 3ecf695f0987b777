/*
 * Checks how the plug-in registers and wires up its emotes. This covers clip registration and the
 * shared setting entries, syncing dance speed to the song tempo and the sync timer, and config
 * flips rewriting clip flags. It also covers props for allied drones, which depend on a cached
 * plug-in lookup, and shutting down and reloading the plug-in.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using DeltaruneEmotes;
using EmotesAPI;
using Xunit;

public class PluginTests : PluginTest
{
    public PluginTests(Host host) : base(host) { }

    static readonly string[] names =
    {
        "It's TV Time!", "Black Knife", "Flower Man", "Pink", "HammerOfJustice", "Queen", "Helloooo",
        "The World Revolving", "BigShot", "Guardian", "Who Might You Be?", "Petal Dance", "Dark Fountain",
    };

    /// <summary>
    /// Registered clips are keyed by emote name.
    /// </summary>
    static IDictionary Clips => Private<IDictionary>(typeof(BoneMapper), "animClips");

    [Fact]
    public void Loading_binds_the_settings_and_registers_all_thirteen_emotes()
    {
        foreach (var name in names)
        {
            Assert.Contains(name, CustomEmotesAPI.allClipNames);
            Assert.Equal(name, ((CustomAnimationClip)Clips[name]).clip[0].name);
        }
        Assert.False(((CustomAnimationClip)Clips["Dark Fountain"]).looping);
        // Assert.Same shows the plug-in's static settings are the very entries in its config, not
        // copies.
        Assert.Same(Silhouette.enabled, host.plugin.Config.Bind("Emote", "DarkFountainSilhouette", false, ""));
        Assert.Same(Props.Knife.enabled, host.plugin.Config.Bind("Emote", "DarkFountainKnife", false, ""));
        Assert.True(Silhouette.enabled.Value && Props.Knife.enabled.Value);
        // The key is already bound, so the default of 0 given here is ignored and the stored 60 is
        // returned.
        Assert.Equal(60f, host.plugin.Config.Bind("Music", "HearingRange", 0f, "").Value);
    }

    [Fact]
    public void Dances_run_at_the_songs_tempo_in_step_with_the_sync_timer()
    {
        var other = Spawn("CommandoBody", new UnityEngine.Vector3(3, 0, 0), local: false);
        var me = Spawn();
        Play("Black Knife", other);
        // The remote dancer starts 1.2 s early, so the shared sync timer is already past 1 s when
        // the local player joins.
        Step(1.2f);
        Play("Black Knife");
        var a2 = Mapper(me).a2;
        // The expected speed is the ratio of these two constants. The same ratio scales the sync
        // timer below.
        float speed = 147.45f / 125.21739f;
        Assert.Equal(speed, a2.speed, 4);
        var state = a2.GetCurrentAnimatorStateInfo(0);
        Assert.True(state.IsName("Loop"));
        float synced = CustomAnimationClip.syncTimer[Mapper(me).currentClip.syncPos] * speed;
        Assert.True(synced > 1f);
        // The scaled timer, taken modulo the loop length, must equal how far into the loop the
        // animator is. That shows the local dance joined in step.
        Assert.Equal(synced % state.length, state.normalizedTime * state.length, 3);

        int restarts = MusicPlayer.Restart;
        Play("Helloooo");
        // Playing Helloooo bumps Restart exactly once.
        Assert.Equal(restarts + 1, MusicPlayer.Restart);
        Assert.True(Mapper(me).a2.GetCurrentAnimatorStateInfo(0).IsName("Poop"));

        Set("Emote", "SyncDanceToMusic", false);
        Play("Black Knife");
        // Turning the sync setting off makes the next play run at normal speed.
        Assert.Equal(1f, a2.speed);
    }

    [Fact]
    public void Flipping_AllowMovement_or_DimGameMusic_updates_the_registered_clips()
    {
        bool Field(string emote, string field) => Private<bool>(typeof(CustomAnimationClip), field, Clips[emote]);
        Assert.False(Field("Pink", "stopOnMove"));
        Assert.True(Field("Pink", "dimAudioWhenClose"));
        Set("Emote", "AllowMovement", false);
        Assert.True(Field("Pink", "stopOnMove"));
        Assert.True(Field("Dark Fountain", "stopOnMove"));
        Set("Emote", "DimGameMusic", false);
        Assert.False(Field("Pink", "dimAudioWhenClose"));
        // This goes through Bind directly rather than Set, so no undo is queued. The value simply
        // goes back to true.
        host.plugin.Config.Bind("Emote", "DimGameMusic", true, "").Value = true;
        Assert.True(Field("Queen", "dimAudioWhenClose"));
        // These keep the game's music.
        Assert.False(Field("Helloooo", "dimAudioWhenClose"));
        Assert.False(Field("Dark Fountain", "dimAudioWhenClose"));
    }

    [Fact]
    public void With_All_Allies_Emote_a_drone_gets_only_the_props_meant_for_allies()
    {
        var field = typeof(DeltaruneEmotesPlugin).GetField("alliesEmote", BindingFlags.NonPublic | BindingFlags.Static);
        // The undo removes the fake plug-in entry and clears the cache, so the next lookup sees
        // the real state.
        Undo(() => { Chainloader.PluginInfos.Remove("com.tellato.allalliesemote"); field.SetValue(null, null); });
        // Clearing the cache forces a fresh lookup that finds no allies plug-in.
        field.SetValue(null, null);
        Spawn();
        var drone = Spawn("Drone1Body", new UnityEngine.Vector3(3, 0, 0), player: false, local: false);
        Play("Who Might You Be?", drone);
        Step(0.1f);
        Assert.Empty(Made("PetalAqua"));

        // Looked up once: a plug-in that turns up later isn't seen until the next load.
        Chainloader.PluginInfos["com.tellato.allalliesemote"] = new PluginInfo();
        Step(0.1f);
        Assert.Empty(Made("PetalAqua"));
        // Only after the cache is cleared is the newly added plug-in found.
        field.SetValue(null, null);
        Step(0.1f);
        Assert.Single(Made("PetalAqua"));

        // Black Knife has no props meant for allies, and switching emotes removes the petal.
        Play("Black Knife", drone);
        Step(0.1f);
        Assert.Empty(Made("BlackKnife"));
        Assert.Empty(Made("PetalAqua"));
    }

    [Fact]
    public void Destroying_the_plugin_stops_both_music_threads()
    {
        var threads = new[] { MusicPlayer.Music, MusicPlayer.Sound }.Select(v => Private<Thread>(typeof(MusicPlayer.Voice), "thread", v)).ToList();
        Assert.All(threads, t => Assert.True(t.IsAlive));
        UnityEngine.Object.Destroy(host.plugin.gameObject);
        Assert.All(threads, t => Assert.False(t.IsAlive));

        // Loaded again for the other tests, with CustomEmotesAPI's listeners cleared as on a new start.
        typeof(CustomEmotesAPI).GetField("animChanged", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        host.plugin = Chainloader.Load<DeltaruneEmotesPlugin>();
        // The new plug-in's objects are added to the snapshot, so Dispose keeps them.
        host.own = Host.Roots();
    }
}
