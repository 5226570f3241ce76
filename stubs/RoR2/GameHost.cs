// Stand-in for the game's content and its host side (no registry serves the game): the Acolyte's
// assets under their addressable keys, blank, small and plain, and what the start and the tests
// do in place of the game: load content and plug-ins, build the catalogs, start a run, spawn
// Acolytes, fire projectiles, and show or hide the second form.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using static UnityEngine.ParticleSystem;

namespace RoR2;

public static class GameHost
{
    public const string Acolyte = "RoR2/DLC4/Acolyte/";
    /// <summary>The game's addressable content.</summary>
    public static readonly ResourceLocationMap Content = new();
    static GameObject prefabs;
    /// <summary>An inactive holder: prefabs under it never run.</summary>
    public static Transform Prefabs => prefabs.transform;
    public static readonly Color Green = new(0.25f, 0.9f, 0.45f);

    public static void LoadContent()
    {
        prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        Addressables.AddResourceLocator(Content);
        new GameObject("Console").AddComponent<Console>();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("Main Camera").AddComponent<Camera>();
        Language.strings["ACOLYTE_SKIN_DEFAULT_NAME"] = "Default";

        var standard = new Shader("Standard", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
            ("_NormalTex", ShaderPropertyType.Texture), ("_NormalStrength", ShaderPropertyType.Float), ("_EmColor", ShaderPropertyType.Color),
            ("_EmTex", ShaderPropertyType.Texture), ("_EmPower", ShaderPropertyType.Float), ("_FresnelRamp", ShaderPropertyType.Texture),
            ("_LimbRemovalOn", ShaderPropertyType.Float), ("_EnableCutout", ShaderPropertyType.Float));
        var cloud = new Shader("CloudRemap", ("_TintColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_RemapTex", ShaderPropertyType.Texture));
        var body = new Material(standard) { name = "matAcolyteBody" };
        body.SetColor("_Color", Color.white);
        body.SetTexture("_MainTex", Fill("texAcolyteBody", new Color(0.5f, 0.5f, 0.5f)));
        body.SetTexture("_NormalTex", Fill("texAcolyteNormal", new Color(0.5f, 0.5f, 1f)));
        body.SetTexture("_FresnelRamp", Fill("texAcolyteRamp", Green));
        body.SetFloat("_LimbRemovalOn", 1f);
        body.EnableKeyword("LIMBREMOVAL");
        Content.Add(Acolyte + "matAcolyteBody.mat", body);
        var spectral = new Material(cloud) { name = "matAcolyteSpectral" };
        spectral.SetColor("_TintColor", new Color(0.5f, 2f, 0.9f));
        spectral.SetTexture("_RemapTex", Fill("texAcolyteRemap", Green));
        var harvester = new Material(standard) { name = "matHarvester" };
        harvester.SetColor("_Color", Color.white);

        Content.Add(Acolyte + "AcolyteBody.prefab", AcolyteBody(body, spectral, harvester));

        GameObject swing = Prefab("AcolyteSwingEffect");
        swing.AddComponent<EffectComponent>();
        swing.AddComponent<VFXAttributes>();
        Particles(swing.transform, "Particles", spectral);
        Node("Light", swing.transform).gameObject.AddComponent<Light>().color = Green;

        GameObject glaiveGhost = Prefab("GlaiveProjectileGhost");
        glaiveGhost.AddComponent<ProjectileGhostController>();
        Particles(Node("Transform", glaiveGhost.transform), "Weapon", spectral);
        Projectile("GlaiveProjectile").ghostPrefab = glaiveGhost;

        GameObject javelinGhost = Prefab("JavelinGhost");
        javelinGhost.AddComponent<ProjectileGhostController>();
        Transform javelin = Node("Javelin", javelinGhost.transform);
        javelin.gameObject.AddComponent<MeshFilter>().sharedMesh = Mesh("Javelin", new Vector3(-0.2f, 0, -1), new Vector3(0.2f, 0, 1), new Vector3(0, 0.3f, 1));
        javelin.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { harvester, spectral };
        Projectile("JavelinProjectile").ghostPrefab = javelinGhost;

        GameObject soulGhost = Prefab("SoulProjectileGhost");
        soulGhost.AddComponent<ProjectileGhostController>();
        Particles(soulGhost.transform, "Particles", spectral);
        ProjectileController soul = Projectile("SoulProjectile");
        soul.ghostPrefabReference = new AssetReference(Acolyte + "SoulProjectileGhost.prefab");
        var trail = Node("Trail", soul.transform).gameObject.AddComponent<TrailRenderer>();
        trail.colorGradient.SetKeys(new[] { new GradientColorKey(Green, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f) });
        trail.sharedMaterial = spectral;
    }

