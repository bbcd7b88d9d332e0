using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SoDControllerFix;

[BepInPlugin("alnotra.sod.controllerfix", "Controller Fix", "1.3.6")]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Kept equal to the version in the BepInPlugin attribute, which must be a compile-time
    /// constant and so cannot reference this field.
    /// </summary>
    public const string VER = "1.3.6";

    /// <summary>
    /// Set from Log at the start of Load; until then it is null despite the null! suppression, so
    /// nothing may log before Load runs.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource L = null!;

    /// <summary>
    /// Every ConfigEntry is bound in Load and stays null until then; patches and components read
    /// them only after the plugin has loaded.
    /// </summary>
    internal static ConfigEntry<bool> OnePressPerClick = null!;
    internal static ConfigEntry<bool> LogBlocked = null!;
    internal static ConfigEntry<float> ClickWindow = null!;
    internal static ConfigEntry<bool> SelectUnderCursor = null!;
    internal static ConfigEntry<float> DragThreshold = null!;
    internal static ConfigEntry<bool> PhoneLook = null!;
    internal static ConfigEntry<bool> YClosesCard = null!;
    internal static ConfigEntry<bool> YClosesMapNotes = null!;
    internal static ConfigEntry<bool> PhotoFirst = null!;
    internal static ConfigEntry<bool> TapOpens = null!;
    internal static ConfigEntry<bool> OnScreen = null!;

    public override void Load()
    {
        L = Log;

        OnePressPerClick = Config.Bind("Buttons", "OnePressPerClick", true,
            "Keypads, phone keys and elevator buttons take one press per click. Stops one click typing a digit several times.");
        ClickWindow = Config.Bind("Buttons", "ClickWindowSeconds", 0.6f,
            "How long after a click the game may still press the key (the hand moves to it first).");
        SelectUnderCursor = Config.Bind("Buttons", "SelectUnderCursor", true,
            "When the cursor moves onto a button, that button becomes the selected one, so a controller click presses what you point at and not a tab elsewhere.");
        // A value of 0 means the game's own drag threshold is left unchanged rather than set to
        // zero.
        DragThreshold = Config.Bind("CaseBoard", "DragThreshold", 24f,
            "How far (in pixels at 1080p) the cursor must move with the button held before a click becomes a drag. A shaky controller or trackpad click then opens the item instead of moving it. The game uses 10. 0 = leave the game's value.");
        PhoneLook = Config.Bind("Phone", "KeepViewOnPhone", true,
            "On a phone call the view stays put when you switch between controller and keyboard (the game let it go).");
        YClosesCard = Config.Bind("CaseBoard", "YClosesTopCard", true,
            "On the case board with a controller, Y (Triangle on PlayStation) closes the card you opened last, one per press (B, Circle on PlayStation, closes the whole board). Over a pin, Y opens its menu as usual.");
        YClosesMapNotes = Config.Bind("Buttons", "YClosesMapAndNotes", false,
            "With a controller, Y (Triangle on PlayStation) also closes the map and the notebook, like B does. Off by default.");
        PhotoFirst = Config.Bind("CaseBoard", "PhotoOpensCard", true,
            "On the case board the photo always opens the card and the rest of the card moves it. The game sometimes let the card take over the photo, so the cursor and the click switched between opening and moving.");
        TapOpens = Config.Bind("CaseBoard", "TapOpensCard", true,
            "With a controller, a tap anywhere on a case board card opens it, and holding and moving anywhere on it moves it, whatever the cursor shows. The game decided by which part of the card got the press, so a tap sometimes moved the card or did nothing. With a mouse or trackpad, a click on the frame still starts a string as in the game.");
        OnScreen = Config.Bind("CaseBoard", "OpenCardsOnScreen", true,
            "Open cards are kept fully on the screen, below the top bar, instead of opening (or coming back) partly under the bar or past the edge. While you drag a card it goes where you take it.");
        LogBlocked = Config.Bind("Debug", "LogBlocked", false,
            "Write a line to the log for every repeated press that was stopped.");

        // InputWatch is added before the patches are applied, so it already exists when the
        // patched Presses and CardTap code first runs.
        AddComponent<InputWatch>();

        // Uses the same ID as the plugin GUID, so this mod's patches can be told apart from other
        // mods' patches on the same methods.
        var harmony = new Harmony("alnotra.sod.controllerfix");
        // Only the listed patch classes are applied, so a new patch class takes effect only once
        // it gets its own PatchAll call here.
        harmony.PatchAll(typeof(Presses));
        harmony.PatchAll(typeof(CardTap));

        L.LogInfo($"Controller Fix {VER} loaded");
    }
}
