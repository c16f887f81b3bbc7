// Stand-in for the one member of the loader's Harmony fork (HarmonyX) that the plug-in calls;
// everything else is the real Lib.Harmony package.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
