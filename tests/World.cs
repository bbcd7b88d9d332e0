using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Rewired;
using Rewired.Integration.UnityUI;
using SoDControllerFix;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// The game's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The host loads the plug-in once, as BepInEx does for a session; each test then
/// starts a new scene of the game, with the settings at their defaults.</summary>
internal static class World
{
    public const string Cfg = "BepInEx/config/alnotra.sod.controllerfix.cfg";
    public static readonly Joystick Pad = new(2, "A", "B", "X", "Y", "D-Pad Up", "D-Pad Down", "D-Pad Left", "D-Pad Right");
    private static readonly StringWriter log = new();
    public static readonly string LoadLog;
    public static Canvas Canvas;
    public static InterfaceController Ui;
    public static InputController Controls;
    public static CasePanelController Board;

    static World()
    {
        if (Directory.Exists(Cfg)) Directory.Delete(Cfg);
        if (File.Exists(Cfg)) File.Delete(Cfg);
        Console.SetOut(log);
        ReInput.controllers.Add(Pad);
        Host.Load<Plugin>();
        LoadLog = Log;
    }

    public static string Log => log.ToString();

    /// <summary>A new scene with the event system, the interface (on the case board or not), the
    /// game's input and its virtual cursor, after three seconds of play.</summary>
    public static void New(bool board = false)
    {
        Host.NewScene();
        foreach (KeyCode k in Enum.GetValues<KeyCode>()) UnityEngine.Input.SetKey(k, false);
        foreach (var b in Pad.Buttons) Pad.Set(b.elementIdentifier.name, false);
        Pad.SetAxis(0, 0); Pad.SetAxis(1, 0);
        foreach (var f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            if (f.GetValue(null) is ConfigEntryBase e) e.BoxedValue = e.DefaultValue;
        Screen.height = 1080;
        Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
        var es = new GameObject("EventSystem");
        es.AddComponent<EventSystem>();
        es.AddComponent<RewiredStandaloneInputModule>();
        var go = new GameObject("Canvas");
        ((RectTransform)go.transform).sizeDelta = new Vector2(1920, 1080);
        go.transform.position = new Vector3(960, 540);
        Canvas = go.AddComponent<Canvas>();
        Ui = go.AddComponent<InterfaceController>();
        Ui.desktopMode = board;
        Controls = go.AddComponent<InputController>();
        go.AddComponent<VirtualCursorController>();
        if (board)
        {
            Board = go.AddComponent<CasePanelController>();
            Board.pinnedContainer = UI<RectTransform>("Pins", 960, 540, 1920, 1080);
        }
        Host.Run(3f);
        log.GetStringBuilder().Clear();
    }

    /// <summary>A part of the interface at (x, y), w by h, under the given parent or the canvas.</summary>
    public static T UI<T>(string name, float x, float y, float w, float h, Transform parent = null) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent ?? Canvas.transform, false);
        var r = (RectTransform)go.transform;
        r.sizeDelta = new Vector2(w, h);
        r.position = new Vector3(x, y);
        return r as T ?? go.AddComponent<T>();
    }

    public static T Add<T>(string name = null) where T : Component => new GameObject(name ?? typeof(T).Name).AddComponent<T>();

    /// <summary>A pin put on the board, and enough time after it for a press to be a tap.</summary>
    public static PinnedItemController Pin(float x, float y)
    {
        var pin = Board.PinToCasePanel(new Case(), new Evidence(), Evidence.DataKey.name, false, new Vector2(x, y), false);
        Host.Run(1.6f);
        return pin;
    }

    /// <summary>A mouse click: a frame with the button up, then the frame in which it goes down.</summary>
    public static void Click()
    {
        Host.Frame();
        UnityEngine.Input.SetKey(KeyCode.Mouse0, true);
        Host.Frame();
        UnityEngine.Input.SetKey(KeyCode.Mouse0, false);
    }

    /// <summary>A pad button pressed for one frame, then let go.</summary>
    public static void Press(string button)
    {
        Pad.Set(button, true);
        Host.Frame();
        Pad.Set(button, false);
        Host.Frame();
    }
}
