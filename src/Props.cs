/*
 * Builds, places and scales mesh props around dancing characters every frame. Load fills each Prop
 * in all with its mesh and material from an asset bundle; Update is then called with the current
 * (dancer, prop) pairs. Update keeps one Held object per pair in a shared dictionary, destroys
 * those whose pair has gone, and sends each remaining prop down one placement path: set under the
 * hips as a seat, standing beside the dancer as a companion, hopping between heads, riding on the
 * head, or held at a bone. Every path scales the prop from an estimated dancer height and ends in
 * Finish, which pushes outline and flutter values into the renderer's property block. The hopper
 * and the companions it lands on share timing through Hop, and the hopper squashes the dancer's
 * own model, whose first scale is put back when the pair goes away.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeltaruneEmotes;

static class Props
{
    /// <summary>
    /// Tuning constants. Outline width is 0.0065 of dancer height, e.g. 0.0117 for a 1.8 tall
    /// dancer; the hop arc peaks HopArc above the straight line between heads; a landing squash
    /// lasts SquashTime seconds and flattens by up to SquashDepth; the Seat constants size and
    /// place the seat from leg, head and hip bones.
    /// </summary>
    private const float OutlinePerHeight = 0.0065f;
    private const float HopArc = 0.5f;
    private const float SquashTime = 0.25f;
    private const float SquashDepth = 0.12f;
    private const float HopAir = 0.96f;
    private const float SeatPerBody = 1.352f;
    private const float SeatPerHipWidth = 3.8f;
    private const float SeatBelowHips = 0.05f;
    private const float BackBehindChest = 0.1f;

    /// <summary>
    /// Scratch mesh reused by every SkinnedMeshRenderer bake in HeadTop, created on first use.
    /// </summary>
    private static Mesh baked;

    /// <summary>
    /// Static description of one prop, shared by every dancer that uses it; mesh and mat are filled
    /// by Load and stay null if the bundle lacks them, in which case Update skips the prop.
    /// </summary>
    public sealed class Prop
    {
        public string asset;
        public string material;      // override with this material
        public Color? outline;       // outline colour
        /// <summary>
        /// The prop's mesh is scaled so its local z extent equals this fraction of the height it is
        /// sized from, e.g. 0.8625 of 1.8 makes a 1.55 long sword.
        /// </summary>
        public float lengthPerHeight;
        /// <summary>
        /// Bone the held prop is placed at; Update skips a prop when m.a2 is not humanoid or has no
        /// such bone, even for seats and companions.
        /// </summary>
        public HumanBodyBones hand = HumanBodyBones.RightHand;
        public float pitch;          // degrees of tilt off the base angle
        public bool behind;          // held against the back instead of in front
        /// <summary>
        /// Scaled by the mesh's z length and written to the _FlutterAmp shader property; zero
        /// writes nothing.
        /// </summary>
        public float flutter;
        /// <summary>
        /// When set, the held prop turns with the facing only, so pitch and throughHand do not tilt
        /// it.
        /// </summary>
        public bool upright;
        public Vector3 pivot;        // offset to the side, forward and up, per unit of height
        public float flicker;        // how far its scale flickers
        /// <summary>
        /// Placed by Seat under the hips; if Seat fails, the prop falls through to the other
        /// placement paths.
        /// </summary>
        public bool seat;
        /// <summary>
        /// Places the prop at the bone found by Joints.ModelBone and sizes it by ModelHeight, each
        /// falling back to m.a2's bone and height.
        /// </summary>
        public bool onModel;
        public ConfigEntry<bool> enabled;
        public float companion;      // stands beside the dancer, this fraction of their height
        public float onHead;         // rides on the dancer's head, this fraction of their height
        public float spin;           // turns in place, and the sign is which way around it goes
        public Vector3 top;          // where its rest pose puts the top of its head, so a hopper can land on it
        public Prop[] hopVia;        // everyone this one hops through
        /// <summary>
        /// Hop cycle length factor: each cycle is a 0.2 share of it spent waiting and HopAir of it
        /// in the air (see Hop).
        /// </summary>
        public float hopBeat;
        public bool allies;
        /// <summary>
        /// If set and this bone sits more than 1 mm from the hand bone, the prop points from the
        /// hand through this bone instead of along the pitched facing.
        /// </summary>
        public HumanBodyBones? throughHand;
        public Mesh mesh;
        public Material mat;
    }

    /// <summary>
    /// Per (dancer, prop) state owned by the held dictionary; go is created by Create and destroyed
    /// when the pair leaves the list passed to Update.
    /// </summary>
    private sealed class Held
    {
        public Prop prop;
        public GameObject go;
        public MeshRenderer renderer;
        public MaterialPropertyBlock block;
        /// <summary>
        /// Time.time at creation; spin angle, hop timing and head resampling count from here.
        /// </summary>
        public float born;
        /// <summary>
        /// Head bone whose top was last measured, and headTop is that top in the head's local
        /// space, so the point follows the head as it animates.
        /// </summary>
        public Transform head;
        public Vector3 headTop;
        /// <summary>
        /// How many times headTop was measured for the current head; DancerTop measures once at
        /// once and once more after 0.75 s.
        /// </summary>
        public int samples;
        /// <summary>
        /// Dancer model squashed by HopOnHeads and its scale before any squash, which Update
        /// restores on removal.
        /// </summary>
        public Transform model;
        public Vector3 modelScale;
    }

    /// <summary>
    /// Must run before Update, since a prop without mesh or material is never shown.
    /// </summary>
    public static void Load(AssetBundle bundle)
    {
        foreach (Prop p in all)
        {
            GameObject go = bundle.LoadAsset<GameObject>(p.asset);
            // Takes the first MeshFilter under the bundle's object; a missing object or filter
            // leaves mesh null.
            p.mesh = go ? go.GetComponentInChildren<MeshFilter>()?.sharedMesh : null;
            // The material is looked up by the material name when set, else by the asset name.
            p.mat = bundle.LoadAsset<Material>(p.material ?? p.asset);
            if (!p.mesh || !p.mat)
            {
                DeltaruneEmotesPlugin.Log.LogError($"The bundle has no {p.asset} mesh/material; that prop won't show.");
            }
        }
        // The same outline material is handed to Strings.material.
        Strings.material = bundle.LoadAsset<Material>("VertexColorOutline");
    }

    /// <summary>
    /// Height used to size props, taken in order from the frozen hopper height in steady, then
    /// ModelHeight, then 1.8 when m or m.a2 is missing, then Height(m.a2).
    /// </summary>
    public static float DancerHeight(BoneMapper m)
    {
        if (m && steady.TryGetValue(m, out float steadyHeight))
        {
            return steadyHeight;
        }
        float? modelHeight = ModelHeight(m);
        if (modelHeight.HasValue)
        {
            return modelHeight.Value;
        }
        if (!m || !m.a2)
        {
            return 1.8f;
        }
        return Height(m.a2);
    }

    /// <summary>
    /// Returns the renderer of the first active held prop found for this dancer in the dictionary's
    /// enumeration order, or null.
    /// </summary>
    public static Renderer RendererFor(BoneMapper m)
    {
        if (m)
        {
            foreach (KeyValuePair<(BoneMapper, Prop), Held> pair in held)
            {
                if (pair.Key.Item1 == m && pair.Value.go && pair.Value.go.activeSelf)
                {
                    return pair.Value.renderer;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// holding is the full list of (dancer, prop) pairs that should show this frame; any held pair
    /// not in it is torn down first, then every listed pair is created if needed and placed.
    /// </summary>
    public static void Update(List<(BoneMapper, Prop)> holding)
    {
        // Keys are gathered into gone first because the dictionary cannot be changed while it is
        // enumerated.
        foreach (KeyValuePair<(BoneMapper, Prop), Held> pair in held)
        {
            if (!pair.Key.Item1 || !holding.Contains(pair.Key))
            {
                // A destroyed dancer counts as gone even if its pair is still listed.
                gone.Add(pair.Key);
            }
        }
        foreach ((BoneMapper, Prop) key in gone)
        {
            Held old = held[key];
            if (old.go)
            {
                UnityEngine.Object.Destroy(old.go);
            }
            if (old.model)
            {
                // Undoes the squash that HopOnHeads applies to the dancer's model.
                old.model.localScale = old.modelScale;
            }
            if (key.Item2.hopVia != null)
            {
                // Drops the frozen height so the next hopper measures afresh.
                steady.Remove(key.Item1);
            }
            held.Remove(key);
        }
        gone.Clear();

        foreach ((BoneMapper mapper, Prop prop) in holding)
        {
            Animator animator = mapper ? mapper.a2 : null;
            CharacterBody body = mapper ? mapper.mapperBody : null;
            Transform bone = animator && animator.isHuman ? animator.GetBoneTransform(prop.hand) : null;
            // A pair that fails here keeps any existing Held untouched and unplaced for this
            // frame.
            if (!bone || !body || !prop.mesh || !prop.mat)
            {
                continue;
            }
            (BoneMapper, Prop) key = (mapper, prop);
            // Also recreates the object if something else destroyed it.
            if (!held.TryGetValue(key, out Held h) || !h.go)
            {
                held[key] = h = Create(prop);
            }

            // Flattened facing; a near-vertical or zero facing falls back to world forward so
            // LookRotation gets a usable direction.
            Vector3 facing = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.0001f)
            {
                facing = Vector3.forward;
            }
            facing.Normalize();

            if (prop.seat)
            {
                (Vector3, float)? seat = Seat(mapper, facing);
                if (seat.HasValue)
                {
                    (Vector3 place, float size) = seat.Value;
                    Quaternion turn = Quaternion.LookRotation(facing, Vector3.up);
                    // The pivot is swapped into (side, up, forward) local order and scaled by seat
                    // size, so pivot.y moves the prop forward and pivot.z moves it up.
                    h.go.transform.SetPositionAndRotation(place + turn * new Vector3(prop.pivot.x, prop.pivot.z, prop.pivot.y) * size, turn);
                    // Perlin noise near 0..1 becomes about -1..1, so scale wavers within 1 ±
                    // flicker, e.g. 0.88 to 1.12 for 0.12; the instance ID gives each dancer its
                    // own noise row.
                    float flicker = prop.flicker > 0f ? 1f + prop.flicker * (2f * Mathf.PerlinNoise(Time.time * 14f, mapper.GetInstanceID() * 0.37f) - 1f) : 1f;
                    h.go.transform.localScale = Vector3.one * (flicker * size * prop.lengthPerHeight / Mathf.Max(0.01f, prop.mesh.bounds.size.z));
                    // The seat size stands in for the height given to Finish, so the outline width
                    // follows the seat size.
                    Finish(h, body, prop, size / 0.88f);
                    continue;
                }
            }

            if (prop.companion > 0f)
            {
                Companion(mapper, body, prop, h, facing);
            }
            else if (prop.hopVia != null)
            {
                HopOnHeads(mapper, body, prop, h, facing);
            }
            else if (prop.onHead > 0f)
            {
                OnHead(mapper, body, prop, h, facing);
            }
            else
            {
                float height;
                if (prop.onModel)
                {
                    // When no model bone is found, bone stays the m.a2 hand bone.
                    Transform modelBone = Joints.ModelBone(mapper, prop.hand);
                    if (modelBone)
                    {
                        bone = modelBone;
                    }
                    height = ModelHeight(mapper) ?? Height(animator);
                }
                else
                {
                    height = Height(animator);
                }

                Vector3 away = prop.behind ? -facing : facing;
                // The facing (or its reverse for props on the back) is tilted by pitch degrees
                // about the horizontal axis at right angles to it.
                Vector3 along = Quaternion.AngleAxis(prop.pitch, Vector3.Cross(Vector3.up, away)) * away;
                Transform through = prop.throughHand.HasValue ? animator.GetBoneTransform(prop.throughHand.Value) : null;
                if (through && (through.position - bone.position).sqrMagnitude > 1e-06f)
                {
                    along = (through.position - bone.position).normalized;
                }

                float length = Mathf.Max(0.01f, prop.mesh.bounds.size.z);
                Quaternion turn = Quaternion.LookRotation(prop.upright ? facing : along, Vector3.up);
                // pivot is (side, forward, up) per unit of height, where side is Cross(up,
                // facing).
                Vector3 place = bone.position + (Vector3.Cross(Vector3.up, facing) * prop.pivot.x + facing * prop.pivot.y + Vector3.up * prop.pivot.z) * height;
                h.go.transform.SetPositionAndRotation(place, turn);
                float flicker = prop.flicker > 0f ? 1f + prop.flicker * (2f * Mathf.PerlinNoise(Time.time * 14f, mapper.GetInstanceID() * 0.37f) - 1f) : 1f;
                // Makes the mesh's z extent equal lengthPerHeight × height, times the flicker.
                h.go.transform.localScale = Vector3.one * (flicker * prop.lengthPerHeight * height / length);
                Finish(h, body, prop, height);
            }
        }
    }

    /// <summary>
    /// Stands the prop on the dancer's model origin at pivot.x to the side and pivot.y forward, per
    /// unit of height; there is no vertical offset.
    /// </summary>
    private static void Companion(BoneMapper m, CharacterBody body, Prop prop, Held h, Vector3 facing)
    {
        float height = DancerHeight(m);
        Transform model = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform : body.transform;
        Vector3 side = Vector3.Cross(Vector3.up, facing);
        Vector3 place = model.position + (side * prop.pivot.x + facing * prop.pivot.y) * height;
        h.go.transform.SetPositionAndRotation(place, Quaternion.LookRotation(facing, Vector3.up));
        // A 1.5% breathing stretch on height only; pivot.x offsets the phase so companions on
        // opposite sides breathe out of step.
        float breath = 1f + 0.015f * Mathf.Sin(Time.time * 3.7f + prop.pivot.x * 5f);
        // The z extent becomes companion × lengthPerHeight × height, e.g. 1.15 × 1.151 × 1.8 ≈
        // 2.38 for Susie on a 1.8 dancer.
        float scale = prop.companion * height * prop.lengthPerHeight / Mathf.Max(0.01f, prop.mesh.bounds.size.z);
        float squash = SquashDepth * LandedOn(m, prop);
        // Squash flattens y by squash and widens x and z by half of it.
        h.go.transform.localScale = new Vector3(scale * (1f + squash / 2f), scale * breath * (1f - squash), scale * (1f + squash / 2f));
        Finish(h, body, prop, height);
    }

    /// <summary>
    /// Returns how deep this companion should squash now: a hopper whose current stop is index + 1
    /// is standing on it, and the dip follows how long ago it landed; with no such hopper for this
    /// dancer it returns 0.
    /// </summary>
    private static float LandedOn(BoneMapper m, Prop companion)
    {
        foreach (Prop hopper in hoppers)
        {
            int index = Array.IndexOf(hopper.hopVia, companion);
            if (index >= 0 && held.TryGetValue((m, hopper), out Held h) && h.go)
            {
                (int stop, float _, float landed) = Hop(hopper, Time.time - h.born);
                if (stop == index + 1)
                {
                    return Dip(landed);
                }
            }
        }
        return 0f;
    }

    /// <summary>
    /// Returns (stop, progress, landed) for t seconds since the hopper appeared. Each cycle waits
    /// 0.2 × hopBeat, then flies HopAir × hopBeat with smoothed progress 0..1; stop 0 is the
    /// dancer's head and stop i is hopVia[i - 1]. With hopBeat 0.41379312 a cycle is 0.48 s, so at
    /// t = 1.0: count 2, into 0.04, progress 0, stop 2 of 3, landed 0.04.
    /// </summary>
    private static (int, float, float) Hop(Prop p, float t)
    {
        float hold = 0.2f * p.hopBeat;
        float cycle = hold + HopAir * p.hopBeat;
        int count = Mathf.FloorToInt(t / cycle);
        float into = t - count * cycle;
        float progress = into < hold ? 0f : Mathf.SmoothStep(0f, 1f, (into - hold) / (cycle - hold));
        // landed is the time since the current cycle began, and infinity in the first cycle so the
        // first placement does not count as a landing.
        return (count % (p.hopVia.Length + 1), progress, count == 0 ? float.PositiveInfinity : into);
    }

    /// <summary>
    /// Half a sine across SquashTime: 0 at landing, 1 at 0.125 s, back to 0 at 0.25 s; later times
    /// and infinity give 0. For landed 0.04, sin(0.16π) ≈ 0.48, a squash of 0.058.
    /// </summary>
    private static float Dip(float landed)
    {
        if (!(landed < SquashTime))
        {
            return 0f;
        }
        return Mathf.Sin(Mathf.PI * landed / SquashTime);
    }

    private static void HopOnHeads(BoneMapper m, CharacterBody body, Prop prop, Held h, Vector3 facing)
    {
        Transform model = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform : null;
        if (!model)
        {
            return;
        }
        // The model and its unsquashed scale are captured once per Held and written back each
        // frame from that base, so squashes do not build on each other.
        if (!h.model)
        {
            h.model = model;
            h.modelScale = model.localScale;
        }

        (int stop, float progress, float landed) = Hop(prop, Time.time - h.born);
        float squash = stop == 0 ? SquashDepth * Dip(landed) : 0f;
        model.localScale = Vector3.Scale(h.modelScale, new Vector3(1f + squash / 2f, 1f - squash, 1f + squash / 2f));

        // For the first 0.8 s the height is remeasured each frame and cached in steady; after that
        // it stays frozen, so the squash of the model, which first comes back to stop 0 at 1.44 s
        // with a 0.48 s cycle, cannot change the height DancerHeight returns to this or the other
        // props.
        if (Time.time - h.born < 0.8f)
        {
            steady.Remove(m);
            steady[m] = DancerHeight(m);
        }
        float height = DancerHeight(m);
        Vector3? dancerTop = DancerTop(m, body, h, height);

        // World position a hopper stands on at a stop: the dancer's head top for 0, else the top
        // point of that companion, falling back to the dancer's head when the companion is not
        // shown.
        Vector3 Top(int index)
        {
            if (index == 0)
            {
                return dancerTop.Value;
            }
            Prop other = prop.hopVia[index - 1];
            if (!held.TryGetValue((m, other), out Held otherHeld) || !otherHeld.go || !otherHeld.go.activeSelf)
            {
                return dancerTop.Value;
            }
            // other.top is swapped into local (x, z, y) order and divided back by the companion's
            // mesh-to-height scale, so after TransformPoint it lands at top × the companion's
            // shown height from its origin.
            return otherHeld.go.transform.TransformPoint(new Vector3(other.top.x, other.top.z, other.top.y) * (other.mesh.bounds.size.z / other.lengthPerHeight));
        }

        if (!dancerTop.HasValue)
        {
            return;
        }
        Vector3 from = Top(stop);
        Vector3 to = Top((stop + 1) % (prop.hopVia.Length + 1));
        // The arc adds 4 × HopArc × p × (1 − p), which is 0 at either end and 0.5 at mid-hop.
        Vector3 place = Vector3.Lerp(from, to, progress) + Vector3.up * (4f * HopArc * progress * (1f - progress));
        // Spins spin turns per second about world up, on top of facing the dancer's way.
        Quaternion turn = Quaternion.AngleAxis(360f * prop.spin * (Time.time - h.born), Vector3.up) * Quaternion.LookRotation(facing, Vector3.up);
        h.go.transform.SetPositionAndRotation(place, turn);
        h.go.transform.localScale = Vector3.one * (prop.onHead * height * prop.lengthPerHeight / Mathf.Max(0.01f, prop.mesh.bounds.size.z));
        Finish(h, body, prop, height);
    }

    private static void OnHead(BoneMapper m, CharacterBody body, Prop prop, Held h, Vector3 facing)
    {
        float height = DancerHeight(m);
        Vector3? top = DancerTop(m, body, h, height);
        if (!top.HasValue)
        {
            return;
        }
        Quaternion turn = Quaternion.AngleAxis(360f * prop.spin * (Time.time - h.born), Vector3.up) * Quaternion.LookRotation(facing, Vector3.up);
        h.go.transform.SetPositionAndRotation(top.Value, turn);
        h.go.transform.localScale = Vector3.one * (prop.onHead * height * prop.lengthPerHeight / Mathf.Max(0.01f, prop.mesh.bounds.size.z));
        Finish(h, body, prop, height);
    }

    /// <summary>
    /// Returns the world point on top of the dancer's head, or null with no head bone; the measured
    /// top is stored in head space and reused, so HeadTop's vertex scan runs only when the head
    /// changes or for the single resample after 0.75 s.
    /// </summary>
    private static Vector3? DancerTop(BoneMapper m, CharacterBody body, Held h, float height)
    {
        Transform head = Joints.ModelBone(m, HumanBodyBones.Head);
        if (!head)
        {
            head = m.a2.GetBoneTransform(HumanBodyBones.Head);
        }
        if (!head)
        {
            return null;
        }
        // The second sample catches a head top measured before the pose had settled.
        if (h.head != head || h.samples == 1 && Time.time - h.born > 0.75f)
        {
            if (h.head != head)
            {
                h.samples = 0;
            }
            h.head = head;
            h.headTop = head.InverseTransformPoint(HeadTop(body, head, height));
            h.samples++;
        }
        return head.TransformPoint(h.headTop);
    }

    /// <summary>
    /// Scans model vertices around the head bone: the highest point within 0.09 × height sideways
    /// counts as the crown, and points out to 0.15 × height are sorted into 8 sectors around it.
    /// Taking the lowest of the sector maxima means one tall item on one side cannot lift the
    /// result, and any empty sector leaves the rim at minus infinity so only the crown counts.
    /// </summary>
    private static Vector3 HeadTop(CharacterBody body, Transform head, float height)
    {
        Vector3 center = head.position;
        float inner = 0.09f * height;
        float outer = 0.15f * height;
        float top = float.NegativeInfinity;
        float[] rim = new float[8];
        for (int k = 0; k < rim.Length; k++)
        {
            rim[k] = float.NegativeInfinity;
        }

        Transform model = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform : body.transform;
        // The box spans from 0.05 × height below the head bone up to 0.55 × height above it; only
        // plain mesh renderers are culled by it, skinned meshes are always baked.
        Bounds near = new Bounds(center + Vector3.up * (0.25f * height), new Vector3(2f * outer, 0.6f * height, 2f * outer));
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy)
            {
                continue;
            }
            Matrix4x4 toWorld;
            if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh)
            {
                if (!baked)
                {
                    baked = new Mesh();
                }
                skinned.BakeMesh(baked, false);
                baked.GetVertices(verts);
                // Position and rotation with unit scale carry the baked vertices, baked with false
                // for useScale, into world space.
                toWorld = Matrix4x4.TRS(skinned.transform.position, skinned.transform.rotation, Vector3.one);
            }
            else
            {
                // GetVertices needs a readable mesh, so unreadable ones are passed over.
                if (!(renderer is MeshRenderer) || !renderer.TryGetComponent(out MeshFilter filter) || !filter.sharedMesh || !filter.sharedMesh.isReadable)
                {
                    continue;
                }
                if (!renderer.bounds.Intersects(near))
                {
                    continue;
                }
                filter.sharedMesh.GetVertices(verts);
                toWorld = renderer.transform.localToWorldMatrix;
            }
            foreach (Vector3 vertex in verts)
            {
                Vector3 point = toWorld.MultiplyPoint3x4(vertex);
                float dx = point.x - center.x;
                float dz = point.z - center.z;
                float distance = dx * dx + dz * dz;
                if (distance < inner * inner)
                {
                    top = Mathf.Max(top, point.y);
                }
                else if (distance < outer * outer)
                {
                    // Atan2 over 2π gives -0.5..0.5; adding 1 and scaling by 8 gives 4..12, and
                    // the modulo folds that into sectors 0..7 of 45° each, e.g. straight along +x
                    // is sector 0 and along +z is sector 2.
                    int sector = (int)((Mathf.Atan2(dz, dx) / (2f * Mathf.PI) + 1f) * rim.Length) % rim.Length;
                    rim[sector] = Mathf.Max(rim[sector], point.y);
                }
            }
        }

        float lowestRim = float.PositiveInfinity;
        foreach (float sectorTop in rim)
        {
            lowestRim = Mathf.Min(lowestRim, sectorTop);
        }
        top = Mathf.Max(top, lowestRim);
        // Also true when nothing was found, as top is then minus infinity; the fallback sits 0.12
        // × height above the head bone, 0.216 for a 1.8 dancer.
        if (!(top > center.y - 0.05f * height))
        {
            return center + Vector3.up * (0.12f * height);
        }
        return new Vector3(center.x, top, center.z);
    }

    /// <summary>
    /// Called last by each placement path, after position and scale are set: copies the model's
    /// render layer (0 without a model) and writes outline width, flutter and outline colour
    /// through the Held's own property block, so the shared material is left as is.
    /// </summary>
    private static void Finish(Held h, CharacterBody body, Prop prop, float height)
    {
        h.go.layer = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.gameObject.layer : 0;
        h.block.SetFloat(outlineId, OutlinePerHeight * height);
        if (prop.flutter > 0f)
        {
            h.block.SetFloat(flutterId, prop.flutter * prop.mesh.bounds.size.z);
        }
        if (prop.outline.HasValue)
        {
            h.block.SetColor(outlineColorId, prop.outline.Value);
        }
        h.renderer.SetPropertyBlock(h.block);
    }

    /// <summary>
    /// Returns the seat position and a size for it from model bones, or null when any leg or head
    /// bone is missing or the size is under 0.2. The size is the larger of 1.352 × (thigh length +
    /// hips-to-head) and 3.8 × hip width, e.g. thigh 0.45 and hips-to-head 0.7 give 1.55.
    /// </summary>
    private static (Vector3, float)? Seat(BoneMapper m, Vector3 facing)
    {
        Transform leftUpper = Joints.ModelBone(m, HumanBodyBones.LeftUpperLeg);
        Transform rightUpper = Joints.ModelBone(m, HumanBodyBones.RightUpperLeg);
        Transform leftLower = Joints.ModelBone(m, HumanBodyBones.LeftLowerLeg);
        Transform rightLower = Joints.ModelBone(m, HumanBodyBones.RightLowerLeg);
        Transform head = Joints.ModelBone(m, HumanBodyBones.Head);
        Transform chest = Joints.ModelBone(m, HumanBodyBones.Chest);
        if (!chest)
        {
            chest = Joints.ModelBone(m, HumanBodyBones.UpperChest);
        }
        if (!chest)
        {
            chest = Joints.ModelBone(m, HumanBodyBones.Spine);
        }
        if (!leftUpper || !rightUpper || !leftLower || !rightLower || !head)
        {
            return null;
        }

        Vector3 hips = (leftUpper.position + rightUpper.position) / 2f;
        float thigh = (Vector3.Distance(leftUpper.position, leftLower.position) + Vector3.Distance(rightUpper.position, rightLower.position)) / 2f;
        float size = Mathf.Max(SeatPerBody * (thigh + Vector3.Distance(head.position, hips)), SeatPerHipWidth * Vector3.Distance(leftUpper.position, rightUpper.position));
        if (size < 0.2f)
        {
            return null;
        }
        Vector3 place = hips + Vector3.down * (SeatBelowHips * size);
        if (chest)
        {
            // Moves the seat along the facing to the chest's depth, then back by BackBehindChest ×
            // size; without a chest, spine or upper chest the seat stays under the hips.
            place += facing * (Vector3.Dot(chest.position - hips, facing) - BackBehindChest * size);
        }
        return (place, size);
    }

    /// <summary>
    /// Sums right hip-to-head, thigh and shin over model bones, a missing pair adding 0, and scales
    /// by 1.12; e.g. 0.8 + 0.45 + 0.42 = 1.67 gives 1.87. Null when the sum is not above 0.1, so
    /// callers fall back.
    /// </summary>
    private static float? ModelHeight(BoneMapper m)
    {
        float D(HumanBodyBones from, HumanBodyBones to)
        {
            Transform a = Joints.ModelBone(m, from);
            Transform b = Joints.ModelBone(m, to);
            if (!a || !b)
            {
                return 0f;
            }
            return Vector3.Distance(a.position, b.position);
        }

        float sum = D(HumanBodyBones.RightUpperLeg, HumanBodyBones.Head) + D(HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg) + D(HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot);
        if (!(sum > 0.1f))
        {
            return null;
        }
        return sum * 1.12f;
    }

    /// <summary>
    /// The new object has no parent and is moved into place every frame by Update.
    /// </summary>
    private static Held Create(Prop prop)
    {
        GameObject go = new GameObject(prop.asset);
        go.AddComponent<MeshFilter>().sharedMesh = prop.mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = prop.mat;
        renderer.shadowCastingMode = ShadowCastingMode.On;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        return new Held { prop = prop, go = go, renderer = renderer, block = new MaterialPropertyBlock(), born = Time.time };
    }

    /// <summary>
    /// Like ModelHeight but over m.a2-style animator bones from the Hips instead of the upper leg,
    /// returning 1.8 rather than null when the sum is not above 0.1.
    /// </summary>
    private static float Height(Animator animator)
    {
        float D(HumanBodyBones from, HumanBodyBones to)
        {
            Transform a = animator.GetBoneTransform(from);
            Transform b = animator.GetBoneTransform(to);
            if (!a || !b)
            {
                return 0f;
            }
            return Vector3.Distance(a.position, b.position);
        }

        float sum = D(HumanBodyBones.Hips, HumanBodyBones.Head) + D(HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg) + D(HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot);
        if (!(sum > 0.1f))
        {
            return 1.8f;
        }
        return sum * 1.12f;
    }

        public static readonly Prop Sword = new Prop
        {
            asset = "BlackKnife",
            lengthPerHeight = 0.8625F,
            pitch = 10f
        };
        /// <summary>
        /// Uses the left hand and rests against the back, with flutter for the shader.
        /// </summary>
        public static readonly Prop Cape = new Prop
        {
            asset = "FloweryCape",
            lengthPerHeight = 0.62F,
            pitch = 8f,
            behind = true,
            flutter = 0.08f,
            hand = HumanBodyBones.LeftHand
        };
        public static readonly Prop Staff = new Prop
        {
            asset = "PinkStaff",
            material = "VertexColorOutline",
            outline = new Color(0.30f, 0.08f, 0.18f),
            lengthPerHeight = 0.85F,
            hand = HumanBodyBones.LeftHand,
            throughHand = HumanBodyBones.RightHand  // runs from one hand through the other
        };
        public static readonly Prop Hammer = new Prop
        {
            asset = "GersonHammer",
            material = "VertexColorOutline",
            outline = new Color(0.10f, 0.08f, 0.07f),
            lengthPerHeight = 1.05F,
            behind = true,                 // carried on the back
            pitch = -4f
        };
        /// <summary>
        /// Placed by Seat, falling back to the hips bone when Seat fails.
        /// </summary>
        public static readonly Prop Chair = new Prop
        {
            asset = "QueenChair",
            material = "VertexColorOutline",
            outline = new Color(0.06f, 0.06f, 0.22f),
            lengthPerHeight = 0.5688F,
            hand = HumanBodyBones.Hips,
            upright = true,
            seat = true,
        };
        /// <summary>
        /// Shares the seat placement, dropped 0.3 × seat size and nudged forward, with its scale
        /// flickering by ±12%.
        /// </summary>
        public static readonly Prop Flame = new Prop
        {
            asset = "QueenFlame",
            material = "VertexColorOutline",
            outline = new Color(0.45f, 0.08f, 0.02f),
            lengthPerHeight = 0.14f,
            hand = HumanBodyBones.Hips,
            upright = true,
            seat = true,
            pivot = new Vector3(0f, 0.02f, -0.3f),
            flicker = 0.12f,
        };
        /// <summary>
        /// The z extent is 0.082 of ModelHeight, about 0.15 for a 1.8 dancer, placed at the model's
        /// right hand.
        /// </summary>
        public static readonly Prop Glass = new Prop
        {
            asset = "QueenGlass",
            material = "VertexColorOutline",
            outline = new Color(0.08f, 0.12f, 0.3f),
            lengthPerHeight = 0.082f,
            upright = true,
            onModel = true,
            pivot = new Vector3(0f, 0.01f, 0.045f),
        };
        public static readonly Prop KrisSword = new Prop
        {
            asset = "KrisSword",
            material = "VertexColorOutline",
            outline = new Color(0.25f, 0.05f, 0.10f),
            lengthPerHeight = 0.55f,
            pitch = -38f
        };
        public static readonly Prop Susie = new Prop     // a companion: see Companion()
        {
            asset = "PartySusie",
            material = "VertexColorOutline",
            outline = new Color(0.06f, 0.03f, 0.08f),
            lengthPerHeight = 1.151f,
            hand = HumanBodyBones.Hips,
            companion = 1.15f,
            pivot = new Vector3(-0.62f, -0.05f, 0f)
        };
        /// <summary>
        /// Its positive pivot.x stands it on the opposite side from Susie.
        /// </summary>
        public static readonly Prop Ralsei = new Prop    // a companion
        {
            asset = "PartyRalsei",
            material = "VertexColorOutline",
            outline = new Color(0.06f, 0.08f, 0.06f),
            lengthPerHeight = 0.47f,
            hand = HumanBodyBones.Hips,
            companion = 0.95f,             // a shade shorter than susie
            pivot = new Vector3(0.58f, -0.05f, 0f)
        };
        public static readonly Prop Aqua = new Prop
        {
            asset = "PetalAqua",
            material = "VertexColorOutline",
            outline = new Color(0.02f, 0.18f, 0.2f),
            lengthPerHeight = 0.538f,
            hand = HumanBodyBones.Head,
            onHead = 0.34f,
            spin = 1f,
            allies = true,
        };
        /// <summary>
        /// The -0.75 forward offset stands it behind the dancer; top is the landing point for
        /// AquaHops in units of its own shown height.
        /// </summary>
        public static readonly Prop SethBack = new Prop
        {
            asset = "PartySeth",
            material = "VertexColorOutline",
            outline = new Color(0.12f, 0.04f, 0.16f),
            lengthPerHeight = 0.415f,
            hand = HumanBodyBones.Hips,
            companion = 1f,
            pivot = new Vector3(-0.55f, -0.75f, 0f),
            top = new Vector3(0.047f, 0.067f, 0.976f)
        };
        public static readonly Prop SusieBack = new Prop
        {
            asset = "PetalSusie",
            material = "VertexColorOutline",
            outline = new Color(0.06f, 0.03f, 0.08f),
            lengthPerHeight = 0.593f,
            hand = HumanBodyBones.Hips,
            companion = 1.15f,
            pivot = new Vector3(0.6f, -0.75f, 0f),
            top = new Vector3(0.053f, 0.135f, 0.972f)
        };
        /// <summary>
        /// Cycles dancer head → SethBack → SusieBack → dancer head, one stop every 0.48 s, turning
        /// 1.2083334 times a second.
        /// </summary>
        public static readonly Prop AquaHops = new Prop  // on the head, then hopping from one head to the next
        {
            asset = Aqua.asset,
            material = Aqua.material,
            outline = Aqua.outline,
            lengthPerHeight = Aqua.lengthPerHeight,
            hand = Aqua.hand,
            onHead = 0.4f,
            spin = 1.2083334f,
            hopVia = new[] { SethBack, SusieBack },
            hopBeat = 0.41379312f
        };
        public static readonly Prop Knife = new Prop     // in the right hand, which Fountain.Burst stabs the ground with
        {
            asset = "KrisKnife",
            material = "VertexColorOutline",
            outline = new Color(0.2f, 0.04f, 0.08f),
            lengthPerHeight = 0.2f,
            pitch = 60f
        };
        /// <summary>
        /// Only props listed here get a mesh and material from Load; the rest are never shown.
        /// </summary>
        private static readonly Prop[] all =
        {
            Sword, Cape, Staff, Hammer, Chair, Flame, Glass, KrisSword, Susie, Ralsei, Aqua, SethBack, SusieBack, AquaHops, Knife,
        };
        /// <summary>
        /// Every prop that hops, scanned by LandedOn to find which companion is being landed on.
        /// </summary>
        private static readonly Prop[] hoppers = { AquaHops };

        /// <summary>
        /// Height frozen by HopOnHeads per dancer, read first by DancerHeight and cleared when that
        /// hopper's pair is removed.
        /// </summary>
        private static readonly Dictionary<BoneMapper, float> steady = new Dictionary<BoneMapper, float>();
        private static readonly Dictionary<(BoneMapper, Prop), Held> held = new Dictionary<(BoneMapper, Prop), Held>();
        /// <summary>
        /// Scratch list for the removal pass in Update, emptied after each use.
        /// </summary>
        private static readonly List<(BoneMapper, Prop)> gone = new List<(BoneMapper, Prop)>();
        private static readonly int outlineId = Shader.PropertyToID("_OutlineWorld");
        private static readonly int flutterId = Shader.PropertyToID("_FlutterAmp");
        private static readonly int outlineColorId = Shader.PropertyToID("_OutlineColor");
        /// <summary>
        /// Vertex buffer reused by every HeadTop scan.
        /// </summary>
        private static readonly List<Vector3> verts = new List<Vector3>();
}
