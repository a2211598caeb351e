using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DorreVel.Kasa;

/// <summary>Draws receipt lines prepared by the server. Prices, totals and labels are decided
/// there and only drawn here.</summary>
static class ReceiptPrinter
{
    private const float Gap = 4;

    /// <summary>Downloaded shop logos by URL. Bounded so a long-running app cannot grow without
    /// limit.</summary>
    private static readonly Dictionary<string, byte[]> ImageCache = new();

    public static (PrintOutcome, string?) Print(string printer, long jobId, int paperWidth, object[] lines)
    {
        var rows = lines.OfType<Dictionary<string, object?>>().ToList();
        var images = LoadImages(rows);
        string doc = "DorreVel #" + jobId;
        HashSet<int> before;
        try
        {
            // The document name includes the job id, so this print can be picked out of the
            // spooler queue from jobs left by earlier prints.
            using var printDocument = new PrintDocument();
            printDocument.PrinterSettings.PrinterName = printer;
            // IsValid is false once the printer has been uninstalled. The caller keeps such a job
            // queued rather than failing it.
            if (!printDocument.PrinterSettings.IsValid) throw new PrinterMissingException();
            printDocument.DocumentName = doc;
            // The spooler's job ids are taken before printing, so Watch can tell the job this call
            // creates from jobs that were already there.
            before = Spooler.JobIds(printer, doc);
            // The standard controller shows no progress dialog. The job's fate is read from the
            // spooler afterwards.
            printDocument.PrintController = new StandardPrintController();
            printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            int next = 0;
            printDocument.PrintPage += (_, e) =>
            {
                next = Render(e, rows, next, paperWidth, images);
                // next is carried from page to page, so each PrintPage call continues from the
                // first row the previous page did not fit.
                e.HasMorePages = next < rows.Count;
            };
            printDocument.Print();
        }
        finally
        {
            // The bitmaps are disposed even if printing throws. The cached bytes stay, so later
            // receipts can decode them again.
            foreach (Image image in images.Values) image.Dispose();
        }
        return Spooler.Watch(printer, doc, before);
    }

    /// <summary>Fetches and decodes every distinct logo once, outside the pagination loop so a page
    /// boundary never repeats a network request or a decode. An image that cannot be retrieved
    /// simply does not print; the receipt still goes out.</summary>
    private static Dictionary<string, Image> LoadImages(List<Dictionary<string, object?>> rows)
    {
        var result = new Dictionary<string, Image>();
        foreach (string? url in rows.Select(r => Json.Str(r, "image")).Where(u => !string.IsNullOrEmpty(u)).Distinct())
        {
            byte[]? bytes;
            lock (ImageCache) ImageCache.TryGetValue(url!, out bytes);
            if (bytes == null)
            {
                bytes = ClientApi.Image(url!);
                if (bytes == null) continue;
                lock (ImageCache)
                {
                    // When the cache grows past 8 logos, it is cleared completely rather than
                    // evicting one entry. This keeps it bounded at the cost of downloading again
                    // later.
                    if (ImageCache.Count > 8) ImageCache.Clear();
                    ImageCache[url!] = bytes;
                }
            }
            // A Bitmap needs its stream for as long as it lives, so the MemoryStream is
            // deliberately not disposed here.
            try { result[url!] = new Bitmap(new MemoryStream(bytes)); }
            catch (Exception ex)
            {
                // Dropped from the cache so a later receipt downloads it again.
                Log.Write("Fiş logosu okunamadı: " + ex.GetType().Name);
                lock (ImageCache) ImageCache.Remove(url!);
            }
        }
        return result;
    }

