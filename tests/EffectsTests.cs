/*
 * Checks the visual side effects that emotes add to a spawned body: afterimages, props, limb aims,
 * squashes, strings and a camera lift. Most tests spawn a body, start an emote by name with Play,
 * advance time with Step, and then inspect objects looked up with Made, bone positions, or the
 * model's scale and fade. Several tests end by playing "none" to check that everything is put
 * back. Config entries are flipped mid-emote to check that each effect obeys its switch. The last
 * test calls Chaos.Alpha directly with hand-built timings instead of going through a body.
 */
using System.Linq;
using DeltaruneEmotes;
using RoR2;
using UnityEngine;
using Xunit;

public class EffectsTests : PluginTest
{
    public EffectsTests(Host host) : base(host) { }

    /// <summary>
    /// Reads the fade from the _Alpha value in the property block of the first MeshRenderer under
    /// the ghost, so the fade is expected per renderer rather than on a shared material.
    /// </summary>
    static float Alpha(GameObject ghost)
    {
        var block = new MaterialPropertyBlock();
        ghost.GetComponentsInChildren<MeshRenderer>()[0].GetPropertyBlock(block);
        return block.GetFloat(Shader.PropertyToID("_Alpha"));
    }

    // How far apart two points are across the floor.
    static float Apart(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }

    /// <summary>
    /// The dot product is clamped because rounding can push the dot of two normalized vectors just
    /// past ±1, and Acos would then return NaN.
    /// </summary>
    static float Degrees(Vector3 a, Vector3 b) => System.MathF.Acos(Mathf.Clamp(Vector3.Dot(a.normalized, b.normalized), -1, 1)) * Mathf.Rad2Deg;

    [Fact]
    public void Black_Knife_leaves_Knight_ghosts_behind_that_fade_and_are_pooled()
    {
        Spawn();
        Play("Black Knife");
        Step(0.1f);
        // The first ghost, 0.1 s old: 0.45 x (1 - 0.1 / 0.55)^2, slid back (0.25 + 3.2 x 0.1) x radius 0.5.
        var oldest = Made("KnightAfterimage").OrderBy(g => g.transform.position.z).First();
        // Traced: 0.45 × (0.818)² ≈ 0.301, and the ghost sits (0.25 + 0.32) × 0.5 = 0.285 behind
        // the dancer, which is −z because the body faces +z.
        Assert.Equal(0.301f, Alpha(oldest), 2);
        Assert.Equal(-0.285f, oldest.transform.position.z, 0.005f);
        Step(0.2f);
        // At 0.3 s old the alpha is 0.45 × (1 − 0.3/0.55)² ≈ 0.093, below 0.1.
        Assert.True(Alpha(oldest) < 0.1f);

        Play("none");
        Step(0.6f);
        Assert.Empty(Made("KnightAfterimage"));
        // Made is empty, but the scene roots still hold ghost objects. Because the count is
        // unchanged after playing again, the old objects were reused rather than new ones created.
        int pooled = Host.Roots().Count(g => g.name == "KnightAfterimage");
        Play("Black Knife");
        Step(0.3f);
        Assert.NotEmpty(Made("KnightAfterimage"));
        Assert.Equal(pooled, Host.Roots().Count(g => g.name == "KnightAfterimage"));

        // Turning the switch off while the emote is still playing must clear the ghosts within 0.6
        // s.
        Set("Emote", "KnightAfterimages", false);
        Step(0.6f);
        Assert.Empty(Made("KnightAfterimage"));
    }

    [Fact]
    public void Props_sit_in_the_hand_under_the_hips_beside_the_dancer_and_on_the_head()
    {
        var body = Spawn();
        Play("Black Knife");
        Step(0.05f);
        Assert.Equal(ModelBone(body, HumanBodyBones.RightHand).position, Assert.Single(Made("BlackKnife")).transform.position);

        Play("Queen");
        Step(0.05f);
        Assert.Empty(Made("BlackKnife"));
        // The hips are taken as the midpoint of the two upper-leg bones. The chair must be up to
        // 0.2 below that point and up to 0.3 behind it.
        var hips = (ModelBone(body, HumanBodyBones.LeftUpperLeg).position + ModelBone(body, HumanBodyBones.RightUpperLeg).position) / 2;
        var chair = Assert.Single(Made("QueenChair")).transform.position;
        Assert.InRange(chair.y - hips.y, -0.2f, 0f);
        Assert.InRange(chair.z - hips.z, -0.3f, 0f);
        Assert.Single(Made("QueenGlass"));

        Play("Guardian");
        Step(0.05f);
        Assert.True(Assert.Single(Made("PartySusie")).transform.position.x < -0.8f);
        Assert.True(Assert.Single(Made("PartyRalsei")).transform.position.x > 0.8f);
        Assert.Single(Made("KrisSword"));

        Play("Who Might You Be?");
        Step(0.05f);
        var aqua = Assert.Single(Made("PetalAqua")).transform.position;
        var head = ModelBone(body, HumanBodyBones.Head).position;
        // A zero floor distance means the petal is straight above the head bone, and the height
        // check puts it on top of the mesh.
        Assert.Equal(0f, Apart(aqua, head), 2);
        Assert.InRange(aqua.y, 1.75f, 1.85f); // the top of the head mesh

        // With KnightSword off, Black Knife must spawn no blade.
        Set("Emote", "KnightSword", false);
        Play("Black Knife");
        Step(0.05f);
        Assert.Empty(Made("BlackKnife"));
    }

