using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Rewired;
using UnityEngine;
using TMPro;

namespace SoDControllerFix;

/// <summary>A tap on a pinned item's frame opens it, also where the game
/// itself would ignore the click.
/// A left button hold (settings) instead toggles the pin's selection,
/// held until the button comes up; the release click is then swallowed.
/// That needs SoDCaseboardExpanded 1.4.14 or later.
/// Holding A and dragging on empty board box-selects the pins it covers.
/// </summary>
[HarmonyPatch]
internal static class CardTap
{
    private static PinnedItemController card;
    private static float downTime;
    private static bool moved, opened;
    private static bool pad;
    private static int logs;
    private static PinnedItemController menuCard;
    private static MethodInfo toggle;
    private static bool looked;
    /// <summary>
    /// -1 means the tracked press has not been released yet.
    /// </summary>
    private static int releaseFrame = -1;
    private static float pinnedAt = -10f;
    private static int menuAsked = -1, menuOpened = -1;
    private static int menuClosedAt = -10;
    private static bool holdPicked;
    private static PinnedItemController swallow;
    private static float swallowUntil;
    /// <summary>
    /// -2 means not yet looked up and -1 means no button was found.
    /// </summary>
    private static int aButton = -2;
    private static int selectAct = -2;
    private static bool boxWas, boxOn, boxOk;
    private static UnityEngine.UI.Image square;
    private static float boxDown;
    private static Vector2 boxStart;
    private static int boxLogs;
    private static int keepLogs;
    private static readonly List<PinnedItemController> boxSet = new();

