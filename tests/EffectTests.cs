// The thrown umbrella and the purple effects: ghosts swapped by skin, projectiles recoloured in
// place, and effects spawned as their purple copies when they belong to Hat Kid.
using System.Linq;
using HatKidAcolyte;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives projectiles and effects through the engine's frame loop and checks what Hat Kid's skin
/// changes in them. Each test starts from World.Reset, spawns characters, and fires projectiles or
/// spawns effects. It then runs Engine.Frame, so that the added behaviours get Start and Update
/// before the asserts. Ghost names, trail colours and materials are compared with the purple
/// versions for Hat Kid and with the game's own for another skin.
/// </summary>
public class EffectTests
{
    public EffectTests() => World.Reset();

    /// <summary>
    /// The extra frame gives the new projectile's behaviours their Start and Update, so its ghost
    /// and colours are in place before a test reads them.
    /// </summary>
    static ProjectileController Fire(CharacterBody owner, string projectile)
    {
        ProjectileController p = GameHost.Fire(owner, projectile);
        Engine.Frame();
        return p;
    }

    [Fact]
    public void HatKidsGlaiveGhostIsASpinningUmbrella()
    {
        ProjectileController glaive = Fire(World.Spawn(), "GlaiveProjectile");
        Transform ghost = glaive.ghost.transform;
        Assert.Equal("HatKidUmbrellaGhost(Clone)", ghost.name);
        Assert.False(ghost.Find("Transform/Weapon").GetComponent<ParticleSystemRenderer>().enabled);
        Transform umbrella = ghost.Find("Transform/Umbrella");
        Assert.Equal(("UmbrellaThrown", "matHatKidUmbrella_Purple"), (umbrella.GetComponent<MeshFilter>().sharedMesh.name, umbrella.GetComponent<MeshRenderer>().sharedMaterial.name));
        // The quarter turn about z lays the umbrella's long y axis along x.
        Bounds b = umbrella.GetComponent<MeshFilter>().sharedMesh.bounds;
        World.Near(new Vector3(1.5f, 0.3f, 0.3f), b.size);
        Quaternion before = umbrella.localRotation;
        // A frame of 1/12 s. The next line expects the umbrella's forward axis, measured against
        // its rotation before the frame, to now lie along right. That is a quarter turn about y
        // (or that plus whole turns), as a spin of 1080 degrees a second would give.
        Engine.Frame(1f / 12f);
        World.Near(Vector3.right, Quaternion.Inverse(before) * umbrella.localRotation * Vector3.forward);
        // The game's own ghost stays as it was.
        Assert.Null(GameHost.Load("GlaiveProjectileGhost").transform.Find("Transform/Umbrella"));
    }

    [Fact]
    public void HatKidsJavelinGhostIsATipForwardUmbrellaSizedToTheJavelin()
    {
        Transform ghost = Fire(World.Spawn(), "JavelinProjectile").ghost.transform;
        Assert.Equal("HatKidUmbrellaJavelinGhost(Clone)", ghost.name);
        Assert.False(ghost.Find("Javelin").GetComponent<MeshRenderer>().enabled);
        Transform umbrella = ghost.Find("Umbrella");
        Mesh tip = umbrella.GetComponent<MeshFilter>().sharedMesh;
        // The javelin runs from z -1 to 1; the umbrella, 1.5 long, is turned along z with its tip at 0.
        World.Near(new Vector3(0f, 0f, 1f), umbrella.localPosition);
        // With a scale of 2 × 0.8 / 1.5 ≈ 1.067, the 1.5-long mesh becomes 1.6 long, four fifths
        // of the javelin's length of 2.
        World.Near(Vector3.one * (2f * 0.8f / 1.5f), umbrella.localScale);
        Assert.Equal(-1.5f, tip.bounds.min.z, 5);
        Assert.Equal(0f, tip.bounds.max.z, 5);
        Transform glow = umbrella.Find("UmbrellaGlow");
        Assert.Equal("matAcolyteSpectral_Purple", glow.GetComponent<MeshRenderer>().sharedMaterial.name);
        // The glow copies the umbrella a little larger, at 1.04 times its size, and sits 0.03
        // behind it along z.
        World.Near(Vector3.one * 1.04f, glow.localScale);
        World.Near(new Vector3(0f, 0f, -0.03f), glow.localPosition);
    }

