using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace DorreVel.Kasa.Tests
{
    /// <summary>Jobs 8 to 11 through the running program.</summary>
    public class DialogTests
    {
        [Fact]
        public void SettingsDialogChangesOptionsAndKeepsAnAbsentPrinterOut()
        {
            using (var app = new KasaApp())
            {
                app.View("connect");
                app.OpenSettings();
                app.Send("{\"cmd\":\"setOption\",\"key\":\"startFullscreen\",\"value\":true}");
                Assert.Equal(true, app.View("settings")["startFullscreen"]);
                Assert.True(AppSettings.FromJson(File.ReadAllText(Path.Combine(app.DataDir, "settings.json"))).StartFullscreen);

                app.Send("{\"cmd\":\"printerSave\",\"name\":\"PDF\"}");
                app.PrinterReply();
                app.Send("{\"cmd\":\"printerSave\",\"name\":\"Yok\"}");
                var printer = app.PrinterReply();
                Assert.Equal(("PDF", false), (printer["selected"], printer["ok"]));
                Assert.StartsWith("“Yok” bu bilgisayarda bulunamadı.", (string)printer["message"]);
            }
        }

        [Fact]
        public void AboutDialogShowsVersionEngineAndWebsite()
        {
            using (var app = new KasaApp())
            {
                app.View("connect");
                app.OpenDialog("openAbout");
                var state = Json.ParseObject(app.Until("post {\"view\":\"about\"").Substring(5));
                var data = Json.Obj(state, "data");
                Assert.Equal(("1.0.10", AppInfo.Website), (state["version"], data["website"]));
                Assert.Contains("WebView2", (string)data["engine"]);
            }
        }

        [Fact]
        public void ServerPageCallsTheAppThroughTheBridge()
        {
            using (var server = new StandInServer())
            using (var app = new KasaApp())
            {
                app.View("connect");
                app.Connect(server, StandInServer.Cashier);
                app.Send("{\"cmd\":\"app-call\",\"id\":7,\"name\":\"printers.list\",\"args\":{}}");
                var list = Json.ParseObject(app.Until("post {\"bridge\":\"dorrevel\",\"id\":7").Substring(5));
                Assert.Contains("\"name\":\"PDF\"", Json.Stringify(list["result"]));
                app.Send("{\"cmd\":\"app-call\",\"id\":8,\"name\":\"printers.use\",\"args\":{\"name\":\"Yok\"}}");
                Assert.Contains("\"ok\":false", app.Until("post {\"bridge\":\"dorrevel\",\"id\":8"));
                app.Send("{\"cmd\":\"app-call\",\"id\":9,\"name\":\"printers.use\",\"args\":{\"name\":\"PDF\"}}");
                Assert.Contains("\"ok\":true", app.Until("post {\"bridge\":\"dorrevel\",\"id\":9"));
                Assert.Equal("PDF", AppSettings.FromJson(File.ReadAllText(Path.Combine(app.DataDir, "settings.json"))).LocalPrinter);
                app.Send("{\"cmd\":\"app-call\",\"id\":10,\"name\":\"settings.printer\"}");
                app.Until("completed 200 https://app.dorrevel.local/index.html?mode=dialog");
            }
        }

        [Fact]
        public void ServerPopUpsOpenInAChildWindowAndOthersStayOut()
        {
            using (var server = new StandInServer())
            using (var app = new KasaApp())
            {
                app.View("connect");
                app.Connect(server, StandInServer.Cashier);
                // Another origin on this machine, so nothing leaves it.
                string outside = "http://localhost:" + server.Port + "/yardim";
                app.Send("open " + outside);
                app.Send("open " + server.Base + "screens/kasa.php");
                // Only the child window's page, which the shared session cookie lets in.
                app.Until("completed 200 " + server.Base + "screens/kasa.php");
                lock (app.Output) Assert.DoesNotContain(outside, app.Output.ToString());
            }
        }

        private static bool CornerIsWindow()
        {
            using (var shot = new Bitmap(4, 4))
            using (var g = Graphics.FromImage(shot))
            {
                g.CopyFromScreen(0, 0, 0, 0, shot.Size);
                return shot.GetPixel(1, 1).ToArgb() != Color.Black.ToArgb();
            }
        }

        internal static void Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void FullScreenCoversTheScreenAndGivesTheBoundsBack()
        {
            using (var app = new KasaApp())
            {
                app.View("connect");
                Assert.False(CornerIsWindow());
                app.Send("{\"cmd\":\"toggleFullscreen\"}");
                Eventually(CornerIsWindow);
                app.Send("{\"cmd\":\"toggleFullscreen\"}");
                Eventually(() => !CornerIsWindow());
            }
        }
    }
}
