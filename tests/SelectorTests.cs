/*
 * Checks the region selector's editing: selecting by drag, moving the selection, drawing
 * rectangles and arrowed lines, adding, editing, dragging and removing text, undo and redo, and
 * how Escape backs out one step at a time. Drags and clicks are given in canvas coordinates, while
 * annotation locations and output pixels are selection-local, so canvas (x, y) maps to (x -
 * selection.X, y - selection.Y).
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace SaaS.OfficialWebSite.Screenshot.Tests
{
    public class SelectorTests
    {
        private static readonly Color Blue = AnnotationHelper.PresetColors[3];

        [Fact]
        public void DragSelectsAClickResetsAndTheMoveToolCarriesThePixelsToTheEdge()
        {
            using (RegionSelectForm form = Ui.OpenSelector())
            {
                // A drag of 3 pixels on each axis is expected to count as a click, leaving no
                // selection and no toolbar.
                Ui.Drag(form, 50, 50, 53, 53);
                Assert.Equal(Rectangle.Empty, Ui.Get<Rectangle>(form, "_selection"));
                Assert.False(Ui.Get<Panel>(form, "_toolbar").Visible);

                Ui.Drag(form, 50, 50, 150, 100);
                Assert.Equal(new Rectangle(50, 50, 100, 50), Ui.Get<Rectangle>(form, "_selection"));
                Panel toolbar = Ui.Get<Panel>(form, "_toolbar");
                Assert.True(toolbar.Visible);
                // 108 is 8 pixels below the selection's bottom edge at 100.
                Assert.Equal(108, toolbar.Top);

                Ui.Call(form, "OnColorPicked", Blue);
                Ui.Drag(form, 60, 60, 80, 80);
                Ui.Button(form, "移动").PerformClick();
                Ui.Drag(form, 100, 75, 900, 900);
                // The drag of (800, 825) is expected to stop where the selection's right and
                // bottom edges reach 400 and 300; the blue rectangle at selection-local (10,10) to
                // (30,30) moves with it, so (10,20) on its left side stays blue.
                Assert.Equal(new Rectangle(300, 250, 100, 50), Ui.Get<Rectangle>(form, "_selection"));
                using (Bitmap output = Ui.Pin(form))
                    Assert.True(Ui.IsNear(output.GetPixel(10, 20), Blue));
            }
        }

        [Fact]
        public void RectanglesAndLinesAreDrawnInTheChosenColourAndArrowStyle()
        {
            using (RegionSelectForm form = Ui.OpenSelector())
            {
                Ui.Drag(form, 50, 50, 350, 250);
                Ui.Call(form, "OnColorPicked", Blue);
                // Dragged up and left, the rectangle still becomes (70,70) sized 50 by 30 once
                // DrawShape sorts the corners, selection-local (20,20) to (70,50): (20,35) is on
                // its left side and (45,35) inside the unfilled outline.
                Ui.Drag(form, 120, 100, 70, 70);
                Ui.Button(form, "直线").PerformClick();
                Ui.Button(form, "↔").PerformClick();
                Ui.Drag(form, 200, 200, 300, 200);
                // A click with a shape tool draws nothing and leaves no undo step.
                Ui.Drag(form, 100, 220, 100, 220);
                Assert.Equal(2, Ui.Get<ICollection>(form, "_undoStack").Count);

                using (Bitmap output = Ui.Pin(form))
                {
                    Assert.True(Ui.IsNear(output.GetPixel(20, 35), Blue));
                    Assert.True(Ui.IsNear(output.GetPixel(45, 35), Color.Gray));
                    Assert.True(Ui.IsNear(output.GetPixel(200, 150), Blue));
                    // Arrow heads at both ends stand out beside the line.
                    Assert.True(Ui.IsNear(output.GetPixel(240, 153), Blue));
                    // The line runs selection-local from (150,150) to (250,150); each arrow head
                    // reaches 14 cos 25° ≈ 12.7 back along it and 14 sin 25° ≈ 5.9 to each side,
                    // so (240,153) falls inside the head at (250,150) and (160,153) inside the one
                    // at (150,150).
                    Assert.True(Ui.IsNear(output.GetPixel(160, 153), Blue));
                    // Halfway along, 3 pixels off the 3-pixel-wide line, there is no head, so the
                    // capture shows through.
                    Assert.True(Ui.IsNear(output.GetPixel(200, 153), Color.Gray));
                }
            }
        }

        [Fact]
        public void TextIsAddedEditedDraggedRemovedAndGoesIntoTheOutput()
        {
            using (RegionSelectForm form = Ui.OpenSelector())
            {
                Ui.Drag(form, 50, 50, 350, 250);
                List<TextAnnotation> texts = Ui.Get<List<TextAnnotation>>(form, "_textAnnotations");
                Ui.Button(form, "文字").PerformClick();
                Ui.Mouse(form, "Canvas_MouseDown", 100, 100);
                Ui.Type(form, "标注");
                // (105,105) falls in the first text's box, so that text is edited rather than
                // joined by a new one; (100,200) is clear of it and adds the second.
                Ui.Mouse(form, "Canvas_MouseDown", 105, 105);
                Ui.Type(form, "改好");
                Ui.Mouse(form, "Canvas_MouseDown", 100, 200);
                Ui.Type(form, "删");
                Assert.Equal(new[] { "改好", "删" }, texts.ConvertAll(t => t.Text));

                Ui.Button(form, "移动").PerformClick();
                Ui.Drag(form, 105, 105, 205, 155);
                // The text placed at canvas (100,100) sits at selection-local (50,50); dragging by
                // (100,50) takes it to (150,100).
                Assert.Equal(new Point(150, 100), texts[0].Location);
                Ui.Mouse(form, "Canvas_MouseDoubleClick", 105, 205);
                Ui.Type(form, "");
                // Typing an empty text after the double-click on the second annotation is expected
                // to remove it.
                Assert.Single(texts);

                using (Bitmap output = Ui.Pin(form))
                {
                    // No colour was picked in this test, so the text is expected in preset 0.
                    Color red = AnnotationHelper.PresetColors[0];
                    Assert.Contains(Pixels(output, new Rectangle(150, 100, 40, 25)), c => Ui.IsNear(c, red));
                    Assert.DoesNotContain(Pixels(output, new Rectangle(50, 150, 40, 25)), c => Ui.IsNear(c, red));
                }
            }
        }

        [Fact]
        public void UndoAndRedoStepThroughShapesAndTextChanges()
        {
            using (RegionSelectForm form = Ui.OpenSelector())
            {
                Ui.Drag(form, 50, 50, 350, 250);
                Ui.Call(form, "OnColorPicked", Blue);
                Ui.Drag(form, 60, 60, 100, 100);
                Ui.Key(form, Keys.Control | Keys.Z);
                // The rectangle from canvas (60,60) to (100,100) lies at selection-local (10,10)
                // to (50,50), so (10,20) is on its left side.
                Assert.True(Ui.IsNear(Ui.Get<Bitmap>(form, "_workingImage").GetPixel(10, 20), Color.Gray));
                Ui.Key(form, Keys.Control | Keys.Y);
                Assert.True(Ui.IsNear(Ui.Get<Bitmap>(form, "_workingImage").GetPixel(10, 20), Blue));

                List<TextAnnotation> texts = Ui.Get<List<TextAnnotation>>(form, "_textAnnotations");
                Ui.Button(form, "文字").PerformClick();
                Ui.Mouse(form, "Canvas_MouseDown", 200, 200);
                Ui.Type(form, "一");
                Ui.Mouse(form, "Canvas_MouseDown", 205, 205);
                Ui.Type(form, "二");
                Ui.Key(form, Keys.Control | Keys.Z);
                Assert.Equal("一", texts[0].Text);
                // Ctrl+Shift+Z is expected to redo just as Ctrl+Y does.
                Ui.Key(form, Keys.Control | Keys.Shift | Keys.Z);
                Assert.Equal("二", texts[0].Text);
                Ui.Key(form, Keys.Control | Keys.Z);
                Ui.Key(form, Keys.Control | Keys.Y);
                Assert.Equal("二", texts[0].Text);

                Ui.Button(form, "移动").PerformClick();
                Ui.Drag(form, 205, 205, 255, 215);
                Ui.Key(form, Keys.Control | Keys.Z);
                Assert.Equal(new Point(150, 150), texts[0].Location);
                Ui.Key(form, Keys.Control | Keys.Y);
                // The text at selection-local (150,150) dragged by (50,10) goes to (200,160), and
                // undo and redo move it between the two.
                Assert.Equal(new Point(200, 160), texts[0].Location);

                Ui.Button(form, "文字").PerformClick();
                Ui.Mouse(form, "Canvas_MouseDown", 255, 215);
                Ui.Type(form, "");
                // An empty text on an existing annotation deletes it, and that deletion is itself
                // one undo step.
                Assert.Empty(texts);
                Ui.Key(form, Keys.Control | Keys.Z);
                Assert.Equal("二", texts[0].Text);
                Ui.Key(form, Keys.Control | Keys.Y);
                Assert.Empty(texts);

                // Ctrl+Z while a text is being edited leaves the annotation under edit in place.
                Ui.Mouse(form, "Canvas_MouseDown", 100, 100);
                Ui.Type(form, "三");
                Ui.Mouse(form, "Canvas_MouseDown", 105, 105);
                Ui.Key(form, Keys.Control | Keys.Z);
                Ui.Type(form, "四");
                Assert.Equal("四", texts[0].Text);
            }
        }

        [Fact]
        public void EscapeBacksOutOfShapeTextEditAndTextDragBeforeClosing()
        {
            using (RegionSelectForm form = Ui.OpenSelector())
            {
                Ui.Drag(form, 50, 50, 350, 250);
                List<TextAnnotation> texts = Ui.Get<List<TextAnnotation>>(form, "_textAnnotations");
                Ui.Button(form, "文字").PerformClick();
                Ui.Mouse(form, "Canvas_MouseDown", 100, 100);
                Ui.Type(form, "字");
                // Keys must reach the form again, not the hidden editor.
                Assert.False(Ui.Get<TextBox>(form, "_inlineEditor").Focused);
                // The click at (100,200) opens a new, empty edit, and the Escape after it is
                // expected to drop only that edit, so the committed text stays.
                Ui.Mouse(form, "Canvas_MouseDown", 100, 200);
                Ui.Key(form, Keys.Escape);
                Assert.Single(texts);

                Ui.Button(form, "移动").PerformClick();
                Ui.Mouse(form, "Canvas_MouseDown", 105, 105);
                Ui.Mouse(form, "Canvas_MouseMove", 205, 205);
                Ui.Key(form, Keys.Escape);
                Ui.Mouse(form, "Canvas_MouseUp", 205, 205);
                // Escape in mid-drag returns the text to its start, selection-local (50,50), and
                // the toolbar still shown means the selector stayed open.
                Assert.Equal(new Point(50, 50), texts[0].Location);
                Assert.True(Ui.Get<Panel>(form, "_toolbar").Visible);

                Ui.Button(form, "矩形").PerformClick();
                Ui.Mouse(form, "Canvas_MouseDown", 100, 150);
                Ui.Mouse(form, "Canvas_MouseMove", 200, 200);
                Ui.Key(form, Keys.Escape);
                Ui.Mouse(form, "Canvas_MouseUp", 200, 200);
                // The count stays at one, so the rectangle cancelled in mid-drag added no step.
                Assert.Single(Ui.Get<ICollection>(form, "_undoStack"));
                Assert.True(form.Visible);

                // With nothing left in progress, Escape closes the selector with
                // DialogResult.Cancel.
                Ui.Key(form, Keys.Escape);
                Assert.Equal(DialogResult.Cancel, form.DialogResult);
                Assert.True(form.IsDisposed);
            }
        }

        /// <summary>
        /// Yields pixels row by row; Right and Bottom are exclusive, so a 40 by 25 area yields 1000
        /// colours.
        /// </summary>
        private static IEnumerable<Color> Pixels(Bitmap image, Rectangle area)
        {
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                    yield return image.GetPixel(x, y);
        }
    }
}
