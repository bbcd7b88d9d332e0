using HarmonyLib;

namespace SoDControllerFix;

/// <summary>The left and right arrows of an option row go round: right on
/// the last choice gives the first, left on the first gives the last. Rows
/// named in WrapSkipRows are left as the game has them.</summary>
[HarmonyPatch]
internal static class Wrap
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(DropdownController), nameof(DropdownController.OnLeftArrow))]
    private static bool Left(DropdownController __instance) => Step(__instance, -1);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(DropdownController), nameof(DropdownController.OnRightArrow))]
    private static bool Right(DropdownController __instance) => Step(__instance, 1);

    /// <summary>
    /// Returning false skips the game's step, which would stop at the end.
    /// </summary>
    private static bool Step(DropdownController row, int dir)
    {
        if (!Plugin.WrapOptions.Value || row == null || row.dropdown == null) return true;
        var d = row.dropdown;
        int last = d.options.Count - 1;
        // Only a step past an end goes round; a step in the middle is the game's.
        if (last < 1 || d.value != (dir > 0 ? last : 0) || Skipped(row.name)) return true;
        d.value = dir > 0 ? 0 : last;
        return false;
    }

    private static bool Skipped(string name)
    {
        // Matched as listed, split on commas, so an empty setting leaves no row out.
        foreach (var s in Plugin.WrapSkipRows.Value.Split(','))
            if (s.Length > 0 && s == name) return true;
        return false;
    }
}
