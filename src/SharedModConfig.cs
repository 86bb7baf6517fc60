/*
 * Keeps one shared settings object loaded from UserData/SharedModConfig.json under the working
 * folder, and reloads it whenever a FileSystemWatcher reports a change to that file. Initialize
 * must run first: it creates the folder, then either loads the file or writes the defaults to it,
 * then starts the watcher. Reloads run on the watcher's thread and replace Config with a new
 * object. OnConfigReloaded is raised only when the parse succeeds; a failed read is logged and the
 * previous object stays.
 */
using System;
using System.IO;
using System.Text.Json;
using MelonLoader;

namespace SharedModConfig
{
    public class ConfigData
    {
        /// <summary>
        /// A file that lacks this key keeps this default instance after deserializing.
        /// </summary>
        public CollectionRangeModConfig CollectionRangeMod { get; set; } = new();
    }

    public class CollectionRangeModConfig
    {
        public bool Enabled { get; set; } = true;
        public bool ShowDebugMessages { get; set; } = false;
    }

    /// <summary>
    /// The shared settings in UserData/SharedModConfig.json, read again whenever the file changes.
    /// </summary>
    public static class ModConfig
    {
        private static FileSystemWatcher? watcher;

        public static ConfigData Config { get; private set; } = new();

        public static event Action<ConfigData>? OnConfigReloaded;

        public static void Initialize()
        {
            string folder = Directory.CreateDirectory("UserData").FullName;
            string path = Path.Combine(folder, "SharedModConfig.json");

            if (File.Exists(path))
            {
                Load(path);
            }
            else
            {
                // Config is still the default object here, so a first run writes Enabled true and
                // ShowDebugMessages false.
                File.WriteAllText(path, JsonSerializer.Serialize(Config, new JsonSerializerOptions { WriteIndented = true }));
            }

            watcher = new FileSystemWatcher(folder, "SharedModConfig.json");
            watcher.Changed += (_, _) => Reload(path);
            // Created and Renamed also reload, for edits that replace the file instead of writing
            // into it.
            watcher.Created += (_, _) => Reload(path);
            watcher.Renamed += (_, _) => Reload(path);
            watcher.EnableRaisingEvents = true;
        }

        private static void Reload(string path)
        {
            if (Load(path))
            {
                OnConfigReloaded?.Invoke(Config);
            }
        }

        private static bool Load(string path)
        {
            try
            {
                // A file holding the literal null gives a fresh default object instead of a null
                // Config.
                Config = JsonSerializer.Deserialize<ConfigData>(File.ReadAllText(path)) ?? new ConfigData();
                return true;
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Could not read {path}, keeping the previous settings: {ex.Message}");
                return false;
            }
        }
    }
}
