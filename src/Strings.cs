using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeltaruneEmotes;

// Neo's strings: thin green tubes running from the dancer's hands and feet straight up.
internal static class Strings
{
    private static readonly Color Green = new Color(0.25f, 0.85f, 0.22f);
    private static readonly Color Edge = new Color(0.02f, 0.2f, 0.04f);
    // Hands, then feet.
    private static readonly HumanBodyBones[] limbs =
        {
            HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot
        };

    private static readonly int outlineId = Shader.PropertyToID("_OutlineWorld");
    private static readonly int outlineColorId = Shader.PropertyToID("_OutlineColor");
    /// <summary>
    /// Keyed by dancer; each value holds one transform per entry in limbs, in the same order, so
    /// index lines up with the bone.
    /// </summary>
    private static readonly Dictionary<BoneMapper, Transform[]> strung = new Dictionary<BoneMapper, Transform[]>();
    /// <summary>
    /// Scratch list, because removing from strung while enumerating its keys would throw; cleared
    /// after every pass.
    /// </summary>
    private static readonly List<BoneMapper> gone = new List<BoneMapper>();
    public static Material material;
    private static Mesh mesh;
    private static MaterialPropertyBlock block;

    public static void Update(List<BoneMapper> dancers)
    {
        // Anyone who has stopped dancing loses their strings.
        foreach (var mapper in strung.Keys)
            if (!mapper || !dancers.Contains(mapper))
                gone.Add(mapper);
        foreach (var mapper in gone)
        {
            foreach (var string_ in strung[mapper])
                if (string_)
                    UnityEngine.Object.Destroy(string_.gameObject);
            strung.Remove(mapper);
        }
        gone.Clear();
        // Stale strings are still cleaned up before this check, so losing the material never
        // leaves orphans behind.
        if (!material) return;
        foreach (var mapper in dancers)
        {
            var animator = mapper ? mapper.a2 : null;
            var body = mapper ? mapper.mapperBody : null;
            if (!animator || !animator.isHuman || !body) continue;
            // A destroyed first object means the set was torn down elsewhere, so the whole set is
            // rebuilt rather than patched.
            if (!strung.TryGetValue(mapper, out var transforms) || transforms[0] == null)
                strung[mapper] = transforms = Create();

            var height = Props.DancerHeight(mapper);

            // One material, with this dancer's size stamped into a property block along with the
            // dark edge outline.
            block.SetFloat(outlineId, 0.0025f * height);
            block.SetColor(outlineColorId, Edge);

            var layer = body.modelLocator && body.modelLocator.modelTransform
                ? body.modelLocator.modelTransform.gameObject.layer
                : 0;
            for (var index = 0; index < limbs.Length; index++)
            {
                // Prefer the model's own bone, falling back to the animator's.
                var from = Joints.ModelBone(mapper, limbs[index]);
                if (!from) from = animator.GetBoneTransform(limbs[index]);
                var string_ = transforms[index];
                // A missing bone hides just that string, while the other limbs keep theirs.
                string_.gameObject.SetActive(from);
                if (!from) continue;
                // At height 2 the radius is 0.007 m against a fixed 14 m length.
                var width = RadiusPerHeight * height;
                // The prism's axis is local Z, so point Z along world +Y.
                string_.SetPositionAndRotation(from.position, Quaternion.LookRotation(Vector3.up, Vector3.forward));
                // The prism starts at the limb and runs Length meters straight up.
                string_.localScale = new Vector3(width, width, Length);
                string_.gameObject.layer = layer;
                string_.GetComponent<MeshRenderer>().SetPropertyBlock(block);
            }
        }
    }

    private static Transform[] Create()
    {
        // Mesh and block are built lazily on first use and then shared by every string of every
        // dancer.
        if (!mesh) mesh = Prism(6);
        block ??= new MaterialPropertyBlock();
        var transforms = new Transform[limbs.Length];
        for (var index = 0; index < transforms.Length; index++)
        {
            var game = new GameObject("NeoString");
            game.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = game.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Shadows and probes are off because a flat vertex-colored line needs no lighting
            // data.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            transforms[index] = game.transform;
        }
        return transforms;
    }

    // Length of each string in meters; its radius scales with the dancer's height.
    private const float Length = 14;
    private const float RadiusPerHeight = 0.0035f;

    // A unit prism (radius 1, Z from 0 to 1) with a flat green vertex color.
    private static Mesh Prism(int sides)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var triangles = new List<int>();
        for (var index = 0; index < sides; index++)
        {
            var angle = 2 * Mathf.PI * index / sides;
            var ring = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0);
            vertices.Add(ring);                   // back ring (at the limb)
            vertices.Add(ring + Vector3.forward); // front ring (up top)
            normals.Add(ring);
            normals.Add(ring);
        }
        for (var index = 0; index < sides; index++)
        {
            var back = index * 2;
            // The modulo wraps the last side back to ring 0; with 6 sides, side 5 joins vertices
            // 10/11 to 0/1.
            var next = ((index + 1) % sides) * 2;
            // Two triangles per side; there are no end caps, so the prism is an open tube.
            triangles.AddRange(new[] { back, next, back + 1, next, next + 1, back + 1 });
        }
        // Squared color: a rough gamma-to-linear conversion for the vertex colors.
        var colors = new Color[vertices.Count];
        for (var index = 0; index < colors.Length; index++)
            colors[index] = new Color(Green.r * Green.r, Green.g * Green.g, Green.b * Green.b);
        var mesh = new Mesh { name = "NeoString" };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetTriangles(triangles, 0);
        mesh.colors = colors;
        // Bounds are set by hand to cover radius 1 around the axis and Z from 0 to 1, matching the
        // unit prism.
        mesh.bounds = new Bounds(new Vector3(0, 0, 0.5f), new Vector3(2, 2, 1));
        return mesh;
    }
}
