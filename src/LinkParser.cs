/*
 * Turns pasted text into a server base address plus a token, or a pair ticket. Screen links and
 * bare tokens go through TryParse. Device-pair links go through TryParsePair, which reports false
 * only when the input is not a pair link, so a caller can try it first and fall back to TryParse.
 * Both parsers read query values through QueryValue and pass the URL path to NormalizeServer.
 * NormalizeServer cuts the path back to the site root, and it accepts plain http only when
 * IsPrivateHost holds.
 */
using System;
using System.Text.RegularExpressions;

namespace DorreVel.Kasa
{
    internal static class LinkParser
    {
        /// <summary>
        /// Path segments that mark where the app's own pages start. NormalizeServer cuts the path
        /// just before the first one it finds, in this order.
        /// </summary>
        static readonly string[] AppFolders = { "/screens/", "/api/", "/admin/", "/customer/" };
        /// <summary>
        /// The value must be non-null, because Length is read before the pattern test. A token is
        /// 16 to 200 characters, each a letter, digit, '.', '_', '~' or '-'.
        /// </summary>
        public static bool IsToken(string value)
        {
            return value.Length >= 16 && value.Length <= 200
                && Regex.IsMatch(value, @"^[A-Za-z0-9._~-]+$");
        }

        /// <summary>
        /// Returns true only when both server and token are set; otherwise error holds a
        /// user-facing message. needServer is raised only on the bare-token path, when no usable
        /// server address is available.
        /// </summary>
        public static bool TryParse(string input, string serverInput, string fallbackServer,
            out string server, out string token, out string error, out bool needServer)
        {
            server = token = error = null;
            needServer = false;
            input = (input ?? "").Trim();
            if (input.Length == 0)
            {
                error = "Token veya ekran bağlantı linkini yapıştırın.";
                return false;
            }
            if (input.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Uri uri;
                if (!Uri.TryCreate(input, UriKind.Absolute, out uri))
                {
                    error = "Bağlantı linki okunamadı. Linki eksiksiz yapıştırın.";
                    return false;
                }
                // Pair links are rejected here, before any token lookup, so that the message can
                // point the user to the pairing flow instead of saying the token is missing.
                if (uri.AbsolutePath.IndexOf("/screens/device-pair.php",
                    StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    error = "Bu bir cihaz eşleştirme bağlantısı. Aynı kutuya yapıştırıp İlerle'ye basın; 2 haneli kod panelde onaylanır.";
                    return false;
                }
                // The token comes from the "t" query parameter. A parameter present without '='
                // yields "", which fails the same check as an absent one.
                token = QueryValue(uri.Query, "t");
                if (string.IsNullOrEmpty(token) || !IsToken(token))
                {
                    error = "Bu linkte token bulunamadı. Yönetici Paneli › Kasa, Mutfak veya Bar ayarlarındaki Kayıtlı Tokenlar listesinden “Linki Kopyala” ile alın.";
                    return false;
                }
                // GetLeftPart(Path) drops the query and fragment, so NormalizeServer sees only
                // scheme, authority and path.
                server = NormalizeServer(uri.GetLeftPart(UriPartial.Path), out error);
                return server != null;
            }
            if (!IsToken(input))
            {
                error = "Token veya ekran bağlantı linki tanınmadı.";
                return false;
            }
            token = input;
            // An address typed by the user wins over the fallback; whitespace-only input counts as
            // empty.
            var target = string.IsNullOrWhiteSpace(serverInput) ? fallbackServer : serverInput;
            if (string.IsNullOrWhiteSpace(target))
            {
                needServer = true;
                error = "Yalnız token girildi. DorreVel sunucu adresini de yazın veya ekran bağlantı linkinin tamamını yapıştırın.";
                return false;
            }
            server = NormalizeServer(target, out error);
            // An invalid server address also asks for a server, and error keeps NormalizeServer's
            // message.
            if (server == null) needServer = true;
            return server != null;
        }

        public static string NormalizeServer(string value, out string error)
        {
            error = null;
            value = (value ?? "").Trim();
            if (!value.Contains("://")) value = "https://" + value;
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                error = "Sunucu adresi geçersiz. Örnek: https://restoraniniz.com";
                return null;
            }
            // Plain http is refused unless the host is local or in a private range.
            if (uri.Scheme == Uri.UriSchemeHttp && !IsPrivateHost(uri.Host))
            {
                error = "Güvenli bağlantı için sunucu adresi https:// ile başlamalıdır.";
                return null;
            }
            var path = uri.AbsolutePath;
            foreach (var folder in AppFolders)
            {
                var cut = path.IndexOf(folder, StringComparison.OrdinalIgnoreCase);
                if (cut >= 0)
                {
                    // The cut keeps the leading slash: for "/app/admin/x.php", "/admin/" is found
                    // at index 4, so the path becomes "/app/".
                    path = path.Substring(0, cut + 1);
                    break;
                }
            }
            // A path that ends in a page, such as "/app/index.php", is trimmed back to its folder
            // "/app/".
            if (path.EndsWith(".php", StringComparison.OrdinalIgnoreCase))
                path = path.Substring(0, path.LastIndexOf('/') + 1);
            if (!path.EndsWith("/")) path += "/";
            return uri.Scheme + "://" + uri.Authority + path;
        }

