/*
 * Starts the real program in a fresh home and checks three things: the connect view arrives
 * without an error, exactly one index.html is unpacked under runtime, and the log holds no stack
 * trace.
 */
using System.IO;
using Xunit;

namespace DorreVel.Kasa.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsAndShowsTheConnectViewOnceThePageIsReady()
        {
            using (var app = new KasaApp())
            {
                app.Until("completed 200 https://app.dorrevel.local/index.html");
                var data = app.View("connect");
                Assert.Null(data["error"]);
                Assert.Single(Directory.GetFiles(Path.Combine(app.DataDir, "runtime"), "index.html", SearchOption.AllDirectories));
                Assert.DoesNotContain("   at ", app.Log);
            }
        }
    }
}
