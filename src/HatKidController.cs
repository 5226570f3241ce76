using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace HatKidAcolyte
{
    /// <summary>
    /// Puts Hat Kid inside the Acolyte, and keeps her there.
    ///
    /// Hat Kid is the Acolyte's own model with different textures, so the work is knowing which of
    /// the skin's renderers belong to her and swapping the handful of meshes that differ. The blade
    /// becomes the Snatcher's mesh and the hidden Harvester parts are emptied.
    ///
    /// It runs after the animator each frame, and the mesh is swapped back every frame rather than
    /// once, since the model can be rebuilt.
    /// </summary>
    /// <remarks>
    /// It lives on the model rather than the body so that it comes off when the model does.
    /// </remarks>
    [DefaultExecutionOrder(10000)]
    public class HatKidController : MonoBehaviour
    {
        /// <summary>
        /// The Hat Kid skin these renderers belong to. Null until it has been set up.
        /// </summary>
        internal static SkinDef skin;

        /// <summary>
        /// Taken as it stands: sharedMesh is only written when it differs from this, so it is
        /// compared by reference every frame.
        /// </summary>
        internal static Mesh snatcherMesh;
        /// <summary>
        /// Put on every found hidden Harvester part each frame, which keeps those parts drawing
        /// nothing while it has no geometry.
        /// </summary>
        internal static Mesh emptyMesh;
        internal static Material snatcherMaterial;
        /// <summary>
        /// Paths under mdlHarvester. Names that resolve to no SkinnedMeshRenderer are dropped in
        /// Awake, so a stale name costs nothing.
        /// </summary>
        internal static string[] hiddenHarvesterParts;

        internal static byte[] snatcherVoice;
        /// <summary>
        /// Indexed by NextHatKidLine. A null array or an empty one means no Hat Kid lines play.
        /// </summary>
        internal static byte[][] hatKidVoices;
        internal static Texture2D normalFace;
        internal static Texture2D smugFace;

        /// <summary>
        /// Applied uniformly on all three axes. Hitboxes are divided by it to undo the shrink, so
        /// at 0.9 a hitbox at local x 1 is written back as about 1.11 and sits in the same place in
        /// the world.
        /// </summary>
        const float HatKidScale = 0.9f;

        ModelSkinController skinController;
        CharacterModel characterModel;
        SkinnedMeshRenderer harvesterBody;
        SkinnedMeshRenderer[] hidden;
        Renderer[] alwaysPurple;
        Renderer umbrella;
        Renderer face;
        MonoBehaviour emoteRig;
        Transform hatKidForm;
        /// <summary>
        /// Lets the emote rig search run at most once a second while no rig is found.
        /// </summary>
        float nextEmoteRigSearch;
        bool smug;
        MaterialPropertyBlock block;
        bool initialised;
        /// <summary>
        /// Whether the Harvester body was shown last frame. A change in it is what triggers a voice
        /// line.
        /// </summary>
        bool wasSnatcher;
        /// <summary>
        /// Set before cape and scale setup run, so each runs once per controller even where it
        /// returns early.
        /// </summary>
        bool capeReady;
        float nextEffectScan;

        /// <summary>
        /// The hitbox transforms under the scaled model, with the position and scale last written to
        /// each, so the shrink can be undone on them and the hitboxes keep their full size.
        /// </summary>
        readonly Dictionary<Transform, (Vector3, Vector3)> hitboxes = new Dictionary<Transform, (Vector3, Vector3)>();
        /// <summary>
        /// Far enough in the past that the first swap is never held back by the 1.5 second gap.
        /// </summary>
        float lastVoiceTime = -999f;
        /// <summary>
        /// -1 means no line yet, so any first roll is accepted.
        /// </summary>
        int lastHatKidLine = -1;

        /// <summary>
        /// True while the body's model is wearing Hat Kid.
        /// </summary>
        public static bool IsHatKid(CharacterBody body)
        {
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            HatKidController controller = model ? model.GetComponent<HatKidController>() : null;
            return controller && controller.SkinActive;
        }

        void Awake()
        {
            skinController = GetComponent<ModelSkinController>();
            characterModel = GetComponent<CharacterModel>();
            harvesterBody = Find("mdlHarvester/Harvester_Body");
            // Awake reads this static and throws if it is still null, so it has to be filled
            // before the controller is added.
            hidden = hiddenHarvesterParts
                .Select(n => Find("mdlHarvester/" + n))
                .Where(r => r)
                .ToArray();
            umbrella = Find("mdlAcolyte/Acolyte_Weapon_geo");
            face = Find("mdlAcolyte/acolyte_eyes");
            // The Harvester body is always recoloured, along with whichever spectral parts exist
            // on this model.
            alwaysPurple = spectralParts
                .Select(p => transform.Find(p))
                .Where(t => t)
                .Select(t => t.GetComponent<Renderer>())
                .Concat(new Renderer[] { harvesterBody })
                .Where(r => r)
                .ToArray();
        }

        SkinnedMeshRenderer Find(string path)
        {
            Transform t = transform.Find(path);
            return t ? t.GetComponent<SkinnedMeshRenderer>() : null;
        }

        /// <summary>
        /// Bounds-checked, because currentSkinIndex can be outside the skins array.
        /// </summary>
        bool SkinActive => skinController && skin && skinController.currentSkinIndex >= 0 && skinController.currentSkinIndex < skinController.skins.Length && skinController.skins[skinController.currentSkinIndex] == skin;

        static readonly string[] spectralParts = new string[]
        {
            "mdlAcolyte/left_arm",
            "mdlAcolyte/right_arm",
            "mdlAcolyte/horns",
            "mdlAcolyte/Harvester_Weapon_blade",
            "mdlAcolyte/Harvester_Weapon_low",
        };

        void LateUpdate()
        {
            // Everything below is Hat Kid only. A model on another skin is left as it is.
            if (!SkinActive)
            {
                return;
            }
            if (!capeReady)
            {
                capeReady = true;
                // Cape physics goes first so the DynamicBone lookup runs on the model before it is
                // scaled.
                SetUpCapePhysics();
                SetUpScale();
            }
            KeepScale();
            KeepSnatcher();
            foreach (Renderer r in alwaysPurple)
            {
                KeepPurple(r);
            }
            UpdateSmugDance();
            // Effects are rescanned five times a second rather than every frame. Renderers already
            // seen are skipped.
            if (Time.time >= nextEffectScan)
            {
                nextEffectScan = Time.time + 0.2f;
                RecolourAttachedEffects();
            }
            if (!harvesterBody)
            {
                return;
            }
            bool shown = IsShown(harvesterBody);
            // The first visible frame only records the state, so a model that starts on the
            // Snatcher does not speak on spawn.
            if (!initialised)
            {
                initialised = true;
                wasSnatcher = shown;
                return;
            }
            if (shown != wasSnatcher && HatKidAcolytePlugin.DebugLogging)
            {
                HatKidAcolytePlugin.Log.LogInfo(shown ? "Hat Kid turned into the Snatcher" : "The Snatcher turned back into Hat Kid");
            }
            // A swap within 1.5 seconds of the last line stays silent, but wasSnatcher still
            // follows it, so a quick swap back does not speak late.
            if (shown != wasSnatcher && Time.time - lastVoiceTime > 1.5f && Audible(out float volume, out float pan))
            {
                lastVoiceTime = Time.time;
                if (shown)
                {
                    Voice.Play(snatcherVoice, volume, pan);
                }
                else
                {
                    Voice.Play(RandomHatKidLine(), volume, pan);
                }
            }
            wasSnatcher = shown;
        }

        /// <summary>
        /// Keeps the Snatcher mesh and material on the Harvester body and the hidden parts empty.
        ///
        /// The material is set on the CharacterModel's renderer info as well as on the renderer,
        /// because the model writes its own entry back to the renderer.
        /// </summary>
        void KeepSnatcher()
        {
            if (!harvesterBody)
            {
                return;
            }
            if (harvesterBody.sharedMesh != snatcherMesh)
            {
                harvesterBody.sharedMesh = snatcherMesh;
            }
            foreach (SkinnedMeshRenderer r in hidden)
            {
                if (r.sharedMesh != emptyMesh)
                {
                    r.sharedMesh = emptyMesh;
                }
            }
            CharacterModel.RendererInfo[] infos = characterModel ? characterModel.baseRendererInfos : null;
            if (infos == null)
            {
                return;
            }
            for (int i = 0; i < infos.Length; i++)
            {
                // Only writes on a mismatch, so the renderer's material is touched only after the
                // model has put its own back.
                if (infos[i].renderer == harvesterBody && infos[i].defaultMaterial != snatcherMaterial)
                {
                    infos[i].defaultMaterial = snatcherMaterial;
                    harvesterBody.sharedMaterial = snatcherMaterial;
                }
            }
        }

        /// <summary>
        /// Shrinks the Acolyte into Hat Kid, and collects the hitbox transforms under the shrunk
        /// model so that <see cref="KeepScale"/> can keep them at full size.
        /// </summary>
        void SetUpScale()
        {
            hatKidForm = transform.Find("mdlAcolyte");
            if (!hatKidForm)
            {
                return;
            }
            // Only the mdlAcolyte subtree shrinks, so anything outside it keeps its full size.
            hatKidForm.localScale = Vector3.one * HatKidScale;
            List<Transform> scaled = new List<Transform> { hatKidForm };
            Transform backpack = hatKidForm.Find("mdlAcolyteBackpack");
            if (backpack)
            {
                scaled.Add(backpack);
            }
            foreach (Transform part in scaled)
            {
                foreach (Transform child in part)
                {
                    // The backpack is walked in its own right, so it is not also taken as a hitbox
                    // child. The armature is never a hitbox holder, even where a hitbox hangs
                    // below a bone.
                    if (child != backpack && child.name != "Armature" && child.GetComponentInChildren<HitBox>(true))
                    {
                        // Infinity never equals a real position, so KeepScale undoes the shrink on
                        // every entry the first time it runs.
                        hitboxes[child] = (Vector3.positiveInfinity, Vector3.positiveInfinity);
                    }
                }
            }
        }

        /// <summary>
        /// Re-applies the scale every frame, undoes it on the hitboxes whenever something else has
        /// written to them, and scales the emote rig to match.
        /// </summary>
        void KeepScale()
        {
            if (!hatKidForm)
            {
                return;
            }
            if (hatKidForm.localScale.x != HatKidScale)
            {
                hatKidForm.localScale = Vector3.one * HatKidScale;
            }
            // The keys are copied because the loop writes entries back into the dictionary.
            foreach (Transform t in new List<Transform>(hitboxes.Keys))
            {
                // A destroyed transform is skipped but stays in the dictionary.
                if (!t)
                {
                    continue;
                }
                (Vector3 position, Vector3 scale) = hitboxes[t];
                // A value that matches what was written last frame has already been divided. Only
                // a value something else has written since then is divided again, so it is never
                // divided twice.
                if (t.localPosition != position)
                {
                    t.localPosition /= HatKidScale;
                }
                if (t.localScale != scale)
                {
                    t.localScale /= HatKidScale;
                }
                hitboxes[t] = (t.localPosition, t.localScale);
            }
            if (!emoteRig && Time.time >= nextEmoteRigSearch)
            {
                nextEmoteRigSearch = Time.time + 1f;
                emoteRig = SmugDance.FindEmoteRig(transform);
            }
            // The emote rig is not part of the scaled model, so it is scaled on its own.
            if (emoteRig && emoteRig.transform.localScale.x != HatKidScale)
            {
                emoteRig.transform.localScale = Vector3.one * HatKidScale;
            }
        }

        /// <summary>
        /// Adds a spring bone to the cape at tail_M, unless a DynamicBone already drives it.
        /// </summary>
        void SetUpCapePhysics()
        {
            Transform tail = transform.Find("mdlAcolyte/Armature/ROOT/base/pelvis/tail_M");
            if (!tail)
            {
                HatKidAcolytePlugin.Log.LogWarning("Cape physics: tail_M not found");
                return;
            }

            // Two springs on one bone would drive it twice.
            bool theirs = false;
            foreach (DynamicBone d in GetComponentsInChildren<DynamicBone>(true))
            {
                // Counts a DynamicBone rooted at tail_M or at any ancestor of it, since either one
                // already moves the cape.
                theirs |= d.m_Root && (d.m_Root == tail || tail.IsChildOf(d.m_Root));
            }
            if (theirs)
            {
                HatKidAcolytePlugin.Log.LogInfo("Cape physics: using Acolyte's own cloth simulation on tail_M");
                return;
            }

            // Put on mdlAcolyte where it exists.
            DynamicBone db = (transform.Find("mdlAcolyte") ?? transform).gameObject.AddComponent<DynamicBone>();
            db.m_Root = tail;
            db.m_UpdateRate = 60f;
            db.m_Damping = 0.18f;
            db.m_Elasticity = 0.06f;
            db.m_Stiffness = 0.25f;
            db.m_Inert = 0.35f;
            db.m_Radius = 0.08f;
            // Gravity is kept small next to the stiffness so the cape hangs without stretching.
            db.m_Gravity = new Vector3(0f, -0.04f, 0f);
            HatKidAcolytePlugin.Log.LogInfo("Cape physics: added a DynamicBone to tail_M");
        }

        /// <summary>
        /// Recolours the effects and lights attached to the body, once each.
        /// </summary>
        /// <remarks>
        /// Item displays are left alone. Renderers and lights are remembered by instance id, so each
        /// is looked at only once however often this runs.
        /// </remarks>
        void RecolourAttachedEffects()
        {
            CharacterBody body = characterModel ? characterModel.body : null;
            // The whole body is searched, because effects attach to the body and not only to the
            // model.
            Transform root = body ? body.transform : transform;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // The id is recorded before the checks below, so renderers that are skipped are
                // never looked at again either.
                if (!recoloured.Add(r.GetInstanceID()))
                {
                    continue;
                }
                if (r.GetComponentInParent<ItemDisplay>())
                {
                    continue;
                }
                // Only effect-like renderers are recoloured. Other renderers on the body keep
                // their own colours.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer
                    || r.GetComponentInParent<EffectComponent>() || r.GetComponentInParent<VFXAttributes>())
                {
                    Purple.All(r.gameObject);
                }
            }
            foreach (Light l in root.GetComponentsInChildren<Light>(true))
            {
                // Lights are recoloured once only. A light that turns green later is not shifted.
                if (recoloured.Add(l.GetInstanceID()) && !l.GetComponentInParent<ItemDisplay>() && Purple.IsGreen(l.color))
                {
                    l.color = Purple.Shift(l.color);
                }
            }
        }

        readonly HashSet<int> recoloured = new HashSet<int>();

        /// <summary>
        /// A random Hat Kid voice line, or null where there are none.
        /// </summary>
        byte[] RandomHatKidLine()
        {
            int i = NextHatKidLine();
            return i < 0 ? null : hatKidVoices[i];
        }

        /// <summary>
        /// Picks the next <see cref="hatKidVoices"/> index: random, moved on by one on an immediate
        /// repeat. -1 where there are no lines.
        /// </summary>
        internal int NextHatKidLine()
        {
            if (hatKidVoices == null || hatKidVoices.Length == 0)
            {
                return -1;
            }
            int i = Random.Range(0, hatKidVoices.Length);
            // A repeat is moved on by one rather than rolled again. With three lines, a repeat of
            // 2 becomes 0.
            if (i == lastHatKidLine && hatKidVoices.Length > 1)
            {
                i = (i + 1) % hatKidVoices.Length;
            }
            lastHatKidLine = i;
            return i;
        }

        /// <summary>
        /// Plays <paramref name="index"/> as this model's own voice line, so that a line chosen
        /// elsewhere plays as chosen rather than being rolled again here.
        /// </summary>
        internal void PlayHatKidLine(int index)
        {
            // Out-of-range or missing lines are ignored, so a bad index from elsewhere plays
            // nothing.
            if (hatKidVoices == null || index < 0 || index >= hatKidVoices.Length)
            {
                return;
            }
            // The next locally rolled line must also avoid repeating this one.
            lastHatKidLine = index;
            if (Audible(out float volume, out float pan))
            {
                Voice.Play(hatKidVoices[index], volume, pan);
            }
        }

        /// <summary>
        /// The body's controller, or null where the body is not wearing Hat Kid.
        /// </summary>
        internal static HatKidController For(CharacterBody body)
        {
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            HatKidController c = model ? model.GetComponent<HatKidController>() : null;
            return c && c.SkinActive ? c : null;
        }

        /// <summary>Within this distance a line plays at full volume.</summary>
        const float FullVolumeDistance = 10f;
        const float MaxPan = 0.35f;

        bool Audible(out float volume, out float pan)
        {
            volume = 1f;
            pan = 0f;
            // The local player always hears their own line at full volume and centred.
            if (IsLocalPlayer())
            {
                return true;
            }
            CharacterBody body = characterModel ? characterModel.body : null;
            Vector3 source = body ? body.corePosition : transform.position;
            Camera cam = Camera.main;
            CharacterBody me = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // Falls back to the camera, then to the source itself, which gives distance 0 and full
            // volume.
            Vector3 listener = me ? me.corePosition : cam ? cam.transform.position : source;
            float distance = Vector3.Distance(source, listener);
            // A floor, since the configured range has no lower bound.
            float range = Mathf.Max(HatKidAcolytePlugin.HearingRange, FullVolumeDistance + 1f);
            if (distance >= range)
            {
                return false;
            }
            // A linear fade beyond 10. With range 30 and distance 20, volume is 1 - 10/20 = 0.5.
            // Anything under 10 clamps to 1.
            volume = 1f - Mathf.Clamp01((distance - FullVolumeDistance) / (range - FullVolumeDistance));
            // Panned by side, and only when not right beside the listener.
            if (cam && distance > 3f)
            {
                Vector3 toward = source - listener;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.01f)
                {
                    // Side is measured against the camera's right, flattened, and scaled to at
                    // most 0.35.
                    pan = Mathf.Clamp(Vector3.Dot(toward.normalized, cam.transform.right), -1f, 1f) * MaxPan;
                }
            }
            return volume > 0.01f;
        }

        bool IsLocalPlayer()
        {
            CharacterBody body = characterModel ? characterModel.body : null;
            return body && body.isPlayerControlled && body.hasEffectiveAuthority;
        }

        /// <summary>
        /// A near-zero vertical scale counts as hidden, as does a disabled object, a disabled
        /// renderer or forced-off rendering.
        /// </summary>
        static bool IsShown(Renderer r) => r.gameObject.activeInHierarchy && r.enabled && !r.forceRenderingOff && r.transform.lossyScale.y > 0.05f;

        void KeepPurple(Renderer r)
        {
            Material[] slots = r.sharedMaterials;
            bool swapped = false;
            for (int i = 0; i < slots.Length; i++)
            {
                // The Snatcher material is left as it is, so its look is kept on the Harvester
                // body.
                if (slots[i] && slots[i] != snatcherMaterial)
                {
                    Material copy = Purple.Material(slots[i]);
                    // Purple.Material returns the material itself when there was nothing to shift,
                    // so unchanged slots cause no write.
                    if (copy != slots[i])
                    {
                        slots[i] = copy;
                        swapped = true;
                    }
                }
            }
            if (swapped)
            {
                r.sharedMaterials = slots;
            }
            // Renderers with no property block are done, so no block is made for them.
            if (!r.HasPropertyBlock())
            {
                return;
            }
            block = block ?? new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            // An "already purple" guard is not needed: IsGreen excludes the colour this writes.
            bool wrote = false;
            foreach (string name in blockColours)
            {
                if (block.HasColor(name))
                {
                    Color c = block.GetColor(name);
                    if (Purple.IsGreen(c))
                    {
                        block.SetColor(name, Purple.Shift(c));
                        wrote = true;
                    }
                }
            }
            foreach (string name in blockTextures)
            {
                if (block.HasTexture(name))
                {
                    Texture t = block.GetTexture(name);
                    Texture copy = Purple.Texture(t);
                    if (copy != t)
                    {
                        block.SetTexture(name, copy);
                        wrote = true;
                    }
                }
            }
            if (wrote)
            {
                r.SetPropertyBlock(block);
            }
        }

        static readonly string[] blockColours = { "_EmColor", "_Color", "_TintColor", "_FlashColor", "_EmissionColor" };
        static readonly string[] blockTextures = { "_FresnelRamp", "_RemapTex", "_EmTex", "_MainTex" };

        /// <summary>
        /// Swaps the face for the smug one while the Smug Dance emote is playing, and hides the
        /// umbrella for the same frames.
        /// </summary>
        void UpdateSmugDance()
        {
            if (!SmugDance.Installed)
            {
                return;
            }
            bool dancing = SmugDance.IsDancing(emoteRig);
            // The umbrella and face change only on the edge, so nothing else that hides the
            // umbrella is overridden on other frames.
            if (dancing != smug)
            {
                smug = dancing;
                if (umbrella)
                {
                    umbrella.forceRenderingOff = smug;
                }
                // Re-asserted every frame while dancing, in case something else resets the face.
                SetFace(smug ? smugFace : normalFace);
                return;
            }
            if (smug)
            {
                SetFace(smugFace);
            }
        }

        void SetFace(Texture2D texture)
        {
            if (!face || !texture)
            {
                return;
            }
            block = block ?? new MaterialPropertyBlock();
            face.GetPropertyBlock(block);
            // A property block overrides _MainTex on this renderer only, so the shared face
            // material stays untouched.
            block.SetTexture("_MainTex", texture);
            face.SetPropertyBlock(block);
        }
    }
}
