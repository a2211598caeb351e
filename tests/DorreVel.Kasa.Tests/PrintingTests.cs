/*
 * Runs PrintWorker against StandInServer and the local CUPS queue named PDF, and checks the pure
 * helpers for printer listing, poll pacing and spooler outcomes. Worker builds a worker with fresh
 * settings. Each test then creates orders through the server's admin API, activates the worker on
 * the thread pool and waits with Eventually until the server shows the expected job state.
 * Completed CUPS jobs are counted before and after, so a real print is shown by the count growing
 * by exactly one. Log lines from the code under test are collected in Logged and appear in the
 * message of any wait that times out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DorreVel.Kasa.Tests
{
    /// <summary>Jobs 6 and 7 on the CUPS printer "PDF" (README), one at a time. The workers poll
    /// from the thread pool (Task.Run): xunit's few test threads may all be waiting on programs.</summary>
    public class PrintingTests
    {
        /// <summary>
        /// Counts the non-empty lines lpstat prints for completed jobs on PDF, so no jobs gives 0.
        /// The count carries over from earlier runs, so tests compare only differences taken within
        /// one test.
        /// </summary>
        private static int CompletedPrints()
        {
            var info = new ProcessStartInfo("lpstat", "-W completed -o PDF") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var lpstat = Process.Start(info))
                return lpstat.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        private static readonly System.Text.StringBuilder Logged = new System.Text.StringBuilder();

        /// <summary>
        /// Routes Log's output into Logged when the class is first used. A failure message
        /// therefore carries every line logged so far by any test of this class.
        /// </summary>
        static PrintingTests() => Log.Sink = line => { lock (Logged) Logged.AppendLine(line); };

        /// <summary>
        /// Rechecks the condition every 200 ms and fails with the collected log once the deadline
        /// has passed with the condition still false. The condition is checked again after each
        /// delay, so one that turns true right at the deadline still passes.
        /// </summary>
        private static async Task Eventually(Func<bool> condition, string what, int seconds = 30)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(200))
                if (DateTime.UtcNow > end) lock (Logged) Assert.Fail("Not reached in " + seconds + " s: " + what + "\n" + Logged);
        }

        /// <summary>
        /// The connection is built once and returned by the lambda each time the worker asks for
        /// it. settings is handed back so the test can read PrintedJobs and the other state the
        /// worker writes.
        /// </summary>
        private static PrintWorker Worker(StandInServer server, string token, string printer, out AppSettings settings)
        {
            settings = new AppSettings { LocalPrinter = printer };
            var connection = new SavedConnection { Server = server.Base, Token = token };
            return new PrintWorker(settings, () => connection);
        }

        /// <summary>
        /// Finds this token's screen record in the server's admin state. First throws if there is
        /// none.
        /// </summary>
        private static Dictionary<string, object> Screen(StandInServer server, string token) =>
            ((object[])server.Admin("state")["screens"]).Cast<Dictionary<string, object>>().First(s => (string)s["token"] == token);

        [Fact]
        public async Task PrintsAQueuedReceiptAndReportsItDone()
        {
            using (var server = new StandInServer())
            using (var worker = Worker(server, StandInServer.Cashier, "PDF", out var settings))
            {
                int before = CompletedPrints();
                long id = server.Order(StandInServer.Cashier);
                await Task.Run(() => worker.SetActive(true));
                await Eventually(() => server.JobStatus(id) == "printed", "print_done");
                // After printing, the worker has recorded exactly this id in PrintedJobs. The
                // server's screen entry shows ready and the printer name the worker reported.
                Assert.Equal(new[] { id }, settings.PrintedJobs);
                Assert.Equal((true, "PDF"), ((bool)Screen(server, StandInServer.Cashier)["ready"], (string)Screen(server, StandInServer.Cashier)["printer"]));
                await Eventually(() => CompletedPrints() == before + 1, "CUPS job completed");

                // A job that comes back after it was printed is only reported again.
                long again = server.Order(StandInServer.Cashier);
                // Marking the new job as printed before the next poll means the worker should only
                // report it done. The CUPS count is checked against before + 1 after a two-second
                // wait to show that nothing new reached the printer.
                settings.PrintedJobs.Add(again);
                // Waits for the running poll to end so that Refresh starts a new poll, which sees
                // the added id.
                await Eventually(() => !worker.Busy, "first poll ended");
                await Task.Run(worker.Refresh);
                await Eventually(() => server.JobStatus(again) == "printed", "print_done again");
                await Task.Delay(2000);
                Assert.Equal(before + 1, CompletedPrints());
            }
        }

        [Fact]
        public async Task NothingIsPrintedForAPrintBoxOrAMissingPrinter()
        {
            using (var server = new StandInServer())
            using (var box = Worker(server, StandInServer.Bar, "PDF", out _))
            using (var missing = Worker(server, StandInServer.Cashier, "Kaldırılmış Yazıcı", out _))
            {
                int before = CompletedPrints();
                // Both orders must stay queued. The bar token's worker reports method box and
                // prints nothing locally, and the cashier worker names a printer that CUPS does
                // not have.
                long boxJob = server.Order(StandInServer.Bar), cashierJob = server.Order(StandInServer.Cashier);
                var changes = new List<string>();
                // The list is locked because the handler may run on another thread than the test.
                missing.Changed += change => { lock (changes) changes.Add(change); };
                await Task.Run(() => box.SetActive(true));
                await Eventually(() => box.Method == "box" && !box.Busy, "Print Box polled");
                await Task.Run(() => missing.SetActive(true));
                // Waits until the cashier screen's ready value is a bool, which shows the worker
                // with the missing printer has reported its state.
                await Eventually(() => Screen(server, StandInServer.Cashier)["ready"] is bool, "missing printer polled");
                Assert.Contains("missing", changes);
                Assert.False((bool)Screen(server, StandInServer.Cashier)["ready"]);
                Assert.Equal(("queued", "queued"), (server.JobStatus(boxJob), server.JobStatus(cashierJob)));
                Assert.Equal(before, CompletedPrints());
            }
        }

        [Fact]
        public void SettingsDialogPrintsTheTestReceipt()
        {
            using (var app = new KasaApp())
            {
                // Waits for the connect view first so the page is loaded before the dialog is
                // opened.
                app.View("connect");
                app.OpenSettings();
                app.Send("{\"cmd\":\"printerTest\",\"name\":\"PDF\"}");
                // PrinterReply skips settings states until one carries a message, which is the
                // answer to printerTest.
                var printer = app.PrinterReply();
                Assert.Equal(("Test fişi “PDF” yazıcısına gönderildi.", true), (printer["message"], printer["ok"]));
            }
        }

        [Fact]
        public void LocalPrintersSeeTheCupsQueue()
        {
            // Single fails unless exactly one queue named PDF is listed. That queue must be the
            // default and not offline.
            var pdf = LocalPrinters.List().Single(p => (string)p["name"] == "PDF");
            Assert.Equal((true, false), ((bool)pdf["isDefault"], (bool)pdf["offline"]));
            // Exists finds PDF from pdf, so names match regardless of case, and it gives false for
            // null.
            Assert.True(LocalPrinters.Exists("pdf"));
            Assert.True(LocalPrinters.Check("PDF", out var problem));
            Assert.Null(problem);
            Assert.False(LocalPrinters.Check("Yok", out _));
            Assert.False(LocalPrinters.Exists(null));
        }

        [Fact]
        public void PollingBacksOffAfterFailures()
        {
            // With a 5000 ms base the wait is 5000, 10000 and 20000 after 0, 1 and 2 failures, and
            // 60000 from three failures on (nine failures also gives 60000). A 30000 base with one
            // failure stays at 30000.
            Assert.Equal(new[] { 5000, 10000, 20000, 60000, 60000 }, new[] { 0, 1, 2, 3, 9 }.Select(f => PollPace.Interval(5000, f)));
            Assert.Equal(30000, PollPace.Interval(30000, 1));
        }

        [Fact]
        public void SpoolerDecidesAJobsOutcome()
        {
            // A false first argument gives Printed whatever else is passed. When it is true, flag
            // 0x80 alone gives Printed. Adding 0x40, or passing 0x400, gives Unavailable with a
            // named problem, and 0x400's name wins over the passed text. With no flags and no
            // problem text, the last number decides: below 20 the result is undecided (null), and
            // 20 or more gives Failed. With 0x10 that threshold moves to 45.
            Assert.Equal(PrintOutcome.Printed, Spooler.Decide(false, 0, "Kağıt yok", 99)?.Outcome);
            Assert.Equal(PrintOutcome.Printed, Spooler.Decide(true, 0x80, null, 0)?.Outcome);
            Assert.Equal((PrintOutcome.Unavailable, "Kağıt yok"), Spooler.Decide(true, 0x80 | 0x40, null, 0));
            Assert.Equal((PrintOutcome.Unavailable, "Müdahale gerekli"), Spooler.Decide(true, 0x400, "Çevrimdışı", 0));
            Assert.Equal((PrintOutcome.Unavailable, "Çevrimdışı"), Spooler.Decide(true, 0, "Çevrimdışı", 0));
            Assert.Null(Spooler.Decide(true, 0, null, 19.9));
            Assert.Equal(PrintOutcome.Failed, Spooler.Decide(true, 0, null, 20)?.Outcome);
            Assert.Null(Spooler.Decide(true, 0x10, null, 44));
            Assert.Equal((PrintOutcome.Failed, "yazıcı 45 sn içinde basmadı"), Spooler.Decide(true, 0x10, null, 45.5));
        }

        [Fact]
        public void SpoolerNamesTheFirstProblem()
        {
            // PrinterProblem picks one name from two flag sets in a fixed precedence. Combining
            // 0x10 and 0x8 with 0x2 yields a different name than 0x2 alone, so a more specific
            // flag outranks 0x2, and no flags give null. JobProblem likewise ranks 0x20 above 0x2,
            // names 0x200, and gives null for 0x1080.
            Assert.Equal("Çevrimdışı", Spooler.PrinterProblem(0, 0x400));
            Assert.Equal("Kağıt yok", Spooler.PrinterProblem(0x10 | 0x8 | 0x2, 0));
            Assert.Equal("Hata", Spooler.PrinterProblem(0x2, 0));
            Assert.Null(Spooler.PrinterProblem(0, 0));
            Assert.Equal("Çevrimdışı", Spooler.JobProblem(0x20 | 0x2));
            Assert.Equal("Hata", Spooler.JobProblem(0x200));
            Assert.Null(Spooler.JobProblem(0x1080));
        }
    }
}
