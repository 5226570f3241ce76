/*
 * Registers an extra skin for the Acolyte body when the plugin loads and prepares a second,
 * Snatcher form for HatKidController. Awake binds the settings, then builds everything in one
 * guarded step, so any failure is logged and the plugin carries on without the skin. AddSkin loads
 * the game's prefabs and materials synchronously and rebuilds embedded meshes against the model's
 * own renderers. It then hands the skin, meshes, materials, textures and voice data to
 * HatKidController through static fields before attaching it to the model. Update and OnDestroy
 * only forward to Voice and VoiceKey.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System.IO;

namespace HatKidAcolyte
{
    /// <summary>
    /// Hard dependencies: BepInEx loads these R2API modules first and does not load this plugin
    /// without them.
    /// </summary>
    [BepInDependency("com.bepis.r2api.skins")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency("com.bepis.r2api.networking")]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class HatKidAcolytePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.tellato.hatkidacolyte";
        public const string PluginName = "HatKidAcolyte";
        public const string PluginVersion = "1.1.5";

        private const string SkinNameToken = "TELLATO_HATKIDACOLYTE_SKIN_NAME";

        internal static BepInEx.Logging.ManualLogSource Log;

        private static ConfigEntry<bool> playVoice;
        private static ConfigEntry<bool> debugLogging;
        private static ConfigEntry<float> voiceVolume;
        private static ConfigEntry<float> hearingRange;
        private static ConfigEntry<KeyboardShortcut> voiceKey;

        /// <summary>
        /// These wrappers read the static entries bound in Awake, so they fail if read before it
        /// runs; each read returns the entry's current value rather than a copy taken at startup.
        /// </summary>
        internal static bool PlayVoice => playVoice.Value;
        internal static float VoiceVolume => voiceVolume.Value;
        internal static float HearingRange => hearingRange.Value;
        internal static KeyboardShortcut VoiceKey => voiceKey.Value;
        internal static bool DebugLogging => debugLogging.Value;

        private void Awake()
        {
            Log = Logger;

            playVoice = Config.Bind("Snatcher", "PlayVoice", true, "Play the Snatcher's \"FOOOOOOOOL\" when a Hat Kid transforms into him, and a random Hat Kid line when she turns back (yours, and nearby players' within HearingRange).");
            // AcceptableValueRange clamps the stored value, so volume stays within 0 to 1 and
            // hearing range within 15 to 200.
            voiceVolume = Config.Bind("Snatcher", "VoiceVolume", 0.45f, new ConfigDescription("Voice line volume (0-1), multiplied by the game's Master and SFX volume.", new AcceptableValueRange<float>(0f, 1f)));
            hearingRange = Config.Bind("Snatcher", "HearingRange", 60f, new ConfigDescription("How far away (metres) you can hear other players' Hat Kid / Snatcher voice lines. Full volume within 10 m, fading evenly to silence at this distance; your own always play at full volume.", new AcceptableValueRange<float>(15f, 200f)));
            voiceKey = Config.Bind("Snatcher", "VoiceLineKey", new KeyboardShortcut(KeyCode.H), "Press to say a random Hat Kid line (while playing Acolyte in the Hat Kid skin). Nearby players hear it too.");
            debugLogging = Config.Bind("Debug", "LogTransformations", false, "Write extra diagnostic information to the BepInEx log.");

            // Everything that touches game assets sits in one try, so a missing asset or a
            // rejected skin is logged instead of stopping the plugin; the name token is added
            // before AddSkin builds the skin that uses it.
            try
            {
                LanguageAPI.Add(SkinNameToken, "Hat Kid");
                HatKidAcolyte.VoiceKey.Register();
                AddSkin();
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to add Hat Kid skin: " + e);
            }
        }

        private void Update()
        {
            Voice.Cleanup();
            HatKidAcolyte.VoiceKey.Update();
        }

        private void OnDestroy()
        {
            Voice.StopAll();
        }

        private void AddSkin()
        {
            // Addressables loads are forced to complete synchronously, so the whole setup finishes
            // inside Awake.
            GameObject bodyPrefab = Load<GameObject>("RoR2/DLC4/Acolyte/AcolyteBody.prefab");
            GameObject model = bodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            ModelSkinController controller = model.GetComponent<ModelSkinController>();

            // The three renderers whose meshes and materials the skin replaces; their bone arrays
            // decide how each embedded mesh is remapped.
            SkinnedMeshRenderer body = FindRenderer(model, "mdlAcolyte/acolyte_geo");
            SkinnedMeshRenderer face = FindRenderer(model, "mdlAcolyte/acolyte_eyes");
            SkinnedMeshRenderer weapon = FindRenderer(model, "mdlAcolyte/Acolyte_Weapon_geo");

            var bindposes = Assets.ReadBindposes("bindposes.bin");
            Mesh bodyMesh = Assets.ReadSkinnedMesh("hatkid_body.hkm", body, bindposes);
            Mesh faceMesh = Assets.ReadSkinnedMesh("hatkid_face.hkm", face, bindposes);
            Mesh weaponMesh = Assets.ReadSkinnedMesh("umbrella.hkm", weapon, bindposes);

            // The Acolyte body material is the template for every material here, so all of them
            // share its shader.
            Material template = Load<Material>("RoR2/DLC4/Acolyte/matAcolyteBody.mat");
            Material bodyMaterial = Assets.MakeMaterial(template, "matHatKidBody", Assets.ReadTexture("hatkid_body.png"), false);
            Texture2D faceTexture = Assets.ReadTexture("hatkid_face.png");
            Material faceMaterial = Assets.MakeMaterial(template, "matHatKidFace", faceTexture, true);
            // The face texture is used in the face material and is also stored on the controller,
            // alongside a smug variant, for it to use at runtime.
            HatKidController.normalFace = faceTexture;
            HatKidController.smugFace = Assets.ReadTexture("hatkid_face_smug.png");
            Material weaponMaterial = Assets.MakeMaterial(template, "matHatKidUmbrella", Assets.ReadTexture("umbrella.png"), false);

            GameObject projectilePrefab = Load<GameObject>("RoR2/DLC4/Acolyte/GlaiveProjectile.prefab");
            // The replacement ghosts use the umbrella mesh and material in place of the game's
            // glaive and javelin ghosts.
            GameObject ghostPrefab = UmbrellaGhost.Create(Load<GameObject>("RoR2/DLC4/Acolyte/GlaiveProjectileGhost.prefab"), weaponMesh, weaponMaterial);
            Purple.All(ghostPrefab);

            GameObject javelinPrefab = Load<GameObject>("RoR2/DLC4/Acolyte/JavelinProjectile.prefab");
            GameObject javelinGhost = UmbrellaGhost.CreateJavelin(Load<GameObject>("RoR2/DLC4/Acolyte/JavelinGhost.prefab"), weaponMesh, weaponMaterial);
            Purple.All(javelinGhost);

            // The Harmony instance is keyed by the plugin GUID; Setup returns further ghost
            // replacements that are appended to the two built here.
            var purpleGhosts = PurpleEffects.Setup(new HarmonyLib.Harmony(PluginGUID), new[] { projectilePrefab, javelinPrefab });

            // The model's first skin is the base for anything not listed here; the renderer infos
            // and mesh replacements name the same three renderers found above.
            SkinDef skin = Skins.CreateNewSkinDef(new SkinDefParamsInfo
            {
                Name = "skinAcolyteHatKid",
                NameToken = SkinNameToken,
                Icon = Skins.CreateSkinIcon(
                    new Color32(98, 84, 138, 255),
                    new Color32(240, 188, 55, 255),
                    new Color32(70, 56, 112, 255),
                    new Color32(252, 214, 96, 255)),
                RootObject = model,
                BaseSkins = new[] { controller.skins[0] },
                RendererInfos = new[]
                {
                    RendererInfo(body, bodyMaterial),
                    RendererInfo(face, faceMaterial),
                    RendererInfo(weapon, weaponMaterial)
                },
                MeshReplacements = new[]
                {
                    new SkinDefParams.MeshReplacement { renderer = body, mesh = bodyMesh },
                    new SkinDefParams.MeshReplacement { renderer = face, mesh = faceMesh },
                    new SkinDefParams.MeshReplacement { renderer = weapon, mesh = weaponMesh }
                },
                ProjectileGhostReplacements = new[]
                {
                    new SkinDefParams.ProjectileGhostReplacement { projectilePrefab = projectilePrefab, projectileGhostReplacementPrefab = ghostPrefab },
                    new SkinDefParams.ProjectileGhostReplacement { projectilePrefab = javelinPrefab, projectileGhostReplacementPrefab = javelinGhost }
                }.Concat(purpleGhosts).ToArray(),
                GameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>(),
                MinionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>()
            });

            // A false return becomes an exception, so Awake's catch logs it and the Snatcher setup
            // below never runs.
            if (!Skins.AddSkinToCharacter(bodyPrefab, skin)) throw new Exception("R2API refused the skin");
            Logger.LogInfo("Added Hat Kid skin to Acolyte");

            // The harvester body renderer lives on the same model; its mesh is rebuilt against
            // that renderer's own bones with a separate bindpose table, not the game-body one.
            SkinnedMeshRenderer harvesterBody = FindRenderer(model, "mdlHarvester/Harvester_Body");
            // Every static field on the controller is filled before AddComponent at the end,
            // because Unity runs the new component's Awake immediately.
            HatKidController.skin = skin;
            HatKidController.snatcherMesh = Assets.ReadSkinnedMesh("snatcher.hkm", harvesterBody, Assets.ReadBindposes("harvester_bindposes.bin"));

            Material snatcherMaterial = Assets.MakeMaterial(template, "matSnatcher", Assets.ReadTexture("snatcher_albedo.png"), false);
            // Unlike the other materials, this one keeps emission: a glow texture at white with
            // power 2.
            snatcherMaterial.SetTexture("_EmTex", Assets.ReadTexture("snatcher_glow.png"));
            snatcherMaterial.SetColor("_EmColor", Color.white);
            snatcherMaterial.SetFloat("_EmPower", 2f);
            Texture ramp = snatcherMaterial.GetTexture("_FresnelRamp");
            // Replaced only when the template actually supplies a ramp texture.
            if (ramp) snatcherMaterial.SetTexture("_FresnelRamp", Purple.Texture(ramp));
            HatKidController.snatcherMaterial = snatcherMaterial;

            HatKidController.emptyMesh = new Mesh { name = "HatKidAcolyteEmpty" };

            HatKidController.hiddenHarvesterParts = new[]
            {
                "cyrstals", "horns", "inner_cloak", "Harvester_Head_Main", "Harvester_Head_Main_Eyes",
                "Harvester_Head_False", "Harvester_Head_False_Eyes", "Harvester_Weapon",
                "Harvester_Weapon_blade", "Symbol", "ring"
            };

            HatKidController.snatcherVoice = ReadVoice("snatcher_fool.wav");
            // Six clips, hatkid_back_0.wav through hatkid_back_5.wav, loaded in index order.
            HatKidController.hatKidVoices = Enumerable.Range(0, 6).Select(i => ReadVoice("hatkid_back_" + i + ".wav")).ToArray();

            model.AddComponent<HatKidController>();
            Logger.LogInfo("Snatcher form ready");
        }

        private static byte[] ReadVoice(string name)
        {
            // The stream is disposed once Voice.Load has returned its bytes.
            using (Stream s = typeof(Assets).Assembly.GetManifestResourceStream(name))
            {
                return Voice.Load(s);
            }
        }

        private static T Load<T>(string key) where T : UnityEngine.Object
        {
            // WaitForCompletion blocks until the load finishes; Unity's object truth test catches
            // both null and destroyed results.
            T asset = Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
            if (!asset) throw new Exception("Missing addressable " + key);
            return asset;
        }

        private static SkinnedMeshRenderer FindRenderer(GameObject model, string path)
        {
            // The path is relative to the model root; a missing child and a child without a
            // SkinnedMeshRenderer both throw with the path.
            Transform t = model.transform.Find(path);
            SkinnedMeshRenderer r = t ? t.GetComponent<SkinnedMeshRenderer>() : null;
            if (!r) throw new Exception("Renderer not found: " + path);
            return r;
        }

        private static CharacterModel.RendererInfo RendererInfo(Renderer r, Material m)
        {
            return new CharacterModel.RendererInfo
            {
                renderer = r,
                defaultMaterial = m,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                ignoreOverlays = false
            };
        }
    }
}
