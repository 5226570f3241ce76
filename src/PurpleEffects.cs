/*
 * Scans the Acolyte and Lil Reaper addressable prefabs once, clones each effect or projectile
 * ghost that shows green into a recoloured copy, and registers the effect copies. Harmony prefixes
 * on both EffectManager.SpawnEffect overloads then swap a green effect for its copy when
 * OwnedByHatKid says it is hat kid's, using the prefab map at once and the index map only after
 * ResolveIndices runs at game load. Ghost copies go back to the caller as skin ghost replacements,
 * while a postfix on a ProjectileController lifecycle method attaches PurpleProjectile to tracked
 * projectiles so they are recoloured in place. Setup has to run before RoR2Application.onLoad
 * fires, or the index map, projectile indices and body indices are never filled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;

namespace HatKidAcolyte;

/// <summary>
/// Builds a purple copy of every green Acolyte effect, recognised by its materials, particle colours
/// or lights, and swaps it in at spawn when the effect belongs to hat kid. Projectile ghosts get
/// purple replacements, and tracked projectiles fired by hat kid are recoloured in place.
/// </summary>
static class PurpleEffects
{
    /// <summary>Address prefixes whose prefabs are scanned for green effects.</summary>
    static readonly string[] Prefixes = ["RoR2/DLC4/Acolyte", "RoR2/DLC4/LilReaper"];

    /// <summary>Projectile prefabs the Acolyte fires; the index set drives the ghost recolour.</summary>
    static readonly HashSet<GameObject> trackedProjectiles = [];
    /// <summary>
    /// Filled by ResolveIndices from trackedProjectiles; OnProjectileSpawned checks catalogIndex
    /// against it, so no projectile is tagged before the catalog has loaded.
    /// </summary>
    static readonly HashSet<int> trackedProjectileIndices = [];

    /// <summary>
    /// Both stay None until ResolveIndices runs; the nearest-body fallback in OwnedByHatKid matches
    /// bodies against these two.
    /// </summary>
    static BodyIndex acolyteIndex = BodyIndex.None;
    static BodyIndex lilReaperIndex = BodyIndex.None;

    /// <summary>
    /// Green effect prefab to its purple clone, filled in Setup; read by the ByPrefab patch and
    /// turned into purpleByIndex once the effect catalog exists.
    /// </summary>
    static readonly Dictionary<GameObject, GameObject> purpleByPrefab = [];
    /// <summary>
    /// Green to purple EffectIndex, empty until ResolveIndices; pairs where either prefab has no
    /// catalog index are left out.
    /// </summary>
    static readonly Dictionary<EffectIndex, EffectIndex> purpleByIndex = [];

    /// <summary>Recolours a tracked projectile, and its ghost once that exists, when its owner is
    /// hat kid; gives up after two seconds.</summary>
    internal class PurpleProjectile : MonoBehaviour
    {
        /// <summary>
        /// Time.time after which LateUpdate disables the component; reset on every enable, so a
        /// re-enabled projectile gets a fresh two-second window.
        /// </summary>
        float until;
        /// <summary>
        /// Keeps the projectile itself from being recoloured again on later frames while its ghost
        /// is still awaited.
        /// </summary>
        bool doneSelf;
        ProjectileController pc;

        void OnEnable()
        {
            until = Time.time + 2f;
            doneSelf = false;
            pc = GetComponent<ProjectileController>();
        }

        /// <summary>
        /// Runs each frame until the ghost is recoloured, the owner turns out not to be hat kid, or
        /// the window runs out; whichever comes first disables the component.
        /// </summary>
        void LateUpdate()
        {
            if (!pc || Time.time > until)
            {
                enabled = false;
                return;
            }
            if (!pc.owner)
            {
                // The owner may not be set yet, so wait rather than give up.
                return;
            }
            var body = pc.owner.GetComponent<CharacterBody>();
            // An owner with no body, or one that is not hat kid, ends the check for this enable.
            if (!body || !HatKidController.IsHatKid(body))
            {
                enabled = false;
                return;
            }
            if (!doneSelf)
            {
                doneSelf = true;
                Purple.All(gameObject);
            }
            // The ghost may appear some frames after the projectile, so the component stays
            // enabled until it exists, then recolours it once and stops.
            if (pc.ghost)
            {
                Purple.All(pc.ghost.gameObject);
                enabled = false;
            }
        }
    }

    /// <summary>
    /// Projectiles in skip are still tracked for in-place recolouring but get no ghost replacement.
    /// An effect only enters purpleByPrefab when ContentAddition.AddEffect accepts the clone. A
    /// prefab with both an EffectComponent and a ProjectileController goes through both branches.
    /// </summary>
    public static SkinDefParams.ProjectileGhostReplacement[] Setup(Harmony harmony, ICollection<GameObject> skip)
    {
        var stopwatch = Stopwatch.StartNew();
        var replacements = new List<SkinDefParams.ProjectileGhostReplacement>();
        var effects = 0;

        foreach (var key in AcolyteKeys())
        {
            GameObject root;
            // Blocks until the asset is loaded; a key whose load throws is skipped.
            try { root = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion(); }
            catch { continue; } // a prefab that can't be loaded isn't worth a crash

            if (root)
            {
                // The ContainsKey test keeps a prefab that is reached twice from being cloned
                // twice.
                if (root.GetComponent<EffectComponent>() && !purpleByPrefab.ContainsKey(root) && HasGreen(root))
                {
                    var purple = PrefabAPI.InstantiateClone(root, root.name + "HatKidPurple", false);
                    Purple.All(purple);
                    if (ContentAddition.AddEffect(purple))
                    {
                        purpleByPrefab[root] = purple;
                        effects++;
                    }
                }

                var pc = root.GetComponent<ProjectileController>();
                // Tracked whether or not its ghost is green, since PurpleProjectile also recolours
                // the projectile object itself.
                if (pc) trackedProjectiles.Add(root);
                if (pc && !skip.Contains(root))
                {
                    var ghost = Ghost(pc);
                    // Ghost can return null; only ghosts with something green get a purple copy.
                    if (ghost && HasGreen(ghost))
                    {
                        var purple = PrefabAPI.InstantiateClone(ghost, ghost.name + "HatKidPurple", false);
                        Purple.All(purple);
                        replacements.Add(new SkinDefParams.ProjectileGhostReplacement
                        {
                            projectilePrefab = root,
                            projectileGhostReplacementPrefab = purple
                        });
                    }
                }
            }
        }

        // Patched after the maps are filled; the prefixes read purpleByPrefab at once and
        // purpleByIndex once ResolveIndices fills it.
        harmony.PatchAll(typeof(SpawnPatches));
        PatchProjectileSpawn(harmony);
        RoR2Application.onLoad += ResolveIndices;

        HatKidAcolytePlugin.Log.LogInfo($"Purple effects: {effects} effects, {replacements.Count} projectile ghosts ({stopwatch.ElapsedMilliseconds} ms)");
        return replacements.ToArray();
    }

    static IEnumerable<string> AcolyteKeys()
    {
        var keys = new HashSet<string>();
        foreach (var locator in Addressables.ResourceLocators)
        {
            foreach (var obj in locator.Keys)
            {
                // The added slash keeps a prefix from matching a folder whose name merely begins
                // with it.
                if (obj is string key && key.EndsWith(".prefab") && Prefixes.Any(p => key.StartsWith(p + "/")))
                    keys.Add(key);
            }
        }
        // The HashSet drops keys listed by several locators, and sorting makes the scan run in the
        // same order each launch.
        return keys.OrderBy(k => k);
    }

    /// <summary>The ghost a projectile spawns: the public prefab field when the game sets it, else
    /// one of its asset references loaded from its runtime key.</summary>
    static GameObject Ghost(ProjectileController pc)
    {
        if (pc.ghostPrefab) return pc.ghostPrefab;
        // Falls back to instance fields of any visibility whose name contains ghost in any case,
        // taking the first AssetReference with a valid runtime key and loading it synchronously.
        foreach (var field in typeof(ProjectileController).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (field.Name.IndexOf("ghost", StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (field.GetValue(pc) is AssetReference asset)
            {
                if (asset.RuntimeKeyIsValid())
                    return Addressables.LoadAssetAsync<GameObject>(asset.RuntimeKey).WaitForCompletion();
            }
        }
        // Null when neither the prefab field nor any ghost asset reference gives a ghost.
        return null;
    }

    /// <summary>True for a green effect, found on a material, a particle trail, a particle colour, or a light.</summary>
    static bool HasGreen(GameObject go)
    {
        // A material counts as green when Purple.Material returns a different material for it, so
        // this test follows whatever Purple.Material chooses to change.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            foreach (var m in r.sharedMaterials)
                if (m && Purple.Material(m) != m) return true;
            if (r is ParticleSystemRenderer p && p.trailMaterial && Purple.Material(p.trailMaterial) != p.trailMaterial) return true;
        }
        // Checks the start colour and, only when that module is enabled, colour over lifetime;
        // other particle colour modules are not examined.
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (Green(ps.main.startColor)) return true;
            if (ps.colorOverLifetime.enabled && Green(ps.colorOverLifetime.color)) return true;
        }
        foreach (var light in go.GetComponentsInChildren<Light>(true))
            if (Purple.IsGreen(light.color)) return true;
        return false;
    }

    /// <summary>
    /// True if any colour a MinMaxGradient can hold is green: the single colour, both ends of the
    /// random range, or a colour key of either gradient; alpha keys are ignored.
    /// </summary>
    static bool Green(ParticleSystem.MinMaxGradient g)
    {
        return Purple.IsGreen(g.color) || Purple.IsGreen(g.colorMin) || Purple.IsGreen(g.colorMax)
            || (g.gradient != null && g.gradient.colorKeys.Any(k => Purple.IsGreen(k.color)))
            || (g.gradientMax != null && g.gradientMax.colorKeys.Any(k => Purple.IsGreen(k.color)));
    }

    /// <summary>
    /// Runs on RoR2Application.onLoad, once the body, projectile and effect catalogs exist, turning
    /// what Setup gathered into the indices the spawn hooks compare against.
    /// </summary>
    static void ResolveIndices()
    {
        acolyteIndex = BodyCatalog.FindBodyIndex("AcolyteBody");
        lilReaperIndex = BodyCatalog.FindBodyIndex("LilReaperBody");
        foreach (var prefab in trackedProjectiles)
        {
            var index = ProjectileCatalog.GetProjectileIndex(prefab);
            // Prefabs the projectile catalog does not know give a negative index and are skipped.
            if (index >= 0) trackedProjectileIndices.Add(index);
        }
        foreach (var pair in purpleByPrefab)
        {
            var greenIndex = EffectCatalog.FindEffectIndexFromPrefab(pair.Key);
            var purpleIndex = EffectCatalog.FindEffectIndexFromPrefab(pair.Value);
            // A pair is kept only when both prefabs resolved; the prefab overload still swaps
            // through purpleByPrefab either way.
            if (greenIndex != EffectIndex.Invalid && purpleIndex != EffectIndex.Invalid)
                purpleByIndex[greenIndex] = purpleIndex;
        }
    }

    /// <summary>Whether an effect belongs to hat kid: the body its root object belongs to decides;
    /// without one, the closest Acolyte or Lil Reaper body to its origin decides.</summary>
    static bool OwnedByHatKid(EffectData data)
    {
        // Null effect data has neither root nor origin, so it is treated as not hat kid's.
        if (data == null) return false;
        var root = data.rootObject;
        if (root)
        {
            // Tries the root, then its parents, then a parent CharacterModel's body; the first
            // body found decides and the nearest-body search is skipped.
            var body = root.GetComponent<CharacterBody>() ?? root.GetComponentInParent<CharacterBody>();
            if (!body)
            {
                var model = root.GetComponentInParent<CharacterModel>();
                body = model ? model.body : null;
            }
            if (body) return HatKidController.IsHatKid(body);
        }

        // Without a body, the nearest live Acolyte or Lil Reaper by squared distance to
        // data.origin decides. Example: bodies 3 m and 5 m away give 9 and 25, so the one at 3 m
        // wins. With no such body the result is false.
        CharacterBody closest = null;
        var best = float.MaxValue;
        foreach (var body in CharacterBody.readOnlyInstancesList)
        {
            // Before ResolveIndices runs both indices are None, so only a body whose index is also
            // None could match.
            if (!body || (body.bodyIndex != acolyteIndex && body.bodyIndex != lilReaperIndex)) continue;
            var d = (body.corePosition - data.origin).sqrMagnitude;
            if (d < best) { best = d; closest = body; }
        }
        return closest && HatKidController.IsHatKid(closest);
    }

    /// <summary>Effects only; projectiles use the ghost swap instead.</summary>
    [HarmonyPatch]
    static class SpawnPatches
    {
        /// <summary>
        /// Rewriting the ref argument in a prefix makes the original method spawn the purple clone
        /// instead.
        /// </summary>
        [HarmonyPatch(typeof(EffectManager), nameof(EffectManager.SpawnEffect), typeof(GameObject), typeof(EffectData), typeof(bool))]
        [HarmonyPrefix]
        static void ByPrefab(ref GameObject effectPrefab, EffectData effectData)
        {
            if (effectPrefab && purpleByPrefab.TryGetValue(effectPrefab, out var purple) && OwnedByHatKid(effectData))
                effectPrefab = purple;
        }

        /// <summary>
        /// Same swap for callers passing an EffectIndex; does nothing until ResolveIndices has
        /// filled purpleByIndex.
        /// </summary>
        [HarmonyPatch(typeof(EffectManager), nameof(EffectManager.SpawnEffect), typeof(EffectIndex), typeof(EffectData), typeof(bool))]
        [HarmonyPrefix]
        static void ByIndex(ref EffectIndex effectIndex, EffectData effectData)
        {
            if (purpleByIndex.TryGetValue(effectIndex, out var purple) && OwnedByHatKid(effectData))
                effectIndex = purple;
        }
    }

    static void PatchProjectileSpawn(Harmony harmony)
    {
        var postfix = new HarmonyMethod(typeof(PurpleEffects).GetMethod(nameof(OnProjectileSpawned),
            BindingFlags.Static | BindingFlags.NonPublic));

        // Patches only the first of Start, OnEnable and Awake that AccessTools finds, so the
        // postfix runs once per call of that single method.
        foreach (var name in new[] { "Start", "OnEnable", "Awake" })
        {
            var method = AccessTools.Method(typeof(ProjectileController), name);
            if (method == null) continue;
            harmony.Patch(method, postfix: postfix);
            HatKidAcolytePlugin.Log.LogInfo($"Purple projectiles: hooked ProjectileController.{name}");
            return;
        }
        // Reached only when none of the three exists; effects still turn purple, but tracked
        // projectiles are never tagged.
        HatKidAcolytePlugin.Log.LogWarning("Purple projectiles: no ProjectileController spawn method to hook");
    }

    static void OnProjectileSpawned(ProjectileController __instance)
    {
        if (!__instance) return;
        // Only projectiles whose index came from an Acolyte or Lil Reaper prefab get the
        // component; the owner check is left to PurpleProjectile.
        if (!trackedProjectileIndices.Contains(__instance.catalogIndex)) return;
        // Keeps a second component off the object when the hooked method runs on it again.
        if (__instance.GetComponent<PurpleProjectile>()) return;
        __instance.gameObject.AddComponent<PurpleProjectile>();
    }
}
