/*
 * Checks update files and decides when to install them. Verify tests an ECDSA P-256 signature over
 * downloaded bytes against a raw public key; DER signatures are converted to fixed-width r||s form
 * first. UpdateRelease.Parse turns release JSON into a checked record, or null. UpdatePolicy
 * compares versions, rates a release as none, normal or forced, and keeps the random schedule and
 * retry bookkeeping in AppSettings.
 */
using System;
using System.Security.Cryptography;

namespace DorreVel.Kasa
{
    internal static class UpdateSignature
    {
        /// <summary>
        /// Fixed header bytes that every accepted public key must begin with. The 64 bytes after it
        /// are the X and Y coordinates.
        /// </summary>
        static readonly byte[] SpkiPrefix = Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE");
        /// <summary>
        /// Returns false on any missing input, malformed key or signature, or listed exception; it
        /// never throws for those cases. Returns true only when the signature matches a SHA-256
        /// hash of data.
        /// </summary>
        public static bool Verify(byte[] data, string signatureText, string publicKey)
        {
            if (data == null || string.IsNullOrWhiteSpace(signatureText) || string.IsNullOrEmpty(publicKey)) return false;
            try {
                byte[] key = Convert.FromBase64String(publicKey);
                // Requires the exact header followed by 64 bytes of coordinates, so keys of any
                // other length or form are rejected.
                if (key.Length != SpkiPrefix.Length + 64) return false;
                for (int i = 0; i < SpkiPrefix.Length; i++) if (key[i] != SpkiPrefix[i]) return false;
                // A 32-byte size matches P-256, whose r and s values each fit in 32 bytes.
                byte[] signature = DerToP1363(Convert.FromBase64String(signatureText.Trim()), 32);
                if (signature == null) return false;
                byte[] x = new byte[32], y = new byte[32];
                Buffer.BlockCopy(key, SpkiPrefix.Length, x, 0, 32);
                Buffer.BlockCopy(key, SpkiPrefix.Length + 32, y, 0, 32);
                using (var ecdsa = ECDsa.Create(new ECParameters {
                    Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y }
                })) return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
            } catch (Exception e) when (e is FormatException || e is CryptographicException
                || e is ArgumentException || e is PlatformNotSupportedException) { return false; }
        }
        /// <summary>
        /// Converts a DER SEQUENCE of two INTEGERs into r and s, each left-padded to size bytes and
        /// joined together. Returns null on any structural mismatch, including trailing bytes.
        /// </summary>
        public static byte[] DerToP1363(byte[] der, int size)
        {
            if (der == null || der.Length < 8 || der[0] != 0x30) return null;
            int pos = 1, len = ReadLength(der, ref pos);
            // The sequence length must reach exactly the end of the buffer.
            if (len < 0 || pos + len != der.Length) return null;
            var r = ReadInteger(der, ref pos, size);
            var s = r == null ? null : ReadInteger(der, ref pos, size);
            if (s == null || pos != der.Length) return null;
            var sig = new byte[size * 2];
            Buffer.BlockCopy(r, 0, sig, 0, size);
            Buffer.BlockCopy(s, 0, sig, size, size);
            return sig;
        }
        /// <summary>
        /// Reads a short-form length, or the single long form 0x81 followed by a byte of at least
        /// 0x80. It returns -1 otherwise, so lengths above 255 are refused.
        /// </summary>
        private static int ReadLength(byte[] der, ref int pos)
        {
            if (pos >= der.Length) return -1;
            int first = der[pos++];
            if (first < 0x80) return first;
            if (first != 0x81 || pos >= der.Length || der[pos] < 0x80) return -1;
            return der[pos++];
        }
        /// <summary>
        /// Reads one INTEGER and returns it as size bytes, big-endian, right-aligned. Example: 31
        /// bytes of value are copied in at offset 1 of a 32-byte buffer.
        /// </summary>
        private static byte[] ReadInteger(byte[] der, ref int pos, int size)
        {
            if (pos >= der.Length || der[pos++] != 0x02) return null;
            int len = ReadLength(der, ref pos), start = pos;
            // A set high bit on the first byte would make the INTEGER negative, so it is refused.
            if (len < 1 || pos + len > der.Length || (der[pos] & 0x80) != 0) return null;
            pos += len;
            // Leading zero bytes are stripped. A 33-byte r that starts with 0x00 fits into 32
            // bytes, but one byte is always kept.
            while (len > 1 && der[start] == 0) { start++; len--; }
            if (len > size) return null;
            var output = new byte[size];
            Buffer.BlockCopy(der, start, output, size - len, len);
            return output;
        }
    }

    /// <summary>
    /// Release metadata read from JSON; Size stays 0 when the "size" value is absent or cannot be
    /// converted.
    /// </summary>
    internal sealed class UpdateRelease
    {
        public string Version, File, Sha256, MinVersion, MinServerVersion, PublishedAt, Notes;
        public long Size;
        public static UpdateRelease Parse(byte[] json)
        {
            // Null JSON is treated as empty bytes; a null result from ParseObject leads to a null
            // release.
            var x = Json.ParseObject(System.Text.Encoding.UTF8.GetString(json ?? new byte[0]));
            if (x == null) return null;
            var r = new UpdateRelease {
                Version = Json.Str(x, "version"), File = Json.Str(x, "file"),
                Sha256 = Json.Str(x, "sha256"), MinVersion = Json.Str(x, "min_version"),
                MinServerVersion = Json.Str(x, "min_server_version"),
                PublishedAt = Json.Str(x, "published_at"), Notes = Json.Str(x, "notes")
            };
            object size;
            if (x.TryGetValue("size", out size) && size != null) {
                try {
                    r.Size = Convert.ToInt64(size);
                } catch (Exception e) when (e is FormatException || e is InvalidCastException
                    || e is OverflowException) {}
            }
            // Rejects the release unless the version parses and the file name is 1 to 120 safe
            // characters ending in ".exe". The hash must be 64 hex characters and the size must be
            // above zero and no larger than UpdateClient.MaxSetupSize.
            if (!System.Version.TryParse(r.Version ?? "", out _)
                || r.File == null || !System.Text.RegularExpressions.Regex.IsMatch(r.File,
                    @"^[A-Za-z0-9._-]{1,120}\.exe$")
                || r.Sha256 == null || !System.Text.RegularExpressions.Regex.IsMatch(r.Sha256,
                    "^[0-9a-fA-F]{64}$")
                || r.Size <= 0 || r.Size > UpdateClient.MaxSetupSize) return null;
            return r;
        }
    }

    internal static class UpdatePolicy
    {
        public static readonly TimeSpan MaxJitter = TimeSpan.FromHours(12);
        public static readonly TimeSpan IdleNeeded = TimeSpan.FromMinutes(2);
        public static readonly TimeSpan ForcedIdleWithPassword = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan RetryAfter = TimeSpan.FromHours(6);
        /// <summary>
        /// Takes the first run of two to four dot-separated numbers, so "v1.4.2-beta" gives 1.4.2.
        /// A lone "5" gives null.
        /// </summary>
        public static Version Parse(string value)
        {
            var m = System.Text.RegularExpressions.Regex.Match(value ?? "", @"\d+(\.\d+){1,3}");
            Version v;
            return m.Success && Version.TryParse(m.Value, out v) ? v : null;
        }
        /// <summary>
        /// False whenever either version cannot be parsed.
        /// </summary>
        public static bool IsNewer(string candidate, string current)
        {
            var c = Parse(candidate);
            var now = Parse(current);
            return c != null && now != null && c > now;
        }
        /// <summary>
        /// A release needing a newer server is skipped. An unparsable server version counts as 0.0,
        /// and an unparsable minimum skips the release too. Example: current 1.2, release 1.5,
        /// MinVersion 1.3 gives Forced; MinVersion 1.0 gives Normal.
        /// </summary>
        public static UpdateKind Evaluate(UpdateRelease release, string current, string serverVersion)
        {
            if (release == null || !IsNewer(release.Version, current)) return UpdateKind.None;
            if (!string.IsNullOrWhiteSpace(release.MinServerVersion)) {
                var need = Parse(release.MinServerVersion);
                var server = Parse(serverVersion) ?? new Version(0, 0);
                if (need == null || server < need) return UpdateKind.None;
            }
            return IsNewer(release.MinVersion, current) ? UpdateKind.Forced : UpdateKind.Normal;
        }
        /// <summary>
        /// Picks a random minute only when the stored one is outside 0 to 59, and returns true only
        /// when it changed settings.
        /// </summary>
        public static bool EnsureMinute(AppSettings settings, Random random)
        {
            if (settings.UpdateMinute >= 0 && settings.UpdateMinute < 60) return false;
            settings.UpdateMinute = random.Next(60);
            return true;
        }
        /// <summary>
        /// Next time at the given minute, strictly after now. Example: now 14:37, minute 20 gives
        /// 14:20, which is not later, so the result is 15:20.
        /// </summary>
        public static DateTime NextCheck(DateTime now, int minute)
        {
            var candidate = new DateTime(now.Year, now.Month, now.Day, now.Hour, minute, 0, now.Kind);
            return candidate > now ? candidate : candidate.AddHours(1);
        }
        /// <summary>
        /// The due time is set only the first time a version is seen, at a random offset of up to
        /// MaxJitter. Calling again for the same version keeps the original time.
        /// </summary>
        public static bool Schedule(AppSettings settings, string version, DateTime nowUtc, Random random)
        {
            if (settings.UpdatePendingVersion == version) return false;
            settings.UpdatePendingVersion = version;
            settings.UpdateDueAt = nowUtc + TimeSpan.FromSeconds(random.NextDouble() * MaxJitter.TotalSeconds);
            return true;
        }
        /// <summary>
        /// A forced release is always due; a normal one must have been scheduled for this version
        /// and its due time reached.
        /// </summary>
        public static bool IsDue(UpdateKind kind, AppSettings settings, string version, DateTime nowUtc)
        {
            return kind == UpdateKind.Forced
                || (kind == UpdateKind.Normal && settings.UpdatePendingVersion == version && nowUtc >= settings.UpdateDueAt);
        }
        /// <summary>
        /// True within RetryAfter of the last attempt at this same version; a different version is
        /// not held back.
        /// </summary>
        public static bool RecentlyTried(AppSettings settings, string version, DateTime nowUtc)
        {
            return settings.UpdateTried == version && nowUtc - settings.UpdateTriedAt < RetryAfter;
        }
        /// <summary>
        /// With a password lock, only forced updates return a wait time; null then makes
        /// IsSafeMoment false.
        /// </summary>
        public static TimeSpan? IdleRequired(UpdateKind kind, bool passwordLocked)
        {
            if (passwordLocked) return kind == UpdateKind.Forced ? ForcedIdleWithPassword : null;
            return IdleNeeded;
        }
        /// <summary>
        /// Needs all four conditions: a required idle time, no printing, no open dialog, and at
        /// least that much idle time.
        /// </summary>
        public static bool IsSafeMoment(bool printing, bool dialogOpen, TimeSpan idle, TimeSpan? required)
        {
            return required.HasValue && !printing && !dialogOpen && idle >= required.Value;
        }
    }
}