    static GameObject AcolyteBody(Material body, Material spectral, Material harvester)
    {
        GameObject prefab = Prefab("AcolyteBody");
        var characterBody = prefab.AddComponent<CharacterBody>();
        prefab.AddComponent<NetworkIdentity>();
        Transform model = Node("mdlAcolyteHarvester", Node("ModelBase", prefab.transform));
        prefab.AddComponent<ModelLocator>().modelTransform = model;
        var characterModel = model.gameObject.AddComponent<CharacterModel>();
        characterModel.body = characterBody;
        var infos = new List<CharacterModel.RendererInfo>();
        void Skinned(Transform parent, string name, Material material, Transform[] bones)
        {
            var r = Node(name, parent).gameObject.AddComponent<SkinnedMeshRenderer>();
            r.bones = bones;
            r.sharedMesh = Mesh(name, Vector3.zero, Vector3.right, Vector3.up);
            r.sharedMaterial = material;
            infos.Add(new CharacterModel.RendererInfo { renderer = r, defaultMaterial = material, defaultShadowCastingMode = ShadowCastingMode.On });
        }

        Transform acolyte = Node("mdlAcolyte", model);
        Transform[] armature = Chain(acolyte, "Armature", "ROOT", "base", "pelvis", "tail_M");
        foreach (string name in new[] { "acolyte_geo", "acolyte_eyes", "Acolyte_Weapon_geo" }) Skinned(acolyte, name, body, armature);
        foreach (string name in new[] { "left_arm", "right_arm", "horns", "Harvester_Weapon_blade", "Harvester_Weapon_low" }) Skinned(acolyte, name, spectral, new Transform[0]);
        var glow = new MaterialPropertyBlock();
        glow.SetColor("_EmColor", Green);
        glow.SetTexture("_RemapTex", Fill("texSpectralGlow", Green));
        acolyte.Find("left_arm").GetComponent<Renderer>().SetPropertyBlock(glow);
        Transform hitboxes = Node("Hitboxes", acolyte);
        hitboxes.localPosition = new Vector3(1f, 0f, 0f);
        hitboxes.localScale = new Vector3(2f, 2f, 2f);
        Node("SwingHitBox", hitboxes).gameObject.AddComponent<HitBox>();
        Node("TailHitBox", armature[3]).gameObject.AddComponent<HitBox>();
        Node("BackHitBox", Node("BackHitboxes", Node("mdlAcolyteBackpack", acolyte))).gameObject.AddComponent<HitBox>();

        Transform second = Node("mdlHarvester", model);
        second.gameObject.SetActive(false);
        Transform[] harvesterArmature = Chain(second, "HarvesterArmature", "root", "spine");
        foreach (string name in new[] { "Harvester_Body", "cyrstals", "horns", "inner_cloak", "Harvester_Head_Main", "Harvester_Head_Main_Eyes",
            "Harvester_Head_False", "Harvester_Head_False_Eyes", "Harvester_Weapon", "Harvester_Weapon_blade", "Symbol", "ring" })
            Skinned(second, name, harvester, harvesterArmature);

        characterModel.baseRendererInfos = infos.ToArray();
        model.gameObject.AddComponent<ModelSkinController>().skins = new[]
        {
            new SkinDef
            {
                name = "skinAcolyteDefault", nameToken = "ACOLYTE_SKIN_DEFAULT_NAME", rootObject = model.gameObject,
                skinDefParams = new SkinDefParams
                {
                    rendererInfos = infos.ToArray(), meshReplacements = new SkinDefParams.MeshReplacement[0],
                    projectileGhostReplacements = new SkinDefParams.ProjectileGhostReplacement[0],
                    gameObjectActivations = new SkinDefParams.GameObjectActivation[0]
                }
            }
        };
        return prefab;
    }

