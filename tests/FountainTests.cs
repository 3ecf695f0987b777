/*
 * Checks the Dark Fountain emote from spawn to finish. A knife appears at the right hand by 1 s,
 * and a ground column appears under that hand after 1.7 s. The column also sets the heard position
 * and radius and the silhouette material. The material is restored later, moving early cancels
 * everything, a second play replaces the column, and the silhouette setting can turn the material
 * swap off.
 */
using DeltaruneEmotes;
using UnityEngine;
using Xunit;

public class FountainTests : PluginTest
{
    public FountainTests(Host host) : base(host) { }

    [Fact]
    public void Dark_Fountain_bursts_under_the_right_hand_and_silhouettes_the_dancer_through_the_burst()
    {
        var body = Spawn();
        var skin = body.GetComponentInChildren<SkinnedMeshRenderer>();
        var own = skin.sharedMaterial;
        Play("Dark Fountain");
        Step(1f);
        // The hand is read after 1 s of play, so the knife and the later column can both be
        // checked against that pose.
        var hand = ModelBone(body, HumanBodyBones.RightHand).position;
        Assert.Equal(hand, Assert.Single(Made("KrisKnife")).transform.position);
        Assert.Empty(Made("DarkFountain"));

        // 1 s + 0.75 s puts the clip at 1.75 s, which is past the 1.7 s burst.
        Step(0.75f); // past 1.7 s of the clip
        var column = Assert.Single(Made("DarkFountain"));
        // The column keeps the hand's x and z but sits at y 0, which is the top of the host's
        // floor.
        Assert.Equal(new Vector3(hand.x, 0, hand.z), column.transform.position);
        Assert.True(Fountain.Heard(out var at, out var radius));
        Assert.Equal(column.transform.position, at);
        // 4.5 × 3 gives a radius of 13.5.
        Assert.Equal(4.5f * 3, radius); // no teleporter: the fallback platform
        Assert.True(MusicPlayer.Sound.Wanted);
        Assert.Same(Silhouette.material, skin.sharedMaterial);
        Step(0.2f);
        Assert.NotEmpty(Made("KnightAfterimage"));

        // This step brings the total to about 5.15 s, by which point the dancer's own material is
        // back.
        Step(3.2f);
        Assert.Same(own, skin.sharedMaterial);
    }

    [Fact]
    public void Moving_before_the_burst_ends_the_dance_and_cuts_the_sound()
    {
        var body = Spawn();
        Play("Dark Fountain");
        Step(0.5f);
        Assert.True(Fountain.Heard(out _, out _));
        // The move comes at 0.5 s, before the 1.7 s burst, so no column should ever appear.
        body.inputBank.moveVector = Vector3.forward;
        Step(0.05f);
        Assert.Null(Mapper(body).currentClip);
        Assert.False(Fountain.Heard(out _, out _));
        Step(1.5f);
        Assert.Empty(Made("DarkFountain"));
    }

    [Fact]
    public void A_second_burst_replaces_the_first_column()
    {
        Spawn();
        Play("Dark Fountain");
        // 1.8 s is past the burst, so exactly one column exists.
        Step(1.8f);
        var first = Assert.Single(Made("DarkFountain"));
        Play("Dark Fountain");
        Step(1.8f);
        // A destroyed Unity object compares as false, so this shows the first column was destroyed
        // and not just moved.
        Assert.False(first);
        Assert.NotSame(first, Assert.Single(Made("DarkFountain")));
    }

    [Fact]
    public void With_DarkFountainSilhouette_off_the_dancer_keeps_its_materials()
    {
        Set("Emote", "DarkFountainSilhouette", false);
        var skin = Spawn().GetComponentInChildren<SkinnedMeshRenderer>();
        var own = skin.sharedMaterial;
        Play("Dark Fountain");
        Step(1.8f);
        Assert.Single(Made("DarkFountain"));
        Assert.Same(own, skin.sharedMaterial);
    }
}
