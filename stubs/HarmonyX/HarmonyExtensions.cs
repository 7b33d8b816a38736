// Stand-in for HarmonyX's Harmony.PatchAll(Type), which the real Lib.Harmony package lacks:
// it hands the type's [HarmonyPatch] attributes on to Lib.Harmony's class processor.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static List<MethodInfo> PatchAll(this Harmony harmony, Type type) =>
            harmony.CreateClassProcessor(type).Patch();
    }
}
