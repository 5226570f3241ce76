// The smug face while the dance emote plays its Smug clip.
using BepInEx.Bootstrap;
using EmotesAPI;
using HatKidAcolyte;
using RoR2;
using UnityEngine;
using Xunit;

public class SmugDanceTests
{
    readonly CharacterBody kid;
    /// <summary>
    /// Each fact gets a fresh instance, so kid and rig are rebuilt for every test.
    /// </summary>
    readonly BoneMapper rig;

    public SmugDanceTests()
    {
        World.Reset();
        kid = World.Spawn();
        // The emote puts its rig under the model; Hat Kid looks for it once a second.
        Engine.Frame();
        // A frame of 1.1 s crosses the once-a-second search, so the emote's rig is found.
        Engine.Frame(1.1f);
        rig = World.Model(kid).GetComponentInChildren<BoneMapper>(true);
    }

    (string face, bool umbrellaHidden) Dance(string clip, bool animating)
    {
        rig.currentClipName = clip;
        // a2 stands for whether the emote is animating: when disabled, a smug clip name alone
        // changes nothing.
        rig.a2.enabled = animating;
        Engine.Frame();
        var block = new MaterialPropertyBlock();
        World.Part<Renderer>(kid, "mdlAcolyte/acolyte_eyes").GetPropertyBlock(block);
        // A null _MainTex means no face override has been set. forceRenderingOff tells whether the
        // umbrella is hidden.
        return (block.GetTexture("_MainTex")?.name, World.Part<Renderer>(kid, "mdlAcolyte/Acolyte_Weapon_geo").forceRenderingOff);
    }

    [Fact]
    public void TheSmugClipShowsTheSmugFaceAndHidesTheUmbrellaUntilItEnds()
    {
        // The emote rig under the model sits at the same 0.9 scale.
        World.Near(Vector3.one * 0.9f, rig.transform.localScale);
        // "emote_SMUG_loop" and "Smug" both count as the smug clip, so the match is not exact and
        // ignores case.
        Assert.Equal(("hatkid_face_smug", true), Dance("emote_SMUG_loop", true));
        // After the smug clip the face is set back to "hatkid_face" by name, not cleared.
        Assert.Equal(("hatkid_face", false), Dance("none", true));
        Assert.Equal(("hatkid_face_smug", true), Dance("Smug", true));
        Assert.Equal(("hatkid_face", false), Dance("Smug", false));
    }

    [Fact]
    public void AnotherClipOrAStoppedAnimatorChangesNothing()
    {
        // Before any smug clip the face is never overridden, so its texture stays null.
        Assert.Equal((null, false), Dance("Dance", true));
        Assert.Equal((null, false), Dance("Smug", false));
    }

    [Fact]
    public void WithoutTheEmoteInstalledNothingChanges()
    {
        // The private static "installed" field is reached by reflection. Setting it to null makes
        // SmugDance look for the emote plug-in again.
        var installed = typeof(SmugDance).GetField("installed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var emote = Chainloader.PluginInfos["com.emoteauthor.smugdanceemote"];
        Chainloader.PluginInfos.Remove("com.emoteauthor.smugdanceemote");
        installed.SetValue(null, null);
        try
        {
            Assert.Equal((null, false), Dance("Smug", true));
        }
        finally
        {
            // The finally block restores the emote's entry and clears the field again, so later
            // tests look it up afresh.
            Chainloader.PluginInfos["com.emoteauthor.smugdanceemote"] = emote;
            installed.SetValue(null, null);
        }
    }
}
