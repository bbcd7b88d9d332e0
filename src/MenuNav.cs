using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SoDControllerFix;

// Pad navigation on the Generate City screen and in the City Editor: the controls on screen
// are collected, and each gets explicit up/down/left/right links to its nearest neighbour
// by screen position. Those links are what moving then uses.
[HarmonyPatch]
internal static class MenuNav
{
    private static string lastSig = "";
    private static string lastScreen = "";
    private static float next;
    private static float nextFind;
    private static int dumps;
    private static int errs;
    internal static bool Active;

    // Opening the editor: the game puts the pad's cursor where it was last left.
    // When we are keeping the selection where it was, that would move it off the map button.
    private static PrototypeDebugPanel? editor;
    private static int resetLogs;
    private static IntPtr lastResetKept;

    // The links written (or found already right) for each control, by its pointer
    private static readonly Dictionary<IntPtr, Navigation> built = [];
    // The controls whose links we wrote ourselves
    private static readonly HashSet<IntPtr> recorded = [];
    // Why controls were left out, for the log
    private static readonly List<string> skipped = [];

    internal static void Update()
    {
        if (!Plugin.CityScreensNav.Value) { Active = false; return; }

        var root = FindScreen(out var which);
        if (which != lastScreen)
        {
            if (Plugin.LogMenuNav.Value && dumps < 40)
                Plugin.L.LogInfo($"[NAV] screen: {(which == "" ? "none of ours" : which)}");
            lastScreen = which;
            // An empty signature makes the new screen's controls be logged while dumps remain.
            lastSig = "";
            built.Clear(); // links made for one screen are not right for another
            // Run the first pass on the new screen at once rather than after the wait.
            next = 0f;
        }
        Active = root != null;
        if (root == null) return;

        var pad = PadMode();
        InputFieldWatch(pad);
        if (pad)
        {
            RememberPanel(root, which);
            BackToPanel(root, which);
            ScrollIntoView();
        }

        if (Time.unscaledTime < next) return;
        // Linking runs at most every 0.15 s. Each pass compares every control with every other in
        // four directions; for example, 50 controls is 4 × 50 × 49 = 9800 tests.
        next = Time.unscaledTime + 0.15f;

        // Only what is switched on and within reach: the rest would send the chain astray
        var els = Collect(root, which == "City Editor");
        if (els.Count == 0) return;

        Link(els, which);

        // The fallback selection is only made on Generate City with a pad in use; the editor
        // handles its own.
        if (pad && which == "Generate City") KeepSelection(els, which);
    }

    // Which of the city screens is up, and the part of the UI its controls are under.
    // The editor panel is looked for at most every two seconds.
    private static Transform? FindScreen(out string which)
    {
        which = "";

        var m = MainMenuController.Instance;
        if (m != null)
        {
            var c = m.currentComponent;
            if (c != null && c.component == MainMenuController.Component.GenerateCityMainMenu && c.rect != null &&
                c.rect.gameObject.activeInHierarchy)
            {
                which = "Generate City";
                return c.rect;
            }
        }

        if (editor == null || editor.WasCollected)
        {
            editor = null;
            // While the panel is not found, it is searched for again only after two seconds; until
            // then no screen is reported.
            if (Time.unscaledTime < nextFind) return null;
            nextFind = Time.unscaledTime + 2f;
            editor = Object.FindObjectOfType<PrototypeDebugPanel>();
            if (editor == null) return null;
        }
        if (!editor.gameObject.activeInHierarchy) return null;
        which = "City Editor";

        // The whole of the screen, as far up as the canvas goes
        var canvas = editor.GetComponentInParent<Canvas>();
        // The root canvas is used so that controls in other parts of the same canvas are linked
        // too.
        return canvas != null ? canvas.rootCanvas.transform : editor.transform;
    }

    // Only for a joystick or pad. With the mouse the game's way ought to have its way.
    private static bool PadMode()
    {
        // Any failure here counts as mouse mode, so nothing is done.
        try { var i = InputController.Instance; return i != null && !i.mouseInputMode; } catch { return false; }
    }

