// Does the host's part: loads the plug-in as BepInEx would, spawns the local player, a camera and a
// floor, plays the emote named on the command line, and prints what the plug-in made each second.
using System;
using Console = System.Console;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using DeltaruneEmotes;
using EmotesAPI;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

string emote = args.Length > 0 ? args[0] : "Black Knife";
float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 3f;

var plugin = Chainloader.Load<DeltaruneEmotesPlugin>();
new GameObject("Console").AddComponent<RoR2.Console>();
var camera = new GameObject("Main Camera").AddComponent<Camera>();
camera.transform.position = new Vector3(0, 3, -8);
var floor = new GameObject("Floor") { layer = LayerIndex.world.intVal };
floor.transform.position = new Vector3(0, -0.5f, 0);
floor.AddComponent<BoxCollider>().size = new Vector3(60, 1, 60);
CharacterBody.Spawn("CommandoBody", Vector3.zero);
var host = SceneManager.GetActiveScene().GetRootGameObjects();

if (!CustomEmotesAPI.allClipNames.Contains(emote))
{
    Console.WriteLine($"No emote is named \"{emote}\". The registered emotes are:");
    foreach (var name in CustomEmotesAPI.allClipNames) Console.WriteLine("  " + name);
    return 1;
}

// The plug-in's emotes by name, to tell which song the music voice plays.
var byName = (IDictionary)typeof(DeltaruneEmotesPlugin).GetField("byName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
string SongName() => byName.Keys.Cast<string>().FirstOrDefault(k =>
    byName[k].GetType().GetField("track").GetValue(byName[k]) == MusicPlayer.Song) ?? "none";

void Report(string when)
{
    var music = MusicPlayer.Music;
    Console.WriteLine($"{when}: music {(music.Wanted ? SongName() : "none")} left {music.TargetLeft:0.00} right {music.TargetRight:0.00}, device {(music.DeviceOpen ? "open" : "closed")}; " +
        $"fountain sound {(MusicPlayer.Sound.Wanted ? $"heard, left {MusicPlayer.Sound.TargetLeft:0.00} right {MusicPlayer.Sound.TargetRight:0.00}" : "silent")}");
    foreach (var go in SceneManager.GetActiveScene().GetRootGameObjects().Except(host).Where(g => g.activeSelf))
        Console.WriteLine($"  {go.name} at {go.transform.position}");
}

// Frames at 60 a second, in real time, so the sound device keeps pace.
void Run(float time)
{
    for (int i = 0; i < (int)Math.Round(time * 60); i++) { Frame.Step(1f / 60f); Thread.Sleep(16); }
}

CustomEmotesAPI.PlayAnimation(emote);
for (int second = 1; second <= Math.Ceiling(seconds); second++)
{
    Run(Math.Min(1f, seconds - (second - 1)));
    Report($"{second} s of {emote}");
}
CustomEmotesAPI.PlayAnimation("none");
Run(1f);
Report("1 s after the dance");
UnityEngine.Object.Destroy(plugin);
return 0;
