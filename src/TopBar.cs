/*
 * Draws a one-line bar docked at the top of its parent and turns clicks on text links into string
 * ids through Clicked. Each paint rebuilds the clickable item list; mouse handlers then hit-test
 * against the rectangles from the most recent paint. Callers push state through SetPrinter,
 * SetScreen and SetFullscreen, which repaint only when something changed. The font is created
 * whenever the parent or DPI changes, and until then only the background and bottom line are
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DorreVel.Kasa
{
    internal sealed class TopBar : Control
    {
        public static readonly Color Ok = Color.FromArgb(74, 194, 120);
        public static readonly Color Warn = Color.FromArgb(230, 170, 60);
        public static readonly Color Bad = Color.FromArgb(224, 90, 80);
        public static readonly Color Idle = Color.FromArgb(130, 140, 150);
        static readonly Color Back = Color.FromArgb(12, 27, 41);
        /// <summary>
        /// Alpha 70 keeps the bottom divider line faint against the background.
        /// </summary>
        static readonly Color Line = Color.FromArgb(70, 217, 181, 122);
        static readonly Color TextColor = Color.FromArgb(245, 242, 234);
        static readonly Color Gold = Color.FromArgb(217, 181, 122);
        static readonly Color GoldHover = Color.FromArgb(240, 212, 160);

        /// <summary>
        /// One clickable link. Bounds are in control coordinates and are recalculated on every
        /// paint.
        /// </summary>
        sealed class Item
        {
            public string Id;
            public string Text;
            public Rectangle Bounds;
        }

        private Color printerColor = Idle;
        private string printerText;
        private string screenText;
        /// <summary>
        /// Id of the item under the mouse, or null. It drives the hover color and underline.
        /// </summary>
        private string hover;
        private bool showPrinter;
        private bool fullscreen;
        private Font font;
        /// <summary>
        /// Filled only by OnPaint and read by Hit, so clicks land on what was last drawn.
        /// </summary>
        readonly List<Item> items = new List<Item>();
        readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// Tooltip text now shown. Comparing against it keeps the tooltip from being shown again on
        /// every mouse move.
        /// </summary>
        private string tipFor;

        /// <summary>
        /// Raised with the item id, for example "settings", "test" or "printer".
        /// </summary>
        public event Action<string> Clicked;

        public TopBar()
        {
            Dock = DockStyle.Top;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Back;
            TabStop = false;
        }

        /// <summary>
        /// The printer area is drawn only when visible is true and text is non-empty.
        /// </summary>
        public void SetPrinter(bool visible, string text, Color color)
        {
            if (showPrinter == visible && printerText == text && printerColor == color) return;
            showPrinter = visible; printerText = text; printerColor = color;
            Invalidate();
        }

        public void SetScreen(string text)
        {
            if (screenText == text) return;
            screenText = text;
            Invalidate();
        }

        public void SetFullscreen(bool on)
        {
            if (fullscreen == on) return;
            fullscreen = on;
            Invalidate();
        }

        /// <summary>
        /// The old font is disposed before it is replaced. The height is set here, so the bar's
        /// size follows the current scale.
        /// </summary>
        void Rescale()
        {
            if (font != null) font.Dispose();
            font = new Font("Segoe UI", Browser.Scale(this, 12), GraphicsUnit.Pixel);
            Height = Browser.Scale(this, 30);
            Invalidate();
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            Rescale();
        }

        protected override void OnDpiChangedAfterParent(EventArgs e)
        {
            base.OnDpiChangedAfterParent(e);
            Rescale();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Back);
            using (var pen = new Pen(Line))
                g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
            // Without a font the items list is left as it was, so nothing is measured or drawn.
            if (font == null) return;
            items.Clear();
            var inset = Browser.Scale(this, 12);
            var gap = Browser.Scale(this, 16);
            var mid = Height / 2;
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

            // Right-side links are laid out from the right edge leftwards, so "fullscreen" ends up
            // rightmost, with "about" and then "settings" to its left.
            var right = Width - inset;
            foreach (var def in new[] {
                new { Id = "fullscreen", T = fullscreen ? "Tam Ekrandan Çık" : "Tam Ekran" },
                new { Id = "about", T = "Hakkında" },
                new { Id = "settings", T = "Ayarlar" } })
            {
                var w = TextRenderer.MeasureText(g, def.T, font, Size.Empty, flags).Width;
                right -= w;
                items.Add(new Item { Id = def.Id, Text = def.T, Bounds = new Rectangle(right, 0, w, Height) });
                right -= gap;
            }

            if (!string.IsNullOrEmpty(screenText))
            {
                var w = TextRenderer.MeasureText(g, screenText, font, Size.Empty, flags).Width;
                // Screen text is drawn only if at least inset plus a scaled 240 stays free on its
                // left; otherwise it is skipped entirely, not truncated.
                if (right - w > inset + Browser.Scale(this, 240))
                {
                    right -= w;
                    TextRenderer.DrawText(g, screenText, font,
                        new Rectangle(right, 0, w, Height), TextColor, flags);
                    right -= gap * 2;
                }
            }

            if (showPrinter && !string.IsNullOrEmpty(printerText))
            {
                var dot = Browser.Scale(this, 8);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(printerColor))
                    g.FillEllipse(brush, inset, mid - dot / 2, dot, dot);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;

                var x = inset + dot + Browser.Scale(this, 8);
                var pTest = new { Id = "test", Text = "Test" };
                var pCfg = new { Id = "printer", Text = "Ayar" };
                var buttonsWidth = TextRenderer.MeasureText(g, pTest.Text, font, Size.Empty, flags).Width + gap
                    + TextRenderer.MeasureText(g, pCfg.Text, font, Size.Empty, flags).Width + gap;
                // Printer text gets whatever width is left after space is set aside for both
                // buttons. It is clamped at zero, so in a narrow bar the text shrinks to an
                // ellipsis.
                var avail = Math.Max(0, right - gap - x - buttonsWidth);
                var w = Math.Min(TextRenderer.MeasureText(g, printerText, font, Size.Empty, flags).Width, avail);
                TextRenderer.DrawText(g, printerText, font, new Rectangle(x, 0, w, Height),
                    TextColor, flags | TextFormatFlags.EndEllipsis);
                x += w + gap;
                foreach (var def in new[] { pTest, pCfg })
                {
                    var dw = TextRenderer.MeasureText(g, def.Text, font, Size.Empty, flags).Width;
                    // Buttons that would cross into the right-side area are dropped, and so is the
                    // one after any button that did not fit.
                    if (x + dw > right - gap) break;
                    items.Add(new Item { Id = def.Id, Text = def.Text, Bounds = new Rectangle(x, 0, dw, Height) });
                    x += dw + gap;
                }
            }

            // Links are drawn in one pass after layout. Only the hovered item is underlined, half
            // a font height below the vertical middle.
            foreach (var item in items)
            {
                bool hot = item.Id == hover;
                TextRenderer.DrawText(g, item.Text, font, item.Bounds, hot ? GoldHover : Gold, flags);
                if (hot)
                {
                    using (var pen = new Pen(GoldHover))
                    {
                        var uy = mid + font.Height / 2;
                        g.DrawLine(pen, item.Bounds.Left, uy, item.Bounds.Right - 1, uy);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first item whose rectangle contains the point. Item rectangles do not
        /// overlap, so order does not matter.
        /// </summary>
        Item Hit(Point p)
        {
            foreach (var item in items)
                if (item.Bounds.Contains(p)) return item;
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var hit = Hit(e.Location);
            Cursor = hit != null ? Cursors.Hand : Cursors.Default;
            var id = hit?.Id;
            if (id != hover) { hover = id; Invalidate(); }
            // Each id has a fixed tooltip; areas with no item give null, which hides the tip.
            var tipText = id == "test" ? "Test fişi yazdır"
                : id == "printer" ? "Bu bilgisayarın yazıcı ayarı"
                : id == "fullscreen" ? "Tam ekran (F11)"
                : id == "settings" ? "Cihaz Ayarları (Ctrl+,)"
                : id == "about" ? "Hakkında (F1)" : null;
            if (tipText != tipFor)
            {
                tipFor = tipText;
                if (tipText == null) tip.Hide(this);
                else tip.Show(tipText, this, e.X, Height + Browser.Scale(this, 4), 2500);
            }
        }

        /// <summary>
        /// Clears hover and the tooltip so that no link stays highlighted after the mouse leaves.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            tipFor = null;
            tip.Hide(this);
            if (hover != null) { hover = null; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only left clicks raise Clicked, and only when they land on an item.
            if (e.Button != MouseButtons.Left) return;
            var hit = Hit(e.Location);
            if (hit != null && Clicked != null) Clicked(hit.Id);
        }

        /// <summary>
        /// The tooltip and the current font are disposed along with the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tip.Dispose();
                if (font != null) font.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