    private static List<El> Collect(Transform root, bool wholeScreen)
    {
        var r = new List<El>();
        skipped.Clear();

        // On the editor every selectable there is; elsewhere those under the screen's panel,
        // hidden ones too, so that they can be listed as left out.
        var pool = wholeScreen ? Selectable.allSelectablesArray : root.GetComponentsInChildren<Selectable>(true);
        var sw = Screen.width;
        var sh = Screen.height;

        for (var j = 0; j < pool.Length; j++)
        {
            var s = pool[j];
            try
            {
                if (s == null) continue;
                // The editor's pool is already only enabled selectables, so hidden ones are listed
                // only for the panel's own pool.
                if (!s.isActiveAndEnabled) { if (!wholeScreen) Skip(s, "hidden"); continue; }
                if (!s.IsInteractable()) { Skip(s, "not usable now"); continue; }
                if (s.TryCast<Scrollbar>() != null) { Skip(s, "scrollbar"); continue; }

                var t = s.transform;
                var pa = t.parent;
                // The parent is used because GetComponentInParent also checks the object itself,
                // which would leave out the drop list control as well as its items.
                if (pa != null && (pa.GetComponentInParent<TMP_Dropdown>() != null || pa.GetComponentInParent<Dropdown>() != null))
                { Skip(s, "item of an open list"); continue; }

                // Faded out by a canvas group above it
                if (!Visible(t)) { Skip(s, "faded out"); continue; }

                var rt = s.GetComponent<RectTransform>();
                // Without a RectTransform a control is dropped without being listed.
                if (rt == null) continue;
                var sr = ScreenRect(rt);
                // Less than 2 px in either direction counts as no size.
                if (sr.width < 2 || sr.height < 2) { Skip(s, "no size"); continue; }

                var c = sr.center;
                // Screen pixels have the origin at bottom left. Only a control wholly outside the
                // screen is left out; one partly on it stays.
                if (sr.xMax < 0 || sr.yMax < 0 || sr.xMin > sw || sr.yMin > sh)
                { Skip(s, $"off screen at ({c.x:0},{c.y:0})"); continue; }

                // Scrolled out of its own list's window
                var sc = s.GetComponentInParent<ScrollRect>();
                if (sc != null)
                {
                    var view = sc.viewport != null ? sc.viewport : sc.GetComponent<RectTransform>();
                    // Only the middle is tested, so a control half inside the window still counts.
                    if (view != null && !ScreenRect(view).Contains(c))
                    { Skip(s, $"scrolled out of view at ({c.x:0},{c.y:0})"); continue; }
                }

                // Inside a drop list control: for up and down, the whole width of that
                // control counts, not only the part this one takes.
                var rect = sr;
                var dd = s.GetComponentInParent<DropdownController>();
                var ddRt = dd != null ? dd.GetComponent<RectTransform>() : null;
                if (ddRt != null)
                {
                    var outer = ScreenRect(ddRt);
                    // The width is widened only when the drop list is at least as wide as this
                    // part; the height stays this control's own. For example, a part at x 100-140
                    // in a list at 100-300 gets RV 100-300, so a control above at x 250 is in its
                    // column.
                    if (outer.width >= sr.width && outer.width > 2)
                        rect = Rect.MinMaxRect(Mathf.Min(outer.xMin, sr.xMin), sr.yMin, Mathf.Max(outer.xMax, sr.xMax), sr.yMax);
                }
                r.Add(new El { S = s, R = sr, RV = rect, Name = Describe(s) });
            }
            catch (Exception e) { if (errs++ < 5) Plugin.L.LogWarning($"[NAV] {e.Message}"); }
        }
        return r;
    }

    private static void Skip(Selectable s, string why)
    {
        // At most 60 reasons are kept per pass.
        if (skipped.Count < 60) skipped.Add($"{Describe(s)} {Kind(s)}: {why}");
    }

    // Whether no canvas group on the way up (up to one that ignores its parents) has
    // faded it out.
    private static bool Visible(Transform t)
    {
        var groups = t.GetComponentsInParent<CanvasGroup>();
        for (var i = 0; i < groups.Length; i++)
        {
            var g = groups[i];
            if (g == null) continue;
            if (g.alpha < 0.05f) return false;
            // Groups come from the control upward; one that ignores its parents ends the walk,
            // since those above it do not fade it.
            if (g.ignoreParentGroups) break;
        }
        return true;
    }

    // The place a thing is on the screen, in screen pixels, using its root canvas's
    // camera unless that canvas is an overlay.
    private static Rect ScreenRect(RectTransform rt)
    {
        var canvas = rt.GetComponentInParent<Canvas>();
        Camera? cam = null;
        if (canvas != null)
        {
            var root = canvas.rootCanvas;
            // For an overlay canvas the camera stays null, and world positions are taken as screen
            // pixels.
            if (root.renderMode != RenderMode.ScreenSpaceOverlay) cam = root.worldCamera;
        }

        // the box round its four corners on the screen
        var c = new Il2CppStructArray<Vector3>(4);
        rt.GetWorldCorners(c);
        // Taking the box round all four corners keeps a rotated or scaled control's rect covering
        // it.
        var x0 = float.MaxValue; var y0 = float.MaxValue; var x1 = float.MinValue; var y1 = float.MinValue;
        for (var i = 0; i < 4; i++)
        {
            var sp = RectTransformUtility.WorldToScreenPoint(cam, c[i]);
            x0 = Mathf.Min(x0, sp.x); x1 = Mathf.Max(x1, sp.x);
            y0 = Mathf.Min(y0, sp.y); y1 = Mathf.Max(y1, sp.y);
        }
        return Rect.MinMaxRect(x0, y0, x1, y1);
    }

