using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace HatKidAcolyte;

/// <summary>
/// Reflection bridge to the "Smug VR Dance" emote, soft-dependency only. It only answers whether the
/// wearer is mid-dance and never plays anything. The emote rig is found by its type name and read
/// through reflection, with every failure treated as "not dancing": the clip name must contain the
/// emote's name, and where the rig has an "a2" Animator field, that Animator must exist and be enabled.
/// </summary>
static class SmugDance
{
    const string EmoteGUID = "com.emoteauthor.smugdanceemote"; // the emote plugin
    const string MusicGUID = "com.musicauthor.smugdancemusic"; // its music plugin, an alternative trigger
    const string EmoteName = "Smug";

    static bool? installed;
    static FieldInfo clipNameField, animatorField;

    /// <summary>
    /// Cached after the first check, so a plugin loaded later is not noticed.
    /// </summary>
    public static bool Installed =>
        installed ??= Chainloader.PluginInfos.ContainsKey(EmoteGUID) || Chainloader.PluginInfos.ContainsKey(MusicGUID);

    /// <summary>The emote rig (a BoneMapper) beneath a model, if it has one.</summary>
    public static MonoBehaviour FindEmoteRig(Transform model)
    {
        foreach (var behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour && behaviour.GetType().Name == "BoneMapper") return behaviour;
        return null;
    }

    public static bool IsDancing(MonoBehaviour emoteRig)
    {
        if (!emoteRig) return false;
        try
        {
            var type = emoteRig.GetType();
            // The fields are cached from the first rig's type and reused for every later rig,
            // which assumes one rig type.
            clipNameField ??= type.GetField("currentClipName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            animatorField ??= type.GetField("a2", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (clipNameField == null) return false;
            var animator = animatorField?.GetValue(emoteRig) as Animator;
            // Where the rig has no "a2" field, the clip name alone decides.
            if (animatorField != null && (!animator || !animator.enabled)) return false;
            var clip = clipNameField.GetValue(emoteRig) as string;
            // The match ignores case and accepts any clip containing "Smug", so variant clips
            // count too.
            return clip != null && clip.IndexOf(EmoteName, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }
}
