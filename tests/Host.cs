// The host's part for the tests: the plug-in loaded once as BepInEx loads it (it keeps its state in
// statics), a console, a camera and a floor; each test spawns its bodies and steps frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DeltaruneEmotes;
using EmotesAPI;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// Every class in the "plugin" collection shares this single Host. xUnit builds it once and does
/// not run those classes in parallel with each other, which matters because the plug-in's statics
/// are shared.
/// </summary>
[CollectionDefinition("plugin")]
public class PluginCollection : ICollectionFixture<Host> { }

public sealed class Host
{
    /// <summary>
    /// Native setenv writes into the C environment of the process, where native code reading with
    /// getenv will find it.
    /// </summary>
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    // What the winmm stand-in plays is written here.
    public readonly string output = Path.Combine(Path.GetTempPath(), $"winmm-{Environment.ProcessId}.raw");
    public DeltaruneEmotesPlugin plugin;
    public readonly Camera camera;
    /// <summary>
    /// These are the scene roots present once setup is done. Dispose destroys every other root, so
    /// anything that must survive between tests has to be in this snapshot.
    /// </summary>
    public GameObject[] own;

    public Host()
    {
        // This runs before the plug-in loads, so anything opened afterwards already sees the
        // output path.
        setenv("WINMM_OUT", output, 1);
        plugin = Chainloader.Load<DeltaruneEmotesPlugin>();
        new GameObject("Console").AddComponent<RoR2.Console>();
        camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0, 3, -8);
        // The box is 1 high and centred at y -0.5, so its top is at y 0. That gives bodies a
        // surface to stand on.
        var floor = new GameObject("Floor") { layer = LayerIndex.world.intVal };
        floor.transform.position = new Vector3(0, -0.5f, 0);
        floor.AddComponent<BoxCollider>().size = new Vector3(200, 1, 200);
        own = Roots();
    }

    public static GameObject[] Roots() => SceneManager.GetActiveScene().GetRootGameObjects();
}

[Collection("plugin")]
public abstract class PluginTest : IDisposable
{
    protected readonly Host host;
    /// <summary>
    /// The restore actions for this test run in Dispose, in the order they were added.
    /// </summary>
    readonly List<Action> undo = new List<Action>();

    protected PluginTest(Host host) { this.host = host; }

    /// <summary>
    /// By default this spawns a local player Commando at the origin.
    /// </summary>
    protected static CharacterBody Spawn(string name = "CommandoBody", Vector3? at = null, bool player = true, bool local = true) =>
        CharacterBody.Spawn(name, at ?? Vector3.zero, player, local);

    protected static BoneMapper Mapper(CharacterBody body) => body.GetComponentInChildren<BoneMapper>();

    protected static void Play(string emote, CharacterBody body = null)
    {
        if (body) CustomEmotesAPI.PlayAnimation(emote, Mapper(body));
        else CustomEmotesAPI.PlayAnimation(emote);
    }

    protected static void Step(float seconds) => Frame.Run(seconds);

    // Sets a setting for this test only.
    protected void Set<T>(string section, string key, T value)
    {
        // Bind returns the existing entry when the key is already bound, so the default given here
        // only applies to a brand-new key.
        var entry = host.plugin.Config.Bind(section, key, value, "");
        // The old value is captured before the write, so the undo puts back what the previous test
        // left.
        T old = entry.Value;
        undo.Add(() => entry.Value = old);
        entry.Value = value;
    }

    protected void Undo(Action a) => undo.Add(a);

    // The active objects the plug-in made with this name, in the scene's roots.
    protected static List<GameObject> Made(string name) => Host.Roots().Where(g => g.name == name && g.activeSelf).ToList();

    protected static Transform ModelBone(CharacterBody body, HumanBodyBones bone) =>
        body.GetComponentsInChildren<EmoteConstraint>().First(c => c.name == bone.ToString()).transform;

    protected static T Private<T>(Type type, string field, object on = null) =>
        (T)type.GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).GetValue(on);

    protected static bool WaitFor(Func<bool> done, float seconds = 3f)
    {
        // This polls every 10 ms until the deadline. The final check means a condition that turns
        // true right at the deadline still returns true.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until) Thread.Sleep(10);
        return done();
    }

    public void Dispose()
    {
        // Where(m => m) skips mappers whose Unity objects are already destroyed. Every remaining
        // mapper is set to "none" so its dance and sound stop.
        foreach (var m in Private<List<BoneMapper>>(typeof(BoneMapper), "allMappers").Where(m => m)) CustomEmotesAPI.PlayAnimation("none", m);
        // A frame passes so the stops take effect before settings are restored and objects
        // destroyed.
        Step(0.05f);
        foreach (var a in undo) a();
        foreach (var go in Host.Roots().Except(host.own)) UnityEngine.Object.Destroy(go);
        PauseManager.isPaused = false;
        // Object.Destroy is deferred to the end of the frame, so this last step lets the
        // destruction actually happen before the next test.
        Step(0.05f);
    }
}
