// Stand-in for the PatchAll(Type) overload of the loader's own Harmony fork, handed on to Lib.Harmony.
using System;

namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