    // When the new pin has landed.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CasePanelController), nameof(CasePanelController.PinToCasePanel),
        new[] { typeof(Case), typeof(Evidence), typeof(Il2CppSystem.Collections.Generic.List<Evidence.DataKey>), typeof(bool), typeof(Vector2), typeof(bool) })]
    private static void Pinned() { pinnedAt = Time.unscaledTime; }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CasePanelController), nameof(CasePanelController.PinToCasePanel),
        new[] { typeof(Case), typeof(Evidence), typeof(Evidence.DataKey), typeof(bool), typeof(Vector2), typeof(bool) })]
    private static void PinnedOne() { pinnedAt = Time.unscaledTime; }

    // Asks for a pin's menu: MenuPending opens it in a later frame, unless
    // something else opened it already.
    internal static void MenuSoon(PinnedItemController c)
    {
        // A null pin is ignored.
        if (c != null) { menuCard = c; menuAsked = Time.frameCount; }
    }


    // A right click on a photo on the case board opens the pin's menu. Patched
    // on ButtonController because that is what the press actually calls.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ButtonController), nameof(ButtonController.OnRightClick))]
    private static bool RightClick(ButtonController __instance)
    {
        // Only evidence buttons are handled. Other buttons keep the game's right click.
        if (__instance.TryCast<EvidenceButtonController>() == null) return true;
        var c = __instance.GetComponentInParent<PinnedItemController>();
        // Photos inside an info window keep the game's behaviour.
        if (c == null || __instance.GetComponentInParent<InfoWindow>() != null) return true;
        OpenMenu(c, "right-click on photo");
        // Returning false skips the game's own right click.
        return false;
    }

    private static void OpenMenu(PinnedItemController c, string why)
    {
        // At most one menu opens per frame, so a right click and a Y on the same photo cannot open
        // it twice.
        if (menuOpened == Time.frameCount || c.contextMenu == null) return;
        menuOpened = Time.frameCount;
        c.contextMenu.OpenMenu();
        Log(why + ": menu of '" + Name(c) + "'");
    }

    private static bool MenuOpen()
    {
        var m = ContextMenuController.activeMenu;
        return m != null && m.spawnedMenu != null;
    }

    /// <summary>The only thing a press while a menu is open may do: close it.</summary>
    internal static bool CloseMenu()
    {
        if (!MenuOpen()) return false;
        ContextMenuController.activeMenu.ForceClose();
        menuClosedAt = Time.frameCount;
        menuCard = null;
        Log("Y closed the menu");
        return true;
    }

    /// <summary>A menu that is open again within two frames after Y closed
    /// it was reopened by the same press: close it again.</summary>
    internal static void KeepClosed()
    {
        // Runs only in the two frames after the close, and not in the closing frame itself. Closed
        // at frame 100, a menu seen open at frame 101 or 102 is shut again; from frame 103 on, an
        // open menu is left alone.
        if (Time.frameCount - menuClosedAt > 2 || Time.frameCount == menuClosedAt
            || !MenuOpen()) return;
        ContextMenuController.activeMenu.ForceClose();
        Log("menu reopened by the same Y, closed again");
    }

    /// <summary>Later, once the controller press that asked for the menu has
    /// gone by: who it is for may have been decided only after the press ran.</summary>
    internal static void MenuPending()
    {
        // Never in the frame of the request itself, so the press that asked has finished and
        // anything it opened is recorded first.
        if (menuCard == null || Time.frameCount == menuAsked) return;
        var c = menuCard; menuCard = null;
        // If any menu opened in or after the frame of the request, the request is already served
        // and is dropped rather than opening a second menu.
        if (menuOpened >= menuAsked) return;
        OpenMenu(c, "Y on photo");
    }

    /// <summary>
    /// At most 300 lines are logged, and only with LogBlocked on.
    /// </summary>
    private static void Log(string s) { if (Plugin.LogBlocked.Value && logs++ < 300) Plugin.L.LogInfo("[TAP] " + s); }
    /// <summary>
    /// The title may be unreadable on a pin being torn down, so failures give "?".
    /// </summary>
    private static string Name(PinnedItemController c) { try { return c.titleText != null ? c.titleText.text : "?"; } catch { return "?"; } }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.OnPointerDown))]
    private static void Down(PinnedItemController __instance, UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (!Plugin.TapOpens.Value) return;
        if (eventData != null && eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left)
        { card = null; return; }   // any other button press is the game's, never touched
        // The press that put the new pin down is placement, not opening.
        bool dragging = false;
        try { dragging = __instance.isDragging; } catch { }
        // For 1.5 s after any pin lands, a press on a pin counts as placing it. pinnedAt starts at
        // -10 so the very first press is not caught.
        if (dragging || Time.unscaledTime - pinnedAt < 1.5f) { card = null; Log("press on '" + Name(__instance) + "' places a new pin, not a tap"); return; }
        card = __instance; downTime = Time.unscaledTime; moved = opened = false;
        releaseFrame = -1;
        holdPicked = false;
        // A press without the mouse button down came from the pad.
        pad = !Input.GetMouseButton(0);
    }

    /// <summary>
    /// Only drags of the tracked pin count.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.ForceDrag))]
    private static void Drag(PinnedItemController __instance) { if (__instance == card) moved = true; }

    // SoDCaseboardExpanded 1.4.14 has PinSelect.Toggle.
    // Loaded by name so no reference to it is needed.
    private static bool SelectPin(PinnedItemController c)
    {
        // The lookup runs only once. Set first, so a failed search is not repeated on every hold.
        if (!looked)
        {
            looked = true;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType("SoDCaseboardExpanded.PinSelect");
                if (t != null) { toggle = t.GetMethod("Toggle", new[] { typeof(PinnedItemController) }); break; }
            }
            Log(toggle != null ? "hold to select: Caseboard Expanded found"
                : "hold to select: needs Caseboard Expanded 1.4.14 or later, not found");
        }
        if (toggle == null) return false;
        // The returned bool is reported as selected or unselected. Any failure counts as not
        // selected.
        try { return (bool)toggle.Invoke(null, new object[] { c }); }
        catch (Exception e) { Log("hold to select: " + e.Message); return false; }
    }

    /// <summary>A hold was taken: stop the open while the button is held,
    /// and until the picture itself may be clicked on again.</summary>
    private static bool Swallowed(PinnedItemController c)
    {
        if (swallow == null || c == null || c != swallow) return false;
        // Only once the button is up and the time is past is the swallow dropped, and it is
        // dropped for good.
        if (Held() || Time.unscaledTime < swallowUntil) return true;
        swallow = null;
        return false;
    }

    /// <summary>A hold also swallows the picture's own click: if that is what
    /// reaches the picture button, it is taken here, before the game opens
    /// the picture.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EvidenceButtonController), nameof(EvidenceButtonController.OnLeftClick))]
    private static bool PhotoClickFirst(EvidenceButtonController __instance)
    {
        try
        {
            // The swallow test comes first so GetComponentInParent runs only while a swallow is
            // pending.
            if (swallow != null && Swallowed(__instance.GetComponentInParent<PinnedItemController>()))
            { Log("click after a hold left out"); return false; }
        }
        catch { }
        return true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EvidenceButtonController), nameof(EvidenceButtonController.OnLeftClick))]
    private static void PhotoClick(EvidenceButtonController __instance)
    { if (card != null && __instance.GetComponentInParent<PinnedItemController>() == card) opened = true; }

    // A pad tap on the frame border opens the pin.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PinnedPinButtonController), nameof(PinnedPinButtonController.OnLeftClick))]
    private static bool PinClick(PinnedPinButtonController __instance)
    {
        var c = __instance.GetComponentInParent<PinnedItemController>();
        if (Swallowed(c)) { Log("click after a hold left out"); return false; }
        if (!Plugin.TapOpens.Value) return true;
        // Only the pin the tracked press began on is handled, and only if that press has not moved
        // or opened anything.
        if (c == null || c != card || moved || opened || c.isDragging) return true;
        // A mouse click reaches both this button and the picture, so it is only recorded as opened
        // and the game handles it.
        if (!pad) { opened = true; return true; }   // same click that also reaches the picture
        Open(c, "frame tap");
        return false;
    }


    private static void Open(PinnedItemController c, string why)
    {
        opened = true;
        var img = c.evidenceButton;
        // opened is set even without a picture button, so Resolve will not try again.
        if (img == null) return;
        img.OnLeftClick();
        Log(why + ": opened '" + Name(c) + "'");
    }

    private static bool Held()
    {
        // A held mouse button also counts as held.
        if (Input.GetMouseButton(0)) return true;
        try { if (Input.GetKey(KeyCode.JoystickButton0)) return true; } catch { }
        try
        {
            // The Select action's state, not its press.
            if (selectAct == -2) { selectAct = ReInput.mapping.GetActionId("Select"); Log("hold to select: Select action is " + selectAct); }
            if (selectAct >= 0) return ReInput.players.GetPlayer(0).GetButton(selectAct);
        }
        catch { }
        try
        {
            var cs = ReInput.controllers;
            // Only joystick ids 0 to 7 are checked.
            for (int id = 0; cs != null && id < 8; id++)
            {
                var joy = cs.GetJoystick(id);
                if (joy == null) continue;
                if (aButton == -2)   // no Select action: the pad's own A
                {
                    // Chosen once, from the first joystick present, and used for every joystick
                    // after that. If no name matches, button 0 is used.
                    aButton = -1;
                    for (int i = 0; i < joy.buttonCount; i++)
                    {
                        string n = "";
                        try { n = joy.Buttons[i].elementIdentifier.name; } catch { }
                        string k = n.Replace(" ", "").ToLowerInvariant();
                        if (k == "a" || k == "abutton" || k == "buttona" || k == "cross") { aButton = i; break; }
                    }
                    if (aButton < 0 && joy.buttonCount > 0) aButton = 0;
                    Log("hold to select: A is pad button " + aButton);
                }
                if (aButton >= 0 && aButton < joy.buttonCount && joy.GetButton(aButton)) return true;
            }
        }
        catch { }
        return false;
    }

    private static Vector2 Cursor()
    {
        // The virtual cursor's position is used while it exists.
        try { var m = VirtualCursorController.Instance?.mouse; if (m != null) return m.screenPosition; }
        catch { }
        return Input.mousePosition;   // mouse mode: the real cursor
    }

    /// <summary>Dragging on empty board with A held draws a square and
    /// pin-selects everything it covers, without moving them.</summary>
    internal static void Box()
    {
        if (!Plugin.BoxSelect.Value) return;
        var ic = InterfaceController.Instance;
        bool board = ic != null && ic.desktopMode && CasePanelController.Instance != null;
        // A held mouse button rules out a box, so only A held with the mouse up can start one.
        bool press = board && !Input.GetMouseButton(0) && Held();
        if (press && !boxWas)   // A just came down
        {
            boxDown = Time.unscaledTime; boxStart = Cursor(); boxOn = false;
            // Only on empty board: nothing under the cursor, nothing dragged, no menu open.
            boxOk = false;
            try
            {
                // The hovered list must exist and be empty. A null list counts as not empty board.
                boxOk = ic.currentMouseOverElement != null && ic.currentMouseOverElement.Count == 0
                    && ic.pinnedBeingDragged == null && ContextMenuController.activeMenu == null;
            }
            catch { }
        }
        // A press on a pin is the pin's, not a box.
        if (press && card != null) boxOk = false;
        // Keep the box-selected pins selected before anything else runs this frame.
        Keep(ic, board, press && !boxWas);
        boxWas = press;
        if (press)
        {
            if (!boxOn)   // a short tap or a small move stays the game's
            {
                // The box starts only after A has been held 0.15 s and the cursor has moved 12 px,
                // so taps and small jitters stay the game's.
                if (!boxOk || card != null || Time.unscaledTime - boxDown < 0.15f) return;
                if ((Cursor() - boxStart).magnitude < 12f) return;
                boxOn = true;
                if (boxLogs++ < 50) Plugin.L.LogInfo("[BOX] box select started");
            }
            Draw(ic, boxStart, Cursor(), true);
            return;
        }
        if (!boxOn) return;
        boxOn = false;
        Vector2 end = Cursor();
        Draw(ic, boxStart, end, false);
        if (ic == null) return;
        // Min and max make a drag in any direction give the same box.
        Vector2 lo = Vector2.Min(boxStart, end), hi = Vector2.Max(boxStart, end);
        boxSet.Clear();
        var list = CasePanelController.Instance?.spawnedPins;
        int box = 0;
        for (int i = 0; list != null && i < list.Count; i++)
        {
            var c = list[i];
            if (c == null || c.rect == null || !c.gameObject.activeInHierarchy) continue;
            var cv = c.rect.GetComponentInParent<Canvas>();
            // The pin's pivot position must fall inside the box. Overlay canvases need a null
            // camera. Dragged from (100,100) to (300,250), a pin at (200,260) is left out.
            Vector2 sp = RectTransformUtility.WorldToScreenPoint((cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay) ? cv.worldCamera : null, c.rect.position);
            if (sp.x < lo.x || sp.x > hi.x || sp.y < lo.y || sp.y > hi.y) continue;
            try
            {
                c.SetSelected(true, true);
                // Selected pins are also marked permanent so the game keeps them.
                if (c.isSelected && !c.permSelected) c.permSelected = true;
            }
            catch { }
            // Also in the interface's list of selected pins.
            try
            {
                if (ic.selectedPinned != null && !ic.selectedPinned.Contains(c))
                    ic.selectedPinned.Add(c);
            }
            catch { }
            boxSet.Add(c);
            box++;
        }
        if (boxLogs++ < 50) Plugin.L.LogInfo("[BOX] box select: " + box + " pins selected");
    }

    /// <summary>Holds the box-selected pins selected while the game tries to
    /// drop them. Off the case board nothing is held. A new press lets the
    /// selection go unless the cursor is over one of the boxed pins.</summary>
    private static void Keep(InterfaceController ic, bool board, bool press)
    {
        if (boxSet.Count == 0) return;
        // Leaving the case board lets the box selection go entirely.
        if (!board || ic == null) { boxSet.Clear(); return; }
        if (press)
        {
            bool hit = false;
            Vector2 m = Cursor();
            foreach (var c in boxSet)
            {
                // WasCollected catches pins whose game object is already destroyed while the
                // managed wrapper is still alive.
                if (c == null || c.WasCollected || c.rect == null) continue;
                var cv = c.rect.GetComponentInParent<Canvas>();
                Camera cam = (cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay) ? cv.worldCamera : null;
                // A press on one of the boxed pins keeps the whole selection held, so the group
                // can be grabbed.
                if (RectTransformUtility.RectangleContainsScreenPoint(c.rect, m, cam)) { hit = true; break; }
            }
            if (!hit)
            {
                boxSet.Clear();
                if (keepLogs++ < 50) Plugin.L.LogInfo("[BOX] A pressed away from the box selection: selection given back to the game");
                return;
            }
        }
        int dropped = 0;
        // Walked backwards so RemoveAt does not skip the next entry.
        for (int i = boxSet.Count - 1; i >= 0; i--)
        {
            var c = boxSet[i];
            if (c == null || c.WasCollected || !c.gameObject.activeInHierarchy)
            { boxSet.RemoveAt(i); continue; }   // pin gone for good: nothing to hold on
            try
            {
                if (!c.isSelected) { c.SetSelected(true, true); dropped++; }
                if (!c.permSelected) c.permSelected = true;
                if (ic.selectedPinned != null && !ic.selectedPinned.Contains(c))
                    ic.selectedPinned.Add(c);
            }
            catch { }
        }
        if (dropped > 0 && keepLogs++ < 50)
            Plugin.L.LogInfo("[BOX] the game dropped " + dropped + " of " + boxSet.Count
                + " box-selected pins (cursor over a pin): kept selected");
    }

    private static void Draw(InterfaceController ic, Vector2 a, Vector2 b, bool show)
    {
        // Hiding only touches a square that already exists.
        if (!show) { if (square != null) square.gameObject.SetActive(false); return; }
        var pc = CasePanelController.Instance?.pinnedContainer;
        Canvas targetCanvas = pc != null ? pc.GetComponentInParent<Canvas>()?.rootCanvas : null;
        if (targetCanvas == null) return;   // the pins' board has no canvas to draw on
        var canvas = targetCanvas.transform;
        if (square == null)
        {
            var go = new GameObject("cfx-box-select");
            // false keeps the local layout rather than the world position.
            go.transform.SetParent(canvas, false);
            square = go.AddComponent<UnityEngine.UI.Image>();
            square.color = new Color(1f, 1f, 1f, 0.15f);
            // Without this the square would sit under the cursor and count as a hovered element.
            square.raycastTarget = false;
            var o = go.AddComponent<UnityEngine.UI.Outline>();
            o.effectColor = new Color(1f, 1f, 1f, 0.8f);
            o.effectDistance = new Vector2(2f, 2f);
        }
        var r = square.rectTransform;
        var root = canvas.GetComponent<RectTransform>();
        if (root == null) return;   // nothing to position the square against
        Camera cam = targetCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : targetCanvas.worldCamera;
        Vector2 pa, pb;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(root, a, cam, out pa);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(root, b, cam, out pb);
        square.gameObject.SetActive(true);
        // Drawn last, so it is on top of the pins.
        square.transform.SetAsLastSibling();
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f); r.pivot = new Vector2(0.5f, 0.5f);
        // Anchors and pivot sit at the middle, so the square's centre is the midpoint of the
        // corners, taken relative to the root's centre. Corners (100,50) and (300,150) give
        // position (200,100) and size (200,100) when the root is centred.
        r.anchoredPosition = (pa + pb) * 0.5f - root.rect.center;
        r.sizeDelta = new Vector2(Mathf.Abs(pa.x - pb.x), Mathf.Abs(pa.y - pb.y));
    }

    /// <summary>Called each frame: a pad hold past the threshold toggles the
    /// pin's selection once; a release that opened nothing opens the pin two
    /// frames later.</summary>
    internal static void Resolve()
    {
        if (card == null) return;
        if (Held())
        {
            // Still held after the threshold: toggle the selection, once.
            float threshold = Plugin.HoldToSelect.Value;
            // A threshold of 0 or less turns hold-to-select off. Only pad presses that have not
            // moved or opened anything can trigger it.
            if (threshold > 0f && pad && !holdPicked && !moved && !opened && !card.isDragging
                && Time.unscaledTime - downTime >= threshold)
            {
                holdPicked = true;
                // No click must open the picture while the button is held.
                swallow = card; swallowUntil = float.MaxValue;
                bool on = SelectPin(card);
                Log("hold on '" + Name(card) + "': " + (on ? "selected" : "unselected"));
            }
            // After 5 s held, a press that selected nothing is dropped and tracking stops; a hold
            // that selected is kept, so its release still ends the swallow.
            if (!holdPicked && Time.unscaledTime - downTime > 5f) card = null;   // left hanging
            return;
        }
        if (holdPicked)   // the hold is over: the picture may open again shortly
        { holdPicked = false; card = null; swallowUntil = Time.unscaledTime + 0.4f; return; }
        // The first frame without the button held marks the release. Released at frame 200, the
        // pin opens at frame 202, which leaves time for the picture's own click to set opened and
        // cancel this.
        if (releaseFrame < 0) releaseFrame = Time.frameCount;
        if (Time.frameCount - releaseFrame < 2) return;
        var c = card; card = null;
        // A drag, an open that already happened, or a pin now being dragged all cancel the tap.
        if (moved || opened || c == null || c.isDragging) return;
        // A long hold that put nothing down is a hold, not a tap.
        if (Time.unscaledTime - downTime > 1.5f) { Log("long press on '" + Name(c) + "' left alone"); return; }
        Open(c, "tap that did nothing");
    }
}

