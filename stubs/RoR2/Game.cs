// Stand-in for the game (no registry serves it): the body, model and skin types, effects and
// projectiles with their catalogs, and the run, user, console and network helpers the plug-in reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ConVar;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum EffectIndex { Invalid = -1 }

    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instancesList = new();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instancesList;

        public BodyIndex bodyIndex = BodyIndex.None;
        public bool isPlayerControlled, hasEffectiveAuthority;
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public Vector3 corePosition => transform.position;

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    /// <summary>Writes each renderer's default material back to it every frame.</summary>
    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];

        /// <summary>
        /// Only the material is restored; defaultShadowCastingMode and ignoreOverlays are never
        /// applied, whereas the game's CharacterModel also sets shadow casting and adds overlay
        /// materials.
        /// </summary>
        void LateUpdate()
        {
            foreach (RendererInfo info in baseRendererInfos)
                if (info.renderer && info.renderer.sharedMaterial != info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;

        public void ApplySkin(int skinIndex)
        {
            currentSkinIndex = skinIndex;
            if (skinIndex >= 0 && skinIndex < skins.Length) skins[skinIndex].Apply(gameObject);
        }
    }

    public class SkinDef : UnityEngine.Object
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public SkinDefParams skinDefParams;

        /// <summary>
        /// Base skins first, then this skin's renderer infos, meshes and activations, each found on
        /// the model by its path under rootObject.
        /// </summary>
        public void Apply(GameObject model)
        {
            foreach (SkinDef baseSkin in baseSkins) baseSkin.Apply(model);
            T Twin<T>(Component c) where T : Component
            {
                var path = new List<string>();
                for (Transform t = c.transform; t && t != rootObject.transform; t = t.parent) path.Insert(0, t.name);
                Transform found = path.Count == 0 ? model.transform : model.transform.Find(string.Join("/", path));
                return found ? found.GetComponent<T>() : null;
            }
            var characterModel = model.GetComponent<CharacterModel>();
            foreach (CharacterModel.RendererInfo info in skinDefParams.rendererInfos)
            {
                Renderer r = Twin<Renderer>(info.renderer);
                if (!r) continue;
                r.sharedMaterial = info.defaultMaterial;
                var twin = info;
                twin.renderer = r;
                int i = Array.FindIndex(characterModel.baseRendererInfos, b => b.renderer == r);
                if (i >= 0) characterModel.baseRendererInfos[i] = twin;
                else characterModel.baseRendererInfos = characterModel.baseRendererInfos.Append(twin).ToArray();
            }
            foreach (SkinDefParams.MeshReplacement m in skinDefParams.meshReplacements)
            {
                if (Twin<SkinnedMeshRenderer>(m.renderer) is { } skinned && skinned) skinned.sharedMesh = m.mesh;
                else if (Twin<MeshFilter>(m.renderer) is { } filter && filter) filter.sharedMesh = m.mesh;
            }
            foreach (SkinDefParams.GameObjectActivation a in skinDefParams.gameObjectActivations)
                if (Twin<Transform>(a.gameObject.transform) is { } t && t) t.gameObject.SetActive(a.shouldActivate);
        }
    }

    public class SkinDefParams : UnityEngine.Object
    {
        public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        public struct ProjectileGhostReplacement { public GameObject projectilePrefab, projectileGhostReplacementPrefab; }
        public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        public struct MinionSkinReplacement { public GameObject minionBodyPrefab; public SkinDef minionSkin; }

        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public GameObjectActivation[] gameObjectActivations;
        public MinionSkinReplacement[] minionSkinReplacements;
    }

    public class HitBox : MonoBehaviour { }
    public class ItemDisplay : MonoBehaviour { }
    public class VFXAttributes : MonoBehaviour { }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
    }

    public class EffectData
    {
        public Vector3 origin;
        public GameObject rootObject;
    }

    public static class EffectCatalog
    {
        internal static readonly List<GameObject> added = new();
        static GameObject[] effects = new GameObject[0];

        internal static void Build(IEnumerable<GameObject> gameEffects) => effects = gameEffects.Concat(added).ToArray();
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab) => (EffectIndex)Array.IndexOf(effects, prefab);
        public static GameObject GetEffectPrefab(EffectIndex index) => index >= 0 && (int)index < effects.Length ? effects[(int)index] : null;
    }

    public static class EffectManager
    {
        /// <summary>Spawns the effect at its origin.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) => Spawn(effectPrefab, effectData);

        /// <summary>
        /// Neither overload uses transmit, so effects only spawn locally, while the game sends
        /// transmitted effects from the server to clients.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit) => Spawn(EffectCatalog.GetEffectPrefab(effectIndex), effectData);

        static void Spawn(GameObject prefab, EffectData data)
        {
            if (!prefab) return;
            GameObject effect = UnityEngine.Object.Instantiate(prefab);
            effect.transform.position = data?.origin ?? Vector3.zero;
            effect.GetComponent<EffectComponent>().effectData = data;
        }
    }

    public static class BodyCatalog
    {
        static GameObject[] bodies = new GameObject[0];

        internal static void Build(IEnumerable<GameObject> prefabs)
        {
            bodies = prefabs.ToArray();
            for (int i = 0; i < bodies.Length; i++) bodies[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(bodies, b => b.name == bodyName);
    }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new();
        public static string GetString(string token) => strings.TryGetValue(token, out string s) ? s : token;
    }

    public class LocalUser
    {
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        static readonly LocalUser first = new();
        /// <summary>
        /// Always the same LocalUser, even before any user exists; the game returns null when there
        /// is no local user.
        /// </summary>
        public static LocalUser GetFirstLocalUser() => first;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        void OnEnable() => instance = this;
        void OnDisable() => instance = instance == this ? null : instance;
    }

    public static class PauseManager
    {
        public static bool isPaused;
    }

    public static class Util
    {
        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) => ClientScene.FindLocalObject(networkInstanceId);
    }

    public static class NetworkExtensions
    {
        public static NetworkInstanceId ReadNetworkId(this NetworkReader reader) => new(reader.ReadUInt32());
    }

    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        readonly Dictionary<string, BaseConVar> convars = new();

        void Awake()
        {
            instance = this;
            // Only these two convars exist, both "100"; FindConVar gives null for any other name,
            // many of which the game defines.
            foreach (string name in new[] { "volume_master", "volume_sfx" }) convars[name] = new BaseConVar(name, "100");
        }

        public BaseConVar FindConVar(string name) => convars.TryGetValue(name, out BaseConVar c) ? c : null;
    }
}

