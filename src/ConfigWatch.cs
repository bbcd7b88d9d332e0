using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SoDControllerFix
{
    // Rereads the plugin's .cfg while the game runs, once its write time has
    // changed and then stayed the same for one more pump.
    internal static class ConfigWatch
    {
        static ConfigFile file;
        static BepInEx.Logging.ManualLogSource log;

        // The time the file had when we read it last (when the plugin loaded,
        // or in the reload below).
        static DateTime seen;

        // A later time, seen once, has to show up again one pump later too:
        // only then is the file taken as written out and closed.
        static DateTime pending;

        static float next;

        // Changed settings are only collected while a reload runs.
        static bool reading;

        static readonly List<string> changed = new List<string>();

        internal static void Start(BasePlugin plugin)
        {
            // Only the first call sets up the watch; later calls return at once.
            if (file != null) return;
            try
            {
                file = plugin.Config;
                log = plugin.Log;
                seen = Stamp();

                file.SettingChanged += (_, e) =>
                {
                    if (reading) changed.Add(e.ChangedSetting.Definition.Section + "/"
                                             + e.ChangedSetting.Definition.Key);
                };

                plugin.AddComponent<ConfigWatchPump>();
            }
            catch (Exception e)
            {
                plugin.Log.LogWarning("[CONFIG] live settings off: " + e.Message);
            }
        }

        // The file can be missing or unreadable for a short while when it is
        // rewritten; default then means "no time known".
        static DateTime Stamp()
        {
            try
            {
                if (file == null) return default;
                DateTime t = System.IO.File.GetLastWriteTimeUtc(file.ConfigFilePath);
                // A missing file gives a placeholder time far in the past rather than throwing,
                // and this check maps that to default.
                return t.Year >= 1700 ? t : default;
            }
            catch { return default; }
        }

        internal static void Tick()
        {
            if (file == null) return;

            // The first check is staggered by a value taken from the path's hash, so it waits
            // between 1 and 2 seconds. For example, a masked hash of 128 gives a wait of 1.5 s.
            // After that, checks run once a second.
            if (next == 0f) next = Time.unscaledTime + 1f
                + (file.ConfigFilePath.GetHashCode() & 255) / 256f;
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;

            DateTime now = Stamp();
            // A missing file or an unchanged time cancels any half-seen change.
            if (now == default || now == seen)
            {
                pending = default;
                return;
            }
            // A new time is only noted on this pump. The reload waits until the next pump sees the
            // same time.
            if (now != pending)
            {
                pending = now;
                return;
            }
            pending = default;

            // The previous autosave setting is restored in the finally block, even if the reload
            // throws.
            bool auto = file.SaveOnConfigSet;
            reading = true;
            changed.Clear();
            try
            {
                file.SaveOnConfigSet = false; // don't write the file back as we just read it
                file.Reload();
                // This is only set after a successful reload. After a failure the time still
                // differs, so the reload is tried again two pumps later.
                seen = now;
            }
            catch (Exception e)
            {
                log?.LogWarning("[CONFIG] could not read the settings: " + e.Message);
            }
            finally
            {
                reading = false;
                file.SaveOnConfigSet = auto;
            }

            if (changed.Count > 0)
                log?.LogInfo("[CONFIG] settings changed while playing: " + string.Join(", ", changed));
        }
    }

    public sealed class ConfigWatchPump : MonoBehaviour
    {
        public ConfigWatchPump(IntPtr ptr) : base(ptr) { }

        void Update()
        {
            // An exception here would repeat on every frame, so it is dropped.
            try { ConfigWatch.Tick(); } catch { }
        }
    }
}
