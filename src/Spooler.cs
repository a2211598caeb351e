/*
 * Follows a printed receipt through the Windows print spooler and reports printer or job
 * blockages. A caller takes JobIds before printing. Watch then finds the new job with the same
 * document name and polls it every 500 ms, letting Decide turn job status, printer problem and
 * elapsed time into an outcome. Problem gives a one-off reading of the printer and its queued
 * jobs. Info, Jobs and JobStatus wrap winspool calls through Read, which handles the size query
 * and buffer retries; each handle comes from Open and is closed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace DorreVel.Kasa
{
    // Fişin Windows yazdırma kuyruğundaki akıbeti.
    internal static class Spooler
    {
        /// <summary>
        /// Seconds a job may wait without the printing bit before Decide reports failure.
        /// </summary>
        public const int Timeout = 20;

        /// <summary>
        /// The longer limit that applies once the spooler marks the job as printing.
        /// </summary>
        public const int PrintingTimeout = 45;

        private const int PollMs = 500;

        private const int ErrorInvalidParameter = 87;
        private const int ErrorInsufficientBuffer = 122;

        // winspool.h: JOB_CONTROL_DELETE
        private const int JobControlDelete = 5;

        /// <summary>
        /// PRINTER_ATTRIBUTE_WORK_OFFLINE, which is checked before any status bit.
        /// </summary>
        private const uint AttributeWorkOffline = 0x0000_0400;
        /// <summary>
        /// JOB_STATUS_PRINTING. This bit selects the longer timeout.
        /// </summary>
        private const uint JobPrinting = 0x0000_0010;
        // JOB_STATUS_PRINTED | JOB_STATUS_COMPLETE
        private const uint JobDone = 0x0000_1080;
        // JOB_STATUS_DELETING | JOB_STATUS_DELETED
        private const uint JobLeaving = 0x0000_0104;

        /// <summary>
        /// A printer problem must show on this many consecutive polls before Watch passes it to
        /// Decide, so a single transient status does not cancel a job.
        /// </summary>
        private const int ProblemPolls = 2;

        /// <summary>
        /// Shape of a winspool call that fills a caller-supplied buffer and reports the size it
        /// needs. Read calls it at least twice.
        /// </summary>
        private delegate bool Fill(IntPtr buffer, int size, out int needed);

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true)]
        private static extern bool GetPrinter(IntPtr printer, int level, IntPtr buffer, int size, out int needed);

        [DllImport("winspool.drv", EntryPoint = "EnumJobsW", SetLastError = true)]
        private static extern bool EnumJobs(IntPtr printer, int first, int count, int level, IntPtr buffer, int size, out int needed, out int returned);

        [DllImport("winspool.drv", EntryPoint = "GetJobW", SetLastError = true)]
        private static extern bool GetJob(IntPtr printer, int job, int level, IntPtr buffer, int size, out int needed);

        [DllImport("winspool.drv", EntryPoint = "SetJobW", SetLastError = true)]
        private static extern bool SetJob(IntPtr printer, int job, int level, IntPtr info, int command);

        /// <summary>
        /// Checked in order, and the first set bit wins. For example, a status with both the
        /// offline and paper-out bits reports "Çevrimdışı".
        /// </summary>
        private static readonly (uint Bit, string Text)[] PrinterBlocks =
        [
            (0x0000_0080u, "Çevrimdışı"),          // PRINTER_STATUS_OFFLINE
            (0x0200_0000u, "Çevrimdışı"),          // PRINTER_STATUS_SERVER_OFFLINE
            (0x0000_0010u, "Kağıt yok"),           // PRINTER_STATUS_PAPER_OUT
            (0x0000_0008u, "Kağıt sıkıştı"),       // PRINTER_STATUS_PAPER_JAM
            (0x0040_0000u, "Kapak açık"),          // PRINTER_STATUS_DOOR_OPEN
            (0x0004_0000u, "Toner bitti"),         // PRINTER_STATUS_NO_TONER
            (0x0000_0040u, "Kağıt sorunu"),        // PRINTER_STATUS_PAPER_PROBLEM
            (0x0000_0800u, "Çıkış tepsisi dolu"),  // PRINTER_STATUS_OUTPUT_BIN_FULL
            (0x0010_0000u, "Müdahale gerekli"),    // PRINTER_STATUS_USER_INTERVENTION
            (0x0000_0001u, "Duraklatıldı"),        // PRINTER_STATUS_PAUSED
            (0x0000_1000u, "Kullanılamıyor"),      // PRINTER_STATUS_NOT_AVAILABLE
            (0x0080_0000u, "Kullanılamıyor"),      // PRINTER_STATUS_SERVER_UNKNOWN
            (0x0000_0004u, "Kullanılamıyor"),      // PRINTER_STATUS_PENDING_DELETION
            (0x0000_0002u, "Hata"),                // PRINTER_STATUS_ERROR
        ];

        /// <summary>
        /// Same first-match rule, applied to a job's own status bits.
        /// </summary>
        private static readonly (uint Bit, string Text)[] JobBlocks =
        [
            (0x0000_0020u, "Çevrimdışı"),          // JOB_STATUS_OFFLINE
            (0x0000_0040u, "Kağıt yok"),           // JOB_STATUS_PAPEROUT
            (0x0000_0400u, "Müdahale gerekli"),    // JOB_STATUS_USER_INTERVENTION
            (0x0000_0002u, "Hata"),                // JOB_STATUS_ERROR
            (0x0000_0200u, "Hata"),                // JOB_STATUS_BLOCKED_DEVQ
        ];

        public static string PrinterProblem(uint status, uint attributes)
        {
            // Work-offline mode counts as offline even when no status bit is set.
            if ((attributes & AttributeWorkOffline) != 0)
            {
                return "Çevrimdışı";
            }
            foreach (var (bit, text) in PrinterBlocks)
            {
                if ((status & bit) != 0)
                {
                    return text;
                }
            }
            return null;
        }

        public static string JobProblem(uint status)
        {
            foreach (var (bit, text) in JobBlocks)
            {
                if ((status & bit) != 0)
                {
                    return text;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike JobIds and Watch, this lets a failure from Open or a winspool read reach the
        /// caller as a Win32Exception.
        /// </summary>
        public static string Problem(string printer)
        {
            var h = Open(printer);
            try
            {
                var (printerStatus, attributes, jobsCount) = Info(h);
                if (PrinterProblem(printerStatus, attributes) is var problem && problem != null)
                {
                    return problem;
                }
                // A job count of 0 skips enumerating the queue.
                if (jobsCount == 0)
                {
                    return null;
                }
                foreach (var (_, _, jobStatus) in Jobs(h))
                {
                    // Jobs that are being deleted are ignored, so any error bits they still carry
                    // do not report a problem.
                    if ((jobStatus & JobLeaving) != 0)
                    {
                        continue;
                    }
                    if ((problem = JobProblem(jobStatus)) != null)
                    {
                        return problem;
                    }
                }
                return null;
            }
            finally
            {
                ClosePrinter(h);
            }
        }

        /// <summary>
        /// Returns the ids of queued jobs whose document name matches exactly. On any spooler error
        /// it logs the error and returns an empty set.
        /// </summary>
        public static HashSet<int> JobIds(string printer, string document)
        {
            var ids = new HashSet<int>();
            try
            {
                var h = Open(printer);
                try
                {
                    foreach (var (id, name, _) in Jobs(h))
                    {
                        if (name == document)
                        {
                            ids.Add(id);
                        }
                    }
                }
                finally
                {
                    ClosePrinter(h);
                }
            }
            catch (Exception e)
            {
                Log.Write("Yazdırma kuyruğu okunamadı: " + e.GetType().Name + " " + e.Message);
            }
            return ids;
        }

        /// <summary>
        /// Returns null to keep polling. A job gone from the queue is Printed, and so is status
        /// 0x80 with no error bit. An error bit gives Unavailable with its text, and a job problem
        /// takes precedence over the printer one. Otherwise, 25 seconds without the printing bit
        /// exceeds the 20-second limit and gives Failed with "yazıcı 25 sn içinde basmadı"; with
        /// the bit, the limit is 45.
        /// </summary>
        public static (PrintOutcome Outcome, string Reason)? Decide(bool present, uint job, string printerProblem, double seconds)
        {
            if (!present)
            {
                return (PrintOutcome.Printed, null);
            }
            if (JobProblem(job) is var problem && problem == null && (job & JobDone) != 0)
            {
                return (PrintOutcome.Printed, null);
            }
            problem ??= printerProblem;
            if (problem != null)
            {
                return (PrintOutcome.Unavailable, problem);
            }
            if (seconds >= ((job & JobPrinting) != 0 ? PrintingTimeout : Timeout))
            {
                return (PrintOutcome.Failed, $"yazıcı {(int)seconds} sn içinde basmadı");
            }
            return null;
        }

        public static (PrintOutcome Outcome, string Reason) Watch(string printer, string document, HashSet<int> before)
        {
            IntPtr h = default;
            int jobId = 0;
            try
            {
                h = Open(printer);
                foreach (var (id, name, _) in Jobs(h))
                {
                    // Picks the highest matching id not in the before snapshot, taken as this
                    // document's newest job. A null snapshot admits any match.
                    if (name == document && id > jobId && (before == null || !before.Contains(id)))
                    {
                        jobId = id;
                    }
                }
                // When no new job is found, the job is treated as already printed and gone from
                // the queue.
                if (jobId == 0)
                {
                    return (PrintOutcome.Printed, null);
                }
                var clock = Stopwatch.StartNew();
                var badPolls = 0;
                while (true)
                {
                    var status = JobStatus(h, jobId);
                    var (printerStatus, attributes, _) = Info(h);
                    var problem = PrinterProblem(printerStatus, attributes);
                    // Resets on any clean poll, so only consecutive problem polls count.
                    badPolls = problem == null ? 0 : badPolls + 1;
                    if (Decide(status != null, status ?? 0, badPolls >= ProblemPolls ? problem : null, clock.Elapsed.TotalSeconds) is var outcome && outcome != null)
                    {
                        // Any outcome other than Printed cancels the job so it does not print
                        // later. If the cancel fails, the job is left to Windows and reported as
                        // printed.
                        if (outcome.Value.Outcome != PrintOutcome.Printed && !SetJob(h, jobId, 0, IntPtr.Zero, JobControlDelete))
                        {
                            Log.Write("Yazdırma işi Windows kuyruğundan silinemedi (" + document + ", hata "
                                + Marshal.GetLastWin32Error() + "); iş Windows'a bırakıldı.");
                            return (PrintOutcome.Printed, null);
                        }
                        return outcome.Value;
                    }
                    Thread.Sleep(PollMs);
                }
            }
            catch (Exception e)
            {
                // Any spooler error while watching is logged and reported as printed.
                Log.Write("Yazdırma işi izlenemedi (" + document + "): " + e.GetType().Name + " " + e.Message);
                return (PrintOutcome.Printed, null);
            }
            finally
            {
                if (h != IntPtr.Zero)
                {
                    ClosePrinter(h);
                }
            }
        }

        private static IntPtr Open(string printer)
        {
            if (!OpenPrinter(printer, out var h, IntPtr.Zero))
            {
                // Constructed without arguments, the exception picks up the last error that
                // OpenPrinter set.
                throw new System.ComponentModel.Win32Exception();
            }
            return h;
        }

        /// <summary>
        /// Level 2 query. Only the status, attributes and job count are copied out of the buffer.
        /// </summary>
        private static (uint Status, uint Attributes, uint JobsCount) Info(IntPtr h) => Read(
            (IntPtr b, int size, out int needed) => GetPrinter(h, 2, b, size, out needed),
            b =>
            {
                var info = Marshal.PtrToStructure<PRINTER_INFO_2>(b);
                return (info.Status, info.Attributes, info.cJobs);
            });

        private static List<(int Id, string Name, uint Status)> Jobs(IntPtr h)
        {
            var count = 0;
            // count is captured by the closure and set by each EnumJobs call, so the read step
            // sees the value from the successful call. Up to 255 jobs are listed, starting at
            // position 0.
            return Read(
                (IntPtr b, int size, out int needed) => EnumJobs(h, 0, 255, 1, b, size, out needed, out count),
                b =>
                {
                    var list = new List<(int, string, uint)>();
                    var stride = Marshal.SizeOf<JOB_INFO_1>();
                    for (var i = 0; i < count; i++)
                    {
                        var info = Marshal.PtrToStructure<JOB_INFO_1>(b + i * stride);
                        // Strings are copied here because Read frees the buffer as soon as this
                        // delegate returns.
                        list.Add((info.JobId, Marshal.PtrToStringUni(info.pDocument), info.Status));
                    }
                    return list;
                });
        }

        /// <summary>
        /// ERROR_INVALID_PARAMETER from GetJob becomes null, which Decide reads as not present and
        /// so as Printed. Other errors propagate.
        /// </summary>
        private static uint? JobStatus(IntPtr h, int id)
        {
            try
            {
                // Kuyruktan o arada silinmiş iş bozukluk sayılmıyor.
                return Read(
                    (IntPtr b, int size, out int needed) => GetJob(h, id, 1, b, size, out needed),
                    b => Marshal.PtrToStructure<JOB_INFO_1>(b).Status);
            }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == ErrorInvalidParameter)
            {
                return null;
            }
        }

        /// <summary>
        /// The first call, with no buffer, only learns the needed size. Each attempt allocates that
        /// size (at least 1 byte); on ERROR_INSUFFICIENT_BUFFER it retries with the newly reported
        /// size. The fourth failed attempt, or any other error, throws. The buffer is freed after
        /// read returns, so read must copy out everything it needs.
        /// </summary>
        private static T Read<T>(Fill fill, Func<IntPtr, T> read)
        {
            fill(IntPtr.Zero, 0, out var needed);
            for (var attempt = 0; ; attempt++)
            {
                var buffer = Marshal.AllocHGlobal(Math.Max(needed, 1));
                try
                {
                    if (fill(buffer, needed, out var filled))
                    {
                        return read(buffer);
                    }
                    var error = Marshal.GetLastWin32Error();
                    if (error != ErrorInsufficientBuffer || attempt >= 3)
                    {
                        throw new System.ComponentModel.Win32Exception(error);
                    }
                    needed = filled;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        /// <summary>
        /// Field order mirrors the native PRINTER_INFO_2 layout so that PtrToStructure places
        /// Attributes, Status and cJobs at the right offsets. Reordering the fields breaks those
        /// reads.
        /// </summary>
        private struct PRINTER_INFO_2
        {
            public IntPtr pServerName;
            public IntPtr pPrinterName;
            public IntPtr pShareName;
            public IntPtr pPortName;
            public IntPtr pDriverName;
            public IntPtr pComment;
            public IntPtr pLocation;
            public IntPtr pDevMode;
            public IntPtr pSepFile;
            public IntPtr pPrintProcessor;
            public IntPtr pDatatype;
            public IntPtr pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        /// <summary>
        /// Mirrors the native JOB_INFO_1 layout. Its marshalled size is also the stride between the
        /// entries that EnumJobs returns.
        /// </summary>
        private struct JOB_INFO_1
        {
            public int JobId;
            public IntPtr pPrinterName;
            public IntPtr pMachineName;
            public IntPtr pUserName;
            public IntPtr pDocument;
            public IntPtr pDatatype;
            public IntPtr pStatus;
            public uint Status;
            public uint Priority;
            public uint Position;
            public uint TotalPages;
            public uint PagesPrinted;
            public ushort Year;
            public ushort Month;
            public ushort DayOfWeek;
            public ushort Day;
            public ushort Hour;
            public ushort Minute;
            public ushort Second;
            public ushort Milliseconds;
        }
    }
}
