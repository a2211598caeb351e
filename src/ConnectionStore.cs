/*
 * Stores one saved server connection as DPAPI-encrypted JSON in connection.dat, tied to the
 * current Windows user and a fixed entropy value. Load decrypts and parses the file. It returns
 * null when the file is missing or unreadable, or lacks a server or token. Save writes through a
 * temp file, and Clear deletes the file, logging any failure.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace DorreVel.Kasa
{
    /// <summary>
    /// Connection details kept between runs. Screen falls back to "cashier" when it is absent or
    /// not a known screen.
    /// </summary>
    internal sealed class SavedConnection
    {
        public string Server;
        public string Token;
        public string Restaurant;
        public string Device;
        public string Host;
        public string Screen = "cashier";
    }

    // Bağlantı anahtarı sabit diskte açık durmasın; DPAPI aynı Windows kullanıcısıyla çalışır.
    internal static class ConnectionStore
    {
        /// <summary>
        /// Must be identical for Protect and Unprotect. A changed value makes existing files fail
        /// to decrypt, and Load then returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DorreVel.Kasa.Connection.v1");

        private static string FilePath => Path.Combine(AppInfo.DataDir, "connection.dat");

        public static SavedConnection Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return null;
                }
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
                var map = Json.ParseObject(Encoding.UTF8.GetString(plain));
                var c = new SavedConnection
                {
                    Server = Json.Str(map, "server"),
                    Token = Json.Str(map, "token"),
                    Restaurant = Json.Str(map, "restaurant"),
                    Device = Json.Str(map, "device"),
                    Host = Json.Str(map, "host"),
                    Screen = AppInfo.IsScreen(Json.Str(map, "screen")) ? Json.Str(map, "screen") : "cashier",
                };
                // A connection without both a server and a token counts as none.
                return string.IsNullOrEmpty(c.Server) || string.IsNullOrEmpty(c.Token) ? null : c;
            }
            catch (Exception e)
            {
                Log.Write("Kayıtlı bağlantı okunamadı: " + e.GetType().Name);
                return null;
            }
        }

        public static void Save(SavedConnection c)
        {
            AppInfo.EnsureDataDir();
            var json = Json.Stringify(new Dictionary<string, object>
            {
                ["server"] = c.Server,
                ["token"] = c.Token,
                ["restaurant"] = c.Restaurant,
                ["device"] = c.Device,
                ["host"] = c.Host,
                ["screen"] = c.Screen,
            });
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
            var tmp = FilePath + ".tmp";
            // Written to a .tmp file first. The old file is deleted before the move because
            // File.Move fails when the target exists. Unlike Load and Clear, Save lets errors
            // reach the caller.
            File.WriteAllBytes(tmp, protectedBytes);
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
            File.Move(tmp, FilePath);
        }

        public static void Clear()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
            }
            catch (Exception e)
            {
                Log.Write("Bağlantı silinemedi: " + e.GetType().Name);
            }
        }
    }
}
