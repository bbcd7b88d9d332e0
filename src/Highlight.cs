/*
 * A Harmony finalizer runs after every call of the highlight method and receives any exception it
 * threw; returning null clears it, and a set of native object pointers keeps the log to one line
 * per button.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SoDControllerFix
{
    // ButtonController.UpdateAdditionalHighlight can throw; the exception is
    // swallowed so the menu keeps working, and each failing button (up to 50)
    // is logged once.

    [HarmonyPatch]
    internal static class Highlight
    {
        static readonly HashSet<nint> seen = new HashSet<nint>();

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(ButtonController), nameof(ButtonController.UpdateAdditionalHighlight))]
        static Exception Caught(ButtonController __instance, Exception __exception)
        {
            if (__exception == null) return null;

            try
            {
                // The set is keyed by the button's native pointer, so a button is logged only on
                // its first failure.
                if (__instance != null && seen.Add(__instance.Pointer) && seen.Count <= 50)
                {
                    string name = __instance.name;
                    Transform p = __instance.transform.parent;
                    // The parent's name is prefixed so that buttons sharing a name can be told
                    // apart, as in "Parent/Button".
                    if (p != null) name = p.name + "/" + name;

                    Plugin.L.LogInfo($"[FIX] extra highlight of '{name}' failed ({__exception.GetType().Name}); left out so the menu keeps working");
                }
            }
            catch { }

            // Returning null tells Harmony that no exception remains, so the caller carries on as
            // if the call had succeeded.
            return null;
        }
    }
}
