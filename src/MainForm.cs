/*
 * Hosts a WebView2 that shows a local UI page for the startup, pairing, password, offline and
 * error views, then opens the server's screen page by posting the stored token to the launch URL.
 * OnShown creates the browser and loads the local page; that page's first "ready" message runs
 * StartupAsync, which verifies the saved connection through ResumeAsync. ApplyProfile fixes the
 * server origin and builds a pending connection, Launch posts it, and OnNavigationCompleted calls
 * OnScreenOpened, which persists the connection and starts health checks and printing. The fields
 * saved, pending, profile, serverOrigin, inKasa and currentState are shared by all of these paths,
 * and every method runs on the UI thread, using WinForms timers and BeginInvoke. Alongside that
 * flow the form tracks local printer status, groups order notifications into tray balloons,
 * schedules and installs updates at idle moments, and manages fullscreen, hot keys and the system
 * menu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DorreVel.Kasa
{
    /// <summary>
    /// Single main window of the app; its state fields are read and written only from the UI
    /// thread, so plain bools act as the guards against overlapping work.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Fallback text for the invalid view, used by ShowInvalid whenever the server sends a null
        /// or whitespace message.
        /// </summary>
        private const string DefaultInvalidMessage =
            "Bu ekran bağlantısı artık geçerli değil. Token silinmiş, yenilenmiş veya erişimi kaldırılmış olabilir.";

        // Sistem menüsüne eklenen komutlar.
        private const int CmdSettings = 0x1010;
        /// <summary>
        /// Command ids keep their low four bits at zero because WndProc masks WM_SYSCOMMAND's
        /// wParam with 0xFFF0 before comparing; an id such as 0x1011 would never match after
        /// masking.
        /// </summary>
        private const int CmdAbout = 0x1020;
        private const int CmdFullscreen = 0x1030;

        /// <summary>
        /// Each row is command id, modifier and virtual key; SetShortcuts registers the row with
        /// the command id as the hot key id, so WM_HOTKEY's wParam can go straight to RunCommand.
        /// </summary>
        private static readonly int[][] Shortcuts =
        {
            new[] { CmdFullscreen, Native.MOD_NONE, Native.VK_F11 },
            new[] { CmdAbout, Native.MOD_NONE, Native.VK_F1 },
            new[] { CmdSettings, Native.MOD_CONTROL, Native.VK_OEM_COMMA },
        };

        // Sayfanın üzerinde bildirim/onay penceresi açık mı?
        private const string PageDialogScript =
            "!!document.querySelector('dialog[open],[aria-modal=\"true\"]:not([hidden])')";

        // Sunucu sayfasıyla uygulama arasındaki köprü. "cmd" alanı bekleyen
        // çağrıyı, "event" alanı ise bilgilendirme dinleyicilerinin yolunu belirler.
        private const string BridgeScript =
            "(function(){try{if(window.top!==window||!window.chrome||!chrome.webview)return;" +
            "var seq=0,wait={};chrome.webview.addEventListener('message',function(e){var d=e.data;" +
            "if(!d||typeof d!=='object')return;" +
            "if(d.bridge==='dorrevel'&&wait[d.id]){var w=wait[d.id];delete wait[d.id];clearTimeout(w.t);w.ok(d.result===undefined?null:d.result);}" +
            "else if(d.bridge==='dorrevel-event'){document.dispatchEvent(new CustomEvent('dorrevel:app-event',{detail:d.detail||{}}));}});" +
            "Object.defineProperty(window,'DorreVelApp',{value:Object.freeze({platform:'" + AppInfo.Platform + "',version:'" + AppInfo.Version + "'," +
            "call:function(name,args){return new Promise(function(ok,fail){var id=++seq;wait[id]={ok:ok,t:setTimeout(function(){delete wait[id];fail(new Error('timeout'));},10000)};" +
            "chrome.webview.postMessage({cmd:'app-call',id:id,name:String(name),args:args||{}});});}})});" +
            "document.addEventListener('dorrevel:operation-event',function(e){try{chrome.webview.postMessage({cmd:'operation-event',detail:e.detail||{}});}catch(_){}});" +
            "}catch(_){}})();";

        // ---- Web alanı ----
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        // ---- Üst menü çubuğu ----
        private readonly TopBar bar = new TopBar();
        /// <summary>
        /// Null until EnsureCoreWebView2Async in OnShown completes; ShowView, Launch and
        /// ShowInvalid dereference it directly, so they must not run before that point, while Post
        /// and some checks use the null-conditional form.
        /// </summary>
        private CoreWebView2 Core { get { return web.CoreWebView2; } }
        // ---- Bildirim alanı ----
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Kept as a field so SetFullscreen can update its check mark whenever the mode changes.
        /// </summary>
        private readonly ToolStripMenuItem trayFullscreen = new ToolStripMenuItem("Tam Ekran (F11)");
        // ---- Çalışma durumu ----
        private readonly Timer retryTimer = new Timer();
        /// <summary>
        /// Five-minute re-verification of the token, started only once a server page is open and
        /// stopped by ShowView for every view except "connecting".
        /// </summary>
        private readonly Timer healthTimer = new Timer { Interval = 300000 };
        /// <summary>
        /// Debounce for order balloons: each operation event restarts the 1.5 s countdown, so a
        /// burst of events ends in one balloon.
        /// </summary>
        private readonly Timer notifyTimer = new Timer { Interval = 1500 };
        /// <summary>
        /// Interval is set by ScheduleUpdateCheck to the time left until the next daily check.
        /// </summary>
        private readonly Timer updateTimer = new Timer();
        /// <summary>
        /// Polls every 30 s for an idle moment to run an installer that is already downloaded.
        /// </summary>
        private readonly Timer safeTimer = new Timer { Interval = 30000 };
        /// <summary>
        /// Runs once, a minute after StartupAsync starts it, because its tick stops the timer
        /// before doing the deletion.
        /// </summary>
        private readonly Timer cleanupTimer = new Timer { Interval = 60000 };
        /// <summary>
        /// Passed to UpdatePolicy to pick the daily check minute and the install schedule.
        /// </summary>
        private readonly Random random = new Random();
        private readonly AppSettings settings = AppSettings.Load();
        /// <summary>
        /// saved is what ConnectionStore holds; most display and test code reads saved ?? pending,
        /// while UpdateTitle and ScreenType prefer pending.
        /// </summary>
        private SavedConnection saved;       // Applied and rememberable connection.
        private SavedConnection pending;     // Token accepted by the server, yet to be rendered.
        /// <summary>
        /// Data of the last successful verify; PasswordRequired, ServerVersion, InfoData and the
        /// print method fallback all read it, and it is null after a reset.
        /// </summary>
        private Dictionary<string, object> profile;
        /// <summary>
        /// Last state pushed to the local page; it is posted again when that page reports "ready"
        /// after a reload.
        /// </summary>
        private Dictionary<string, object> currentState;
        /// <summary>
        /// Set only when home, launch and base_url share one origin; IsServer compares against it,
        /// so while it is null no URL counts as the server.
        /// </summary>
        private string serverOrigin;
        private string homeUrl;
        private string launchUrl;
        /// <summary>
        /// Last server navigation other than API calls; ResumeAsync returns here after an outage
        /// instead of relaunching.
        /// </summary>
        private string lastServerUrl;
        /// <summary>
        /// Channels of order events waiting for the debounced balloon, each stored as either
        /// "package" or "table".
        /// </summary>
        private readonly List<string> pendingEvents = new List<string>();
        /// <summary>
        /// True once the main window's local page has sent "ready"; every navigation start clears
        /// it, so ShowView then reloads the page instead of posting into a page that is not
        /// listening.
        /// </summary>
        private bool localReady;
        private bool started;
        /// <summary>
        /// True from Launch's POST until its navigation completes, so OnNavigationCompleted reads
        /// that one response's status as the launch result.
        /// </summary>
        private bool awaitingLaunch;
        /// <summary>
        /// Set when a screen has opened; after an outage ResumeAsync then navigates back to
        /// lastServerUrl rather than posting the token again.
        /// </summary>
        private bool hadKasaSession;
        /// <summary>
        /// True while a server page is loaded; it gates health checks, printer events to the page,
        /// page dialog checks and the close confirmation.
        /// </summary>
        private bool inKasa;
        /// <summary>
        /// Guard flag used by Exclusive so verify, password and retry actions do not overlap.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set before closes the code starts itself, so OnFormClosing skips the confirmation
        /// prompt.
        /// </summary>
        private bool closeConfirmed;
        /// <summary>
        /// Once the support screen is shown, process failures no longer trigger restarts.
        /// </summary>
        private bool supportShown;
        /// <summary>
        /// One-shot flag: the first verify or screen open runs the update check, and later ones
        /// skip it.
        /// </summary>
        private bool updateChecked;
        /// <summary>
        /// True only while the latest balloon is the update notice; every other balloon clears it,
        /// so a balloon click opens the About dialog only for updates.
        /// </summary>
        private bool updateBalloon;
        private bool updateBusy;
        /// <summary>
        /// Prevents overlapping safeTimer ticks, since each tick awaits a script call.
        /// </summary>
        private bool safeBusy;
        /// <summary>
        /// Version already announced by balloon, so NotifyUpdate shows it once per version.
        /// </summary>
        private string updateNotified;
        /// <summary>
        /// Path of a downloaded installer for the current release, checked again with VerifyFile
        /// before use.
        /// </summary>
        private string readySetup;
        private UpdateRelease availableUpdate;
        private UpdateKind updateKind;
        /// <summary>
        /// Count of message boxes open from this form; InstallWhenSafeAsync treats any nonzero
        /// value as busy.
        /// </summary>
        private int modals;
        /// <summary>
        /// Offline retry delay in seconds; ShowOffline doubles it up to 30 and ApplyProfile resets
        /// it to 5.
        /// </summary>
        private int retryDelay = 5;
        /// <summary>
        /// Times of recent relaunches after a denied page, used to cap RecheckAfterDeniedAsync at
        /// three per two minutes.
        /// </summary>
        private readonly Queue<DateTime> relaunches = new Queue<DateTime>();
        /// <summary>
        /// Generation number for pairing; any new verify or cancel increments it, and a running
        /// PairAsync loop stops once its captured value no longer matches.
        /// </summary>
        private int pairGen;
        /// <summary>
        /// The single tool dialog (settings or about); set back to null when it closes.
        /// </summary>
        private ToolDialog dialog;
        /// <summary>
        /// Cached Windows printer list for the settings dialog; while it is null the "found" flag
        /// stays unknown.
        /// </summary>
        private List<Dictionary<string, object>> printerList;
        /// <summary>
        /// Single-flight flag for printer commands; list reloads from printer events are skipped
        /// while it is set.
        /// </summary>
        private bool printerBusy;
        private bool fullscreen;
        /// <summary>
        /// Window style, state and bounds captured on entering fullscreen and restored on leaving
        /// it.
        /// </summary>
        private FormBorderStyle prevBorder;
        private FormWindowState prevState;
        private Rectangle prevBounds;
        /// <summary>
        /// Last non-minimized state, used to restore from minimized; it starts as maximized.
        /// </summary>
        private FormWindowState lastVisibleState = FormWindowState.Maximized;

        /// <summary>
        /// Sets window geometry from stored settings, builds the browser and bar, creates the print
        /// worker and wires all timer handlers; browser creation itself waits for OnShown.
        /// </summary>
        public MainForm()
        {
            Text = "DorreVel";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Browser.Night;
            StartPosition = FormStartPosition.Manual;
            MinimumSize = new Size(800, 560);

            // Default is a centered box of 80% of the primary working area; for a 1920×1040 area
            // at the origin that gives x 192, y 104, width 1536, height 832.
            var area = Screen.PrimaryScreen.WorkingArea;
            var desired = new Rectangle(
                area.X + area.Width / 10,
                area.Y + area.Height / 10,
                area.Width * 8 / 10,
                area.Height * 8 / 10);
            // A remembered rectangle is used only if it is at least 400×300 and overlaps some
            // screen's working area, so bounds saved on a monitor that is now absent fall back to
            // the default.
            if (settings.Bounds != null)
            {
                var remembered = new Rectangle(settings.Bounds[0], settings.Bounds[1], settings.Bounds[2], settings.Bounds[3]);
                if (remembered.Width >= 400 && remembered.Height >= 300
                    && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(remembered)))
                {
                    desired = remembered;
                }
            }
            Bounds = desired;
            // Bounds are set before maximizing so that restoring from maximized returns to these
            // bounds.
            if (settings.Maximized) WindowState = FormWindowState.Maximized;

            web.DefaultBackgroundColor = Browser.Night;
            Controls.Add(web);
            Controls.Add(bar);
            // Bringing the fill-docked browser to the front of the z-order makes WinForms lay it
            // out last, so it takes only the space the other docked control leaves.
            web.BringToFront();
            bar.Clicked += OnBarClicked;

            // Bildirim alanı simgesi.
            SetupTray();

            // The worker gets a callback rather than the value, so it always sees the current
            // saved connection; it is created before UpdateBar because UpdateBar reads printer.
            printer = new PrintWorker(settings, () => saved);
            printer.Changed += OnPrinterChanged;
            UpdateBar();

            // The timer stops itself before retrying, so a slow retry is not started again by the
            // next tick; Guard keeps exceptions out of the async void lambda.
            retryTimer.Tick += async (s, e) => { retryTimer.Stop(); await Guard(RetryAsync); };
            healthTimer.Tick += async (s, e) => { await Guard(HealthCheckAsync); };
            notifyTimer.Tick += (s, e) => { notifyTimer.Stop(); ShowOrderNotification(); };
            // The next daily check is scheduled before this one runs, so the schedule continues
            // even if the check fails.
            updateTimer.Tick += async (s, e) => { ScheduleUpdateCheck(); await Guard(BackgroundUpdateAsync); };
            safeTimer.Tick += async (s, e) => { await Guard(InstallWhenSafeAsync); };
            cleanupTimer.Tick += (s, e) =>
            {
                cleanupTimer.Stop();
                // Deletion runs on a thread-pool task so file I/O does not block the UI, and its
                // failures are only logged.
                Task.Run(() =>
                {
                    try { UpdateClient.DeleteSetups(readySetup); }
                    catch (Exception ex) { Log.Write("Eski kurulum dosyaları silinemedi: " + ex.GetType().Name); }
                });
            };
            // This event is raised off the UI thread, so BeginInvoke moves the work onto it; a
            // retry happens only when the offline view is showing.
            NetworkChange.NetworkAvailabilityChanged += (s, e) =>
            {
                if (e.IsAvailable && !IsDisposed)
                {
                    BeginInvoke(new Action(async () => { if (CurrentView == "offline") await Guard(RetryAsync); }));
                }
            };
        }

        /// <summary>
        /// Runs an async action and logs any exception; used for timer handlers and fire-and-forget
        /// tasks so a failure cannot escape an async void path.
        /// </summary>
        private static async Task Guard(Func<Task> action)
        {
            try { await action(); }
            catch (Exception ex) { Log.Write("Hata: " + ex); }
        }

        /// <summary>
        /// Creates the browser once the window is shown, wires its events, installs the page bridge
        /// and shows the splash view, which loads the local page whose "ready" message starts
        /// StartupAsync.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                await web.EnsureCoreWebView2Async(await Browser.CreateEnvironmentAsync());
            }
            catch (WebView2RuntimeNotFoundException)
            {
                MessageBox.Show(this,
                    "DorreVel için Microsoft Edge WebView2 bileşeni gerekli.\n\nTamam'a bastığınızda indirme sayfası açılacak. Kurulumdan sonra uygulamayı yeniden başlatın.",
                    "DorreVel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Browser.OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                closeConfirmed = true;
                Close();
                return;
            }
            catch (Exception ex)
            {
                Log.Write("WebView2 başlatılamadı: " + ex);
                MessageBox.Show(this,
                    "Uygulama başlatılamadı. Bilgisayarı yeniden başlatıp tekrar deneyin; sorun sürerse uygulamayı yeniden kurun.",
                    "DorreVel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                closeConfirmed = true;
                Close();
                return;
            }

            Browser.Configure(Core);
            // The browser's own error page is turned off; OnNavigationCompleted shows the local
            // offline or error view instead.
            Core.Settings.IsBuiltInErrorPageEnabled = false;
            Core.NavigationStarting += OnNavigationStarting;
            Core.NavigationCompleted += OnNavigationCompleted;
            Core.NewWindowRequested += OnNewWindowRequested;
            Core.WebMessageReceived += OnWebMessage;
            Core.ProcessFailed += OnProcessFailed;
            // Only geolocation from the server origin is allowed; every other request is left in
            // its default state.
            Core.PermissionRequested += (s, a) =>
            {
                // Yalnızca kendi sunucusuna konum izni.
                if (a.PermissionKind == CoreWebView2PermissionKind.Geolocation && IsServer(a.Uri))
                    a.State = CoreWebView2PermissionState.Allow;
            };
            // The script runs in every new document but returns early outside the top frame; it
            // exposes a frozen global object whose call() posts an "app-call" with a numbered id
            // and rejects after 10 s without a reply, and it forwards operation events from the
            // page as "operation-event" messages.
            await Core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript);

            // Cookies are cleared at every start, so a server session exists only after Launch
            // posts the token.
            Core.CookieManager.DeleteAllCookies();
            if (settings.StartFullscreen) SetFullscreen(true, false);
            // localReady is still false here, so ShowView navigates to the local index page and
            // posts the state when it reports ready.
            ShowView("splash", new Dictionary<string, object> { ["message"] = "Başlatılıyor…" });
        }

        /// <summary>
        /// Runs once, from the local page's first "ready": loads the stored connection, arms the
        /// update and cleanup timers, then verifies the connection or asks for a new one.
        /// </summary>
        private async Task StartupAsync()
        {
            saved = ConnectionStore.Load();
            UpdateTitle();
            UpdateBar();
            ScheduleUpdateCheck();
            cleanupTimer.Start();
            if (saved == null)
            {
                ShowView("connect", ConnectData(null));
                return;
            }
            ShowView("splash", new Dictionary<string, object>
            {
                ["message"] = AppInfo.ScreenName(saved.Screen) + " bağlantısı doğrulanıyor…",
                ["restaurant"] = saved.Restaurant,
            });
            await ResumeAsync(saved, false);
        }

        /// <summary>
        /// Verifies the token: a network failure shows the offline view with backoff, a rejection
        /// shows the invalid or error view, and success applies the profile. After an outage with
        /// an open screen it simply navigates back; on the first pass it may install an update and
        /// stop there, otherwise it asks for the password or launches.
        /// </summary>
        private async Task ResumeAsync(SavedConnection conn, bool afterOutage)
        {
            var result = await ClientApi.Verify(conn.Server, conn.Token);
            if (result.Network)
            {
                ShowOffline();
                return;
            }
            if (!result.Ok)
            {
                HandleRejection(result);
                return;
            }
            if (!ApplyProfile(result.Data, conn.Token)) return;
            // Only resumes in place if a screen was opened before the outage; otherwise the token
            // is posted again through Launch.
            if (afterOutage && hadKasaSession)
            {
                Core.Navigate(lastServerUrl ?? homeUrl);
                return;
            }
            if (!updateChecked)
            {
                updateChecked = true;
                // StartupUpdateAsync returns true only when an installer was started, and then the
                // screen is not launched.
                if (await StartupUpdateAsync()) return;
            }
            if (PasswordRequired) ShowView("password", InfoData(null));
            else Launch(null);
        }

        /// <summary>
        /// Checks the verify data and stores it: the screen type must be supported and home, launch
        /// and base_url must share one origin. On success it sets the URLs and origin and builds
        /// pending; on failure it shows a view and returns false, leaving earlier state untouched.
        /// </summary>
        private bool ApplyProfile(Dictionary<string, object> data, string token)
        {
            // Ekran türü: önce ekran, sonra cihaz kaydına bakılır.
            string type = Json.Str(Json.Obj(data, "screen"), "type") ?? Json.Str(Json.Obj(data, "device"), "type") ?? "cashier";
            if (!AppInfo.IsScreen(type))
            {
                ShowInvalid(AppInfo.UnsupportedMessage(type));
                return false;
            }
            var server = Json.Obj(data, "server");
            var urls = Json.Obj(data, "urls");
            string baseUrl = Json.Str(server, "base_url");
            string home = Json.Str(urls, "home");
            string launch = Json.Str(urls, "launch");
            string origin = LinkParser.Origin(home);
            // Example: if launch is on a different host than home, the origins differ and the
            // error view is shown without touching serverOrigin.
            bool consistent = !string.IsNullOrEmpty(baseUrl)
                && origin != null
                && LinkParser.Origin(launch) == origin
                && LinkParser.Origin(baseUrl) == origin;
            if (!consistent)
            {
                ShowView("error", new Dictionary<string, object>
                {
                    ["title"] = "Sunucu yapılandırması eksik",
                    ["message"] = "Sunucu adresi ayarı tutarsız. Lütfen DorreVel yöneticinize başvurun.",
                    ["canRetry"] = true,
                });
                return false;
            }
            profile = data;
            // A successful verify resets the backoff, so the next outage starts again at 5
            // seconds.
            retryDelay = 5;
            homeUrl = home;
            launchUrl = launch;
            serverOrigin = origin;
            var restaurant = Json.Obj(data, "restaurant");
            var device = Json.Obj(data, "device");
            pending = new SavedConnection
            {
                Server = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/",
                Token = token,
                Restaurant = Json.Str(restaurant, "name"),
                Device = Json.Str(device, "name"),
                Host = Json.Str(server, "host"),
                Screen = type,
            };
            // Persists right away only when the token is the same and some detail changed; a new
            // token is persisted later in OnScreenOpened.
            if (saved != null && saved.Token == token
                && (saved.Server != pending.Server || saved.Restaurant != pending.Restaurant
                    || saved.Device != pending.Device || saved.Host != pending.Host
                    || saved.Screen != pending.Screen))
            {
                // Aynı token altında sunucu adı/adresi veya ekran türü değişmiş olabilir.
                saved = pending;
                ConnectionStore.Save(saved);
            }
            UpdateTitle();
            UpdateBar();
            return true;
        }

        // ---------------- Arayüz kabuğu (WebView2 mesajları) ----------------

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages from the local page are UI commands for the main window (null dialog); from
            // the server origin only "operation-event" and "app-call" are handled; messages from
            // any other origin are ignored.
            var msg = Json.ParseObject(e.WebMessageAsJson);
            if (msg == null) return;
            if (Browser.IsLocal(e.Source))
            {
                HandleUiMessage(msg, null);
            }
            else if (IsServer(e.Source))
            {
                string kind = Json.Str(msg, "cmd");
                if (kind == "operation-event") OnOperationEvent(Json.Obj(msg, "detail"));
                else if (kind == "app-call" && msg.TryGetValue("id", out var callId))
                    _ = AppCallAsync(callId, Json.Str(msg, "name"), Json.Obj(msg, "args"));
            }
        }

        /// <summary>
        /// Runs a bridge call and always replies with the same id, so the page's promise resolves;
        /// unknown names or failures reply with a null result. The reply is sent only if a server
        /// page is still loaded.
        /// </summary>
        private async Task AppCallAsync(object id, string name, Dictionary<string, object> args)
        {
            object result = null;
            try
            {
                switch (name)
                {
                    case "printers.list": result = await PrinterListAsync(); break;
                    case "printers.use":
                    {
                        string choice = Json.Str(args, "name");
                        // Existence is checked on a thread-pool task; an empty name skips the
                        // check and clears the selection.
                        if (!string.IsNullOrEmpty(choice) && !await Task.Run(() => LocalPrinters.Exists(choice)))
                        {
                            result = new Dictionary<string, object> { ["ok"] = false, ["message"] = "Yazıcı bu bilgisayarda bulunamadı." };
                            break;
                        }
                        settings.LocalPrinter = string.IsNullOrEmpty(choice) ? null : choice;
                        settings.Save();
                        Log.Write("Yerel yazıcı: " + (settings.LocalPrinter ?? "(yok)"));
                        printer.Refresh();
                        UpdateBar();
                        result = new Dictionary<string, object> { ["ok"] = true };
                        break;
                    }
                    case "settings.printer":
                        OpenDialog("settings");
                        result = new Dictionary<string, object> { ["ok"] = true };
                        break;
                }
            }
            catch (Exception ex) { Log.Write("Uygulama çağrısı hatası (" + name + "): " + ex); }
            if (Core != null && IsServer(Core.Source))
                Post(new Dictionary<string, object> { ["bridge"] = "dorrevel", ["id"] = id, ["result"] = result });
        }

        /// <summary>
        /// "found" is null when no printer is chosen, otherwise whether the list holds the chosen
        /// name, compared case-insensitively.
        /// </summary>
        private async Task<Dictionary<string, object>> PrinterListAsync()
        {
            string selected = settings.LocalPrinter;
            var list = await Task.Run(() => LocalPrinters.List());
            return new Dictionary<string, object>
            {
                ["printers"] = list,
                ["selected"] = selected,
                ["found"] = selected == null ? (bool?)null : list.Any(p => string.Equals((string)p["name"], selected, StringComparison.OrdinalIgnoreCase)),
            };
        }

        /// <summary>
        /// Reacts to a print worker change: refreshes the bar and an open settings dialog, forwards
        /// the event to the server page while a screen is open, and shows a warning balloon for
        /// missing, offline or failed printing.
        /// </summary>
        private void OnPrinterChanged(string change)
        {
            UpdateBar();
            if (SettingsOpen)
            {
                // A method change only needs the state posted again; printer changes reload the
                // list first, unless a printer command is running.
                if (change == "method")
                {
                    dialog.Post(DialogState("settings", null));
                }
                else if (!printerBusy && (change == "found" || change == "missing" || change == "offline" || change == "state"))
                {
                    _ = Guard(async () =>
                    {
                        await LoadPrinterListAsync();
                        if (SettingsOpen && !printerBusy) dialog.Post(DialogState("settings", null));
                    });
                }
            }
            if (inKasa && IsServer(Core?.Source))
            {
                Post(new Dictionary<string, object>
                {
                    ["bridge"] = "dorrevel-event",
                    ["detail"] = new Dictionary<string, object> { ["type"] = "printer", ["event"] = change, ["status"] = printer.Status() },
                });
            }
            // Missing and offline balloons apply only when printing goes through the app; a failed
            // print shows a balloon for any method.
            if (change == "missing" && printer.Method == "app")
            {
                updateBalloon = false;
                tray.ShowBalloonTip(10000, "Yazıcı bulunamadı",
                    "“" + settings.LocalPrinter + "” bu bilgisayarda bulunamadı. Çıktılar bekletiliyor; yazıcı bağlanınca otomatik yazdırılır.",
                    ToolTipIcon.Warning);
            }
            else if (change == "offline" && printer.Method == "app")
            {
                updateBalloon = false;
                tray.ShowBalloonTip(10000, "Yazıcı yazdıramıyor",
                    "“" + settings.LocalPrinter + "”: " + printer.Problem + ". Çıktılar bekletiliyor; yazıcı hazır olunca otomatik yazdırılır.",
                    ToolTipIcon.Warning);
            }
            else if (change == "failed")
            {
                updateBalloon = false;
                tray.ShowBalloonTip(10000, "Çıktı yazdırılamadı", printer.LastError ?? "Yazıcıyı kontrol edin.", ToolTipIcon.Warning);
            }
        }

        /// <summary>
        /// Dispatches top bar buttons; the "settings" and "printer" ids open the same dialog.
        /// </summary>
        private void OnBarClicked(string id)
        {
            switch (id)
            {
                case "settings":
                case "printer":
                    OpenDialog("settings");
                    break;
                case "about":
                    OpenDialog("about");
                    break;
                case "fullscreen":
                    SetFullscreen(!fullscreen, true);
                    break;
                case "test":
                    _ = Guard(async () =>
                    {
                        // Without a chosen Windows printer the test cannot run locally, so the
                        // settings dialog opens instead, unless printing goes through the server.
                        if (PrintMethod != "box" && string.IsNullOrEmpty(settings.LocalPrinter))
                        {
                            OpenDialog("settings");
                            return;
                        }
                        var (ok, message) = PrintMethod == "box"
                            ? await ServerTestAsync()
                            : await LocalTestAsync(settings.LocalPrinter);
                        updateBalloon = false;
                        tray.ShowBalloonTip(5000, ok ? "Test fişi gönderildi" : "Test yazdırılamadı", message,
                            ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
                    });
                    break;
            }
        }

        /// <summary>
        /// Builds the printer label and color on the bar; with no connection at all, the printer
        /// area is hidden.
        /// </summary>
        private void UpdateBar()
        {
            if (saved == null && pending == null)
            {
                bar.SetPrinter(false, null, TopBar.Idle);
                return;
            }
            string method = PrintMethod;
            string name = settings.LocalPrinter;
            string label;
            Color color;
            switch (method)
            {
                case "app":
                    // Checked in order: no selection, printer.Found equal to false (null, meaning
                    // unknown, counts as fine), a reported problem, then ready.
                    if (string.IsNullOrEmpty(name)) { label = "Yazıcı: seçilmedi"; color = TopBar.Warn; }
                    else if (printer.Found == false) { label = "Yazıcı: " + name + " (bulunamadı)"; color = TopBar.Bad; }
                    else if (printer.Problem != null) { label = "Yazıcı: " + name + " · " + printer.Problem; color = TopBar.Bad; }
                    else { label = "Yazıcı: " + name; color = TopBar.Ok; }
                    break;
                case "box":
                    label = PrintLabel ?? "Print Box";
                    color = TopBar.Ok;
                    break;
                case "none":
                    label = PrintLabel ?? "Yazıcı atanmadı";
                    color = TopBar.Idle;
                    break;
                default:
                    label = string.IsNullOrEmpty(name) ? "Yazıcı" : "Yazıcı: " + name;
                    color = TopBar.Idle;
                    break;
            }
            // If the worker has a method but is disabled, " · kapalı" is appended and the color
            // turns to warning.
            if ((method == "app" || method == "box") && printer.Method != null && !printer.Enabled)
            {
                label = label + " · kapalı";
                color = TopBar.Warn;
            }
            bar.SetPrinter(true, label, color);
        }

        /// <summary>
        /// Checks the printer on a thread-pool task, then prints a test receipt there too; a
        /// missing printer, a reported problem, an exception or an outcome other than Printed each
        /// return false with a message for the balloon or dialog.
        /// </summary>
        private async Task<(bool ok, string message)> LocalTestAsync(string name)
        {
            if (string.IsNullOrEmpty(name)) return (false, "Önce bir Windows yazıcısı seçin.");
            var (exists, problem) = await Task.Run(() => LocalPrinters.Check(name, out string issue) ? (true, issue) : (false, issue));
            if (!exists) return (false, "“" + name + "” bu bilgisayarda bulunamadı.");
            if (problem != null) return (false, "“" + name + "” şu an yazdıramıyor: " + problem + ". Yazıcının açık, bağlı ve kağıdının takılı olduğundan emin olun.");
            string device = (saved ?? pending)?.Device ?? "-";
            PrintOutcome outcome;
            string detail;
            try
            {
                (outcome, detail) = await Task.Run(() => ReceiptPrinter.Print(name, 0, 80, PrintWorker.TestLines(device, name)));
            }
            catch (PrinterMissingException) { return (false, "“" + name + "” bu bilgisayarda bulunamadı."); }
            catch (Exception ex)
            {
                Log.Write("Test fişi yazdırılamadı: " + ex);
                return (false, "Test fişi yazdırılamadı. Yazıcının açık ve kağıdının takılı olduğundan emin olun.");
            }
            if (outcome != PrintOutcome.Printed)
            {
                Log.Write("Test fişi basılmadı → " + name + " (" + detail + "); Windows kuyruğundan silindi.");
                return (false, "Test fişi basılmadı (" + detail + "). Yazıcının açık, bağlı ve kağıdının takılı olduğundan emin olun.");
            }
            Log.Write("Test fişi yazdırıldı → " + name);
            return (true, "Test fişi “" + name + "” yazıcısına gönderildi.");
        }

        // Print Box sınaması sunucu üzerinden yapılır.
        private async Task<(bool ok, string message)> ServerTestAsync()
        {
            // Uses saved ?? pending, so the test also works before the screen has been opened.
            var conn = saved ?? pending;
            if (conn == null) return (false, "Ekran bağlantısı kurulmadı.");
            ApiResult result = await ClientApi.PrintTest(conn.Server, conn.Token);
            if (result.Ok) return (true, "Test fişi " + (Json.Str(result.Data, "printer") ?? "Print Box") + " yazıcısına gönderildi.");
            return (false, result.Network
                ? "Sunucuya ulaşılamadı. İnternet bağlantısını kontrol edin."
                : (result.Message ?? "Test fişi gönderilemedi."));
        }

        /// <summary>
        /// On failure the list becomes empty rather than null, so "found" then reads false instead
        /// of unknown.
        /// </summary>
        private async Task LoadPrinterListAsync()
        {
            try { printerList = await Task.Run(() => LocalPrinters.List()); }
            catch (Exception ex) { Log.Write("Yazıcı listesi okunamadı: " + ex.GetType().Name); printerList = new List<Dictionary<string, object>>(); }
        }

        /// <summary>
        /// Snapshot of printer settings for the dialog; "enabled" counts as true when the worker
        /// has no method.
        /// </summary>
        private Dictionary<string, object> PrinterState(string message = null, bool ok = false)
        {
            string selected = settings.LocalPrinter;
            return new Dictionary<string, object>
            {
                ["connected"] = (saved ?? pending) != null,
                ["method"] = PrintMethod,
                ["label"] = PrintLabel,
                ["enabled"] = printer.Method == null || printer.Enabled,
                ["selected"] = selected,
                ["found"] = selected == null || printerList == null ? (bool?)null : printerList.Any(p => string.Equals((string)p["name"], selected, StringComparison.OrdinalIgnoreCase)),
                ["list"] = printerList,
                ["busy"] = printerBusy,
                ["message"] = message,
                ["ok"] = ok,
            };
        }

        // Yazıcı komutları tek tek işlenir; sonuç pencereye gönderilir.
        private async Task PrinterCommandAsync(string cmd, string name, ToolDialog from)
        {
            // Only one command runs at a time; a second one arriving meanwhile is dropped rather
            // than queued.
            if (printerBusy) return;
            printerBusy = true;
            string message = null;
            bool ok = false;
            try
            {
                // Posted with printerBusy already true, so the dialog shows the busy state while
                // the command runs.
                from.Post(DialogState("settings", null));
                if (cmd == "printerRefresh")
                {
                    await LoadPrinterListAsync();
                }
                else if (cmd == "printerSave")
                {
                    if (!string.IsNullOrEmpty(name) && !await Task.Run(() => LocalPrinters.Exists(name)))
                    {
                        message = "“" + name + "” bu bilgisayarda bulunamadı. Listeyi yenileyip tekrar seçin.";
                    }
                    else
                    {
                        settings.LocalPrinter = string.IsNullOrEmpty(name) ? null : name;
                        settings.Save();
                        Log.Write("Yerel yazıcı: " + (settings.LocalPrinter ?? "(yok)"));
                        printer.Refresh();
                        UpdateBar();
                        ok = true;
                        message = settings.LocalPrinter == null ? "Yazıcı seçimi kaldırıldı." : "Kaydedildi: " + settings.LocalPrinter;
                    }
                }
                else if (cmd == "printerTest")
                {
                    (ok, message) = await LocalTestAsync(name);
                }
            }
            finally { printerBusy = false; }
            // printerBusy is cleared in finally before this post, so the final state shows the
            // dialog as idle again.
            if (!from.IsDisposed) from.Post(DialogState("settings", new Dictionary<string, object> { ["printer"] = PrinterState(message, ok) }));
        }

        /// <summary>
        /// Handles commands from the local UI: from is null for the main window page and a
        /// ToolDialog for dialogs. Any exception ends in the generic error view on the main page.
        /// </summary>
        public async Task HandleUiMessage(Dictionary<string, object> msg, ToolDialog from)
        {
            try
            {
                switch (Json.Str(msg, "cmd"))
                {
                    case "ready":
                        // A dialog's "ready" posts its state, then checks updates for About or
                        // loads printers for Settings, posting again when the list arrives.
                        if (from != null)
                        {
                            from.Post(DialogState(from.View, null));
                            if (from.View == "about") await CheckUpdateAsync(from);
                            else if (from.View == "settings" && !printerBusy)
                            {
                                await LoadPrinterListAsync();
                                if (!from.IsDisposed) from.Post(DialogState("settings", null));
                            }
                            break;
                        }
                        localReady = true;
                        // The first "ready" of the main page starts the connection flow; later
                        // ones come from page reloads and get the last state posted again.
                        if (!started)
                        {
                            started = true;
                            await StartupAsync();
                        }
                        else if (currentState != null)
                        {
                            Post(currentState);
                        }
                        break;
                    case "verify":
                    {
                        string link = Json.Str(msg, "input");
                        string serverField = Json.Str(msg, "server");
                        // A pairing link whose parse still yields a message shows that message;
                        // otherwise a new generation starts polling in the background, without the
                        // busy guard.
                        if (LinkParser.TryParsePair(link, out var pairServer, out var ticket, out var pairMessage))
                        {
                            if (pairMessage != null)
                            {
                                ShowView("connect", ConnectData(pairMessage, link, serverField, false));
                            }
                            else
                            {
                                int gen = ++pairGen;
                                _ = PairAsync(pairServer, ticket, gen);
                            }
                        }
                        else
                        {
                            // Bumping the generation stops any pairing loop still running before
                            // the typed token is checked.
                            ++pairGen;
                            await Exclusive(() => VerifyInputAsync(link, serverField));
                        }
                        break;
                    }
                    case "pair-cancel":
                        ++pairGen;
                        ShowView("connect", ConnectData(null));
                        break;
                    case "back":
                        ShowView("connect", ConnectData(null));
                        break;
                    case "connect":
                        // ConfirmScreen returning false keeps the user on the info view instead of
                        // opening a different screen type.
                        if (pending == null)
                        {
                            ShowView("connect", ConnectData(null));
                        }
                        else if (!ConfirmScreen(pending.Screen))
                        {
                            ShowView("info", InfoData(null));
                        }
                        else if (PasswordRequired)
                        {
                            ShowView("password", InfoData(null));
                        }
                        else
                        {
                            Launch(null);
                        }
                        break;
                    case "password":
                        await Exclusive(() => SubmitPasswordAsync(Json.Str(msg, "password") ?? ""));
                        break;
                    case "retry":
                        await Exclusive(RetryAsync);
                        break;
                    case "reset":
                        // The dialog is closed before the reset so it does not show stale
                        // connection data.
                        from?.Close();
                        await ResetConnectionAsync();
                        break;
                    case "openExternal":
                        Browser.OpenExternal(Json.Str(msg, "url"));
                        break;
                    case "closeDialog":
                        from?.Close();
                        break;
                    case "openSettings":
                        OpenDialog("settings");
                        break;
                    case "openAbout":
                        OpenDialog("about");
                        break;
                    case "setOption":
                        SetOption(Json.Str(msg, "key"), Json.Bool(msg, "value"));
                        // The settings state is posted back so the dialog reflects the stored
                        // value.
                        from?.Post(DialogState("settings", null));
                        break;
                    case "toggleFullscreen":
                        SetFullscreen(!fullscreen, true);
                        break;
                    case "printerRefresh":
                    case "printerSave":
                    case "printerTest":
                        if (from != null)
                            await PrinterCommandAsync(Json.Str(msg, "cmd"), Json.Str(msg, "name"), from);
                        break;
                    case "updateNow":
                        if (availableUpdate != null && from != null)
                        {
                            from.Post(DialogState("about", new Dictionary<string, object>
                            {
                                ["update"] = UpdateInfo(),
                                ["updating"] = true,
                            }));
                            if (!await UpdateNowAsync() && !from.IsDisposed)
                                from.Post(DialogState("about", new Dictionary<string, object>
                                {
                                    ["update"] = UpdateInfo(),
                                    ["updateFailed"] = true,
                                }));
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Write("İşlem hatası: " + ex);
                ShowView("error", new Dictionary<string, object>
                {
                    ["title"] = "İşlem tamamlanamadı",
                    ["message"] = "Beklenmeyen bir sorun oluştu. Lütfen tekrar deneyin.",
                    ["canRetry"] = true,
                });
            }
        }

        /// <summary>
        /// Runs one action at a time on the UI thread; a call made while another is running is
        /// dropped, not queued.
        /// </summary>
        private async Task Exclusive(Func<Task> action)
        {
            if (busy) return;
            busy = true;
            try { await action(); }
            finally { busy = false; }
        }

        // Pushes a UI state. The UI page is loaded once; later states are delivered
        // through the native-to-web message channel.
        private void ShowView(string view, Dictionary<string, object> data)
        {
            // Every view except "connecting" ends the screen state, stopping health checks and
            // printing; only the offline view keeps the retry timer, so a pending retry cannot
            // replace a newer view.
            if (view != "connecting")
            {
                inKasa = false;
                healthTimer.Stop();
                printer.SetActive(false);
            }
            if (view != "offline") retryTimer.Stop();
            currentState = new Dictionary<string, object>
            {
                ["view"] = view,
                ["data"] = data ?? new Dictionary<string, object>(),
                ["version"] = AppInfo.Version,
            };
            // Posts into the loaded local page when it is ready; otherwise it reloads that page,
            // whose "ready" message then re-posts currentState.
            if (localReady && Browser.IsLocal(Core.Source))
            {
                Post(currentState);
            }
            else
            {
                localReady = false;
                Core.Navigate(AppInfo.UiOrigin + "/index.html");
            }
        }

        /// <summary>
        /// Does nothing while the browser is not created yet.
        /// </summary>
        private void Post(object state)
        {
            Core?.PostWebMessageAsJson(Json.Stringify(state));
        }

        /// <summary>
        /// The delay shown now is the current one and the next is doubled up to 30: successive
        /// outages wait 5, 10, 20, 30, 30 seconds until ApplyProfile resets it.
        /// </summary>
        private void ShowOffline()
        {
            int shown = retryDelay;
            retryDelay = Math.Min(retryDelay * 2, 30);
            var conn = saved ?? pending;
            ShowView("offline", new Dictionary<string, object>
            {
                ["seconds"] = shown,
                ["restaurant"] = conn?.Restaurant,
                ["host"] = conn?.Host,
            });
            retryTimer.Interval = shown * 1000;
            retryTimer.Start();
        }

        /// <summary>
        /// Retries with the remembered connection, or the pending one if none is saved, and goes to
        /// the connect view if there is neither.
        /// </summary>
        private async Task RetryAsync()
        {
            retryTimer.Stop();
            var conn = saved ?? pending;
            if (conn == null)
            {
                ShowView("connect", ConnectData(null));
                return;
            }
            await ResumeAsync(conn, true);
        }

        /// <summary>
        /// A rejected token gets the invalid view; any other failure gets a retryable error view.
        /// </summary>
        private void HandleRejection(ApiResult r)
        {
            if (r.TokenRejected)
            {
                ShowInvalid(r.Message);
                return;
            }
            ShowView("error", new Dictionary<string, object>
            {
                ["title"] = ScreenName + " açılamadı",
                ["message"] = r.Message ?? "Beklenmeyen bir sorun oluştu. Lütfen tekrar deneyin.",
                ["canRetry"] = true,
            });
        }

        /// <summary>
        /// Clears the session flags and cookies so no earlier server session carries over, then
        /// shows which connection failed.
        /// </summary>
        private void ShowInvalid(string message)
        {
            hadKasaSession = false;
            awaitingLaunch = false;
            Core.CookieManager.DeleteAllCookies();
            var conn = saved ?? pending;
            ShowView("invalid", new Dictionary<string, object>
            {
                ["message"] = string.IsNullOrWhiteSpace(message) ? DefaultInvalidMessage : message,
                ["restaurant"] = conn?.Restaurant,
                ["device"] = conn?.Device,
                ["host"] = conn?.Host,
            });
        }

        /// <summary>
        /// Removes the stored connection, the printer selection and printed job records, all
        /// in-memory connection state and the browser data, then returns to the connect view; a
        /// failure clearing browser data is only logged.
        /// </summary>
        private async Task ResetConnectionAsync()
        {
            ConnectionStore.Clear();
            saved = pending = null;
            printer.SetActive(false);
            printer.Reset();
            // Yazıcı seçimi ve yazdırılan iş kayıtları da temizlenir.
            settings.LocalPrinter = null;
            settings.PrintedJobs.Clear();
            settings.Save();
            profile = null;
            serverOrigin = homeUrl = launchUrl = lastServerUrl = null;
            hadKasaSession = inKasa = awaitingLaunch = false;
            healthTimer.Stop();
            retryTimer.Stop();
            try { await Core.Profile.ClearBrowsingDataAsync(); }
            catch (Exception ex) { Log.Write("Tarayıcı verileri temizlenemedi: " + ex.GetType().Name); }
            UpdateTitle();
            UpdateBar();
            ShowView("connect", ConnectData(null));
        }

        /// <summary>
        /// lastServer lets the connect view prefill the server used last.
        /// </summary>
        private Dictionary<string, object> ConnectData(string error, string input = null, string server = null, bool needServer = false)
        {
            return new Dictionary<string, object>
            {
                ["error"] = error,
                ["input"] = input ?? "",
                ["server"] = server ?? "",
                ["needServer"] = needServer,
                ["lastServer"] = settings.LastServer,
            };
        }

        /// <summary>
        /// Builds the info and password view data from the profile; operations keeps only the names
        /// of entries that are objects with a non-null name.
        /// </summary>
        private Dictionary<string, object> InfoData(string error)
        {
            var restaurant = Json.Obj(profile, "restaurant");
            var device = Json.Obj(profile, "device");
            var server = Json.Obj(profile, "server");
            string[] operations = profile != null && profile.TryGetValue("operations", out var raw) && raw is object[] items
                ? items.OfType<Dictionary<string, object>>().Select(o => Json.Str(o, "name")).Where(n => n != null).ToArray()
                : new string[0];
            return new Dictionary<string, object>
            {
                ["restaurant"] = Json.Str(restaurant, "name"),
                ["logo"] = Json.Str(restaurant, "logo"),
                ["device"] = Json.Str(device, "name"),
                ["personnel"] = Json.Str(device, "personnel"),
                ["host"] = Json.Str(server, "host"),
                ["screen"] = ScreenName,
                ["isCashier"] = ScreenType == "cashier",
                ["passwordRequired"] = PasswordRequired,
                ["operations"] = operations,
                ["remembered"] = saved != null && pending != null && saved.Token == pending.Token,
                ["error"] = error,
            };
        }

        /// <summary>
        /// Wraps dialog data in the same view/data/version shape as the main page; it reads only
        /// saved, so a connection appears here only after it is remembered. Keys in extra override
        /// the defaults.
        /// </summary>
        private Dictionary<string, object> DialogState(string view, Dictionary<string, object> extra)
        {
            var conn = saved;
            var data = new Dictionary<string, object>
            {
                ["connection"] = conn == null ? null : new Dictionary<string, object>
                {
                    ["restaurant"] = conn.Restaurant,
                    ["device"] = conn.Device,
                    ["host"] = conn.Host,
                    ["screen"] = AppInfo.ScreenName(conn.Screen),
                },
                ["website"] = AppInfo.Website,
            };
            if (view == "settings")
            {
                data["autostart"] = AppSettings.AutoStart;
                data["startFullscreen"] = settings.StartFullscreen;
                data["notifications"] = settings.Notifications;
                data["printer"] = PrinterState();
            }
            else
            {
                string engine = null;
                // Reading the engine version is guarded because the environment may not be
                // available.
                try { engine = Browser.Env?.BrowserVersionString; }
                catch { }
                data["engine"] = engine;
            }
            if (extra != null)
            {
                foreach (var pair in extra) data[pair.Key] = pair.Value;
            }
            return new Dictionary<string, object>
            {
                ["view"] = view,
                ["data"] = data,
                ["version"] = AppInfo.Version,
            };
        }

        /// <summary>
        /// A failed parse returns to the connect view with the reason and inputs kept; otherwise
        /// the token is verified.
        /// </summary>
        private async Task VerifyInputAsync(string input, string serverInput)
        {
            if (!LinkParser.TryParse(input, serverInput, settings.LastServer, out var server, out var token, out var failure, out bool needServer))
            {
                ShowView("connect", ConnectData(failure, input, serverInput, needServer));
                return;
            }
            await FinishTokenAsync(server, token, input, serverInput, needServer);
        }

        /// <summary>
        /// On any failure the connect view keeps the inputs and shows the server field again if it
        /// was needed or typed. On success it remembers the server and shows the info view for
        /// confirmation.
        /// </summary>
        private async Task FinishTokenAsync(string server, string token, string input, string serverInput, bool needServer)
        {
            var result = await ClientApi.Verify(server, token);
            bool keepServer = needServer || !string.IsNullOrWhiteSpace(serverInput);
            if (result.Network || !result.Ok)
            {
                ShowView("connect", ConnectData(result.Message ?? "Bağlantı doğrulanamadı.", input, serverInput, keepServer));
                return;
            }
            if (!ApplyProfile(result.Data, token)) return;
            settings.LastServer = pending.Server;
            settings.Save();
            ShowView("info", InfoData(null));
        }

        /// <summary>
        /// Scans the ticket, then polls its state every 2 s until it connects, closes or a newer
        /// generation starts; the generation is checked after every await so a stale loop ends
        /// without touching the view.
        /// </summary>
        private async Task PairAsync(string server, string ticket, int gen)
        {
            try
            {
                ApiResult scan = await ClientApi.Pair(server, "scan", ticket);
                if (gen != pairGen || IsDisposed) return;
                if (scan.Network || !scan.Ok)
                {
                    ShowView("connect", ConnectData(scan.Message ?? "Bağlantı kurulamadı."));
                    return;
                }
                string screenRole = Json.Str(scan.Data, "role");
                if (!AppInfo.IsScreen(screenRole))
                {
                    ShowView("connect", ConnectData(AppInfo.UnsupportedMessage(screenRole) ?? "Bu bağlantı Windows uygulamasında açılmaz."));
                    return;
                }
                string claim = Json.Str(scan.Data, "claim");
                ShowPair(scan.Data, null);
                while (gen == pairGen && !IsDisposed)
                {
                    await Task.Delay(2000);
                    if (gen != pairGen || IsDisposed) return;
                    ApiResult state = await ClientApi.Pair(server, "state", null, claim);
                    if (gen != pairGen || IsDisposed) return;
                    // Network errors keep the loop polling and show the message on the pairing
                    // view.
                    if (state.Network)
                    {
                        ShowPair(scan.Data, state.Message);
                        continue;
                    }
                    string status = Json.Str(state.Data, "status");
                    if (status == "connected")
                    {
                        string token = Json.Str(state.Data, "token");
                        if (string.IsNullOrEmpty(token))
                        {
                            ShowView("connect", ConnectData("Anahtar alınamadı. Yöneticinizden yeni bağlantı isteyin."));
                            return;
                        }
                        await FinishTokenAsync(server, token, null, null, false);
                        return;
                    }
                    // Pending and approved keep waiting; any other status ends pairing with the
                    // server's message or a default.
                    if (status == "pending" || status == "approved")
                    {
                        ShowPair(state.Data ?? scan.Data, null);
                        continue;
                    }
                    ShowView("connect", ConnectData(Json.Str(state.Data, "message") ?? state.Message
                        ?? "Bağlantı isteği kapandı. Yöneticinizden yeni bağlantı isteyin."));
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Eşleştirme hatası: " + ex.GetType().Name);
                if (gen == pairGen && !IsDisposed)
                    ShowView("connect", ConnectData("Bağlantı kurulamadı. Biraz sonra yeni bağlantıyla tekrar deneyin."));
            }
        }

        /// <summary>
        /// Shows the pairing view; missing code or profile values become empty strings.
        /// </summary>
        private void ShowPair(Dictionary<string, object> data, string error)
        {
            ShowView("pair", new Dictionary<string, object>
            {
                ["code"] = data == null ? "" : Json.Str(data, "code") ?? "",
                ["profile"] = data == null ? "" : Json.Str(data, "profile") ?? "",
                ["error"] = error,
            });
        }

        /// <summary>
        /// An empty password is answered locally; otherwise the password is checked with the server
        /// before Launch, and a rejected token goes to the invalid view.
        /// </summary>
        private async Task SubmitPasswordAsync(string password)
        {
            if (pending == null)
            {
                ShowView("connect", ConnectData(null));
                return;
            }
            if (password.Length == 0)
            {
                ShowView("password", InfoData("Kasa parolasını girin."));
                return;
            }
            var result = await ClientApi.Verify(pending.Server, pending.Token, password);
            if (result.Network)
            {
                ShowView("password", InfoData(result.Message));
                return;
            }
            if (!result.Ok)
            {
                if (result.TokenRejected) ShowInvalid(result.Message);
                else ShowView("password", InfoData(result.Message ?? "Parola doğrulanamadı."));
                return;
            }
            Launch(password);
        }

        /// <summary>
        /// Shows the connecting view, then posts the token as a form body to the launch URL; for
        /// example a token "a b" is sent as "token=a%20b", and "&amp;password=…" is added only when
        /// a password is given.
        /// </summary>
        private void Launch(string password)
        {
            if (pending == null || launchUrl == null)
            {
                ShowView("connect", ConnectData(null));
                return;
            }
            ShowView("connecting", new Dictionary<string, object>
            {
                ["restaurant"] = pending.Restaurant,
                ["device"] = pending.Device,
                ["screen"] = ScreenName,
            });
            // Token ve parola adrese yazılmaz; form gövdesiyle gönderilir.
            string body = "token=" + Uri.EscapeDataString(pending.Token)
                + "&client=" + AppInfo.Platform
                + "&version=" + Uri.EscapeDataString(AppInfo.Version)
                + (password != null ? "&password=" + Uri.EscapeDataString(password) : "");
            Stream content = new MemoryStream(Encoding.UTF8.GetBytes(body));
            var req = Browser.Env.CreateWebResourceRequest(launchUrl, "POST", content,
                "Content-Type: application/x-www-form-urlencoded\r\nX-DorreVel-Client: " + AppInfo.ClientHeader);
            // Set before navigating, so the completion of this navigation is read as the launch
            // result.
            awaitingLaunch = true;
            Core.NavigateWithWebResourceRequest(req);
        }

        /// <summary>
        /// Marks the screen as open and remembers the pending connection if its token or server
        /// differs, stores the last server and screen type, and starts health checks and printing.
        /// The first open also starts the background update check; later ones only re-announce a
        /// known update.
        /// </summary>
        private void OnScreenOpened()
        {
            hadKasaSession = true;
            inKasa = true;
            if (saved == null || saved.Token != pending.Token || saved.Server != pending.Server)
            {
                // Bağlantı bu cihazda hatırlanır.
                saved = pending;
                try { ConnectionStore.Save(saved); }
                catch (Exception ex) { Log.Write("Bağlantı kaydedilemedi: " + ex.GetType().Name); }
            }
            settings.LastServer = saved.Server;
            settings.LastScreen = saved.Screen;
            settings.Save();
            healthTimer.Start();
            printer.SetActive(true);
            UpdateTitle();
            UpdateBar();
            if (!updateChecked)
            {
                updateChecked = true;
                _ = Guard(BackgroundUpdateAsync);
            }
            else if (updateKind != UpdateKind.None)
            {
                NotifyUpdate();
            }
        }

        // Bu bilgisayar daha önce başka bir ekran türüyle açıldıysa onay istenir.
        private bool ConfirmScreen(string type)
        {
            // A missing history or the same screen type needs no question; the prompt defaults to
            // No, so Enter keeps the previous type.
            string lastScreen = settings.LastScreen ?? saved?.Screen;
            if (lastScreen == null || lastScreen == type) return true;
            modals++;
            try
            {
                return MessageBox.Show(this,
                    "Bu bilgisayar " + AppInfo.ScreenName(lastScreen) + " yerine " + AppInfo.ScreenName(type)
                    + " ekranı olarak açılacak. Emin misiniz?",
                    AppInfo.Title(type),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }
            finally { modals--; }
        }

        /// <summary>
        /// Compares origins only; with serverOrigin still null, every URL is treated as foreign.
        /// </summary>
        private bool IsServer(string url)
        {
            return serverOrigin != null && LinkParser.Origin(url) == serverOrigin;
        }

        /// <summary>
        /// Allows the local UI and about: pages, records server pages as the last URL, and cancels
        /// any other navigation, opening it in the external browser instead.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            string uri = e.Uri ?? "";
            localReady = false;
            if (Browser.IsLocal(uri) || uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
            if (IsServer(uri))
            {
                // API uçları "son açılan sayfa" olarak kaydedilmez.
                if (uri.IndexOf("/api/client.php", StringComparison.OrdinalIgnoreCase) < 0)
                    lastServerUrl = uri;
                return;
            }
            e.Cancel = true;
            Browser.OpenExternal(uri);
        }

        /// <summary>
        /// Interprets finished navigations: network failures show the offline or certificate error
        /// view, the launch response decides between password, invalid, error or opened, a 401 or
        /// 403 later on triggers a recheck, and other server pages keep the screen active.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string current = Core.Source ?? "";
            if (Browser.IsLocal(current)) return;
            bool launching = awaitingLaunch;
            int status = e.HttpStatusCode;

            // Status 0 without success means no HTTP response arrived; cancelled navigations are
            // ignored.
            if (!e.IsSuccess && status == 0)
            {
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                awaitingLaunch = false;
                inKasa = false;
                if (IsCertificateError(e.WebErrorStatus))
                {
                    ShowView("error", new Dictionary<string, object>
                    {
                        ["title"] = "Güvenli bağlantı kurulamadı",
                        ["message"] = "Sunucunun güvenlik sertifikası doğrulanamadı. Lütfen yöneticinize başvurun.",
                        ["canRetry"] = true,
                    });
                }
                else
                {
                    ShowOffline();
                }
                return;
            }

            // Example: a launch answering 200 on a URL containing "/screens/" opens the screen,
            // while a 200 elsewhere or any status from 400 up shows the error view.
            if (launching)
            {
                awaitingLaunch = false;
                if (status == 401) ShowView("password", InfoData("Parola doğrulanamadı. Lütfen tekrar deneyin."));
                else if (status == 403) ShowInvalid(null);
                else if (status >= 400 || current.IndexOf("/screens/", StringComparison.OrdinalIgnoreCase) < 0)
                    ShowView("error", new Dictionary<string, object>
                    {
                        ["title"] = ScreenName + " açılamadı",
                        ["message"] = "Sunucu isteği tamamlayamadı. Lütfen tekrar deneyin.",
                        ["canRetry"] = true,
                    });
                else OnScreenOpened();
            }
            else if (status == 401 || status == 403)
            {
                // Access was denied: re-verify the token and open the screen again.
                _ = Guard(RecheckAfterDeniedAsync);
            }
            else
            {
                // inKasa follows whether the page now loaded is on the server origin.
                inKasa = IsServer(current);
                if (inKasa)
                {
                    healthTimer.Start();
                    printer.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Certificate failures get their own error view instead of the offline retry loop.
        /// </summary>
        private static bool IsCertificateError(CoreWebView2WebErrorStatus s)
        {
            return s == CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect
                || s == CoreWebView2WebErrorStatus.CertificateExpired
                || s == CoreWebView2WebErrorStatus.ClientCertificateContainsErrors
                || s == CoreWebView2WebErrorStatus.CertificateRevoked
                || s == CoreWebView2WebErrorStatus.CertificateIsInvalid;
        }

        /// <summary>
        /// After a 401 or 403 it verifies the token again and relaunches, at most three times
        /// within two minutes. Example: relaunches at 0:00, 0:30 and 1:00 block a fourth at 1:30,
        /// but one at 2:01 is allowed because the 0:00 entry has been dropped.
        /// </summary>
        private async Task RecheckAfterDeniedAsync()
        {
            SavedConnection conn = saved ?? pending;
            if (conn == null) return;
            ApiResult result = await ClientApi.Verify(conn.Server, conn.Token);
            // Network failures are ignored here, and a failure that is not a token rejection
            // leaves the page as it is.
            if (result.Network) return;
            if (!result.Ok)
            {
                if (result.TokenRejected) ShowInvalid(result.Message);
                return;
            }
            if (!ApplyProfile(result.Data, conn.Token)) return;
            while (relaunches.Count > 0 && DateTime.Now - relaunches.Peek() > TimeSpan.FromMinutes(2))
                relaunches.Dequeue();
            // İki dakika içinde en fazla üç kez yeniden açılır.
            if (relaunches.Count >= 3) return;
            relaunches.Enqueue(DateTime.Now);
            // Cleared so that a later outage relaunches instead of returning to the denied page.
            hadKasaSession = false;
            if (PasswordRequired)
                ShowView("password", InfoData("Oturum süresi doldu. Devam etmek için kasa parolasını girin."));
            else
                Launch(null);
        }

        /// <summary>
        /// Runs only while a remembered screen is open; a successful verify refreshes the profile,
        /// a rejected token closes the screen via the invalid view, and network errors are ignored.
        /// </summary>
        private async Task HealthCheckAsync()
        {
            if (!inKasa || saved == null) return;
            ApiResult result = await ClientApi.Verify(saved.Server, saved.Token);
            if (result.Network) return;
            if (result.Ok) ApplyProfile(result.Data, saved.Token);
            else if (result.TokenRejected) ShowInvalid(result.Message);
        }

        /// <summary>
        /// New windows never open inside the browser: server URLs go to a child window limited by
        /// IsServer, and anything else goes to the external browser.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            if (IsServer(e.Uri))
            {
                new ChildBrowser(this, e.Uri, IsServer).Show(this);
            }
            else
            {
                Browser.OpenExternal(e.Uri);
            }
        }

        /// <summary>
        /// Only browser or renderer exits and hangs are handled; RestartLimit decides whether
        /// another restart is allowed, and when it is not the support screen replaces the browser.
        /// </summary>
        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            Log.Write("WebView2 işlemi durdu: " + e.ProcessFailedKind);
            bool browser = e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited;
            bool render = e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                       || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive;
            if (!browser && !render) return;
            // Destek ekranı gösterildiyse yeniden başlatma denenmez.
            if (supportShown) return;
            if (!RestartLimit.Default().TryTake(DateTime.UtcNow))
            {
                Log.Write("WebView2 " + RestartLimit.Window.TotalMinutes + " dakikada " + RestartLimit.Max + " kez çöktü; otomatik yeniden başlatma durduruldu.");
                ShowSupportScreen();
                return;
            }
            // Restart the app only when the browser process is gone; a renderer crash reloads in place.
            if (browser) { closeConfirmed = true; Program.Restart(null); }
            else Core.Reload();
        }

        // Çökme döngüsü durduğunda gösterilen destek ekranı.
        private void ShowSupportScreen()
        {
            // Hides the browser and shows a static panel; the Top-docked children stack with the
            // last added highest, so from top to bottom they are spacer, title, text and button
            // row.
            supportShown = true;
            web.Visible = false;
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Browser.Night };
            var title = new Label
            {
                Text = "Sorun var, destek arayın",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 20f, FontStyle.Bold),
                AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top, Height = 64,
            };
            var text = new Label
            {
                Text = "Uygulamanın ekranı kısa sürede birkaç kez kapandı, bu yüzden otomatik yeniden başlatma durduruldu."
                     + "\nBilgisayarı yeniden başlatıp tekrar deneyin; sorun sürerse DorreVel desteğini arayın.",
                ForeColor = Color.FromArgb(220, 226, 235),
                Font = new Font("Segoe UI", 11f),
                AutoSize = false, TextAlign = ContentAlignment.TopCenter,
                Dock = DockStyle.Top, Height = 64,
            };
            var restart = new Button
            {
                Text = "Uygulamayı Yeniden Başlat",
                AutoSize = true,
                Padding = new Padding(12, 6, 12, 6),
                Font = new Font("Segoe UI", 11f),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
            };
            restart.Click += (s, a) => { closeConfirmed = true; Program.Restart(null); };
            var row = new Panel { Dock = DockStyle.Top, Height = 56 };
            row.Controls.Add(restart);
            // Keeps the button horizontally centered in its row, clamped at the left edge.
            row.Layout += (s, a) => restart.Location = new Point(Math.Max(0, (row.ClientSize.Width - restart.Width) / 2), 8);
            var top = new Panel { Dock = DockStyle.Top, Height = 0 };
            panel.Controls.Add(row);
            panel.Controls.Add(text);
            panel.Controls.Add(title);
            panel.Controls.Add(top);
            // The spacer pushes the content block toward the middle; a panel 800 high gives a
            // spacer of 280.
            panel.Resize += (s, a) => top.Height = Math.Max(0, panel.ClientSize.Height / 2 - 120);
            Controls.Add(panel);
            panel.BringToFront();
            // Set once now, since Resize may not fire until the size changes.
            top.Height = Math.Max(0, panel.ClientSize.Height / 2 - 120);
        }

        // ---------------- Durum bilgileri ----------------

        private bool SettingsOpen => dialog != null && !dialog.IsDisposed && dialog.View == "settings";

        private bool PasswordRequired => Json.Bool(profile, "password_required");
        private string CurrentView => Json.Str(currentState, "view");
        /// <summary>
        /// Prefers the pending connection, so the title and views show the screen being opened
        /// rather than the remembered one.
        /// </summary>
        private string ScreenType => (pending ?? saved)?.Screen;
        private string ScreenName => AppInfo.ScreenName(ScreenType);
        /// <summary>
        /// Passed to UpdatePolicy.Evaluate together with the app version.
        /// </summary>
        private string ServerVersion => Json.Str(Json.Obj(profile, "server"), "version");

        // ---------------- Yazıcı seçimi ----------------

        private readonly PrintWorker printer;
        /// <summary>
        /// The print worker's method wins; the profile's printer method is used only while the
        /// worker has none.
        /// </summary>
        private string PrintMethod => printer.Method ?? Json.Str(Json.Obj(profile, "printer"), "method");
        private string PrintLabel => printer.Method != null ? printer.Label : Json.Str(Json.Obj(profile, "printer"), "label");

        // ---------------- Otomatik güncelleme ----------------

        private Dictionary<string, object> UpdateInfo()
        {
            // Null when there is no update to offer, so dialogs can hide the update section.
            if (availableUpdate == null || updateKind == UpdateKind.None) return null;
            return new Dictionary<string, object>
            {
                ["version"] = availableUpdate.Version,
                ["forced"] = updateKind == UpdateKind.Forced,
                ["notes"] = availableUpdate.Notes,
            };
        }

        // Hakkında penceresi açılınca güncelleme bilgisi pencereye gönderilir.
        private async Task CheckUpdateAsync(ToolDialog target)
        {
            // Fetches only when nothing is cached, so repeated About openings reuse the earlier
            // result.
            if (availableUpdate == null)
                await FetchUpdateAsync();
            if (updateKind == UpdateKind.None || target.IsDisposed) return;
            target.Post(DialogState("about", new Dictionary<string, object> { ["update"] = UpdateInfo() }));
        }

        // Günlük denetim dakikası saklanır; zamanlayıcı bir sonraki denetime kurulur.
        private void ScheduleUpdateCheck()
        {
            // Settings are saved only when EnsureMinute reports that it changed them.
            if (UpdatePolicy.EnsureMinute(settings, random)) settings.Save();
            DateTime now = DateTime.Now;
            updateTimer.Stop();
            // The interval is at least one second, so a check time already reached still fires
            // shortly after.
            updateTimer.Interval = (int)Math.Max(1000, (UpdatePolicy.NextCheck(now, settings.UpdateMinute) - now).TotalMilliseconds);
            updateTimer.Start();
        }

        // Yayındaki sürümü alır ve güncellemenin türünü belirler.
        private async Task FetchUpdateAsync()
        {
            // Single-flight: a fetch already running makes later calls return at once.
            if (updateBusy) return;
            updateBusy = true;
            try
            {
                var release = await UpdateClient.FetchAsync(settings, AppInfo.UpdateBase, AppInfo.UpdatePublicKey);
                if (release == null)
                {
                    settings.Save();
                    return;
                }
                availableUpdate = release;
                // A normal update gets a scheduled install time; a forced one does not need one.
                updateKind = UpdatePolicy.Evaluate(release, AppInfo.Version, ServerVersion);
                if (updateKind == UpdateKind.Normal)
                    UpdatePolicy.Schedule(settings, release.Version, DateTime.UtcNow, random);
                settings.Save();
                if (updateKind != UpdateKind.None)
                    Log.Write("Yeni sürüm yayında: " + release.Version + (updateKind == UpdateKind.Forced
                        ? " (zorunlu)"
                        : " (kurulum " + settings.UpdateDueAt.ToLocalTime().ToString("dd.MM HH:mm") + " sonrası)"));
            }
            finally { updateBusy = false; }
        }

        /// <summary>
        /// True only when an update exists, its time has come by policy, and no recent attempt for
        /// that version is recorded.
        /// </summary>
        private bool UpdateDue => updateKind != UpdateKind.None && availableUpdate != null
            && UpdatePolicy.IsDue(updateKind, settings, availableUpdate.Version, DateTime.UtcNow)
            && !UpdatePolicy.RecentlyTried(settings, availableUpdate.Version, DateTime.UtcNow);

        // Açılışta güncelleme zamanı geldiyse hemen kurar.
        private async Task<bool> StartupUpdateAsync()
        {
            // Returns true only when an installer was started, telling ResumeAsync not to continue
            // opening the screen.
            await FetchUpdateAsync();
            if (!UpdateDue) return false;
            ShowView("splash", new Dictionary<string, object>
            {
                ["message"] = "DorreVel " + availableUpdate.Version + " sürümüne güncelleniyor…",
                ["restaurant"] = (saved ?? pending)?.Restaurant,
            });
            string file = await UpdateClient.DownloadAsync(availableUpdate, AppInfo.UpdateBase);
            return file != null && InstallUpdate(file, availableUpdate.Version);
        }

        // Açıkken: kurulum dosyasını önceden indirir, uygun anı beklemeye başlar.
        private async Task BackgroundUpdateAsync()
        {
            // Announces any update, then for a due one reuses a verified ready installer or
            // downloads it again, and starts polling for a safe moment once a file is present.
            await FetchUpdateAsync();
            if (updateKind != UpdateKind.None) NotifyUpdate();
            if (!UpdateDue) return;
            if (readySetup == null || !UpdateClient.VerifyFile(readySetup, availableUpdate))
                readySetup = await UpdateClient.DownloadAsync(availableUpdate, AppInfo.UpdateBase);
            if (readySetup != null) safeTimer.Start();
        }

        private async Task InstallWhenSafeAsync()
        {
            // Stops polling when there is nothing left to install or a tick is still running.
            if (safeBusy || readySetup == null || availableUpdate == null) { safeTimer.Stop(); return; }
            safeBusy = true;
            try
            {
                // A null idle requirement defers installation to the next start, as the log line
                // states.
                TimeSpan? required = UpdatePolicy.IdleRequired(updateKind, inKasa && PasswordRequired);
                if (required == null)
                {
                    safeTimer.Stop();
                    Log.Write("Güncelleme bir sonraki açılışta kurulacak (parolalı kasa).");
                    return;
                }
                // Open message boxes, dialogs, owned windows or a running exclusive action all
                // count as busy; the page is asked only when none of these is.
                bool pageBusy = modals > 0 || (dialog != null && !dialog.IsDisposed)
                    || OwnedForms.Any(f => f.Visible)
                    || busy;
                if (!pageBusy) pageBusy = await PageDialogOpenAsync();
                if (!UpdatePolicy.IsSafeMoment(printer.Busy, pageBusy, Native.IdleTime(), required)) return;
                safeTimer.Stop();
                // The file is checked again right before use; if it fails, readySetup is dropped
                // so the next background run downloads it again.
                if (!UpdateClient.VerifyFile(readySetup, availableUpdate)) { readySetup = null; return; }
                InstallUpdate(readySetup, availableUpdate.Version);
            }
            finally { safeBusy = false; }
        }

        // Sunucu sayfasında açık bir pencere var mı? Okunamazsa meşgul sayılır.
        private async Task<bool> PageDialogOpenAsync()
        {
            // Only asked while a server page is open; any script error counts as busy, so
            // installation waits.
            if (!inKasa || Core == null || !IsServer(Core.Source)) return false;
            try { return (await Core.ExecuteScriptAsync(PageDialogScript)) == "true"; }
            catch (Exception ex) { Log.Write("Ekran durumu okunamadı: " + ex.GetType().Name); return true; }
        }

        // Hakkında penceresinden hemen kurulum: hazır dosya varsa o kullanılır.
        private async Task<bool> UpdateNowAsync()
        {
            // Uses the ready installer when it still verifies, otherwise downloads one, and
            // returns whether the installer started.
            if (availableUpdate == null || updateKind == UpdateKind.None) return false;
            string file = readySetup != null && UpdateClient.VerifyFile(readySetup, availableUpdate) ? readySetup
                        : await UpdateClient.DownloadAsync(availableUpdate, AppInfo.UpdateBase);
            return file != null && InstallUpdate(file, availableUpdate.Version);
        }

        // Kurucu başlatılamazsa uygulama açık kalır.
        private bool InstallUpdate(string file, string version)
        {
            // The attempt is recorded first so RecentlyTried can hold back repeats; the close
            // prompt and tray icon are turned off before running, and restored if it cannot start.
            settings.UpdateTried = version;
            settings.UpdateTriedAt = DateTime.UtcNow;
            settings.Save();
            Log.Write("Güncelleme kuruluyor: " + AppInfo.Version + " → " + version);
            closeConfirmed = true;
            tray.Visible = false;
            if (Program.RunInstaller(file)) return true;
            tray.Visible = true;
            closeConfirmed = false;
            return false;
        }

        // Aynı sürüm için balon bir kez gösterilir.
        private void NotifyUpdate()
        {
            // Shows the balloon once per version and marks it, so a click on it opens the About
            // dialog.
            if (availableUpdate == null || updateNotified == availableUpdate.Version) return;
            updateNotified = availableUpdate.Version;
            updateBalloon = true;
            tray.ShowBalloonTip(10000, "Yeni sürüm yayında: " + availableUpdate.Version,
                "DorreVel " + availableUpdate.Version + " uygun bir anda kendiliğinden kurulur. Hemen kurmak için tıklayın.",
                ToolTipIcon.Info);
        }

        private void OpenDialog(string view)
        {
            // Keeps one dialog: asking for the open view brings it forward, asking for another
            // view closes the open one first.
            if (dialog != null && !dialog.IsDisposed)
            {
                if (dialog.View == view)
                {
                    dialog.Activate();
                    return;
                }
                dialog.Close();
            }
            RestoreWindow();
            dialog = new ToolDialog(this, view);
            dialog.FormClosed += (s, e) => dialog = null;
            dialog.Show(this);
        }

        private void SetOption(string key, bool value)
        {
            switch (key)
            {
                case "autostart":
                    // A failure to change autostart is only logged, and the dialog then shows the
                    // value read back.
                    try { AppSettings.AutoStart = value; }
                    catch (Exception ex) { Log.Write("Otomatik başlatma ayarlanamadı: " + ex.GetType().Name); }
                    break;
                case "startFullscreen":
                    settings.StartFullscreen = value;
                    settings.Save();
                    break;
                case "notifications":
                    settings.Notifications = value;
                    settings.Save();
                    break;
            }
        }

        private void UpdateTitle()
        {
            // Title and tray text show the screen label and the restaurant name; the tray text is
            // cut to 63 characters because NotifyIcon.Text rejects longer strings.
            var conn = pending ?? saved;
            string restaurant = conn?.Restaurant;
            string label = AppInfo.Title(conn?.Screen);
            Text = string.IsNullOrWhiteSpace(restaurant) ? label : restaurant + " — " + label;
            string tip = string.IsNullOrWhiteSpace(restaurant) ? label : label + " · " + restaurant;
            tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
            bar.SetScreen(conn == null ? null : label);
        }

        private void OnOperationEvent(Dictionary<string, object> detail)
        {
            // Ignored when notifications are off or the window is active and not minimized, since
            // the user already sees the screen.
            if (!settings.Notifications || detail == null) return;
            if (WindowState != FormWindowState.Minimized && ActiveForm == this) return;
            pendingEvents.Add(Json.Str(detail, "channel") == "package" ? "package" : "table");
            notifyTimer.Stop();
            notifyTimer.Start();
        }

        private void ShowOrderNotification()
        {
            // One event names its kind; several give a count, for example three events produce "3
            // yeni sipariş"; the taskbar button also flashes.
            if (pendingEvents.Count == 0) return;
            string text = pendingEvents.Count > 1 ? pendingEvents.Count + " yeni sipariş"
                : pendingEvents[0] == "package" ? "Yeni paket siparişi" : "Yeni masa siparişi";
            pendingEvents.Clear();
            updateBalloon = false;
            tray.ShowBalloonTip(8000, text, ((saved ?? pending)?.Restaurant ?? "DorreVel")
                + " · " + ScreenName + " ekranını açmak için tıklayın.", ToolTipIcon.Info);
            Native.Flash(Handle);
        }

        /// <summary>
        /// Builds the tray menu and icon handlers; a balloon click restores the window and opens
        /// About only if the clicked balloon was the update notice.
        /// </summary>
        private void SetupTray()
        {
            tray.Icon = Icon;
            tray.Text = "DorreVel";
            var menu = new ContextMenuStrip();
            menu.Items.Add("DorreVel'ü Göster", null, (s, e) => RestoreWindow());
            trayFullscreen.Click += (s, e) => { RestoreWindow(); SetFullscreen(!fullscreen, true); };
            menu.Items.Add(trayFullscreen);
            menu.Items.Add("Cihaz Ayarları…", null, (s, e) => OpenDialog("settings"));
            menu.Items.Add("Hakkında…", null, (s, e) => OpenDialog("about"));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Çıkış", null, (s, e) => Close());
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => RestoreWindow();
            tray.BalloonTipClicked += (s, e) =>
            {
                RestoreWindow();
                if (updateBalloon) OpenDialog("about");
                updateBalloon = false;
            };
            tray.Visible = true;
        }

        /// <summary>
        /// Restores from minimized to the last visible state and forces the window to the
        /// foreground.
        /// </summary>
        private void RestoreWindow()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = lastVisibleState;
            Show();
            Activate();
            Native.SetForegroundWindow(Handle);
        }

        /// <summary>
        /// Entering fullscreen reads the previous state before switching to Normal, so prevBounds
        /// holds normal bounds, then fills the current screen without a border. Leaving restores
        /// the saved border, bounds and state, using Sizable if the saved border was None. Hot keys
        /// are re-registered for the new state.
        /// </summary>
        private void SetFullscreen(bool on, bool hint)
        {
            if (on == fullscreen) return;
            fullscreen = on;
            if (on)
            {
                prevState = WindowState == FormWindowState.Minimized ? lastVisibleState : WindowState;
                prevBorder = FormBorderStyle;
                if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
                prevBounds = Bounds;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = Screen.FromControl(this).Bounds;
                if (hint)
                {
                    updateBalloon = false;
                    tray.ShowBalloonTip(3000, "Tam ekran", "Tam ekrandan çıkmak için üst çubuktaki “Tam Ekrandan Çık” düğmesine veya F11 tuşuna basın.", ToolTipIcon.None);
                }
            }
            else
            {
                FormBorderStyle = prevBorder == FormBorderStyle.None ? FormBorderStyle.Sizable : prevBorder;
                Bounds = prevBounds;
                WindowState = prevState;
            }
            trayFullscreen.Checked = fullscreen;
            bar.SetFullscreen(fullscreen);
            SetShortcuts(ActiveForm == this);
        }

        /// <summary>
        /// Fullscreen and minimized states are not stored, so restoring returns to a real window
        /// state.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (WindowState != FormWindowState.Minimized && !fullscreen) lastVisibleState = WindowState;
        }

        /// <summary>
        /// Handles the shortcuts while focus is in a WinForms control; the registered hot keys
        /// deliver the same commands through WM_HOTKEY.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Merkezi kısayol tablosu (aynı komutlar sistem menüsünde de var).
            switch (keyData)
            {
                case Keys.F11: SetFullscreen(!fullscreen, true); return true;
                case Keys.F1: OpenDialog("about"); return true;
                case Keys.Control | Keys.Oemcomma: OpenDialog("settings"); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private bool shortcutsOn;

        private void SetShortcuts(bool on)
        {
            // Hot keys are registered only while this form is active, and existing ones are
            // removed first so their ids are never registered twice; MOD_NOREPEAT stops a held key
            // from repeating the command.
            if (!IsHandleCreated) return;
            if (shortcutsOn) foreach (var s in Shortcuts) Native.UnregisterHotKey(Handle, s[0]);
            shortcutsOn = false;
            if (!on) return;
            foreach (var s in Shortcuts) Native.RegisterHotKey(Handle, s[0], s[1] | Native.MOD_NOREPEAT, s[2]);
            shortcutsOn = true;
        }

        private void RunCommand(int command)
        {
            // Shared by hot keys and system menu clicks.
            switch (command)
            {
                case CmdSettings: OpenDialog("settings"); break;
                case CmdAbout: OpenDialog("about"); break;
                case CmdFullscreen: SetFullscreen(!fullscreen, true); break;
            }
        }

        /// <summary>
        /// Hot keys are global while registered, so they follow activation and are released before
        /// the handle goes away.
        /// </summary>
        protected override void OnActivated(EventArgs e) { base.OnActivated(e); SetShortcuts(true); }
        protected override void OnDeactivate(EventArgs e) { SetShortcuts(false); base.OnDeactivate(e); }
        protected override void OnHandleDestroyed(EventArgs e) { SetShortcuts(false); base.OnHandleDestroyed(e); }

        /// <summary>
        /// Adds the settings, fullscreen and about commands to the window's system menu each time
        /// the handle is created.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IntPtr menu = Native.GetSystemMenu(Handle, false);
            Native.AppendMenu(menu, Native.MF_SEPARATOR, IntPtr.Zero, null);
            Native.AppendMenu(menu, Native.MF_STRING, (IntPtr)CmdSettings, "Cihaz Ayarları…\tCtrl+,");
            Native.AppendMenu(menu, Native.MF_STRING, (IntPtr)CmdFullscreen, "Tam Ekran\tF11");
            Native.AppendMenu(menu, Native.MF_STRING, (IntPtr)CmdAbout, "Hakkında…\tF1");
        }

        /// <summary>
        /// Handles the activation message from a second instance, hot keys and the added system
        /// menu commands; the low four bits of WM_SYSCOMMAND's wParam are masked off before
        /// comparing.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // İkinci kopya çalıştırılınca pencere öne getirilir.
            if (Program.ActivateMessage != 0 && m.Msg == Program.ActivateMessage)
            {
                RestoreWindow();
                return;
            }
            if (m.Msg == Native.WM_HOTKEY)
            {
                RunCommand((int)m.WParam);
                return;
            }
            if (m.Msg == Native.WM_SYSCOMMAND)
            {
                int command = (int)m.WParam & 0xFFF0;
                if (command == CmdSettings || command == CmdAbout || command == CmdFullscreen)
                {
                    RunCommand(command);
                    return;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// A user close while a screen is open asks for confirmation unless the code itself closes;
        /// the geometry is then saved from fullscreen's saved values or from the restore bounds, so
        /// a maximized or fullscreen window reopens with its normal rectangle.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && inKasa && !closeConfirmed)
            {
                RestoreWindow();
                modals++;
                DialogResult answer;
                try
                {
                    answer = MessageBox.Show(this,
                    AppInfo.Title(ScreenType) + " kapatılsın mı?\n\nUygulama kapalıyken yeni sipariş sesi, bildirimler ve bu bilgisayardan yazdırma çalışmaz.",
                    AppInfo.Title(ScreenType),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2);
                }
                finally { modals--; }
                if (answer != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
            FormWindowState rememberState = fullscreen ? prevState
                : WindowState == FormWindowState.Minimized ? lastVisibleState : WindowState;
            Rectangle rememberBounds = fullscreen ? prevBounds
                : WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.Maximized = rememberState == FormWindowState.Maximized;
            settings.Bounds = new[] { rememberBounds.X, rememberBounds.Y, rememberBounds.Width, rememberBounds.Height };
            settings.Save();
            tray.Visible = false;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Disposes the print worker, tray icon and timers; the browser and bar are child controls
        /// and are disposed by the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                printer.Dispose();
                tray.Dispose();
                retryTimer.Dispose();
                healthTimer.Dispose();
                notifyTimer.Dispose();
                updateTimer.Dispose();
                safeTimer.Dispose();
                cleanupTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
