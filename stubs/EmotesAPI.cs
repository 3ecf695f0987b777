// A small working replacement for CustomEmotesAPI, another mod that isn't served here, written
// from this plug-in's calls: it registers clips, plays them on a body's BoneMapper (its own
// humanoid rig, tied to the model's bones by EmoteConstraints), keeps each clip's sync timer and
// holds the emotes' volume setting. The private fields are named as the plug-in reads them.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using EmotesAPI;
using UnityEngine;

namespace EmotesAPI
{
    public class AnimationClipParams
    {
        public AnimationClip[] animationClip;
        public bool looping, dimWhenClose, stopWhenMove, stopWhenAttack, visible, syncAnim;
    }

    public class CustomAnimationClip
    {
        // Seconds each synced clip has played, one slot a clip
        public static List<float> syncTimer = new List<float>();
        public AnimationClip[] clip;
        public bool looping, syncronizeAnimation;
        public int syncPos;
        internal bool stopOnMove, dimAudioWhenClose;

        internal CustomAnimationClip(AnimationClipParams p)
        {
            clip = p.animationClip;
            looping = p.looping;
            syncronizeAnimation = p.syncAnim;
            stopOnMove = p.stopWhenMove;
            dimAudioWhenClose = p.dimWhenClose;
            syncPos = syncTimer.Count;
            syncTimer.Add(0f);
        }
    }

    public static class CustomEmotesAPI
    {
        public static List<string> allClipNames = new List<string>();
        public delegate void AnimationChanged(string newAnimation, BoneMapper mapper);
        public static event AnimationChanged animChanged;

        public static void AddCustomAnimation(AnimationClipParams p)
        {
            string name = p.animationClip[0].name;
            BoneMapper.animClips[name] = new CustomAnimationClip(p);
            if (!allClipNames.Contains(name)) allClipNames.Add(name);
        }

        // Plays an emote on the local player; "none" stops the dance. pos picks among a clip's
        // variants, and these clips have one.
        public static void PlayAnimation(string animationName, int pos = -1)
        {
            var local = LocalUserManager.GetFirstLocalUser().cachedBody;
            var mapper = BoneMapper.allMappers.FirstOrDefault(m => m && local && m.mapperBody == local);
            if (mapper) PlayAnimation(animationName, mapper, pos);
        }

        // The same on any body's mapper, as a copying ally does.
        public static void PlayAnimation(string animationName, BoneMapper mapper, int pos = -1)
        {
            BoneMapper.animClips.TryGetValue(animationName, out var clip);
            if (clip != null && !BoneMapper.allMappers.Any(m => m && m != mapper && m.currentClip == clip))
                CustomAnimationClip.syncTimer[clip.syncPos] = 0f; // first one in starts the timer
            mapper.currentClip = clip;
            mapper.currentClipName = clip == null ? "none" : animationName;
            mapper.a2.clip = clip?.clip[0];
            mapper.a2.speed = 1f;
            mapper.a2.Play(clip == null ? "none" : clip.looping ? "Loop" : "Poop", -1, 0f);
            animChanged?.Invoke(mapper.currentClipName, mapper);
        }
    }

    static class Settings
    {
        static ConfigEntry<float> EmotesVolume = new ConfigFile("com.weliveinasociety.CustomEmotesAPI").Bind("Controls", "EmotesVolume", 100f,
            new ConfigDescription("Emotes volume", new AcceptableValueRange<float>(0f, 100f)));
    }
}

// BoneMapper and EmoteConstraint sit in the global namespace, where the plug-in finds them.
// The emote's own rig on a body, and what it plays.
public class BoneMapper : MonoBehaviour
{
    internal static Dictionary<string, CustomAnimationClip> animClips = new Dictionary<string, CustomAnimationClip>();
    internal static List<BoneMapper> allMappers = new List<BoneMapper>();
    public Animator a2;
    public CharacterBody mapperBody;
    public CustomAnimationClip currentClip;
    internal string currentClipName = "none";

    public void SetAnimationSpeed(float speed) => a2.speed = speed;

    // A mapper on the model, its rig matching the model's bones, each model bone constrained to
    // its rig bone.
    internal static BoneMapper Rig(CharacterBody body, Dictionary<HumanBodyBones, Transform> modelBones)
    {
        var model = body.modelLocator.modelTransform;
        var mapper = new GameObject("BoneMapper").AddComponent<BoneMapper>();
        mapper.transform.SetParent(model, false);
        mapper.mapperBody = body;
        var rig = new GameObject("a2");
        rig.transform.SetParent(mapper.transform, false);
        mapper.a2 = rig.AddComponent<Animator>();
        foreach (var kv in CharacterBody.Skeleton(rig.transform))
        {
            mapper.a2.boneMap[kv.Key] = kv.Value;
            var c = modelBones[kv.Key].gameObject.AddComponent<EmoteConstraint>();
            c.originalBone = modelBones[kv.Key];
            c.emoteBone = kv.Value;
        }
        allMappers.Add(mapper);
        return mapper;
    }

    void Update()
    {
        allMappers.RemoveAll(m => !m);
        // The first mapper advances every playing clip's timer once a frame.
        if (allMappers[0] != this) return;
        foreach (int slot in allMappers.Where(m => m.currentClip != null).Select(m => m.currentClip.syncPos).Distinct())
            CustomAnimationClip.syncTimer[slot] += Time.deltaTime;
    }
}

// Holds a model bone to its rig bone.
public class EmoteConstraint : MonoBehaviour
{
    public Transform originalBone, emoteBone;

    void LateUpdate()
    {
        if (emoteBone) originalBone.SetPositionAndRotation(emoteBone.position, emoteBone.rotation);
    }
}
