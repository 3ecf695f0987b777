/*
 * Leaves fading copies of a character behind it by baking its visible renderers into pooled ghost
 * objects. Update runs once per frame with the current dancers and their styles. For each active
 * trail it spawns a ghost every style interval. It then ages every ghost, slides it back along the
 * facing held at spawn, and fades it through one shared property block. Burst adds a single ghost
 * on demand. Both do nothing until `material` is set. Spawn takes ghosts from the pool, Release
 * hides them and returns them to it, and trails are dropped once their model is gone, or once
 * their dance has ended and no ghosts remain.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeltaruneEmotes
{
    // After-image trails: the caster's renderers baked into pooled meshes that
    // are left behind and fade out over their lifetime.
    internal static class Afterimages
    {
        /// <summary>
        /// Lengths are in seconds. startBack and driftBack are scaled by the body radius and by
        /// each ghost's drift, and alpha falls as startAlpha times the fade-in ramp times (1 -
        /// age/lifetime) squared.
        /// </summary>
        public sealed class Style
        {
            public float interval, lifetime, startAlpha, fadeIn;
            public float startBack, driftBack;
            public Color rim, fill;
            public float fillAlpha;
            public bool playersOnly;
        }

        /// <summary>
        /// At age 0.1 a Knight ghost has alpha 0.45 * 1 * (1 - 0.1/0.55)^2 ≈ 0.30, and with radius
        /// 0.5 and full drift it sits 0.5 * (0.25 + 3.2 * 0.1) = 0.285 behind its origin.
        /// </summary>
        public static readonly Style Knight = new Style
        {
            interval = 0.06f, lifetime = 0.55f, startAlpha = 0.45f, fadeIn = 0.1f,
            startBack = 0.25f, driftBack = 3.2f,
            rim = Color.white, fill = Color.black, fillAlpha = 0.3f,
        };
        /// <summary>
        /// startBack and driftBack keep their default of zero, so these ghosts stay where they were
        /// spawned.
        /// </summary>
        public static readonly Style Jevil = new Style
        {
            interval = 0.075f, lifetime = 0.3f, startAlpha = 0.35f, fadeIn = 0.04f,
            playersOnly = true,
            rim = new Color(0.78f, 0.68f, 1f), fill = new Color(0.3f, 0.2f, 0.55f), fillAlpha = 0.55f,
        };
        /// <summary>
        /// An interval of zero means Update never spawns with this style, so its ghosts come only
        /// from Burst.
        /// </summary>
        public static readonly Style JevilBetween = new Style
        {
            interval = 0, lifetime = 0.4f, startAlpha = 0.45f, fadeIn = 0.03f,
            rim = new Color(0.78f, 0.68f, 1f), fill = new Color(0.3f, 0.2f, 0.55f), fillAlpha = 0.55f,
        };

        /// <summary>
        /// Holds one trail per dancer for as long as it still has something to spawn or fade.
        /// </summary>
        private static readonly Dictionary<BoneMapper, Trail> trails = new Dictionary<BoneMapper, Trail>();
        /// <summary>
        /// Released ghosts keep their parts and baked meshes for reuse, and entries whose root was
        /// destroyed are skipped when popped.
        /// </summary>
        private static readonly Stack<Ghost> pool = new Stack<Ghost>();
        /// <summary>
        /// Collects keys for removal, because the dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<BoneMapper> gone = new List<BoneMapper>();
        private static readonly int alphaId = Shader.PropertyToID("_Alpha");
        private static readonly int rimId = Shader.PropertyToID("_RimColor");
        private static readonly int fillId = Shader.PropertyToID("_FillColor");
        private static readonly int fillAlphaId = Shader.PropertyToID("_FillAlpha");

        public static Material material;
        /// <summary>
        /// Created lazily and refilled for each ghost before being applied to its renderers.
        /// </summary>
        private static MaterialPropertyBlock block;

        // A single ghost of the current pose, slid by `offset` and drawn with `style`.
        public static void Burst(BoneMapper m, Vector3 offset, Style style)
        {
            var body = m ? m.mapperBody : null;
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!material || !model) return;
            // A trail created here is not active, so it never spawns on its own and is removed
            // once this ghost expires, unless Update marks it active.
            if (!trails.TryGetValue(m, out var t)) trails[m] = t = new Trail { body = body, style = style };

            // The facing is flattened to the horizontal, and falls back to world forward when it
            // points nearly straight up or down.
            var fwd = body.characterDirection ? body.characterDirection.forward : model.forward;
            fwd.y = 0;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            var anchor = Quaternion.LookRotation(fwd.normalized, Vector3.up);
            // The parts are posed relative to the unshifted model, and only the root is then moved
            // to origin.
            var ghost = Spawn(model, Props.RendererFor(m), model.position, anchor);
            if (ghost == null) return;
            ghost.origin = model.position + offset;
            ghost.anchor = anchor;
            // With zero drift the ghost ignores startBack and driftBack and stays at model
            // position plus offset.
            ghost.drift = 0;
            // The ghost keeps this style even if Update later gives the trail another one.
            ghost.style = style;
            t.ghosts.Add(ghost);
        }

        // The dancers in the frame, with the style this frame wants.
        public static void Update(List<(BoneMapper m, Style style)> dancing, float dt)
        {
            if (!material) return;
            if (block == null) block = new MaterialPropertyBlock();

            // Trails missing from this frame's list stop spawning but keep fading their ghosts.
            foreach (var t in trails.Values) t.active = false;
            foreach (var (m, style) in dancing)
            {
                if (!m || !m.mapperBody) continue;
                // A new trail starts with untilNext at zero, so its first ghost appears this
                // frame.
                if (!trails.TryGetValue(m, out var t)) trails[m] = t = new Trail { body = m.mapperBody };
                t.style = style;
                t.active = true;
            }

            // A trail whose dance ended still plays its ghosts to the end of their
            // lifetime; only its spawning stops.
            foreach (var kv in trails)
            {
                var m = kv.Value;
                var body = m.body;
                var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
                // The model is gone, so every ghost goes back to the pool and the trail is
                // dropped.
                if (!model) { Clear(m); gone.Add(kv.Key); continue; }

                var fwd = body.characterDirection ? body.characterDirection.forward : model.forward;
                fwd.y = 0;
                if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
                var anchor = Quaternion.LookRotation(fwd.normalized, Vector3.up);
                var pos = model.position;
                var r = Mathf.Max(0.5f, body.radius);

                // Exponential smoothing toward the measured speed: at 60 fps the weight is 1 -
                // e^(-1/6) ≈ 0.15. The first frame has no previous position, so speed stays zero.
                if (m.last is Vector3 prev && dt > 0) m.speed = Mathf.Lerp(m.speed,
                    Vector3.Distance(pos, prev) / dt, 1 - Mathf.Exp(-dt * 10));
                m.last = pos;

                var style = m.style;
                var cm = model.GetComponent<CharacterModel>();
                // A model whose corpseFade is 0.6 or lower leaves no ghosts, while a missing
                // CharacterModel does not block spawning.
                var clear = !cm || cm.corpseFade > 0.6f;
                // The countdown runs only while the trail is active with a positive interval, and
                // it keeps running while the model is faded. An overdue ghost therefore appears on
                // the first frame the model is clear again, and at most one ghost spawns per
                // frame.
                if (m.active && style.interval > 0 && (m.untilNext -= dt) <= 0 && clear)
                {
                    m.untilNext = style.interval;
                    var ghost = Spawn(model, Props.RendererFor(kv.Key), pos, anchor);
                    if (ghost != null)
                    {
                        ghost.origin = pos;
                        ghost.anchor = anchor;
                        // A smoothed speed of 0 gives drift 1, a speed of 3 gives 0.5, and 6 or
                        // more gives 0, so a fast-moving dancer's ghosts stay put.
                        ghost.drift = 1 - Mathf.Clamp01(m.speed / NoDriftSpeed);
                        ghost.style = style;
                        m.ghosts.Add(ghost);
                    }
                }

                // The loop walks backwards so that RemoveAt does not skip the next ghost.
                for (var i = m.ghosts.Count - 1; i >= 0; i--)
                {
                    var g = m.ghosts[i];
                    var s = g.style ?? style;
                    g.age += dt;
                    if (g.age >= s.lifetime) { Release(g); m.ghosts.RemoveAt(i); continue; }

                    var life = g.age / s.lifetime;
                    // Behind along the facing held at spawn.
                    var back = new Vector3(0, 0, -s.startBack - s.driftBack * g.age) * (r * g.drift);
                    // Rotating the local back vector by anchor turns it into world space along the
                    // facing held at spawn.
                    g.root.transform.SetPositionAndRotation(g.origin + g.anchor * back, g.anchor);

                    block.SetFloat(alphaId, s.startAlpha * Mathf.Clamp01(g.age / s.fadeIn) * (1 - life) * (1 - life));
                    block.SetColor(rimId, s.rim);
                    block.SetColor(fillId, s.fill);
                    block.SetFloat(fillAlphaId, s.fillAlpha);
                    foreach (var p in g.parts) p.renderer.SetPropertyBlock(block);
                }

                // A trail whose dance ended is dropped only after its last ghost has expired.
                if (!m.active && m.ghosts.Count == 0) gone.Add(kv.Key);
            }

            foreach (var k in gone) trails.Remove(k);
            gone.Clear();
        }

        // At or above this speed a ghost does not drift back.
        private const float NoDriftSpeed = 6;

        /// <summary>
        /// untilNext counts down to the next spawn, speed is the smoothed movement in metres per
        /// second, and last is null until the first Update sees the model.
        /// </summary>
        private sealed class Trail
        {
            public CharacterBody body;
            public Style style;
            public float untilNext, speed;
            public Vector3? last;
            public bool active;
            public readonly List<Ghost> ghosts = new List<Ghost>();
        }

        private sealed class Ghost
        {
            public GameObject root;
            /// <summary>
            /// drift ranges from 0 to 1 and multiplies the backward offset, and age is reset to
            /// zero on each spawn.
            /// </summary>
            public float age, drift;
            public Vector3 origin;
            public Quaternion anchor;
            public Style style;                       // per-ghost override; null = the trail's own
            public readonly List<Part> parts = new List<Part>();
        }

        // One baked mesh in its own pooled object, parented to the ghost's root.
        private sealed class Part
        {
            public Transform transform;
            public MeshFilter filter;
            public MeshRenderer renderer;
            public Mesh baked;                        // skinned renderers only; statics share theirs
        }

        /// <summary>
        /// Returns every ghost to the pool without destroying anything.
        /// </summary>
        private static void Clear(Trail t)
        {
            foreach (var g in t.ghosts) Release(g);
            t.ghosts.Clear();
        }

        // Every renderer of the caster's model, plus the held prop's renderer if any.
        private static IEnumerable<Renderer> Renderers(CharacterModel cm, Renderer extra)
        {
            foreach (var info in cm.baseRendererInfos) yield return info.renderer;
            if (extra) yield return extra;
        }

        /// <summary>
        /// Creates missing parts up to index i. Parts are never removed, and Spawn hides the unused
        /// ones.
        /// </summary>
        private static Part PartAt(Ghost g, int i)
        {
            while (g.parts.Count <= i)
            {
                var go = new GameObject("part");
                // Keeping worldPositionStays false leaves the local transform at identity, so
                // Spawn's local pose values apply directly.
                go.transform.SetParent(g.root.transform, /*worldPositionStays*/ false);
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = material;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.lightProbeUsage = LightProbeUsage.Off;
                r.reflectionProbeUsage = ReflectionProbeUsage.Off;
                g.parts.Add(new Part { transform = go.transform, filter = go.AddComponent<MeshFilter>(), renderer = r });
            }
            return g.parts[i];
        }

        private static Ghost Spawn(Transform model, Renderer prop, Vector3 origin, Quaternion anchor)
        {
            var cm = model.GetComponent<CharacterModel>();
            if (!cm) return null;
            Ghost g = null;
            while (pool.Count > 0 && (g == null || !g.root)) g = pool.Pop();
            if (g == null || !g.root)
            {
                g = new Ghost { root = new GameObject("KnightAfterimage") };
                // Pooled roots survive scene loads.
                Object.DontDestroyOnLoad(g.root);
            }
            g.age = 0;
            g.root.SetActive(true);
            g.root.transform.SetPositionAndRotation(origin, anchor);

            // Each renderer's pose is recreated relative to the ghost's root.
            var inv = Matrix4x4.TRS(origin, anchor, Vector3.one).inverse;
            var i = 0;
            foreach (var r in Renderers(cm, prop))
            {
                if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                Mesh mesh;
                var scale = Vector3.one;
                if (r is SkinnedMeshRenderer smr)
                {
                    if (!smr.sharedMesh) continue;
                    // A part keeps its own baked mesh and rebakes into it.
                    var p = PartAt(g, i);
                    if (!p.baked) { p.baked = new Mesh(); p.baked.name = "KnightAfterimage"; }
                    // Baking without the renderer's transform scale keeps the skinned part at unit
                    // scale.
                    smr.BakeMesh(p.baked, false);
                    mesh = p.baked;
                }
                else if (r is MeshRenderer && r.TryGetComponent<MeshFilter>(out var f) && f.sharedMesh)
                {
                    mesh = f.sharedMesh;
                    // Static meshes take their world scale explicitly, because only position and
                    // rotation are read from the matrix.
                    scale = r.transform.lossyScale;
                }
                else continue;

                var part = PartAt(g, i++);
                part.filter.sharedMesh = mesh;
                part.transform.gameObject.layer = r.gameObject.layer;
                // The renderer's world matrix is expressed in the ghost root's space.
                var m = inv * r.transform.localToWorldMatrix;
                part.transform.localPosition = m.GetColumn(3);
                // The rotation is rebuilt from the forward and up columns, and LookRotation
                // normalises them, so scale in the matrix does not distort it.
                part.transform.localRotation = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
                part.transform.localScale = scale;
                part.transform.gameObject.SetActive(true);
            }
            // Hides parts left over from an earlier spawn that had more renderers.
            for (var n = i; n < g.parts.Count; n++) g.parts[n].transform.gameObject.SetActive(false);
            // Nothing was drawable, so the ghost goes straight back to the pool, and callers skip
            // a null result.
            if (i == 0)
            {
                Release(g);
                return null;
            }
            return g;
        }

        private static void Release(Ghost g)
        {
            // A ghost whose root was destroyed is not pooled again.
            if (!g.root) return;
            g.root.SetActive(false);
            pool.Push(g);
        }
    }
}
