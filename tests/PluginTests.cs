/*
 * Checks plug-in start-up and its settings file. Loading writes every key to the cfg, adds
 * InputWatch and ConfigWatchPump to the BepInEx manager object, and applies the Harmony patches.
 * Later edits to the cfg are picked up during play after a delay, and an unreadable file keeps the
 * old values. A throwing extra highlight is caught and logged at most once per button, up to a
 * fixed number of buttons.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using SoDControllerFix;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class PluginTests
{
    [Fact]
    public void Load_writes_every_setting_runs_the_watches_and_applies_the_patches()
    {
        World.New();
        Assert.Contains("[Info   :Controller Fix] Controller Fix 1.3.30 loaded", World.LoadLog);
        var cfg = File.ReadAllText(World.Cfg);
        // Each key must start a line and be followed by " = ", which shows it was written as a
        // setting.
        foreach (var key in new[] { "OnePressPerClick", "ClickWindowSeconds", "SelectUnderCursor", "DragThreshold", "KeepViewOnPhone",
            "YClosesTopCard", "YClosesMapAndNotes", "PhotoOpensCard", "HoldToSelect", "BoxSelect", "TapOpensCard", "OpenCardsOnScreen",
            "CityScreensNavigation", "WrapOptions", "WrapSkipRows", "LogMenuNavigation", "LogBlocked" })
            Assert.Contains("\n" + key + " = ", cfg);
        var manager = GameObject.Find("BepInEx_Manager");
        Assert.NotNull(manager.GetComponent<InputWatch>());
        Assert.NotNull(manager.GetComponent<ConfigWatchPump>());
        // InputWatch has run: the drag threshold is the plug-in's.
        Assert.Equal(24, EventSystem.current.pixelDragThreshold);
        // Each of these methods must list the plug-in's Harmony id among its patch owners.
        foreach (var (type, method) in new[] { (typeof(KeypadController), "PressNumberButton"), (typeof(ButtonController), "OnRightClick"),
            (typeof(PrototypeDebugPanel), "ResetControllerSelection"), (typeof(DropdownController), "OnLeftArrow"),
            (typeof(ButtonController), "UpdateAdditionalHighlight") })
            Assert.Contains("alnotra.sod.controllerfix", Harmony.GetPatchInfo(AccessTools.Method(type, method)).Owners);
    }

    [Fact]
    public void An_edited_cfg_is_reread_once_its_time_has_held_and_the_change_takes_effect()
    {
        World.New();
        File.WriteAllText(World.Cfg, File.ReadAllText(World.Cfg).Replace("LogBlocked = false", "LogBlocked = true"));
        // The edit is not applied after 0.9 s but is applied by 2.9 s.
        Host.Run(0.9f);
        Assert.False(Plugin.LogBlocked.Value);
        Host.Run(2f);
        Assert.True(Plugin.LogBlocked.Value);
        Assert.Contains("[CONFIG] settings changed while playing: Debug/LogBlocked", World.Log);
        // With LogBlocked now on, a keypad repeat refused in a later frame of the same click is
        // logged.
        var keypad = World.Add<KeypadController>();
        World.Click();
        keypad.PressNumberButton(1);
        Host.Frame();
        keypad.PressNumberButton(1);
        Assert.Contains("[FIX] stopped a repeated keypad press of 1", World.Log);
    }

    [Fact]
    public void An_unreadable_cfg_leaves_the_old_values_and_is_tried_again()
    {
        World.New();
        var text = File.ReadAllText(World.Cfg).Replace("OnePressPerClick = true", "OnePressPerClick = false");
        // Putting a directory at the cfg path makes reading fail.
        File.Delete(World.Cfg);
        Directory.CreateDirectory(World.Cfg);
        Host.Run(3f);
        Assert.Contains("[CONFIG] could not read the settings", World.Log);
        Assert.True(Plugin.OnePressPerClick.Value);
        // Once a readable file holding the change is back, the next attempt applies it.
        Directory.Delete(World.Cfg);
        File.WriteAllText(World.Cfg, text);
        Host.Run(3f);
        Assert.False(Plugin.OnePressPerClick.Value);
    }

    [Fact]
    public void A_failing_extra_highlight_is_swallowed_and_each_button_logged_once_up_to_fifty()
    {
        World.New();
        var menu = World.Add<RectTransform>("Menu");
        var buttons = Enumerable.Range(0, 60).Select(i => World.UI<ButtonController>("Button" + i, 0, 0, 10, 10, menu)).ToList();
        // The null entry makes every extra highlight update throw NullReferenceException.
        foreach (var b in buttons) b.additionalHighlights.Add(null);
        buttons[0].UpdateAdditionalHighlight();
        buttons[0].UpdateAdditionalHighlight();
        // Two failures on one button give a single log line naming its path under Menu.
        Assert.Single(World.Log.Split('\n'), l => l.Contains("extra highlight of 'Menu/Button0' failed (NullReferenceException)"));
        foreach (var b in buttons) b.UpdateAdditionalHighlight();
        // Sixty failing buttons produce only fifty log lines in all.
        Assert.Equal(50, World.Log.Split('\n').Count(l => l.Contains("extra highlight of")));
    }
}
