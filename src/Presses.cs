/*
 * Gates button presses and map floor changes through Harmony hooks on game methods. Keypad, phone
 * and elevator number presses are allowed or skipped by InputWatch.Allow, and a saved code typed
 * by the game sets InputWatch.AutoUntil so its presses get through. Map floor steps are checked in
 * a prefix against the last accepted step. A postfix records where the floor slider stands, so a
 * stopped step can put it back. Switching between mouse and pad in desktop mode sets InputWatch's
 * cursor time windows and restores the matching cursor.
 */
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

namespace SoDControllerFix;

internal static class Presses
{
    /// <summary>
    /// With these start values no step has been accepted yet, and a time of -10 is always over half
    /// a second ago, so the first floor change is never stopped.
    /// </summary>
    private static float lastFloorTime = -10f;
    private static int lastFloorFrameDown = -1;
    private static int lastFloor = int.MinValue;

    private static FloorZoomController zoom;
    /// <summary>
    /// NaN means no slider position has been recorded yet, so the slider is not put back until the
    /// postfix has run once.
    /// </summary>
    private static float sliderAt = float.NaN;

    /// <summary>
    /// Looks up the floor zoom controller once and caches it. A missing link in the chain or any
    /// exception gives null.
    /// </summary>
    private static Slider FloorSlider()
    {
        try
        {
            if (zoom == null)
            {
                zoom = UnityEngine.Object.FindObjectOfType<FloorZoomController>();
            }
            return zoom?.floorSlider?.slider;
        }
        catch
        {
            return null;
        }
    }

    /// The game entering a saved code lets its presses through for a while.
    [HarmonyPatch(typeof(KeypadController), nameof(KeypadController.OnInputCode))]
    [HarmonyPrefix]
    private static void SavedCode(Il2CppSystem.Collections.Generic.List<int> code)
    {
        // A null list counts as 4 digits, which gives a window of 1.5 + 4 × 0.6 = 3.9 seconds.
        int digits = code != null ? code.Count : 4;
        InputWatch.AutoUntil = Time.unscaledTime + 1.5f + digits * 0.6f;
        if (Plugin.LogBlocked.Value)
        {
            Plugin.L.LogInfo($"[FIX] game is entering a saved code ({digits} digits), presses let through");
        }
    }

    [HarmonyPatch(typeof(KeypadController), nameof(KeypadController.PressNumberButton))]
    [HarmonyPrefix]
    private static bool Keypad(KeypadController __instance, int newInt)
    {
        // Phone and keypad share this method and differ only in the label. Returning false skips
        // the game's press.
        return InputWatch.Allow(__instance.isTelephone ? "phone" : "keypad", newInt);
    }

    [HarmonyPatch(typeof(MapController), nameof(MapController.SetFloorLayer))]
    [HarmonyPrefix]
    private static bool MapFloor(int newFloor, bool forceLoad)
    {
        // a forced load always goes through
        if (!Plugin.OnePressPerClick.Value || forceLoad)
        {
            return true;
        }
        InputWatch.Seen();
        bool sameFrame = InputWatch.LastDownFrame == lastFloorFrameDown;
        // For example, with floor 2 last accepted, a call for floor 3 from the same press 0.3 s
        // later has a step of 1 and is stopped. A jump of two floors, or a new press, goes
        // through.
        int step = newFloor - lastFloor;
        // A second one-floor step from the same press, within half a second, is stopped.
        if (sameFrame && (step == 1 || step == -1) && Time.unscaledTime - lastFloorTime < 0.5f)
        {
            Slider floor = FloorSlider();
            bool back = false;
            // Puts the slider back where the last accepted floor left it, without notifying.
            if (floor != null && !float.IsNaN(sliderAt) && Mathf.Abs(floor.value - sliderAt) > 0.01f)
            {
                floor.SetValueWithoutNotify(sliderAt);
                back = true;
                try
                {
                    zoom.floorSlider.UpdateDisplayValue();
                }
                catch
                {
                }
            }
            if (Plugin.LogBlocked.Value)
            {
                Plugin.L.LogInfo($"[FIX] stopped a repeated map floor step to {newFloor}" + (back ? $", slider put back to {sliderAt}" : ""));
            }
            return false;
        }
        // Only accepted steps become the new baseline, so a stopped step doesn't move the
        // reference floor.
        lastFloorTime = Time.unscaledTime;
        lastFloorFrameDown = InputWatch.LastDownFrame;
        lastFloor = newFloor;
        return true;
    }

    /// Where the slider stands after the game has changed the floor.
    [HarmonyPatch(typeof(MapController), nameof(MapController.SetFloorLayer))]
    [HarmonyPostfix]
    private static void MapFloorDone()
    {
        Slider floor = FloorSlider();
        if (floor != null)
        {
            sliderAt = floor.value;
        }
    }

    /// On the case board, switching between mouse and pad brings back the matching cursor.
    [HarmonyPatch(typeof(InputController), nameof(InputController.SetMouseInputMode))]
    [HarmonyPostfix]
    private static void InputSwitched(InputController __instance, bool val)
    {
        try
        {
            InterfaceController i = InterfaceController.Instance;
            if (i == null || !i.desktopMode)
            {
                return;
            }
            // False means pad input. The mouse window is cleared, a one-second pad cursor window
            // opens, and the virtual cursor starts at the mouse position if it is off.
            if (!val)
            {
                InputWatch.CursorUntil = -10f;
                InputWatch.PadCursorUntil = Time.unscaledTime + 1f;
                VirtualCursorController c = VirtualCursorController.Instance;
                if (c != null && !c.isActive)
                {
                    c.TryActivateVirtualCursor(VirtualCursorController.StartingMousePosition.MouseCurrentPosition, null);
                }
                if (Plugin.LogBlocked.Value)
                {
                    Plugin.L.LogInfo($"[FIX] controller cursor switched on again on the case board (was {(c != null && c.isActive ? "on" : "off")})");
                }
                return;
            }
            InputWatch.PadCursorUntil = -10f;
            InputWatch.CursorUntil = Time.unscaledTime + 1f;
            // In mouse mode, nothing more is done if the cursor is already visible.
            if (__instance.cursorVisible)
            {
                return;
            }
            __instance.SetCursorVisible(true);
            __instance.SetCursorLock(false);
            if (Plugin.LogBlocked.Value)
            {
                Plugin.L.LogInfo("[FIX] mouse cursor shown again on the case board after switching to mouse");
            }
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(ElevatorControlsController), nameof(ElevatorControlsController.PressNumberButton))]
    [HarmonyPrefix]
    private static bool Elevator(int newInt)
    {
        return InputWatch.Allow("elevator", newInt);
    }
}