/// <summary>Stops repeated presses on keypads, phones, the elevator and the
/// map's floor steps, and restores the cursor when the input mode switches
/// on the case board.</summary>
internal static class Presses
{
    private static float lastFloorTime = -10f;
    private static int lastFloorFrameDown = -1;
    private static int lastFloor = int.MinValue;
    // Where the floor slider stood after the last floor step.
    private static float sliderAt = float.NaN;

    private static FloorZoomController zoom;
    private static UnityEngine.UI.Slider FloorSlider()
    {
        // Searched for again only while the cached controller is null or destroyed.
        try { if (zoom == null) zoom = UnityEngine.Object.FindObjectOfType<FloorZoomController>(); return zoom?.floorSlider?.slider; }
        catch { return null; }
    }

    /// <summary>The game entering a saved code presses the keypad itself: let
    /// those presses through for a while, longer for longer codes.</summary>
    [HarmonyPatch(typeof(KeypadController), nameof(KeypadController.OnInputCode))]
    [HarmonyPrefix]
    private static void SavedCode(Il2CppSystem.Collections.Generic.List<int> code)
    {
        // 4 digits when no code is given.
        int digits = code?.Count ?? 4;
        // The window grows by 0.6 s per digit on top of 1.5 s. Four digits give 3.9 s.
        InputWatch.AutoUntil = Time.unscaledTime + 1.5f + digits * 0.6f;
        if (Plugin.LogBlocked.Value) Plugin.L.LogInfo("[FIX] game is entering a saved code (" + digits
            + " digits), presses let through");
    }

