/*
 * Runs a set of per-frame input fixes from a MonoBehaviour's Update, each in its own try/catch so
 * that one failing step does not stop the others. Its steps rescale the UI drag threshold, hold
 * the view still on the phone after an input-mode switch, keep the board cursor free or the
 * virtual cursor active, lift a photo above its card in the hover list, and push open cards back
 * on screen. They also hand off to CardTap and MenuNav and let Y or Secondary close menus, the
 * map, the notebook or the top card. Allow and Seen share static press state, and other callers
 * can use them to drop repeated presses.
 */
using System;
using BepInEx.Logging;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SoDControllerFix;

/// <summary>
/// Holds no instance state: every field is static, so each step and each caller of Allow share one
/// set of values.
/// </summary>
public class InputWatch : MonoBehaviour
{
    /// <summary>
    /// The -10 starting values sit far in the past, so a press-window check cannot match before the
    /// first real press.
    /// </summary>
    internal static int LastDownFrame = -10;
    internal static float LastDownTime = -10f;
    /// <summary>
    /// True means the latest fresh press has already been spent by Allow. It starts true because no
    /// press has happened yet.
    /// </summary>
    internal static bool Used = true;
    /// <summary>
    /// While the current unscaled time is before this value, Allow lets every press through.
    /// </summary>
    internal static float AutoUntil = -10f;
    /// <summary>
    /// The key is what and n joined, so ("elevator", 3) becomes "elevator3".
    /// </summary>
    private static string lastKey = "";
    private static float lastKeyTime = -10f;
    private static int lastKeyFrame = -1;

    // until when the cursor is kept free on the board, and until when the virtual cursor is brought back
    internal static float CursorUntil = -10f;
    internal static float PadCursorUntil = -10f;

    // the open cards seen on the board, by native pointer, with the frame each was first seen
    private static readonly System.Collections.Generic.Dictionary<nint, int> seenWindows = new();
    // the last time a mouse button or the pad's first button was held
    private static float lastHeld = -1f;
    // which Rewired button is Y on this pad
    private static int yButton = -2;
    // the Rewired action id of Secondary
    private static int secondary = -2;
    /// <summary>
    /// These frame stamps make a Y press act at most once per frame, even if its handler runs twice
    /// in that frame.
    /// </summary>
    private static int lastCardFrame = -1;
    private static int mapNotesFrame = -1;

    /// <summary>
    /// These counters cap warnings. updateErr is shared by five of the steps in Update, so all five
    /// together log at most three warnings.
    /// </summary>
    private static int updateErr, photoLogs, screenLogs;

    /// <summary>
    /// Holds the previous desktopMode value, so KeepOnScreen can tell the frame the board was
    /// entered.
    /// </summary>
    private static bool wasOnBoard;

    private static int cardErr, cardLogs;

    /// <summary>
    /// nextDrag is the next time Drag checks again. relock counts the remaining Phone calls that
    /// keep mouse look off. lastMode is -1 until the first mode is seen. lastMouse and lastMove
    /// record where and when the cursor last moved.
    /// </summary>
    private static float nextDrag;
    private static int relock;
    private static bool lockedThisCall;
    private static int lastMode = -1;
    private static int logged;
    private static Vector3 lastMouse;
    private static float lastMove = -10f;

    /// <summary>
    /// Il2CppInterop needs this pointer constructor to wrap the native object behind an injected
    /// MonoBehaviour.
    /// </summary>
    public InputWatch(IntPtr ptr) : base(ptr)
    {
    }

    /// <summary>
    /// The same-frame guard matters: without it, a second call in the same frame would set Used
    /// back to false after Allow had spent the press, and a second press would get through.
    /// </summary>
    internal static void Seen()
    {
        if (!Input.anyKeyDown || LastDownFrame == Time.frameCount) return;

        LastDownFrame = Time.frameCount;
        LastDownTime = Time.unscaledTime;
        Used = false;
    }

