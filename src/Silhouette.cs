using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace DeltaruneEmotes;

/// <summary>
/// Turns a Dark Fountain dancer black with a white outline while their fountain bursts, leaving
/// afterimages, then gives the model its own materials back.
/// </summary>
internal static class Silhouette
{
    public static ConfigEntry<bool> enabled;
    public static Material material;

    // A white rim round a black fill, slid back like the Knight's.
    static readonly Afterimages.Style style = new Afterimages.Style
    {
        interval = 0.06f, lifetime = 0.55f, startAlpha = 0.45f, fadeIn = 0.1f,
        startBack = 0.25f, driftBack = 3.2f,
        rim = Color.white, fill = Color.black, fillAlpha = 1f,
    };

    sealed class Dark
    {
        public float began;
        public (Renderer r, Material own)[] kept;   // the model's renderers and their own materials
    }

    static readonly Dictionary<BoneMapper, Dark> dark = new Dictionary<BoneMapper, Dark>();
    static readonly List<BoneMapper> gone = new List<BoneMapper>();

    public static void Start(BoneMapper m)
    {
        if (!enabled.Value || !material || !m) return;
        // A second burst restarts the time but keeps the materials saved the first time.
        if (!dark.TryGetValue(m, out Dark d)) dark[m] = d = new Dark();
        d.began = Time.time;
    }

    public static void Update()
    {
        // Over once the column stops being white, or when the dancer stopped before then.
        foreach (var (m, d) in dark)
            if (!enabled.Value || !material || !m || Time.time - d.began >= Fountain.WhiteFor
                || DeltaruneEmotesPlugin.ClipTime(m) < Fountain.BurstAt)
                gone.Add(m);
        foreach (var m in gone)
        {
            if (dark[m].kept != null)
                foreach (var (r, own) in dark[m].kept)
                    if (r) r.sharedMaterial = own;
            dark.Remove(m);
        }
        gone.Clear();

        foreach (var (m, d) in dark)
        {
            var model = m.mapperBody && m.mapperBody.modelLocator && m.mapperBody.modelLocator.modelTransform
                ? m.mapperBody.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (!model) continue;
            d.kept ??= System.Array.ConvertAll(model.baseRendererInfos, i => (i.renderer, i.renderer ? i.renderer.sharedMaterial : null));
            foreach (var (r, _) in d.kept)
                if (r) r.sharedMaterial = material;
        }
    }

    /// <summary>
    /// Adds each silhouetted dancer to the afterimages drawn this frame.
    /// </summary>
    public static void Trailing(List<(BoneMapper m, Afterimages.Style style)> trailing)
    {
        foreach (var m in dark.Keys)
            if (m) trailing.Add((m, style));
    }
}