    [Fact]
    public void HatKidsOtherGreenProjectileGetsItsPurpleGhostAndIsRecolouredInPlace()
    {
        ProjectileController soul = Fire(World.Spawn(), "SoulProjectile");
        // These asserts run after a second frame and expect the trail already purple and
        // PurpleProjectile switched off, so its work is finished within two frames of firing.
        Engine.Frame();
        Assert.Equal("SoulProjectileGhostHatKidPurple(Clone)", soul.ghost.name);
        // The expected colour is the game's green passed through Purple.Shift, so a change to that
        // shift moves this expectation with it.
        Assert.Equal(Purple.Shift(GameHost.Green), soul.GetComponentInChildren<TrailRenderer>().colorGradient.colorKeys[0].color);
        Assert.Equal("matAcolyteSpectral_Purple", soul.GetComponentInChildren<TrailRenderer>().sharedMaterial.name);
        Assert.False(soul.GetComponent<PurpleEffects.PurpleProjectile>().enabled);
    }

    [Fact]
    public void TheDefaultSkinsProjectilesKeepTheGamesGhostsAndColours()
    {
        CharacterBody plain = World.Spawn(hatKid: false);
        // Each Fire runs a frame, so every ghost exists when its name is read. With another skin,
        // each ghost keeps the game's own prefab name plus "(Clone)".
        Assert.Equal(new[] { "GlaiveProjectileGhost(Clone)", "JavelinGhost(Clone)", "SoulProjectileGhost(Clone)" },
            new[] { "GlaiveProjectile", "JavelinProjectile", "SoulProjectile" }.Select(p => Fire(plain, p).ghost.name));
        ProjectileController soul = Fire(plain, "SoulProjectile");
        Engine.Frame();
        Assert.Equal(GameHost.Green, soul.GetComponentInChildren<TrailRenderer>().colorGradient.colorKeys[0].color);
        // PurpleProjectile is attached here too, since the assert reads its enabled flag rather
        // than expecting null; it is only switched off.
        Assert.False(soul.GetComponent<PurpleEffects.PurpleProjectile>().enabled);
    }

    [Fact]
    public void AProjectileWaitsTwoSecondsForItsOwnerAndAnUntrackedOneIsLeftAlone()
    {
        CharacterBody kid = World.Spawn();
        ProjectileController late = GameHost.Fire(kid, "SoulProjectile");
        late.owner = null;
        // 60 frames of 1/60 s keep the owner missing for one second. The trail is still recoloured
        // once the owner is set, so the wait lasts at least that long.
        Engine.Frames(60);
        late.owner = kid.gameObject;
        Engine.Frame();
        Assert.Equal(Purple.Shift(GameHost.Green), late.GetComponentInChildren<TrailRenderer>().colorGradient.colorKeys[0].color);

        ProjectileController never = GameHost.Fire(kid, "SoulProjectile");
        never.owner = null;
        Engine.Frame();
        // One normal frame followed by a 2.5 s frame carries time past two seconds before the
        // owner is set. By then the projectile has stopped waiting, and the trail stays green.
        Engine.Frame(2.5f);
        never.owner = kid.gameObject;
        Engine.Frame();
        Assert.Equal(GameHost.Green, never.GetComponentInChildren<TrailRenderer>().colorGradient.colorKeys[0].color);

        ProjectileController untracked = Object.Instantiate(GameHost.Load("SoulProjectile").GetComponent<ProjectileController>());
        // Built with Instantiate instead of GameHost.Fire and given catalog index -1. The assert
        // expects that no PurpleProjectile is ever added to it, even with Hat Kid as owner.
        untracked.catalogIndex = -1;
        untracked.owner = kid.gameObject;
        Engine.Frame();
        Assert.Null(untracked.GetComponent<PurpleEffects.PurpleProjectile>());
    }

