/*
 * Checks the update path piece by piece: parsing of the release manifest, UpdatePolicy's version,
 * scheduling and safe-moment rules, UpdateClient's download and fetch checks against a Responder,
 * and UpdateSignature's DER handling. Release builds a manifest string with each field
 * overridable, so each rejection case changes exactly one field of an otherwise valid manifest.
 * Settings are plain in-memory AppSettings objects. UpdateClient's folders are pointed at new
 * temporary folders before use.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace DorreVel.Kasa.Tests
{
    /// <summary>Job 10. Mono has no ECDSA, so the signature check itself is not run here.</summary>
    public class UpdateTests
    {
        /// <summary>
        /// 64 hex characters, the length of a SHA-256 digest written in hex.
        /// </summary>
        private const string Sha = "ab01ab01ab01ab01ab01ab01ab01ab01ab01ab01ab01ab01ab01ab01ab01ab01";

        private static UpdateRelease Parse(string json) => UpdateRelease.Parse(Encoding.UTF8.GetBytes(json));

        /// <summary>
        /// size is spliced in raw, so a caller can pass a quoted string to test a size that is not
        /// a number.
        /// </summary>
        private static string Release(string version = "1.0.11", string file = "setup.exe", string sha = Sha, string size = "100") =>
            "{\"version\":\"" + version + "\",\"file\":\"" + file + "\",\"sha256\":\"" + sha + "\",\"size\":" + size + ",\"min_version\":\"1.0.9\"}";

        [Fact]
        public void ReleaseManifestRejectsEachBadField()
        {
            var good = Parse(Release());
            Assert.Equal(("1.0.11", "setup.exe", 100L, "1.0.9"), (good.Version, good.File, good.Size, good.MinVersion));
            // Each line below breaks one field: a version that is not a number, a file name with a
            // path, an .msi file, a hash that is too short, a size of 0, a size one byte over 200
            // MiB (209715200), a size given as a string, and a top-level JSON array.
            Assert.Null(Parse(Release(version: "yeni")));
            Assert.Null(Parse(Release(file: "../setup.exe")));
            Assert.Null(Parse(Release(file: "setup.msi")));
            Assert.Null(Parse(Release(sha: "ab01")));
            Assert.Null(Parse(Release(size: "0")));
            Assert.Null(Parse(Release(size: "209715201")));
            Assert.Null(Parse(Release(size: "\"çok\"")));
            Assert.Null(Parse("[]"));
        }

        [Fact]
        public void KindOfUpdateFollowsVersionsAndServer()
        {
            // A leading v and a -beta suffix do not stop the comparison, equal versions are not
            // newer, and a null candidate is not newer.
            Assert.True(UpdatePolicy.IsNewer("v1.0.11-beta", "1.0.10"));
            Assert.False(UpdatePolicy.IsNewer("1.0.10", "1.0.10"));
            Assert.False(UpdatePolicy.IsNewer(null, "1.0.10"));
            var release = Parse(Release());
            // A current version below the release gives Normal, one below min_version 1.0.9 gives
            // Forced, and an equal one gives None. Once MinServerVersion is 3.5, a server at 3.4.1
            // or with an unparseable version gives None, and 3.5.0 meets it.
            Assert.Equal(UpdateKind.Normal, UpdatePolicy.Evaluate(release, "1.0.10", null));
            Assert.Equal(UpdateKind.Forced, UpdatePolicy.Evaluate(release, "1.0.8", null));
            Assert.Equal(UpdateKind.None, UpdatePolicy.Evaluate(release, "1.0.11", null));
            release.MinServerVersion = "3.5";
            Assert.Equal(UpdateKind.None, UpdatePolicy.Evaluate(release, "1.0.10", "3.4.1"));
            Assert.Equal(UpdateKind.None, UpdatePolicy.Evaluate(release, "1.0.10", "bilinmiyor"));
            Assert.Equal(UpdateKind.Normal, UpdatePolicy.Evaluate(release, "1.0.10", "3.5.0"));
        }

        [Fact]
        public void UpdateIsScheduledOnceAndInstalledOnlyAtASafeMoment()
        {
            var now = new DateTime(2026, 12, 1, 10, 45, 0, DateTimeKind.Utc);
            // At 10:45 with minute 30, the next check is 11:30 the same day, and with minute 50 it
            // is 10:50. With minute 45, equal to now, the check moves one hour on rather than
            // running at once.
            Assert.Equal(now.Date.AddHours(11.5), UpdatePolicy.NextCheck(now, 30));
            Assert.Equal(now.Date.AddHours(10).AddMinutes(50), UpdatePolicy.NextCheck(now, 50));
            Assert.Equal(now.AddHours(1), UpdatePolicy.NextCheck(now, 45));

            var settings = new AppSettings();
            // EnsureMinute picks a minute only on the first call, returning true and then false.
            // Schedule sets UpdateDueAt within MaxJitter of now, and a second call for the same
            // version returns false and keeps it.
            Assert.True(UpdatePolicy.EnsureMinute(settings, new Random(1)) && settings.UpdateMinute >= 0);
            Assert.False(UpdatePolicy.EnsureMinute(settings, new Random(1)));
            Assert.True(UpdatePolicy.Schedule(settings, "1.0.11", now, new Random(1)));
            var due = settings.UpdateDueAt;
            Assert.InRange(due, now, now + UpdatePolicy.MaxJitter);
            Assert.False(UpdatePolicy.Schedule(settings, "1.0.11", now.AddHours(1), new Random(2)));
            Assert.Equal(due, settings.UpdateDueAt);
            // A Normal update is due from UpdateDueAt onward, and only for the scheduled version.
            // A Forced one is due at once whatever is scheduled.
            Assert.False(UpdatePolicy.IsDue(UpdateKind.Normal, settings, "1.0.11", due.AddSeconds(-1)));
            Assert.True(UpdatePolicy.IsDue(UpdateKind.Normal, settings, "1.0.11", due));
            Assert.False(UpdatePolicy.IsDue(UpdateKind.Normal, settings, "1.0.12", due));
            Assert.True(UpdatePolicy.IsDue(UpdateKind.Forced, settings, "1.0.12", now));

            settings.UpdateTried = "1.0.11";
            settings.UpdateTriedAt = now;
            // A try of the same version counts as recent at five hours but not at six, and a try
            // of another version is not recent.
            Assert.True(UpdatePolicy.RecentlyTried(settings, "1.0.11", now.AddHours(5)));
            Assert.False(UpdatePolicy.RecentlyTried(settings, "1.0.11", now.AddHours(6)));
            Assert.False(UpdatePolicy.RecentlyTried(settings, "1.0.12", now));

            // With the flag true, Normal needs no idle span (null) and Forced needs 30 minutes;
            // with it false, Forced needs 2 minutes.
            Assert.Null(UpdatePolicy.IdleRequired(UpdateKind.Normal, true));
            Assert.Equal(TimeSpan.FromMinutes(30), UpdatePolicy.IdleRequired(UpdateKind.Forced, true));
            Assert.Equal(TimeSpan.FromMinutes(2), UpdatePolicy.IdleRequired(UpdateKind.Forced, false));
            var idle = TimeSpan.FromMinutes(2);
            // The moment is safe only when both flags are false and the idle time has reached the
            // required span. One second short fails, and a null requirement is never safe.
            Assert.True(UpdatePolicy.IsSafeMoment(false, false, idle, idle));
            Assert.False(UpdatePolicy.IsSafeMoment(true, false, idle, idle));
            Assert.False(UpdatePolicy.IsSafeMoment(false, true, idle, idle));
            Assert.False(UpdatePolicy.IsSafeMoment(false, false, idle.Add(TimeSpan.FromSeconds(-1)), idle));
            Assert.False(UpdatePolicy.IsSafeMoment(false, false, idle, null));
        }

        [Fact]
        public void InstallerIsKeptOnlyWithTheRightSizeAndHash()
        {
            // Downloads go to a new temporary folder, so the emptiness check below sees only this
            // test's files.
            UpdateClient.SetupDir = Repo.TempDir();
            var setup = Encoding.ASCII.GetBytes("MZ kurulum dosyası yerine");
            string sha;
            // BitConverter gives uppercase hex with dashes, which are removed. The manifest is
            // given the lowercase form, which is accepted.
            using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(setup)).Replace("-", "");
            using (var web = new Responder())
            {
                web.Routes["/setup.exe"] = (200, setup);
                string path = UpdateClient.DownloadAsync(Parse(Release(sha: sha.ToLowerInvariant(), size: setup.Length.ToString())), web.Base).Result;
                Assert.Equal(setup, File.ReadAllBytes(path));
                // A size one byte too large, or the Sha constant as hash, makes DownloadAsync
                // return null. Afterwards no file lies directly in SetupDir.
                Assert.Null(UpdateClient.DownloadAsync(Parse(Release(sha: sha, size: (setup.Length + 1).ToString())), web.Base).Result);
                Assert.Null(UpdateClient.DownloadAsync(Parse(Release(size: setup.Length.ToString())), web.Base).Result);
                Assert.Empty(Directory.GetFiles(UpdateClient.SetupDir));
            }
            File.WriteAllText(Path.Combine(UpdateClient.SetupDir, "eski.exe"), "");
            File.WriteAllText(Path.Combine(UpdateClient.SetupDir, "yeni.exe"), "");
            // eski.exe is removed and yeni.exe kept although the name is passed as YENI.exe, so
            // the kept name matches regardless of case.
            UpdateClient.DeleteSetups(Path.Combine(UpdateClient.SetupDir, "YENI.exe"));
            Assert.Equal(new[] { "yeni.exe" }, Directory.GetFiles(UpdateClient.SetupDir).Select(Path.GetFileName));
        }

        [Fact]
        public void ManifestIsRefusedBeforeItsSignatureIsChecked()
        {
            UpdateClient.CacheDir = Repo.TempDir();
            // The ETag is set so the fetch can ask conditionally. It must still be the same after
            // every refused fetch.
            var settings = new AppSettings { UpdateEtag = "\"eski\"" };
            using (var web = new Responder())
            {
                // FetchAsync returns null for a 404, a 304, an empty body, and a body one byte
                // over 64 KiB. It also returns null for a well-formed manifest whose signature
                // cannot be checked here, and nothing is left in CacheDir.
                Assert.Null(UpdateClient.FetchAsync(settings, web.Base).Result);
                web.Routes["/release.json"] = (304, new byte[0]);
                Assert.Null(UpdateClient.FetchAsync(settings, web.Base).Result);
                web.Routes["/release.json"] = (200, new byte[0]);
                Assert.Null(UpdateClient.FetchAsync(settings, web.Base).Result);
                web.Routes["/release.json"] = (200, new byte[64 * 1024 + 1]);
                Assert.Null(UpdateClient.FetchAsync(settings, web.Base).Result);
                web.Routes["/release.json"] = (200, Encoding.UTF8.GetBytes(Release()));
                Assert.Null(UpdateClient.FetchAsync(settings, web.Base).Result);
            }
            Assert.Empty(Directory.GetFiles(UpdateClient.CacheDir));
            Assert.Equal("\"eski\"", settings.UpdateEtag);
        }

        [Fact]
        public void SignatureFormsAreCheckedBeforeTheCurve()
        {
            // r is 32 bytes of 0x81, whose top bit would make it negative, so DER carries it as 33
            // bytes with a leading zero. s is the 31 bytes 1 to 31.
            byte[] r = Enumerable.Repeat((byte)0x81, 32).ToArray(), s = Enumerable.Range(1, 31).Select(i => (byte)i).ToArray();
            // A SEQUENCE (0x30) of length 2+33+2+31 = 68, holding an INTEGER (0x02) of 33 bytes (0
            // then r) and an INTEGER of 31 bytes (s).
            byte[] der = new byte[] { 0x30, 2 + 33 + 2 + 31, 0x02, 33, 0 }.Concat(r).Concat(new byte[] { 0x02, 31 }).Concat(s).ToArray();
            var sig = UpdateSignature.DerToP1363(der, 32);
            // The result is r then s, each at the given size of 32. r loses its leading zero, and
            // s is left-padded with one zero byte.
            Assert.Equal(r.Concat(new byte[] { 0 }).Concat(s), sig);
            // Rejected forms: a trailing byte, a wrong tag in place of INTEGER, a first byte of
            // 0x80 (a negative integer), and a first byte of 0x01 (r too large for 32 bytes).
            Assert.Null(UpdateSignature.DerToP1363(der.Concat(new byte[] { 0 }).ToArray(), 32));
            der[2] = 0x03;
            Assert.Null(UpdateSignature.DerToP1363(der, 32));
            der[2] = 0x02;
            der[4] = 0x80;
            Assert.Null(UpdateSignature.DerToP1363(der, 32));
            der[4] = 0x01;
            Assert.Null(UpdateSignature.DerToP1363(der, 32));

            var data = Encoding.UTF8.GetBytes(Release());
            string signature = Convert.ToBase64String(der);
            // Each of these returns false rather than throwing: a blank signature, text that is
            // not base64, a well-formed DER signature that does not match the data, and a public
            // key cut to 40 characters.
            Assert.False(UpdateSignature.Verify(data, " ", AppInfo.UpdatePublicKey));
            Assert.False(UpdateSignature.Verify(data, "imza değil", AppInfo.UpdatePublicKey));
            Assert.False(UpdateSignature.Verify(data, signature, AppInfo.UpdatePublicKey));
            Assert.False(UpdateSignature.Verify(data, signature, AppInfo.UpdatePublicKey.Substring(0, 40)));
            Assert.False(UpdateSignature.Verify(data, signature, Convert.ToBase64String(new byte[91])));
        }
    }
}
