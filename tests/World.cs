// Boots the game stand-in with the dance emote and the plug-in once, as the start does, and clears
// what a test spawned. The engine is single-threaded: the tests run one at a time.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using EmotesAPI;
using HatKidAcolyte;
using RoR2;
using UnityEngine;

static class World
{
    [DllImport("winmm.dll")]
    static extern void winmmCaptureTo(string folder);

    public static readonly string Home = Path.Combine(Path.GetTempPath(), "HatKidAcolyte.tests." + Environment.ProcessId);
    public static readonly string Voices = Path.Combine(Home, "voices");
    public static readonly SkinDef[] Skins;
    static readonly Transform[] booted;

    static World()
    {
        Paths.ConfigPath = Path.Combine(Home, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Voices);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, HatKidAcolytePlugin.PluginGUID + ".cfg"), "[Snatcher]\nHearingRange = 40\n");
        winmmCaptureTo(Voices);
        GameHost.LoadContent();
        GameHost.LoadPlugins(typeof(BoneMapper).Assembly);
        GameHost.LoadPlugins(typeof(HatKidAcolytePlugin).Assembly);
        GameHost.BuildCatalogs();
        GameHost.StartRun();
        Skins = GameHost.Load("AcolyteBody").GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;
        booted = Roots();
    }

    static Transform[] Roots() => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => !t.parent).ToArray();

    /// <summary>Destroys what the last test spawned, and moves the clock past every cooldown.</summary>
    public static void Reset()
    {
        foreach (Transform root in Roots().Except(booted)) UnityEngine.Object.Destroy(root.gameObject);
        Voice.StopAll();
        PauseManager.isPaused = false;
        Settings.Entry<bool>("Snatcher", "PlayVoice").Value = true;
        Settings.Entry<float>("Snatcher", "VoiceVolume").Value = 0.45f;
        Settings.Entry<bool>("Debug", "LogTransformations").Value = false;
        foreach (string volume in new[] { "volume_master", "volume_sfx" }) RoR2.Console.instance.FindConVar(volume).SetString("100");
        Engine.Frame(2f);
    }

    public static CharacterBody Spawn(bool hatKid = true, bool local = true, Vector3 position = default) =>
        GameHost.SpawnAcolyte(local, position, hatKid ? Array.FindIndex(Skins, s => s.nameToken == "TELLATO_HATKIDACOLYTE_SKIN_NAME") : 0);

    public static void Near(Vector3 expected, Vector3 actual) => Xunit.Assert.True((expected - actual).magnitude < 1e-4f, $"expected {expected}, got {actual}");

    public static Transform Model(CharacterBody body) => body.modelLocator.modelTransform;
    public static T Part<T>(CharacterBody body, string path) where T : Component => Model(body).Find(path).GetComponent<T>();

    /// <summary>The lines Voice is playing.</summary>
    public static System.Collections.IList Playing() =>
        (System.Collections.IList)typeof(Voice).GetField("playing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);

    /// <summary>The log lines written while the action ran.</summary>
    public static string[] Logged(Action action)
    {
        int before = ManualLogSource.Lines.Count;
        action();
        return ManualLogSource.Lines.Skip(before).ToArray();
    }

    /// <summary>What the audio device was given while the action ran, as 16-bit samples.</summary>
    public static short[][] Heard(Action action)
    {
        int before = Directory.GetFiles(Voices).Length;
        action();
        return Directory.GetFiles(Voices).OrderBy(f => f).Skip(before).Select(f =>
        {
            byte[] wav = File.ReadAllBytes(f);
            return Enumerable.Range(0, (wav.Length - 44) / 2).Select(i => BitConverter.ToInt16(wav, 44 + i * 2)).ToArray();
        }).ToArray();
    }

    /// <summary>A stereo 16-bit WAV of the given samples, left and right interleaved.</summary>
    public static byte[] Wav(params short[] samples) => Wav(2, samples);

    public static byte[] Wav(short channels, short[] samples, params byte[][] extraChunks)
    {
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write("RIFF"u8.ToArray()); w.Write(0); w.Write("WAVE"u8.ToArray());
        foreach (byte[] chunk in extraChunks) w.Write(chunk);
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(8000); w.Write(8000 * 2 * channels);
        w.Write((short)(2 * channels)); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(samples.Length * 2);
        foreach (short sample in samples) w.Write(sample);
        return s.ToArray();
    }
}

static class Settings
{
    /// <summary>The plug-in's own setting, as a user would change it while the game runs.</summary>
    public static BepInEx.Configuration.ConfigEntry<T> Entry<T>(string section, string key) =>
        BepInEx.Bootstrap.Chainloader.PluginInfos[HatKidAcolytePlugin.PluginGUID].Instance.Config.Bind(section, key, default(T));
}
