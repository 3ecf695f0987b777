/*
 * Registers a fixed table of dance emotes with CustomEmotesAPI, loading their clips from an
 * embedded asset bundle and their songs from embedded resources. Each frame, Update scans every
 * BoneMapper for one of these emotes and rebuilds work lists of afterimages, chaos timing, props,
 * bone chains, head levelling and strings; AfterPose passes those lists to their helpers. Update
 * also picks the single loudest song by the listener's distance from each dancer and sets
 * MusicPlayer's volume and pan. Config entries bound in Awake switch features on and off, and
 * changes to the movement or dimming switch are written into CustomEmotesAPI's stored clips
 * through reflection. OnAnimChanged sets each dance's speed from its tempo ratio and moves looping
 * clips to the shared sync timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using EmotesAPI;
using HarmonyLib;
using RoR2;
using RoR2.ConVar;
using UnityEngine;

namespace DeltaruneEmotes
{
    // Twelve DELTARUNE dances for Risk of Rain 2, registered with CustomEmotesAPI, each with its own song.
    [BepInPlugin(GUID, "DeltaruneEmotes", Version)]
    [BepInDependency("com.weliveinasociety.CustomEmotesAPI", BepInDependency.DependencyFlags.HardDependency)]
    public class DeltaruneEmotesPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.tellato.deltaruneemotes";
        public const string Version = "1.0.0";

        /// <summary>
        /// Each entry pairs a clip in the bundle with a display name, an embedded song and two
        /// tempos. OnAnimChanged plays the dance at songBPM / danceBPM, so Black Knife runs at
        /// 147.45 / 125.21739 ≈ 1.18 times normal speed, and equal tempos give 1.
        /// </summary>
        private static readonly Emote[] emotes =
        {
            new Emote { clip = "TennaDance", name = "It's TV Time!", song = "tvtime.sdm", songBPM = 147.35f, danceBPM = 125.218475f },
            new Emote
            {
                clip = "KnightHover", name = "Black Knife", song = "blackknife.sdm", songBPM = 147.45f, danceBPM = 125.21739f,
                afterimages = Afterimages.Knight,
                props = new Props.Prop[] { Props.Sword },
                straight = new Chain[]
                {
                    new Chain { upper = HumanBodyBones.LeftUpperLeg, lower = HumanBodyBones.LeftLowerLeg, end = HumanBodyBones.LeftFoot, aim = new Vector3(-0.08f, 0f, -1f) },
                    new Chain { upper = HumanBodyBones.LeftUpperArm, lower = HumanBodyBones.LeftLowerArm, end = HumanBodyBones.LeftHand, aim = new Vector3(-0.1f, 0.42f, -0.91f) },
                },
            },
            new Emote
            {
                clip = "FlowerMan", name = "Flower Man", song = "flowerman.sdm", songBPM = 160f, danceBPM = 160f,
                props = new Props.Prop[] { Props.Cape },
                straight = new Chain[]
                {
                    new Chain { upper = HumanBodyBones.LeftUpperLeg, lower = HumanBodyBones.LeftLowerLeg, end = HumanBodyBones.LeftFoot, aim = new Vector3(-0.03f, 0.05f, -1f) },
                },
            },
            new Emote
            {
                clip = "Pink", name = "Pink", song = "pink.sdm", songBPM = 180f, danceBPM = 180f,
                props = new Props.Prop[] { Props.Staff },
            },
            new Emote
            {
                clip = "Gerson", name = "HammerOfJustice", song = "gerson.sdm", songBPM = 160f, danceBPM = 160f,
                props = new Props.Prop[] { Props.Hammer },
                straight = new Chain[]
                {
                    new Chain { upper = HumanBodyBones.Chest, lower = HumanBodyBones.Neck, end = HumanBodyBones.Head, aim = new Vector3(0f, 1.6f, 1f), aimLower = new Vector3(0f, 0.2f, 1f) },
                },
                headDown = 8f,
            },
            new Emote
            {
                clip = "Queen", name = "Queen", song = "queen.sdm", songBPM = 144f, danceBPM = 144f,
                props = new Props.Prop[] { Props.Chair, Props.Flame, Props.Glass },
            },
            new Emote { clip = "Helloooo", name = "Helloooo", song = "hello.sdm", songBPM = 1f, danceBPM = 1f, oneShot = true, keepGameMusic = true },
            new Emote
            {
                clip = "Jevil", name = "The World Revolving", song = "jevil.sdm", songBPM = 191.4f, danceBPM = 191.15044f,
                afterimages = Afterimages.Jevil,
                chaos = new Chaos.Timing
                {
                    visits = 22, clipFrames = 904, squash = 0.25f, squashAmount = 0.3f,
                    afterimage = Afterimages.JevilBetween, afterimageAt = 0.45f,
                },
            },
            new Emote { clip = "BigShot", name = "BigShot", song = "bigshot.sdm", songBPM = 140f, danceBPM = 137.14285f, strings = true },
            new Emote
            {
                clip = "Guardian", name = "Guardian", song = "guardian.sdm", songBPM = 140f, danceBPM = 139.80582f,
                props = new Props.Prop[] { Props.KrisSword, Props.Susie, Props.Ralsei },
            },
            new Emote
            {
                clip = "PetalDance", name = "Who Might You Be?", song = "petal.sdm", songBPM = 120f, danceBPM = 120f,
                props = new Props.Prop[] { Props.Aqua },
            },
            new Emote
            {
                clip = "PetalParty", name = "Petal Dance", song = "petalparty.sdm", songBPM = 145f, danceBPM = 145.45454f,
                props = new Props.Prop[] { Props.SethBack, Props.SusieBack, Props.AquaHops },
            },
        };

        /// <summary>
        /// Set from the plugin's Logger at the start of Awake, before RegisterEmotes uses it to
        /// report failures.
        /// </summary>
        internal static ManualLogSource Log;

        // Fixed boost for the songs before the volume settings scale them
        private const float MusicGain = 1.38f;

        /// <summary>
        /// Bound in Awake. RegisterEmotes reads allowMovement and dimGameMusic once, and
        /// ApplyEmoteSettings reads them again whenever either one changes.
        /// </summary>
        private static ConfigEntry<bool> allowMovement;
        private static ConfigEntry<bool> syncDance;
        private static ConfigEntry<bool> dimGameMusic;
        private static ConfigEntry<bool> afterimages;
        private static ConfigEntry<float> volume;          // music gain before the game's own volume settings
        private static ConfigEntry<float> fullVolumeRange; // full volume within this many metres,
        private static ConfigEntry<float> hearingRange;    // silent past here
        /// <summary>
        /// Maps each display name, which is also the name the clip is registered under, to its
        /// Emote. Only emotes whose clip loaded are added, so lookups by the current clip name pass
        /// over other mods' emotes.
        /// </summary>
        private static readonly Dictionary<string, Emote> byName = [];

        /// <summary>
        /// Work lists that Update clears and refills every frame and AfterPose hands on; a mapper
        /// appears in holding once for each enabled prop it gets.
        /// </summary>
        private static readonly List<(BoneMapper source, Afterimages.Style style)> trailing = [];
        private static readonly List<(BoneMapper source, Chaos.Timing timing)> chaotic = [];
        private static readonly List<(BoneMapper source, Props.Prop prop)> holding = [];

        // All Allies Emote copies a player's emote to their drones, turrets and pets; with it installed
        // those copies count too.
        private static bool AlliesEmote() => (alliesEmote ??= Chainloader.PluginInfos.ContainsKey(AlliesEmoteGUID)).Value;
        /// <summary>
        /// Stays null until first asked, then caches the Chainloader lookup so it isn't repeated
        /// for every mapper on every frame.
        /// </summary>
        private static bool? alliesEmote;
        private const string AlliesEmoteGUID = "com.tellato.allalliesemote";
        private static readonly List<(BoneMapper source, Chain[] chains)> straightening = [];
        private static readonly List<(BoneMapper source, float degrees)> heading = [];
        private static readonly List<BoneMapper> stringing = [];
        /// <summary>
        /// Bound in Awake and checked in Update on every frame, so a change takes effect on the
        /// next frame.
        /// </summary>
        private static ConfigEntry<bool> neoStrings;
        /// <summary>
        /// Reflection handles to non-public CustomEmotesAPI members, looked up once in Awake and
        /// read by ApplyEmoteSettings, Update and EmotesVolume.
        /// </summary>
        private static FieldInfo animClipsField, allMappersField, clipNameField, emoteAnimatorField,
            stopOnMoveField, dimField, emotesVolumeField;

        /// <summary>
        /// The order matters: config entries and field handles must exist before RegisterEmotes
        /// reads the switches, and the animChanged handler is added only after byName is filled.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            allowMovement = Config.Bind("Emote", "AllowMovement", true,
                "Keep dancing while walking, sprinting and jumping (attacking still stops the emote).");
            syncDance = Config.Bind("Emote", "SyncDanceToMusic", true, "Dance at each song's tempo.");
            dimGameMusic = Config.Bind("Emote", "DimGameMusic", true,
                "Lower the game's music near someone doing one of these emotes (CustomEmotesAPI's dimming, " +
                "like BadAssEmotes' music emotes).");
            afterimages = Config.Bind("Emote", "KnightAfterimages", true,
                "Show the Roaring Knight's trail of afterimages behind anyone doing Black Knife.");
            Props.Sword.enabled = Config.Bind("Emote", "KnightSword", true,
                "Put the Knight's sword in the hand of any player doing Black Knife (drones and pets " +
                "copying the emote don't get one).");
            Props.Hammer.enabled = Config.Bind("Emote", "GersonHammer", true,
                "Give any player doing HammerOfJustice Gerson's hammer (drones and pets copying the emote " +
                "don't get one).");
            Props.Staff.enabled = Config.Bind("Emote", "PinkStaff", true,
                "Give any player doing Pink her staff (drones and pets copying the emote don't get one).");
            neoStrings = Config.Bind("Emote", "BigShotStrings", true,
                "Hang any player doing BigShot from Spamton NEO's green puppet strings (drones and pets " +
                "copying the emote don't get them).");
            // Both props share one ConfigEntry, so a single switch shows or hides the pair; the
            // other chained assignments below work the same way.
            Props.Susie.enabled = Props.Ralsei.enabled = Config.Bind("Emote", "GuardianParty", true,
                "Have Susie and Ralsei stand beside any player doing Guardian (drones and pets copying " +
                "the emote don't get them).");
            Props.Aqua.enabled = Config.Bind("Emote", "WhoMightYouBeAqua", true,
                "Have Aqua spin on the head of anyone doing Who Might You Be?, players and (with All Allies " +
                "Emote) the drones, turrets and pets copying them.");
            Props.SethBack.enabled = Props.SusieBack.enabled = Props.AquaHops.enabled =
                Config.Bind("Emote", "PetalDanceFriends", true,
                "Have Seth and Susie stand behind any player doing Petal Dance, with Aqua hopping between " +
                "your heads (drones and pets copying the emote don't get them).");
            Props.KrisSword.enabled = Config.Bind("Emote", "GuardianSword", true,
                "Give any player doing Guardian Kris's sword (drones and pets copying the emote don't " +
                "get one).");
            Props.Chair.enabled = Props.Flame.enabled = Config.Bind("Emote", "QueenChair", true,
                "Sit any player doing Queen in her flying chair (drones and pets copying the emote " +
                "don't get one).");
            Props.Glass.enabled = Config.Bind("Emote", "QueenGlass", true,
                "Give any player doing Queen her glass of acid (drones and pets copying the emote " +
                "don't get one).");
            Props.Cape.enabled = Config.Bind("Emote", "FlowerManCape", true,
                "Give any player doing Flower Man Flowery's cape (drones and pets copying the emote " +
                "don't get one).");
            volume = Config.Bind("Music", "Volume", 1f,
                new ConfigDescription(
                    "Music volume. Also scaled by the game's Master and SFX volume and CustomEmotesAPI's " +
                    "Emotes Volume.",
                    new AcceptableValueRange<float>(0f, 2f)));
            fullVolumeRange = Config.Bind("Music", "FullVolumeRange", 10f,
                "Other players' emote music is at full volume within this many metres...");
            hearingRange = Config.Bind("Music", "HearingRange", 60f,
                "...and fades out completely at this distance.");
            // The Settings type is fetched by name from the API's own assembly.
            Assembly api = typeof(CustomEmotesAPI).Assembly;
            animClipsField = AccessTools.Field(typeof(BoneMapper), "animClips");
            allMappersField = AccessTools.Field(typeof(BoneMapper), "allMappers");
            clipNameField = AccessTools.Field(typeof(BoneMapper), "currentClipName");
            emoteAnimatorField = AccessTools.Field(typeof(BoneMapper), "a2");
            stopOnMoveField = AccessTools.Field(typeof(CustomAnimationClip), "stopOnMove");
            dimField = AccessTools.Field(typeof(CustomAnimationClip), "dimAudioWhenClose");
            emotesVolumeField = AccessTools.Field(api.GetType("EmotesAPI.Settings"), "EmotesVolume");

            // MusicPlayer.Start is paired with MusicPlayer.Stop in OnDestroy.
            RegisterEmotes();
            gameObject.AddComponent<LatePose>();
            MusicPlayer.Start();

            CustomEmotesAPI.animChanged += OnAnimChanged;
            // Registration copied these two switches into each clip, so a later change has to be
            // pushed into the stored clips.
            allowMovement.SettingChanged += (_, _) => ApplyEmoteSettings();
            dimGameMusic.SettingChanged += (_, _) => ApplyEmoteSettings();
        }

        private void OnDestroy()
        {
            MusicPlayer.Stop();
        }

        /// <summary>
        /// Passes each work list that Update last built to its helper; Afterimages also receives
        /// the frame's delta time.
        /// </summary>
        internal static void AfterPose()
        {
            Joints.Straighten(straightening);
            Joints.LevelHeads(heading);
            Strings.Update(stringing);
            Props.Update(holding);
            CameraLift.Update(holding);
            Chaos.Update(chaotic);
            Afterimages.Update(trailing, Time.deltaTime);
        }

        /// <summary>
        /// Reads an embedded manifest resource fully into a byte array, or returns null when no
        /// resource has that name. The using declarations dispose both streams on either return
        /// path.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            using MemoryStream buffer = new();

            if (stream == null) return null;
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }

        private static void RegisterEmotes()
        {
            AssetBundle bundle = AssetBundle.LoadFromMemory(Resource("deltaruneemotes"));
            // A Unity object that failed to load tests false, so this returns before any emote is
            // registered; byName then stays empty, and OnAnimChanged and Update find none of these
            // emotes.
            if (!bundle)
            {
                Log.LogError("Couldn't load the embedded emote bundle.");
                return;
            }

            // A missing material is only logged, and registration carries on.
            Afterimages.material = bundle.LoadAsset<Material>("KnightAfterimage");
            if (!Afterimages.material) Log.LogError("The bundle has no KnightAfterimage material; Black Knife won't have afterimages.");
            Props.Load(bundle);

            foreach (Emote emote in emotes)
            {
                AnimationClip clip = bundle.LoadAsset<AnimationClip>(emote.clip);
                // A missing clip skips only that emote: it is neither registered nor added to
                // byName.
                if (!clip)
                {
                    Log.LogError($"The bundle has no clip \"{emote.clip}\".");
                    continue;
                }
                // track stays null when the song can't be read. The emote still registers, and
                // Update plays no music for it.
                emote.track = Track.Load(Resource(emote.song));
                if (emote.track != null) emote.track.oneShot = emote.oneShot;
                if (emote.track == null)
                    Log.LogError($"Couldn't read the embedded song {emote.song}; \"{emote.name}\" will be silent.");
                // Renaming the clip to the display name makes the registered name match
                // emote.name, which is the key for allClipNames, byName and the stored-clip
                // dictionary.
                clip.name = emote.name;

                // A one-shot emote doesn't loop. An emote that keeps the game music never dims it,
                // whatever the switch says. Attacking always stops an emote.
                AnimationClipParams animProps = new()
                {
                    animationClip = new[] { clip },
                    looping = !emote.oneShot,
                    dimWhenClose = dimGameMusic.Value && !emote.keepGameMusic,
                    stopWhenMove = !allowMovement.Value,
                    stopWhenAttack = true,
                    visible = true,
                    syncAnim = true,
                };
                EmotesAPI.CustomEmotesAPI.AddCustomAnimation(animProps);
                byName[emote.name] = emote;
                // Used only for the log line; a missing listing doesn't undo the registration.
                bool listed = EmotesAPI.CustomEmotesAPI.allClipNames.Contains(emote.name);
                Log.LogInfo($"Registered \"{emote.name}\" ({clip.length:0.00} s, humanoid={clip.humanMotion}, in emote list: {(listed ? "yes" : "NO")})");
            }
        }

        // CustomEmotesAPI keeps its CustomAnimationClips in a static dictionary; the config switches
        // change them there after registration.
        private static void ApplyEmoteSettings()
        {
            // Any failure, including a null field handle, is logged here and does not escape the
            // SettingChanged handler.
            try
            {
                IDictionary animClips = (IDictionary)animClipsField.GetValue(null);
                foreach (Emote emote in emotes)
                {
                    // Emotes that never registered aren't in the dictionary and are skipped.
                    if (animClips != null && animClips.Contains(emote.name))
                    {
                        object clip = animClips[emote.name];
                        stopOnMoveField.SetValue(clip, !allowMovement.Value);
                        // Uses the same rule as registration, so emotes that keep the game music
                        // stay undimmed.
                        dimField.SetValue(clip, dimGameMusic.Value && !emote.keepGameMusic);
                    }
                }
            }
            catch (Exception e) { Log.LogError($"Couldn't update the emote settings: {e}"); }
        }

        private static void OnAnimChanged(string newAnimation, BoneMapper mapper)
        {
            // Returns for animations that aren't in this table. With syncing on, the speed is the
            // tempo ratio: Flower Man gets 160 / 160 = 1 and BigShot gets 140 / 137.14285 ≈ 1.021.
            // With syncing off, every emote plays at 1.
            if (!mapper || !byName.TryGetValue(newAnimation, out Emote emote)) return;
            float speed = syncDance.Value ? emote.songBPM / emote.danceBPM : 1f;
            mapper.SetAnimationSpeed(speed);

            CustomAnimationClip clip = mapper.currentClip;
            // Stops unless the clip is synchronized, the mapper's a2 is present and syncPos is a
            // valid index into syncTimer, because the indexing below would throw otherwise.
            if (clip == null || !clip.syncronizeAnimation || !mapper.a2 || clip.syncPos >= CustomAnimationClip.syncTimer.Count) return;
            if (emote.oneShot)
            {
                // One-shot emotes skip the re-seek and increment MusicPlayer.Restart instead.
                MusicPlayer.Restart++;
                return;
            }

            // The syncTimer value times the speed gives a clip time, which the modulo wraps into
            // one loop and then normalizes to 0–1. For example, a timer of 10, speed 1.25 and
            // length 4 give 12.5 % 4 = 0.5, which starts the loop at 0.125. The length check
            // avoids a division by zero.
            float length = clip.clip[0].length;
            if (length > 0f)
                mapper.a2.Play("Loop", -1, CustomAnimationClip.syncTimer[clip.syncPos] * speed % length / length);
        }

        private void Update()
        {
            // The as-cast gives null if the field doesn't hold a List, and the null check below
            // then skips the scan.
            List<BoneMapper> mappers = allMappersField.GetValue(null) as List<BoneMapper>;

            // the listener is the local player's body, or else the camera
            Camera cam = Camera.main;
            CharacterBody mine = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // Falls back to the world origin when there is neither a local body nor a camera.
            Vector3 listener = mine ? mine.corePosition : cam ? cam.transform.position : Vector3.zero;

            // Starts at -1 so that the first dancer with a track wins even at level 0, beyond
            // hearing range; the music is then wanted but silent.
            float loudest = -1f;
            float loudestBalance = 0f;
            Emote loudestEmote = null;

            // The lists are cleared every frame so that dancers who stopped drop out; with no
            // mappers they all stay empty.
            trailing.Clear();
            chaotic.Clear();
            holding.Clear();
            straightening.Clear();
            heading.Clear();
            stringing.Clear();
            if (mappers != null)
                foreach (BoneMapper mapper in mappers)
                    if (mapper)
                    {
                        // A null clip name is replaced before the lookup, because TryGetValue
                        // throws on a null key.
                        if (!byName.TryGetValue((string)clipNameField.GetValue(mapper) ?? "", out Emote emote)) continue;
                        // Only while the dance's animator is running
                        if (emoteAnimatorField.GetValue(mapper) is not Animator pose || !pose || !pose.enabled) continue;

                        // Only players' own dances count, unless All Allies Emote copies them onto drones,
                        // turrets and pets
                        if ((!mapper.mapperBody || !mapper.mapperBody.isPlayerControlled) && !AlliesEmote()) continue;
                        // The KnightAfterimages switch applies only to the Knight style, and other
                        // styles ignore it. Styles marked playersOnly skip mappers that aren't
                        // player-controlled.
                        if (emote.afterimages != null && (afterimages.Value || emote.afterimages != Afterimages.Knight)
                            && (!emote.afterimages.playersOnly || (mapper.mapperBody && mapper.mapperBody.isPlayerControlled)))
                            trailing.Add((mapper, emote.afterimages));
                        // Chaos timing is added for every dancer that passed the checks above,
                        // players and copying allies alike.
                        if (emote.chaos != null) chaotic.Add((mapper, emote.chaos));
                        // Each prop is tested on its own: its switch must be on, and only props
                        // with allies set appear on mappers that aren't player-controlled. Mappers
                        // without a body get no props.
                        if (emote.props != null && mapper.mapperBody)
                            foreach (Props.Prop prop in emote.props)
                                if (prop.enabled.Value && (prop.allies || mapper.mapperBody.isPlayerControlled)) holding.Add((mapper, prop));
                        if (emote.straight != null) straightening.Add((mapper, emote.straight));
                        // The pattern match adds an entry only when headDown has a value, and that
                        // value goes into the list as its degrees.
                        if (emote.headDown is float levelPitch) heading.Add((mapper, levelPitch));
                        // only players hang from the strings
                        if (emote.strings && neoStrings.Value && mapper.mapperBody && mapper.mapperBody.isPlayerControlled) stringing.Add(mapper);

                        // music from the dancer's own position: full volume up close, fading out with distance
                        if (emote.track != null)
                        {
                            // The fade is linear: full volume inside near and silent at far. With
                            // the defaults of 10 and 60, a dancer 35 m away gets 1 - 25 / 50 =
                            // 0.5. far is kept at least 0.01 above near, so the division can't
                            // reach zero even if HearingRange is set below FullVolumeRange.
                            Vector3 origin = mapper.transform.position;
                            float distance = Vector3.Distance(listener, origin);
                            float near = Mathf.Max(0f, fullVolumeRange.Value);
                            float far = Mathf.Max(near + 0.01f, hearingRange.Value);
                            float level = distance <= near ? 1f : Mathf.Clamp01(1f - (distance - near) / (far - near));
                            // Only one dancer's song plays. Because the test is strictly greater,
                            // a tie keeps the earlier mapper.
                            if (level > loudest)
                            {
                                // The balance is the unit direction to the dancer dotted with the
                                // camera's right vector and scaled by 0.35, so it stays within
                                // ±0.35; it is 0 within 1 m or without a camera.
                                loudest = level;
                                loudestEmote = emote;
                                // panned toward the dancer's side, as seen from the camera
                                loudestBalance = cam && distance > 1f ? Vector3.Dot((origin - cam.transform.position).normalized, cam.transform.right) * 0.35f : 0f;
                            }
                        }
                    }

            // Paused and Wanted are set before the early return, so Wanted becomes false once
            // nobody is dancing.
            MusicPlayer.Paused = PauseManager.isPaused;
            MusicPlayer.Wanted = loudestEmote != null;
            if (loudestEmote == null) return;

            MusicPlayer.Song = loudestEmote.track;
            // For example, level 0.5 × gain 1.38 × Volume 1 × master 1 × sfx 0.8 × emotes 1 =
            // 0.552.
            float target = loudest * MusicGain * Mathf.Max(0f, volume.Value)
                         * GameVolume("volume_master") * GameVolume("volume_sfx") * EmotesVolume();
            // Panning only lowers the far side: a balance of 0.35 gives left × 0.65 and right ×
            // min(1, 1.35) = 1.
            MusicPlayer.TargetLeft = target * Mathf.Min(1f, 1f - loudestBalance);
            MusicPlayer.TargetRight = target * Mathf.Min(1f, 1f + loudestBalance);
        }

        /// <summary>
        /// Reads CustomEmotesAPI's Emotes Volume entry as a percentage and clamps it to 0–1. It
        /// returns 1 when the field handle is null, the value isn't a float entry, or the read
        /// throws.
        /// </summary>
        private static float EmotesVolume()
        {
            try { return emotesVolumeField?.GetValue(null) is ConfigEntry<float> entry ? Mathf.Clamp01(entry.Value / 100f) : 1f; }
            catch { return 1f; }
        }

        // Console volume cvars report as 0-100 percentages
        private static float GameVolume(string name)
        {
            // Returns 1 when the console is absent, the cvar isn't found, its text doesn't parse,
            // or anything throws. Invariant culture parses the decimal point the same way in every
            // locale. For example, "80" gives 0.8 and "150" clamps to 1.
            try
            {
                BaseConVar conVar = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
                if (conVar != null && float.TryParse(conVar.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float percent))
                    return Mathf.Clamp01(percent / 100f);
            }
            catch { }
            return 1f;
        }

        /// <summary>
        /// Describes one dance. The static table fills every field except track, which
        /// RegisterEmotes loads.
        /// </summary>
        private sealed class Emote
        {
            public string clip;
            public string name;
            public string song;                // embedded resource holding the song
            /// <summary>
            /// Divided by danceBPM, this gives the playback speed.
            /// </summary>
            public float songBPM;
            public float danceBPM;             // tempo the animation is choreographed against
            /// <summary>
            /// Null means the emote has no such effect; Update checks each of these fields before
            /// adding the emote to a work list.
            /// </summary>
            public Afterimages.Style afterimages;
            public Chaos.Timing chaos;
            public bool oneShot;               // plays once per trigger instead of looping
            public bool keepGameMusic;         // leaves the game's own music alone while it plays
            public Props.Prop[] props;
            public Chain[] straight;           // bones straightened after CustomEmotesAPI's poses are written
            /// <summary>
            /// Null for emotes without head levelling; a value goes into the heading list as its
            /// degrees.
            /// </summary>
            public float? headDown;
            public bool strings;               // Spamton NEO's puppet strings
            /// <summary>
            /// Null until RegisterEmotes loads the song, and it stays null if the song can't be
            /// read.
            /// </summary>
            public Track track;
        }
    }
}
