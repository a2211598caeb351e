/*
 * Keeps the app's user preferences, window state, update-check state and the list of printed job
 * ids, stored as a JSON object in the data directory. Load goes through FromJson, which starts
 * from the field defaults and overrides only keys that are present and valid, so a missing,
 * damaged or partial file still yields a usable object. RememberPrinted saves after each change.
 * AutoStart and RefreshAutoStart work on the per-user Windows Run registry value instead of the
 * JSON file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;

namespace DorreVel.Kasa
{
    internal sealed class AppSettings
    {
        public static string FilePath = Path.Combine(AppInfo.DataDir, "settings.json");

        public bool StartFullscreen;
        /// <summary>
        /// Defaults to true. FromJson keeps it true unless the key is stored with a non-true value,
        /// and Maximized follows the same rule.
        /// </summary>
        public bool Notifications = true;
        public string LastServer;
        public bool Maximized = true;
        public int[] Bounds;
        public string UpdateTried;
        public DateTime UpdateTriedAt;
        /// <summary>
        /// -1 means no minute is stored. FromJson only accepts an int from 0 to 59, so the -1 that
        /// ToJson writes reads back as -1.
        /// </summary>
        public int UpdateMinute = -1;
        public string UpdateEtag;
        public string UpdateLastModified;
        public string UpdatePendingVersion;
        public DateTime UpdateDueAt;
        public string LastScreen;
        public string LocalPrinter;
        /// <summary>
        /// Ids of jobs already printed, oldest first. RememberPrinted trims the list to the newest
        /// 300.
        /// </summary>
        public readonly List<long> PrintedJobs = new List<long>();

        public void RememberPrinted(long id)
        {
            PrintedJobs.Add(id);
            if (PrintedJobs.Count > 300)
            {
                // Drops the oldest entries from the front: with 302 ids, RemoveRange(0, 2) leaves
                // the newest 300.
                PrintedJobs.RemoveRange(0, PrintedJobs.Count - 300);
            }
            // Every remembered id rewrites the whole file. Save logs failures instead of throwing,
            // so the id stays in memory even if the write fails.
            Save();
        }

        /// <summary>
        /// A missing or unparsable value gives default(DateTime). RoundtripKind keeps the Kind that
        /// was encoded by the "o" format ToJson writes.
        /// </summary>
        private static DateTime ReadTime(Dictionary<string, object> map, string key)
        {
            return DateTime.TryParse(Json.Str(map, key), null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : default;
        }

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // Any read or parse exception is caught below and defaults are returned
                    // instead. This includes Convert failing on a non-numeric bounds or
                    // printedJobs entry.
                    return FromJson(File.ReadAllText(FilePath, System.Text.Encoding.UTF8));
                }
            }
            catch (Exception e)
            {
                Log.Write("Ayarlar okunamadı: " + e.GetType().Name);
            }
            return new AppSettings();
        }

        public static AppSettings FromJson(string json)
        {
            var s = new AppSettings();
            var map = Json.ParseObject(json);
            // Invalid JSON, or a top-level value that is not an object, gives all defaults.
            if (map == null)
            {
                return s;
            }
            s.StartFullscreen = Json.Bool(map, "startFullscreen");
            s.Notifications = !map.ContainsKey("notifications") || Json.Bool(map, "notifications");
            s.LastServer = Json.Str(map, "lastServer");
            s.Maximized = !map.ContainsKey("maximized") || Json.Bool(map, "maximized");
            // The serializer returns JSON arrays as object[]. Any other shape or length leaves
            // Bounds null.
            if (map.TryGetValue("bounds", out var b) && b is object[] arr && arr.Length == 4)
            {
                s.Bounds = Array.ConvertAll(arr, Convert.ToInt32);
            }
            s.UpdateTried = Json.Str(map, "updateTried");
            s.UpdateTriedAt = ReadTime(map, "updateTriedAt");
            if (map.TryGetValue("updateMinute", out var um) && um is int m && m >= 0 && m < 60)
            {
                s.UpdateMinute = m;
            }
            s.UpdateEtag = Json.Str(map, "updateEtag");
            s.UpdateLastModified = Json.Str(map, "updateLastModified");
            s.UpdatePendingVersion = Json.Str(map, "updatePendingVersion");
            s.UpdateDueAt = ReadTime(map, "updateDueAt");
            s.LastScreen = AppInfo.IsScreen(Json.Str(map, "lastScreen")) ? Json.Str(map, "lastScreen") : null;
            s.LocalPrinter = Json.Str(map, "localPrinter");
            if (map.TryGetValue("printedJobs", out var p) && p is object[] jobs)
            {
                foreach (var j in jobs)
                {
                    if (j != null)
                    {
                        s.PrintedJobs.Add(Convert.ToInt64(j));
                    }
                }
            }
            return s;
        }

        public string ToJson()
        {
            // The two timestamps are written only when their paired string is set. They use the
            // round-trip "o" format that ReadTime parses back.
            return Json.Stringify(new Dictionary<string, object>
            {
                ["startFullscreen"] = StartFullscreen,
                ["notifications"] = Notifications,
                ["lastServer"] = LastServer,
                ["maximized"] = Maximized,
                ["bounds"] = Bounds,
                ["updateTried"] = UpdateTried,
                ["updateTriedAt"] = UpdateTried == null ? null : UpdateTriedAt.ToString("o"),
                ["updateMinute"] = UpdateMinute,
                ["updateEtag"] = UpdateEtag,
                ["updateLastModified"] = UpdateLastModified,
                ["updatePendingVersion"] = UpdatePendingVersion,
                ["updateDueAt"] = UpdatePendingVersion == null ? null : UpdateDueAt.ToString("o"),
                ["lastScreen"] = LastScreen,
                ["localPrinter"] = LocalPrinter,
                ["printedJobs"] = PrintedJobs,
            });
        }

        public void Save()
        {
            try
            {
                // Creates the data directory on first save, since the write would fail if it were
                // missing.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, ToJson(), new System.Text.UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Log.Write("Ayarlar kaydedilemedi: " + e.GetType().Name);
            }
        }

        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "DorreVel Kasa";

        /// <summary>
        /// Only updates an existing Run entry so that it points at the current executable. It never
        /// creates one, so autostart that is turned off stays off.
        /// </summary>
        public static void RefreshAutoStart()
        {
            var exe = System.Windows.Forms.Application.ExecutablePath;
            // A copy running from the temp folder is not recorded, so the entry keeps its earlier
            // path.
            if (exe.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                // Returns when the Run key or value is missing. Also returns when the stored
                // command already contains this executable's path, compared case-insensitively.
                if (!(key?.GetValue(RunValue) is string current)
                    || current.IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return;
                }
                key.SetValue(RunValue, "\"" + exe + "\" --autostart");
            }
        }

        public static bool AutoStart
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    return key?.GetValue(RunValue) is string;
                }
            }
            set
            {
                // CreateSubKey opens or creates the key, so enabling works even when the Run key
                // is absent.
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (value)
                    {
                        key.SetValue(RunValue, "\"" + System.Windows.Forms.Application.ExecutablePath + "\" --autostart");
                    }
                    else
                    {
                        key.DeleteValue(RunValue, false);
                    }
                }
            }
        }
    }
}