    [HarmonyPatch(typeof(KeypadController), nameof(KeypadController.PressNumberButton))]
    [HarmonyPrefix]
    private static bool Keypad(KeypadController __instance, int newInt)
        => InputWatch.Allow(__instance.isTelephone ? "phone" : "keypad", newInt);

    // A floor step of one up or down by the same press within half a second is a repeat.
    [HarmonyPatch(typeof(MapController), nameof(MapController.SetFloorLayer))]
    [HarmonyPrefix]
    private static bool MapFloor(int newFloor, bool forceLoad)
    {
        // A forced load always goes through.
        if (!Plugin.OnePressPerClick.Value || forceLoad) return true;
        InputWatch.Seen();
        // LastDownFrame ties steps to a single press, so two steps count as a repeat only when no
        // new press came between them.
        bool click = InputWatch.LastDownFrame == lastFloorFrameDown;   // per press, not per frame
        int step = newFloor - lastFloor;
        // lastFloorTime starts at -10, so the first step is never taken for a repeat.
        if (click && (step == 1 || step == -1) && Time.unscaledTime - lastFloorTime < 0.5f)
        {
            // Put the slider straight back where the last step left it.
            var slider = FloorSlider();
            bool moved = false;
            // sliderAt is NaN until a step has completed, and differences up to 0.01 are left as
            // they are.
            if (slider != null && !float.IsNaN(sliderAt) && Mathf.Abs(slider.value - sliderAt) > 0.01f)
            { slider.SetValueWithoutNotify(sliderAt); moved = true;
                try { zoom.floorSlider.UpdateDisplayValue(); } catch { } }   // value text too
            if (Plugin.LogBlocked.Value) Plugin.L.LogInfo("[FIX] stopped a repeated map floor step to " + newFloor + (moved ? ", slider put back to " + sliderAt : ""));
            return false;
        }
        // Only steps that went through are remembered. A blocked repeat does not push the window
        // forward.
        lastFloorTime = Time.unscaledTime; lastFloorFrameDown = InputWatch.LastDownFrame; lastFloor = newFloor;
        return true;
    }

