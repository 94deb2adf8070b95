/*
 * Watches registered settings files by polling each file's last write time and length from a
 * hidden MonoBehaviour that survives scene loads, and calls the file's callback once for each
 * change it detects. Initialize creates that behaviour and must run before any polling happens;
 * Register can add files before or after it. RefreshStamp updates the stored stamp after the
 * framework writes a file itself, so that save is not reported back as a change.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// Polling watcher for BepInEx configuration files, checked from Update at a configurable interval.
    /// </summary>
    internal static class ConfigFileWatcher
    {
        private class WatchEntry
        {
            internal DateTime LastWriteUTC;
            internal long FileLength;
            internal Action<string> Callback;
        }

        private static readonly Dictionary<string, WatchEntry> WatchedFiles = new Dictionary<string, WatchEntry>(StringComparer.OrdinalIgnoreCase);

        private const float FallbackPollSeconds = 30f;

        /// <summary>
        /// Falls back to 30 seconds while the config entry is still null.
        /// </summary>
        private static float PollInterval()
        {
            return ValConfig.ConfigPollIntervalSeconds == null ? FallbackPollSeconds : ValConfig.ConfigPollIntervalSeconds.Value;
        }

        private static ConfigFileWatcherBehaviour watcherBehaviour;
        internal class ConfigFileWatcherBehaviour : MonoBehaviour
        {
            float nextPollTime;

            public void Update()
            {
                // unscaledTime keeps polling going while time is scaled or paused, and
                // nextPollTime starts at 0, so the first Update polls at once.
                if (Time.unscaledTime < nextPollTime) { return; }
                nextPollTime = Time.unscaledTime + PollInterval();
                Poll();
            }

            static void Poll()
            {
                if (WatchedFiles.Count == 0) { return; }
                // Looping over a snapshot of the keys lets a callback register files without
                // breaking the loop.
                foreach (string full in WatchedFiles.Keys.ToArray())
                {
                    WatchEntry entry;
                    if (!WatchedFiles.TryGetValue(full, out entry)) { continue; }
                    // A missing file keeps its old stamp, so when it comes back with a different
                    // time or length, its callback fires.
                    if (!File.Exists(full)) { continue; }
                    FileInfo info = new FileInfo(full);
                    DateTime writeUTC = info.LastWriteTimeUtc;
                    if (writeUTC == entry.LastWriteUTC && info.Length == entry.FileLength) { continue; }
                    // The stamp is stored before the callback runs, so a callback that throws is
                    // logged once rather than retried on every poll.
                    entry.LastWriteUTC = writeUTC;
                    entry.FileLength = info.Length;
                    try { entry.Callback?.Invoke(full); }
                    catch (Exception e) { Logger.LogWarning("ConfigFileWatcher callback for " + full + " threw: " + e.Message); }
                }
            }
        }

        internal static void Initialize()
        {
            // Further calls keep the single behaviour that already exists.
            if (watcherBehaviour != null) { return; }
            GameObject go = new GameObject("ItemFavoriteFramework_ConfigFileWatcher");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            watcherBehaviour = go.AddComponent<ConfigFileWatcherBehaviour>();
            Logger.LogDebug("ConfigFileWatcher initialized.");
        }

        internal static void Register(string fullPath, Action<string> onChanged)
        {
            if (string.IsNullOrEmpty(fullPath)) { return; }
            // Registering a path again replaces its callback and resets its stamp, and path
            // comparison ignores case. A file that doesn't exist yet is recorded as MinValue and
            // length 0, so its later creation counts as a change.
            DateTime stamp = DateTime.MinValue;
            long length = 0;
            if (File.Exists(fullPath))
            {
                FileInfo info = new FileInfo(fullPath);
                stamp = info.LastWriteTimeUtc;
                length = info.Length;
            }
            // Keyed on the path so two namings of the same file collapse to one watch instead of firing twice.
            WatchedFiles[fullPath] = new WatchEntry { LastWriteUTC = stamp, FileLength = length, Callback = onChanged };
            Logger.LogDebug("ConfigFileWatcher watching " + fullPath);
        }

        /// <summary>After the framework writes the file itself, so its own save does not read back as someone else's edit.</summary>
        internal static void RefreshStamp(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) { return; }
            WatchEntry entry;
            // Paths that were never registered are ignored.
            if (!WatchedFiles.TryGetValue(fullPath, out entry)) { return; }
            try
            {
                FileInfo info = new FileInfo(fullPath);
                entry.LastWriteUTC = info.LastWriteTimeUtc;
                entry.FileLength = info.Length;
            }
            catch (Exception)
            {
                // If reading fails, for example because the file has gone, the stamp is reset, so
                // a file that later appears at that path reads as changed.
                entry.LastWriteUTC = DateTime.MinValue;
                entry.FileLength = 0;
            }
        }
    }
}
