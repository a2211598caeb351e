/*
 * Limits restarts to Max within a sliding Window by storing restart timestamps as tick counts, one
 * per line, in a file. TryTake and Count both load the file and keep only times inside the window;
 * TryTake also rewrites the file with those times plus the new one. A read failure yields an empty
 * list, so restarts are allowed; a write failure is logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DorreVel.Kasa
{
    /// <summary>
    /// Kasanın son 10 dakikada en fazla 3 kez yeniden başlatılmasına izin verir.
    /// Sayaç dosyaya yazılır: yeniden başlatma süreçten bağımsız olarak sınırı doğru sayar.
    /// </summary>
    internal sealed class RestartLimit
    {
        public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
        public const int Max = 3;
        private readonly string _file;

        public RestartLimit(string file)
        {
            _file = file;
        }

        public static RestartLimit Default()
        {
            return new RestartLimit(Path.Combine(AppInfo.DataDir, "restarts.txt"));
        }

        /// <summary>Pencere içinde hak kaldıysa yeniden başlatmayı kaydeder ve true döner; sınır dolduysa false.</summary>
        public bool TryTake(DateTime now)
        {
            // Keeps times not after now and less than 10 minutes old. For example, with stored
            // 9:51, 9:55 and 9:58 at now 10:00, all three remain and the call returns false; at
            // 10:02, 9:51 is 11 minutes old and drops out, so the restart is taken.
            var times = Load().Where(t => t <= now && now - t < Window).ToList();
            if (times.Count >= Max)
            {
                return false;
            }

            times.Add(now);
            // Saves only the filtered list, so expired or future entries are removed and the file
            // holds at most Max lines.
            Save(times);
            return true;
        }

        public int Count(DateTime now)
        {
            return Load().Count(t => t <= now && now - t < Window);
        }

        private List<DateTime> Load()
        {
            var result = new List<DateTime>();
            try
            {
                if (!File.Exists(_file))
                {
                    return result;
                }
                foreach (var line in File.ReadAllLines(_file))
                {
                    long ticks;
                    // Blank, non-numeric or out-of-range lines are skipped silently rather than
                    // failing the whole load.
                    if (long.TryParse(line.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)
                        && ticks > 0 && ticks <= DateTime.MaxValue.Ticks)
                    {
                        // Every value is read back as Utc.
                        result.Add(new DateTime(ticks, DateTimeKind.Utc));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
            return result;
        }

        private void Save(List<DateTime> times)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                // Overwrites the whole file.
                File.WriteAllLines(_file, times.Select(t => t.Ticks.ToString(CultureInfo.InvariantCulture)));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Write("Yeniden başlatma kaydı yazılamadı: " + ex.GetType().Name);
            }
        }
    }
}