    /// <summary>Returns the index of the first row that did not fit on this page. A single row is
    /// always drawn, so a receipt whose lines are all enormous still makes progress instead of
    /// spooling pages forever.</summary>
    private static int Render(PrintPageEventArgs e, List<Dictionary<string, object?>> rows, int start, int paperWidth, Dictionary<string, Image> images)
    {
        Graphics g = e.Graphics!;
        RectangleF area = e.PageSettings.PrintableArea;
        // The width is capped at the paper's print width (48 mm on 58 mm paper, 72 mm otherwise).
        // Logical units are hundredths of an inch.
        float width = Math.Min(area.Width, (paperWidth == 58 ? 48f : 72f) / 25.4f * 100f);
        float height = area.Height;
        float y = 0;
        using var normal = new Font("Arial", 9);
        using var bold = new Font("Arial", 9, FontStyle.Bold);
        using var big = new Font("Arial", 12, FontStyle.Bold);
        using Pen rule = new(Color.Black, 1) { DashStyle = DashStyle.Dash };
        using var format = new StringFormat(StringFormatFlags.LineLimit);

        for (int i = start; i < rows.Count; i++)
        {
            var row = rows[i];
            float rowHeight;

            if (Json.Bool(row, "rule"))
            {
                rowHeight = 10;
                // The y > 0 condition lets the first row on a page always be drawn, even when it
                // is taller than the page.
                if (y + rowHeight > height && y > 0) return i;
                g.DrawLine(rule, 0, y + 5, width, y + 5);
            }
            else if (row.ContainsKey("image"))
            {
                // A logo that failed to load is skipped without using any height.
                if (images == null || !images.TryGetValue(Json.Str(row, "image") ?? "", out Image? image)) continue;
                // Sized from its own resolution, then fitted within 60% of the width and one inch
                // of height.
                SizeF native = new(image.Width * 100f / image.HorizontalResolution, image.Height * 100f / image.VerticalResolution);
                // Example: a 200×100 logo on 283.5 width: min(170.1/200, 100/100) = 0.85, so it
                // draws at 170×85.
                float scale = Math.Min(width * 0.6f / native.Width, 100f / native.Height);
                float imageWidth = native.Width * scale, imageHeight = native.Height * scale;
                rowHeight = imageHeight;
                if (y + rowHeight > height && y > 0) return i;
                string align = Json.Str(row, "align");
                float imageX = align == "left" ? 0 : align == "right" ? width - imageWidth : (width - imageWidth) / 2;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, imageX, y, imageWidth, imageHeight);
            }
            else if (row.TryGetValue("cols", out object? colsValue) && colsValue is object[] cols &&
                     cols.OfType<Dictionary<string, object?>>().Any())
            {
                // A table line. Widths are proportions of the paper, not character counts, so no
                // long item name can push the amount off the page.
                Font colFont = Json.Bool(row, "bold") ? bold : normal;
                var columns = cols.OfType<Dictionary<string, object?>>().ToList();
                float[] widths = ColumnWidths(g, colFont, columns, width);
                // Gap is taken off every column except the last, leaving space between columns.
                // The result never goes below 1, so a rectangle cannot have zero or negative
                // width.
                float[] slots = widths.Select((w, c) => Math.Max(1f, c == widths.Length - 1 ? w : w - Gap)).ToArray();
                rowHeight = colFont.GetHeight(g);
                for (int c = 0; c < columns.Count; c++)
                {
                    format.Alignment = Alignment(Json.Str(columns[c], "align"));
                    rowHeight = Math.Max(rowHeight, g.MeasureString(Text(Json.Str(columns[c], "text")), colFont, new SizeF(slots[c], 10000), format).Height);
                }
                if (y + rowHeight > height && y > 0) return i;
                float x = 0;
                for (int c = 0; c < columns.Count; c++)
                {
                    format.Alignment = Alignment(Json.Str(columns[c], "align"));
                    g.DrawString(Text(Json.Str(columns[c], "text")), colFont, Brushes.Black,
                        new RectangleF(x, y, slots[c], rowHeight), format);
                    x += widths[c];
                }
            }
            else if (row.ContainsKey("left"))
            {
                Font font = Json.Bool(row, "bold") ? bold : normal;
                string right = Json.Str(row, "right") ?? "";
                // The amount is measured first so a long label can never print under it.
                float rightWidth = right.Length == 0 ? 0 : g.MeasureString(right, font).Width;
                // The label always keeps at least 35% of the width, even if that means it overlaps
                // a very wide amount.
                float labelWidth = Math.Max(width * 0.35f, width - rightWidth - 6);
                string left = Text(Json.Str(row, "left"));
                format.Alignment = StringAlignment.Near;
                rowHeight = Math.Max(g.MeasureString(left, font, (int)labelWidth, format).Height, font.GetHeight(g));
                if (y + rowHeight > height && y > 0) return i;
                g.DrawString(left, font, Brushes.Black, new RectangleF(0, y, labelWidth, rowHeight), format);
                format.Alignment = StringAlignment.Far;
                // The amount is drawn right-aligned on the row's first line only, even when the
                // label wraps onto more lines.
                g.DrawString(right, font, Brushes.Black, new RectangleF(0, y, width, font.GetHeight(g) + 1), format);

                if (Json.Bool(row, "fill"))
                {
                    float labelRight = g.MeasureString(left, font).Width;
                    float fillLeft = labelRight + 4;
                    float fillRight = width - rightWidth - 4;
                    float fillY = y + font.GetHeight(g) / 2;
                    // A dotted leader is drawn only when the label fits on one line and there is
                    // more than 8 units of space to fill.
                    if (labelRight <= labelWidth && fillRight - fillLeft > 8)
                        g.DrawLine(rule, fillLeft, fillY, fillRight, fillY);
                }
            }
            else
            {
                int size = Size(row);
                // Every size of 2 or more uses the same 12 pt bold font. Sizes 1 and below use 9
                // pt.
                Font font = size >= 2 ? big : Json.Bool(row, "bold") ? bold : normal;
                string text = Text(Json.Str(row, "text"));
                format.Alignment = Alignment(Json.Str(row, "align"));
                rowHeight = g.MeasureString(text, font, (int)width, format).Height;
                if (y + rowHeight > height && y > 0) return i;
                g.DrawString(text, font, Brushes.Black, new RectangleF(0, y, width, rowHeight), format);
            }

            y += rowHeight + 1;
        }
        return rows.Count;
    }

    /// <summary>
    /// An empty string is replaced with a space, so its measured height is one line rather than
    /// zero.
    /// </summary>
    private static string Text(string? value) => string.IsNullOrEmpty(value) ? " " : value;

    private static StringAlignment Alignment(string? align) => align switch
    {
        "center" => StringAlignment.Center,
        "right" => StringAlignment.Far,
        _ => StringAlignment.Near,
    };

    /// <summary>A column's width in percent of the paper; 0 when missing or outside 0–100, so the
    /// column shares the remaining width.</summary>
    private static float Percent(Dictionary<string, object?> col)
    {
        return col.TryGetValue("w", out object? value) && value != null &&
               float.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out float p) &&
               p > 0 && p <= 100 ? p : 0;
    }

    /// <summary>Columns without a percentage get equal shares of what is left. The first column then
    /// gives up width so the others fit their text, but never below 30% of the paper.</summary>
    private static float[] ColumnWidths(Graphics g, Font font, List<Dictionary<string, object?>> cols, float width)
    {
        var widths = new float[cols.Count];
        int auto = 0;
        float fixedTotal = 0;
        for (int i = 0; i < cols.Count; i++)
        {
            float p = Percent(cols[i]);
            if (p > 0) { widths[i] = width * p / 100; fixedTotal += widths[i]; }
            else auto++;
        }
        // When the fixed percentages add up to more than 100, they are scaled down in proportion
        // so they fill the width exactly.
        if (fixedTotal > width)
        {
            for (int i = 0; i < widths.Length; i++) widths[i] *= width / fixedTotal;
            fixedTotal = width;
        }
        if (auto > 0)
            for (int i = 0; i < widths.Length; i++)
                if (widths[i] == 0) widths[i] = (width - fixedTotal) / auto;
        for (int c = 1; c < cols.Count; c++)
        {
            // Example: paper width 283 and first column 170: the first column can give away at
            // most 170 − 84.9 ≈ 85 units in total across the other columns.
            float want = Math.Min(g.MeasureString(Text(Json.Str(cols[c], "text")), font).Width + 1 + (c == cols.Count - 1 ? 0 : Gap) - widths[c], widths[0] - width * 0.3f);
            if (want > 0) { widths[0] -= want; widths[c] += want; }
        }
        return widths;
    }

    private static int Size(Dictionary<string, object?> row)
    {
        return row.TryGetValue("size", out object? v) && v != null && int.TryParse(Convert.ToString(v), out int n) ? n : 1;
    }
}
