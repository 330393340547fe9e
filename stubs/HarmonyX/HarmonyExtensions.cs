// Stand-in for HarmonyX: the HarmonyX members src calls that Lib.Harmony lacks, handed on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // HarmonyX's Harmony.PatchAll(Type): applies the patches one annotated class declares.
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        // HarmonyX's Harmony.UnpatchSelf(): removes every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