        public static bool IsPrivateHost(string host)
        {
            host = host.ToLowerInvariant();
            if (host == "localhost" || host.EndsWith(".local") || host.StartsWith("127.")
                || host.StartsWith("10.") || host.StartsWith("192.168."))
                return true;
            if (host.StartsWith("172."))
            {
                var p = host.Split('.');
                int second;
                return p.Length == 4 && int.TryParse(p[1], out second) && second >= 16 && second <= 31;
            }
            return false;
        }

        /// <summary>
        /// Returns false when the input is not an http(s) link to device-pair.php. Returns true for
        /// any pair link, even a broken one, and then error says why. Even on true, server can be
        /// null when NormalizeServer rejects the address.
        /// </summary>
        public static bool TryParsePair(string input, out string server, out string ticket, out string error)
        {
            server = ticket = error = null;
            input = (input ?? "").Trim();
            if (!input.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return false;
            Uri uri;
            if (!Uri.TryCreate(input, UriKind.Absolute, out uri)) return false;
            if (uri.AbsolutePath.IndexOf("/screens/device-pair.php", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            // The ticket is the "k" parameter and must be exactly 48 lowercase hex characters.
            ticket = QueryValue(uri.Query, "k");
            if (string.IsNullOrEmpty(ticket) || !Regex.IsMatch(ticket, "^[a-f0-9]{48}$"))
            {
                error = "Bağlantı eksik ya da bozuk. Yöneticinizden yeni bağlantı isteyin (Bağlantıyı kopyala veya WhatsApp).";
                return true;
            }
            server = NormalizeServer(uri.GetLeftPart(UriPartial.Path), out error);
            return true;
        }

        /// <summary>
        /// Scheme and authority, lowercased, for comparing origins. Returns null when url is not
        /// absolute.
        /// </summary>
        public static string Origin(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return null;
            return uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the trimmed, unescaped value of the first matching key. It returns "" for a key
        /// without '=', and null when the key is absent. Example: "?a=1&amp;t=x%2Fy" with name "t"
        /// gives "x/y".
        /// </summary>
        static string QueryValue(string query, string name)
        {
            foreach (var pair in (query ?? "").TrimStart('?').Split('&'))
            {
                var sep = pair.IndexOf('=');
                // '+' becomes a space before unescaping, so a literal plus must arrive encoded as
                // %2B.
                var key = Uri.UnescapeDataString((sep < 0 ? pair : pair.Substring(0, sep)).Replace('+', ' '));
                if (key != name) continue;
                if (sep < 0) return "";
                return Uri.UnescapeDataString(pair.Substring(sep + 1).Replace('+', ' ')).Trim();
            }
            return null;
        }
    }
}
