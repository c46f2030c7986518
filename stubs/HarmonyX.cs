// Stand-in for the one HarmonyX call that Lib.Harmony lacks: Harmony.PatchAll(Type), which applies
// the patches of that one class.
using System;
using HarmonyLib;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony h, Type t) => h.CreateClassProcessor(t).Patch();
}
