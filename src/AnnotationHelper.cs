using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SaaS.OfficialWebSite.Screenshot
{
    internal enum AnnotationTool
    {
        MoveSelection,
        Rectangle,
        Line,
        Text
    }

    internal enum LineArrowStyle
    {
        None,
        ArrowOneWay,
        Both
    }

    /// <summary>
    /// A text annotation, kept apart from the pixels until output. Location is its top-left
    /// corner in selection-local coordinates.
    /// </summary>
    internal sealed class TextAnnotation
    {
        public string Text { get; set; }
        public Point Location { get; set; }
        public Color Color { get; set; }
    }

    /// <summary>
    /// Draws shapes and text the same way on the canvas preview and into the output bitmap.
    /// </summary>
    internal static class AnnotationHelper
    {
        private const float ShapePenWidth = 3f;
        private const float ArrowHeadLength = 14f;
        /// <summary>Shapes whose drag is shorter than this on both axes are taken for a click.</summary>
        private const int MinShapeSize = 3;

        public static readonly Color[] PresetColors =
        {
            Color.FromArgb(230, 40, 40),
            Color.FromArgb(255, 200, 0),
            Color.FromArgb(40, 190, 80),
            Color.FromArgb(30, 140, 255),
            Color.White,
            Color.Black
        };

        // Typographic layout adds no padding, so the measured box is the box the text fills.
        public static readonly StringFormat TextStringFormat = new StringFormat(StringFormat.GenericTypographic);

        public static Font CreateTextFont()
        {
            return new Font("Microsoft YaHei UI", 18f, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        public static Rectangle GetTextBounds(Graphics g, string text, Point topLeft)
        {
            using (Font font = CreateTextFont())
            {
                SizeF size = g.MeasureString(text, font, PointF.Empty, TextStringFormat);
                return new Rectangle(topLeft, Size.Ceiling(size));
            }
        }

        public static void DrawText(Graphics g, string text, Point topLeft, Color color)
        {
            using (Font font = CreateTextFont())
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.DrawString(text, font, brush, topLeft, TextStringFormat);
            }
        }

        /// <summary>
        /// Returns the index of the topmost annotation whose box holds the point, or -1.
        /// </summary>
        public static int HitTestText(Graphics g, List<TextAnnotation> annotations, Point point)
        {
            // Later annotations are drawn over earlier ones, so the search runs from the end.
            for (int i = annotations.Count - 1; i >= 0; i--)
            {
                if (GetTextBounds(g, annotations[i].Text, annotations[i].Location).Contains(point))
                    return i;
            }
            return -1;
        }

        public static void CommitAllText(Bitmap image, List<TextAnnotation> annotations)
        {
            using (Graphics g = Graphics.FromImage(image))
            {
                foreach (TextAnnotation item in annotations)
                    DrawText(g, item.Text, item.Location, item.Color);
            }
        }

        public static bool IsValidShape(AnnotationTool tool, Point start, Point end)
        {
            return (tool == AnnotationTool.Rectangle || tool == AnnotationTool.Line) &&
                (Math.Abs(end.X - start.X) >= MinShapeSize || Math.Abs(end.Y - start.Y) >= MinShapeSize);
        }

        public static void DrawShape(Graphics g, AnnotationTool tool, Point start, Point end, Color color, LineArrowStyle arrowStyle)
        {
            SmoothingMode oldMode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(color, ShapePenWidth))
            using (SolidBrush brush = new SolidBrush(color))
            {
                if (tool == AnnotationTool.Rectangle)
                {
                    // The drag may go in any direction, so the corners are sorted first.
                    g.DrawRectangle(pen, Math.Min(start.X, end.X), Math.Min(start.Y, end.Y),
                        Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
                }
                else if (tool == AnnotationTool.Line)
                {
                    g.DrawLine(pen, start, end);
                    if (arrowStyle != LineArrowStyle.None)
                        DrawArrowHead(g, brush, start, end);
                    if (arrowStyle == LineArrowStyle.Both)
                        DrawArrowHead(g, brush, end, start);
                }
            }
            g.SmoothingMode = oldMode;
        }

        public static void CommitShape(Bitmap image, AnnotationTool tool, Point start, Point end, Color color, LineArrowStyle arrowStyle)
        {
            using (Graphics g = Graphics.FromImage(image))
            {
                DrawShape(g, tool, start, end, color, arrowStyle);
            }
        }

        private static void DrawArrowHead(Graphics g, Brush brush, Point from, Point tip)
        {
            // A filled triangle with its point at tip, its sides 25 degrees either side of the line.
            double angle = Math.Atan2(tip.Y - from.Y, tip.X - from.X);
            const double spread = Math.PI * 25 / 180;
            g.FillPolygon(brush, new[]
            {
                new PointF(tip.X, tip.Y),
                new PointF(tip.X - ArrowHeadLength * (float)Math.Cos(angle - spread), tip.Y - ArrowHeadLength * (float)Math.Sin(angle - spread)),
                new PointF(tip.X - ArrowHeadLength * (float)Math.Cos(angle + spread), tip.Y - ArrowHeadLength * (float)Math.Sin(angle + spread))
            });
        }
    }
}