    static GameObject Prefab(string name)
    {
        GameObject prefab = Node(name, Prefabs).gameObject;
        Content.Add(Acolyte + name + ".prefab", prefab);
        return prefab;
    }

    static ProjectileController Projectile(string name)
    {
        GameObject prefab = Prefab(name);
        prefab.AddComponent<NetworkIdentity>();
        return prefab.AddComponent<ProjectileController>();
    }

    static void Particles(Transform parent, string name, Material material)
    {
        var ps = Node(name, parent).gameObject.AddComponent<ParticleSystem>();
        MainModule main = ps.main;
        main.startColor = new MinMaxGradient(Green);
        ps.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = material;
    }

    static Transform Node(string name, Transform parent)
    {
        var node = new GameObject(name).transform;
        node.SetParent(parent, false);
        return node;
    }

    /// <summary>Each name a child of the one before.</summary>
    static Transform[] Chain(Transform parent, string holder, params string[] names)
    {
        parent = Node(holder, parent);
        return names.Select(n => parent = Node(n, parent)).ToArray();
    }

    static Mesh Mesh(string name, params Vector3[] vertices)
    {
        var mesh = new Mesh { name = name, vertices = vertices, normals = vertices.Select(_ => Vector3.up).ToArray(), uv = new Vector2[vertices.Length] };
        mesh.SetIndices(Enumerable.Range(0, vertices.Length).ToArray(), MeshTopology.Triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A small texture of one colour, not readable, as the game's are.</summary>
    static Texture2D Fill(string name, Color color)
    {
        var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = name };
        tex.SetPixels32(Enumerable.Repeat((Color32)color, 64).ToArray());
        tex.Apply(false, true);
        return tex;
    }

    /// <summary>The prefab under the key (a name under the Acolyte's folder).</summary>
    public static GameObject Load(string name) => Addressables.LoadAssetAsync<GameObject>(Acolyte + name + ".prefab").WaitForCompletion();

    public static void LoadPlugins(Assembly assembly) => Chainloader.Load(assembly);

    /// <summary>Builds the body, projectile and effect catalogs, then fires RoR2Application.onLoad.</summary>
    public static void BuildCatalogs()
    {
        GameObject[] all = Content.Keys.Select(k => Addressables.LoadAssetAsync<GameObject>(k).WaitForCompletion()).Where(g => g).ToArray();
        BodyCatalog.Build(all.Where(g => g.GetComponent<CharacterBody>()));
        ProjectileCatalog.Build(all.Where(g => g.GetComponent<ProjectileController>()));
        EffectCatalog.Build(all.Where(g => g.GetComponent<EffectComponent>()));
        RoR2Application.onLoad?.Invoke();
    }

    public static void StartRun()
    {
        // The flag is set by hand here with no server started, while Unity's networking sets
        // NetworkServer.active only when a server starts.
        NetworkServer.active = true;
        new GameObject("Run").AddComponent<Run>();
    }

    /// <summary>A player's Acolyte, the local one or another player's, in the given skin.</summary>
    public static CharacterBody SpawnAcolyte(bool local, Vector3 position, int skinIndex)
    {
        CharacterBody body = Object.Instantiate(Load("AcolyteBody").GetComponent<CharacterBody>());
        body.transform.position = position;
        body.isPlayerControlled = true;
        body.hasEffectiveAuthority = local;
        if (local) LocalUserManager.GetFirstLocalUser().cachedBody = body;
        body.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(skinIndex);
        return body;
    }

    /// <summary>Fires the projectile of that name; its ghost spawns in its first frame.</summary>
    public static ProjectileController Fire(CharacterBody owner, string name)
    {
        ProjectileController projectile = Object.Instantiate(Load(name).GetComponent<ProjectileController>());
        projectile.owner = owner.gameObject;
        projectile.transform.position = owner.corePosition;
        return projectile;
    }

    public static void ShowSecondForm(CharacterBody body, bool shown) =>
        body.modelLocator.modelTransform.Find("mdlHarvester").gameObject.SetActive(shown);
}