    [Fact]
    public void Petal_Dances_Aqua_hops_from_head_to_head_squashing_each_on_landing()
    {
        var body = Spawn();
        var model = body.modelLocator.modelTransform;
        Play("Petal Dance");
        Step(0.1f); // the first hold: nothing has landed yet
        var seth = Assert.Single(Made("PartySeth")).transform;
        var susie = Assert.Single(Made("PetalSusie")).transform;
        var aqua = Assert.Single(Made("PetalAqua")).transform;
        // The height-to-width ratio is 1 when unsquashed and falls below 1 as a figure is
        // squashed.
        float Squat(Transform t) => t.localScale.y / t.localScale.x;
        Assert.InRange(Squat(seth), 0.98f, 1.02f);
        Assert.Equal(1f, model.localScale.y);

        // Each hop takes 0.48 s; the squash peaks 0.125 s after landing.
        Step(0.5f);
        // Time is now 0.6 s, which is 0.12 s after a landing at 0.48 s and near the squash peak,
        // with Aqua on Seth behind and to the left.
        Assert.True(aqua.position.x < -0.5f && aqua.position.z < -0.5f);
        Assert.InRange(Squat(seth), 0.8f, 0.85f);
        Step(0.48f);
        // At 1.08 s Aqua is on Susie behind and to the right, Susie is squashed, and Seth has
        // recovered.
        Assert.True(aqua.position.x > 0.5f && aqua.position.z < -0.5f);
        Assert.InRange(Squat(susie), 0.8f, 0.85f);
        Assert.InRange(Squat(seth), 0.98f, 1.02f);
        Step(0.48f);
        // At 1.56 s Aqua is over the dancer at the origin, so the dancer's own model is squashed
        // to 0.88.
        Assert.Equal(0f, Apart(aqua.position, Vector3.zero), 1);
        Assert.Equal(0.88f, model.localScale.y, 2);

        Play("none");
        Step(0.05f);
        Assert.Empty(Made("PetalAqua"));
        Assert.Empty(Made("PartySeth"));
        Assert.Equal(Vector3.one, model.localScale);
    }

    [Fact]
    public void Black_Knife_straightens_the_left_limbs_and_HammerOfJustice_lowers_the_head_8_degrees()
    {
        var body = Spawn();
        // This is the world-space vector from one bone to the next, so its direction is the aim of
        // that limb segment.
        Vector3 Along(HumanBodyBones from, HumanBodyBones to) => ModelBone(body, to).position - ModelBone(body, from).position;
        Play("Black Knife");
        Step(0.05f);
        // Aims are across, forward and up; the body faces +z with its right at +x.
        Assert.InRange(Degrees(Along(HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg), new Vector3(-0.08f, -1, 0)), 0f, 0.5f);
        Assert.InRange(Degrees(Along(HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot), new Vector3(-0.08f, -1, 0)), 0f, 0.5f);
        Assert.InRange(Degrees(Along(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm), new Vector3(-0.1f, -0.91f, 0.42f)), 0f, 0.5f);
        Assert.InRange(Degrees(Along(HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand), new Vector3(-0.1f, -0.91f, 0.42f)), 0f, 0.5f);

        Play("HammerOfJustice");
        Step(0.05f);
        var forward = ModelBone(body, HumanBodyBones.Head).forward;
        // Asin(−forward.y) is the head's pitch below horizontal, and forward.x of 0 means the head
        // has not turned sideways.
        Assert.Equal(8f, System.MathF.Asin(-forward.y) * Mathf.Rad2Deg, 1);
        Assert.Equal(0f, forward.x, 3);
    }