    private static Selectable? Best(List<El> els, El from, Vector2 dir)
    {
        Selectable? pick = null;
        var best = float.MaxValue;
        foreach (var o in els)
        {
            if (ReferenceEquals(o, from)) continue;
            float cost;
            if (dir.x != 0)
            {
                // Left and right: one on the same row comes first, nearest first; one off
                // the row only when its middle is close to the row for the distance across.
                var a = from.R;
                var b = o.R;
                var across = dir.x > 0 ? b.center.x - a.center.x : a.center.x - b.center.x;
                // The other control's middle must be more than 1 px ahead in the direction asked.
                if (across <= 1) continue;
                // A candidate that mostly sits over this one (its middle not past this one's far
                // edge and its near edge behind this one's middle) is not a step that way, so a
                // panel wrapping a control is never picked as its neighbour.
                if (dir.x > 0 ? b.center.x <= a.xMax - 1 && b.xMin < a.center.x : b.center.x >= a.xMin + 1 && b.xMax > a.center.x) continue;
                // Gap is 0 when the two boxes share any height, and that counts as the same row.
                var gy = Gap(a.yMin, a.yMax, b.yMin, b.yMax);
                if (gy <= 0) cost = across;
                else if (Mathf.Abs(b.center.y - a.center.y) <= across * 0.25f) cost = 100000 + across + gy * 3;
                else continue;
            }
            else
            {
                // Up and down: the same column, or one not too far off to the side for
                // the distance along.
                var a = from.RV;
                var b = o.RV;
                var across = dir.y > 0 ? b.center.y - a.center.y : a.center.y - b.center.y;
                if (across <= 1) continue;
                if (dir.y > 0 ? b.center.y <= a.yMax - 1 && b.yMin < a.center.y : b.center.y >= a.yMin + 1 && b.yMax > a.center.y) continue;
                var gx = Gap(a.xMin, a.xMax, b.xMin, b.xMax);
                // Overlapping in width is always allowed; otherwise the middles may be at most
                // half the distance along apart. For example, 80 px up allows up to 40 px to the
                // side.
                if (gx > 0 && Mathf.Abs(b.center.x - a.center.x) > across * 0.5f) continue;
                // A little weight on how far apart the two middles are across
                cost = across + gx * 3 + Mathf.Abs(o.R.center.x - from.R.center.x) * 0.05f;
            }
            // The comparison is strict, so on a tie the earlier control in the list wins.
            if (cost < best) { best = cost; pick = o.S; }
        }
        return pick;
    }

    /// <summary>
    /// This is the distance between the nearest edges of two spans, or 0 when they overlap or
    /// touch. For example, 0-10 and 15-20 give 5.
    /// </summary>
    private static float Gap(float a0, float a1, float b0, float b1) => b1 < a0 ? a0 - b1 : b0 > a1 ? b0 - a1 : 0;

    private static void Link(List<El> els, string which)
    {
        var sig = new StringBuilder();
        // The signature changes when the set or order of names changes; controls with equal names
        // are not told apart.
        foreach (var e in els) sig.Append(e.Name).Append('|');
        var s = sig.ToString();
        var dump = s != lastSig && Plugin.LogMenuNav.Value && dumps < 40;

        if (dump)
        {
            dumps++;
            lastSig = s;
            Plugin.L.LogInfo($"[NAV] {which}: {els.Count} controls (game's own links first, then ours)");
            foreach (var k in skipped) Plugin.L.LogInfo($"[NAV]   left out: {k}");
        }
        else if (s != lastSig) lastSig = s; // logs run out, keep the signature so it works

        foreach (var e in els)
        {
            var s2 = e.S;
            var up = Best(els, e, Vector2.up);
            var dn = Best(els, e, Vector2.down);
            var lf = Best(els, e, Vector2.left);
            var rg = Best(els, e, Vector2.right);

            // The links are read before any write, for the log and for the comparison below.
            var old = s2.navigation;
            if (dump)
            {
                // "(ours)" once we have written its links before
                var from = recorded.Contains(s2.Pointer)
                    ? "(ours)"
                    : $"{old.mode} up={N(old.selectOnUp)} down={N(old.selectOnDown)} left={N(old.selectOnLeft)} right={N(old.selectOnRight)}";
                Plugin.L.LogInfo($"[NAV]   {e.Name} {Kind(s2)} at ({e.R.center.x:0},{e.R.center.y:0}) game: {from} -> up={N(up)} down={N(dn)} left={N(lf)} right={N(rg)}");
            }

            // Links already as ours are only remembered, so that a refresh by the game
            // can be undone; they are not written again.
            if (old.mode == Navigation.Mode.Explicit && Same(old.selectOnUp, up) && Same(old.selectOnDown, dn) &&
                Same(old.selectOnLeft, lf) && Same(old.selectOnRight, rg)) { built[s2.Pointer] = old; continue; }

            // A stored copy, so it can be handed on again after the screen refresh
            var nav = old; nav.mode = Navigation.Mode.Explicit;
            nav.selectOnUp = up; nav.selectOnDown = dn; nav.selectOnLeft = lf; nav.selectOnRight = rg;
            s2.navigation = nav;
            // What the control reports back is stored, so later comparisons match what it holds.
            built[s2.Pointer] = s2.navigation;
            recorded.Add(s2.Pointer);
        }
    }

    private static bool Same(Selectable? a, Selectable? b) =>
        a == null && b == null || a != null && b != null && a.Pointer == b.Pointer;

    // The editor's own reset of the pad selection is skipped while a usable control is
    // selected, so the selection stays where it is.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PrototypeDebugPanel), nameof(PrototypeDebugPanel.ResetControllerSelection))]
    private static bool EditorReset(bool deselectCurrent)
    {
        try
        {
            // Returning true lets the game's reset run. A reset that asks to deselect always runs.
            if (!Plugin.CityScreensNav.Value || !Active || lastScreen != "City Editor" || deselectCurrent) return true;
            var es = EventSystem.current;
            var cur = es != null ? es.currentSelectedGameObject : null;
            if (cur == null || !cur.activeInHierarchy) return true;
            var o = cur.GetComponent<Selectable>();
            if (o == null || !o.IsInteractable()) return true;
            // The same object already kept is kept again without logging it a second time.
            if (cur.Pointer == lastResetKept) return false;
            lastResetKept = cur.Pointer;
            if (Plugin.LogMenuNav.Value && resetLogs++ < 200)
                Plugin.L.LogInfo($"[NAV] editor wanted to move the selection back to its remembered button; kept {Describe(cur.transform)}");
            return false;
        }
        catch { return true; }
    }

