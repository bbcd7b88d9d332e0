using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SoDControllerFix;

/// Clicking a photo or letter card on the case board.
/// One click must open it and nothing else.
[HarmonyPatch]
internal static class CardTap
{
    /// <summary>
    /// Card from the last left press still waiting for Resolve; null when no tap is pending.
    /// </summary>
    private static PinnedItemController card;
    private static float downTime;
    private static bool moved;
    private static bool opened;
    private static bool pad;
    private static int logs;

    /// <summary>
    /// First frame the button was seen up after the press; -1 until then, so Resolve waits two
    /// frames after release.
    /// </summary>
    private static int releaseFrame = -1;

    /// <summary>
    /// Starts far in the past so the first press is not taken as placing a pin.
    /// </summary>
    private static float pinnedAt = -10f;

    private static PinnedItemController menuCard;
    /// <summary>
    /// Frame numbers for the menu: asked, last opened, last closed. The start values keep the frame
    /// checks false until each has happened.
    /// </summary>
    private static int menuAsked = -1;
    private static int menuOpened = -1;
    private static int menuClosedAt = -10;

    /// When something was last pinned to the board, by either overload.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CasePanelController), nameof(CasePanelController.PinToCasePanel),
        new[] { typeof(Case), typeof(Evidence), typeof(Il2CppSystem.Collections.Generic.List<Evidence.DataKey>), typeof(bool), typeof(Vector2), typeof(bool) })]
    private static void Pinned()
    {
        // A press within 1.5 seconds of this counts as placing the new pin, not a tap.
        pinnedAt = Time.unscaledTime;
    }

    /// <summary>
    /// Same stamp for the overload that pins a single data key.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CasePanelController), nameof(CasePanelController.PinToCasePanel),
        new[] { typeof(Case), typeof(Evidence), typeof(Evidence.DataKey), typeof(bool), typeof(Vector2), typeof(bool) })]
    private static void PinnedOne()
    {
        pinnedAt = Time.unscaledTime;
    }

    /// Asks for this card's menu, opened by 'MenuPending' on a later frame.
    internal static void MenuSoon(PinnedItemController c)
    {
        if (c == null)
        {
            return;
        }
        menuCard = c;
        // Stamping the frame lets MenuPending wait at least one frame, so the press that asked is
        // not also read as a click on the new menu.
        menuAsked = Time.frameCount;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ButtonController), nameof(ButtonController.OnRightClick))]
    private static bool RightClick(ButtonController __instance)
    {
        // Only evidence photos are handled; every other button keeps the game's right click.
        if (__instance.TryCast<EvidenceButtonController>() == null)
        {
            return true; // not a photo
        }
        PinnedItemController card = __instance.GetComponentInParent<PinnedItemController>();
        if (card == null || __instance.GetComponentInParent<InfoWindow>() != null)
        {
            return true; // unpinned photo, or one open in the info view
        }
        OpenMenu(card, "right-click on photo");
        // Returning false skips the game's own right click, so the menu opens just once.
        return false;
    }

    private static void OpenMenu(PinnedItemController c, string why)
    {
        // At most one open per frame, however many paths ask for it in that frame.
        if (menuOpened == Time.frameCount || c.contextMenu == null)
        {
            return;
        }
        menuOpened = Time.frameCount;
        c.contextMenu.OpenMenu();
        Log(why + ": menu of '" + Name(c) + "'");
    }

    private static bool MenuOpen()
    {
        ContextMenuController a = ContextMenuController.activeMenu;
        return a != null && a.spawnedMenu != null;
    }

    /// Closes a menu that is already on screen.
    internal static bool CloseMenu()
    {
        if (!MenuOpen())
        {
            return false;
        }
        ContextMenuController.activeMenu.ForceClose();
        menuClosedAt = Time.frameCount;
        menuCard = null;
        Log("Y closed the menu");
        return true;
    }

    /// A menu that comes back within two frames of being closed is closed again.
    internal static void KeepClosed()
    {
        // Acts only on the one or two frames after a close, not the closing frame itself. For a
        // close on frame 100, a menu seen on frame 101 or 102 is closed again.
        if (Time.frameCount - menuClosedAt > 2 || Time.frameCount == menuClosedAt || !MenuOpen())
        {
            return;
        }
        ContextMenuController.activeMenu.ForceClose();
        Log("menu reopened by the same Y, closed again");
    }

    /// Runs every frame. Opens the menu asked for by 'MenuSoon'.
    internal static void MenuPending()
    {
        if (menuCard == null || Time.frameCount == menuAsked)
        {
            return;
        }
        PinnedItemController c = menuCard;
        menuCard = null;
        // A right click or another path has opened a menu since the ask, so opening again would
        // close or double it.
        if (menuOpened >= menuAsked)
        {
            return; // already opened since it was asked for
        }
        OpenMenu(c, "Y on photo");
    }

    private static void Log(string s)
    {
        // Logging stops after 300 lines so a held button cannot flood the log.
        if (Plugin.LogBlocked.Value && logs++ < 300)
        {
            Plugin.L.LogInfo("[TAP] " + s);
        }
    }

    private static string Name(PinnedItemController c)
    {
        try
        {
            return c.titleText != null ? c.titleText.text : "?";
        }
        catch
        {
            return "?";
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.OnPointerDown))]
    private static void Down(PinnedItemController __instance, PointerEventData eventData)
    {
        if (!Plugin.TapOpens.Value)
        {
            return;
        }
        // only the left button counts
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
        {
            card = null;
            return;
        }
        bool dragging = false;
        // A failing read is treated as not dragging.
        try
        {
            dragging = __instance.isDragging;
        }
        catch
        {
        }
        if (dragging || Time.unscaledTime - pinnedAt < 1.5f)
        {
            card = null; // this press picked up or put down
            Log("press on '" + Name(__instance) + "' places a new pin, not a tap");
            return;
        }
        card = __instance;
        downTime = Time.unscaledTime;
        moved = false;
        opened = false;
        releaseFrame = -1;
        // mouse button up at press time makes this a pad press, or one that may be
        pad = !Input.GetMouseButton(0);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.ForceDrag))]
    private static void Drag(PinnedItemController __instance)
    {
        if (__instance == card)
        {
            moved = true;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EvidenceButtonController), nameof(EvidenceButtonController.OnLeftClick))]
    private static void PhotoClick(EvidenceButtonController __instance)
    {
        if (card != null && __instance.GetComponentInParent<PinnedItemController>() == card)
        {
            opened = true;
        }
    }

    /// A pad tap that lands on the pin opens the card, when there was no drag and no card click.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PinnedPinButtonController), nameof(PinnedPinButtonController.OnLeftClick))]
    private static bool PinClick(PinnedPinButtonController __instance)
    {
        if (!Plugin.TapOpens.Value)
        {
            return true;
        }
        PinnedItemController c = __instance.GetComponentInParent<PinnedItemController>();
        // a short drag is caught as a click on the pin, but the card moved and is not a thing to open
        if (c == null || c != card || moved || opened || c.isDragging)
        {
            return true;
        }
        if (!pad)
        {
            opened = true; // mouse keeps the original click, Resolve must not open the card again (double flip)
            return true;
        }
        Open(c, "frame tap");
        // Skips the pin's own click, which would otherwise pick the card up instead of opening it.
        return false;
    }

    private static void Open(PinnedItemController c, string why)
    {
        // Set before the null check so Resolve does not try again on a card with no photo.
        opened = true;
        EvidenceButtonController photo = c.evidenceButton;
        if (photo == null)
        {
            return;
        }
        photo.OnLeftClick();
        Log(why + ": opened '" + Name(c) + "'");
    }

    private static bool Held()
    {
        // the left mouse button, or the pad's first button
        if (Input.GetMouseButton(0))
        {
            return true;
        }
        // A failing key read counts as not held.
        try
        {
            if (Input.GetKey(KeyCode.JoystickButton0))
            {
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// After the release, a short press that neither moved nor opened the card opens it.
    internal static void Resolve()
    {
        if (card == null)
        {
            return;
        }
        if (Held())
        {
            // A button held over 5 seconds drops the card, so Resolve does not keep waiting.
            if (Time.unscaledTime - downTime > 5f)
            {
                card = null; // stuck button, never resolved
            }
            return;
        }
        if (releaseFrame < 0)
        {
            releaseFrame = Time.frameCount;
        }
        // Waits two frames after release so the clicks fired by the release set moved or opened
        // first.
        if (Time.frameCount - releaseFrame < 2)
        {
            return;
        }
        PinnedItemController c = card;
        // Cleared before the checks so each press resolves at most once.
        card = null;
        if (moved || opened || c == null || c.isDragging)
        {
            return;
        }
        // Presses longer than 1.5 seconds are held on purpose and never open the card.
        if (Time.unscaledTime - downTime > 1.5f)
        {
            Log("long press on '" + Name(c) + "' left alone");
            return;
        }
        Open(c, "tap that did nothing");
    }
}
