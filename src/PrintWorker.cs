using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorreVel.Kasa;

/// <summary>Polls the server for receipts queued for the saved device and prints them on the
/// selected Windows printer, reporting each job back as printed or failed.</summary>
sealed class PrintWorker : IDisposable
{
    private const int AppInterval = 5_000;
    private const int IdleInterval = 20_000;

    /// <summary>A job the printer could not take is retried on later ticks; after this many
    /// attempts it is reported failed.</summary>
    private const int MaxDeferrals = 3;

    private readonly AppSettings settings;
    private readonly Func<SavedConnection?> connection;
    /// <summary>
    /// Counts how many times each job has been deferred. The counts live only in memory, so they
    /// reset when the app restarts.
    /// </summary>
    private readonly Dictionary<long, int> deferred = new();
    private readonly System.Windows.Forms.Timer timer = new() { Interval = AppInterval };
    private int normalInterval = AppInterval;
    private bool running;
    private bool active;
    private int failures;

    public bool? Found { get; private set; }
    public string? Problem { get; private set; }
    public string? LastError { get; private set; }
    public string? Method { get; private set; }
    public string? Label { get; private set; }
    public bool Enabled { get; private set; } = true;
    public bool PrintingEnabled { get; private set; } = true;
    public bool Busy => running;

    /// <summary>Raised with what changed: "missing", "found", "state" or "offline" for the printer,
    /// "method" for the server's print settings, "failed" or "ok" for printing.</summary>
    public event Action<string>? Changed;

    public PrintWorker(AppSettings settings, Func<SavedConnection?> connection)
    {
        this.settings = settings;
        this.connection = connection;
        // The running flag in TickAsync drops a tick that arrives while an earlier one is still
        // waiting, so ticks never overlap.
        timer.Tick += async (_, _) => await TickAsync();
    }

    public void SetActive(bool on)
    {
        // The call is skipped only when both the requested state and the timer already match;
        // otherwise the timer is brought back into line.
        if (on == active && on == timer.Enabled) return;
        active = on;
        Refresh();
    }

    public void Refresh()
    {
        bool on = active && connection() is not null;
        if (!on) { Found = null; Problem = null; LastError = null; }
        timer.Enabled = on;
        if (on) _ = TickAsync();
    }

    /// <summary>Forgets what was learned from the previous pairing so a new token does not briefly
    /// report the old printer's state.</summary>
    public void Reset()
    {
        Method = Label = null;
        Enabled = PrintingEnabled = true;
        Found = null;
        Problem = null;
        LastError = null;
        deferred.Clear();
    }

    public Dictionary<string, object?> Status()
    {
        return new Dictionary<string, object?>
        {
            ["selected"] = settings.LocalPrinter,
            ["found"] = settings.LocalPrinter is null ? null : Found ?? LocalPrinters.Exists(settings.LocalPrinter),
            ["problem"] = Problem,
            ["lastError"] = LastError,
            ["method"] = Method,
            ["label"] = Label,
            ["enabled"] = Enabled,
        };
    }

    private void SetState(bool? found, string? problem)
    {
        // A problem only means something for a printer that was found, so it is cleared in every
        // other case.
        if (found != true) problem = null;
        if (Found == found && Problem == problem) return;
        // lost is worked out from the old state before it is overwritten. It separates a printer
        // that was already having trouble ("state") from one that has just gone offline.
        bool lost = Found == true && Problem != null;
        Found = found;
        Problem = problem;
        if (found != null) Changed?.Invoke(found != true ? "missing" : problem == null ? "found" : lost ? "state" : "offline");
    }

    /// <summary>Records how the server says this device prints, taken from the last queue
    /// response.</summary>
    private void SetMethod(Dictionary<string, object?> data)
    {
        // If "method" is absent, a printer object means "app"; if that is absent too, the method
        // is "none".
        string? method = data.ContainsKey("method") ? Json.Str(data, "method") : Json.Obj(data, "printer") != null ? "app" : "none";
        string? label = Json.Str(data, "label");
        bool enabled = !data.ContainsKey("enabled") || Json.Bool(data, "enabled");
        bool printing = !data.ContainsKey("printing_enabled") || Json.Bool(data, "printing_enabled");
        // Devices that do not print locally are polled less often, every 20 s instead of 5 s.
        normalInterval = method == "app" ? AppInterval : IdleInterval;
        if (method == Method && label == Label && enabled == Enabled && printing == PrintingEnabled) return;
        Method = method;
        Label = label;
        Enabled = enabled;
        PrintingEnabled = printing;
        if (method != "app") LastError = null; // the server prints now; a stale local error only misleads
        Changed?.Invoke("method");
    }