    // When a button refreshes its automatic links, the ones we made for it are put back.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ButtonController), nameof(ButtonController.RefreshAutomaticNavigation),
        new[] { typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) })]
    private static void Refreshed(ButtonController __instance)
    {
        try
        {
            // Links are put back only while a city screen is up; built holds only the current
            // screen's links.
            if (!Active || __instance == null || __instance.button == null) return;
            var s = __instance.button;
            if (!built.TryGetValue(s.Pointer, out var nav)) return;
            var now = s.navigation;
            if (now.mode == nav.mode && Same(now.selectOnUp, nav.selectOnUp) && Same(now.selectOnDown, nav.selectOnDown) &&
                Same(now.selectOnLeft, nav.selectOnLeft) && Same(now.selectOnRight, nav.selectOnRight)) return;
            s.navigation = nav;
        }
        catch { }
    }

    // When nothing is selected: the button the screen remembers, if it is among ours,
    // and failing that the control at the top left.
    private static void KeepSelection(List<El> els, string which)
    {
        var es = EventSystem.current;
        if (es == null) return;
        var cur = es.currentSelectedGameObject;
        // A live selection is left alone.
        if (cur != null && cur.activeInHierarchy) return;

        Selectable? pick = null;
        try
        {
            ButtonController? was = null;
            if (which == "Generate City") was = MainMenuController.Instance?.currentComponent?.previouslySelected;
            if (was != null && was.button != null)
                foreach (var e in els) if (e.S.Pointer == was.button.Pointer) { pick = e.S; break; }
        }
        catch { }
        if (pick == null)
        {
            El? t = null;
            foreach (var e in els)
                if (t == null || e.R.center.y > t.R.center.y + 1 || Mathf.Abs(e.R.center.y - t.R.center.y) <= 1 && e.R.center.x < t.R.center.x) t = e;
            pick = t?.S;
        }
        if (pick == null) return;

        es.SetSelectedGameObject(pick.gameObject);
        if (Plugin.LogMenuNav.Value && keepLogs++ < 30)
            Plugin.L.LogInfo($"[NAV] nothing was selected on {which}: selected '{Describe(pick)}'");
    }
    private static int keepLogs;

    // The game's pad selection as it stands, for telling the log what a press did to it
    private static IntPtr lastSel;
    private static GameObject? lastSelGo;
    private static int selFrame;
    private static int typeLogs;

    // Notes when the selection moves. A text field being typed in keeps the pad's buttons:
    // just after the selection came onto it the typing is ended unless A is pressed, and
    // later any pad button other than A ends it.
    private static void InputFieldWatch(bool pad)
    {
        var es = EventSystem.current;
        var cur = es != null ? es.currentSelectedGameObject : null;
        var ptr = cur != null ? cur.Pointer : IntPtr.Zero;
        if (ptr != lastSel)
        {
            var before = lastSelGo;
            lastSel = ptr;
            lastSelGo = cur;
            // The frame of the change is kept for the three-frame window below.
            selFrame = Time.frameCount;

            // What a press of the pad did to the selection, put right where our links say
            // otherwise
            if (pad && Active && before != null && !before.WasCollected) Moved(es!, before, cur);
        }

        // Read again because Moved may have changed the selection.
        cur = es != null ? es.currentSelectedGameObject : null;
        if (!pad || cur == null) return;
        var f = cur.GetComponent<TMP_InputField>();
        if (f == null || !f.isFocused) return;

        // Within three frames of arriving on a focused field, typing ends unless A was pressed;
        // after that, any other fresh pad press ends it.
        var any = Time.frameCount - selFrame <= 3 && !ADown();
        if (!any && Time.frameCount - selFrame > 3) any = OtherPadButtonDown();
        if (!any) return;
        f.DeactivateInputField(false);
        if (Plugin.LogMenuNav.Value && typeLogs++ < 30)
            Plugin.L.LogInfo($"[NAV] stopped typing in '{Describe(f)}'");
    }

    // The selection changed while the pad was used: logged, and when the d-pad or stick
    // sent it elsewhere than our link says, put where our link says (or back where it was).
    private static void Moved(EventSystem es, GameObject from, GameObject? to)
    {
        var d = PadDir();
        var s = from.GetComponent<Selectable>();
        var links = "";
        try
        {
            if (s != null)
            {
                var n = s.navigation;
                string how;
                if (n.mode != Navigation.Mode.Explicit) how = $"Unity automatic ({n.mode})";
                else if (built.TryGetValue(s.Pointer, out var b) && SameNav(b, n)) how = "ours";
                else how = built.ContainsKey(s.Pointer) ? "the game's (replaced ours)" : "the game's";
                links = $"; its links now {how}: up={N(n.selectOnUp)} down={N(n.selectOnDown)} left={N(n.selectOnLeft)} right={N(n.selectOnRight)}";
            }
        }
        catch { }

        var way = d == 1 ? "up" : d == 2 ? "down" : d == 3 ? "left" : d == 4 ? "right" : d == -1 ? "several" : "none";
        var show = $"{lastScreen}: d-pad {way} ({PadState()}) from {Describe(from.transform)} to {(to != null ? Describe(to.transform) : "nothing")}{links}";
        if (to == null)
        {
            if (Plugin.LogMenuNav.Value && moveLogs++ < 400) Plugin.L.LogInfo($"[NAV] SELECT {show}, left to the game");
            return;
        }
        // With no single direction held, or a control we have no links for, the move is only
        // logged.
        if (d <= 0 || s == null || !built.TryGetValue(s.Pointer, out var nav))
        {
            if (Plugin.LogMenuNav.Value && moveLogs++ < 400) Plugin.L.LogInfo($"[NAV] {(d > 0 ? "MOVE" : "SELECT")} {show}");
            return;
        }
        var want = d == 1 ? nav.selectOnUp : d == 2 ? nav.selectOnDown : d == 3 ? nav.selectOnLeft : nav.selectOnRight;
        // When our target is missing or unusable, the selection goes back to where it was.
        var fix = want != null && want.isActiveAndEnabled && want.IsInteractable() ? want.gameObject : from;
        if (to != null && to.Pointer == fix.Pointer)
        {
            if (Plugin.LogMenuNav.Value && moveLogs++ < 400) Plugin.L.LogInfo($"[NAV] MOVE {show}, as our link says");
            return;
        }
        // With the option off, moves are only logged, never changed.
        if (!Plugin.CityScreensNav.Value) return;
        es.SetSelectedGameObject(fix);
        // Updated so that the watch does not take this correction for a new move.
        lastSel = fix.Pointer;
        lastSelGo = fix;
        if (Plugin.LogMenuNav.Value && fixLogs++ < 400) Plugin.L.LogInfo($"[NAV] MOVE {show}; put on {Describe(fix.transform)} (our link)");
    }
    private static int fixLogs;

    // Which way the pad is held: 1 up, 2 down, 3 left, 4 right, 0 none. More than one
    // way at once is -1.
    private static int PadDir()
    {
        try
        {
            var j = Pad();
            if (j == null) return 0;
            var dir = 0;
            var presses = 0;
            for (var i = 0; i < j.buttonCount; i++)
            {
                if (!j.GetButton(i)) continue;
                string nm = "";
                try { nm = j.Buttons[i].elementIdentifier.name; } catch { }
                nm = nm.Replace(" ", "").Replace("-", "").ToLowerInvariant();
                var d = nm == "dpadup" ? 1 : nm == "dpaddown" ? 2 : nm == "dpadleft" ? 3 : nm == "dpadright" ? 4 : 0;
                // Only a change from the last direction found counts as another press.
                if (d > 0 && d != dir) { dir = d; presses++; }
            }
            var x = j.axisCount > 0 ? j.GetAxis(0) : 0;
            var y = j.axisCount > 1 ? j.GetAxis(1) : 0;
            // Axis 0 and 1 are taken as x and y. The stick counts past half way, and the larger
            // axis decides; y above 0 is up. For example, (0.6, -0.8) is down.
            if (Mathf.Abs(x) > 0.5f || Mathf.Abs(y) > 0.5f)
            {
                var d = Mathf.Abs(x) > Mathf.Abs(y) ? (x > 0 ? 4 : 3) : (y > 0 ? 1 : 2);
                if (d != dir) { dir = d; presses++; }
            }
            return presses > 1 ? -1 : dir;
        }
        catch { return 0; }
    }

    // The first joystick Rewired knows of
    private static Joystick? Pad()
    {
        var c = ReInput.controllers;
        // Only the first eight joystick slots are looked at.
        for (var i = 0; c != null && i < 8; i++)
        {
            var j = c.GetJoystick(i);
            if (j != null) return j;
        }
        return null;
    }

    // Where the A button is on the pad, found once by its name (button 0 if none matches)
    private static int aIndex = -2;
    private static int AIndex(Joystick j)
    {
        // -2 means not looked for yet. The result is kept from then on, so a different pad later
        // is not read again.
        if (aIndex != -2) return aIndex;
        aIndex = 0;
        for (var i = 0; i < j.buttonCount; i++)
        {
            string nm = "";
            try { nm = j.Buttons[i].elementIdentifier.name; } catch { }
            var n = nm.Replace(" ", "").ToLowerInvariant();
            if (n is "a" or "abutton" or "buttona" or "cross") { aIndex = i; break; }
        }
        return aIndex;
    }

    // Where its B button is, found once by its name (-1 if none matches)
    private static int bIndex = -2;
    private static int BIndex(Joystick j)
    {
        if (bIndex != -2) return bIndex;
        // -1 means B does nothing.
        bIndex = -1;
        for (var i = 0; i < j.buttonCount; i++)
        {
            string nm = "";
            try { nm = j.Buttons[i].elementIdentifier.name; } catch { }
            var n = nm.Replace(" ", "").ToLowerInvariant();
            if (n is "b" or "bbutton" or "buttonb" or "circle") { bIndex = i; break; }
        }
        if (Plugin.LogMenuNav.Value) Plugin.L.LogInfo($"[NAV] B button is pad button {bIndex}");
        return bIndex;
    }

    // The part of the screen the panel itself has. On the City Editor that is the column
    // its map-editing buttons sit in, found once, along with the parent of its Finalise
    // buttons.
    private static Transform? editorColumn;
    private static Transform? phase;

    private static Transform? MainPanel(Transform root, string which)
    {
        // On Generate City the screen's own panel is the main panel.
        if (which != "City Editor") return root;
        if (editor == null) return null;
        if (editorColumn == null || editorColumn.WasCollected)
        {
            editorColumn = null;
            phase = null;
            foreach (var r in editor.GetComponentsInChildren<RectTransform>(true))
            {
                if (r == null) continue;
                if (editorColumn == null && r.name == "CityEditorPanel") editorColumn = r;
                // The Finalise buttons' parent is the parent of the first selectable whose name
                // contains "Finali".
                if (phase == null && r.name.IndexOf("Finali", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    r.GetComponent<Selectable>() != null)
                    phase = r.parent;
            }
        }
        return editorColumn != null ? editorColumn : editor.transform;
    }

    // Whether a place is on the panel's own part: under the panel and not in a side
    // window, or among the Finalise buttons, which are not children of the column.
    private static bool OnMain(Transform t, Transform panel) =>
        t.IsChildOf(panel) && !InWindow(t) ||
        phase != null && !phase.WasCollected && t.IsChildOf(phase);

    // Whether a place is inside one of the city editor's side windows
    private static bool InWindow(Transform t)
    {
        // The walk includes the place itself.
        for (Transform p = t; p != null; p = p.parent)
            if (p.name.EndsWith("LeftPanel", StringComparison.Ordinal)) return true;
        return false;
    }

    // Closes an open side window of the City Editor (city options or building look) by
    // clicking the button that opens and closes it, and selects that button.
    private static bool CloseWindow()
    {
        var names = new (string win, string btn)[]
        {
            ("CityOptionsLeftPanel", "MoreCityOptionsButton"),
            ("BuildingLookLeftPanel", "BuildingLookChangeButton"),
        };
        foreach (var w in names)
        {
            var p = GameObject.Find(w.win);
            if (p == null || !p.activeInHierarchy) continue;
            var o = GameObject.Find(w.btn);
            var b = o != null ? o.GetComponent<Button>() : null;
            if (b == null) continue;
            // The same button opens and closes the window, so a click closes it.
            b.onClick.Invoke();
            EventSystem.current?.SetSelectedGameObject(o);
            if (backLogs++ < 200) Plugin.L.LogInfo($"[NAV] B in the City Editor: closed '{w.win}' with '{w.btn}'");
            return true;
        }
        return false;
    }

    // What the panel last had selected, remembered so that B can put it back
    private static GameObject? lastPanelSel;

    // Remembers the selection while it is a usable control on the panel's own part
    private static void RememberPanel(Transform root, string which)
    {
        try
        {
            var panel = MainPanel(root, which);
            var cur = EventSystem.current?.currentSelectedGameObject;
            if (panel == null || cur == null || !cur.activeInHierarchy || !OnMain(cur.transform, panel)) return;
            var s = cur.GetComponent<Selectable>();
            if (s != null && s.IsInteractable()) lastPanelSel = cur;
        }
        catch { }
    }

    private static int backLogs;

    // A selection to hold for a few frames after B, in case the game clears it
    private static GameObject? keepGo;
    private static int keepUntil;
    private static IntPtr lastScrolled;
    private static int scrollLogs;
    private static int moveLogs;
    private static int moveFrame = -10;
    private static string moveBeforeNav = "";
    private static GameObject? moveBeforeGo;

    // The pad's B: on the City Editor it first leaves the map selection, then closes an
    // open side window; off the panel it goes back to the panel's last selection, an
    // editor mode button, or the first usable control on the panel.
    private static void BackToPanel(Transform root, string which)
    {
        try
        {
            // For up to six frames after B, a cleared selection is put back once.
            if (keepGo != null)
            {
                var k = EventSystem.current;
                if (Time.frameCount > keepUntil || keepGo.WasCollected || k == null) keepGo = null;
                else
                {
                    var now = k.currentSelectedGameObject;
                    if (now == null || !now.activeInHierarchy)
                    {
                        k.SetSelectedGameObject(keepGo);
                        if (backLogs++ < 40) Plugin.L.LogInfo($"[NAV] B on {which}: the game cleared the selection, put back on '{keepGo.name}'");
                        keepGo = null;
                    }
                }
            }

            var j = Pad();
            if (j == null) return;
            var b = BIndex(j);
            // Only a fresh press of B counts, not one held.
            if (b < 0 || !j.GetButtonDown(b)) return;
            var es = EventSystem.current;
            var panel = MainPanel(root, which);
            if (es == null || panel == null) return;
            var cur = es.currentSelectedGameObject;

            if (which == "City Editor")
            {
                CityEditorController? ce = null;
                try { ce = Object.FindObjectOfType<CityEditorController>(); } catch { }
                // Leaving a map sub-mode comes before anything else B does.
                if (ce != null && ce.currentSubMode != CityEditorController.CityEditorSubMode.none)
                {
                    var was = ce.currentSubMode;
                    ce.SwitchEditorSubMode(CityEditorController.CityEditorSubMode.none);
                    GameObject? go = null;
                    if (editor != null)
                    {
                        var mb = ce.currentMode == CityEditorController.CityEditorMode.streets ? editor.streetsEditModeButton : editor.tileEditModeButton;
                        if (mb != null && mb.gameObject.activeInHierarchy) go = mb.gameObject;
                    }
                    if (go == null && cur != null && cur.activeInHierarchy && OnMain(cur.transform, panel)) go = cur;
                    if (go != null)
                    {
                        // Clearing first makes the select happen even if go is already selected,
                        // since selecting the current object again does nothing.
                        es.SetSelectedGameObject(null);
                        es.SetSelectedGameObject(go);
                        keepGo = go;
                        keepUntil = Time.frameCount + 6;
                    }
                    if (backLogs++ < 40)
                        Plugin.L.LogInfo($"[NAV] B in the City Editor: left the map selection ({was}), selector on '{(go != null ? go.name : "nothing")}'");
                    return;
                }
            }

            if (cur != null && cur.activeInHierarchy && OnMain(cur.transform, panel))
            {
                // On the panel, B first closes an open side window; otherwise the selection is
                // held there.
                if (which == "City Editor" && CloseWindow()) return;
                if (which == "City Editor")
                {
                    keepGo = cur;
                    keepUntil = Time.frameCount + 6;
                }
                if (backLogs++ < 200) Plugin.L.LogInfo($"[NAV] B on {which}: on the panel ('{cur.name}'), kept there");
                return;
            }
            // On Generate City, a live selection off the panel is left to the game.
            if (which == "Generate City" && cur != null && cur.activeInHierarchy) return;

            GameObject? to = null;
            if (lastPanelSel != null && !lastPanelSel.WasCollected && lastPanelSel.activeInHierarchy && OnMain(lastPanelSel.transform, panel))
            {
                var s = lastPanelSel.GetComponent<Selectable>();
                // A remembered object with no Selectable is still accepted.
                if (s == null || s.IsInteractable()) to = lastPanelSel;
            }
            if (to == null && which == "City Editor" && editor != null)
            {
                var mode = default(CityEditorController.CityEditorMode);
                try
                {
                    var ce = Object.FindObjectOfType<CityEditorController>();
                    if (ce != null) mode = ce.currentMode;
                }
                catch { }
                // The button for the current mode is tried first; the rest are fallbacks, in
                // order.
                var buttons = new[]
                {
                    mode == CityEditorController.CityEditorMode.streets ? editor.streetsEditModeButton : editor.tileEditModeButton,
                    editor.tileEditModeButton, editor.streetsEditModeButton, editor.generateBuildingsButton,
                };
                foreach (var bc in buttons)
                {
                    if (bc == null || !bc.gameObject.activeInHierarchy) continue;
                    var s = bc.GetComponent<Selectable>();
                    if (s == null || s.interactable) { to = bc.gameObject; break; }
                }
            }
            if (to == null)
            {
                // The first usable control in hierarchy order, outside the side windows.
                foreach (var s in panel.GetComponentsInChildren<Selectable>(false))
                    if (s != null && s.isActiveAndEnabled && s.IsInteractable() && !InWindow(s.transform)) { to = s.gameObject; break; }
            }
            if (to == null)
            {
                if (backLogs++ < 200) Plugin.L.LogInfo($"[NAV] B on {which}: nothing usable on the panel to go back to");
                return;
            }
            es.SetSelectedGameObject(to);
            if (backLogs++ < 200)
                Plugin.L.LogInfo($"[NAV] B on {which}: back to the panel, '{to.name}' (was '{(cur != null ? cur.name : "nothing")}')");
        }
        catch (Exception e) { if (backLogs++ < 200) Plugin.L.LogWarning($"[NAV] B back: {e.Message}"); }
    }

    // Scrolls a list so that a control newly selected in it is inside its window
    private static void ScrollIntoView()
    {
        try
        {
            var go = EventSystem.current?.currentSelectedGameObject;
            // Each newly selected object is scrolled for once only.
            if (go == null || go.Pointer == lastScrolled) return;
            lastScrolled = go.Pointer;
            var sc = go.GetComponentInParent<ScrollRect>();
            if (sc == null || sc.content == null || sc.viewport == null && sc.GetComponent<RectTransform>() == null) return;
            var view = sc.viewport != null ? sc.viewport : sc.GetComponent<RectTransform>();
            var rt = go.GetComponent<RectTransform>();
            if (rt == null) return;
            var vc = new Il2CppStructArray<Vector3>(4);
            view.GetWorldCorners(vc);
            var ec = new Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(ec);
            var below = vc[0].y - ec[0].y;
            var above = ec[1].y - vc[1].y;
            // Corner 0 is bottom left and 1 is top left. For example, a view bottom at 100 and a
            // control bottom at 80 give dy 20, moving the content up 20. A control taller than the
            // view is aligned at its bottom.
            var dy = below > 0 ? below : above > 0 ? -above : 0f;
            if (dy == 0) return;
            var content = sc.content;
            var pa = content.parent;
            // anchoredPosition is in the parent's space, so the world shift is turned into that
            // space first.
            var step = pa != null ? pa.InverseTransformVector(new Vector3(0, dy, 0)) : new Vector3(0, dy, 0);
            content.anchoredPosition = content.anchoredPosition + new Vector2(0, step.y);
            // Stopping the list's motion keeps leftover scrolling from undoing the shift.
            sc.StopMovement();
            if (scrollLogs++ < 20) Plugin.L.LogInfo($"[NAV] scrolled '{sc.name}' to show '{go.name}'");
        }
        catch { }
    }

    // The pad's A button, freshly pressed
    private static bool ADown()
    {
        try
        {
            var j = Pad();
            return j != null && j.GetButtonDown(AIndex(j));
        }
        catch { return false; }
    }

    // Before the input module sends a move: what was selected and what its links were,
    // for the move log.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Rewired.Integration.UnityUI.RewiredStandaloneInputModule), "SendMoveEventToSelectedObject")]
    private static void MoveBefore()
    {
        // Cleared first so that the postfix never uses a stale selection.
        moveBeforeGo = null;
        try
        {
            // Only recorded when logging is on.
            if (!Active || !Plugin.LogMenuNav.Value) return;
            var es = EventSystem.current;
            var cur = es != null ? es.currentSelectedGameObject : null;
            if (cur == null) return;
            moveBeforeGo = cur;
            var s = cur.GetComponent<Selectable>();
            if (s == null) { moveBeforeNav = "not a control"; return; }
            var n = s.navigation;
            moveBeforeNav =
                (n.mode != Navigation.Mode.Explicit ? $"Unity automatic ({n.mode})" :
                 built.TryGetValue(s.Pointer, out var b) && SameNav(b, n) ? "ours" :
                 built.ContainsKey(s.Pointer) ? "the game's (replaced ours)" : "the game's") +
                $" links up={N(n.selectOnUp)} down={N(n.selectOnDown)} left={N(n.selectOnLeft)} right={N(n.selectOnRight)}";
        }
        catch (Exception e) { if (errs++ < 5) Plugin.L.LogWarning($"[NAV] move log: {e.Message}"); }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Rewired.Integration.UnityUI.RewiredStandaloneInputModule), "SendMoveEventToSelectedObject")]
    private static void MoveAfter()
    {
        try
        {
        var before = moveBeforeGo;
        moveBeforeGo = null;
        if (before == null) return;
        var es = EventSystem.current;
        var cur = es != null ? es.currentSelectedGameObject : null;
        if (cur != null && cur.Pointer == before.Pointer) return; // the selection did not move
        moveFrame = Time.frameCount;
        // The 400-line cap is shared with the other move logs.
        if (moveLogs++ >= 400) return;
        Plugin.L.LogInfo($"[NAV] MOVE {lastScreen}: pad {PadState()} from {Describe(before.transform)} to {(cur != null ? Describe(cur.transform) : "nothing")}; {moveBeforeNav}");
        }
        catch (Exception e) { if (errs++ < 5) Plugin.L.LogWarning($"[NAV] move log: {e.Message}"); }
    }

    // Whether two sets of links are the same
    private static bool SameNav(Navigation a, Navigation b) =>
        a.mode == b.mode && Same(a.selectOnUp, b.selectOnUp) && Same(a.selectOnDown, b.selectOnDown) &&
        Same(a.selectOnLeft, b.selectOnLeft) && Same(a.selectOnRight, b.selectOnRight);

    // Which buttons are down on the pad, for the move log
    private static string PadState()
    {
        try
        {
            var j = Pad();
            if (j == null) return "none";
            var sb = new StringBuilder();
            for (var i = 0; i < j.buttonCount; i++)
            {
                if (!j.GetButton(i)) continue;
                string nm = "";
                try { nm = j.Buttons[i].elementIdentifier.name; } catch { }
                sb.Append(nm == "" ? "button" + i : nm).Append(' ');
            }
            var x = j.axisCount > 0 ? j.GetAxis(0) : 0;
            var y = j.axisCount > 1 ? j.GetAxis(1) : 0;
            sb.Append($"stick {x:0.00},{y:0.00}");
            return sb.ToString();
        }
        catch { return "?"; }
    }

    // Any other button on the pad than the A one, freshly pressed
    private static bool OtherPadButtonDown()
    {
        try
        {
            var j = Pad();
            if (j == null) return false;
            var a = AIndex(j);
            for (var i = 0; i < j.buttonCount; i++) if (i != a && j.GetButtonDown(i)) return true;
        }
        catch { }
        return false;
    }

    private static string N(Selectable? s) => s == null ? "-" : Describe(s);

    private static string Describe(Component c)
    {
        // its path (container name first - the buttons all say "DeleteButton"),
        // then whatever it says itself
        try
        {
            var t = c.transform;
            var p = t.name;
            if (t.parent != null) p = t.parent.name + "/" + p;
            var text = "";
            var l = c.GetComponentInChildren<TMP_Text>();
            if (l != null && !string.IsNullOrEmpty(l.text))
            {
                text = l.text.Replace("\n", " ");
                // The text shown is cut to 24 characters.
                if (text.Length > 24) text = text.Substring(0, 24);
                text = " \"" + text + "\"";
            }
            return p + text;
        }
        catch { return "?"; }
    }

    private static string Kind(Selectable s)
    {
        // Text fields and lists are checked first; anything not matched counts as a button.
        if (s.TryCast<TMP_InputField>() != null || s.TryCast<InputField>() != null) return "[text]";
        if (s.TryCast<TMP_Dropdown>() != null || s.TryCast<Dropdown>() != null) return "[list]";
        if (s.TryCast<Toggle>() != null) return "[toggle]";
        if (s.TryCast<Slider>() != null) return "[slider]";
        return "[button]";
    }

    private sealed class El
    {
        public Selectable S = null!;
        public Rect R;
        // For up and down: the place on the screen, widened to a drop list control it is
        // part of
        public Rect RV;
        public string Name = "";
    }
}
