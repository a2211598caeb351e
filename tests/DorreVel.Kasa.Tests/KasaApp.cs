using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace DorreVel.Kasa.Tests
{
    /// <summary>Paths of the checkout the tests run from.</summary>
    internal static class Repo
    {
        public static readonly string Root = Find(AppDomain.CurrentDomain.BaseDirectory);
        public static string Exe => Path.Combine(Root, "src", "bin", "Debug", "net48", "DorreVel.Kasa.exe");

        private static string Find(string dir) =>
            Directory.Exists(Path.Combine(dir, "stubs")) ? dir : Find(Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)));

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "kasa-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>A child process whose standard output lines are read as they come.</summary>
    internal abstract class Child : IDisposable
    {
        protected Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public readonly StringBuilder Output = new StringBuilder();

        protected void Start(ProcessStartInfo info)
        {
            info.UseShellExecute = false;
            info.RedirectStandardInput = info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = new UTF8Encoding(false);
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                lock (Output) Output.AppendLine(e.Data);
                OnLine(e.Data);
                lines.Add(e.Data);
            };
            process.BeginOutputReadLine();
        }

        protected virtual void OnLine(string line) { }

        protected virtual string Diagnostics => "";

        /// <summary>The next line that contains the text; fails the test after the timeout.</summary>
        public string Until(string text, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (lines.TryTake(out var line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                if (line.Contains(text)) return line;
            string seen;
            lock (Output) seen = Output.ToString();
            Assert.Fail("Not seen in " + seconds + " s: " + text + "\n" + seen + Diagnostics);
            return null;
        }

        public virtual void Dispose()
        {
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            process.WaitForExit(5000);
        }
    }

    /// <summary>The built program under Mono, with its own home folder. Its page is played as the
    /// WebView2 stand-in lets it: each local page that finishes loading says "ready".</summary>
    internal sealed class KasaApp : Child
    {
        public readonly string Home;
        public string DataDir => Path.Combine(Home, ".local", "share", "DorreVel", "Kasa");
        public string Log => File.Exists(Path.Combine(DataDir, "kasa.log")) ? File.ReadAllText(Path.Combine(DataDir, "kasa.log")) : "";

        public KasaApp(string home = null)
        {
            Home = home ?? Repo.TempDir();
            var info = new ProcessStartInfo("mono", "\"" + Repo.Exe + "\"");
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            // The program's update checks go to a closed port of this machine, not out of it.
            info.EnvironmentVariables["http_proxy"] = info.EnvironmentVariables["https_proxy"] = "http://127.0.0.1:" + Repo.FreePort();
            info.EnvironmentVariables["no_proxy"] = "127.0.0.1,localhost";
            Start(info);
        }

        protected override string Diagnostics => "\nkasa.log:\n" + Log;

        protected override void OnLine(string line)
        {
            if (line.StartsWith("completed 200 https://app.dorrevel.local/index.html")) Send("{\"cmd\":\"ready\"}");
        }

        public void Send(string json)
        {
            lock (process) { process.StandardInput.WriteLine(json); process.StandardInput.Flush(); }
        }

        /// <summary>The data of the next state posted with this view.</summary>
        public Dictionary<string, object> View(string view, int seconds = 30)
        {
            var state = Json.ParseObject(Until("post {\"view\":\"" + view + "\"", seconds).Substring(5));
            return Json.Obj(state, "data");
        }

        /// <summary>Opens a tool dialog from the page and waits until its page has loaded.</summary>
        public void OpenDialog(string cmd)
        {
            Send("{\"cmd\":\"" + cmd + "\"}");
            Until("completed 200 https://app.dorrevel.local/index.html?mode=dialog");
        }

        /// <summary>Opens the settings dialog and waits until it shows the printer list, as a user
        /// does before a printer command.</summary>
        public void OpenSettings()
        {
            OpenDialog("openSettings");
            while (Printer()["list"] == null) { }
        }

        /// <summary>The printer part of the next settings state.</summary>
        public Dictionary<string, object> Printer() => Json.Obj(View("settings"), "printer");

        /// <summary>The printer part of the next settings state that answers a printer command.</summary>
        public Dictionary<string, object> PrinterReply()
        {
            Dictionary<string, object> printer;
            do printer = Printer();
            while (printer["message"] == null);
            return printer;
        }

        /// <summary>Verifies a screen link and opens the screen.</summary>
        public void Connect(StandInServer server, string token)
        {
            Send("{\"cmd\":\"verify\",\"input\":\"" + server.Base + "screens/x.php?t=" + token + "\"}");
            View("info");
            Send("{\"cmd\":\"connect\"}");
            Until("completed 200 " + server.Base + "screens/");
        }
    }

    /// <summary>stubs/server/server.py on a free port of this machine.</summary>
    internal sealed class StandInServer : Child
    {
        public const string Cashier = "kasa-token-0001-demo", Kitchen = "mutfak-token-0002-demo", Bar = "bar-token-0003-demo", Waiter = "garson-token-0004-demo";
        private static readonly HttpClient Http = new HttpClient();
        public readonly int Port;
        public string Base => "http://127.0.0.1:" + Port + "/";

        public StandInServer(int port = 0)
        {
            Port = port == 0 ? Repo.FreePort() : port;
            Start(new ProcessStartInfo("python3", "-u \"" + Path.Combine(Repo.Root, "stubs", "server", "server.py") + "\" --port " + Port));
            Until("DorreVel sunucu", 15);
        }

        public Dictionary<string, object> Admin(string what, string json = null)
        {
            var response = json == null ? Http.GetAsync(Base + "admin/" + what).Result
                : Http.PostAsync(Base + "admin/" + what, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return Json.ParseObject(response.Content.ReadAsStringAsync().Result);
        }

        public long Order(string token) =>
            Convert.ToInt64(Admin("order", "{\"token\":\"" + token + "\",\"table\":\"5\",\"items\":[{\"name\":\"Çay\",\"qty\":2,\"price\":15}]}")["id"]);

        /// <summary>A job's status on the server, e.g. "queued" or "printed".</summary>
        public string JobStatus(long id)
        {
            foreach (Dictionary<string, object> job in (object[])Admin("state")["jobs"])
                if (Convert.ToInt64(job["id"]) == id) return Json.Str(job, "status");
            return null;
        }
    }
}
