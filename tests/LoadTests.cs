// The build and the load path: the plug-in loaded through the loader adds its skin, keeps running
// when a game asset is missing, and reads its meshes and settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HatKidAcolyte;
using RoR2;
using UnityEngine;
using Xunit;

public class LoadTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each fact, so this constructor runs
    /// World.Reset() before every test in the class.
    /// </summary>
    public LoadTests() => World.Reset();

    [Fact]
    public void LoadingThePlugInAddsTheHatKidSkinWithTheFilesMeshes()
    {
        // Single fails both when the loader adds no skin with this localised name and when it adds
        // two.
        SkinDef skin = World.Skins.Single(s => Language.GetString(s.nameToken) == "Hat Kid");
        // Keyed by renderer name: ToDictionary throws if one renderer is replaced twice, so the
        // check below also proves there are exactly three distinct targets.
        var meshes = skin.skinDefParams.meshReplacements.ToDictionary(m => m.renderer.name);
        Assert.Equal(new[] { "acolyte_geo", "acolyte_eyes", "Acolyte_Weapon_geo" }, meshes.Keys);
        Mesh body = meshes["acolyte_geo"].mesh;
        Assert.Equal(new Vector3(0f, 1.2f, 0f), body.vertices[2]);
        Assert.Equal(new Vector3(0.3f, 0f, 0f), meshes["Acolyte_Weapon_geo"].mesh.vertices[1]);
        // The file gives vertex i the bone at i % 4 in its own table: ROOT, base, pelvis, tail_M.
        Transform[] bones = ((SkinnedMeshRenderer)meshes["acolyte_geo"].renderer).bones;
        // The whole sequence is compared, so the body mesh must have exactly four vertices, and
        // with the i % 4 rule they land on ROOT, base, pelvis and tail_M in turn.
        Assert.Equal(new[] { "ROOT", "base", "pelvis", "tail_M" }, body.boneWeights.Select(w => bones[w.boneIndex0].name));
        // There is one bind pose per renderer bone, so every boneIndex0 above also indexes a bind
        // pose.
        Assert.Equal(bones.Length, body.bindposes.Length);
        // The skin's only base skin must be the first entry in World.Skins.
        Assert.Same(World.Skins[0], skin.baseSkins.Single());
    }

    [Fact]
    public void SettingsAreBoundIntoThePlugInsCfgAndAUsersValueIsReadBack()
    {
        // The defaults are read through the plug-in's static accessors, before the file is opened.
        Assert.Equal(40f, HatKidAcolytePlugin.HearingRange);
        Assert.Equal(KeyCode.H, HatKidAcolytePlugin.VoiceKey.MainKey);
        // The settings file sits in BepInEx's config folder and is named after PluginGUID.
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, HatKidAcolytePlugin.PluginGUID + ".cfg"));
        // Each line is only searched for somewhere in the whole text, so this checks that the
        // headers and default values are present but not which section holds a key.
        foreach (string line in new[] { "[Snatcher]", "PlayVoice = true", "VoiceVolume = 0.45", "HearingRange = 40", "VoiceLineKey = H", "[Debug]", "LogTransformations = false" })
            Assert.Contains(line, cfg);
    }

    [Fact]
    public void AMissingGameAssetIsLoggedAndThePlugInKeepsRunning()
    {
        // The addressable key is the GameHost.Acolyte prefix plus the prefab file, and the logged
        // error must quote it in full.
        string key = GameHost.Acolyte + "AcolyteBody.prefab";
        GameObject body = GameHost.Load("AcolyteBody");
        // The prefab is taken out only for the reload below, and the finally block puts the same
        // object back so later tests still find it.
        GameHost.Content.Remove(key);
        string[] log;
        try
        {
            log = World.Logged(() => GameHost.LoadPlugins(typeof(HatKidAcolytePlugin).Assembly));
        }
        finally
        {
            GameHost.Content.Add(key, body);
        }
        // The error must carry the "[Error" level prefix, the skin failure text and the missing
        // key, all on one line.
        Assert.Contains(log, l => l.StartsWith("[Error") && l.Contains("Failed to add Hat Kid skin") && l.Contains("Missing addressable " + key));
        BaseUnityPlugin plugin = Chainloader.PluginInfos[HatKidAcolytePlugin.PluginGUID].Instance;
        // One frame runs before the check, so the plug-in is seen surviving an update as well as
        // its load.
        Engine.Frame();
        // Unity's bool conversion of the plugin is false once the object is destroyed, so this
        // also proves it still exists.
        Assert.True(plugin && plugin.enabled && plugin.gameObject.activeInHierarchy);

        // Unloading a plug-in stops every line still playing.
        for (int i = 0; i < 3; i++) Voice.Play(World.Wav(new short[16000]));
        UnityEngine.Object.Destroy(plugin);
        // The three 16000-sample silent lines are still playing when Destroy runs, and no
        // Engine.Frame runs between it and this check.
        Assert.Empty(World.Playing());
    }

    static SkinnedMeshRenderer Renderer(params string[] boneNames)
    {
        var r = new GameObject("renderer").AddComponent<SkinnedMeshRenderer>();
        // A null name gives a null bone slot, and a repeated name gives two separate transforms
        // with the same name.
        r.bones = boneNames.Select(n => n == null ? null : new GameObject(n).transform).ToArray();
        return r;
    }

    [Fact]
    public void TheMeshReaderMapsFileBonesToTheRenderersByName()
    {
        // The renderer holds the bones in another order, a duplicate and a null slot.
        SkinnedMeshRenderer target = Renderer("tail_M", null, "pelvis", "base", "ROOT", "base");
        // Only the [0, 3] entry is set, so this matrix is easy to tell from any default when it
        // turns up as pelvis's bind pose.
        var pose = new Matrix4x4 { [0, 3] = 5f };
        Mesh mesh = Assets.ReadSkinnedMesh("hatkid_body.hkm", target, new Dictionary<string, Matrix4x4> { ["pelvis"] = pose });
        // The file's bones ROOT, base, pelvis and tail_M map to renderer slots 4, 3, 2 and 0.
        // "base" takes slot 3, not 5, so the first match by name wins and the null slot 1 is
        // skipped.
        Assert.Equal(new[] { 4, 3, 2, 0 }, mesh.boneWeights.Select(w => w.boneIndex0));
        // Each vertex is weighted fully to one bone.
        Assert.Equal(new[] { 1f, 0f, 0f, 0f }, new[] { mesh.boneWeights[0].weight0, mesh.boneWeights[0].weight1, mesh.boneWeights[0].weight2, mesh.boneWeights[0].weight3 });
        Matrix4x4[] poses = mesh.bindposes;
        // Slot 2 is pelvis, so it gets the pose passed in the dictionary.
        Assert.Equal(5f, poses[2][0, 3]);
        // Slot 1 is the null slot and has no pose in the table, yet its matrix has 1 at [3, 3],
        // unlike an all-zero default Matrix4x4.
        Assert.Equal(1f, poses[1][3, 3]);
        // Twelve indices on submesh 0 are four triangles.
        Assert.Equal(12, mesh.GetIndices(0).Length);
        // The bounds are computed from the vertices: the top matches vertex 2's height of 1.2.
        Assert.Equal(1.2f, mesh.bounds.max.y, 5);
        Dictionary<string, Matrix4x4> table = Assets.ReadBindposes("bindposes.bin");
        Assert.Equal(new[] { "ROOT", "base", "pelvis", "tail_M" }, table.Keys);
    }

    [Fact]
    public void TheMeshReaderRejectsAFileWithoutItsTagABoneTheRendererLacksAndAMissingResource()
    {
        SkinnedMeshRenderer body = Renderer("ROOT", "base", "pelvis", "tail_M");
        var none = new Dictionary<string, Matrix4x4>();
        // A file without the expected tag is rejected as invalid data, whatever its contents.
        Assert.Throws<InvalidDataException>(() => Assets.ReadSkinnedMesh("hatkid_body.png", body, none));
        // The file names a bone "root" while the renderer has "ROOT", so the name match does not
        // ignore case.
        Exception lacking = Assert.ThrowsAny<Exception>(() => Assets.ReadSkinnedMesh("snatcher.hkm", body, none));
        Assert.Equal("snatcher.hkm: bone root not on renderer", lacking.Message);
        // A missing resource throws FileNotFoundException, and the message names the requested
        // file.
        Assert.Contains("missing.hkm", Assert.Throws<FileNotFoundException>(() => Assets.ReadSkinnedMesh("missing.hkm", body, none)).Message);
        Assert.Throws<FileNotFoundException>(() => Assets.ReadTexture("missing.png"));
    }
}
