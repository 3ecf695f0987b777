using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeltaruneEmotes;

/// <summary>
/// One limb of a body: two joints and where they should aim, in the body's own frame:
/// x is across the forward, y is along it, z is up. Without an aim the upper joint stays as
/// the dance posed it; without a lower aim the limb is straightened along the upper part.
/// </summary>
internal sealed class Chain
{
    public HumanBodyBones upper, lower, end;
    public Vector3? aim, aimLower;
}

/// <summary>
/// Poses the model's limbs and head after the emote has applied.
/// </summary>
internal static class Joints
{
    // Per dancer, the emote skeleton's bones mapped to the model's; dropped once the mapper is gone.
    static readonly Dictionary<BoneMapper, Dictionary<Transform, Transform>> pinned = new Dictionary<BoneMapper, Dictionary<Transform, Transform>>();
    /// <summary>
    /// Scratch list for destroyed mappers, since the dictionaries can't change while enumerated.
    /// Both methods share it and clear it after each use.
    /// </summary>
    static readonly List<BoneMapper> gone = new List<BoneMapper>();
    static readonly Dictionary<BoneMapper, (Transform head, Transform skin, Quaternion bind)> heads = new Dictionary<BoneMapper, (Transform head, Transform skin, Quaternion bind)>();

    public static void Straighten(List<(BoneMapper line, Chain[] chains)> dancers)
    {
        // Destroyed mappers test false and are dropped along with their maps.
        foreach (BoneMapper m in pinned.Keys)
        {
            if (!m)
            {
                gone.Add(m);
            }
        }
        foreach (BoneMapper m in gone)
        {
            pinned.Remove(m);
        }
        gone.Clear();
        foreach ((BoneMapper line, Chain[] chains) in dancers)
        {
            Animator anim = line ? line.a2 : null;
            if (!anim || !anim.isHuman)
            {
                continue;
            }
            Dictionary<Transform, Transform> bones = Pinned(line);
            CharacterBody body = line.mapperBody;
            // The body's horizontal heading, or world forward when the heading points straight up
            // or down.
            Vector3 fwd = body && body.characterDirection ? body.characterDirection.forward : line.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-4f)
            {
                fwd = Vector3.forward;
            }
            fwd.Normalize();
            // Cross(up, fwd) is the body's right in Unity's left-handed frame, so aim x points
            // right. For example, aim (0, 0, -1) points straight down.
            Vector3 lateral = Vector3.Cross(Vector3.up, fwd);
            foreach (Chain c in chains)
            {
                Transform up = Model(bones, anim, c.upper), down = Model(bones, anim, c.lower), tip = Model(bones, anim, c.end);
                if (!up || !down || !tip)
                {
                    continue;
                }
                Vector3 along = down.position - up.position;
                if (c.aim is Vector3 aim && along.sqrMagnitude > 1e-8f)
                {
                    Vector3 want = lateral * aim.x + fwd * aim.y + Vector3.up * aim.z;
                    // Applied in world space as the shortest turn from the current direction onto
                    // the aim.
                    up.rotation = Quaternion.FromToRotation(along, want) * up.rotation;
                    // Turning the upper joint moved the lower one, so the direction is measured
                    // again.
                    along = down.position - up.position;
                }
                // The lower joint turns the tip onto its own aim, or else straight along the upper part.
                Vector3 rest = tip.position - down.position;
                if (c.aimLower is Vector3 pin)
                {
                    along = lateral * pin.x + fwd * pin.y + Vector3.up * pin.z;
                }
                // A zero-length direction gives no turn to make.
                if (rest.sqrMagnitude < 1e-8f || along.sqrMagnitude < 1e-8f)
                {
                    continue;
                }
                down.rotation = Quaternion.FromToRotation(rest, along) * down.rotation;
            }
        }
    }

    /// <summary>
    /// The model's bone that follows the emote skeleton's given bone, or null.
    /// </summary>
    public static Transform ModelBone(BoneMapper m, HumanBodyBones b) =>
        m && m.a2 ? Model(Pinned(m), m.a2, b) : null;

    /// <summary>
    /// The animator gives the emote skeleton's bone; the map gives the model bone it drives.
    /// </summary>
    static Transform Model(Dictionary<Transform, Transform> bones, Animator anim, HumanBodyBones b) =>
        anim.GetBoneTransform(b) is Transform bone && bone && bones.TryGetValue(bone, out Transform model) ? model : null;

    /// <summary>The emote bones mapped to the model's, read from the EmoteConstraints; built again while empty.</summary>
    static Dictionary<Transform, Transform> Pinned(BoneMapper m)
    {
        // An empty map is rebuilt on every call, so constraints that appear later are picked up.
        if (pinned.TryGetValue(m, out Dictionary<Transform, Transform> bones) && bones.Count > 0)
        {
            return bones;
        }
        bones = new Dictionary<Transform, Transform>();
        // Without a body or model locator, the mapper's parent is searched. Inactive constraints
        // count too.
        Transform root = m.mapperBody && m.mapperBody.modelLocator ? m.mapperBody.modelLocator.modelTransform : m.transform.parent;
        if (root)
        {
            foreach (EmoteConstraint c in root.GetComponentsInChildren<EmoteConstraint>(true))
            {
                if (c.emoteBone && c.originalBone)
                {
                    bones[c.emoteBone] = c.originalBone;
                }
            }
        }
        return pinned[m] = bones;
    }

    /// <summary>
    /// Sets each dancer's head from its skin's bind pose, tilted by the given angle about the
    /// body's side axis.
    /// </summary>
    public static void LevelHeads(List<(BoneMapper line, float yaw)> dancers)
    {
        foreach (BoneMapper m in heads.Keys)
        {
            if (!m)
            {
                gone.Add(m);
            }
        }
        foreach (BoneMapper m in gone)
        {
            heads.Remove(m);
        }
        gone.Clear();
        foreach ((BoneMapper line, float yaw) in dancers)
        {
            if (!line || !line.a2)
            {
                continue;
            }
            // A missing or unbound entry is bound again each frame until both the head and the
            // skin are found.
            if (!heads.TryGetValue(line, out (Transform head, Transform skin, Quaternion bind) bones) || !bones.head || !bones.skin)
            {
                heads[line] = bones = BindHead(line);
            }
            if (!bones.head || !bones.skin)
            {
                continue;
            }
            CharacterBody body = line.mapperBody;
            Vector3 fwd = body && body.characterDirection ? body.characterDirection.forward : line.transform.forward;
            fwd.y = 0f;
            // A vertical heading skips the head this frame and leaves the animated pose.
            if (fwd.sqrMagnitude < 1e-4f)
            {
                continue;
            }
            Vector3 lateral = Vector3.Cross(Vector3.up, fwd.normalized);
            // The head takes its bind orientation relative to the skin, replacing the animated
            // rotation, then tilts about the body's right.
            bones.head.rotation = Quaternion.AngleAxis(yaw, lateral) * bones.skin.rotation * bones.bind;
        }
    }

    /// <summary>The model's head, the skinned renderer that binds it and the head's bind rotation; nulls if unbindable.</summary>
    static (Transform head, Transform skin, Quaternion bind) BindHead(BoneMapper m)
    {
        Transform head = ModelBone(m, HumanBodyBones.Head);
        Transform root = m.mapperBody && m.mapperBody.modelLocator ? m.mapperBody.modelLocator.modelTransform : null;
        if (!head || !root)
        {
            return (null, null, Quaternion.identity);
        }
        // The head's bind pose, in the renderer's space.
        foreach (SkinnedMeshRenderer r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Transform[] bones = r.bones;
            Mesh mesh = r.sharedMesh;
            if (bones == null || !mesh)
            {
                continue;
            }
            // Only the first renderer that binds the head and has a bindpose for it is used.
            int i = System.Array.IndexOf(bones, head);
            if (i < 0 || i >= mesh.bindposes.Length)
            {
                continue;
            }
            // The inverse bindpose is the head's bind frame in renderer space; columns 2 and 1 are
            // its z and y axes.
            Matrix4x4 bind = mesh.bindposes[i].inverse;
            return (head, r.transform, Quaternion.LookRotation(bind.GetColumn(2), bind.GetColumn(1)));
        }
        return (head, null, Quaternion.identity);
    }
}