    [HarmonyPatch(typeof(MapController), nameof(MapController.SetFloorLayer))]
    [HarmonyPostfix]
    private static void MapFloorDone()
    { var slider = FloorSlider(); if (slider != null) sliderAt = slider.value; }

    /// <summary>On the case board, switching to controller input turns the
    /// virtual cursor on again, and switching to mouse input shows and
    /// unlocks the mouse cursor.</summary>
    [HarmonyPatch(typeof(InputController), nameof(InputController.SetMouseInputMode))]
    [HarmonyPostfix]
    private static void InputSwitched(InputController __instance, bool val)
    {
        try
        {
            var ic = InterfaceController.Instance;
            if (ic == null || !ic.desktopMode) return;
            if (!val)
            {
                // A second of grace for the cursor just switched to.
                InputWatch.CursorUntil = -10f;
                InputWatch.PadCursorUntil = Time.unscaledTime + 1f;
                var vc = VirtualCursorController.Instance;
                if (vc != null && !vc.isActive)
                    vc.TryActivateVirtualCursor(VirtualCursorController.StartingMousePosition.Center, null);
                if (Plugin.LogBlocked.Value) Plugin.L.LogInfo("[FIX] controller cursor switched on again on the case board (was " + (vc != null && vc.isActive ? "on" : "off") + ")");
            }
            else
            {
                InputWatch.PadCursorUntil = -10f;
                InputWatch.CursorUntil = Time.unscaledTime + 1f;
                // An already visible cursor is left locked or unlocked as it is.
                if (__instance.cursorVisible) return;
                __instance.SetCursorVisible(true);
                __instance.SetCursorLock(false);
                if (Plugin.LogBlocked.Value) Plugin.L.LogInfo("[FIX] mouse cursor shown again on the case board after switching to mouse");
            }
        }
        catch { }
    }

    /// <summary>Repeated presses on the elevator buttons are stopped.</summary>
    [HarmonyPatch(typeof(ElevatorControlsController), nameof(ElevatorControlsController.PressNumberButton))]
    [HarmonyPrefix]
    private static bool Elevator(int newInt)
        => InputWatch.Allow("elevator", newInt);

}
