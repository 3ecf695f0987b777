using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeltaruneEmotes
{
    // Per-visit flicker and squash of a dancer's model, driven by the emote's
    // animation phase, with the model kept on the ground and restored afterwards.
    internal static class Chaos
    {
        public sealed class Timing
        {
            public int visits;
            public float squash, squashAmount;
            public bool fade;
            public int clipFrames;
            public float appear, fadeIn, fadeOut, gone;   // phase within a visit, 0..1
            public float vanishSquish;
            public Afterimages.Style afterimage;
            public float afterimageAt;
        }

        /// <summary>
        /// How opaque the model is at the given animation phase: an eased fade per
        /// visit, or a single dark clip frame per visit when not fading.
        /// </summary>
        public static float Alpha(Timing t, float phase)
        {
            if (t.fade)
            {
                // v is the position within the current visit, from 0 to 1. Alpha rises between
                // appear and fadeIn and falls between fadeOut and gone.
                var v = Mathf.Repeat(phase * t.visits, 1);
                return Mathf.SmoothStep(0, 1, (v - t.appear) / (t.fadeIn - t.appear))
                    * (1 - Mathf.SmoothStep(0, 1, (v - t.fadeOut) / (t.gone - t.fadeOut)));
            }
            if (t.clipFrames <= 0) return 1;
            var f = phase * t.clipFrames;
            // The one dark clip frame is the frame that ends nearest to the visit boundary. For
            // example, with 24 frames, 4 visits and phase 0.49: round(1.96) = 2, so darkEnd =
            // ceil(12) - 1 = 11, and f = 11.76 falls dark.
            var darkEnd = Mathf.Ceil(Mathf.Round(phase * t.visits) * t.clipFrames / t.visits) - 1;
            return f > darkEnd && f < darkEnd + 1 ? 0 : 1;
        }

        public static void Update(List<(BoneMapper m, Timing t)> dancers)
        {
            // Dancers that left the list are restored before they are forgotten.
            foreach (var kv in touched)
                if (!kv.Key || !dancers.Exists(d => d.m == kv.Key)) gone.Add(kv.Key);
            foreach (var m in gone) { Restore(touched[m]); touched.Remove(m); }
            gone.Clear();

            foreach (var (m, t) in dancers)
            {
                var body = m ? m.mapperBody : null;
                var model = body && body.modelLocator && body.modelLocator.modelTransform
                    ? body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
                if (!model || !m.a2) continue;

                // The original scale, position and placement are captured once, before any change,
                // so that Restore can undo them.
                if (!touched.TryGetValue(m, out var tc) || !tc.model)
                    touched[m] = tc = new Touched
                    {
                        model = model, scale = model.transform.localScale,
                        local = model.transform.localPosition, replaced = body.modelLocator.autoUpdateModelTransform,
                    };

                var phase = Mathf.Repeat(m.a2.GetCurrentAnimatorStateInfo(0).normalizedTime, 1);
                var alpha = Alpha(t, phase);
                // Afterimages reads corpseFade to suppress ghosts while the model is hidden.
                model.corpseFade = alpha;
                var v = Mathf.Repeat(phase * t.visits, 1) - t.appear;

                // Inside the squash window the fade style rises and falls as a sine, and the clip
                // style eases from full squash back to none.
                var active = v < 0 || v >= t.squash ? 0f
                    : t.fade ? Mathf.Sin(Mathf.PI * v / t.squash) : 1f - Mathf.SmoothStep(0, 1, v / t.squash);

                var hips = m.a2.GetBoneTransform(HumanBodyBones.Hips);
                var leftFoot = m.a2.GetBoneTransform(HumanBodyBones.LeftFoot);
                var rightFoot = m.a2.GetBoneTransform(HumanBodyBones.RightFoot);
                var tx = model.transform;
                // When the locator places the model itself, its current position is used.
                // Otherwise the saved local position is used, so the lifts never accumulate.
                var placed = tc.replaced || !tx.parent ? tx.position : tx.parent.TransformPoint(tc.local);
                var ratio = tx.localScale.y / Mathf.Max(0.0001f, tc.scale.y);
                // The drop is divided by the current squash ratio to get the unsquashed foot
                // depth. The 0.05 floor avoids dividing by near zero.
                var drop = leftFoot && rightFoot
                    ? (Mathf.Min(leftFoot.position.y, rightFoot.position.y) - tx.position.y) / Mathf.Max(0.05f, ratio)
                    : 0f;
                var squashed = Mathf.Max(t.squashAmount * active, t.vanishSquish * (1 - alpha));

                tx.localScale = Vector3.Scale(tc.scale, new Vector3(1, 1 - squashed, 1));

                // Scaling about the pivot moves the feet; lift the model to keep them up.
                var lift = Vector3.up * Mathf.Clamp(drop * squashed, 0, 2);

                // Where a floor is found under the model, raise it onto the highest
                // ground found under its hips and feet.
                if (hips && Physics.Raycast(placed + Vector3.up * 2, Vector3.down, out var ground, 6, RoR2.LayerIndex.world.mask))
                {
                    float low = float.NegativeInfinity;
                    foreach (var b in new[] { hips, leftFoot, rightFoot })
                    {
                        if (!b) continue;
                        // Each bone is probed from 6 m above the first hit down to 14 m, so ground
                        // up to 6 m higher or 8 m lower is found.
                        var o = new Vector3(b.position.x, ground.point.y + 6, b.position.z);
                        if (Physics.Raycast(o, Vector3.down, out var hit, 14, RoR2.LayerIndex.world.mask))
                            low = Mathf.Max(low, hit.point.y);
                    }
                    if (low > float.NegativeInfinity)
                        lift += Vector3.up * Mathf.Clamp(low - ground.point.y, 0, 4);
                }

                model.transform.position = placed + lift;

                // The visit index, counted across loops, lets marked limit bursts to one per visit.
                var cycle = (int)(m.a2.GetCurrentAnimatorStateInfo(0).normalizedTime * t.visits);

                // One ghost per visit, halfway between where the dancer was seen last
                // visit and where he is seen now.
                if (hips && t.afterimage != null && cycle != tc.marked
                    && Mathf.Repeat(phase * t.visits, 1) >= t.afterimageAt)
                {
                    var seen = Seen(model, hips);
                    // A burst happens only when the dancer moved more than 0.3 m (0.09 squared).
                    // The first visit only records a position.
                    if (tc.previous is Vector3 prev && (prev - seen).sqrMagnitude > 0.09f)
                        Afterimages.Burst(m, (prev - seen) / 2, t.afterimage);
                    tc.previous = seen;
                    tc.marked = cycle;
                }
            }
        }

        // What the dancer looks like: the first visible skinned renderer's bounds
        // centre, with the hips as the fallback.
        private static Vector3 Seen(CharacterModel cm, Transform hips)
        {
            foreach (var info in cm.baseRendererInfos)
                if (info.renderer is SkinnedMeshRenderer smr && smr.enabled && smr.gameObject.activeInHierarchy)
                    return smr.bounds.center;
            return hips.position;
        }

        private static void Restore(Touched t)
        {
            if (!t.model) return;
            t.model.corpseFade = 1;
            var tx = t.model.transform;
            tx.localScale = t.scale;
            if (!t.replaced && tx.parent) tx.localPosition = t.local;
        }

        private static readonly Dictionary<BoneMapper, Touched> touched = new Dictionary<BoneMapper, Touched>();
        private static readonly List<BoneMapper> gone = new List<BoneMapper>();

        private sealed class Touched
        {
            public CharacterModel model;
            public Vector3 scale, local;
            public bool replaced;
            public int marked = -1;
            public Vector3? previous;
        }
    }
}
