/*
 * Checks LinkParser's rules for what a user pastes into the connect box: full screen links, bare
 * tokens with a typed or remembered server, when plain http is allowed, empty or unrecognised
 * input, and pairing links. Each test calls the static parser directly, with no process or network
 * involved.
 */
using Xunit;

namespace DorreVel.Kasa.Tests
{
    /// <summary>The connect box's input rules (job 2).</summary>
    public class LinkParserTests
    {
        /// <summary>
        /// A 17-character token mixing letters, digits and the characters . _ ~ -. It is accepted
        /// inside a link where t=short is refused, so the token rule admits these characters.
        /// </summary>
        private const string Token = "Abc123._~-xyz7890";

        /// <summary>
        /// Folds TryParse's result and its four out values into one tuple so a test can assert on
        /// them together. server and fallback are passed through as given, null by default.
        /// </summary>
        private static (bool ok, string server, string token, string error, bool needServer) Parse(string input, string server = null, string fallback = null)
        {
            bool ok = LinkParser.TryParse(input, server, fallback, out var s, out var t, out var e, out var need);
            return (ok, s, t, e, need);
        }

        [Fact]
        public void ScreenLinkGivesItsAppRootAndToken()
        {
            // The server keeps the path up to the part before screens/ (here /pos/) and drops the
            // page and query. The token is taken from t even when t is not the first query
            // parameter.
            var r = Parse("https://pos.example.com/pos/screens/kasa.php?x=1&t=" + Token);
            Assert.True(r.ok);
            Assert.Equal("https://pos.example.com/pos/", r.server);
            Assert.Equal(Token, r.token);
        }

        [Fact]
        public void LinkWithoutTokenIsRefused()
        {
            var r = Parse("https://pos.example.com/screens/kasa.php?t=short");
            Assert.False(r.ok);
            Assert.Contains("token bulunamadı", r.error);
        }

        [Fact]
        public void BareTokenNeedsAServerUnlessOneIsKnown()
        {
            var alone = Parse(Token);
            Assert.False(alone.ok);
            Assert.True(alone.needServer);

            var typed = Parse(Token, "pos.example.com/index.php", "https://old.example.com/");
            Assert.True(typed.ok);
            Assert.Equal("https://pos.example.com/", typed.server);

            // A server of only whitespace counts as not given, so the fallback is used.
            var remembered = Parse(Token, " ", "https://old.example.com/");
            Assert.Equal("https://old.example.com/", remembered.server);
        }

        [Fact]
        public void PlainHttpOnlyForPrivateHosts()
        {
            Assert.Null(LinkParser.NormalizeServer("http://pos.example.com/", out var error));
            Assert.Contains("https://", error);
            Assert.Equal("http://192.168.1.5:8080/", LinkParser.NormalizeServer("http://192.168.1.5:8080/api/x", out _));
            Assert.Equal("http://172.20.0.1/", LinkParser.NormalizeServer("http://172.20.0.1", out _));
            Assert.Null(LinkParser.NormalizeServer("http://172.32.0.1", out _));

            // A typed server that NormalizeServer refuses leaves TryParse unfinished with
            // needServer set, the same as no server at all.
            var r = Parse(Token, "http://pos.example.com");
            Assert.False(r.ok);
            Assert.True(r.needServer);
        }

        [Fact]
        public void EmptyOrUnknownInputIsRefused()
        {
            Assert.Equal("Token veya ekran bağlantı linkini yapıştırın.", Parse("  ").error);
            Assert.Equal("Token veya ekran bağlantı linki tanınmadı.", Parse("kısa token").error);
        }

        [Fact]
        public void PairingLinkIsHintedInTheConnectBoxAndParsedForPairing()
        {
            // A 48-character ticket.
            string ticket = new string('a', 40) + "0123abcd";
            string link = "http://127.0.0.1:8080/screens/device-pair.php?k=" + ticket;
            var r = Parse(link);
            Assert.False(r.ok);
            Assert.Contains("eşleştirme", r.error);

            Assert.True(LinkParser.TryParsePair(link, out var server, out var k, out var error));
            Assert.Equal(("http://127.0.0.1:8080/", ticket, (string)null), (server, k, error));

            // With its last character dropped the link still returns true but sets error. So a
            // recognised pairing link with a bad ticket is reported through error, while a screen
            // link gives false.
            Assert.True(LinkParser.TryParsePair(link.Substring(0, link.Length - 1), out _, out _, out error));
            Assert.NotNull(error);
            Assert.False(LinkParser.TryParsePair("https://x.example/screens/kasa.php?t=" + Token, out _, out _, out _));
        }
    }
}
