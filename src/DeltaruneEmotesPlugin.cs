/*
 * Registers a fixed table of emote animations with CustomEmotesAPI, loaded from an asset bundle
 * embedded in the assembly, each paired with an embedded song, and then drives the music and
 * visual effects for everyone performing them. Awake binds the settings, resolves private
 * CustomEmotesAPI fields by reflection, registers the emotes and hooks the animation-changed
 * event, where each dance's speed and start point are matched to its song. Every Update scans all
 * bone mappers, sorts those doing one of these emotes into static per-effect lists and picks the
 * loudest song by distance. AfterPose then reads those lists, so they only hold this frame's
 * dancers between an Update and the next AfterPose.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EmotesAPI;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using RoR2;

namespace DeltaruneEmotes
{
    /// <summary>
    /// The GUID and Version constants feed this attribute, and the hard dependency keeps BepInEx
    /// from loading the plugin at all without CustomEmotesAPI.
    /// </summary>
    [BepInPlugin(GUID, "DeltaruneEmotes", Version)]
    [BepInDependency("com.weliveinasociety.CustomEmotesAPI", BepInDependency.DependencyFlags.HardDependency)]
    public class DeltaruneEmotesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names the plugin's config file after this GUID, so changing it starts a fresh
        /// settings file.
        /// </summary>
        public const string GUID = "com.tellato.deltaruneemotes";
        public const string Version = "1.1.0";
        /// <summary>
        /// Assigned in Awake, and the static helpers log through it, so it is null until Awake has
        /// run.
        /// </summary>
        internal static ManualLogSource Log;

        // One emote per entry; `clip` names the animation inside the embedded bundle, `song` the .sdm
        // embedded as an assembly resource. The dance plays at songBPM / danceBPM speed;
        // set syncDance = false to play at speed 1.
        private static readonly Emote[] emotes = new Emote[]
        {
            new Emote { clip = "TennaDance", name = "It's TV Time!", song = "tvtime.sdm",       songBPM = 147.35f, danceBPM = 125.218475f },
            new Emote { clip = "KnightHover",  name = "Black Knife",  song = "blackknife.sdm",    songBPM = 147.45f, danceBPM = 125.21739f, afterimages = Afterimages.Knight, props = new[] { Props.Sword },
                straight = new Chain[] {
                    new Chain { upper = HumanBodyBones.LeftUpperLeg, lower = HumanBodyBones.LeftLowerLeg, end = HumanBodyBones.LeftFoot, aim = new Vector3(-0.08f, 0, -1) },
                    new Chain { upper = HumanBodyBones.LeftUpperArm, lower = HumanBodyBones.LeftLowerArm, end = HumanBodyBones.LeftHand, aim = new Vector3(-0.1f, 0.42f, -0.91f) } } },
            new Emote { clip = "FlowerMan",    name = "Flower Man",   song = "flowerman.sdm",     songBPM = 160,     danceBPM = 160,        props = new[] { Props.Cape },
                straight = new Chain[] {
                    new Chain { upper = HumanBodyBones.LeftUpperLeg, lower = HumanBodyBones.LeftLowerLeg, end = HumanBodyBones.LeftFoot, aim = new Vector3(-0.03f, 0.05f, -1) } } },
            new Emote { clip = "Pink",         name = "Pink",         song = "pink.sdm",          songBPM = 180,     danceBPM = 180,        props = new[] { Props.Staff } },
            new Emote { clip = "Gerson",       name = "HammerOfJustice", song = "gerson.sdm",     songBPM = 160,     danceBPM = 160,        props = new[] { Props.Hammer },
                straight = new Chain[] {
                    new Chain { upper = HumanBodyBones.Chest, lower = HumanBodyBones.Neck, end = HumanBodyBones.Head,
                                aim = new Vector3(0, 1.6f, 1), aimLower = new Vector3(0, 0.2f, 1) } },
                headDown = 8 },
            new Emote { clip = "Queen",        name = "Queen",        song = "queen.sdm",         songBPM = 144,     danceBPM = 144,        props = new[] { Props.Chair, Props.Flame, Props.Glass } },
            new Emote { clip = "Helloooo",     name = "Helloooo",     song = "hello.sdm",         songBPM = 1,       danceBPM = 1,
                oneShot = true, keepGameMusic = true },
            new Emote { clip = "Jevil",        name = "The World Revolving", song = "jevil.sdm", songBPM = 191.4f,  danceBPM = 191.150443f,
                afterimages = Afterimages.Jevil,
                chaos = new Chaos.Timing { visits = 22, clipFrames = 904, squash = 0.25f, squashAmount = 0.3f, afterimage = Afterimages.JevilBetween, afterimageAt = 0.45f } },
            new Emote { clip = "BigShot",      name = "BigShot",      song = "bigshot.sdm",       songBPM = 140,     danceBPM = 137.142853f,
                strings = true }, // Spamton NEO's green puppet strings
            new Emote { clip = "Guardian",     name = "Guardian",     song = "guardian.sdm",      songBPM = 140,     danceBPM = 139.805817f, props = new[] { Props.KrisSword, Props.Susie, Props.Ralsei } },
            new Emote { clip = "PetalDance",   name = "Who Might You Be?", song = "petal.sdm", songBPM = 120, danceBPM = 120, props = new[] { Props.Aqua } },
            new Emote { clip = "PetalParty",   name = "Petal Dance",  song = "petalparty.sdm",    songBPM = 145,     danceBPM = 145.454544f, props = new[] { Props.SethBack, Props.SusieBack, Props.AquaHops } },
            new Emote { clip = "DarkFountain", name = "Dark Fountain", song = "darkfountain.sdm", songBPM = 1,     danceBPM = 1,
                oneShot = true, keepGameMusic = true, fromStart = true, fountain = true,
                props = new[] { Props.Knife } },
        };

        /// <summary>
        /// Applied to both the music and the fountain sound before any volume setting. With every
        /// volume at full and the dancer within range, the target is 1.38, not 1.
        /// </summary>
        const float MusicGain = 1.38f;

        /// <summary>
        /// Bound in Awake and static so the static event handlers and helpers can read the current
        /// values.
        /// </summary>
        static ConfigEntry<bool> allowMovement, syncDance, dimGameMusic, afterimages, neoStrings;
        static ConfigEntry<float> volume, fullVolumeRange, hearingRange;

        /// <summary>
        /// Resolved once in Awake from CustomEmotesAPI's private members, and read on every Update
        /// and settings change, so they must be set before either runs.
        /// </summary>
        static FieldInfo animClipsField, allMappersField, clipNameField, emoteAnimatorField, stopOnMoveField, dimField, emotesVolumeField;
        /// <summary>
        /// Keyed by display name, because RegisterEmotes renames each clip to it. It holds only the
        /// emotes whose clip was found in the bundle, so any other emote is ignored everywhere.
        /// </summary>
        static readonly Dictionary<string, Emote> byName = new Dictionary<string, Emote>();

        // Set every frame by Update(), drawn by AfterPose.
        static readonly List<(BoneMapper m, Afterimages.Style style)> trailing = new List<(BoneMapper, Afterimages.Style)>();
        // Dancers doing The World Revolving, with its timing
        static readonly List<(BoneMapper m, Chaos.Timing t)> chaotic = new List<(BoneMapper, Chaos.Timing)>();
        // Props a dancer is holding (Black Knife's sword, Gerson's hammer, Pink's staff): each sits where
        // the dancer's hand is now, so it's re-read every frame rather than copied once.
        static readonly List<(BoneMapper m, Props.Prop prop)> holding = new List<(BoneMapper m, Props.Prop prop)>();
        /// <summary>
        /// Null until AlliesEmote first asks; the answer is then kept for the rest of the session.
        /// </summary>
        static bool? alliesEmote;
        const string AlliesEmoteGUID = "com.tellato.allalliesemote";
        // Joints a dance needs held rigid, after every animator and IK has written the pose
        static readonly List<(BoneMapper m, Chain[] chains)> straightening = new List<(BoneMapper, Chain[])>();
        // Head angles the emotes ask for
        static readonly List<(BoneMapper m, float deg)> heading = new List<(BoneMapper, float)>();
        // Who's hanging from Spamton NEO's green puppet strings (BigShot only)
        static readonly List<BoneMapper> stringing = new List<BoneMapper>();
        // Dancers running the Dark Fountain right now
        static readonly List<BoneMapper> fountaining = new List<BoneMapper>();

        // Whether All Allies Emote is installed, looked up once
        static bool AlliesEmote()
        {
            // Only the plugins BepInEx has loaded by the first call are seen, since the result is
            // cached afterwards.
            if (alliesEmote == null) alliesEmote = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(AlliesEmoteGUID);
            return alliesEmote.Value;
        }

        /// <summary>
        /// The settings are bound before RegisterEmotes because registration reads allowMovement
        /// and dimGameMusic. The reflection fields are resolved before the handlers are hooked
        /// because those handlers use them.
        /// </summary>
        void Awake()
        {
            Log = base.Logger;
            allowMovement           = Config.Bind("Emote", "AllowMovement", true, "Keep dancing while walking, sprinting and jumping (attacking still stops the emote).");
            syncDance               = Config.Bind("Emote", "SyncDanceToMusic", true, "Dance at each song's tempo.");
            dimGameMusic            = Config.Bind("Emote", "DimGameMusic", true, "Lower the game's music near someone doing one of these emotes (CustomEmotesAPI's dimming, like BadAssEmotes' music emotes).");
            afterimages             = Config.Bind("Emote", "KnightAfterimages", true, "Show the Roaring Knight's trail of afterimages behind anyone doing Black Knife.");
            // Each prop keeps its own ConfigEntry. Where one entry is assigned to several props
            // (Guardian's party, the Petal Dance friends, the Queen's chair and flame), one switch
            // turns them all on or off together.
            Props.Sword.enabled     = Config.Bind("Emote", "KnightSword", true, "Put the Knight's sword in the hand of any player doing Black Knife (drones and pets copying the emote don't get one).");
            Props.Hammer.enabled    = Config.Bind("Emote", "GersonHammer", true, "Give any player doing HammerOfJustice Gerson's hammer (drones and pets copying the emote don't get one).");
            Props.Staff.enabled     = Config.Bind("Emote", "PinkStaff", true, "Give any player doing Pink her staff (drones and pets copying the emote don't get one).");
            neoStrings              = Config.Bind("Emote", "BigShotStrings", true, "Hang any player doing BigShot from Spamton NEO's green puppet strings (drones and pets copying the emote don't get them).");
            Props.Susie.enabled = Props.Ralsei.enabled = Config.Bind("Emote", "GuardianParty", true,
                                                          "Have Susie and Ralsei stand beside any player doing Guardian (drones and pets copying the emote don't get them).");
            Props.Aqua.enabled  = Config.Bind("Emote", "WhoMightYouBeAqua", true, "Have Aqua spin on the head of anyone doing Who Might You Be?, players and (with All Allies Emote) the drones, turrets and pets copying them.");
            Props.SethBack.enabled = Props.SusieBack.enabled = Props.AquaHops.enabled = Config.Bind("Emote", "PetalDanceFriends", true,
                                                          "Have Seth and Susie stand behind any player doing Petal Dance, with Aqua hopping between your heads (drones and pets copying the emote don't get them).");
            Props.KrisSword.enabled = Config.Bind("Emote", "GuardianSword", true, "Give any player doing Guardian Kris's sword (drones and pets copying the emote don't get one).");
            Props.Chair.enabled = Props.Flame.enabled = Config.Bind("Emote", "QueenChair", true, "Sit any player doing Queen in her flying chair (drones and pets copying the emote don't get one).");
            Props.Glass.enabled = Config.Bind("Emote", "QueenGlass", true, "Give any player doing Queen her glass of acid (drones and pets copying the emote don't get one).");
            Props.Cape.enabled  = Config.Bind("Emote", "FlowerManCape", true, "Give any player doing Flower Man Flowery's cape (drones and pets copying the emote don't get one).");
            Props.Knife.enabled = Config.Bind("Emote", "DarkFountainKnife", true, "Give any player doing Dark Fountain Kris's knife (drones and pets copying the emote don't get one).");
            Fountain.enabled    = Config.Bind("Emote", "DarkFountain", true, "Burst a Dark Fountain up into the sky where a player doing Dark Fountain stabs the ground (one at a time: a new one replaces the last).");
            Silhouette.enabled  = Config.Bind("Emote", "DarkFountainSilhouette", true, "Turn a player doing Dark Fountain black with a white outline, leaving afterimages, while their fountain bursts.");
            // The range caps the setting at 0 to 2, and Update and SoundEffects still clamp it at
            // 0 before multiplying.
            volume                  = Config.Bind("Music", "Volume", 1f, new ConfigDescription("Music volume. Also scaled by the game's Master and SFX volume and CustomEmotesAPI's Emotes Volume.", new AcceptableValueRange<float>(0f, 2f)));
            // With the defaults, volume is full up to 10 m and falls linearly to silence at 60 m.
            // Update forces the far edge at least 0.01 m past the near one, so the fade never
            // divides by zero.
            fullVolumeRange         = Config.Bind("Music", "FullVolumeRange", 10f, "Other players' emote music is at full volume within this many metres...");
            hearingRange            = Config.Bind("Music", "HearingRange", 60f, "...and fades out completely at this distance.");

            // The Settings type is found by name in CustomEmotesAPI's own assembly rather than
            // referenced directly.
            Assembly eapi = typeof(CustomEmotesAPI).Assembly;
            animClipsField     = AccessTools.Field(typeof(BoneMapper), "animClips");
            allMappersField    = AccessTools.Field(typeof(BoneMapper), "allMappers");
            clipNameField      = AccessTools.Field(typeof(BoneMapper), "currentClipName");
            emoteAnimatorField = AccessTools.Field(typeof(BoneMapper), "a2");
            stopOnMoveField    = AccessTools.Field(typeof(CustomAnimationClip), "stopOnMove");
            dimField           = AccessTools.Field(typeof(CustomAnimationClip), "dimAudioWhenClose");
            emotesVolumeField  = AccessTools.Field(eapi.GetType("EmotesAPI.Settings"), "EmotesVolume");

            // Must follow the config binding, since the registration parameters are taken from the
            // current setting values.
            RegisterEmotes();
            gameObject.AddComponent<LatePose>();
            MusicPlayer.Start();
            CustomEmotesAPI.animChanged += OnAnimChanged;
            // The two settings that are baked into registered clips get pushed back into them
            // whenever they change; the music settings need nothing, as Update reads them every
            // frame.
            allowMovement.SettingChanged += (s, e) => ApplyEmoteSettings();
            dimGameMusic.SettingChanged  += (s, e) => ApplyEmoteSettings();
        }

        /// <summary>
        /// Pairs with MusicPlayer.Start in Awake.
        /// </summary>
        void OnDestroy() => MusicPlayer.Stop();

        // Runs after the pose for the frame has been written, so the props and the afterimages
        // are drawn on top of it.
        internal static void AfterPose()
        {
            // The joints are corrected and the heads levelled first, so every later step that
            // reads a bone (props in the hand, the camera, afterimages) sees the final pose. The
            // afterimages go last and advance by this frame's deltaTime.
            Joints.Straighten(straightening);
            Joints.LevelHeads(heading);
            Strings.Update(stringing);
            Props.Update(holding);
            CameraLift.Update(holding);
            Silhouette.Update();
            Chaos.Update(chaotic);
            Afterimages.Update(trailing, UnityEngine.Time.deltaTime);
        }

        // The seconds a mapper's emote state has played; 0 while the clip isn't playing.
        internal static float ClipTime(BoneMapper m)
        {
            // Unity's bool test also catches a destroyed mapper or a missing animator.
            if (!m || !m.a2) return 0f;
            var s = m.a2.GetCurrentAnimatorStateInfo(0);
            // normalizedTime keeps counting past 1 on a repeating state, so normalizedTime 2.5 on
            // a 4 s state gives 10 s. Any state other than the one named Poop on layer 0 gives 0.
            return s.IsName("Poop") ? s.normalizedTime * s.length : 0f;
        }

        static byte[] Resource(string name)
        {
            // Names are manifest resource names, passed as written, such as tvtime.sdm. A missing
            // resource returns null rather than throwing, and RegisterEmotes logs that case.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (MemoryStream ms = new MemoryStream()) { if (s == null) return null; s.CopyTo(ms); return ms.ToArray(); }
        }

        static void RegisterEmotes()
        {
            // If the bundle fails to load, nothing is registered, byName stays empty, and Update
            // and OnAnimChanged then ignore every animation.
            AssetBundle bundle = AssetBundle.LoadFromMemory(Resource("deltaruneemotes"));
            if (!bundle)
            {
                Log.LogError("Couldn't load the embedded emote bundle.");
                return;
            }
            // The effect materials are optional: a missing one is only logged, and the rest of the
            // emotes still register.
            Afterimages.material = bundle.LoadAsset<Material>("KnightAfterimage");
            if (!Afterimages.material) Log.LogError("The bundle has no KnightAfterimage material; Black Knife won't have afterimages.");
            Props.Load(bundle);
            Fountain.Load(bundle);
            Silhouette.material = bundle.LoadAsset<Material>("DarkSilhouette");
            if (!Silhouette.material) Log.LogError("The bundle has no DarkSilhouette material; Dark Fountain's dancers won't turn black.");

            foreach (Emote e in emotes)
            {
                AnimationClip clip = bundle.LoadAsset<AnimationClip>(e.clip);
                // An emote without its clip is skipped outright, so it never enters byName and
                // gets no effects or music.
                if (!clip) { Log.LogError($"The bundle has no clip \"{e.clip}\"."); continue; }

                // An unreadable song leaves track null; the emote still registers but is silent,
                // and Update skips it when choosing music.
                e.track = Track.Load(Resource(e.song));
                if (e.track != null) e.track.oneShot = e.oneShot;
                if (e.track == null) Log.LogError($"Couldn't read the embedded song {e.song}; \"{e.name}\" will be silent.");
                // The fountain emote's song becomes the fountain's sound effect instead of music;
                // Update skips fountain emotes when picking a song, and SoundEffects plays it.
                if (e.fountain) Fountain.sound = e.track;

                clip.name = e.name; // the game's emote list is keyed by the clip's name
                // Looping is turned off for one-shot emotes. Dimming follows the setting except
                // for emotes that keep the game's music. stopWhenMove is the inverse of
                // AllowMovement, and ApplyEmoteSettings later rewrites both from the same rules.
                CustomEmotesAPI.AddCustomAnimation(new AnimationClipParams
                {
                    animationClip  = new[] { clip },
                    looping        = !e.oneShot,
                    dimWhenClose   = dimGameMusic.Value && !e.keepGameMusic,
                    stopWhenMove   = !allowMovement.Value,
                    stopWhenAttack = true,
                    visible        = true,
                    syncAnim       = true,
                });
                // Added only after registration succeeds. A repeated display name would overwrite
                // the earlier entry.
                byName[e.name] = e;
                // Only logged: an emote missing from the list is still in byName and still gets
                // its effects.
                bool listed = CustomEmotesAPI.allClipNames.Contains(e.name);
                Log.LogInfo($"Registered \"{e.name}\" ({clip.length:0.00} s, humanoid={clip.humanMotion}, in emote list: {(listed ? "yes" : "NO")})");
            }
        }

        // The clips take these settings when they're registered; refresh the registered ones
        // whenever they change, so flipping them in the settings manager takes effect like the music
        // ones do.
        static void ApplyEmoteSettings()
        {
            // Reflection failures are logged instead of thrown back into the settings manager's
            // change event.
            try
            {
                // A static field, hence the null target, treated as a dictionary of registered
                // clips keyed by name. An emote that never registered is simply absent and
                // skipped.
                var clips = (IDictionary)animClipsField.GetValue(null);
                foreach (Emote e in emotes)
                {
                    // stopWhenAttack stays on, so attacking still ends the emote
                    if (clips != null && clips.Contains(e.name))
                    {
                        // These mirror the stopWhenMove and dimWhenClose values passed at
                        // registration, with the same keepGameMusic exception.
                        stopOnMoveField.SetValue(clips[e.name], !allowMovement.Value);
                        dimField.SetValue(clips[e.name], dimGameMusic.Value && !e.keepGameMusic);
                    }
                }
            }
            catch (Exception e) { Log.LogError("Couldn't update the emote settings: " + e); }
        }

        // Sets the dance's speed to the song's tempo and lines it up with the shared sync timer.
        static void OnAnimChanged(string newAnimation, BoneMapper mapper)
        {
            // Fires for every animation change, and anything not in byName, including another
            // mod's emotes, is left alone.
            if (!mapper || !byName.TryGetValue(newAnimation, out Emote e)) return;
            // Started before the sync checks, so the fountain begins even when the clip is not
            // synchronised.
            if (e.fountain) Fountain.Begin(mapper);

            // With syncing on, Black Knife plays at 147.45 / 125.21739 ≈ 1.1776, and Flower Man at
            // 160 / 160 = 1. The one-shot emotes use 1 / 1, so they are never sped up.
            float speed = syncDance.Value ? e.songBPM / e.danceBPM : 1f;
            mapper.SetAnimationSpeed(speed);
            CustomAnimationClip current = mapper.currentClip;
            // Without a sync slot inside the shared timer list there is nothing to line up to, so
            // the speed change is all that applies.
            if (current == null || !current.syncronizeAnimation || !mapper.a2 || current.syncPos >= CustomAnimationClip.syncTimer.Count) return;

            // One-shot emotes are not seeked to the shared timer. Except for the fountain, they
            // bump MusicPlayer.Restart, and those marked fromStart replay the Poop state from its
            // very beginning.
            if (e.oneShot)
            {
                if (!e.fountain) MusicPlayer.Restart++;
                if (e.fromStart && mapper.a2) mapper.a2.Play("Poop", -1, 0f);
                return;
            }
            // The timer, scaled by the speed, is wrapped into the clip and made normalised. For a
            // timer of 10 s at speed 1.1776 on a 4 s clip: 11.776 % 4 = 3.776, so Loop starts at
            // 0.944.
            float length = current.clip[0].length;
            if (length > 0f)
                mapper.a2.Play("Loop", -1, CustomEmotesSync(current, speed) % length / length);
        }

        /// <summary>
        /// The shared timer is indexed by the clip's sync slot and multiplied by the speed, because
        /// the clip advances that much faster than real time.
        /// </summary>
        static float CustomEmotesSync(CustomAnimationClip current, float speed) => CustomAnimationClip.syncTimer[current.syncPos] * speed;

        void Update()
        {
            // Read afresh each frame. If it is null, no dancer is found, the music is not wanted,
            // and the fountain and silhouette get empty lists.
            var mappers = allMappersField.GetValue(null) as List<BoneMapper>;
            Camera cam  = Camera.main;
            // Measure from the player's own body rather than the camera, falling back to the camera
            // only before he has one.
            CharacterBody local = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // Falls back to the world origin when there is neither a body nor a camera.
            Vector3 listener = local ? local.corePosition : (cam ? cam.transform.position : Vector3.zero);
            // Starting at -1 means the first dancer with a song always wins, even at 0 volume out
            // of hearing range, so the music stays wanted but silent.
            float loudest = -1f, pan = 0f;
            Emote song = null;
            // Rebuilt from scratch every frame, so a dancer who stops drops out of every effect on
            // the next Update.
            trailing.Clear(); chaotic.Clear(); holding.Clear(); straightening.Clear(); heading.Clear(); stringing.Clear(); fountaining.Clear();

            if (mappers != null) foreach (BoneMapper m in mappers)
            {
                // A null clip name is looked up as an empty string, which never matches.
                if (!m || !byName.TryGetValue((string)clipNameField.GetValue(m) ?? "", out Emote e)) continue;

                var emote = emoteAnimatorField.GetValue(m) as Animator;
                // A missing or disabled emote animator means the emote isn't actually playing, so
                // the mapper is skipped.
                if (!emote || !emote.enabled) continue;

                // This groups as (player-controlled body) || AlliesEmote(), so drones, turrets and
                // pets count only when the plugin under AlliesEmoteGUID is installed.
                if (m.mapperBody && m.mapperBody.isPlayerControlled || AlliesEmote())
                {
                    // The Knight's trail obeys its setting while other styles always show, and a
                    // style marked playersOnly is kept off non-player dancers.
                    if (e.afterimages != null && (afterimages.Value || e.afterimages != Afterimages.Knight)
                        && (!e.afterimages.playersOnly || (m.mapperBody && m.mapperBody.isPlayerControlled)))
                        trailing.Add((m, e.afterimages));
                    if (e.chaos != null) chaotic.Add((m, e.chaos));
                    // Each prop needs a body and is gated by its own setting, and only props
                    // marked allies go to non-player dancers.
                    if (e.props != null && m.mapperBody)
                        foreach (var prop in e.props)
                            if (prop.enabled.Value && (prop.allies || m.mapperBody.isPlayerControlled))
                                holding.Add((m, prop));
                    if (e.straight != null) straightening.Add((m, e.straight));
                    if (e.headDown is float deg) heading.Add((m, deg));
                    if (e.strings && neoStrings.Value && m.mapperBody && m.mapperBody.isPlayerControlled)
                        stringing.Add(m);
                    if (e.fountain && m.mapperBody && m.mapperBody.isPlayerControlled)
                        fountaining.Add(m);

                    // Silent emotes and the fountain still get their effects above but never
                    // compete for the music.
                    if (e.track == null || e.fountain) continue;

                    Vector3 pos = m.transform.position;
                    float d = Vector3.Distance(listener, pos);
                    float range = Mathf.Max(0f, fullVolumeRange.Value), far = Mathf.Max(range + 0.01f, hearingRange.Value);
                    // With the defaults (10 m and 60 m), a dancer 35 m away gives 1 - 25 / 50 =
                    // 0.5; within 10 m it is 1, and beyond 60 m it is 0.
                    float v = d <= range ? 1f : Mathf.Clamp01(1f - (d - range) / (far - range));
                    // On a tie the dancer found first keeps the music.
                    if (v <= loudest) continue; // only the loudest dancer is heard
                    loudest = v; song = e;
                    // The distance is measured from the listener, but the direction comes from the
                    // camera's right axis, giving a pan between -0.35 and 0.35. Within 1 m, or
                    // with no camera, the sound stays centred.
                    pan = cam && d > 1f ? Vector3.Dot((pos - cam.transform.position).normalized, cam.transform.right) * 0.35f : 0f;
                }
            }

            // Runs after the scan, even when the mapper list was missing, so the fountain and
            // silhouette see an empty list and can wind down.
            Fountain.Update(fountaining);
            Silhouette.Trailing(trailing);
            SoundEffects(cam, listener);

            // Set before the early return, so pausing applies whether or not a song is wanted this
            // frame.
            MusicPlayer.Paused = PauseManager.isPaused; // the music pauses with the game
            MusicPlayer.Wanted = song != null;
            if (song == null) return;

            MusicPlayer.Song = song.track;
            // The loudest dancer's falloff times the gain, the plugin volume, the game's master
            // and SFX volumes and CustomEmotesAPI's emote volume.
            float v2 = loudest * MusicGain * Mathf.Max(0f, volume.Value) * GameVolume("volume_master") * GameVolume("volume_sfx") * EmotesVolume();
            // Panning only quietens the far ear. With pan 0.2, left is 0.8 × v2 and right stays
            // v2, as 1.2 is capped at 1.
            MusicPlayer.TargetLeft  = v2 * Mathf.Min(1f, 1f - pan);
            MusicPlayer.TargetRight = v2 * Mathf.Min(1f, 1f + pan);
        }

        // The Dark Fountain's sound, panned across the camera and duller from behind it.
        static void SoundEffects(Camera cam, Vector3 listener)
        {
            // A second voice on the music player, used only for the fountain.
            MusicPlayer.Voice v = MusicPlayer.Sound;
            // Fountain.Heard gives the burst's position and the distance it is heard from; with no
            // burst the voice is simply not wanted.
            if (!Fountain.Heard(out Vector3 at, out float heardFrom)) { v.Wanted = false; return; }
            float pan = 0f, from = 1f;
            Transform t = cam ? cam.transform : null;
            Vector3 d = at - (t ? t.position : listener);
            // Flattened so height doesn't affect pan, muffling or distance.
            d.y = 0f;
            float dist = d.magnitude;
            if (t && dist > 0.01f)
            {
                d /= dist;
                Vector3 right = t.right, fwd = t.forward;
                right.y = 0; fwd.y = 0;
                // Zero inside 60% of heardFrom, then rising to 1 over max(2, that distance). With
                // heardFrom 10: 0 up to 6 m, 0.5 at 9 m, 1 from 12 m.
                float near = Mathf.Clamp01((dist - heardFrom * 0.6f) / Mathf.Max(2f, heardFrom * 0.6f));
                // Up to ±0.8, scaled by how far the burst is, so close sounds stay centred.
                pan = (right.sqrMagnitude > 1e-4f ? Vector3.Dot(d, right.normalized) : 0f) * 0.8f * near; // across the ear...
                float ahead = fwd.sqrMagnitude > 1e-4f ? Vector3.Dot(d, fwd.normalized) : 1f;
                // ahead runs from -1 (behind) to 1 (in front) and maps to 0.7 to 1. Directly
                // behind at full distance gives 0.7, and near the burst it stays at 1.
                from = Mathf.Lerp(1f, Mathf.Lerp(0.7f, 1f, (ahead + 1f) / 2f), near);                     // ...and behind it is duller
            }
            // The same volume chain as the music, but with no distance falloff, so only the
            // muffling lowers it.
            float g = from * MusicGain * Mathf.Max(0f, volume.Value) * GameVolume("volume_master") * GameVolume("volume_sfx") * EmotesVolume();
            v.Song = Fountain.sound;
            v.TargetLeft = g * Mathf.Min(1f, 1f - pan);
            v.TargetRight = g * Mathf.Min(1f, 1f + pan);
            v.Wanted = true;
        }

        static float EmotesVolume()
        {
            // CustomEmotesAPI's setting runs from 0 to 100, so 50 gives 0.5. A missing field, a
            // different type or an exception gives full volume.
            try { return emotesVolumeField?.GetValue(null) is ConfigEntry<float> v ? Mathf.Clamp01(v.Value / 100f) : 1f; }
            catch { return 1f; } // 100 = full
        }

        /// <summary>
        /// Reads a console variable as text and parses it with the invariant culture, so "50" gives
        /// 0.5 whatever the system locale.
        /// </summary>
        static float GameVolume(string name)
        {
            try
            {
                var c = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
                if (c != null && float.TryParse(c.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                    return Mathf.Clamp01(f / 100f);
            }
            catch { }
            return 1f; // unknown to this build: don't mute
        }

        /// <summary>
        /// One row of the emotes table: everything is set in the initializer except track, which
        /// RegisterEmotes fills in.
        /// </summary>
        sealed class Emote
        {
            public string clip, name, song;
            public float songBPM, danceBPM;
            public Afterimages.Style afterimages;
            public Chaos.Timing chaos;
            public bool oneShot, keepGameMusic, fromStart, fountain; // plays once; leaves the game's music undimmed; restarts its clip from the top; is the Dark Fountain
            public Props.Prop[] props;                               // hand-held gear with its own setting each
            public Chain[] straight;                                 // joints held straight while it dances
            public float? headDown;                                  // degrees to lower the dancer's head
            public bool strings;                                     // dangling from Spamton NEO's green puppet strings
            public Track track;
        }
    }
}
