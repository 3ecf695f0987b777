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

    // Each dancer whose fountain burst, when, and its renderers with their own materials
    static readonly Dictionary<BoneMapper, (float began, (Renderer r, Material own)[] kept)> dark = new Dictionary<BoneMapper, (float, (Renderer, Material)[])>();
    static readonly List<BoneMapper> gone = new List<BoneMapper>();

    public static void Start(BoneMapper m)
    {
        if (!enabled.Value || !material || !m) return;
        // A second burst restarts the time but keeps the materials saved the first time.
        dark[m] = (Time.time, dark.TryGetValue(m, out var d) ? d.kept : null);
    }

    public static void Update()
    {
        // Over once the column stops being white, or the dancer stopped before then.
        foreach (var kv in dark)
            if (!enabled.Value || !material || !kv.Key || Time.time - kv.Value.began >= Fountain.WhiteFor
                || DeltaruneEmotesPlugin.ClipTime(kv.Key) < Fountain.BurstAt)
                gone.Add(kv.Key);
        foreach (var m in gone)
        {
            if (dark[m].kept != null)
                foreach (var (r, own) in dark[m].kept)
                    if (r) r.sharedMaterial = own;
            dark.Remove(m);
        }
        gone.Clear();

        foreach (var m in new List<BoneMapper>(dark.Keys))
        {
            var (began, kept) = dark[m];
            var model = m.mapperBody && m.mapperBody.modelLocator && m.mapperBody.modelLocator.modelTransform
                ? m.mapperBody.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (!model) continue;
            if (kept == null)
            {
                kept = new (Renderer, Material)[model.baseRendererInfos.Length];
                for (var i = 0; i < kept.Length; i++) kept[i] = (model.baseRendererInfos[i].renderer, model.baseRendererInfos[i].renderer ? model.baseRendererInfos[i].renderer.sharedMaterial : null);
                dark[m] = (began, kept);
            }
            foreach (var (r, _) in kept)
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
