// The Hat Kid skin on a spawned Acolyte, kept every frame by HatKidController.
using System.Linq;
using HatKidAcolyte;
using RoR2;
using UnityEngine;
using Xunit;

public class SkinTests
{
    public SkinTests() => World.Reset();

    static MaterialPropertyBlock Block(Renderer r)
    {
        var block = new MaterialPropertyBlock();
        r.GetPropertyBlock(block);
        return block;
    }

    [Fact]
    public void ASpawnedHatKidWearsTheSkinAndKeepsItEachFrame()
    {
        CharacterBody kid = World.Spawn();
        // Three frames give the controller time to apply the skin before anything is checked.
        Engine.Frames(3);
        foreach (var (path, mesh, material) in new[] { ("acolyte_geo", "hatkid_body", "matHatKidBody"), ("acolyte_eyes", "hatkid_face", "matHatKidFace"), ("Acolyte_Weapon_geo", "umbrella", "matHatKidUmbrella") })
        {
            var r = World.Part<SkinnedMeshRenderer>(kid, "mdlAcolyte/" + path);
            Assert.Equal((mesh, material), (r.sharedMesh.name, r.sharedMaterial.name));
        }
        // The Acolyte model is scaled to 0.9.
        World.Near(Vector3.one * 0.9f, World.Model(kid).Find("mdlAcolyte").localScale);
        Transform hitboxes = World.Model(kid).Find("mdlAcolyte/Hitboxes");
        // A world scale of 2 under a 0.9 parent means the local scale was divided by 0.9, and the
        // local x of 1 became 1 / 0.9, so the hitbox keeps its world size and place.
        World.Near(new Vector3(2f, 2f, 2f), hitboxes.lossyScale);
        World.Near(new Vector3(1f / 0.9f, 0f, 0f), hitboxes.localPosition);

        // Passing true includes inactive children in the search for the spring.
        DynamicBone cape = World.Model(kid).GetComponentInChildren<DynamicBone>(true);
        Assert.Equal("tail_M", cape.m_Root.name);
        Assert.Equal((60f, 0.18f, 0.06f, 0.25f, 0.35f, 0.08f, new Vector3(0f, -0.04f, 0f)),
            (cape.m_UpdateRate, cape.m_Damping, cape.m_Elasticity, cape.m_Stiffness, cape.m_Inert, cape.m_Radius, cape.m_Gravity));

        var harvester = World.Part<SkinnedMeshRenderer>(kid, "mdlHarvester/Harvester_Body");
        Assert.Same(HatKidController.snatcherMesh, harvester.sharedMesh);
        Assert.Same(HatKidController.snatcherMaterial, harvester.sharedMaterial);
        // The snatcher material must be on the renderer and also on its entry in the
        // CharacterModel's baseRendererInfos.
        Assert.Same(HatKidController.snatcherMaterial, World.Model(kid).GetComponent<CharacterModel>().baseRendererInfos.Single(i => i.renderer == harvester).defaultMaterial);
        // Hidden parts keep their renderer but are given the shared empty mesh.
        foreach (string part in HatKidController.hiddenHarvesterParts)
            Assert.Same(HatKidController.emptyMesh, World.Part<SkinnedMeshRenderer>(kid, "mdlHarvester/" + part).sharedMesh);

        // Something else puts the mesh and the scale back: the next frame swaps them again.
        harvester.sharedMesh = null;
        World.Model(kid).Find("mdlAcolyte").localScale = Vector3.one;
        // One frame is enough for both the mesh and the scale to be put back.
        Engine.Frame();
        Assert.Same(HatKidController.snatcherMesh, harvester.sharedMesh);
        World.Near(Vector3.one * 0.9f, World.Model(kid).Find("mdlAcolyte").localScale);
    }