namespace RoR2.ConVar
{
    public class BaseConVar
    {
        public readonly string name;
        string value;
        public BaseConVar(string name, string value) { this.name = name; this.value = value; }
        public string GetString() => value;
        public void SetString(string newValue) => value = newValue;
    }
}

namespace RoR2.Projectile
{
    public class ProjectileGhostController : MonoBehaviour { }

    /// <summary>Spawns its ghost in Start, taking the owner's current skin's replacement where there is one.</summary>
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public GameObject ghostPrefab;
        public AssetReference ghostPrefabReference;
        public int catalogIndex = -1;
        public ProjectileGhostController ghost;

        void Start()
        {
            GameObject prefab = ghostPrefab ? ghostPrefab
                : ghostPrefabReference != null ? Addressables.LoadAssetAsync<GameObject>(ghostPrefabReference.RuntimeKey).WaitForCompletion() : null;
            GameObject self = ProjectileCatalog.GetProjectilePrefab(catalogIndex);
            CharacterBody body = owner ? owner.GetComponent<CharacterBody>() : null;
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            ModelSkinController skins = model ? model.GetComponent<ModelSkinController>() : null;
            if (skins && skins.currentSkinIndex >= 0 && skins.currentSkinIndex < skins.skins.Length)
                foreach (SkinDefParams.ProjectileGhostReplacement r in skins.skins[skins.currentSkinIndex].skinDefParams.projectileGhostReplacements)
                    if (r.projectilePrefab == self) prefab = r.projectileGhostReplacementPrefab;
            if (!prefab) return;
            GameObject spawned = Instantiate(prefab);
            spawned.transform.position = transform.position;
            ghost = spawned.GetComponent<ProjectileGhostController>() ?? spawned.AddComponent<ProjectileGhostController>();
        }
    }

    public static class ProjectileCatalog
    {
        static GameObject[] projectiles = new GameObject[0];

        internal static void Build(IEnumerable<GameObject> prefabs)
        {
            projectiles = prefabs.ToArray();
            for (int i = 0; i < projectiles.Length; i++) projectiles[i].GetComponent<ProjectileController>().catalogIndex = i;
        }

        public static int GetProjectileIndex(GameObject prefab) => Array.IndexOf(projectiles, prefab);
        public static GameObject GetProjectilePrefab(int index) => index >= 0 && index < projectiles.Length ? projectiles[index] : null;
    }
}

/// <summary>The spring bone the game's models use; only its settings are stood in.</summary>
public class DynamicBone : MonoBehaviour
{
    public Transform m_Root;
    public float m_UpdateRate = 60f, m_Damping = 0.1f, m_Elasticity = 0.1f, m_Stiffness = 0.1f, m_Inert, m_Radius;
    public Vector3 m_Gravity;
}
