/*
 * Checks the update server for a signed release manifest and downloads the installer it names.
 * FetchAsync sends a conditional GET using the ETag and Last-Modified kept in AppSettings, checks
 * the detached signature with UpdateSignature, parses the manifest with UpdateRelease.Parse, and
 * caches manifest and signature in CacheDir so that a 304 can reuse them. DownloadAsync takes the
 * resulting release, streams the installer into SetupDir under a size cap, and returns its path
 * only when VerifyFile matches the manifest's size and SHA-256. Network and file errors of the
 * caught kinds are logged and come back as null rather than thrown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace DorreVel.Kasa {
    // Auto-update client: fetch + verify the public release manifest,
    // download + SHA-256-verify the setup installer.
    internal static class UpdateClient {
        /// <summary>
        /// 200 MiB, that is 209,715,200 bytes.
        /// </summary>
        public const long MaxSetupSize = 200L * 1024 * 1024;

        // Cache of the verified manifest, so an HTTP 304 can reuse it.
        public static string CacheDir = AppInfo.DataDir;
        /// <summary>
        /// Built from CacheDir on every access, so assigning CacheDir moves both cache files with
        /// it.
        /// </summary>
        private static string CachedRelease {
            get { return System.IO.Path.Combine(CacheDir, "update-release.json"); }
        }
        private static string CachedSignature {
            get { return System.IO.Path.Combine(CacheDir, "update-release.json.sig"); }
        }
        public static string SetupDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DorreVelKasa");

        /// <summary>
        /// Two shared clients: 30 seconds is enough for the small manifest and signature, while the
        /// installer download gets 10 minutes.
        /// </summary>
        private static readonly HttpClient Http = Create(TimeSpan.FromSeconds(30));
        private static readonly HttpClient Download = Create(TimeSpan.FromMinutes(10));

        private static HttpClient Create(TimeSpan timeout) {
            // Cookies are off and redirects are followed.
            HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = true });
            client.Timeout = timeout;
            client.DefaultRequestHeaders.UserAgent.ParseAdd("DorreVelKasa/" + AppInfo.Version + " (Windows)");
            return client;
        }

        // The manifest and its detached signature. Returns null when the server
        // is unreachable, the signature does not verify, or the manifest cannot
        // be read.
        public static async Task<UpdateRelease> FetchAsync(AppSettings settings, string baseUrl = AppInfo.UpdateBase, string publicKey = AppInfo.UpdatePublicKey) {
            try {
                // Both files must exist before validators are sent, so a 304 always has a cached
                // manifest and signature to fall back on.
                bool cached = System.IO.File.Exists(CachedRelease) && System.IO.File.Exists(CachedSignature);
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, baseUrl + AppInfo.ReleaseFile)) {
                    request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
                    if (cached && !string.IsNullOrEmpty(settings.UpdateEtag))
                        request.Headers.TryAddWithoutValidation("If-None-Match", settings.UpdateEtag);
                    if (cached && !string.IsNullOrEmpty(settings.UpdateLastModified))
                        request.Headers.TryAddWithoutValidation("If-Modified-Since", settings.UpdateLastModified);
                    using (HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(true)) {
                        // A 304 without a cache is not a success status, so it falls through to
                        // the check below and returns null.
                        if (response.StatusCode == HttpStatusCode.NotModified && cached) {
                            byte[] cachedJson = System.IO.File.ReadAllBytes(CachedRelease);
                            // The cached copy is checked against its signature again on every 304,
                            // not trusted because it was checked when written.
                            if (UpdateSignature.Verify(cachedJson, System.IO.File.ReadAllText(CachedSignature, System.Text.Encoding.ASCII), publicKey))
                                return UpdateRelease.Parse(cachedJson);
                            // The cached manifest does not verify: discard it so
                            // the next check fetches it again.
                            Log.Write("Güncelleme: önbellekteki sürüm bilgisi doğrulanamadı; yeniden alınacak.");
                            // Clearing the validators also means the next request is sent
                            // unconditionally and gets a full body.
                            ForgetCache(settings);
                            return null;
                        }
                        if (!response.IsSuccessStatusCode) {
                            Log.Write("Güncelleme bilgisi alınamadı: HTTP " + (int)response.StatusCode);
                            return null;
                        }
                        byte[] json = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(true);
                        // Bodies that are empty or over 64 KiB (65,536 bytes) are rejected before
                        // the signature is fetched.
                        if (json.Length == 0 || json.Length > 64 * 1024) {
                            Log.Write("Güncelleme bilgisi geçersiz.");
                            return null;
                        }
                        string signature = await FetchSignatureAsync(baseUrl).ConfigureAwait(true);
                        if (!UpdateSignature.Verify(json, signature, publicKey)) {
                            Log.Write("Güncelleme bilgisi imzası geçersiz; yok sayıldı.");
                            return null;
                        }
                        UpdateRelease release = UpdateRelease.Parse(json);
                        if (release == null) {
                            Log.Write("Güncelleme bilgisi okunamadı.");
                            return null;
                        }
                        // The cache and validators are written only after the signature verifies
                        // and the manifest parses, so a bad response never replaces a good cache.
                        System.IO.Directory.CreateDirectory(CacheDir);
                        System.IO.File.WriteAllBytes(CachedRelease, json);
                        System.IO.File.WriteAllText(CachedSignature, signature.Trim(), System.Text.Encoding.ASCII);
                        // The ETag's string form keeps its quotes, so it can go back verbatim in
                        // If-None-Match.
                        settings.UpdateEtag = response.Headers.ETag == null ? null : response.Headers.ETag.ToString();
                        // The "r" format gives the RFC 1123 date form that If-Modified-Since
                        // expects.
                        settings.UpdateLastModified = response.Content.Headers.LastModified == null ? null : response.Content.Headers.LastModified.Value.ToString("r");
                        return release;
                    }
                }
            } catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is WebException) {
                Log.Write("Güncelleme bilgisi alınamadı: " + ex.GetType().Name);
                return null;
            }
        }

        private static async Task<string> FetchSignatureAsync(string baseUrl) {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, baseUrl + AppInfo.SignatureFile)) {
                request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
                using (HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(true)) {
                    if (!response.IsSuccessStatusCode) return null;
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                    // Anything longer than 4096 characters is treated as no signature.
                    return text.Length <= 4096 ? text : null;
                }
            }
        }

        // Drops the validators and the cached manifest, so the next FetchAsync
        // downloads the current one.
        public static void ForgetCache(AppSettings settings) {
            // Clearing the validators first means the next request is unconditional even if a file
            // below cannot be deleted.
            settings.UpdateEtag = settings.UpdateLastModified = null;
            string[] cachedFiles = { CachedRelease, CachedSignature };
            foreach (string path in cachedFiles) {
                // Delete errors are ignored so that one locked file does not stop the other from
                // being removed.
                try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
                catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        // Downloads the exact installer named by the manifest, verifies its size
        // and SHA-256, and only then hands back the path. A file that fails is
        // deleted again.
        public static async Task<string> DownloadAsync(UpdateRelease release, string baseUrl = AppInfo.UpdateBase) {
            if (release == null) return null;
            // The file name carries the release version, for example "DorreVel-Kasa-Setup-2.1.exe"
            // for version "2.1".
            string path = System.IO.Path.Combine(SetupDir, "DorreVel-Kasa-Setup-" + release.Version + ".exe");
            try {
                System.IO.Directory.CreateDirectory(SetupDir);
                // Every earlier installer is removed before downloading, including a stale copy at
                // this same path.
                DeleteSetups(null);
                // EscapeDataString keeps the manifest's file name a single path segment under
                // baseUrl: "a b.exe" becomes "a%20b.exe" and a slash becomes "%2F".
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, baseUrl + Uri.EscapeDataString(release.File)))
                using (HttpResponseMessage response = await Download.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(true)) {
                    // A declared Content-Length that differs from the manifest size is refused
                    // before any byte is read, and a missing length falls to the cap in the loop.
                    if (!response.IsSuccessStatusCode || (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.Size)) {
                        Log.Write("Güncelleme indirilemedi: HTTP " + (int)response.StatusCode);
                        return null;
                    }
                    using (System.IO.Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(true))
                    using (System.IO.FileStream target = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
                        byte[] buffer = new byte[81920];
                        long total = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(true)) > 0) {
                            total += read;
                            // A body without a trustworthy Content-Length stops
                            // here instead of filling the disk.
                            if (total > release.Size) break;
                            await target.WriteAsync(buffer, 0, read).ConfigureAwait(true);
                        }
                    }
                }
                // Runs after the using blocks have closed the file stream, so the file can be
                // reopened for hashing.
                if (VerifyFile(path, release)) return path;
                Log.Write("Güncelleme dosyası doğrulanamadı (boyut / SHA-256); silindi.");
            } catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is WebException) {
                Log.Write("Güncelleme indirilemedi: " + ex.GetType().Name);
            }
            // Reached after a failed verification or a caught exception. The partial or wrong file
            // is removed so it is never handed out.
            try { System.IO.File.Delete(path); }
            catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
            return null;
        }

        public static bool VerifyFile(string path, UpdateRelease release) {
            // The cheap length check comes first, so a file of the wrong size is never hashed.
            if (!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length != release.Size) return false;
            using (System.IO.FileStream stream = System.IO.File.OpenRead(path))
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create()) {
                // BitConverter gives "AB-CD-…"; removing dashes yields uppercase hex, and the
                // case-insensitive compare also accepts a lowercase hash in the manifest.
                string actual = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
                return string.Equals(actual, release.Sha256, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static void DeleteSetups(string keep) {
            if (!System.IO.Directory.Exists(SetupDir)) return;
            // GetFiles returns paths joined with SetupDir, so keep only matches when given in that
            // same form; null deletes every installer.
            foreach (string file in System.IO.Directory.GetFiles(SetupDir, "*.exe"))
                if (keep == null || !string.Equals(file, keep, StringComparison.OrdinalIgnoreCase)) {
                    try { System.IO.File.Delete(file); }
                    catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
                }
        }
    }
}