    [Fact]
    public void HatKidsSpectralPartsAndAttachedEffectsTurnPurpleAndItemDisplaysAreLeft()
    {
        CharacterBody kid = World.Spawn();
        // The effect is parented under the body, which is what makes it attached.
        GameObject effect = Object.Instantiate(GameHost.Load("AcolyteSwingEffect"), kid.transform);
        var display = new GameObject("Display");
        display.AddComponent<ItemDisplay>();
        // The display shares the horns' original material, so only its ItemDisplay component keeps
        // it from being turned purple, as checked below.
        display.AddComponent<MeshRenderer>().sharedMaterial = World.Part<Renderer>(kid, "mdlAcolyte/horns").sharedMaterial;
        display.transform.SetParent(kid.transform, false);
        Engine.Frames(2);

        foreach (string part in new[] { "left_arm", "right_arm", "horns", "Harvester_Weapon_blade", "Harvester_Weapon_low" })
            Assert.Equal("matAcolyteSpectral_Purple", World.Part<Renderer>(kid, "mdlAcolyte/" + part).sharedMaterial.name);
        var arm = World.Part<Renderer>(kid, "mdlAcolyte/left_arm");
        // The emission colour override on the arm is GameHost.Green shifted.
        Assert.Equal(Purple.Shift(GameHost.Green), Block(arm).GetColor("_EmColor"));
        Assert.Equal("texSpectralGlow_Purple", Block(arm).GetTexture("_RemapTex").name);

        Light light = effect.GetComponentInChildren<Light>();
        Assert.Equal(Purple.Shift(GameHost.Green), light.color);
        Assert.Equal("matAcolyteSpectral_Purple", effect.GetComponentInChildren<ParticleSystemRenderer>().sharedMaterial.name);
        Assert.Equal("matAcolyteSpectral", display.GetComponent<Renderer>().sharedMaterial.name);
        // Each light is looked at once: one that turns green later stays green.
        light.color = GameHost.Green;
        Engine.Frames(20);
        // Twenty frames pass and the light is not shifted again.
        Assert.Equal(GameHost.Green, light.color);
    }

    [Fact]
    public void AnAcolyteInTheDefaultSkinIsLeftAsItIs()
    {
        // With hatKid set to false, a plain Acolyte is spawned.
        CharacterBody plain = World.Spawn(hatKid: false);
        Engine.Frames(3);
        Assert.Equal("acolyte_geo", World.Part<SkinnedMeshRenderer>(plain, "mdlAcolyte/acolyte_geo").sharedMesh.name);
        World.Near(Vector3.one, World.Model(plain).Find("mdlAcolyte").localScale);
        Assert.Null(World.Model(plain).GetComponentInChildren<DynamicBone>(true));
        Assert.Equal("Harvester_Body", World.Part<SkinnedMeshRenderer>(plain, "mdlHarvester/Harvester_Body").sharedMesh.name);
        // No shifted emission override is set on a plain Acolyte.
        Assert.Equal(GameHost.Green, Block(World.Part<Renderer>(plain, "mdlAcolyte/left_arm")).GetColor("_EmColor"));
        Assert.Equal("matAcolyteSpectral", World.Part<Renderer>(plain, "mdlAcolyte/horns").sharedMaterial.name);
    }

    [Fact]
    public void HitboxesAreDividedBackOnceAfterSomethingElseWritesThem()
    {
        CharacterBody kid = World.Spawn();
        Engine.Frame();
        Transform hitboxes = World.Model(kid).Find("mdlAcolyte/Hitboxes");
        Transform back = World.Model(kid).Find("mdlAcolyte/mdlAcolyteBackpack/BackHitboxes");
        // After one frame the holder's local scale is 1 / 0.9, which undoes the model's 0.9 in
        // world space.
        World.Near(Vector3.one / 0.9f, back.localScale);
        // A hitbox below a bone is not a holder: the armature keeps its scale.
        World.Near(Vector3.one, World.Model(kid).Find("mdlAcolyte/Armature").localScale);
        Engine.Frames(3);
        // Three more frames leave the scale at 2 / 0.9, so it is not divided again on every frame.
        World.Near(new Vector3(2f, 2f, 2f) / 0.9f, hitboxes.localScale);
        hitboxes.localPosition = new Vector3(0f, 3f, 0f);
        Engine.Frames(2);
        // The new position of 3 is divided once, giving 3 / 0.9, and the scale is still divided
        // only once.
        World.Near(new Vector3(0f, 3f / 0.9f, 0f), hitboxes.localPosition);
        World.Near(new Vector3(2f, 2f, 2f) / 0.9f, hitboxes.localScale);
    }

    [Fact]
    public void NoSpringIsAddedWhereADynamicBoneAlreadyDrivesTheCape()
    {
        CharacterBody kid = World.Spawn();
        // The existing DynamicBone is rooted at base, under mdlAcolyte/Armature/ROOT.
        World.Model(kid).gameObject.AddComponent<DynamicBone>().m_Root = World.Model(kid).Find("mdlAcolyte/Armature/ROOT/base");
        string[] log = World.Logged(() => Engine.Frame());
        // Only the DynamicBone added above exists, so the controller added none of its own.
        Assert.Single(World.Model(kid).GetComponentsInChildren<DynamicBone>(true));
        Assert.Contains(log, l => l.Contains("Cape physics: using Acolyte's own cloth simulation on tail_M"));
    }
}
