using System.IO;
using Xunit;

namespace DorreVel.Kasa.Tests
{
    /// <summary>Jobs 2 to 5 through the running program and the server stand-in.</summary>
    public class ConnectTests
    {
        [Fact]
        public void ConnectsWithAScreenLinkAndResumesAtTheNextStart()
        {
            using (var server = new StandInServer())
            {
                string home;
                using (var app = new KasaApp())
                {
                    home = app.Home;
                    app.View("connect");
                    app.Send("{\"cmd\":\"verify\",\"input\":\"  \"}");
                    Assert.Equal("Token veya ekran bağlantı linkini yapıştırın.", app.View("connect")["error"]);
                    app.Send("{\"cmd\":\"verify\",\"input\":\"" + server.Base + "screens/kasa.php?t=" + StandInServer.Cashier + "\"}");
                    var info = app.View("info");
                    Assert.Equal(("Lezzet Sofrası", "Kasa 1", true), (info["restaurant"], info["device"], info["isCashier"]));
                    app.Send("{\"cmd\":\"connect\"}");
                    app.Until("completed 200 " + server.Base + "screens/kasa.php");
                    Assert.True(File.Exists(Path.Combine(app.DataDir, "connection.dat")));
                }
                using (var again = new KasaApp(home))
                {
                    Assert.Equal("Lezzet Sofrası", again.View("splash")["restaurant"]);
                    again.Until("completed 200 " + server.Base + "screens/kasa.php");
                }
            }
        }

        [Fact]
        public void ServerRejectionsStayOnTheConnectView()
        {
            using (var server = new StandInServer())
            using (var app = new KasaApp())
            {
                app.View("connect");
                app.Send("{\"cmd\":\"verify\",\"input\":\"" + server.Base + "screens/kasa.php?t=unknown-token-12345\"}");
                Assert.Equal("Bu ekran bağlantısı artık geçerli değil.", app.View("connect")["error"]);
                app.Send("{\"cmd\":\"verify\",\"input\":\"" + StandInServer.Waiter + "\",\"server\":\"" + server.Base + "\"}");
                Assert.Contains("telefon uygulaması", (string)app.View("invalid")["message"]);
            }
        }

        [Fact]
        public void PairsWithAPairingLinkOnceTheCodeIsApproved()
        {
            using (var server = new StandInServer())
            using (var app = new KasaApp())
            {
                app.View("connect");
                string link = (string)server.Admin("pair", "{\"role\":\"cashier\",\"name\":\"Kasa 2\"}")["link"];
                app.Send("{\"cmd\":\"verify\",\"input\":\"" + link + "\"}");
                app.View("pair");
                app.Send("{\"cmd\":\"pair-cancel\"}");
                app.View("connect");

                link = (string)server.Admin("pair", "{\"role\":\"cashier\",\"name\":\"Kasa 2\"}")["link"];
                app.Send("{\"cmd\":\"verify\",\"input\":\"" + link + "\"}");
                var code = (string)app.View("pair")["code"];
                Assert.Matches("^[0-9]{2}$", code);
                server.Admin("approve", "{\"code\":\"" + code + "\"}");
                Assert.Equal("Kasa 2", app.View("info")["device"]);
            }
        }

        [Fact]
        public void ResumesAfterAnOutageAndStopsOnARevokedToken()
        {
            string home;
            int port;
            using (var server = new StandInServer())
            using (var app = new KasaApp())
            {
                home = app.Home;
                port = server.Port;
                app.View("connect");
                app.Connect(server, StandInServer.Cashier);
            }
            using (var app = new KasaApp(home))
            {
                Assert.Equal(5, app.View("offline")["seconds"]);
                Assert.Equal(10, app.View("offline", 15)["seconds"]);
                using (var server = new StandInServer(port))
                {
                    app.Send("{\"cmd\":\"retry\"}");
                    app.Until("completed 200 " + server.Base + "screens/kasa.php");
                    server.Admin("revoke", "{\"token\":\"" + StandInServer.Cashier + "\"}");
                    app.Dispose();
                    using (var again = new KasaApp(home))
                    {
                        Assert.Equal("Bu ekran bağlantısı artık geçerli değil.", again.View("invalid")["message"]);
                        again.Send("{\"cmd\":\"reset\"}");
                        again.View("connect");
                        Assert.False(File.Exists(Path.Combine(again.DataDir, "connection.dat")));
                    }
                }
            }
        }

        [Fact]
        public void ADeniedPageIsVerifiedAgainAndRelaunched()
        {
            using (var app = new KasaApp())
            {
                int port;
                using (var server = new StandInServer())
                {
                    port = server.Port;
                    app.View("connect");
                    app.Connect(server, StandInServer.Cashier);
                }
                // A restarted server has forgotten the session, so the page itself gets a 401.
                using (var server = new StandInServer(port))
                {
                    app.Send("go " + server.Base + "screens/kasa.php");
                    app.Until("completed 401 " + server.Base + "screens/kasa.php");
                    app.Until("completed 200 " + server.Base + "screens/kasa.php");
                }
            }
        }

        [Fact]
        public void PasswordScreenOpensOnlyWithTheRightPassword()
        {
            using (var server = new StandInServer())
            using (var app = new KasaApp())
            {
                app.View("connect");
                app.Send("{\"cmd\":\"verify\",\"input\":\"" + server.Base + "screens/mutfak.php?t=" + StandInServer.Kitchen + "\"}");
                Assert.Equal(true, app.View("info")["passwordRequired"]);
                app.Send("{\"cmd\":\"connect\"}");
                app.View("password");
                app.Send("{\"cmd\":\"password\",\"password\":\"\"}");
                Assert.Equal("Kasa parolasını girin.", app.View("password")["error"]);
                app.Send("{\"cmd\":\"password\",\"password\":\"1111\"}");
                Assert.Equal("Parola yanlış.", app.View("password")["error"]);
                app.Send("{\"cmd\":\"password\",\"password\":\"4321\"}");
                app.Until("completed 200 " + server.Base + "screens/mutfak.php");
            }
        }
    }
}
