/*
 * Corrects humanoid emote poses by rotating the model bones that EmoteConstraint components link
 * to a BoneMapper's animator bones. Straighten aims arm chains, and LevelHeads sets head
 * rotations. Both look up model bones through a per-mapper map built by Pinned, and LevelHeads
 * also keeps a per-mapper head binding from BindHead. Directions are expressed in a frame built
 * from the body's horizontal facing, its right-hand side and world up. Each pass first drops
 * destroyed mappers from its cache through the shared gone list.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeltaruneEmotes
{
    static class Joints
    {
        /// <summary>
        /// Rotates each arm chain toward directions given in the dancer's side, front and up frame.
        /// For example, an aim of (1, 0, 0) turns the upper arm so that its shoulder-to-elbow
        /// vector points along the body's right side.
        /// </summary>
        public static void Straighten(List<(BoneMapper mapper, Chain[] arms)> dancers)
        {
            // Destroyed Unity objects compare as false, so this collects mappers that no longer
            // exist. Removal happens in a second loop because a dictionary can't be changed while
            // its keys are being enumerated.
            foreach (var b in pinned.Keys) if (!b) gone.Add(b);
            foreach (var b in gone) pinned.Remove(b);
            gone.Clear();

            foreach (var (m, arms) in dancers)
            {
                var anim = m ? m.a2 : null;
                if (!anim || !anim.isHuman) continue;
                var bones = Pinned(m);
                var body = m.mapperBody;
                var front = body && body.characterDirection ? body.characterDirection.forward : m.transform.forward;
                front.y = 0f;
                // A nearly vertical facing flattens to almost zero, so world forward is used
                // instead of normalizing a degenerate vector.
                if (front.sqrMagnitude < 1e-4f) front = Vector3.forward;
                front.Normalize();
                // In Unity's left-handed axes, crossing up with forward gives the character's
                // right: up × (0, 0, 1) = (1, 0, 0).
                var beside = Vector3.Cross(Vector3.up, front);

                foreach (var arm in arms)
                {
                    var upper = Model(bones, anim, arm.upper);
                    var lower = Model(bones, anim, arm.lower);
                    var end = Model(bones, anim, arm.end);
                    if (!upper || !lower || !end) continue;

                    var bone = lower.position - upper.position;
                    if (arm.aim is { } aim && bone.sqrMagnitude > 1e-8f)
                    {
                        var want = beside * aim.x + front * aim.y + Vector3.up * aim.z;
                        // FromToRotation is applied in world space ahead of the current rotation,
                        // so only the bone's direction changes. The elbow moves with it, which is
                        // why bone is measured again.
                        upper.rotation = Quaternion.FromToRotation(bone, want) * upper.rotation;
                        bone = lower.position - upper.position;
                    }
                    var fore = end.position - lower.position;
                    // Without aimLower, the forearm is lined up with the upper arm, which
                    // straightens the elbow.
                    var bend = arm.aimLower is { } l ? beside * l.x + front * l.y + Vector3.up * l.z : bone;
                    if (bend.sqrMagnitude < 1e-8f || fore.sqrMagnitude < 1e-8f) continue;
                    lower.rotation = Quaternion.FromToRotation(fore, bend) * lower.rotation;
                }
            }
        }

        // Turns each head back to its mesh's rest orientation,
        // tipped about the sideways axis by the dancer's lean.
        public static void LevelHeads(List<(BoneMapper mapper, float lean)> dancers)
        {
            foreach (var b in heads.Keys) if (!b) gone.Add(b);
            foreach (var b in gone) heads.Remove(b);
            gone.Clear();

            foreach (var (m, lean) in dancers)
            {
                if (!m || !m.a2) continue;
                // An entry is rebound when it is missing or when its transforms were destroyed.
                if (!heads.TryGetValue(m, out var t) || !t.upper || !t.model) heads[m] = t = BindHead(m);
                if (!t.upper || !t.model) continue;

                var body = m.mapperBody;
                var front = body && body.characterDirection ? body.characterDirection.forward : m.transform.forward;
                front.y = 0f;
                if (front.sqrMagnitude < 1e-4f) continue;
                var beside = Vector3.Cross(Vector3.up, front.normalized);

                // The animated head pose is discarded here: the mesh's current rotation times the
                // bind offset, tipped by lean degrees about the right axis.
                t.upper.rotation = Quaternion.AngleAxis(lean, beside) * t.model.rotation * t.offset;
            }
        }

        // The head bone, the skinned mesh that carries it, and its bind-pose rotation.
        static (Transform upper, Transform model, Quaternion offset) BindHead(BoneMapper m)
        {
            var upper = ModelBone(m, HumanBodyBones.Head);
            var body = m.mapperBody;
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!upper || !model) return (null, null, Quaternion.identity);
            foreach (var skin in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var bones = skin.bones;
                var mesh = skin.sharedMesh;
                if (bones == null || !mesh) continue;
                int i = System.Array.IndexOf(bones, upper);
                if (i < 0 || i >= mesh.bindposes.Length) continue;
                // A bind pose maps mesh space into the bone's space at bind time, so its inverse
                // carries the bone's axes in mesh space. Columns 2 and 1 are the bone's forward
                // and up.
                var world = mesh.bindposes[i].inverse;
                return (upper, skin.transform, Quaternion.LookRotation(world.GetColumn(2), world.GetColumn(1)));
            }
            // With no mesh found, LevelHeads skips the dancer and tries binding again on its next
            // call.
            return (upper, null, Quaternion.identity);
        }

        public static Transform ModelBone(BoneMapper m, HumanBodyBones b)
        {
            return m && m.a2 ? Model(Pinned(m), m.a2, b) : null;
        }

        // The model bone behind an animator bone, or null if no constraint links them.
        static Transform Model(Dictionary<Transform, Transform> bones, Animator anim, HumanBodyBones b)
        {
            var raw = anim.GetBoneTransform(b);
            return raw && bones.TryGetValue(raw, out var model) ? model : null;
        }

        static Dictionary<Transform, Transform> Pinned(BoneMapper m)
        {
            // An empty map is never reused, so a model whose constraints aren't present yet is
            // scanned again on later calls.
            if (pinned.TryGetValue(m, out var cached) && cached.Count > 0) return cached;
            cached = new();
            var model = m.mapperBody && m.mapperBody.modelLocator ? m.mapperBody.modelLocator.modelTransform : m.transform.parent;
            if (model)
                foreach (var c in model.GetComponentsInChildren<EmoteConstraint>(true))
                    if (c.emoteBone && c.originalBone) cached[c.emoteBone] = c.originalBone;
            return pinned[m] = cached;
        }

        // Emote bone to original model bone, per mapper; destroyed mappers are dropped on each pass.
        static readonly Dictionary<BoneMapper, Dictionary<Transform, Transform>> pinned = new Dictionary<BoneMapper, Dictionary<Transform, Transform>>();
        static readonly List<BoneMapper> gone = new List<BoneMapper>();

        // Head bone, mesh transform and bind-pose offset, per mapper.
        static readonly Dictionary<BoneMapper, (Transform upper, Transform model, Quaternion offset)> heads = new Dictionary<BoneMapper, (Transform, Transform, Quaternion)>();
    }
}
