using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeltaruneEmotes;

/// <summary>
/// The Dark Fountain burst: a 3000 m column of light from where the dancer's hand comes down,
/// its width scaled to the teleporter platform.
/// </summary>
internal static class Fountain
{
    /// <summary>The clip time of the burst's first frame; cosmetics and sound share it.</summary>
    public const float BurstAt = 1.7f;

    // Moving is ignored this early in the clip.
    const float Grace = 0.1f;
    /// <summary>
    /// The column stays white until WhiteFor (3.2 s) and is fully faded by WhiteFor plus FadeIn
    /// (4.8 s).
    /// </summary>
    const float Height = 3000f;
    const float BowlPerRadius = 1.5f;  // bowl height over radius
    const float Rise = 1.2f;           // climb rate
    internal const float WhiteFor = 3.2f;
    const float FadeIn = 1.6f;
    const float Widen = 3f;
    const float FallbackRadius = 4.5f;
    const float BubblesPerSecond = 30f;
    const int SIDES = 48;

    public static ConfigEntry<bool> enabled;

    static Material column;
    static Material glow;
    static Material bubble;
    static GameObject current;
    static float? platformRadius;

    public static Track sound;              // null if the track didn't ship
    static BoneMapper soundFrom;            // the dancer that threw, so someone else's stop doesn't kill the sound
    static bool soundBurst;                 // has soundAt been pinned to that dancer's burst
    static float soundBegan;                // when the sound started
    static float soundUntil;
    static float soundRadius;
    static Vector3 soundAt;

    /// <summary>
    /// Each dancer's clip time on the previous update, used to catch the one frame that crosses
    /// BurstAt.
    /// </summary>
    static readonly Dictionary<BoneMapper, float> lastTime = new Dictionary<BoneMapper, float>();

    public static void Load(AssetBundle bundle)
    {
        column = bundle.LoadAsset<Material>("DarkFountain");
        glow = bundle.LoadAsset<Material>("DarkFountainGlow");
        bubble = bundle.LoadAsset<Material>("DarkFountainBubble");
        if (!column || !glow || !bubble)
        {
            DeltaruneEmotesPlugin.Log.LogError("The bundle has no DarkFountain materials; Dark Fountain won't make fountains.");
        }
    }

    /// <summary>
    /// Starts the sound for a player's dancer; until the burst the zone follows that dancer.
    /// </summary>
    public static void Begin(BoneMapper m)
    {
        if (sound == null || !m || !m.mapperBody || !m.mapperBody.isPlayerControlled)
        {
            return;
        }
        soundFrom = m;
        soundBurst = false;
        soundRadius = 0f;
        soundBegan = Time.time;
        // Track length in seconds at 44.1 kHz. For example, 441000 frames give 10 s from now.
        soundUntil = Time.time + sound.frames / 44100f;
        MusicPlayer.Sound.Restart++;
    }

    /// <summary>
    /// Where the sound is and how far it reaches; false once it has ended.
    /// </summary>
    public static bool Heard(out Vector3 at, out float radius)
    {
        radius = soundRadius;
        // Radius stays 0 until the burst. Before it, the zone follows the dancer's core, or its
        // transform when it has no body.
        at = soundBurst || !soundFrom ? soundAt
            : soundFrom.mapperBody ? soundFrom.mapperBody.corePosition
            : soundFrom.transform.position;
        return sound != null && Time.time < soundUntil;
    }

    public static void Update(List<BoneMapper> making)
    {
        CharacterBody local = LocalUserManager.GetFirstLocalUser()?.cachedBody;
        foreach (BoneMapper m in making)
        {
            float t = DeltaruneEmotesPlugin.ClipTime(m);
            // The local player moving or jumping ends the dance; before the burst that also ends the sound.
            if (m.mapperBody == local && local.inputBank && t > Grace &&
                (local.inputBank.moveVector.sqrMagnitude > 0.04f || local.inputBank.jump.down))
            {
                // A move vector longer than 0.2 (0.04 squared) or a held jump counts. Only the
                // sound's own dancer, and only before BurstAt, cuts the sound; after the burst it
                // plays out.
                if (t < BurstAt && m == soundFrom)
                {
                    soundUntil = 0f;
                }
                EmotesAPI.CustomEmotesAPI.PlayAnimation("none", -2);
                // Forgetting the time means a restarted dance is seen fresh and can't burst on its
                // first frame.
                lastTime.Remove(m);
                continue;
            }
            // Infinity, not -1: a dancer seen for the first time never bursts.
            float was = lastTime.TryGetValue(m, out float prev) ? prev : float.PositiveInfinity;
            lastTime[m] = t;
            // Fires only on the frame that crosses BurstAt. A clip that loops back below it bursts
            // again on the next crossing.
            if (was < BurstAt && t >= BurstAt)
            {
                Burst(m, t);
            }
        }
        // The dancer that threw stopped before the burst; the sound goes with it.
        if (soundUntil > 0f && !soundBurst && Time.time - soundBegan > 0.5f &&
            (!soundFrom || !making.Contains(soundFrom)))
        {
            // Within 0.5 s of Begin, a dancer missing from making doesn't cut the sound yet.
            soundUntil = 0f;
        }
        // Only scanned when some kept dancer is gone from making. The keys are copied because the
        // dictionary can't change while it is enumerated.
        if (lastTime.Count > making.Count)
        {
            foreach (BoneMapper m in new List<BoneMapper>(lastTime.Keys))
            {
                if (!making.Contains(m))
                {
                    lastTime.Remove(m);
                }
            }
        }
    }