    /// <summary>
    /// Example with ClickWindow 0.3: a click at 5.0 s, then Allow("elevator", 2) at 5.1 s spends
    /// the click and returns true. The same call on a later frame at 5.4 s returns false.
    /// "elevator3" at that moment returns true, and "elevator2" returns true again after more than
    /// a second.
    /// </summary>
    internal static bool Allow(string what, int n)
    {
        if (!Plugin.OnePressPerClick.Value) return true;
        if (Time.unscaledTime < AutoUntil) return true;

        Seen();

        // The first call after a fresh press that falls within ClickWindow uses up that press.
        if (!Used && Time.unscaledTime - LastDownTime <= Plugin.ClickWindow.Value)
        {
            Used = true;
            lastKey = what + n;
            lastKeyTime = Time.unscaledTime;
            lastKeyFrame = Time.frameCount;
            return true;
        }

        // a repeat within the same frame is let through, except on the elevator panel
        bool sameFrame = Time.frameCount == lastKeyFrame;
        // Once no fresh press is left, a call still passes if it names a different key, if over a
        // second has passed, or if it comes in the same frame as the last pass. The same-frame
        // case does not apply to the elevator.
        if ((what + n) != lastKey || Time.unscaledTime - lastKeyTime > 1f || (sameFrame && what != "elevator"))
        {
            lastKey = what + n;
            lastKeyTime = Time.unscaledTime;
            lastKeyFrame = Time.frameCount;
            return true;
        }

        if (Plugin.LogBlocked.Value)
            Plugin.L.LogInfo($"[FIX] stopped a repeated {what} press of {n} (last click {Time.frameCount - LastDownFrame} frames ago)");
        return false;
    }

    /// <summary>
    /// Seen runs first, so Allow calls made later in this frame see this frame's press. Drag, Phone
    /// and KeepCursor drop their errors without logging, and CloseCard counts its own errors.
    /// </summary>
    private void Update()
    {
        Seen();

        try { Drag(); } catch { }
        try { Phone(); } catch { }
        try { KeepCursor(); } catch { }
        try { PhotoOnTop(); } catch (Exception e) { if (updateErr++ < 3) Plugin.L.LogWarning($"[PHOTO] {e.Message}"); }
        try { KeepOnScreen(); } catch (Exception e) { if (updateErr++ < 3) Plugin.L.LogWarning($"[SCREEN] {e.Message}"); }

        try { CardTap.MenuPending(); } catch (Exception e) { if (updateErr++ < 3) Plugin.L.LogWarning($"[MENU] {e.Message}"); }
        try { CardTap.Resolve(); } catch (Exception e) { if (updateErr++ < 3) Plugin.L.LogWarning($"[TAP] {e.Message}"); }
        try { CardTap.Box(); } catch (Exception e) { if (updateErr++ < 3) Plugin.L.LogWarning($"[BOX] {e.Message}"); }
        try { MenuNav.Update(); } catch (Exception e) { if (updateErr++ < 3) Plugin.L.LogWarning($"[NAV] {e.Message}"); }
        try { CloseCard(); } catch (Exception e) { if (cardErr++ < 3) Plugin.L.LogWarning($"[CARD] {e.Message}"); }

        if (Plugin.SelectUnderCursor.Value)
            FollowCursor(OnBoard());
    }

    /// <summary>
    /// The pad window takes priority and returns early, so the free-cursor branch below only runs
    /// when the pad deadline has passed or the board is not shown.
    /// </summary>
    private static void KeepCursor()
    {
        if (Time.unscaledTime <= PadCursorUntil && OnBoard())
        {
            // on a controller the visible cursor is the virtual one, so bring it back when it went off
            var vc = VirtualCursorController.Instance;
            if (vc != null && !vc.isActive)
                vc.TryActivateVirtualCursor(VirtualCursorController.StartingMousePosition.OnLastInteractable,
                                            null);
            return;
        }

        // Past CursorUntil, or off the board, the cursor is left as the game set it.
        if (Time.unscaledTime > CursorUntil || !OnBoard())
            return;

        var input = InputController.Instance;
        // SetCursorVisible only flips the variable, so a cursor the game had already hidden
        // would carry on not being drawn - drive the cursor itself to what the game expects
        if (input != null && !input.cursorVisible)
            input.SetCursorVisible(true);
        if (!Cursor.visible)
            Cursor.visible = true;
        if (Cursor.lockState != CursorLockMode.None)
            Cursor.lockState = CursorLockMode.None;
        // and redraw the cursor sprite for the now-free cursor
        try { InterfaceController.Instance.UpdateCursorSprite(); } catch { }
    }

    /// <summary>
    /// Treats the last element of the hover list as the topmost one. Returns null unless that
    /// element is an evidence button outside any InfoWindow. Otherwise returns the pinned item it
    /// sits in, which can also be null.
    /// </summary>
    internal static PinnedItemController PhotoCard(Il2CppSystem.Collections.Generic.List<MonoBehaviour> over)
    {
        if (over is null || over.Count == 0) return null;

        var top = over[over.Count - 1];
        if (top == null || top.TryCast<EvidenceButtonController>() == null || top.GetComponentInParent<InfoWindow>() != null)
            return null;

        return top.GetComponentInParent<PinnedItemController>();
    }