    private async Task TickAsync()
    {
        if (running) return;
        running = true;
        try
        {
            SavedConnection? conn = connection();
            if (conn is null) return;

            string? name = settings.LocalPrinter;
            bool found = false;
            string? problem = null;
            if (!string.IsNullOrEmpty(name))
            {
                // The spooler is queried off the UI thread: it can answer slowly.
                found = await Task.Run(() => LocalPrinters.Check(name!, out problem));
            }
            SetState(!string.IsNullOrEmpty(name) ? found : null, problem);
            bool ready = found && problem == null;

            // The readiness and the printer name are sent with each poll, so the server knows
            // whether this device can print right now.
            ApiResult result = await ClientApi.PrintJobs(conn.Server, conn.Token, ready, name);
            if (!result.Ok || result.Data is null) { Pace(false); return; }
            SetMethod(result.Data);
            Pace(true);
            if (Method != "app" || !ready || !result.Data.TryGetValue("jobs", out object? value) || value is not object[] jobs) return;

            bool failed = false;
            foreach (var job in jobs.OfType<Dictionary<string, object?>>())
            {
                // The selection can change while a job is printing; do not act on a queue of
                // someone else's printer.
                if (name != settings.LocalPrinter || !timer.Enabled || Method != "app") return;
                long id = Convert.ToInt64(job["id"]);
                // A job that was already printed but has come back, for example because the done
                // report was lost, is acknowledged again without printing it twice.
                if (settings.PrintedJobs.Contains(id)) { await ClientApi.PrintDone(conn.Server, conn.Token, id); continue; }

                // A job with no paper width falls back to 80, which takes the wider 72 mm branch
                // when drawing.
                int width = job.TryGetValue("paper_width", out object? w) && w != null ? Convert.ToInt32(w) : 80;
                object[] lines = job.TryGetValue("lines", out object? lv) && lv is object[] l ? l : Array.Empty<object>();
                (PrintOutcome outcome, string? detail) printed;
                try { printed = await Task.Run(() => ReceiptPrinter.Print(name!, id, width, lines)); }
                catch (PrinterMissingException)
                {
                    // The printer went away between the availability test and the print: the job
                    // is neither printed nor failed, so it stays queued.
                    SetState(false, null);
                    return;
                }
                catch (Exception ex)
                {
                    // The job could not be handed to the spooler: the server is told it failed.
                    Log.Write("Yazdırılamadı #" + id + ": " + ex);
                    LastError = "Çıktı yazdırılamadı. Yazıcının açık ve kağıdının takılı olduğundan emin olun.";
                    await ClientApi.PrintFail(conn.Server, conn.Token, id, "Windows yazıcısı yazdıramadı (" + ex.GetType().Name + ")");
                    failed = true;
                    Changed?.Invoke("failed");
                    continue;
                }
                PrintOutcome outcome = printed.outcome;
                string? detail = printed.detail;

                if (outcome == PrintOutcome.Unavailable)
                {
                    // The printer could not take the job now: it is tried again on a later tick,
                    // and reported failed once the deferrals run out.
                    int tries = deferred.TryGetValue(id, out int d) ? d : 0;
                    Log.Write("Basılmadı #" + id + " → " + name + " (" + detail + "); Windows kuyruğundan silindi, yazıcı hazır olunca yeniden basılacak.");
                    SetState(true, detail);
                    // Returning here stops the rest of this batch too. Later jobs are kept behind
                    // the deferred one until the next tick.
                    if (++tries < MaxDeferrals) { deferred[id] = tries; return; }
                    outcome = PrintOutcome.Failed;
                    detail = "yazıcı " + tries + " denemede kullanılamadı: " + detail;
                }

                if (outcome == PrintOutcome.Failed)
                {
                    deferred.Remove(id);
                    Log.Write("Basılmadı #" + id + " → " + name + " (" + detail + "); iş başarısız bildirildi.");
                    LastError = "Çıktı yazıcıda basılmadı (" + detail + "). Yazıcıyı kontrol edin; ekrandaki yazıcı menüsünden tekrar gönderebilirsiniz.";
                    await ClientApi.PrintFail(conn.Server, conn.Token, id, "Windows yazıcısı basmadı: " + detail);
                    Changed?.Invoke("failed");
                    // One failure ends the batch, so the remaining jobs are not sent to a printer
                    // that just failed.
                    return;
                }

                deferred.Remove(id);
                settings.RememberPrinted(id);
                Log.Write("Yazdırıldı #" + id + " → " + name);
                await ClientApi.PrintDone(conn.Server, conn.Token, id);
            }

            // The error is cleared only after a batch in which nothing threw. Taking this path
            // means every job in the loop was printed.
            if (LastError != null && jobs.Length > 0 && !failed)
            {
                LastError = null;
                Changed?.Invoke("ok");
            }
        }
        catch (Exception ex) { Log.Write("Yazdırma kuyruğu hatası: " + ex); Pace(false); }
        finally { running = false; }
    }

    /// <summary>A success returns to the normal interval; failures back off through PollPace. The
    /// first failure and the recovery are each logged once.</summary>
    private void Pace(bool ok)
    {
        int before = failures;
        failures = ok ? 0 : failures + 1;
        // On success failures goes back to 0, so the interval returns to normalInterval.
        timer.Interval = PollPace.Interval(normalInterval, failures);
        if (failures == 1) Log.Write("Yazdırma kuyruğu yanıt vermedi; sorgu aralığı uzatılıyor.");
        else if (ok && before > 0) Log.Write("Yazdırma kuyruğu yeniden yanıt verdi (" + before + " başarısız denemeden sonra).");
    }

    /// <summary>Lines of a printer test receipt.</summary>
    public static object[] TestLines(string device, string printer)
    {
        Dictionary<string, object?> Row(string left, string right) =>
            new() { ["left"] = left, ["right"] = right ?? "", ["bold"] = false };

        return new object[]
        {
            TextRow("DorreVel", "center", true, 2),
            TextRow("Yazıcı Testi", "center", true, 1),
            new Dictionary<string, object?> { ["rule"] = true },
            Row("Token", device),
            Row("Yazıcı", printer),
            Row("Tarih", DateTime.Now.ToString("dd.MM.yyyy HH:mm")),
            new Dictionary<string, object?> { ["rule"] = true },
            TextRow("Ç Ğ İ Ö Ş Ü"),
            TextRow("ç ğ ı ö ş ü"),
            new Dictionary<string, object?> { ["rule"] = true },
            TextRow("Test Başarılı", "center", true, 2),
        };
    }

    public void Dispose() => timer.Dispose();

    internal static Dictionary<string, object?> TextRow(string text, string align = "left", bool bold = false, int size = 1) =>
        new() { ["text"] = text, ["align"] = align, ["bold"] = bold, ["size"] = size };
}