    static void Burst(BoneMapper m, float t)
    {
        CharacterBody body = m.mapperBody;
        // Only the sound's dancer's first burst places the sound zone; later bursts just replace
        // the column.
        bool pin = m == soundFrom && !soundBurst;
        Vector3 at = body ? body.footPosition : m.transform.position;
        // The zone and the column are three times the platform's brim.
        float radius = PlatformRadius() * 3f;

        // Where the hand is, dropped to the floor.
        Transform heel = m.a2 ? m.a2.GetBoneTransform(HumanBodyBones.RightHand) : null;
        if (heel)
        {
            at = heel.position;
        }
        Vector3 from = at + Vector3.up * 0.5f;
        // Casts from 0.5 m above the hand for 6 m, so a floor up to 5.5 m below it is found.
        // Triggers are ignored.
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            at = hit.point;
        }
        else if (body)
        {
            // With no floor hit, the hand's x and z are kept at the feet's height.
            at = new Vector3(at.x, body.footPosition.y, at.z);
        }

        if (pin)
        {
            // t is just past BurstAt on this frame. For example, a 10 s track at t = 1.72 leaves
            // 8.28 s of sound.
            soundBurst = true;
            soundAt = at;
            soundRadius = radius;
            // Until the sound would end, counted from where the clip is.
            soundUntil = Time.time + Mathf.Max(0f, sound.frames / 44100f - t);
        }
        Silhouette.Start(m);