    /// <summary>
    /// The loop keeps the last match. For example, the list [card, photo, pin] gives photo = 1, and
    /// it becomes [card, pin, photo], so PhotoCard and the cursor sprite then see the photo as
    /// topmost. With fewer than two elements there is nothing to reorder.
    /// </summary>
    private static void PhotoOnTop()
    {
        if (!Plugin.PhotoFirst.Value || !OnBoard()) return;

        var ui = InterfaceController.Instance;
        var over = ui != null ? ui.currentMouseOverElement : null;
        if (over is null || over.Count < 2) return;

        int photo = -1;
        for (int i = 0; i < over.Count; i++)
        {
            var element = over[i];
            if (element != null && element.TryCast<EvidenceButtonController>() != null && element.GetComponentInParent<PinnedItemController>() != null)
                photo = i;
        }

        if (photo < 0 || photo == over.Count - 1) return;

        var moved = over[photo];
        over.RemoveAt(photo);
        over.Add(moved);
        ui.UpdateCursorSprite();

        if (Plugin.LogBlocked.Value && photoLogs++ < 200)
            Plugin.L.LogInfo("[PHOTO] photo put on top of its card");
    }

    /// <summary>
    /// Cards are not fitted while the left mouse button or joystick button 0 is held, nor for 0.25
    /// s after release, so a card being dragged is not moved at the same time.
    /// </summary>
    private static void KeepOnScreen()
    {
        if (!Plugin.OnScreen.Value) return;

        var ui = InterfaceController.Instance;
        var windows = ui != null ? ui.activeWindows : null;
        if (windows is null) return;

        bool held = Input.GetMouseButton(0);
        try
        {
            if (Input.GetKey(KeyCode.JoystickButton0))
                held = true;
        }
        catch { }
        if (held)
            lastHeld = Time.unscaledTime;

        bool onBoard = ui.desktopMode;
        // Entering the board starts the record of seen cards afresh.
        if (onBoard && !wasOnBoard)
            seenWindows.Clear();
        wasOnBoard = onBoard;

        var present = new System.Collections.Generic.HashSet<nint>();
        for (int i = 0; i < windows.Count; i++)
        {
            var window = windows[i];
            if (window == null || window.rect == null) continue;

            nint ptr = window.Pointer;
            present.Add(ptr);

            // A hidden card is dropped from the record and is not fitted.
            if (!window.gameObject.activeInHierarchy)
            {
                seenWindows.Remove(ptr);
                continue;
            }

            if (!seenWindows.ContainsKey(ptr))
                seenWindows[ptr] = Time.frameCount;

            if (!held && !(Time.unscaledTime - lastHeld < 0.25f))
                Fit(window.rect);
        }

        // Removes entries whose cards are no longer in activeWindows. The scan only runs when the
        // record holds more entries than this frame's list.
        if (seenWindows.Count > present.Count)
        {
            foreach (var key in new System.Collections.Generic.List<nint>(seenWindows.Keys))
                if (!present.Contains(key))
                    seenWindows.Remove(key);
        }
    }

    /// <summary>
    /// Measures the card's screen bounds from its four world corners. It then shifts the card into
    /// a band from 1% to 99% of the screen width and from 7% to 89% of the height.
    /// </summary>
    private static void Fit(RectTransform r)
    {
        var canvas = r.GetComponentInParent<Canvas>();
        if (canvas == null) return;

        canvas = canvas.rootCanvas;
        // RectTransformUtility expects a null camera for screen-space overlay canvases.
        Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;

        var corners = new Il2CppStructArray<Vector3>(4);
        r.GetWorldCorners(corners);

        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < 4; i++)
        {
            Vector2 p = RectTransformUtility.WorldToScreenPoint(cam, corners[i]);
            minX = Mathf.Min(minX, p.x);
            maxX = Mathf.Max(maxX, p.x);
            minY = Mathf.Min(minY, p.y);
            maxY = Mathf.Max(maxY, p.y);
        }

        float width = Screen.width;
        float height = Screen.height;
        float top = height * 0.89f;
        float bottom = height * 0.07f;
        float margin = width * 0.01f;
        float dx = 0f, dy = 0f;

