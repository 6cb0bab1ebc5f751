using System;
using System.IO;
using BepInEx.Unity.IL2CPP;

namespace SoDDiskLabels
{
    // Reloads the config when its file changes on disk, so a setting edited while the game runs
    // takes effect. Every setting is read through .Value at each use.
    internal static class ConfigWatch
    {
        private static FileSystemWatcher watcher;

        // Runs before Plugin.L is set, so it logs through the plugin's own log.
        internal static void Start(BasePlugin plugin)
        {
            try
            {
                string path = plugin.Config.ConfigFilePath;
                watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                FileSystemEventHandler changed = (s, e) => Reload(plugin);
                watcher.Changed += changed;
                watcher.Created += changed;
                watcher.Renamed += (s, e) => Reload(plugin);
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) { plugin.Log.LogWarning("[CONFIG] watch failed: " + e.GetType().Name + " " + e.Message); }
        }

        private static void Reload(BasePlugin plugin)
        {
            try { plugin.Config.Reload(); }
            catch (Exception e) { plugin.Log.LogWarning("[CONFIG] reload failed: " + e.GetType().Name + " " + e.Message); }
        }
    }
}
