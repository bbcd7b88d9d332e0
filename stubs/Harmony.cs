// Lib.Harmony is the real package; it has no PatchAll(Type), which the plug-in calls. This
// one member hands on to Harmony's own class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllOfType
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
