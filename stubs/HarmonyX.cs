// The two HarmonyX calls that the plug-in makes (the game's loader ships HarmonyX), handed on to
// the real Lib.Harmony package.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Applies the patches declared on one class.
        public static void PatchAll(this Harmony harmony, Type type) =>
            harmony.CreateClassProcessor(type).Patch();

        // Removes every patch this Harmony instance's id made.
        public static void UnpatchSelf(this Harmony harmony) =>
            harmony.UnpatchAll(harmony.Id);
    }
}