        // Without the materials, or with the effect turned off, no column is made.
        if (!column || !glow || !bubble || !enabled.Value)
        {
            return;
        }
        // Only one column exists at a time. Its Spout frees that column's materials and mesh when
        // it is destroyed.
        if (current)
        {
            Object.Destroy(current);
        }
        current = Make(at, radius);
    }

    static GameObject Make(Vector3 at, float radius)
    {
        GameObject root = new GameObject("DarkFountain");
        root.transform.position = at;

        MeshFilter mf = root.AddComponent<MeshFilter>();
        // Each fountain gets its own mesh, freed in Spout.OnDestroy.
        mf.sharedMesh = ColumnMesh(radius);
        MeshRenderer mr = root.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.sharedMaterial = new Material(column);  // per-instance, so Destroy frees it without touching the asset
        mr.sharedMaterial.SetFloat("_Radius", radius);
        mr.sharedMaterial.SetFloat("_Bowl", radius * BowlPerRadius);

        GameObject glowPatch = GameObject.CreatePrimitive(PrimitiveType.Quad);
        Object.Destroy(glowPatch.GetComponent<Collider>());
        glowPatch.name = "Glow";
        glowPatch.transform.SetParent(root.transform, false);
        // Lifted 5 cm so the glow doesn't z-fight with the ground.
        glowPatch.transform.localPosition = Vector3.up * 0.05f;
        glowPatch.transform.localScale = new Vector3(radius * FallbackRadius, radius * 2.2f, 1f);
        MeshRenderer glowRenderer = glowPatch.GetComponent<MeshRenderer>();
        glowRenderer.sharedMaterial = new Material(glow);
        glowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        glowRenderer.receiveShadows = false;

        Spout spout = root.AddComponent<Spout>();
        // Spout gets the instance materials so it can animate and destroy them. The bubble
        // material is the shared asset and is never freed here.
        spout.column = mr.sharedMaterial;
        spout.glow = glowRenderer.sharedMaterial;
        spout.floor = glowPatch.transform;
        spout.born = Time.time;
        return root;
    }

    /// <summary>
    /// Rings dense where the bowl curves, ever sparser up to the top.
    /// </summary>
    static Mesh ColumnMesh(float radius)
    {
        float bowl = radius * BowlPerRadius;
        List<float> rings = new List<float>();
        // Quadratic spacing up the bowl.
        for (int i = 0; i <= 24; i++)
        {
            // i²/576 runs from 0 to 1 over i = 0..24, so rings bunch near the bottom. For example,
            // i = 12 sits at a quarter of the bowl.
            rings.Add(bowl * i * i / 576f);
        }
        foreach (float m in new float[] { 2f, 4f, 8f, 20f, 60f, 200f, 800f })
        {
            // Above the bowl, steps grow from 0.4 to 160 radii. With radius 13.5 (bowl 20.25), the
            // last one sits at 2180.25 m.
            rings.Add(bowl + m * radius / 5f);
        }
        rings.Add(Height);

        List<Vector3> v = new List<Vector3>();
        List<int> tris = new List<int>();
        foreach (float r in rings)
        {
            // Quarter ellipse: width is 0 at the ground and the full radius from r = bowl up. At
            // half the bowl, t = 0.5 gives 0.87 × radius.
            float t = 1f - Mathf.Clamp01(r / bowl);
            float silhouette = radius * Mathf.Sqrt(1f - t * t);
            // SIDES + 1 vertices per ring: the last repeats the first at 2π, so the seam closes
            // without wrapping indices.
            for (int s = 0; s <= SIDES; s++)
            {
                float a = Mathf.PI * 2f * s / SIDES;
                v.Add(new Vector3(Mathf.Cos(a) * silhouette, r, Mathf.Sin(a) * silhouette));
            }
        }
        for (int ring = 0; ring < rings.Count - 1; ring++)
        {
            for (int s = 0; s < SIDES; s++)
            {
                // a and a + 1 are neighbours on this ring, and b and b + 1 are the same sides one
                // ring up; each quad is two triangles.
                int a = ring * (SIDES + 1) + s;
                int b = a + SIDES + 1;
                tris.Add(a); tris.Add(b); tris.Add(a + 1);
                tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
            }
        }
        Mesh mesh = new Mesh();
        mesh.name = "DarkFountain";
        mesh.SetVertices(v);
        mesh.SetTriangles(tris, 0);
        // Bounds are set by hand: twice the column's diameter wide, the full Height tall, centred
        // halfway up.
        mesh.bounds = new Bounds(Vector3.up * Height * 0.5f, new Vector3(radius * 4f, Height, radius * 4f));
        return mesh;
    }

    /// <summary>
    /// Brim of the teleporter platform the fountain drops onto.
    /// </summary>
    static float PlatformRadius()
    {
        // Cached only once measured. With no teleporter the fallback isn't stored, so a later
        // burst measures again.
        if (platformRadius is float radius)
        {
            return radius;
        }
        TeleporterInteraction tp = TeleporterInteraction.instance;
        if (!tp)
        {
            return FallbackRadius;
        }
        float widest = 0f;
        foreach (MeshRenderer r in tp.GetComponentsInChildren<MeshRenderer>())
        {
            if (r.enabled && r.gameObject.activeInHierarchy)
            {
                Vector3 s = r.bounds.size;
                // Half the wider horizontal extent of each renderer's world bounds.
                float flat = Mathf.Max(s.x, s.z) / 2f;
                // Only flat pieces count; taller parts aren't the floor.
                if (s.y < flat && flat > widest)
                {
                    widest = flat;
                }
            }
        }
        // Accepts 2 to 12 m and otherwise falls back to 4.5 m. The zone is three times this: 6 to
        // 36 m, or 13.5 m with the fallback.
        platformRadius = widest >= 2f && widest <= 12f ? widest : FallbackRadius;
        DeltaruneEmotesPlugin.Log.LogInfo(
            $"Dark Fountain: teleporter platform radius {widest:0.00} m -> fountain radius {platformRadius:0.00} m");
        return platformRadius.Value;
    }

    /// <summary>
    /// Animates the column, its glow and its bubbles; frees its materials and mesh with the fountain.
    /// </summary>
    sealed class Spout : MonoBehaviour
    {
        public Material column;
        public Material glow;
        public Transform floor;
        public float born;
        readonly List<Bubble> bubbles = new List<Bubble>();
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        float owed;  // fractional bubbles carried to the next frame

        static readonly int fadeId = Shader.PropertyToID("_Fade");

        sealed class Bubble
        {
            public Transform tr;
            public MeshRenderer r;
            public Vector3 vel;
            public float born, life, size, phase;
        }

        void LateUpdate()
        {
            float age = Time.time - born;
            // White for WhiteFor, then eases down rather than cutting off.
            float whiteness = 1f - Mathf.SmoothStep(0f, 1f, (age - WhiteFor) / FadeIn);
            // The top rises slowly at first, then fast.
            float climb = Mathf.Clamp01(age / Rise);
            column.SetFloat("_Clock", age);
            column.SetFloat("_White", whiteness);
            // Cubic climb: at 0.6 s the top is at 375 m, and at Rise (1.2 s) it reaches Height.
            // The extra 2 m keeps the top above the ground at the start.
            column.SetFloat("_Top", Height * climb * climb * climb + 2f);

            glow.SetFloat("_Clock", age);
            glow.SetFloat("_White", whiteness);
            // 2.2 while white and 0.55 after, ramped in over the first 0.12 s.
            glow.SetFloat("_Glow", Mathf.Lerp(0.55f, 2.2f, whiteness) * Mathf.Clamp01(age / 0.12f));

            // The glow quad lies flat, turned to the camera.
            Camera cam = Camera.main;
            if (cam)
            {
                Vector3 flat = cam.transform.right;
                flat.y = 0f;
                // Skipped when the camera's right is nearly vertical, since that gives no heading.
                if (flat.sqrMagnitude > 1e-4f)
                {
                    // Forward points down, so the quad's visible side faces up, and its x side
                    // lies along the camera's right.
                    floor.rotation = Quaternion.LookRotation(Vector3.down, Vector3.Cross(Vector3.down, flat.normalized));
                }
            }
            Bubbles(age, cam);
        }

        void Bubbles(float age, Camera cam)
        {
            // No new bubbles once the white has faded.
            if (age < 4.8f)
            {
                // Fractional spawns carry over. At 60 fps each frame owes 0.5, which gives one
                // bubble every other frame. The 4.8 s cutoff is WhiteFor plus FadeIn.
                owed += BubblesPerSecond * Time.deltaTime;
                while (owed >= 1f)
                {
                    Spawn();
                    owed -= 1f;
                }
            }
            float dt = Time.deltaTime;
            Vector3 right = cam ? cam.transform.right : Vector3.right;
            // Walks backward so RemoveAt doesn't skip a bubble. A bubble whose object is already
            // gone is dropped as well.
            for (int i = bubbles.Count - 1; i >= 0; i--)
            {
                Bubble b = bubbles[i];
                float a = Time.time - b.born;
                float u = a / b.life;
                if (u >= 1f || !b.tr)
                {
                    if (b.tr)
                    {
                        Destroy(b.tr.gameObject);
                    }
                    bubbles.RemoveAt(i);
                    continue;
                }
                // Drag slows the throw while a steady lift carries it up.
                b.vel *= Mathf.Exp(-0.9f * dt);
                // The drag keeps about 41% of the speed per second, while the lift adds Rise m/s
                // every second.
                b.vel += Vector3.up * Rise * dt;
                // Sideways sway along the camera's right, at most 0.4 m/s.
                b.tr.position += b.vel * dt + right * (Mathf.Sin(a * 5f + b.phase) * 0.4f * dt);
                if (cam)
                {
                    b.tr.rotation = cam.transform.rotation;
                }
                // Grows from 60% to full size over the first third of its life.
                b.tr.localScale = Vector3.one * (b.size * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(u * 3f)));
                // Fades in over 0.08 s, then out from 45% of its life to its end.
                block.SetFloat(fadeId, Mathf.Clamp01(a / 0.08f) * (1f - Mathf.SmoothStep(0f, 1f, (u - 0.45f) / 0.55f)));
                // SetPropertyBlock copies the values, so one block serves every bubble.
                b.r.SetPropertyBlock(block);
            }
        }

        void Spawn()
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            DestroyImmediate(go.GetComponent<Collider>());
            go.name = "Bubble";
            go.transform.SetParent(transform, false);
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = bubble;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            float ang = Random.value * Mathf.PI * 2f;
            Vector3 outward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            // Starts 0.2 m up within 0.4 m of the centre, thrown outward at 2.5 to 6 m/s and up at
            // 1.5 to 4 m/s.
            go.transform.position = transform.position + Vector3.up * 0.2f + outward * Random.Range(0f, 0.4f);
            bubbles.Add(new Bubble
            {
                tr = go.transform,
                r = r,
                born = Time.time,
                life = Random.Range(1.4f, 2.4f),
                size = Random.Range(0.25f, 0.7f),
                phase = Random.value * 6.3f,
                vel = outward * Random.Range(2.5f, 6f) + Vector3.up * Random.Range(1.5f, 4f)
            });
        }

        void OnDestroy()
        {
            // Frees the per-fountain material copies and mesh. The bubbles are children and go
            // with the object.
            Destroy(column);
            Destroy(glow);
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf)
            {
                Destroy(mf.sharedMesh);
            }
        }
    }
}
