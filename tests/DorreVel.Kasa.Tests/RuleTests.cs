/*
 * Tests ClientApi against StandInServer and Responder, ConnectionStore and RestartLimit on disk,
 * the running app's restart limit after renderer crashes, and AppInfo's screen names. The network
 * tests block on .Result. The crash test drives KasaApp through its standard input and counts the
 * navigate lines in its output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace DorreVel.Kasa.Tests
{
    public class ClientApiTests
    {
        [Fact]
        public void ServerAnswersBecomeCodesAndMessages()
        {
            using (var server = new StandInServer())
            {
                // An unknown token gives Ok false, code token_invalid and TokenRejected set. A
                // known token with a wrong third argument is not treated as a rejected token, and
                // its message comes through.
                var unknown = ClientApi.Verify(server.Base, "unknown-token-12345").Result;
                Assert.Equal((false, "token_invalid", true), (unknown.Ok, unknown.Code, unknown.TokenRejected));
                var wrong = ClientApi.Verify(server.Base, StandInServer.Kitchen, "0000").Result;
                Assert.Equal((false, "Parola yanlış."), (wrong.TokenRejected, wrong.Message));
                var pair = ClientApi.Pair(server.Base, "scan", new string('a', 48)).Result;
                Assert.StartsWith("Bağlantı geçersiz", pair.Message);
            }
        }

        [Fact]
        public void PrintBoxTestGoesThroughTheServer()
        {
            using (var server = new StandInServer())
            {
                // The bar token's test print goes through the server, which records it in
                // box_tests and names the printer. The cashier token gets Ok false.
                var box = ClientApi.PrintTest(server.Base, StandInServer.Bar).Result;
                Assert.Equal((true, "Print Box Bar"), (box.Ok, Json.Str(box.Data, "printer")));
                Assert.Single((object[])server.Admin("state")["box_tests"]);
                Assert.False(ClientApi.PrintTest(server.Base, StandInServer.Cashier).Result.Ok);
            }
        }

        [Fact]
        public void UnreadableOrOldServersAndNoServerAtAll()
        {
            using (var web = new Responder())
            {
                // A 200 whose body is not JSON gives code server with neither Ok nor Network set.
                // This tells a reachable but wrong server apart from no server at all.
                web.Routes["/api/client.php"] = (200, Encoding.UTF8.GetBytes("<html>giriş</html>"));
                var html = ClientApi.Verify(web.Base, "token").Result;
                Assert.Equal(("server", false, false), (html.Code, html.Ok, html.Network));
                // A JSON 403 with code not_cashier has its message replaced by
                // ClientApi.OldServerMessage. It is still marked as a rejected token, and the
                // status 403 is kept.
                web.Routes["/api/client.php"] = (403, Encoding.UTF8.GetBytes("{\"ok\":false,\"code\":\"not_cashier\",\"message\":\"eski\"}"));
                var old = ClientApi.Verify(web.Base, "token").Result;
                Assert.Equal((ClientApi.OldServerMessage, true, 403), (old.Message, old.TokenRejected, old.Status));
            }
            // A free port with nothing listening gives Network true and code network.
            var none = ClientApi.Verify("http://127.0.0.1:" + Repo.FreePort() + "/", "token").Result;
            Assert.Equal((true, "network"), (none.Network, none.Code));
        }
    }

    public class StoreTests
    {
        [Fact]
        public void ConnectionIsSavedEncryptedAndLoadedBack()
        {
            // Uses the test process's own AppInfo.DataDir. The saved file must not hold the token
            // as plain text.
            ConnectionStore.Save(new SavedConnection { Server = "http://127.0.0.1:1/", Token = "kasa-token-0001-demo", Restaurant = "Lezzet", Screen = "bar" });
            Assert.DoesNotContain("kasa-token", File.ReadAllText(Path.Combine(AppInfo.DataDir, "connection.dat")));
            var back = ConnectionStore.Load();
            Assert.Equal(("http://127.0.0.1:1/", "kasa-token-0001-demo", "Lezzet", "bar"), (back.Server, back.Token, back.Restaurant, back.Screen));
            // A connection saved with an empty token loads back as null, as if nothing had been
            // saved.
            ConnectionStore.Save(new SavedConnection { Server = "http://127.0.0.1:1/", Token = "" });
            Assert.Null(ConnectionStore.Load());
            ConnectionStore.Clear();
        }

        [Fact]
        public void RestartsAreLimitedToThreeInTenMinutes()
        {
            // The limit keeps its state in a file inside a new temporary folder, so runs do not
            // share it.
            var limit = new RestartLimit(Path.Combine(Repo.TempDir(), "restarts.txt"));
            var t = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
            // A take made first at an hour later does not block the takes at 0, 4 and 9 minutes.
            // At 9.99 minutes those three fall within ten minutes and a fourth is refused. At
            // exactly ten minutes the take at 0 no longer counts, and Count reports 3.
            Assert.True(limit.TryTake(t.AddHours(1)));
            Assert.True(limit.TryTake(t) && limit.TryTake(t.AddMinutes(4)) && limit.TryTake(t.AddMinutes(9)));
            Assert.False(limit.TryTake(t.AddMinutes(9.99)));
            Assert.True(limit.TryTake(t.AddMinutes(10)));
            Assert.Equal(3, limit.Count(t.AddMinutes(10)));
        }

        [Fact]
        public void RendererFailuresReloadTheScreenUntilTheLimitStopsThem()
        {
            using (var server = new StandInServer())
            using (var app = new KasaApp())
            {
                string page = server.Base + "screens/kasa.php";
                app.View("connect");
                app.Connect(server, StandInServer.Cashier);
                // Each of the first RestartLimit.Max crashes is followed by a reload of the screen
                // page.
                for (int i = 0; i < RestartLimit.Max; i++)
                {
                    app.Send("crash render");
                    app.Until("completed 200 " + page);
                }
                app.Send("crash render");
                // One more crash goes past the limit, and the log gains the stop message.
                DialogTests.Eventually(() => app.Log.Contains("otomatik yeniden başlatma durduruldu"));
                // A reload would be under way before the page's next call is answered.
                app.Send("{\"cmd\":\"app-call\",\"id\":1,\"name\":\"printers.list\"}");
                app.Until("post {\"bridge\":\"dorrevel\",\"id\":1");
                // One navigate comes from the first connect, plus one for each allowed restart. A
                // reload after the limit would raise the count.
                lock (app.Output) Assert.Equal(1 + RestartLimit.Max, Regex.Matches(app.Output.ToString(), "navigate " + Regex.Escape(page)).Count);
            }
        }

        [Fact]
        public void ScreenNamesAndThePhoneRoleMessage()
        {
            // A null screen gets the generic name. An unknown screen such as courier gets the
            // unsupported text followed by the phone text, and null gets the unsupported text
            // alone.
            Assert.Equal(new[] { "Kasa", "Mutfak", "Bar", "Ekran" }, new[] { "cashier", "kitchen", "bar", null }.Select(AppInfo.ScreenName));
            Assert.Equal("DorreVel · Mutfak", AppInfo.Title("kitchen"));
            Assert.Equal(AppInfo.UnsupportedScreen + AppInfo.PhoneScreen, AppInfo.UnsupportedMessage("courier"));
            Assert.Equal(AppInfo.UnsupportedScreen, AppInfo.UnsupportedMessage(null));
        }
    }
}