    /// <summary>
    /// Runs the spawn, takes the last live EffectComponent and destroys it, so that the next call's
    /// Last finds the new effect. Destroy only flags the objects, so the name is still readable
    /// afterwards.
    /// </summary>
    static string Spawned(System.Action spawn)
    {
        spawn();
        EffectComponent effect = Object.FindObjectsOfType<EffectComponent>().Last();
        Object.Destroy(effect.gameObject);
        return effect.name;
    }

    const string PurpleSwing = "AcolyteSwingEffectHatKidPurple(Clone)", GreenSwing = "AcolyteSwingEffect(Clone)";

    [Fact]
    public void AGreenEffectSpawnsAsItsPurpleCopyForHatKidByPrefabOrByIndex()
    {
        CharacterBody kid = World.Spawn(), plain = World.Spawn(hatKid: false, local: false, position: new Vector3(0f, 0f, 10f));
        GameObject swing = GameHost.Load("AcolyteSwingEffect");
        EffectIndex index = EffectCatalog.FindEffectIndexFromPrefab(swing);
        Assert.Equal(PurpleSwing, Spawned(() => EffectManager.SpawnEffect(swing, new EffectData { rootObject = kid.gameObject, origin = plain.corePosition }, true)));
        // With no root, the origins z 4 and z 6 fall on either side of z 5, halfway between the
        // origin and the plain body at z 10. The expected colour changes with that side.
        Assert.Equal(PurpleSwing, Spawned(() => EffectManager.SpawnEffect(index, new EffectData { origin = new Vector3(0f, 0f, 4f) }, true)));
        Assert.Equal(GreenSwing, Spawned(() => EffectManager.SpawnEffect(swing, new EffectData { rootObject = plain.gameObject, origin = kid.corePosition }, true)));
        Assert.Equal(GreenSwing, Spawned(() => EffectManager.SpawnEffect(index, new EffectData { origin = new Vector3(0f, 0f, 6f) }, true)));
    }

    [Fact]
    public void AnEffectsOwnerIsItsRootsBodyOrModelsBodyElseTheClosestAcolyte()
    {
        CharacterBody kid = World.Spawn();
        GameObject swing = GameHost.Load("AcolyteSwingEffect");
        // A root under Hat Kid's model, and a root on a detached model whose body is Hat Kid.
        Assert.Equal(PurpleSwing, Spawned(() => EffectManager.SpawnEffect(swing, new EffectData { rootObject = World.Model(kid).Find("mdlAcolyte/horns").gameObject }, true)));
        var corpse = new GameObject("corpse").AddComponent<CharacterModel>();
        corpse.body = kid;
        // The origin at x 99 is far from everyone, yet the effect is purple, because the model's
        // body link to Hat Kid is followed before any search by distance.
        Assert.Equal(PurpleSwing, Spawned(() => EffectManager.SpawnEffect(swing, new EffectData { rootObject = corpse.gameObject, origin = new Vector3(99f, 0f, 0f) }, true)));
        // A root with no body falls back to the closest Acolyte; with none, the effect stays green.
        Assert.Equal(PurpleSwing, Spawned(() => EffectManager.SpawnEffect(swing, new EffectData { rootObject = new GameObject("loose") }, true)));
        // Null effect data gives no root and no origin, and the expected result is the game's
        // green effect.
        Assert.Equal(GreenSwing, Spawned(() => EffectManager.SpawnEffect(swing, null, true)));
        // Destroy is immediate, so the fallback search that follows can no longer find Hat Kid.
        Object.Destroy(kid.gameObject);
        Assert.Equal(GreenSwing, Spawned(() => EffectManager.SpawnEffect(swing, new EffectData(), true)));
    }
}
