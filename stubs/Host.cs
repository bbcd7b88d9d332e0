// The host's part: BepInEx's chainloader, which creates a plug-in and calls its Load, and the
// game's frame loop, which advances the time, takes the frame's input and updates every
// active component, as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

public static class Host
{
    private static readonly Dictionary<Type, MethodInfo> updates = new();

    public static T Load<T>() where T : BasePlugin, new()
    {
        var plugin = new T();
        plugin.Load();
        return plugin;
    }

    /// <summary>One frame of the given length in seconds.</summary>
    public static void Frame(float seconds = 1f / 60f)
    {
        Time.frameCount++;
        Time.unscaledTime += seconds;
        Input.NextFrame();
        Rewired.ReInput.NextFrame();
        foreach (var c in GameObject.all.ToList().SelectMany(g => g.components.ToList()))
        {
            if (c is not MonoBehaviour b || !b.isActiveAndEnabled) continue;
            if (!updates.TryGetValue(b.GetType(), out var m))
                updates[b.GetType()] = m = b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            m?.Invoke(b, null);
        }
    }

    /// <summary>Frames of a sixtieth of a second for as long as given.</summary>
    public static void Run(float seconds)
    {
        for (float t = 0; t < seconds; t += 1f / 60f) Frame();
    }

    /// <summary>A new scene: every object not kept across scenes is destroyed.</summary>
    public static void NewScene()
    {
        foreach (var g in GameObject.all.Where(g => !g.kept && g.transform.parent == null).ToList()) g.Kill();
    }
}
