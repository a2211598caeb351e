/*
 * Starts the app as a single instance per user session, sets up TLS, error logging and autostart,
 * then runs the main form. RunInstaller and Restart hand over to a new process. Each releases the
 * single-instance mutex first so the next instance can take it, then ends this process. A second
 * launch only broadcasts an activation message and exits.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorreVel.Kasa
{
    internal static class Program
    {
        private const string MutexName = @"Local\GarsaTo.SingleInstance";
        public static readonly int ActivateMessage = Native.RegisterWindowMessage("GarsaTo.Activate");

        private static Mutex instance;

        [STAThread]
        private static void Main(string[] args)
        {
            // Hooked before Run so that assemblies Run needs can be resolved by the handler.
            // NoInlining keeps Run separately compiled, so those types are not required while Main
            // itself is compiled, before the handler exists.
            AppDomain.CurrentDomain.AssemblyResolve += Embedded.Resolve;
            Run(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(string[] args)
        {
            // Tek örnek; aynı kullanıcı oturumundaki aktif uygulamayı öne al.
            instance = new Mutex(true, MutexName, out var first);
            // The mutex already existed, so another instance owns it. That instance is asked,
            // through the registered message, to bring its window forward.
            if (!first)
            {
                Native.PostMessage(Native.HWND_BROADCAST, ActivateMessage, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            // 0 is SystemDefault. TLS 1.2 is only added when an explicit protocol set is in use,
            // so the operating system's default choice is left alone.
            if (ServicePointManager.SecurityProtocol != 0)
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Must run before any window is created. UI-thread exceptions then go to the logging
            // ThreadException handler instead of the default error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Log.Write("Beklenmeyen hata: " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Write("Kritik hata: " + e.ExceptionObject);
            Log.Write($"Başlatıldı {AppInfo.Version}{(Array.IndexOf(args, "--autostart") >= 0 ? " (Windows açılışı)" : "")}");
            DeleteReplacedExe();
            try
            {
                // Registry failures are only logged, so startup continues.
                AppSettings.RefreshAutoStart();
            }
            catch (Exception e)
            {
                Log.Write("Otomatik başlatma güncellenemedi: " + e.GetType().Name);
            }
            Application.Run(new MainForm());
            instance?.ReleaseMutex();
        }

        public static bool RunInstaller(string setup)
        {
            var arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /update=1";
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (!string.IsNullOrEmpty(programFiles)
                && Application.ExecutablePath.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase))
            {
                // An install under Program Files is updated for all users.
                arguments += " /ALLUSERS";
            }
            try
            {
                // ReleaseMutex must be called on the thread that owns the mutex. After this, the
                // installer or the new app can take the name.
                instance.ReleaseMutex();
                instance.Dispose();
                instance = null;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setup, arguments)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception e)
            {
                Log.Write("Güncelleme kurulumu başlatılamadı: " + e.GetType().Name);
                // Takes the mutex back so this still-running instance keeps blocking second
                // launches.
                if (instance == null)
                {
                    instance = new Mutex(true, MutexName, out _);
                }
                return false;
            }
            Log.Write("Güncelleme kuruluyor: " + Path.GetFileName(setup));
            // The process ends here, so a caller only ever sees false returned.
            Environment.Exit(0);
            return true;
        }

        private static void DeleteReplacedExe()
        {
            // A leftover .old copy beside the executable is deleted in the background. It retries
            // every 500 ms for up to 20 attempts while the file is locked, and gives up on access
            // denied.
            var old = Application.ExecutablePath + ".old";
            if (!File.Exists(old))
            {
                return;
            }
            Task.Run(async () =>
            {
                for (var i = 0; i < 20 && File.Exists(old); i++)
                {
                    try
                    {
                        File.Delete(old);
                    }
                    catch (IOException)
                    {
                        await Task.Delay(500);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        return;
                    }
                }
            });
        }

        public static void Restart(string arguments = null)
        {
            try
            {
                instance.ReleaseMutex();
                instance.Dispose();
                instance = null;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, arguments ?? "")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception e)
            {
                Log.Write("Yeniden başlatılamadı: " + e.GetType().Name);
            }
            // Exits whether or not the new process started.
            Environment.Exit(0);
        }
    }
}