        // At 1920x1080 the margin is 19.2, so a card whose right edge is at 2000 gets dx = 1920 -
        // 19.2 - 2000 = -99.2. The left-edge check runs after this one, so a card too wide for the
        // band ends up aligned on its left edge. In the same way, the top check wins over the
        // bottom one.
        if (maxX > width - margin)
            dx = width - margin - maxX;
        if (minX + dx < margin)
            dx = margin - minX;
        if (minY < bottom)
            dy = bottom - minY;
        if (maxY + dy > top)
            dy = top - maxY;

        // Shifts under one pixel on both axes are ignored, which avoids moving a card that already
        // fits.
        if (Mathf.Abs(dx) < 1f && Mathf.Abs(dy) < 1f) return;

        var parent = r.parent != null ? r.parent.TryCast<RectTransform>() : null;
        if (parent == null)
        {
            if (Plugin.LogBlocked.Value && screenLogs++ < 100)
                Plugin.L.LogInfo("[SCREEN] card has no rect parent");
            return;
        }

        // Moves the card's pivot by the shift in screen space and maps the result back onto the
        // parent's plane.
        Vector2 screenPos = RectTransformUtility.WorldToScreenPoint(cam, r.position);
        if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, screenPos + new Vector2(dx, dy), cam, out Vector3 world))
            return;

        r.position = world;

        if (Plugin.LogBlocked.Value && screenLogs++ < 100)
            Plugin.L.LogInfo($"[SCREEN] moved an opened card by ({dx:0},{dy:0}) px");
    }

    /// <summary>
    /// Off the board, Y only closes the map or notebook. On the board, KeepClosed runs every frame
    /// before the press check, and a press then closes a pending menu, the desktop map or the top
    /// card, in that order, with only the first that applies acting.
    /// </summary>
    private static void CloseCard()
    {
        if (!OnBoard())
        {
            if (Plugin.YClosesMapNotes.Value && YDown())
                CloseMapOrNotes();
            return;
        }

        if (!Plugin.YClosesCard.Value && !Plugin.YClosesMapNotes.Value) return;

        bool down = YDown();
        CardTap.KeepClosed();
        if (!down || Time.frameCount == lastCardFrame) return;
        lastCardFrame = Time.frameCount;

        if (Plugin.YClosesCard.Value && CardTap.CloseMenu()) return;
        if (Plugin.YClosesMapNotes.Value && HideDesktopMap()) return;
        if (Plugin.YClosesCard.Value)
            CloseTopCard();
    }

    /// <summary>
    /// Returns true only when the desktop map was shown and has now been hidden, so CloseCard stops
    /// there.
    /// </summary>
    private static bool HideDesktopMap()
    {
        var ui = InterfaceController.Instance;
        if (ui == null || !ui.showDesktopMap) return false;

        ui.SetShowDesktopMap(false, true);
        if (Plugin.LogBlocked.Value)
            Plugin.L.LogInfo("[CARD] Y closed the map");
        return true;
    }

    /// <summary>
    /// The map goes first. The notebook is only closed when no map was open, so one press closes
    /// one of them.
    /// </summary>
    private static void CloseMapOrNotes()
    {
        if (Time.frameCount == mapNotesFrame) return;
        mapNotesFrame = Time.frameCount;

        var ui = InterfaceController.Instance;
        var map = MapController.Instance;

        bool mapOpen = false;
        try
        {
            mapOpen = map != null && map.contentCanvas != null && map.contentCanvas.gameObject.activeInHierarchy && map.contentCanvas.enabled;
        }
        catch { }

        if (mapOpen)
        {
            map.CloseMap(true);
            if (Plugin.LogBlocked.Value)
                Plugin.L.LogInfo("[CARD] Y closed the map");
            return;
        }

        InfoWindow notebook = null;
        try { notebook = ui != null ? ui.detectiveNotebook : null; } catch { }

        if (notebook != null && notebook.gameObject.activeInHierarchy)
        {
            ui.ToggleNotebook("", false);
            if (Plugin.LogBlocked.Value)
                Plugin.L.LogInfo("[CARD] Y closed the notebook");
        }
    }

    /// <summary>
    /// Only counts presses outside mouse mode. It uses the first joystick Rewired returns for
    /// indices 0 to 7.
    /// </summary>
    private static bool YDown()
    {
        var input = InputController.Instance;
        if (input == null || input.mouseInputMode) return false;

        Joystick pad = null;
        var controllers = ReInput.controllers;
        for (int i = 0; controllers is not null && i < 8 && pad is null; i++)
            pad = controllers.GetJoystick(i);
        if (pad is null) return false;

        // -2 means the Y button is still unknown. It is worked out once, from the first pad seen,
        // and then reused.
        if (yButton == -2)
        {
            yButton = -1;
            var names = new System.Text.StringBuilder();
            for (int i = 0; i < pad.buttonCount; i++)
            {
                string name = "";
                try { name = pad.Buttons[i].elementIdentifier.name; } catch { }
                names.Append(i).Append('=').Append(name).Append(' ');

                string plain = name.Replace(" ", "").ToLowerInvariant();
                if (yButton < 0 && (plain == "y" || plain == "ybutton" || plain == "buttony" || plain == "triangle"))
                    yButton = i;
            }
            // If no button name matches, button 3 is used when the pad has more than three
            // buttons. Otherwise yButton stays -1, and the pad button alone then cannot report Y.
            if (yButton < 0 && pad.buttonCount > 3)
                yButton = 3;

            if (Plugin.LogBlocked.Value)
                Plugin.L.LogInfo($"[CARD] pad buttons: {names}-> Y is {yButton}");
        }

        bool down = yButton >= 0 && pad.GetButtonDown(yButton);

        try
        {
            // The Secondary action id is looked up once. A press of that action counts as Y too.
            if (secondary == -2)
            {
                secondary = ReInput.mapping.GetActionId("Secondary");
                if (Plugin.LogBlocked.Value)
                    Plugin.L.LogInfo($"[CARD] Secondary action is {secondary}");
            }
            if (!down && secondary >= 0 && ReInput.players.GetPlayer(0).GetButtonDown(secondary))
                down = true;
        }
        catch { }

        return down;
    }

    /// <summary>
    /// If the cursor is over a pinned item outside any InfoWindow, the press is handed to
    /// CardTap.MenuSoon with the photo card and no card is closed.
    /// </summary>
    private static void CloseTopCard()
    {
        var ui = InterfaceController.Instance;
        bool overPin = false;
        var overNames = new System.Text.StringBuilder();
        var over = ui.currentMouseOverElement;

        for (int i = 0; over is not null && i < over.Count; i++)
        {
            var element = over[i];
            if (element == null) continue;

            overNames.Append(element.name).Append(' ');
            if (element.GetComponentInParent<InfoWindow>() == null && element.GetComponentInParent<PinnedItemController>() != null)
                overPin = true;
        }

        InfoWindow top = null;
        var windows = ui.activeWindows;
        // Walks activeWindows from the end and takes the first card that is active and allows
        // closing.
        for (int i = windows is not null ? windows.Count - 1 : -1; i >= 0 && top == null; i--)
        {
            var window = windows[i];
            if (window != null && window.gameObject.activeInHierarchy && !window.forceDisableClose)
                top = window;
        }

        if (Plugin.LogBlocked.Value && cardLogs++ < 30)
        {
            var actions = new System.Text.StringBuilder();
            try
            {
                Rewired.Player player = ReInput.players.GetPlayer(0);
                // For the log only, lists every action id from 0 to 299 that went down this frame.
                for (int id = 0; id < 300; id++)
                {
                    InputAction action = ReInput.mapping.GetAction(id);
                    if (action is not null && player.GetButtonDown(id))
                        actions.Append(action.name).Append(' ');
                }
            }
            catch { }

            Plugin.L.LogInfo($"[CARD] Y on the board: actions [{actions}] over [{overNames}] open cards {(windows is not null ? windows.Count : 0)}, top '{(top != null ? top.name : "-")}'{(overPin ? ", over a pin: left to the game" : "")}");
        }

        if (overPin)
        {
            CardTap.MenuSoon(PhotoCard(over));
            return;
        }

        if (top == null) return;

        top.CloseWindow(true);
        if (Plugin.LogBlocked.Value)
            Plugin.L.LogInfo($"[CARD] closed '{top.name}'");
    }

    /// <summary>
    /// An error while reading the interface counts as not on the board.
    /// </summary>
    private static bool OnBoard()
    {
        try
        {
            var ui = InterfaceController.Instance;
            return ui != null && ui.desktopMode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs at most once per second. A DragThreshold of zero or below switches this step off.
    /// </summary>
    private static void Drag()
    {
        if (Time.unscaledTime < nextDrag || Plugin.DragThreshold.Value <= 0f) return;
        nextDrag = Time.unscaledTime + 1f;

        var events = EventSystem.current;
        if (events == null) return;

        // Scales the setting from a 1080-pixel reference height, so a setting of 10 becomes 20 at
        // a height of 2160.
        int threshold = Mathf.RoundToInt(Plugin.DragThreshold.Value * Screen.height / 1080f);
        if (events.pixelDragThreshold != threshold)
        {
            if (Plugin.LogBlocked.Value)
                Plugin.L.LogInfo($"[FIX] drag threshold {events.pixelDragThreshold} -> {threshold}");
            events.pixelDragThreshold = threshold;
        }
    }

    /// <summary>
    /// Mode 1 is mouse input and mode 0 is pad input. A switch during a phone interaction makes the
    /// next 10 Phone calls turn mouse look off.
    /// </summary>
    private static void Phone()
    {
        if (!Plugin.PhoneLook.Value) return;

        var input = InputController.Instance;
        var player = Player.Instance;
        if (input == null || player == null) return;

        int mode = input.mouseInputMode ? 1 : 0;
        if (lastMode != -1 && mode != lastMode && player.phoneInteractable is not null)
        {
            relock = 10;
            lockedThisCall = true;
        }
        lastMode = mode;

        // When the interaction ends after such a switch, mouse look is turned back on once and the
        // countdown is cleared.
        if (lockedThisCall && player.phoneInteractable is null)
        {
            lockedThisCall = false;
            relock = 0;
            player.EnablePlayerMouseLook(true, false);
            if (Plugin.LogBlocked.Value)
                Plugin.L.LogInfo("[FIX] call over, view given back");
            return;
        }

        if (relock > 0)
        {
            relock--;
            if (player.phoneInteractable is null)
            {
                relock = 0;
                return;
            }
            player.EnablePlayerMouseLook(false, false);
            if (relock == 0 && Plugin.LogBlocked.Value)
                Plugin.L.LogInfo("[FIX] kept the view still on the phone after an input switch");
        }
    }

    /// <summary>
    /// A move counts only when it is over one pixel, because a squared distance above 1 means a
    /// distance above 1.
    /// </summary>
    private static void FollowCursor(bool board)
    {
        try
        {
            Vector3 mouse = CursorPos();
            if ((mouse - lastMouse).sqrMagnitude > 1f)
            {
                lastMouse = mouse;
                lastMove = Time.unscaledTime;
            }

            var events = EventSystem.current;
            var selected = events != null ? events.currentSelectedGameObject : null;
            if (selected == null) return;

            bool panel = InPanel(selected);
            bool card = !panel && selected.GetComponentInParent<InfoWindow>() != null;
            // On the board, only selections in a panel or a card are checked. Elsewhere, other
            // selections are only checked while the cursor has moved within the last 2 s.
            if (board && !panel && !card) return;
            if (Time.unscaledTime - lastMove > 2f && !panel && !card) return;

            // Text fields, dropdowns, scrollbars and objects named "Item " keep their selection
            // even when the cursor is away.
            if (selected.GetComponent<TMP_InputField>() != null || selected.GetComponent<UnityEngine.UI.InputField>() != null) return;
            if (selected.GetComponentInParent<TMP_Dropdown>() != null || selected.GetComponentInParent<UnityEngine.UI.Dropdown>() != null
                || selected.GetComponent<Scrollbar>() != null || selected.name.StartsWith("Item "))
                return;

            var rect = selected.GetComponent<RectTransform>();
            if (rect == null) return;

            var canvas = selected.GetComponentInParent<Canvas>();
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            // The selection is cleared only when its rectangle does not hold the cursor.
            if (RectTransformUtility.RectangleContainsScreenPoint(rect, CursorPos(), cam)) return;

            events.SetSelectedGameObject(null);
            if (Plugin.LogBlocked.Value && logged++ < 300)
                Plugin.L.LogInfo($"[FIX] dropped selection '{selected.name}' (not under the cursor at {CursorPos()})");
        }
        catch { }
    }

    /// <summary>
    /// A window counts as a panel when its name contains Keypad, Elevator or Telephone. An error
    /// counts as no panel.
    /// </summary>
    private static bool InPanel(GameObject go)
    {
        try
        {
            var window = go.GetComponentInParent<InfoWindow>();
            return window != null && (window.name.Contains("Keypad") || window.name.Contains("Elevator") || window.name.Contains("Telephone"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the virtual cursor's position while it is active, and the hardware mouse position
    /// otherwise.
    /// </summary>
    private static Vector2 CursorPos()
    {
        try
        {
            var vc = VirtualCursorController.Instance;
            if (vc != null && vc.isActive && vc.mouse != null)
                return vc.mouse.screenPosition;
        }
        catch { }

        return Input.mousePosition;
    }
}
