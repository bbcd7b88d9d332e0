/*
 * Sets up a BepInEx IL2CPP plugin for controller fixes. Load binds all settings to static
 * ConfigEntry fields, attaches the InputWatch component, then applies the Harmony patch classes,
 * which read those shared fields. The settings are bound before any patch is applied, so the
 * fields are already set when patched code first reads them.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SoDControllerFix;

/// <summary>
/// The GUID here is the same string later used as the Harmony instance id.
/// </summary>
[BepInPlugin("alnotra.sod.controllerfix", "Controller Fix", VER)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// This is a const because an attribute argument must be a compile-time constant. The load
    /// message reuses it.
    /// </summary>
    public const string VER = "1.3.30";

    /// <summary>
    /// Holds a static copy of the plugin's log so that static patch code can write to it without a
    /// plugin instance. It is null until Load assigns it.
    /// </summary>
    internal static ManualLogSource L;

    /// <summary>
    /// Like the other ConfigEntry fields below, this is null until Load binds it, and the patch
    /// classes read it live through .Value.
    /// </summary>
    internal static ConfigEntry<bool> OnePressPerClick, LogBlocked, SelectUnderCursor;
    internal static ConfigEntry<float> ClickWindow, DragThreshold, HoldToSelect;
    internal static ConfigEntry<bool> BoxSelect;
    internal static ConfigEntry<bool> PhoneLook, YClosesCard, YClosesMapNotes, PhotoFirst, TapOpens;
    internal static ConfigEntry<bool> OnScreen;
    internal static ConfigEntry<bool> CityScreensNav, LogMenuNav, WrapOptions;
    /// <summary>
    /// A single comma-separated string of object names that the wrap logic leaves alone. By default
    /// it names two city size rows.
    /// </summary>
    internal static ConfigEntry<string> WrapSkipRows;

    /// <summary>
    /// Each Bind takes a section, a key, a default and a description. It returns the value stored
    /// in the config file, or the default when the key is missing.
    /// </summary>
    public override void Load()
    {
        // Runs before L is set, so Plugin.L is still null for the length of this call.
        ConfigWatch.Start(this);
        L = Log;
        OnePressPerClick = Config.Bind("Buttons", "OnePressPerClick", true,
            "Keypads, phone keys and elevator buttons take one press per click. Stops one click typing a digit several times.");
        ClickWindow = Config.Bind("Buttons", "ClickWindowSeconds", 0.6f,
            "How long after a click the game may still press the key (the hand moves to it first).");
        SelectUnderCursor = Config.Bind("Buttons", "SelectUnderCursor", true,
            "When the cursor moves onto a button, that button becomes the selected one, so a controller click presses what you point at and not a tab elsewhere.");
        // A value of 0 is the documented signal to keep the game's own threshold of 10.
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
        // A value of 0 turns this off, so the stored value must be read as a float duration and
        // not as a flag.
        HoldToSelect = Config.Bind("CaseBoard", "HoldToSelect", 0.7f,
            "With a controller, holding A (Cross on PlayStation) still on a case board card for this many seconds selects it, or unselects it, for moving several pins to another case at once (needs Caseboard Expanded, which adds the move lines to the pin menu). 0 = off.");
        BoxSelect = Config.Bind("CaseBoard", "BoxSelect", true,
            "With a controller, hold A (Cross on PlayStation) on an empty part of the case board and move the cursor: a square follows, and the pins inside it are selected when you let go, like dragging with the mouse. Drag one of them to move them all.");
        TapOpens = Config.Bind("CaseBoard", "TapOpensCard", true,
            "With a controller, a tap anywhere on a case board card opens it, and holding and moving anywhere on it moves it, whatever the cursor shows. The game decided by which part of the card got the press, so a tap sometimes moved the card or did nothing. With a mouse or trackpad, a click on the frame still starts a string as in the game.");
        OnScreen = Config.Bind("CaseBoard", "OpenCardsOnScreen", true,
            "Open cards are kept fully on the screen, below the top bar, instead of opening (or coming back) partly under the bar or past the edge. While you drag a card it goes where you take it.");
        CityScreensNav = Config.Bind("Menus", "CityScreensNavigation", true,
            "With a controller, the d-pad and stick reach every control on the Generate City screen and in the City Editor, including ones added by other mods.");
        WrapOptions = Config.Bind("Menus", "WrapOptions", true,
            "The left and right arrows on option rows (difficulty, gender, settings, city size...) go round: right on the last choice gives the first, left on the first gives the last. Controller and mouse alike.");
        WrapSkipRows = Config.Bind("Menus", "WrapSkipRows", "CityWidthDropdown,CityHeightDropdown",
            "Option rows (by object name, comma separated) that other mods turn themselves, left out of the wrap-around.");
        LogMenuNav = Config.Bind("Debug", "LogMenuNavigation", true,
            "Write the controls of the Generate City screen and the City Editor and their d-pad links to the log (a few times per session).");
        LogBlocked = Config.Bind("Debug", "LogBlocked", false,
            "Write a line to the log for every repeated press that was stopped.");

        // Added after every Bind, so InputWatch never sees an unbound setting.
        // BasePlugin.AddComponent registers the IL2CPP type and attaches it to a persistent
        // object.
        AddComponent<InputWatch>();

        var harmony = new Harmony("alnotra.sod.controllerfix");
        // PatchAll with a type applies only the patch attributes in that one class. The five calls
        // together make up the full set of patches.
        harmony.PatchAll(typeof(Presses));
        harmony.PatchAll(typeof(CardTap));
        harmony.PatchAll(typeof(MenuNav));
        harmony.PatchAll(typeof(Wrap));
        harmony.PatchAll(typeof(Highlight));
        // This line is only reached if every PatchAll call above completed without throwing.
        L.LogInfo($"Controller Fix {VER} loaded");
    }
}
