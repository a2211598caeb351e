using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;

namespace DorreVel.Kasa;

/// <summary>Windows printer enumeration.</summary>
static class LocalPrinters
{
    /// <summary>Offline printers stay in the list, marked as offline with the reported problem.</summary>
    public static List<Dictionary<string, object>> List()
    {
        string? defaultPrinter = null;
        // Reading the default printer can throw when the spooler is unavailable; the list is still
        // returned, just with no default marked.
        try { defaultPrinter = new PrinterSettings().PrinterName; }
        catch (Exception ex) { Log.Write("Varsayılan yazıcı okunamadı: " + ex.GetType().Name); }
        return PrinterSettings.InstalledPrinters.Cast<string>().Select(n =>
        {
            // The spooler is queried once for each printer, so a long list costs one call per
            // entry.
            string? problem = Problem(n);
            return new Dictionary<string, object?>
            {
                ["name"] = n,
                ["isDefault"] = string.Equals(n, defaultPrinter, StringComparison.OrdinalIgnoreCase),
                ["offline"] = problem is not null,
                ["problem"] = problem,
            };
        }).ToList();
    }

    public static bool Exists(string? name) =>
        !string.IsNullOrEmpty(name) &&
        PrinterSettings.InstalledPrinters.Cast<string>().Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>False when the printer is not installed. Otherwise true, with the spooler's
    /// problem for it; the problem stays null when the spooler could not be asked.</summary>
    public static bool Check(string name, out string? problem)
    {
        problem = null;
        if (!Exists(name)) return false;
        problem = Problem(name);
        return true;
    }

    /// <summary>
    /// Holds the last error seen from the spooler, so that a repeating failure is written to the
    /// log only once. It is cleared on the next successful query, which means the same error is
    /// logged again if it comes back later.
    /// </summary>
    private static string? lastError;

    /// <summary>A failure to query the spooler is logged once per distinct error and then counts
    /// as no known problem.</summary>
    private static string? Problem(string name)
    {
        try
        {
            string? p = Spooler.Problem(name);
            lastError = null;
            return p;
        }
        catch (Exception ex)
        {
            // The type and message together form the key, so a different message for the same type
            // is logged too.
            string key = ex.GetType().Name + " " + ex.Message;
            if (key != lastError) Log.Write("Yazıcı durumu okunamadı (" + name + "): " + key);
            lastError = key;
            return null;
        }
    }
}
