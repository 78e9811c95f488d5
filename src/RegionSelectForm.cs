/*
 * Runs a full-screen, top-most capture overlay: the user drags out a region over a frozen, dimmed
 * screenshot, marks it up with rectangles, lines and text, then copies, saves or pins it. Mouse
 * handlers on one canvas panel move through three phases (Idle, Drawing, Ready). Once the
 * selection is Ready, the active tool decides whether a press moves the selection, drags a text
 * item, draws a shape or opens an inline text box. Shapes are burned into a cropped working
 * bitmap, while text items stay as a list in selection-local coordinates and are drawn into a
 * cloned bitmap only on export. Accepted shapes and each text add, edit, removal and move go onto
 * an undo stack whose entries own image snapshots. The toolbar is hidden during drags and placed
 * below the selection again afterwards, or above it when there is no room below.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace SaaS.OfficialWebSite.Screenshot
{
    /// <summary>
    /// 截屏选区 + 标注 + 应用内操作栏。
    /// </summary>
    internal sealed class RegionSelectForm : Form
    {
        /// <summary>
        /// Idle means there is no selection. Drawing means a press has started a new rectangle, and
        /// mouse-up then decides its fate. Ready means a selection of at least 5×5 exists and the
        /// tools are live. Nothing in the form leaves Ready, because Canvas_MouseDown returns early
        /// in that phase and no new region can be started over it.
        /// </summary>
        private enum Phase
        {
            Idle,
            Drawing,
            Ready
        }

        /// <summary>
        /// Undo and Redo switch on this value to decide which HistoryAction fields they read.
        /// </summary>
        private enum HistoryActionType
        {
            DrawShape,
            AddText,
            RemoveText,
            ModifyText,
            MoveText
        }

        /// <summary>
        /// The full frozen screenshot, the same size as the client area, so a canvas point is also
        /// a bitmap pixel. The form disposes it in Dispose.
        /// </summary>
        private readonly Bitmap _screenImage;
        /// <summary>
        /// A dimmed copy of the screenshot, built once and painted under everything, so only the
        /// selection shows true pixels.
        /// </summary>
        private readonly Bitmap _dimmedBase;
        private readonly Panel _canvas;
        private readonly Panel _toolbar;

        private Phase _phase = Phase.Idle;
        /// <summary>
        /// Kept in canvas coordinates. A width or height under 5 counts as no selection on the
        /// crop, export and editor paths.
        /// </summary>
        private Rectangle _selection = Rectangle.Empty;
        /// <summary>
        /// The press point of a new selection, fixed while _currentPoint follows the mouse;
        /// NormalizeRect turns the pair into _selection.
        /// </summary>
        private Point _startPoint;
        private Point _currentPoint;
        private bool _drawing;
        private bool _movingSelection;
        /// <summary>
        /// The cursor's offset from the selection's top-left at press time. It is subtracted on
        /// each move so the rectangle keeps the same point under the pointer.
        /// </summary>
        private Point _moveGrabOffset;
        /// <summary>
        /// The screenshot cropped to the selection when the selection is finished. Shapes are
        /// burned into it, and Undo replaces it with clones of snapshots. It is null before a
        /// selection is ready.
        /// </summary>
        private Bitmap _workingImage;

        private AnnotationTool _activeTool = AnnotationTool.MoveSelection;
        private Color _drawColor = AnnotationHelper.PresetColors[0];
        /// <summary>
        /// _shapeStart and _shapeCurrent are the selection-local ends of the shape under the mouse.
        /// _shapeDrawing marks a live preview that mouse-up commits and that Escape or a tool
        /// change drops.
        /// </summary>
        private bool _shapeDrawing;
        private Point _shapeStart;
        private Point _shapeCurrent;

        /// <summary>
        /// Text items in selection-local coordinates, painted live and baked into a bitmap only by
        /// CropSelection. History entries and the drag and edit state refer to them by list index.
        /// </summary>
        private readonly List<TextAnnotation> _textAnnotations = new List<TextAnnotation>();
        /// <summary>
        /// The last known toolbar bounds, refreshed on each placement, used to repaint the area the
        /// toolbar covered when a drag hides it.
        /// </summary>
        private Rectangle _toolbarBoundsBeforeDrag = Rectangle.Empty;

        /// <summary>
        /// DrawShape entries own a bitmap snapshot, which must be disposed whenever an entry is
        /// dropped; ClearHistory and PushUndoAction do this.
        /// </summary>
        private readonly Stack<HistoryAction> _undoStack = new Stack<HistoryAction>();
        private readonly Stack<HistoryAction> _redoStack = new Stack<HistoryAction>();

        /// <summary>
        /// One undo entry, with only the fields for its Type set. DrawShape uses the tool, both
        /// ends, the colour, the arrow style and the snapshot of the image before the shape. The
        /// text kinds use TextIndex and TextAnnotation, and MoveText adds OldPosition. As a struct
        /// it changes only through copies that are then pushed back onto a stack.
        /// </summary>
        private struct HistoryAction
        {
            public HistoryActionType Type;
            public AnnotationTool Tool;
            public Point ShapeStart;
            public Point ShapeEnd;
            public Color DrawColor;
            public LineArrowStyle ArrowStyle;
            public TextAnnotation TextAnnotation;
            public int TextIndex;
            public Point OldPosition;
            public Bitmap ImageSnapshot;
        }

        private Button _btnMove;
        private Button _btnRect;
        private Button _btnLine;
        private Button _btnText;

        private FlowLayoutPanel _lineArrowPanel;
        private Button _btnArrowNone;
        private Button _btnArrowOneWay;
        private Button _btnArrowBoth;
        private LineArrowStyle _lineArrowStyle = LineArrowStyle.None;

        private Button _btnColor;

        /// <summary>
        /// True only while HideToolbarForDrag has hidden the toolbar, so ShowToolbarAfterDrag never
        /// reveals a toolbar hidden for another reason.
        /// </summary>
        private bool _toolbarHiddenForDrag;

        /// <summary>
        /// A press on a text item with the move tool sets _textDragIndex and the start point.
        /// _draggingText becomes true only after the mouse passes TextDragThreshold, so a plain
        /// click neither moves nor records anything. An index of -1 means no pending drag.
        /// </summary>
        private bool _draggingText;
        private Point _textDragGrabOffset;
        private Point _textDragStartLocal;
        private Point _textDragOriginalPosition;
        private int _textDragIndex = -1;
        /// <summary>
        /// Pixels of travel on either axis before a press on text becomes a drag.
        /// InlineEditorMinWidth is the smallest editor width, and ClampTextLocation also keeps that
        /// much room free.
        /// </summary>
        private const int TextDragThreshold = 4;
        private const int InlineEditorMinWidth = 80;

        private TextBox _inlineEditor;
        private Font _inlineEditorFont;
        /// <summary>
        /// -2 when no edit is open, -1 when the editor creates a new item, otherwise the index of
        /// the item being edited.
        /// </summary>
        private int _inlineEditIndex = -2;

        /// <summary>
        /// Requires the bitmap to match screenBounds in size. The form is placed at the bounds'
        /// origin, with a client size equal to the bitmap and no auto-scaling, so canvas points
        /// index the bitmap directly. The form takes ownership of screenImage.
        /// </summary>
        public RegionSelectForm(Bitmap screenImage, Rectangle screenBounds)
        {
            _screenImage = screenImage ?? throw new ArgumentNullException("screenImage");
            if (screenBounds.Width != screenImage.Width || screenBounds.Height != screenImage.Height)
            {
                throw new ArgumentException("截屏位图尺寸与屏幕区域不一致。", "screenBounds");
            }

            _dimmedBase = CreateDimmedBase(_screenImage);

            // With no scaling, border or taskbar entry, the client area matches the bitmap pixel
            // for pixel.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Location = screenBounds.Location;
            ClientSize = new Size(screenImage.Width, screenImage.Height);
            // KeyPreview lets OnKeyDown see Escape and Ctrl+Z/Y before the focused child control
            // does.
            KeyPreview = true;

            _canvas = new Panel
            {
                Dock = DockStyle.Fill,
                Cursor = Cursors.Cross,
                BackColor = Color.Black
            };
            EnableDoubleBuffer(_canvas);
            _canvas.Paint += Canvas_Paint;
            _canvas.MouseDown += Canvas_MouseDown;
            _canvas.MouseMove += Canvas_MouseMove;
            _canvas.MouseUp += Canvas_MouseUp;
            _canvas.MouseDoubleClick += Canvas_MouseDoubleClick;

            // _canvas must exist before BuildToolbar runs, because BuildToolbar ends with
            // SetActiveTool, which sets the canvas cursor. The toolbar starts hidden until a
            // selection is finished.
            _toolbar = BuildToolbar();
            HideToolbar();

            // The toolbar is added after the full-size canvas and raised, so it sits above the
            // canvas.
            Controls.Add(_canvas);
            Controls.Add(_toolbar);
            _toolbar.BringToFront();
        }

        /// <summary>
        /// Takes the foreground window and keyboard focus as soon as the form shows, so Escape and
        /// the shortcuts reach OnKeyDown without a click first.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
            Focus();
            _canvas.Focus();
            NativeMethods.SetForegroundWindow(Handle);
        }

        /// <summary>
        /// Escape unwinds the innermost activity first: a shape preview, then an open text editor,
        /// then a pending or active text drag. Only when none of these is active does it close the
        /// form with Cancel.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                if (_shapeDrawing)
                {
                    _shapeDrawing = false;
                    InvalidateSelectionArea(Rectangle.Empty, _selection, false);
                }
                else if (IsInlineEditing())
                {
                    CancelInlineTextEdit();
                    InvalidateSelectionArea(Rectangle.Empty, _selection, false);
                }
                else if (_textDragIndex >= 0)
                {
                    // A drag under way puts the text back and brings back the toolbar it hid.
                    if (_draggingText)
                    {
                        _textAnnotations[_textDragIndex].Location = _textDragOriginalPosition;
                        ShowToolbarAfterDrag();
                    }
                    // Clears the drag state both for a pending press and for an active drag.
                    CancelTextDrag();
                    InvalidateSelectionArea(Rectangle.Empty, _selection, false);
                }
                else
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
                return;
            }

            // While the text editor is open, Ctrl+Z and Ctrl+Y stay with it: undo here could take
            // away the annotation under edit, which the commit then looks up by index.
            if (IsInlineEditing())
                return;

            // Ctrl+Z undoes; Ctrl+Shift+Z and Ctrl+Y redo. Handled stops the key from going any
            // further.
            if (e.Control && e.KeyCode == Keys.Z)
            {
                e.Handled = true;
                if (e.Shift)
                    Redo();
                else
                    Undo();
            }
            else if (e.Control && e.KeyCode == Keys.Y)
            {
                e.Handled = true;
                Redo();
            }
        }

        /// <summary>
        /// Builds a two-row toolbar: tool toggles, arrow-style buttons and colour controls on top,
        /// and export actions below. The closing SetActiveTool and SetLineArrowStyle calls set the
        /// first toggle states, so every button field must be assigned before them.
        /// </summary>
        private Panel BuildToolbar()
        {
            Panel toolbar = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            ScreenshotTheme.StyleToolbarPanel(toolbar);
            EnableDoubleBuffer(toolbar);

            FlowLayoutPanel root = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.Transparent
            };

            FlowLayoutPanel toolRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.Transparent
            };

            FlowLayoutPanel actionRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 6, 0, 0),
                Padding = Padding.Empty,
                BackColor = Color.Transparent
            };

            Button btnCopy = ScreenshotTheme.CreateToolbarButton("复制", ToolbarActionKind.Copy);
            Button btnSave = ScreenshotTheme.CreateToolbarButton("保存", ToolbarActionKind.Save);
            Button btnPin = ScreenshotTheme.CreateToolbarButton("钉住", ToolbarActionKind.Pin);
            Button btnDiscard = ScreenshotTheme.CreateToolbarButton("放弃", ToolbarActionKind.Discard);

            _btnMove = ScreenshotTheme.CreateToolbarToggleButton("移动", 44);
            _btnRect = ScreenshotTheme.CreateToolbarToggleButton("矩形", 44);
            _btnLine = ScreenshotTheme.CreateToolbarToggleButton("直线", 44);
            _btnText = ScreenshotTheme.CreateToolbarToggleButton("文字", 44);
            // The theme builds the arrow panel and returns its three buttons. Each button also
            // selects the line tool.
            _lineArrowPanel = ScreenshotTheme.CreateLineArrowStylePanel(out _btnArrowNone, out _btnArrowOneWay, out _btnArrowBoth);
            _btnArrowNone.Click += delegate { SelectLineWithArrow(LineArrowStyle.None); };
            _btnArrowOneWay.Click += delegate { SelectLineWithArrow(LineArrowStyle.ArrowOneWay); };
            _btnArrowBoth.Click += delegate { SelectLineWithArrow(LineArrowStyle.Both); };
            _btnColor = ScreenshotTheme.CreateColorPickerButton(_drawColor);
            // The preset swatches call OnColorPicked with their colour.
            Panel colorPresets = ScreenshotTheme.CreateColorPresetStrip(OnColorPicked);

            _btnMove.Click += delegate { SetActiveTool(AnnotationTool.MoveSelection); };
            _btnRect.Click += delegate { SetActiveTool(AnnotationTool.Rectangle); };
            _btnLine.Click += delegate { SetActiveTool(AnnotationTool.Line); };
            _btnText.Click += delegate { SetActiveTool(AnnotationTool.Text); };
            _btnColor.Click += OnColorButtonClick;
            _btnColor.Paint += ColorButton_Paint;
            btnCopy.Click += OnCopyClick;
            btnSave.Click += OnSaveClick;
            btnPin.Click += OnPinClick;
            btnDiscard.Click += OnDiscardClick;

            toolRow.Controls.Add(_btnMove);
            toolRow.Controls.Add(_btnRect);
            toolRow.Controls.Add(_btnLine);
            toolRow.Controls.Add(_btnText);
            toolRow.Controls.Add(_lineArrowPanel);
            toolRow.Controls.Add(ScreenshotTheme.CreateToolbarSeparator());
            toolRow.Controls.Add(_btnColor);
            toolRow.Controls.Add(colorPresets);
            actionRow.Controls.Add(btnCopy);
            actionRow.Controls.Add(btnSave);
            actionRow.Controls.Add(btnPin);
            actionRow.Controls.Add(ScreenshotTheme.CreateToolbarSeparator());
            actionRow.Controls.Add(btnDiscard);

            root.Controls.Add(toolRow);
            root.Controls.Add(actionRow);

            toolbar.Controls.Add(root);
            // Lays the toolbar out now so it has a size before the first PositionToolbar.
            toolbar.PerformLayout();

            SetActiveTool(AnnotationTool.MoveSelection);
            SetLineArrowStyle(LineArrowStyle.None);

            return toolbar;
        }

        /// <summary>
        /// Switches the tool, drops any shape preview, and syncs the toggles and the cursor.
        /// Choosing Line always resets the arrow style to one-way. The arrow panel is enabled only
        /// for the line tool.
        /// </summary>
        private void SetActiveTool(AnnotationTool tool)
        {
            _activeTool = tool;
            _shapeDrawing = false;

            ScreenshotTheme.SetToolbarToggleChecked(_btnMove, tool == AnnotationTool.MoveSelection);
            ScreenshotTheme.SetToolbarToggleChecked(_btnRect, tool == AnnotationTool.Rectangle);
            ScreenshotTheme.SetToolbarToggleChecked(_btnLine, tool == AnnotationTool.Line);
            ScreenshotTheme.SetToolbarToggleChecked(_btnText, tool == AnnotationTool.Text);
            if (tool == AnnotationTool.Line)
            {
                SetLineArrowStyle(LineArrowStyle.ArrowOneWay);
            }
            UpdateLineArrowPanelState();

            UpdateCanvasCursor();
        }

        /// <summary>
        /// 线样式选择：选中直线工具，并设置箭头样式。
        /// </summary>
        private void SelectLineWithArrow(LineArrowStyle style)
        {
            // SetActiveTool must run first, since it would overwrite the chosen style with
            // one-way.
            SetActiveTool(AnnotationTool.Line);
            SetLineArrowStyle(style);
        }

        private void SetLineArrowStyle(LineArrowStyle style)
        {
            _lineArrowStyle = style;
            ScreenshotTheme.SetToolbarToggleChecked(_btnArrowNone, style == LineArrowStyle.None);
            ScreenshotTheme.SetToolbarToggleChecked(_btnArrowOneWay, style == LineArrowStyle.ArrowOneWay);
            ScreenshotTheme.SetToolbarToggleChecked(_btnArrowBoth, style == LineArrowStyle.Both);
        }

        private void UpdateLineArrowPanelState()
        {
            bool isLineTool = _activeTool == AnnotationTool.Line;
            _lineArrowPanel.Enabled = isLineTool;
            foreach (Control ctrl in _lineArrowPanel.Controls)
            {
                ctrl.Enabled = isLineTool;
            }
        }

        /// <summary>
        /// Rectangles get no arrows, whatever style is still selected on the panel.
        /// </summary>
        private LineArrowStyle GetShapeLineArrow()
        {
            return _activeTool == AnnotationTool.Line ? _lineArrowStyle : LineArrowStyle.None;
        }

        /// <summary>
        /// ColorButton_Paint draws the swatch from _drawColor, so the button is repainted here.
        /// </summary>
        private void SetDrawColor(Color color)
        {
            _drawColor = color;
            _btnColor.Invalidate();
        }

        /// <summary>
        /// Picking a colour while the move tool is active switches to the rectangle tool. The
        /// rectangle, line and text tools are kept.
        /// </summary>
        private void EnsureShapeToolForColor()
        {
            if (_activeTool != AnnotationTool.Rectangle && _activeTool != AnnotationTool.Line && _activeTool != AnnotationTool.Text)
            {
                SetActiveTool(AnnotationTool.Rectangle);
            }
        }

        /// <summary>
        /// Also recolours an open editor, because committing an edited item reads the editor's
        /// colour.
        /// </summary>
        private void OnColorPicked(Color color)
        {
            EnsureShapeToolForColor();
            SetDrawColor(color);
            if (IsInlineEditing())
            {
                _inlineEditor.ForeColor = color;
            }
        }

        private static bool IsShapeDrawTool(AnnotationTool tool)
        {
            return tool == AnnotationTool.Rectangle || tool == AnnotationTool.Line;
        }

        /// <summary>
        /// Returns AnnotationHelper.HitTestText's index for a selection-local point, or -1 at once
        /// when there are no items. The Graphics object exists only to measure text.
        /// </summary>
        private int HitTestTextLocal(Point localPoint)
        {
            if (_textAnnotations.Count == 0)
                return -1;
            using (Graphics g = _canvas.CreateGraphics())
            {
                return AnnotationHelper.HitTestText(g, _textAnnotations, localPoint);
            }
        }

        private bool IsInlineEditing()
        {
            return _inlineEditor != null && _inlineEditor.Visible;
        }

        /// <summary>
        /// Opens the box for a new item (editIndex -1, at localPoint) or for an existing one (its
        /// stored location, text and colour). It needs a ready selection at least 5 wide. Any open
        /// editor is committed first. Existing text is fully selected so typing replaces it; for
        /// empty text the caret goes to the end.
        /// </summary>
        private void BeginInlineTextEdit(Point localPoint, int editIndex)
        {
            if (_phase != Phase.Ready || _selection.Width < 5)
                return;

            CommitInlineTextEdit();

            _inlineEditIndex = editIndex;
            string initialText = editIndex >= 0 ? _textAnnotations[editIndex].Text : string.Empty;
            Color foreColor = editIndex >= 0 ? _textAnnotations[editIndex].Color : _drawColor;
            Point locationLocal = editIndex >= 0 ? _textAnnotations[editIndex].Location : localPoint;

            EnsureInlineEditor();
            // Each edit gets a fresh font; the previous one is disposed here, and the current one
            // in HideInlineEditor.
            _inlineEditorFont?.Dispose();
            _inlineEditorFont = AnnotationHelper.CreateTextFont();
            _inlineEditor.Font = _inlineEditorFont;
            _inlineEditor.ForeColor = foreColor;
            _inlineEditor.Text = initialText ?? string.Empty;
            LayoutInlineEditor(locationLocal);
            _inlineEditor.Visible = true;

            // The editor is a child of the canvas, so its Location is in canvas coordinates.
            if (!_canvas.Controls.Contains(_inlineEditor))
                _canvas.Controls.Add(_inlineEditor);

            _inlineEditor.BringToFront();
            _inlineEditor.Focus();
            if (string.IsNullOrEmpty(initialText))
                _inlineEditor.SelectionStart = _inlineEditor.Text.Length;
            else
                _inlineEditor.SelectAll();

            InvalidateSelectionArea(Rectangle.Empty, _selection, false);
        }

        /// <summary>
        /// Created once and reused. It is multiline and accepts Return, while InlineEditor_KeyDown
        /// makes plain Enter commit and Shift+Enter insert a new line.
        /// </summary>
        private void EnsureInlineEditor()
        {
            if (_inlineEditor != null)
                return;

            _inlineEditor = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(40, 40, 44),
                Multiline = true,
                AcceptsReturn = true,
                WordWrap = true,
                ScrollBars = ScrollBars.None,
                TabStop = true
            };
            _inlineEditor.KeyDown += InlineEditor_KeyDown;
            _inlineEditor.LostFocus += InlineEditor_LostFocus;
            _inlineEditor.TextChanged += InlineEditor_TextChanged;
        }

        /// <summary>
        /// Clamps the local point so the text fits in the selection, converts it to canvas
        /// coordinates, and sizes the editor to its text.
        /// </summary>
        private void LayoutInlineEditor(Point localPoint)
        {
            localPoint = ClampTextLocation(localPoint, _inlineEditor?.Text ?? string.Empty);
            Point screenPoint = new Point(_selection.X + localPoint.X, _selection.Y + localPoint.Y);
            Size editorSize = MeasureInlineEditorSize(_inlineEditor.Text, localPoint.X);
            _inlineEditor.Location = screenPoint;
            _inlineEditor.Size = editorSize;
        }

        /// <summary>
        /// Keeps the text's top-left inside the selection, leaving at least InlineEditorMinWidth of
        /// room. Example: a 300×200 selection with 50×20 text bounds gives maxX = 300 − max(50, 80)
        /// = 220 and maxY = 180, so (260, 190) becomes (220, 180). Null text is measured as one
        /// space.
        /// </summary>
        private Point ClampTextLocation(Point localPoint, string text)
        {
            using (Graphics g = _canvas.CreateGraphics())
            {
                Rectangle bounds = AnnotationHelper.GetTextBounds(g, text ?? " ", localPoint);
                int maxX = Math.Max(0, _selection.Width - Math.Max(bounds.Width, InlineEditorMinWidth));
                int maxY = Math.Max(0, _selection.Height - bounds.Height);
                localPoint.X = Math.Max(0, Math.Min(localPoint.X, maxX));
                localPoint.Y = Math.Max(0, Math.Min(localPoint.Y, maxY));
            }
            return localPoint;
        }

        /// <summary>
        /// The width is the measured text plus 14, at least 80, and at most the room to the
        /// selection's right edge less 8 (never under 80). The height is the measured height plus
        /// 10, at least 28. Example: width 300 at localX 100 gives maxWidth 192, and text measuring
        /// 120×20 gives 134×30.
        /// </summary>
        private Size MeasureInlineEditorSize(string text, int localX)
        {
            int maxWidth = Math.Max(InlineEditorMinWidth, _selection.Width - localX - 8);
            using (Graphics g = _canvas.CreateGraphics())
            using (Font font = AnnotationHelper.CreateTextFont())
            {
                string sample = string.IsNullOrEmpty(text) ? " " : text;
                SizeF measured = g.MeasureString(sample, font, maxWidth, AnnotationHelper.TextStringFormat);
                return new Size(
                    Math.Min(maxWidth, Math.Max(InlineEditorMinWidth, (int)Math.Ceiling(measured.Width) + 14)),
                    Math.Max(28, (int)Math.Ceiling(measured.Height) + 10));
            }
        }

        /// <summary>
        /// Turns the open editor into list and history changes. Emptying an existing item removes
        /// it, changing it modifies it in place, and non-blank text in a new editor appends an
        /// item; blank new text is dropped unrecorded. Text is trimmed, and the editor's canvas
        /// position minus the selection origin becomes the stored location.
        /// </summary>
        private void CommitInlineTextEdit()
        {
            if (!IsInlineEditing())
                return;

            string content = _inlineEditor.Text?.Trim();
            Point localPoint = new Point(_inlineEditor.Left - _selection.X, _inlineEditor.Top - _selection.Y);

            if (_inlineEditIndex >= 0)
            {
                if (string.IsNullOrWhiteSpace(content))
                {
                    TextAnnotation old = _textAnnotations[_inlineEditIndex];
                    // Recorded before RemoveAt, so the entry holds the index and the object that
                    // Undo reinserts.
                    RecordRemoveText(_inlineEditIndex, old);
                    _textAnnotations.RemoveAt(_inlineEditIndex);
                }
                else
                {
                    // A copy of the old values is needed because the live annotation is mutated
                    // just below; undo and redo each swap the stored object with the one in the
                    // list at TextIndex, so the entry always holds the values to go back to.
                    TextAnnotation old = new TextAnnotation
                    {
                        Text = _textAnnotations[_inlineEditIndex].Text,
                        Location = _textAnnotations[_inlineEditIndex].Location,
                        Color = _textAnnotations[_inlineEditIndex].Color
                    };
                    RecordModifyText(_inlineEditIndex, old);

                    TextAnnotation edited = _textAnnotations[_inlineEditIndex];
                    edited.Text = content;
                    edited.Location = localPoint;
                    edited.Color = _inlineEditor.ForeColor;
                }
            }
            else if (_inlineEditIndex == -1 && !string.IsNullOrWhiteSpace(content))
            {
                TextAnnotation newItem = new TextAnnotation
                {
                    Location = localPoint,
                    Text = content,
                    Color = _drawColor
                };
                // Count before Add is the index Add fills, and the one Undo removes.
                RecordAddText(newItem, _textAnnotations.Count);
                _textAnnotations.Add(newItem);
            }

            HideInlineEditor();
            InvalidateSelectionArea(Rectangle.Empty, _selection, false);
        }

        private void CancelInlineTextEdit()
        {
            HideInlineEditor();
            InvalidateSelectionArea(Rectangle.Empty, _selection, false);
        }

        private void HideInlineEditor()
        {
            if (_inlineEditor == null)
                return;
            _inlineEditor.Visible = false;
            _canvas.Controls.Remove(_inlineEditor);
            // Keys go back to the form; a hidden editor that kept the focus (as under Mono) would
            // take Escape and Ctrl+Z away from OnKeyDown. It is hidden first so losing the focus
            // commits nothing.
            Focus();
            _inlineEditIndex = -2;
            _inlineEditorFont?.Dispose();
            _inlineEditorFont = null;
        }

        /// <summary>
        /// Plain Enter commits and Escape cancels; SuppressKeyPress keeps the key out of the box.
        /// Shift+Enter falls through and inserts a new line.
        /// </summary>
        private void InlineEditor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return && !e.Shift)
            {
                e.SuppressKeyPress = true;
                CommitInlineTextEdit();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                CancelInlineTextEdit();
            }
        }

        /// <summary>
        /// Losing focus commits, so clicking away keeps what was typed.
        /// </summary>
        private void InlineEditor_LostFocus(object sender, EventArgs e)
        {
            if (IsInlineEditing())
                CommitInlineTextEdit();
        }

        /// <summary>
        /// Resizes the box as the user types and keeps its position.
        /// </summary>
        private void InlineEditor_TextChanged(object sender, EventArgs e)
        {
            if (!IsInlineEditing())
                return;

            Point localPoint = new Point(_inlineEditor.Left - _selection.X, _inlineEditor.Top - _selection.Y);
            _inlineEditor.Size = MeasureInlineEditorSize(_inlineEditor.Text, localPoint.X);
        }

        /// <summary>
        /// Stores the pointer's offset inside the item and the item's original location, and
        /// captures the mouse so the moves and the release reach the canvas even outside it. The
        /// drag stays pending until the threshold is passed.
        /// </summary>
        private void BeginTextDrag(int index, Point localPoint)
        {
            TextAnnotation ann = _textAnnotations[index];
            _textDragIndex = index;
            _draggingText = false;
            _textDragGrabOffset = new Point(localPoint.X - ann.Location.X, localPoint.Y - ann.Location.Y);
            _textDragStartLocal = localPoint;
            _textDragOriginalPosition = ann.Location;
            _canvas.Capture = true;
        }

        private void CancelTextDrag()
        {
            _textDragIndex = -1;
            _draggingText = false;
        }

        /// <summary>
        /// Places the dragged item with its top-left at the given local point, clamped so its
        /// bounds stay inside the selection. Example: a 300×200 selection and a 60×20 item let X
        /// run from 0 to 240 and Y from 0 to 180. An out-of-range index does nothing.
        /// </summary>
        private void MoveTextTo(Point newTopLeftLocal)
        {
            if (_textDragIndex < 0 || _textDragIndex >= _textAnnotations.Count)
                return;

            TextAnnotation ann = _textAnnotations[_textDragIndex];
            using (Graphics g = _canvas.CreateGraphics())
            {
                Rectangle bounds = AnnotationHelper.GetTextBounds(g, ann.Text, newTopLeftLocal);
                int maxX = Math.Max(0, _selection.Width - bounds.Width);
                int maxY = Math.Max(0, _selection.Height - bounds.Height);
                newTopLeftLocal.X = Math.Max(0, Math.Min(newTopLeftLocal.X, maxX));
                newTopLeftLocal.Y = Math.Max(0, Math.Min(newTopLeftLocal.Y, maxY));
            }
            ann.Location = newTopLeftLocal;
        }

        /// <summary>
        /// Reaching 4 pixels on either axis counts. Example: from (10,10), a move to (13,12) stays
        /// a click, while (14,10) starts the drag.
        /// </summary>
        private static bool ExceedsDragThreshold(Point a, Point b)
        {
            return Math.Abs(a.X - b.X) >= TextDragThreshold || Math.Abs(a.Y - b.Y) >= TextDragThreshold;
        }

        /// <summary>
        /// Draws each item at its local location plus the selection origin, clipped to the
        /// selection. The item under edit is skipped, since the editor shows it. The old clip is
        /// restored even if drawing throws.
        /// </summary>
        private void DrawTextAnnotations(Graphics g, Rectangle selectionRect)
        {
            if (_textAnnotations.Count == 0)
            {
                return;
            }
            Region clip = g.Clip;
            g.SetClip(selectionRect);
            try
            {
                for (int i = 0; i < _textAnnotations.Count; i++)
                {
                    if (IsInlineEditing() && i == _inlineEditIndex)
                        continue;
                    TextAnnotation item = _textAnnotations[i];
                    Point screenPoint = new Point(
                        selectionRect.X + item.Location.X,
                        selectionRect.Y + item.Location.Y);
                    AnnotationHelper.DrawText(g, item.Text, screenPoint, item.Color);
                }
            }
            finally
            {
                g.Clip = clip;
                clip.Dispose();
            }
        }

        /// <summary>
        /// Opens the colour dialog preset to the current colour. Cancel keeps the colour, though
        /// the tool switch has already happened.
        /// </summary>
        private void OnColorButtonClick(object sender, EventArgs e)
        {
            EnsureShapeToolForColor();
            using (ColorDialog dialog = new ColorDialog())
            {
                dialog.Color = _drawColor;
                dialog.FullOpen = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SetDrawColor(dialog.Color);
                    if (IsInlineEditing())
                        _inlineEditor.ForeColor = _drawColor;
                }
            }
        }

        /// <summary>
        /// Draws the current colour as a bar 6 pixels high, inset 8 pixels at each side and ending
        /// 5 pixels above the bottom, with a light border. Example: a 44×36 button gets the bar (8,
        /// 25, 28, 6).
        /// </summary>
        private void ColorButton_Paint(object sender, PaintEventArgs e)
        {
            Button button = (Button)sender;
            Rectangle swatch = new Rectangle(8, button.Height - 11, button.Width - 16, 6);
            using (SolidBrush brush = new SolidBrush(_drawColor))
            {
                e.Graphics.FillRectangle(brush, swatch);
            }
            using (Pen borderPen = new Pen(Color.FromArgb(120, 255, 255, 255)))
            {
                e.Graphics.DrawRectangle(borderPen, swatch);
            }
        }

        /// <summary>
        /// Outside Ready the cursor is a cross; in Ready the move tool gets the four-way cursor.
        /// Canvas_MouseMove refines this for each hover target.
        /// </summary>
        private void UpdateCanvasCursor()
        {
            if (_phase != Phase.Ready)
            {
                _canvas.Cursor = Cursors.Cross;
                return;
            }

            _canvas.Cursor = _activeTool == AnnotationTool.MoveSelection
                ? Cursors.SizeAll
                : Cursors.Cross;
        }

        /// <summary>
        /// Also parks the toolbar far outside the canvas.
        /// </summary>
        private void HideToolbar()
        {
            _toolbar.Visible = false;
            _toolbar.Location = new Point(-20000, -20000);
        }

        /// <summary>
        /// Replaces the working image with a fresh crop at the current selection, or with null when
        /// the selection is under 5 pixels either way.
        /// </summary>
        private void RefreshWorkingImage()
        {
            _workingImage?.Dispose();
            if (_selection.Width < 5 || _selection.Height < 5)
            {
                _workingImage = null;
                return;
            }
            _workingImage = ScreenCaptureHelper.Crop(_screenImage, _selection);
        }

        private bool IsInSelection(Point canvasPoint)
        {
            return _selection.Contains(canvasPoint);
        }

        /// <summary>
        /// Converts from canvas to selection-local coordinates. Example: a selection at (100, 80)
        /// and a click at (130, 95) give (30, 15).
        /// </summary>
        private Point ToLocal(Point canvasPoint)
        {
            return new Point(canvasPoint.X - _selection.X, canvasPoint.Y - _selection.Y);
        }

        /// <summary>
        /// Handles left presses only. A press inside the open editor is left to the editor; any
        /// other press commits the editor first. In Ready the press is routed by tool and target;
        /// otherwise it starts a new selection, discarding the working image, the text and the
        /// history.
        /// </summary>
        private void Canvas_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            if (IsInlineEditing())
            {
                // The editor bounds and e.Location are both in canvas coordinates.
                if (_inlineEditor.Bounds.Contains(e.Location))
                    return;
                CommitInlineTextEdit();
            }

            if (_phase == Phase.Ready)
            {
                Point local = ToLocal(e.Location);

                // With the text tool, a press inside the selection edits the item under it or
                // opens a new one there. It never drags or draws.
                if (_activeTool == AnnotationTool.Text && IsInSelection(e.Location))
                {
                    int textIndexForEdit = HitTestTextLocal(local);
                    if (textIndexForEdit >= 0)
                        BeginInlineTextEdit(_textAnnotations[textIndexForEdit].Location, textIndexForEdit);
                    else
                        BeginInlineTextEdit(local, -1);
                    return;
                }

                // The move tool prefers a text item under the pointer to moving the whole
                // selection.
                int textIndex = HitTestTextLocal(local);
                if (textIndex >= 0 && _activeTool == AnnotationTool.MoveSelection)
                {
                    BeginTextDrag(textIndex, local);
                }
                else if (IsShapeDrawTool(_activeTool) && IsInSelection(e.Location))
                {
                    _shapeDrawing = true;
                    _shapeStart = ToLocal(e.Location);
                    _shapeCurrent = ToLocal(e.Location);
                    _canvas.Capture = true;
                    InvalidateSelectionArea(Rectangle.Empty, _selection, true);
                }
                else if (_activeTool == AnnotationTool.MoveSelection && _selection.Contains(e.Location))
                {
                    _movingSelection = true;
                    _moveGrabOffset = new Point(e.X - _selection.X, e.Y - _selection.Y);
                    _canvas.Cursor = Cursors.SizeAll;
                    _canvas.Capture = true;
                    HideToolbarForDrag();
                }
                // Any other press in Ready, such as one outside the selection, does nothing.
                return;
            }

            _phase = Phase.Drawing;
            _drawing = true;
            HideToolbar();
            DisposeWorkingImage();
            _textAnnotations.Clear();
            _startPoint = _currentPoint = e.Location;
            _selection = Rectangle.Empty;
            _canvas.Cursor = Cursors.Cross;
            _canvas.Capture = true;
            // Both rectangles are empty, so the whole canvas repaints, which removes the idle hint
            // now that the phase is Drawing.
            InvalidateSelectionArea(Rectangle.Empty, Rectangle.Empty, false);
        }

        /// <summary>
        /// Serves one activity per move, in priority order: shape preview, text drag, selection
        /// move, then selection drawing. Only when none is active in Ready does it choose a hover
        /// cursor.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            _currentPoint = e.Location;

            if (_shapeDrawing)
            {
                _shapeCurrent = ToLocal(e.Location);
                InvalidateSelectionArea(Rectangle.Empty, _selection, true);
                return;
            }

            if (_textDragIndex >= 0)
            {
                Point local = ToLocal(e.Location);
                if (!_draggingText && ExceedsDragThreshold(local, _textDragStartLocal))
                {
                    _draggingText = true;
                    HideToolbarForDrag();
                }

                if (_draggingText)
                {
                    // Subtracting the grab offset keeps the same point of the text under the
                    // pointer.
                    MoveTextTo(new Point(local.X - _textDragGrabOffset.X, local.Y - _textDragGrabOffset.Y));
                    InvalidateSelectionArea(Rectangle.Empty, _selection, true);
                }
                return;
            }

            if (_movingSelection)
            {
                // Subtracting the grab offset gives the new top-left; the fast repaint covers only
                // the old and new rectangles.
                MoveSelectionTo(e.Location - (Size)_moveGrabOffset, true);
                return;
            }

            if (_drawing)
            {
                Rectangle previous = _selection;
                // The previous rectangle is passed too, so the strip the selection just left is
                // repainted dimmed.
                _selection = NormalizeRect(_startPoint, _currentPoint);
                InvalidateSelectionArea(previous, _selection, true);
                return;
            }

            if (_phase == Phase.Ready)
            {
                Point local = ToLocal(e.Location);
                if (HitTestTextLocal(local) >= 0 &&
                    (_activeTool == AnnotationTool.MoveSelection || _activeTool == AnnotationTool.Text))
                {
                    _canvas.Cursor = Cursors.SizeAll;
                }
                else if (_activeTool == AnnotationTool.Text && IsInSelection(e.Location))
                {
                    _canvas.Cursor = Cursors.Cross;
                }
                else if (_activeTool == AnnotationTool.MoveSelection && _selection.Contains(e.Location))
                {
                    _canvas.Cursor = Cursors.SizeAll;
                }
                else if (IsShapeDrawTool(_activeTool) && IsInSelection(e.Location))
                {
                    _canvas.Cursor = Cursors.Cross;
                }
                else
                {
                    _canvas.Cursor = Cursors.Cross;
                }
            }
        }

        /// <summary>
        /// Capture is released for any button. A left release finishes the active operation,
        /// checked in the same order as in Canvas_MouseMove.
        /// </summary>
        private void Canvas_MouseUp(object sender, MouseEventArgs e)
        {
            _canvas.Capture = false;
            if (e.Button != MouseButtons.Left)
                return;

            if (_shapeDrawing)
            {
                _shapeDrawing = false;
                _shapeCurrent = ToLocal(e.Location);
                // The snapshot is taken before CommitShape, so Undo restores the image without
                // this shape. Nothing is recorded or drawn when there is no working image or the
                // helper rejects the shape.
                if (_workingImage != null && AnnotationHelper.IsValidShape(_activeTool, _shapeStart, _shapeCurrent))
                {
                    RecordDrawAction(_activeTool, _shapeStart, _shapeCurrent, _drawColor, GetShapeLineArrow());
                    AnnotationHelper.CommitShape(_workingImage, _activeTool, _shapeStart, _shapeCurrent, _drawColor, GetShapeLineArrow());
                }
                PositionToolbar();
                InvalidateSelectionArea(Rectangle.Empty, _selection, false);
                return;
            }

            if (_movingSelection)
            {
                _movingSelection = false;
                ShowToolbarAfterDrag();
                InvalidateSelectionArea(Rectangle.Empty, _selection, false);
                UpdateCanvasCursor();
                return;
            }

            if (_textDragIndex >= 0)
            {
                int idx = _textDragIndex;
                bool wasDragging = _draggingText;
                // A drag that ends where it began leaves no history entry.
                if (wasDragging && _textDragOriginalPosition != _textAnnotations[idx].Location)
                {
                    RecordMoveText(idx, _textDragOriginalPosition);
                }
                CancelTextDrag();
                if (wasDragging)
                {
                    ShowToolbarAfterDrag();
                    InvalidateSelectionArea(Rectangle.Empty, _selection, false);
                }
                UpdateCanvasCursor();
                return;
            }

            // A release with no selection being drawn changes nothing, for example one in Ready
            // outside the selection.
            if (!_drawing)
                return;

            _drawing = false;
            // The release point is used instead of the last move, so the final rectangle ends
            // where the button went up.
            _selection = NormalizeRect(_startPoint, e.Location);

            // Anything under 5×5, such as a plain click, returns to Idle with no selection.
            if (_selection.Width < 5 || _selection.Height < 5)
            {
                _phase = Phase.Idle;
                _selection = Rectangle.Empty;
                DisposeWorkingImage();
                _canvas.Invalidate(true);
                return;
            }

            // A usable selection crops the working image, shows and places the toolbar, and resets
            // the tool to move.
            _phase = Phase.Ready;
            RefreshWorkingImage();
            _toolbar.Visible = true;
            PositionToolbar();
            SetActiveTool(AnnotationTool.MoveSelection);
            InvalidateSelectionArea(Rectangle.Empty, _selection, false);
        }

        /// <summary>
        /// Paints in layers: the dimmed base over the clip area, then the selection's own pixels
        /// (the working image once Ready, the raw screenshot while drawing), text items, the live
        /// shape preview and the frame. The size badge and hint are added only when the selection
        /// is ready and no drag is under way. In Idle with no selection, only the start hint is
        /// drawn.
        /// </summary>
        private void Canvas_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle full = _canvas.ClientRectangle;
            Rectangle clip = e.ClipRectangle;
            bool dragInProgress = _drawing || _movingSelection || _shapeDrawing || _draggingText;

            if (clip.IsEmpty)
            {
                g.DrawImage(_dimmedBase, 0, 0);
            }
            else
            {
                // Copies only the invalidated part of the dimmed base; source and destination are
                // the same rectangle because both are canvas pixels.
                g.DrawImage(_dimmedBase, clip, clip.X, clip.Y, clip.Width, clip.Height, GraphicsUnit.Pixel);
            }

            if (_selection.Width > 0 && _selection.Height > 0)
            {
                Rectangle sel = _selection;
                if (_phase == Phase.Ready && _workingImage != null)
                {
                    g.DrawImage(_workingImage, sel);
                }
                else
                {
                    // Using the same rectangle as source and destination works because canvas and
                    // screenshot coordinates match.
                    g.DrawImage(_screenImage, sel, sel, GraphicsUnit.Pixel);
                }

                DrawTextAnnotations(g, sel);

                if (_shapeDrawing && IsShapeDrawTool(_activeTool))
                {
                    // The preview is clipped to the selection, like a committed shape, and its
                    // ends are converted from local to canvas coordinates.
                    Region saveClip = g.Clip;
                    g.SetClip(sel);
                    Point p1 = new Point(sel.X + _shapeStart.X, sel.Y + _shapeStart.Y);
                    Point p2 = new Point(sel.X + _shapeCurrent.X, sel.Y + _shapeCurrent.Y);
                    AnnotationHelper.DrawShape(g, _activeTool, p1, p2, _drawColor, GetShapeLineArrow());
                    g.Clip = saveClip;
                    saveClip.Dispose();
                }

                ScreenshotTheme.DrawSelectionFrame(g, sel, dragInProgress);
                if (!dragInProgress && (_drawing || _phase == Phase.Ready))
                {
                    ScreenshotTheme.DrawSizeBadge(g, sel, full, sel.Width + " × " + sel.Height);
                }

                if (!dragInProgress && _phase == Phase.Ready)
                {
                    ScreenshotTheme.DrawCenterHint(
                        g,
                        full,
                        "文字工具：单击选区内插入/编辑 · 移动工具下可拖动文字 · Enter 确认 · 双击空白复制 · Esc 取消",
                        0.92f);
                }
            }
            else if (_phase == Phase.Idle)
            {
                ScreenshotTheme.DrawCenterHint(g, full, "拖拽鼠标选择区域，Esc 取消", 0.5f);
            }
        }

        /// <summary>
        /// Keeps the whole rectangle on the canvas. Example: a 200×150 selection on a 1920×1080
        /// canvas sent to (1800, −20) lands at (1720, 0).
        /// </summary>
        private void MoveSelectionTo(Point newLocation, bool fast)
        {
            Rectangle previous = _selection;
            Rectangle client = _canvas.ClientRectangle;

            int newX = Math.Max(0, Math.Min(newLocation.X, client.Width - _selection.Width));
            int newY = Math.Max(0, Math.Min(newLocation.Y, client.Height - _selection.Height));

            _selection = new Rectangle(newX, newY, _selection.Width, _selection.Height);
            InvalidateSelectionArea(previous, _selection, fast);
        }

        /// <summary>
        /// Does nothing when the toolbar is already hidden, so a later ShowToolbarAfterDrag will
        /// not reveal it. The old bounds are invalidated so the canvas repaints where the toolbar
        /// was.
        /// </summary>
        private void HideToolbarForDrag()
        {
            if (!_toolbar.Visible)
                return;
            _toolbarHiddenForDrag = true;
            _toolbarBoundsBeforeDrag = _toolbar.Bounds;
            _toolbar.Visible = false;
            _toolbar.Location = new Point(-20000, -20000);
            if (!_toolbarBoundsBeforeDrag.IsEmpty)
            {
                _canvas.Invalidate(_toolbarBoundsBeforeDrag);
            }
        }

        /// <summary>
        /// Only reverses HideToolbarForDrag, and places the toolbar for wherever the selection is
        /// now.
        /// </summary>
        private void ShowToolbarAfterDrag()
        {
            if (!_toolbarHiddenForDrag)
                return;
            _toolbarHiddenForDrag = false;
            _toolbar.Visible = true;
            PositionToolbar();
            _toolbar.BringToFront();
        }

        /// <summary>
        /// Invalidates the padded union of the previous and current rectangles. Example: a fast
        /// repaint with previous (100,100,200,150) and current (110,100,200,150) joins
        /// (96,96,208,158) and (106,96,208,158) into (96,96,218,158).
        /// </summary>
        private void InvalidateSelectionArea(Rectangle previous, Rectangle current, bool fast)
        {
            Rectangle invalidate = GetInvalidateRegion(previous, fast);
            if (!current.IsEmpty)
            {
                Rectangle currentInvalidate = GetInvalidateRegion(current, fast);
                invalidate = invalidate.IsEmpty ? currentInvalidate : Rectangle.Union(invalidate, currentInvalidate);
            }

            // An empty area means both rectangles were empty, and then the whole canvas is
            // repainted. A full (not fast) repaint covers the whole canvas too: the hint near the
            // bottom, and the size badge left where a moved selection was, lie outside this area.
            if (invalidate.IsEmpty || !fast)
            {
                _canvas.Invalidate();
            }
            else
            {
                _canvas.Invalidate(invalidate);
            }
        }

        /// <summary>
        /// Pads the rectangle by 4 pixels for fast repaints, and by 8 pixels plus 14 more above and
        /// below otherwise; an empty rectangle gives Empty. Example: (100,100,200,150) becomes
        /// (96,96,208,158) when fast and (92,78,216,194) otherwise.
        /// </summary>
        private static Rectangle GetInvalidateRegion(Rectangle selection, bool fast)
        {
            if (selection.Width <= 0 || selection.Height <= 0)
            {
                return Rectangle.Empty;
            }

            Rectangle region = selection;
            region.Inflate(fast ? 4 : 8, fast ? 4 : 8);
            if (!fast)
            {
                region.Height += 28;
                region.Y -= 14;
            }
            return region;
        }

        /// <summary>
        /// Centres the toolbar 8 pixels below the selection, or puts it above when it would come
        /// within 4 pixels of the bottom, then clamps it 4 pixels inside the canvas. Example:
        /// selection (100,100,200,150), toolbar 300×80, canvas 1920×1080 give left = 100 + (200 −
        /// 300)/2 = 50 and top = 258. With the selection's bottom at 1050, top 1058 + 80 passes
        /// 1076, so the toolbar goes 88 pixels above the selection's top.
        /// </summary>
        private void SetToolbarLocationOnly()
        {
            if (!_toolbar.Visible || _selection.IsEmpty)
                return;

            int w = _toolbar.Width;
            int h = _toolbar.Height;
            // A toolbar that is not laid out yet has no size, so layout is forced once before
            // measuring.
            if (w <= 0 || h <= 0)
            {
                _toolbar.PerformLayout();
                w = _toolbar.Width;
                h = _toolbar.Height;
            }

            int left = _selection.Left + (_selection.Width - w) / 2;
            int top = _selection.Bottom + 8;
            if (top + h > _canvas.ClientSize.Height - 4)
            {
                top = _selection.Top - 8 - h;
            }

            left = Math.Max(4, Math.Min(left, _canvas.ClientSize.Width - w - 4));
            top = Math.Max(4, Math.Min(top, _canvas.ClientSize.Height - h - 4));

            _toolbar.Location = new Point(left, top);
            _toolbarBoundsBeforeDrag = _toolbar.Bounds;
        }

        /// <summary>
        /// Clones the screenshot so the original keeps its true pixels for the selection, then
        /// fills the clone with the theme's dim overlay colour.
        /// </summary>
        private static Bitmap CreateDimmedBase(Bitmap screen)
        {
            Bitmap dimmed = (Bitmap)screen.Clone();
            using (Graphics g = Graphics.FromImage(dimmed))
            using (SolidBrush overlay = new SolidBrush(ScreenshotTheme.DimOverlay))
            {
                g.FillRectangle(overlay, 0, 0, dimmed.Width, dimmed.Height);
            }
            return dimmed;
        }

        /// <summary>
        /// Control.DoubleBuffered is protected, so reflection sets it on plain panels; buffered
        /// painting avoids flicker on the frequent invalidations.
        /// </summary>
        private static void EnableDoubleBuffer(Control control)
        {
            typeof(Control).InvokeMember(
                "DoubleBuffered",
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty,
                null,
                control,
                new object[] { true });
        }

        /// <summary>
        /// Lays out, places and raises the toolbar; it is skipped when the toolbar is hidden or
        /// there is no selection.
        /// </summary>
        private void PositionToolbar()
        {
            if (!_toolbar.Visible || _selection.IsEmpty)
                return;

            _toolbar.PerformLayout();
            SetToolbarLocationOnly();
            _toolbar.BringToFront();
        }

        /// <summary>
        /// A double-click needs the left button, a ready selection of at least 5×5 and a point
        /// inside it. It is ignored with the text tool or an open editor. On a text item it opens
        /// that item for editing; anywhere else it copies the selection and closes.
        /// </summary>
        private void Canvas_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;
            if (_phase != Phase.Ready)
                return;
            if (_selection.Width < 5 || _selection.Height < 5)
                return;
            if (!_selection.Contains(e.Location))
                return;
            if (_activeTool == AnnotationTool.Text || IsInlineEditing())
                return;

            Point local = ToLocal(e.Location);
            int textIndex = HitTestTextLocal(local);
            if (textIndex >= 0)
            {
                // The second press of the double-click has already run Canvas_MouseDown and may
                // have started a pending text drag, so that drag is cleared first.
                CancelTextDrag();
                BeginInlineTextEdit(_textAnnotations[textIndex].Location, textIndex);
                return;
            }

            // The same second press may have started a selection move that hid the toolbar, so the
            // drag flags are cleared before the form closes.
            _movingSelection = false;
            _shapeDrawing = false;
            _drawing = false;
            CopySelectionAndClose();
        }

        private void OnCopyClick(object sender, EventArgs e)
        {
            CopySelectionAndClose();
        }

        /// <summary>
        /// Copies the exported bitmap to the clipboard and closes with OK. On failure the error is
        /// shown and the form stays open.
        /// </summary>
        private void CopySelectionAndClose()
        {
            try
            {
                using (Bitmap image = CropSelection())
                {
                    ScreenshotImageActions.CopyToClipboard(image);
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "复制失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Pins the exported image on the screen that holds the selection, then closes with OK.
        /// </summary>
        private void OnPinClick(object sender, EventArgs e)
        {
            try
            {
                using (Bitmap image = CropSelection())
                {
                    ScreenshotImageActions.Pin(image, GetSelectionScreen());
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "钉住失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Closes only when Save returns true; otherwise the form stays open with the selection and
        /// annotations intact.
        /// </summary>
        private void OnSaveClick(object sender, EventArgs e)
        {
            try
            {
                using (Bitmap image = CropSelection())
                {
                    if (ScreenshotImageActions.Save(image, this))
                    {
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnDiscardClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Returns the screen that contains the selection, converted to screen coordinates; with no
        /// selection, the screen at the cursor.
        /// </summary>
        private Screen GetSelectionScreen()
        {
            if (_selection.Width > 0 && _selection.Height > 0)
            {
                return Screen.FromRectangle(_canvas.RectangleToScreen(_selection));
            }
            return ScreenCaptureHelper.GetScreenAtCursor();
        }

        /// <summary>
        /// Builds the exported bitmap: a clone of the working image with its shapes, or a fresh
        /// crop, with the text items drawn in. The working image itself never receives the text.
        /// The caller owns and disposes the result. Throws when the selection is under 5 pixels
        /// either way.
        /// </summary>
        private Bitmap CropSelection()
        {
            if (_selection.Width < 5 || _selection.Height < 5)
                throw new InvalidOperationException("选区无效");

            Bitmap result;
            if (_workingImage != null)
            {
                result = (Bitmap)_workingImage.Clone();
            }
            else
            {
                result = ScreenCaptureHelper.Crop(_screenImage, _selection);
            }
            if (_textAnnotations.Count > 0)
            {
                AnnotationHelper.CommitAllText(result, _textAnnotations);
            }
            return result;
        }

        /// <summary>
        /// Drops the working image along with everything tied to it: the text items and the undo
        /// history.
        /// </summary>
        private void DisposeWorkingImage()
        {
            _workingImage?.Dispose();
            _workingImage = null;
            _textAnnotations.Clear();
            ClearHistory();
        }

        /// <summary>
        /// Empties both stacks and disposes the snapshots their entries own.
        /// </summary>
        private void ClearHistory()
        {
            while (_undoStack.Count > 0)
            {
                HistoryAction action = _undoStack.Pop();
                action.ImageSnapshot?.Dispose();
            }
            while (_redoStack.Count > 0)
            {
                HistoryAction action = _redoStack.Pop();
                action.ImageSnapshot?.Dispose();
            }
        }

        private void PushUndoAction(HistoryAction action)
        {
            // A new action makes the redo branch unreachable, so it is dropped, with the image
            // snapshots its entries own, as in ClearHistory.
            while (_redoStack.Count > 0)
                _redoStack.Pop().ImageSnapshot?.Dispose();
            _undoStack.Push(action);
        }

        /// <summary>
        /// Reverses the latest entry. DrawShape puts back a clone of the image from before the
        /// shape, AddText removes and RemoveText reinserts at the recorded index, ModifyText swaps
        /// objects, and MoveText restores OldPosition. The entry then moves to the redo stack.
        /// </summary>
        private void Undo()
        {
            if (_undoStack.Count == 0)
                return;

            HistoryAction action = _undoStack.Pop();

            switch (action.Type)
            {
                case HistoryActionType.DrawShape:
                    RestoreImageSnapshot(action.ImageSnapshot);
                    break;
                case HistoryActionType.AddText:
                    _textAnnotations.RemoveAt(action.TextIndex);
                    break;
                case HistoryActionType.RemoveText:
                    _textAnnotations.Insert(action.TextIndex, action.TextAnnotation);
                    break;
                case HistoryActionType.ModifyText:
                    // The stored and the listed annotation trade places, so the entry keeps the
                    // edited values for Redo.
                    TextAnnotation edited = _textAnnotations[action.TextIndex];
                    _textAnnotations[action.TextIndex] = action.TextAnnotation;
                    action.TextAnnotation = edited;
                    break;
                case HistoryActionType.MoveText:
                    _textAnnotations[action.TextIndex].Location = action.OldPosition;
                    break;
            }

            // Pushed after the switch, so the entry carries what ModifyText traded.
            _redoStack.Push(action);
            InvalidateSelectionArea(Rectangle.Empty, _selection, false);
        }

        /// <summary>
        /// Reapplies an undone entry. DrawShape redraws the shape on the current image from its
        /// stored parameters, the text entries repeat their list change, and MoveText applies the
        /// location stored when the move was recorded.
        /// </summary>
        private void Redo()
        {
            if (_redoStack.Count == 0)
                return;

            HistoryAction action = _redoStack.Pop();

            switch (action.Type)
            {
                case HistoryActionType.DrawShape:
                    AnnotationHelper.CommitShape(_workingImage, action.Tool, action.ShapeStart, action.ShapeEnd, action.DrawColor, action.ArrowStyle);
                    break;
                case HistoryActionType.AddText:
                    _textAnnotations.Insert(action.TextIndex, action.TextAnnotation);
                    break;
                case HistoryActionType.RemoveText:
                    _textAnnotations.RemoveAt(action.TextIndex);
                    break;
                case HistoryActionType.ModifyText:
                    TextAnnotation old = _textAnnotations[action.TextIndex];
                    _textAnnotations[action.TextIndex] = action.TextAnnotation;
                    action.TextAnnotation = old;
                    break;
                case HistoryActionType.MoveText:
                    _textAnnotations[action.TextIndex].Location = action.TextAnnotation.Location;
                    break;
            }

            _undoStack.Push(action);
            InvalidateSelectionArea(Rectangle.Empty, _selection, false);
        }

        /// <summary>
        /// The snapshot is cloned rather than adopted, so the history entry keeps ownership and
        /// stays usable for a later undo.
        /// </summary>
        private void RestoreImageSnapshot(Bitmap snapshot)
        {
            if (snapshot == null || _workingImage == null)
                return;
            _workingImage.Dispose();
            _workingImage = (Bitmap)snapshot.Clone();
        }

        private Bitmap TakeImageSnapshot()
        {
            if (_workingImage == null)
                return null;
            return (Bitmap)_workingImage.Clone();
        }

        /// <summary>
        /// The snapshot holds the image before the shape is burned in; the shape's parameters let
        /// Redo draw it again.
        /// </summary>
        private void RecordDrawAction(AnnotationTool tool, Point start, Point end, Color color, LineArrowStyle arrowStyle)
        {
            Bitmap snapshot = TakeImageSnapshot();
            PushUndoAction(new HistoryAction
            {
                Type = HistoryActionType.DrawShape,
                Tool = tool,
                ShapeStart = start,
                ShapeEnd = end,
                DrawColor = color,
                ArrowStyle = arrowStyle,
                ImageSnapshot = snapshot
            });
        }

        private void RecordAddText(TextAnnotation annotation, int index)
        {
            PushUndoAction(new HistoryAction
            {
                Type = HistoryActionType.AddText,
                TextAnnotation = annotation,
                TextIndex = index
            });
        }

        private void RecordRemoveText(int index, TextAnnotation removed)
        {
            PushUndoAction(new HistoryAction
            {
                Type = HistoryActionType.RemoveText,
                TextIndex = index,
                TextAnnotation = removed
            });
        }

        private void RecordModifyText(int index, TextAnnotation oldAnnotation)
        {
            PushUndoAction(new HistoryAction
            {
                Type = HistoryActionType.ModifyText,
                TextIndex = index,
                TextAnnotation = oldAnnotation
            });
        }

        /// <summary>
        /// Called after the move, so the item's current location is the new one; Redo applies it
        /// from the TextAnnotation copy, while OldPosition holds where the drag began.
        /// </summary>
        private void RecordMoveText(int index, Point oldPosition)
        {
            PushUndoAction(new HistoryAction
            {
                Type = HistoryActionType.MoveText,
                TextIndex = index,
                OldPosition = oldPosition,
                TextAnnotation = new TextAnnotation
                {
                    Location = _textAnnotations[index].Location
                }
            });
        }

        /// <summary>
        /// Disposes the editor, the working image, the history snapshots, the dimmed copy and the
        /// screenshot given to the constructor.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                HideInlineEditor();
                _inlineEditor?.Dispose();
                DisposeWorkingImage();
                _dimmedBase?.Dispose();
                _screenImage?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the rectangle spanned by two corners given in any order. Example: (100, 50) and
        /// (40, 80) give (40, 50, 60, 30).
        /// </summary>
        private static Rectangle NormalizeRect(Point p1, Point p2)
        {
            int x = Math.Min(p1.X, p2.X);
            int y = Math.Min(p1.Y, p2.Y);
            return new Rectangle(x, y, Math.Abs(p1.X - p2.X), Math.Abs(p1.Y - p2.Y));
        }
    }
}