    [Fact]
    public void The_World_Revolving_hides_squashes_and_ghosts_the_dancer_then_restores_it()
    {
        var body = Spawn();
        var model = body.modelLocator.modelTransform;
        var cm = model.GetComponent<CharacterModel>();
        var a2 = Mapper(body).a2;
        Play("The World Revolving");
        // At seeks the "Loop" state to a normalized phase and steps a negligible 0.0001 s so the
        // effects read that pose without time really passing.
        void At(float phase) { a2.Play("Loop", -1, phase); Frame.Step(0.0001f); }
        // 904 frames over 22 visits: the first visit's dark frame is clip frame 41.
        At(41.5f / 904);
        Assert.Equal(0f, cm.corpseFade);
        At(0.5f / 22); // halfway through a visit: shown, unsquashed
        Assert.Equal(1f, cm.corpseFade);
        Assert.Equal(1f, model.localScale.y, 3);

        // Five percent into the second visit, the model is squashed while the left foot stays at
        // 0.08 high.
        At(1.05f / 22); // early in the squash window
        Assert.InRange(model.localScale.y, 0.7f, 0.75f);
        Assert.Equal(0.08f, a2.GetBoneTransform(HumanBodyBones.LeftFoot).position.y, 3); // the feet stay put

        // A ghost is left halfway between where he was seen last visit and this one.
        At(1.5f / 22);
        body.transform.position = new Vector3(1, 0, 0);
        At(2.5f / 22);
        Assert.Contains(Made("KnightAfterimage"), g => System.MathF.Abs(g.transform.position.x - 0.5f) < 0.01f);

        // The emote is stopped early in the fourth visit, so restoration is checked from a
        // squashed state.
        At(3.05f / 22);
        Play("none");
        Step(0.05f);
        Assert.Equal(1f, cm.corpseFade);
        Assert.Equal(Vector3.one, model.localScale);
        Assert.Equal(body.transform.position, model.position);
    }

    [Fact]
    public void BigShot_hangs_the_dancer_from_four_green_strings_14_m_up()
    {
        var body = Spawn();
        Play("BigShot");
        Step(0.05f);
        var strings = Made("NeoString");
        Assert.Equal(4, strings.Count);
        foreach (var limb in new[] { HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot })
        {
            // Each string must start exactly at one limb bone and point up, with a z scale of 14
            // giving its length.
            var s = strings.Single(g => g.transform.position == ModelBone(body, limb).position).transform;
            Assert.Equal(14f, s.localScale.z);
            Assert.Equal(Vector3.up, s.forward);
        }
        // The colour is read from the first vertex colour of the shared mesh.
        var green = strings[0].GetComponent<MeshFilter>().sharedMesh.colors[0];
        Assert.True(green.g > 0.5f && green.r < 0.1f && green.b < 0.1f);

        Set("Emote", "BigShotStrings", false);
        Step(0.05f);
        Assert.Empty(Made("NeoString"));
        // Binding the same section and key is used here to switch the strings back on mid-emote,
        // and they must reappear.
        host.plugin.Config.Bind("Emote", "BigShotStrings", true, "").Value = true;
        Step(0.05f);
        Assert.Equal(4, Made("NeoString").Count);
        Play("none");
        Step(0.05f);
        Assert.Empty(Made("NeoString"));
    }

    [Fact]
    public void A_local_ToolbotBody_doing_Who_Might_You_Be_gets_its_camera_raised()
    {
        var body = Spawn("ToolbotBody");
        var camera = body.GetComponent<CameraTargetParams>();
        Play("Who Might You Be?");
        Step(0.05f);
        // There must be exactly one camera override, raising the camera 3 up and 3 back from the
        // basic position.
        var lift = Assert.Single(camera.overrides).request.cameraParamsData.idealLocalCameraPos.value;
        Assert.Equal(CharacterCameraParamsData.basic.idealLocalCameraPos.value + new Vector3(0, 3, -3), lift);
        Play("none");
        Step(0.05f);
        Assert.Empty(camera.overrides);
    }

    [Fact]
    public void Chaos_Alpha_darkens_one_clip_frame_per_visit_or_fades_each_visit()
    {
        // 24 frames, 4 visits: the dark frame is the one that ends nearest the visit boundary.
        var frames = new Chaos.Timing { visits = 4, clipFrames = 24 };
        // 6 frames per visit puts a boundary at frame 12. Phase 0.49 is frame 11.76, inside frame
        // 11, which ends on that boundary, so it is dark. Phase 0.45 (frame 10.8) and phase 0.51
        // (frame 12.24) are both lit.
        Assert.Equal(0f, Chaos.Alpha(frames, 0.49f));
        Assert.Equal(1f, Chaos.Alpha(frames, 0.45f));
        Assert.Equal(1f, Chaos.Alpha(frames, 0.51f));
        // With clipFrames left at zero, no frame is darkened.
        Assert.Equal(1f, Chaos.Alpha(new Chaos.Timing { visits = 4 }, 0.49f));

        var fading = new Chaos.Timing { visits = 2, fade = true, appear = 0.1f, fadeIn = 0.2f, fadeOut = 0.8f, gone = 0.9f };
        // With 2 visits, phase 0.025 is 5% into a visit, before appear. Phase 0.075 is 15%,
        // halfway from appear to fadeIn, giving 0.5. Phase 0.25 is 50%, fully shown. Phase 0.475
        // is 95%, past gone.
        Assert.Equal(0f, Chaos.Alpha(fading, 0.025f));
        Assert.Equal(0.5f, Chaos.Alpha(fading, 0.075f), 3);
        Assert.Equal(1f, Chaos.Alpha(fading, 0.25f));
        Assert.Equal(0f, Chaos.Alpha(fading, 0.475f), 3);
    }
}
