/*
 * Builds the dark toolbar controls and paints the frame and labels drawn over the capture. Every
 * toolbar button comes from one flat-button factory; action, arrow-style and colour buttons then
 * change only its back colour or padding, and toggle state is shown by swapping that back colour
 * between Accent and the plain button colour. The size badge and centre hint measure their text
 * with the UI font, size a box around it, and share one fill-and-centre label routine.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SaaS.OfficialWebSite.Screenshot
{
    internal enum ToolbarActionKind
    {
        Copy,
        Save,
        Pin,
        Discard
    }

    /// <summary>
    /// Colours, controls and overlays shared by the region selector and pinned windows.
    /// </summary>
    internal static class ScreenshotTheme
    {
        public static readonly Color Accent = Color.FromArgb(0, 120, 215);
        public static readonly Color SurfaceCard = Color.FromArgb(32, 32, 36);
        /// <summary>
        /// Alpha 120 of 255 lets a little under half of what lies beneath show through the black.
        /// </summary>
        public static readonly Color DimOverlay = Color.FromArgb(120, 0, 0, 0);

        private static readonly Color ToolbarBack = Color.FromArgb(40, 40, 44);
        private static readonly Color ButtonBack = Color.FromArgb(62, 62, 68);
        private static readonly Color DiscardBack = Color.FromArgb(170, 50, 50);
        /// <summary>
        /// The separator's height is ButtonHeight - 8 = 22, which with its 4-pixel top and bottom
        /// margins fills the same 30-pixel row as a button.
        /// </summary>
        private const int ButtonHeight = 30;

        /// <summary>
        /// A new Font is made on every call; the drawing methods below dispose theirs with using,
        /// while each button keeps the one it is given.
        /// </summary>
        public static Font CreateUiFont()
        {
            return new Font("Microsoft YaHei UI", 9f);
        }

        public static void StyleToolbarPanel(Panel panel)
        {
            panel.BackColor = ToolbarBack;
            panel.ForeColor = Color.White;
            panel.Padding = new Padding(6);
        }

        /// <summary>
        /// Copy is the main action and takes the accent; discard is marked as destructive.
        /// </summary>
        public static Button CreateToolbarButton(string text, ToolbarActionKind kind)
        {
            Button button = CreateToolbarToggleButton(text, 56);
            if (kind == ToolbarActionKind.Copy)
                button.BackColor = Accent;
            else if (kind == ToolbarActionKind.Discard)
                button.BackColor = DiscardBack;
            return button;
        }

        /// <summary>
        /// The flat dark button that every toolbar button starts from.
        /// </summary>
        public static Button CreateToolbarToggleButton(string text, int width)
        {
            // Flat style with UseVisualStyleBackColor off and, below, a zero border size draws the
            // button as a plain block of BackColor.
            Button button = new Button
            {
                Text = text,
                Size = new Size(width, ButtonHeight),
                Margin = new Padding(2, 0, 2, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = ButtonBack,
                ForeColor = Color.White,
                Font = CreateUiFont(),
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        public static void SetToolbarToggleChecked(Button button, bool isChecked)
        {
            // Checked state lives only in the back colour; nothing here unmarks the other buttons
            // of a group, so callers set each one.
            button.BackColor = isChecked ? Accent : ButtonBack;
        }

        /// <summary>
        /// The three buttons come back through out parameters so the caller can wire their clicks;
        /// WrapContents false keeps them in one auto-sized row.
        /// </summary>
        public static FlowLayoutPanel CreateLineArrowStylePanel(out Button none, out Button oneWay, out Button both)
        {
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(6, 0, 0, 0),
                Padding = Padding.Empty
            };
            none = CreateToolbarToggleButton("—", 32);
            oneWay = CreateToolbarToggleButton("→", 32);
            both = CreateToolbarToggleButton("↔", 32);
            panel.Controls.AddRange(new Control[] { none, oneWay, both });
            return panel;
        }

        /// <summary>
        /// The owner paints the current colour, initialColor at first, as a strip near the
        /// bottom, so the label is kept in the top part of the button.
        /// </summary>
        public static Button CreateColorPickerButton(Color initialColor)
        {
            Button button = CreateToolbarToggleButton("颜色", 48);
            button.TextAlign = ContentAlignment.TopCenter;
            button.Padding = new Padding(0, 0, 0, 6);
            return button;
        }

        public static Panel CreateColorPresetStrip(Action<Color> onPicked)
        {
            FlowLayoutPanel strip = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            foreach (Color color in AnnotationHelper.PresetColors)
            {
                Panel swatch = new Panel
                {
                    BackColor = color,
                    Size = new Size(18, 18),
                    Margin = new Padding(3, 6, 3, 6),
                    BorderStyle = BorderStyle.FixedSingle,
                    Cursor = Cursors.Hand
                };
                // Each pass of the foreach gets its own color variable, so every swatch's click
                // hands onPicked the colour it shows.
                swatch.Click += delegate { onPicked(color); };
                strip.Controls.Add(swatch);
            }
            return strip;
        }

        public static Control CreateToolbarSeparator()
        {
            return new Panel
            {
                BackColor = Color.FromArgb(90, 90, 96),
                Size = new Size(1, ButtonHeight - 8),
                Margin = new Padding(6, 4, 6, 4)
            };
        }

        /// <summary>
        /// A thinner frame while dragging keeps within the small area that drags repaint.
        /// </summary>
        public static void DrawSelectionFrame(Graphics g, Rectangle selection, bool dragInProgress)
        {
            using (Pen pen = new Pen(Accent, dragInProgress ? 1 : 2))
            {
                // DrawRectangle with width w strokes from x to x + w, so starting one pixel out
                // and one wider puts the frame just outside the selection: for (50,50,100,50) the
                // sides run along x = 49 and x = 150.
                g.DrawRectangle(pen, selection.X - 1, selection.Y - 1, selection.Width + 1, selection.Height + 1);
            }
        }

        /// <summary>
        /// Draws the label just above the selection's top-left corner, or just inside it when
        /// there is no room above, kept on the canvas.
        /// </summary>
        public static void DrawSizeBadge(Graphics g, Rectangle selection, Rectangle canvas, string text)
        {
            using (Font font = CreateUiFont())
            {
                Size size = Size.Ceiling(g.MeasureString(text, font));
                // The badge is 8 wider and 2 taller than the text and sits above the selection:
                // text 60 by 17 over a selection at (50,50) gives a badge at (50,29) sized 68 by
                // 19.
                Rectangle badge = new Rectangle(selection.X, selection.Y - size.Height - 4, size.Width + 8, size.Height + 2);
                // For a selection at Y = 10 the same badge would start at -11, above a canvas
                // starting at 0, so it moves to Y = 14 inside the selection.
                if (badge.Top < canvas.Top)
                    badge.Y = selection.Y + 4;
                // The clamp keeps the badge's left edge between canvas.Left and canvas.Right -
                // badge.Width, so a selection near the right edge pulls the badge left.
                badge.X = Math.Max(canvas.Left, Math.Min(badge.X, canvas.Right - badge.Width));
                DrawLabel(g, badge, text, font);
            }
        }

        /// <summary>
        /// Draws the hint centred across the canvas, with its middle at the given fraction of the
        /// canvas height.
        /// </summary>
        public static void DrawCenterHint(Graphics g, Rectangle canvas, string text, float heightFraction)
        {
            using (Font font = CreateUiFont())
            {
                Size size = Size.Ceiling(g.MeasureString(text, font));
                Rectangle box = new Rectangle(0, 0, size.Width + 24, size.Height + 12);
                box.X = canvas.Left + (canvas.Width - box.Width) / 2;
                // On a 1920 by 1080 canvas at the origin, a 100 by 30 box with fraction 0.5 lands
                // at (910, 525), its middle at half the canvas height.
                box.Y = canvas.Top + (int)(canvas.Height * heightFraction) - box.Height / 2;
                DrawLabel(g, box, text, font);
            }
        }

        private static void DrawLabel(Graphics g, Rectangle box, string text, Font font)
        {
            using (SolidBrush back = new SolidBrush(Color.FromArgb(200, 20, 20, 24)))
            using (StringFormat centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.FillRectangle(back, box);
                g.DrawString(text, font, Brushes.White, box, centered);
            }
        }
    }
}
