// The start. No game runs here, so this does the host's part: it boots the stand-ins (see
// README.md) with the plug-in, as the mod loader and the game would, and plays its jobs through,
// printing what happens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using EmotesAPI;
using HatKidAcolyte;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Console = System.Console;

static class Program
{
    [DllImport("winmm.dll")]
    static extern void winmmCaptureTo(string folder);

    /// <summary>
    /// Full path of the folder handed to winmmCaptureTo in Main; Heard lists the WAV files that
    /// appear in it.
    /// </summary>
    static string voices;
    /// <summary>The plug-in's voice lines by their length: each line's file is known by it.</summary>
    static readonly Dictionary<int, string> lines = typeof(HatKidAcolytePlugin).Assembly.GetManifestResourceNames().Where(n => n.EndsWith(".wav"))
        .ToDictionary(n => (int)typeof(HatKidAcolytePlugin).Assembly.GetManifestResourceStream(n).Length - 44, n => n);
    /// <summary>
    /// How many files in voices Heard has already reported; it skips that many in name order, so
    /// each call prints only what arrived since the previous one.
    /// </summary>
    static int heard;

    static void Main()
    {
        string home = Path.Combine(Path.GetTempPath(), "HatKidAcolyte.example");
        // A fresh folder each run: leftover voice files would be counted by Heard, and an old .cfg
        // would be read back instead of the setting written below.
        if (Directory.Exists(home)) Directory.Delete(home, true);
        // Must be set before any plug-in loads, since BaseUnityPlugin's constructor builds its
        // ConfigFile path from Paths.ConfigPath.
        Paths.ConfigPath = Path.Combine(home, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // The user's own setting, read back by the plug-in.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, HatKidAcolytePlugin.PluginGUID + ".cfg"), "[Debug]\nLogTransformations = true\n");
        voices = Directory.CreateDirectory(Path.Combine(home, "voices")).FullName;
        // Called before anything loads, so every line played from here on leaves a file in voices
        // for Heard to inspect.
        winmmCaptureTo(voices);

        Console.WriteLine("== The game loads its content and the plug-ins (the dance emote is installed)");
        GameHost.LoadContent();
        GameHost.LoadPlugins(typeof(BoneMapper).Assembly);
        GameHost.LoadPlugins(typeof(HatKidAcolytePlugin).Assembly);
        // Catalogs are built after both loads, so effects and projectiles the plug-ins added are
        // already in the lists the Build methods copy.
        GameHost.BuildCatalogs();
        SkinDef[] skins = GameHost.Load("AcolyteBody").GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;
        Console.WriteLine("Acolyte skins: " + string.Join(", ", skins.Select(s => Language.GetString(s.nameToken))));
        // Matched by display name through Language, so it depends on the plug-in's token; with no
        // match hatKid is -1.
        int hatKid = Array.FindIndex(skins, s => Language.GetString(s.nameToken) == "Hat Kid");

        Console.WriteLine("\n== A run: the local player's Acolyte as Hat Kid, another in the default skin");
        GameHost.StartRun();
        CharacterBody kid = GameHost.SpawnAcolyte(true, Vector3.zero, hatKid);
        CharacterBody plain = GameHost.SpawnAcolyte(false, new Vector3(0f, 0f, 5f), 0);
        foreach (CharacterBody body in new[] { kid, plain })
        {
            UnityEngine.Object.Instantiate(GameHost.Load("AcolyteSwingEffect"), body.transform);
            var display = new GameObject("DisplayItem");
            display.AddComponent<ItemDisplay>();
            // The display starts with the horns' material; Describe prints what it holds after the
            // frames run, showing whether anything replaced it.
            display.AddComponent<MeshRenderer>().sharedMaterial = body.modelLocator.modelTransform.Find("mdlAcolyte/horns").GetComponent<Renderer>().sharedMaterial;
            display.transform.SetParent(body.transform, false);
        }
        // Lets frames pass so Start methods and CharacterModel.LateUpdate have run before anything
        // is read back.
        Engine.Frames(5);
        Describe("Hat Kid", kid);
        Describe("Default", plain);

        Console.WriteLine("\n== Projectiles and effects");
        foreach (CharacterBody body in new[] { kid, plain })
        {
            string who = body == kid ? "Hat Kid" : "Default";
            // ProjectileController.Start picks each ghost from the owner's current skin, so the
            // two bodies can get different ghosts for the same projectile.
            var fired = new[] { "GlaiveProjectile", "JavelinProjectile", "SoulProjectile" }.Select(p => GameHost.Fire(body, p)).ToArray();
            GameObject swing = GameHost.Load("AcolyteSwingEffect");
            // Spawned once by prefab and once by catalog index, a unit higher, so both SpawnEffect
            // overloads are exercised.
            EffectManager.SpawnEffect(swing, new EffectData { origin = body.corePosition, rootObject = body.gameObject }, true);
            EffectManager.SpawnEffect(EffectCatalog.FindEffectIndexFromPrefab(swing), new EffectData { origin = body.corePosition + Vector3.up }, true);
            Engine.Frames(30);
            foreach (ProjectileController p in fired)
            {
                // Transform.Find returns true null when nothing matches, which is what lets ??
                // fall back to the shallower path.
                Transform umbrella = p.ghost.transform.Find("Transform/Umbrella") ?? p.ghost.transform.Find("Umbrella");
                string spin = umbrella && umbrella.GetComponent<Spinner>() ? $", spinning umbrella now at {Angle(umbrella.localRotation):F0} degrees" : "";
                Transform glow = p.ghost.transform.Find("Umbrella/UmbrellaGlow");
                string javelin = glow ? $", javelin {(p.ghost.transform.Find("Javelin").GetComponent<Renderer>().enabled ? "shown" : "hidden")}, umbrella scale {umbrella.localScale.x:F2}, glow {glow.GetComponent<Renderer>().sharedMaterial.name}" : "";
                Console.WriteLine($"{who} fired {p.name}: ghost {p.ghost.name}{spin}{javelin}, trail {TrailColour(p)}");
            }
            // Only effects spawned through EffectManager match: Spawn sets effectData and leaves
            // them unparented, while the copy attached under each body at setup has neither.
            foreach (EffectComponent e in UnityEngine.Object.FindObjectsOfType<EffectComponent>().Where(e => e.effectData != null && e.transform.parent == null))
            {
                Console.WriteLine($"{who}: effect {e.name}, light {e.GetComponentInChildren<Light>().color}");
                // Removed so the next body's pass lists only its own effects; Destroy completes at
                // the end of a frame, and frames run before that next search.
                UnityEngine.Object.Destroy(e.gameObject);
            }
        }

        Console.WriteLine("\n== Voice lines (the art is silent: levels are peaks of what the device was given)");
        // A third Acolyte in the Hat Kid skin, not the local player and 25 units off, so its voice
        // lines can be compared with the local one's.
        CharacterBody other = GameHost.SpawnAcolyte(false, new Vector3(25f, 0f, 0f), hatKid);
        Engine.Frames(2);
        foreach (CharacterBody body in new[] { kid, other })
        {
            string who = body == kid ? "local player's Hat Kid" : "other player's Hat Kid, 25 m to the right";
            GameHost.ShowSecondForm(body, true);
            Engine.Frames(2);
            Heard(who + " shows the Snatcher");
            Engine.Frames(100);
            GameHost.ShowSecondForm(body, false);
            Engine.Frames(2);
            Heard(who + " turns back");
        }
        Engine.Frames(100);
        Engine.PressKey(KeyCode.H);
        Engine.Frames(2);
        Heard("the voice key (H)");

        Console.WriteLine("\n== The Smug Dance emote");
        // The true argument includes inactive children, so the rig is found even while its object
        // is switched off.
        BoneMapper rig = kid.modelLocator.modelTransform.GetComponentInChildren<BoneMapper>(true);
        Console.WriteLine($"emote rig scale {rig.transform.localScale}");
        foreach (bool dancing in new[] { true, false })
        {
            rig.currentClipName = dancing ? "SmugDance" : "none";
            rig.a2.enabled = dancing;
            Engine.Frames(2);
            var block = new MaterialPropertyBlock();
            // The property block holds per-renderer overrides, so a face texture set there shows
            // even when the shared material is unchanged; ?. prints nothing when none is set.
            kid.modelLocator.modelTransform.Find("mdlAcolyte/acolyte_eyes").GetComponent<Renderer>().GetPropertyBlock(block);
            Renderer umbrella = kid.modelLocator.modelTransform.Find("mdlAcolyte/Acolyte_Weapon_geo").GetComponent<Renderer>();
            Console.WriteLine($"{(dancing ? "dancing" : "dance over")}: face {block.GetTexture("_MainTex")?.name}, umbrella {(umbrella.forceRenderingOff ? "hidden" : "shown")}");
        }
    }

    static void Describe(string label, CharacterBody body)
    {
        Transform model = body.modelLocator.modelTransform;
        Console.WriteLine($"-- {label}");
        // Each path must exist and carry a SkinnedMeshRenderer or the loop throws; the same list
        // serves both skins so their swaps line up.
        foreach (string path in new[] { "mdlAcolyte/acolyte_geo", "mdlAcolyte/acolyte_eyes", "mdlAcolyte/Acolyte_Weapon_geo", "mdlHarvester/Harvester_Body", "mdlHarvester/horns" })
        {
            var r = model.Find(path).GetComponent<SkinnedMeshRenderer>();
            Console.WriteLine($"{path}: mesh {r.sharedMesh.name}, material {r.sharedMaterial.name}");
        }
        Transform hitboxes = model.Find("mdlAcolyte/Hitboxes");
        // lossyScale multiplies in every parent's scale, giving the hitbox holder's effective size
        // once mdlAcolyte's scale applies.
        Console.WriteLine($"mdlAcolyte scale {model.Find("mdlAcolyte").localScale}; hitbox holder at {hitboxes.localPosition}, scale {hitboxes.localScale} (world scale {hitboxes.lossyScale})");
        DynamicBone cape = model.GetComponentInChildren<DynamicBone>(true);
        Console.WriteLine(cape ? $"cape: DynamicBone on {cape.m_Root.name}, stiffness {cape.m_Stiffness}" : "cape: no DynamicBone");
        Renderer arm = model.Find("mdlAcolyte/left_arm").GetComponent<Renderer>();
        var block = new MaterialPropertyBlock();
        arm.GetPropertyBlock(block);
        Console.WriteLine($"spectral arm: material {arm.sharedMaterial.name}, tint {arm.sharedMaterial.GetColor("_TintColor")}, block colour {block.GetColor("_EmColor")}, block texture {block.GetTexture("_RemapTex").name}");
        Console.WriteLine($"attached effect light {body.GetComponentInChildren<Light>().color}, item display material {body.transform.Find("DisplayItem").GetComponent<Renderer>().sharedMaterial.name}");
    }

    /// <summary>
    /// A unit quaternion's rotation angle is 2·acos(|w|); Abs makes q and -q agree, and Min keeps
    /// rounding above 1 from making Acos NaN. For w = 0.7071, acos gives 45°, so 90 degrees.
    /// </summary>
    static float Angle(Quaternion q) => (float)(2 * Math.Acos(Math.Min(1, Math.Abs(q.w))) * 180 / Math.PI);

    /// <summary>
    /// The pattern binds a non-null TrailRenderer, then &amp;&amp; t applies Unity's
    /// destroyed-object test; the gradient's first colour key stands for the trail.
    /// </summary>
    static string TrailColour(ProjectileController p) => p.GetComponentInChildren<TrailRenderer>() is { } t && t ? t.colorGradient.colorKeys[0].color.ToString() : "none";

    /// <summary>Prints the lines the device was given since the last call, with each channel's peak.</summary>
    static void Heard(string what)
    {
        string[] files = Directory.GetFiles(voices).OrderBy(f => f).Skip(heard).ToArray();
        heard += files.Length;
        Console.WriteLine(what + (files.Length == 0 ? ": nothing played" : ":"));
        foreach (string file in files)
        {
            byte[] wav = File.ReadAllBytes(file);
            // The channel count sits at byte 22 of the 44-byte WAV header; the 16-bit samples
            // after it are interleaved.
            int channels = BitConverter.ToInt16(wav, 22);
            var peak = new int[channels];
            // Sample n (bytes 44+2n) belongs to channel n mod channels: in stereo, bytes 44–45 go
            // to channel 0, 46–47 to channel 1, 48–49 to channel 0. The int cast lets Abs take
            // −32768.
            for (int i = 44; i + 1 < wav.Length; i += 2)
                peak[(i - 44) / 2 % channels] = Math.Max(peak[(i - 44) / 2 % channels], Math.Abs((int)BitConverter.ToInt16(wav, i)));
            // Matched by data length, the key lines was built with (resource length minus 44): an
            // 88,244-byte file looks up 88,200; no match prints ?.
            string line = lines.TryGetValue(wav.Length - 44, out string name) ? name : "?";
            Console.WriteLine($"  {Path.GetFileName(file)}: {line}, peaks {string.Join(" / ", peak)}");
        }
    }
}
