/*
 * Shows a frozen capture of the whole virtual desktop, lets the user pick and annotate a region,
 * and returns the cropped result. The constructor sizes the window to the virtual screen and
 * derives the pixel-to-DIP ratios that every conversion between overlay coordinates and bitmap
 * pixels relies on. While Selecting, mouse moves snap the selection to the window under the cursor
 * and drive a magnifier, and a drag draws a free rectangle; a valid release switches to Editing.
 * In Editing, handles resize or move the region and tools draw onto a canvas laid over it.
 * Confirming flattens crop and annotations into one bitmap that goes to the clipboard and a temp
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using PigeonChat.Localization;
using PigeonChat.Services;
using PigeonChat.Utils;
using DrawBrushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Rectangle = System.Windows.Shapes.Rectangle;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.Windows.Shapes.Path;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace PigeonChat.Views
{
    /// <summary>
    /// 截图覆盖窗口：截图后冻结画面 → 用户拖动选区（自动吸附窗口）→ 编辑 → 保存/完成/剪贴板。
    /// </summary>
    public partial class ScreenshotOverlayWindow : Window
    {
        /// <summary>
        /// Two-stage flow: Selecting handles hover snapping, region dragging and the magnifier;
        /// Editing enables handles, tools and the toolbar. The phase only moves forward, and
        /// EnterEditMode is the only place that changes it.
        /// </summary>
        private enum CapturePhase
        {
            Selecting,
            Editing
        }

        /// <summary>
        /// Active drawing tool. None leaves the annotation layer unhittable, so a press on the
        /// selection border moves the region instead of drawing.
        /// </summary>
        private enum EditTool
        {
            None,
            Rect,
            Ellipse,
            Arrow,
            Pen,
            Mosaic,
            Text
        }

        /// <summary>
        /// Which part of the selection a drag changes. The eight compass values resize, Move shifts
        /// the whole rectangle, and None means no handle drag is active. BuildResizeHandles creates
        /// a visual for every value except None and Move.
        /// </summary>
        private enum ResizeHandle
        {
            None,
            Nw,
            N,
            Ne,
            E,
            Se,
            S,
            Sw,
            W,
            Move
        }

        /// <summary>
        /// Layout-compatible target for GetCursorPos, which fills two 32-bit integers with the
        /// cursor position in physical screen pixels.
        /// </summary>
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Frozen capture of the whole virtual desktop in physical pixels. It is the source for the
        /// background, the magnifier, the mosaic tiles and the final crop.
        /// </summary>
        private readonly BitmapSource _screenBitmap;
        /// <summary>
        /// DIPs per physical pixel on each axis. Multiply a pixel offset by it to get overlay DIPs,
        /// and divide a DIP by it to get a bitmap pixel. Example: 3840 px shown as 2560 DIP gives
        /// 0.6667, so DIP 300 maps to pixel 450.
        /// </summary>
        private readonly double _pixelToDipX;
        private readonly double _pixelToDipY;
        /// <summary>
        /// Virtual-screen origin in physical pixels. It can be negative when a monitor sits left of
        /// or above the primary one, and it is subtracted from screen pixel positions to get bitmap
        /// pixel offsets.
        /// </summary>
        private readonly int _virtualPxX;
        private readonly int _virtualPxY;

        private CapturePhase _phase = CapturePhase.Selecting;
        private EditTool _tool = EditTool.None;
        private ResizeHandle _activeHandle = ResizeHandle.None;
        /// <summary>
        /// True from a left press until its release. It is shared by region selection, handle drags
        /// and annotation drawing; the phase and _activeHandle tell which of these owns the drag.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Set once a selecting drag moves more than 6 DIP from its start. Until then the press
        /// counts as a click that accepts the snapped window rectangle.
        /// </summary>
        private bool _customRegionDrag;
        private Point _dragStart;
        /// <summary>覆盖窗口内 DIP 坐标。</summary>
        private Rect _selectionDip;
        /// <summary>
        /// Selection snapshot taken when a handle drag begins. Each move applies the total mouse
        /// delta to this copy rather than adding up per-move changes.
        /// </summary>
        private Rect _selectionAtDragStart;
        /// <summary>
        /// Bounds of the window under the cursor in overlay DIPs, clipped to the overlay. It is
        /// default (empty) when no window was found.
        /// </summary>
        private Rect _hoverWindowDip;
        /// <summary>
        /// Shape being sized by the current rectangle, ellipse or arrow drag; null otherwise.
        /// </summary>
        private Shape? _previewShape;
        /// <summary>
        /// Polyline for the current pen or mosaic drag; null otherwise.
        /// </summary>
        private Polyline? _penStroke;
        /// <summary>
        /// The overlay's own native handle. It is read on Loaded and passed to the window hit test.
        /// </summary>
        private IntPtr _overlayHwnd;

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out NativePoint lpPoint);

        /// <summary>
        /// Path of the temp PNG written by FinishAndAccept. It stays null when the overlay is
        /// cancelled.
        /// </summary>
        public string? ResultFilePath { get; private set; }

        /// <summary>
        /// Resize handle visuals keyed by handle, filled once by BuildResizeHandles.
        /// </summary>
        private readonly Dictionary<ResizeHandle, Rectangle> _handles = new();
        private readonly List<UIElement> _annotations = new();
        /// <summary>
        /// Committed annotations and mosaic tiles in creation order. Undo_Click pops from here, so
        /// the last thing drawn is removed first.
        /// </summary>
        private readonly Stack<UIElement> _undoStack = new();
        /// <summary>
        /// Current colour for new shapes, pen lines and text; changed by Color_Click.
        /// </summary>
        private Color _strokeColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#E54C3C");
        /// <summary>
        /// Current stroke width in DIP. It also scales the mosaic brush and picks the text font
        /// size.
        /// </summary>
        private double _strokeThickness = 2d;
        /// <summary>
        /// Colour under the cursor as #RRGGBB. Every magnifier update refreshes it, and Ctrl+C
        /// copies it while selecting.
        /// </summary>
        private string _lastColorHex = "#000000";

        public ScreenshotOverlayWindow(BitmapSource screenBitmap)
        {
            InitializeComponent();
            _screenBitmap = screenBitmap;
            BackgroundImage.Source = screenBitmap;

            // Virtual-screen origin and size in physical pixels; the width and height only feed
            // the ratios below.
            var (vx, vy, vw, vh) = ScreenshotService.GetVirtualScreenPixels();
            _virtualPxX = vx;
            _virtualPxY = vy;

            // Covering the entire virtual desktop in DIPs makes overlay coordinates a fixed offset
            // from the virtual-screen origin, which all the pixel conversions assume.
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;

            // Max(1, …) keeps a zero pixel size from producing an infinite ratio.
            _pixelToDipX = SystemParameters.VirtualScreenWidth / Math.Max(1, vw);
            _pixelToDipY = SystemParameters.VirtualScreenHeight / Math.Max(1, vh);

            BuildResizeHandles();
            InitStrokeDots();
            ApplyLocalization();

            // The native handle exists only after load, so it is captured here. The initial hover
            // update then snaps the selection to the window already under the cursor before any
            // mouse move.
            Loaded += (_, _) =>
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                _overlayHwnd = helper.Handle;
                Activate();
                Focus();
                Keyboard.Focus(this);
                UpdateHoverFromCursor();
            };
        }

        /// <summary>
        /// Fills the title, the hint, the magnifier copy hint and the toolbar tooltips from
        /// localized strings.
        /// </summary>
        private void ApplyLocalization()
        {
            Title = L10n.S("Shot_Title");
            HintText.Text = L10n.S("Shot_HintSelecting");
            MagnifierCopyHint.Text = L10n.S("Shot_CopyColorHint");
            StrokeThin.ToolTip = L10n.S("Shot_StrokeThin");
            StrokeMid.ToolTip = L10n.S("Shot_StrokeMedium");
            StrokeThick.ToolTip = L10n.S("Shot_StrokeThick");
            ColorRed.ToolTip = L10n.S("Shot_ColorRed");
            ColorYellow.ToolTip = L10n.S("Shot_ColorYellow");
            ColorBlue.ToolTip = L10n.S("Shot_ColorBlue");
            ColorGreen.ToolTip = L10n.S("Shot_ColorGreen");
            ColorWhite.ToolTip = L10n.S("Shot_ColorWhite");
            ColorBlack.ToolTip = L10n.S("Shot_ColorBlack");
            ToolRect.ToolTip = L10n.S("Shot_ToolRect");
            ToolEllipse.ToolTip = L10n.S("Shot_ToolEllipse");
            ToolArrow.ToolTip = L10n.S("Shot_ToolArrow");
            ToolPen.ToolTip = L10n.S("Shot_ToolPen");
            ToolMosaic.ToolTip = L10n.S("Shot_ToolMosaic");
            ToolText.ToolTip = L10n.S("Shot_ToolText");
            UndoBtn.ToolTip = L10n.S("Shot_Undo");
            SaveBtn.ToolTip = L10n.S("Shot_Save");
            CancelBtn.ToolTip = L10n.S("Shot_ExitEsc");
            ConfirmBtn.ToolTip = L10n.S("Shot_DoneEnter");
        }

        /// <summary>
        /// Diameters of 4, 7 and 11 DIP give the three stroke buttons visibly different dots.
        /// </summary>
        private void InitStrokeDots()
        {
            SetStrokeDotSize(StrokeThin, 4);
            SetStrokeDotSize(StrokeMid, 7);
            SetStrokeDotSize(StrokeThick, 11);
        }

        /// <summary>
        /// A template is applied only once its button loads, so the Dot ellipse is looked up then.
        /// A template without a Dot ellipse leaves the button unchanged.
        /// </summary>
        private static void SetStrokeDotSize(ToggleButton btn, double diameter)
        {
            btn.Loaded += (_, _) =>
            {
                if (btn.Template?.FindName("Dot", btn) is Ellipse dot)
                {
                    dot.Width = diameter;
                    dot.Height = diameter;
                }
            };
        }

        /// <summary>
        /// Creates one 8×8 square per compass handle, collapsed until editing. Each square is
        /// tagged with its handle so Handle_MouseLeftButtonDown knows which edge or corner was
        /// grabbed.
        /// </summary>
        private void BuildResizeHandles()
        {
            foreach (ResizeHandle handle in Enum.GetValues(typeof(ResizeHandle)))
            {
                if (handle == ResizeHandle.None || handle == ResizeHandle.Move)
                    continue;

                var rect = new Rectangle
                {
                    Width = 8,
                    Height = 8,
                    Fill = System.Windows.Media.Brushes.White,
                    Stroke = new SolidColorBrush(Color.FromRgb(0x07, 0xC1, 0x60)),
                    StrokeThickness = 1,
                    Visibility = Visibility.Collapsed,
                    Tag = handle,
                    Cursor = CursorForHandle(handle)
                };
                rect.MouseLeftButtonDown += Handle_MouseLeftButtonDown;
                SelectionLayer.Children.Add(rect);
                _handles[handle] = rect;
            }
        }

        /// <summary>
        /// Maps each handle to the resize cursor for its axis; opposite corners share a diagonal
        /// cursor.
        /// </summary>
        private static Cursor CursorForHandle(ResizeHandle handle) =>
            handle switch
            {
                ResizeHandle.N or ResizeHandle.S => Cursors.SizeNS,
                ResizeHandle.E or ResizeHandle.W => Cursors.SizeWE,
                ResizeHandle.Nw or ResizeHandle.Se => Cursors.SizeNWSE,
                ResizeHandle.Ne or ResizeHandle.Sw => Cursors.SizeNESW,
                _ => Cursors.Arrow
            };

        /// <summary>
        /// Escape always cancels. Ctrl+C copies the sampled colour hex only while selecting, and
        /// clipboard errors are swallowed. Enter confirms only in Editing with a valid selection.
        /// Ctrl+Z undoes in either phase and does nothing when the undo stack is empty.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && _phase == CapturePhase.Selecting)
            {
                try { System.Windows.Clipboard.SetText(_lastColorHex); } catch { }
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter && _phase == CapturePhase.Editing && HasValidSelection())
            {
                Confirm_Click(sender, e);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Undo_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Right-clicking anywhere cancels the capture.
        /// </summary>
        private void Root_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
            Close();
            e.Handled = true;
        }

        private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click inside the selection while editing finishes the capture. Otherwise,
            // presses only matter while selecting.
            if (_phase == CapturePhase.Editing && e.ClickCount >= 2 &&
                TryFinishByDoubleClick(e.GetPosition(RootGrid)))
            {
                e.Handled = true;
                return;
            }

            if (_phase != CapturePhase.Selecting) return;
            // Presses on the toolbar are left to the toolbar.
            if (IsUnderToolbar(e.GetPosition(RootGrid))) return;

            _isDragging = true;
            _customRegionDrag = false;
            _activeHandle = ResizeHandle.None;
            _dragStart = e.GetPosition(RootGrid);

            // A press starts from the snapped window rectangle when one is hovered, so a plain
            // click selects that window. Otherwise it starts as a zero-size rectangle at the press
            // point. Requiring width and height above 2 filters out degenerate hover results.
            if (_hoverWindowDip.Width > 2 && _hoverWindowDip.Height > 2)
                _selectionDip = _hoverWindowDip;
            else
                _selectionDip = new Rect(_dragStart, new Size(0, 0));

            UpdateSelectionVisuals();
            // Capturing the mouse keeps move and up events coming even when the pointer leaves the
            // grid.
            RootGrid.CaptureMouse();
            HintText.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }

        private void Root_MouseMove(object sender, MouseEventArgs e)
        {
            // Without a drag, the selection follows whatever window is under the cursor.
            if (_phase == CapturePhase.Selecting && !_isDragging)
            {
                UpdateHoverFromCursor();
                return;
            }

            if (_phase == CapturePhase.Selecting && _isDragging)
            {
                var pos = e.GetPosition(RootGrid);
                // Manhattan distance. Moving 4 right and 3 down gives 7, which exceeds 6 and turns
                // the press into a free-form rectangle; smaller jitter keeps the snapped window.
                double dragDist = Math.Abs(pos.X - _dragStart.X) + Math.Abs(pos.Y - _dragStart.Y);
                if (!_customRegionDrag && dragDist > 6)
                _customRegionDrag = true;

                if (_customRegionDrag)
                {
                    _selectionDip = NormalizeRect(_dragStart, pos);
                    UpdateSelectionVisuals();
                }
                UpdateMagnifier(pos);
                return;
            }

            // In Editing, moves only matter during a handle or move drag.
            if (_phase == CapturePhase.Editing && _isDragging && _activeHandle != ResizeHandle.None)
                ApplyResizeOrMove(e.GetPosition(RootGrid));
        }

        private void Root_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Release while selecting: a free drag uses the drag rectangle and a click uses the
            // hovered window. With neither, the tiny drag rectangle falls through to the validity
            // check.
            if (_phase == CapturePhase.Selecting && _isDragging)
            {
                _isDragging = false;
                RootGrid.ReleaseMouseCapture();
                var up = e.GetPosition(RootGrid);

                if (_customRegionDrag)
                    _selectionDip = NormalizeRect(_dragStart, up);
                else if (_hoverWindowDip.Width > 2 && _hoverWindowDip.Height > 2)
                    _selectionDip = _hoverWindowDip;
                else
                    _selectionDip = NormalizeRect(_dragStart, up);

                Magnifier.Visibility = Visibility.Collapsed;

                // A side under 3 DIP resets to no selection and shows the hint again, so the user
                // can retry without leaving the Selecting phase.
                if (!HasValidSelection())
                {
                    _selectionDip = default;
                    UpdateSelectionVisuals();
                    Toolbar.Visibility = Visibility.Collapsed;
                    HintText.Visibility = Visibility.Visible;
                    return;
                }

                EnterEditMode();
                return;
            }

            // End of a handle or move drag in Editing: the toolbar and canvas are re-placed
            // against the final rectangle.
            if (_isDragging && _activeHandle != ResizeHandle.None)
            {
                _isDragging = false;
                _activeHandle = ResizeHandle.None;
                RootGrid.ReleaseMouseCapture();
                PlaceToolbar();
                SyncAnnotateCanvasGeometry();
            }
        }

        /// <summary>
        /// The tunnelling preview runs before the bubbling handlers, so a double-click on the
        /// selection finishes even when a tool or handle would otherwise take the press.
        /// </summary>
        private void Selection_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount < 2) return;
            if (TryFinishByDoubleClick(e.GetPosition(RootGrid)))
                e.Handled = true;
        }

        /// <summary>
        /// With no tool active, pressing inside the selection starts a Move drag. With a tool
        /// active, the annotation layer takes the press instead.
        /// </summary>
        private void Selection_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_phase != CapturePhase.Editing || _tool != EditTool.None) return;
            BeginHandleDrag(ResizeHandle.Move, e.GetPosition(RootGrid));
            e.Handled = true;
        }

        private void Selection_MouseMove(object sender, MouseEventArgs e) { }

        private void Selection_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { }

        /// <summary>
        /// The Tag set in BuildResizeHandles identifies the handle; elements without one are
        /// ignored.
        /// </summary>
        private void Handle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not ResizeHandle handle) return;
            BeginHandleDrag(handle, e.GetPosition(RootGrid));
            e.Handled = true;
        }

        /// <summary>
        /// Records the handle, the start point and a snapshot of the selection. It captures the
        /// mouse on the root grid so Root_MouseMove and Root_MouseLeftButtonUp receive the drag.
        /// </summary>
        private void BeginHandleDrag(ResizeHandle handle, Point pos)
        {
            _activeHandle = handle;
            _isDragging = true;
            _dragStart = pos;
            _selectionAtDragStart = _selectionDip;
            RootGrid.CaptureMouse();
        }

        /// <summary>
        /// Resizes or moves the snapshot by the total delta, then enforces an 8 DIP minimum and
        /// keeps the rectangle inside the overlay.
        /// </summary>
        private void ApplyResizeOrMove(Point pos)
        {
            double deltaX = pos.X - _dragStart.X;
            double deltaY = pos.Y - _dragStart.Y;
            var r = _selectionAtDragStart;
            // Left and top edges may move inward only until 8 DIP remain, so the opposite edge
            // stays put. Example: with width 100, dragging W 150 to the right clamps deltaX to 92,
            // leaving X+92 and width 8 rather than flipping.
            if (_activeHandle is ResizeHandle.Nw or ResizeHandle.Sw or ResizeHandle.W)
                deltaX = Math.Min(deltaX, _selectionAtDragStart.Width - 8);
            if (_activeHandle is ResizeHandle.Nw or ResizeHandle.N or ResizeHandle.Ne)
                deltaY = Math.Min(deltaY, _selectionAtDragStart.Height - 8);

            switch (_activeHandle)
            {
                case ResizeHandle.Move:
                    r.X += deltaX;
                    r.Y += deltaY;
                    break;
                case ResizeHandle.Nw:
                    r.X += deltaX;
                    r.Y += deltaY;
                    r.Width -= deltaX;
                    r.Height -= deltaY;
                    break;
                case ResizeHandle.N:
                    r.Y += deltaY;
                    r.Height -= deltaY;
                    break;
                case ResizeHandle.Ne:
                    r.Y += deltaY;
                    r.Width += deltaX;
                    r.Height -= deltaY;
                    break;
                case ResizeHandle.E:
                    r.Width += deltaX;
                    break;
                case ResizeHandle.Se:
                    r.Width += deltaX;
                    r.Height += deltaY;
                    break;
                case ResizeHandle.S:
                    r.Height += deltaY;
                    break;
                case ResizeHandle.Sw:
                    r.X += deltaX;
                    r.Width -= deltaX;
                    r.Height += deltaY;
                    break;
                case ResizeHandle.W:
                    r.X += deltaX;
                    r.Width -= deltaX;
                    break;
            }

            // Right and bottom edges are not pre-clamped, so pulling them past the opposite edge
            // is caught here by the 8 DIP floor.
            if (r.Width < 8) r.Width = 8;
            if (r.Height < 8) r.Height = 8;
            // Keeps the rectangle within the overlay. Max(0, …) avoids an inverted range, which
            // Math.Clamp rejects, when the rectangle is wider or taller than the overlay.
            r.X = Math.Clamp(r.X, 0, Math.Max(0, Width - r.Width));
            r.Y = Math.Clamp(r.Y, 0, Math.Max(0, Height - r.Height));

            _selectionDip = r;
            UpdateSelectionVisuals();
            SyncAnnotateCanvasGeometry();
            PlaceToolbar();
        }

        /// <summary>
        /// Switches to Editing, shows the handles and toolbar, sizes the annotation canvas to the
        /// selection and preselects the rectangle tool. Toolbar placement is queued at Loaded
        /// priority so it runs after the pending layout pass.
        /// </summary>
        private void EnterEditMode()
        {
            _phase = CapturePhase.Editing;
            Magnifier.Visibility = Visibility.Collapsed;
            HintText.Visibility = Visibility.Collapsed;
            UpdateSelectionVisuals();
            SyncAnnotateCanvasGeometry();
            Toolbar.Visibility = Visibility.Visible;
            AnnotateHost.IsHitTestVisible = true;
            SelectTool(ToolRect, EditTool.Rect);
            Dispatcher.BeginInvoke(new Action(PlaceToolbar), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Sizes and positions the annotation canvas to match the selection, with a minimum size of
        /// 1. Annotation coordinates are therefore relative to the selection's top-left and move
        /// with it.
        /// </summary>
        private void SyncAnnotateCanvasGeometry()
        {
            AnnotateCanvas.Width = Math.Max(1, _selectionDip.Width);
            AnnotateCanvas.Height = Math.Max(1, _selectionDip.Height);
            Canvas.SetLeft(AnnotateCanvas, _selectionDip.X);
            Canvas.SetTop(AnnotateCanvas, _selectionDip.Y);
        }

        /// <summary>
        /// Puts the toolbar 6 DIP below the selection. It flips above the selection, or pins to the
        /// monitor edge, when it would run off the monitor containing the selection's centre.
        /// </summary>
        private void PlaceToolbar()
        {
            // Returns only when the toolbar is hidden and the phase is not Editing.
            if (Toolbar.Visibility != Visibility.Visible && _phase != CapturePhase.Editing) return;

            Toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double tbW = Toolbar.DesiredSize.Width;
            double tbH = Toolbar.DesiredSize.Height;
            // Fallback sizes apply when measuring gives nothing usable or a height over 160: 380
            // wide, and 78 or 44 tall depending on whether the style row is showing.
            if (tbW <= 1 || double.IsNaN(tbW) || double.IsInfinity(tbW)) tbW = 380;
            if (tbH <= 1 || double.IsNaN(tbH) || double.IsInfinity(tbH) || tbH > 160)
                tbH = StyleBar.Visibility == Visibility.Visible ? 78 : 44;

            var monitor = GetMonitorDipBoundsForSelection();
            double top = _selectionDip.Bottom + 6;
            // Example: monitor bottom 1080, selection bottom 1050, toolbar 44 tall. Placing it at
            // 1056 would overflow, so it moves to selection top minus 50. If that still overflows
            // it is pinned 2 DIP above the bottom, and it never goes above monitor top plus 2.
            if (top + tbH > monitor.Bottom - 2)
                top = _selectionDip.Y - tbH - 6;
            if (top + tbH > monitor.Bottom - 2)
                top = monitor.Bottom - tbH - 2;
            if (top < monitor.Top + 2)
                top = monitor.Top + 2;

            // Left-aligns with the selection, shifting left to stay 4 DIP inside the monitor's
            // right edge. The left margin wins when the toolbar is wider than the monitor.
            double left = _selectionDip.X;
            if (left + tbW > monitor.Right - 4)
                left = monitor.Right - tbW - 4;
            if (left < monitor.Left + 4)
                left = monitor.Left + 4;

            Canvas.SetLeft(Toolbar, left);
            Canvas.SetTop(Toolbar, top);
        }

        /// <summary>
        /// Finds the monitor under the selection's centre and returns its bounds in overlay DIPs.
        /// The whole overlay is the fallback when conversion fails or yields less than 8 DIP.
        /// </summary>
        private Rect GetMonitorDipBoundsForSelection()
        {
            var fallback = new Rect(0, 0, Width, Height);
            try
            {
                // Converts the centre back to absolute screen pixels, the space Screen.FromPoint
                // expects. Max(1, …) gives an empty selection a defined centre.
                int cx = _virtualPxX + (int)Math.Round((_selectionDip.X + Math.Max(1, _selectionDip.Width) * 0.5) / _pixelToDipX);
                int cy = _virtualPxY + (int)Math.Round((_selectionDip.Y + Math.Max(1, _selectionDip.Height) * 0.5) / _pixelToDipY);
                var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(cx, cy));
                var r = screen.Bounds;
                // Screen bounds are in physical pixels, which PointFromScreen maps into this
                // window's DIP space.
                var a = PointFromScreen(new Point(r.Left, r.Top));
                var b = PointFromScreen(new Point(r.Right, r.Bottom));
                var rect = new Rect(a, b);
                if (rect.Width < 8 || rect.Height < 8) return fallback;
                return rect;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Hover snapping. Reads the cursor in screen pixels, updates the magnifier, then looks up
        /// the visible window at that point and stores its bounds as the hover rectangle. When not
        /// dragging, the hover rectangle also becomes the selection, so what is highlighted is what
        /// a click selects.
        /// </summary>
        private void UpdateHoverFromCursor()
        {
            if (!GetCursorPos(out var pt)) return;
            var pos = PixelToOverlayDip(pt.X, pt.Y);
            UpdateMagnifier(pos);

            // Passes the cursor pixel position and the overlay's own handle. A null result means
            // no window rectangle is available at that point.
            var rect = WindowHitTestHelper.FindVisibleWindowAt(pt.X, pt.Y, _overlayHwnd);
            if (rect == null)
            {
                _hoverWindowDip = default;
                // During a drag, the current selection is kept even when no window is found.
                if (!_isDragging)
                {
                    _selectionDip = default;
                    UpdateSelectionVisuals();
                }
                return;
            }

            try
            {
                // The preferred path converts the window's pixel corners with PointFromScreen,
                // then orders them and clips them to the overlay, with at least 1 DIP per side.
                var tl = PointFromScreen(new Point(rect.Value.Left, rect.Value.Top));
                var br = PointFromScreen(new Point(rect.Value.Right, rect.Value.Bottom));
                double x = Math.Max(0, Math.Min(tl.X, br.X));
                double y = Math.Max(0, Math.Min(tl.Y, br.Y));
                double r = Math.Min(Width, Math.Max(tl.X, br.X));
                double b = Math.Min(Height, Math.Max(tl.Y, br.Y));
                _hoverWindowDip = new Rect(x, y, Math.Max(1, r - x), Math.Max(1, b - y));
            }
            catch
            {
                // PointFromScreen throws when the window has no presentation source yet. In that
                // case the same rectangle is mapped with the stored origin and ratios and clipped
                // the same way.
                double l = (rect.Value.Left - _virtualPxX) * _pixelToDipX;
                double t = (rect.Value.Top - _virtualPxY) * _pixelToDipY;
                double r = (rect.Value.Right - _virtualPxX) * _pixelToDipX;
                double b = (rect.Value.Bottom - _virtualPxY) * _pixelToDipY;
                _hoverWindowDip = new Rect(Math.Max(0, l), Math.Max(0, t),
                    Math.Max(1, Math.Min(Width, r) - Math.Max(0, l)),
                    Math.Max(1, Math.Min(Height, b) - Math.Max(0, t)));
            }

            if (!_isDragging)
            {
                _selectionDip = _hoverWindowDip;
                UpdateSelectionVisuals();
                HintText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Maps absolute screen pixels to overlay DIPs by removing the virtual-screen origin and
        /// scaling. Example: with origin -1920 and ratio 0.5, pixel 0 gives DIP 960.
        /// </summary>
        private Point PixelToOverlayDip(int screenPxX, int screenPxY) =>
            new((screenPxX - _virtualPxX) * _pixelToDipX, (screenPxY - _virtualPxY) * _pixelToDipY);

        /// <summary>
        /// Shows a 10× zoom of the 9×9 pixel block around the point next to the cursor, with its
        /// absolute coordinates and colour. The magnifier is hidden outside Selecting.
        /// </summary>
        private void UpdateMagnifier(Point overlayDip)
        {
            if (_phase != CapturePhase.Selecting)
            {
                Magnifier.Visibility = Visibility.Collapsed;
                return;
            }

            // Converts the DIP point back to a bitmap pixel, clamped to the capture.
            int px = (int)Math.Round(overlayDip.X / _pixelToDipX);
            int py = (int)Math.Round(overlayDip.Y / _pixelToDipY);
            px = Math.Clamp(px, 0, _screenBitmap.PixelWidth - 1);
            py = Math.Clamp(py, 0, _screenBitmap.PixelHeight - 1);

            // Centres the 9×9 block on the pixel but shifts it inward near edges; at pixel 2 the
            // block starts at 0. A capture narrower than 9 pixels shrinks the block instead.
            int srcX = Math.Clamp(px - 4, 0, Math.Max(0, _screenBitmap.PixelWidth - 9));
            int srcY = Math.Clamp(py - 4, 0, Math.Max(0, _screenBitmap.PixelHeight - 9));
            int cw = Math.Min(9, _screenBitmap.PixelWidth - srcX);
            int ch = Math.Min(9, _screenBitmap.PixelHeight - srcY);

            try
            {
                var crop = new CroppedBitmap(_screenBitmap, new Int32Rect(srcX, srcY, cw, ch));
                // Scaling by 10 makes each captured pixel a 10×10 square, 90×90 for a full block.
                // If cropping fails, the previous image stays in place.
                MagnifierImage.Source = new TransformedBitmap(crop, new ScaleTransform(10, 10));
                MagnifierImage.Width = cw * 10;
                MagnifierImage.Height = ch * 10;
            }
            catch { }

            // Displayed coordinates are absolute screen pixels, so the virtual-screen origin is
            // added back.
            int absPx = _virtualPxX + px;
            int absPy = _virtualPxY + py;
            _lastColorHex = SampleColorHex(px, py);
            MagnifierCoord.Text = L10n.F("Shot_CoordFormat", absPx, absPy);
            MagnifierColor.Text = L10n.F("Shot_ColorFormat", _lastColorHex);

            Magnifier.Visibility = Visibility.Visible;
            Magnifier.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Places the magnifier 24 DIP down-right of the cursor, assuming a size of at least
            // 140×150. It flips to the other side of the cursor near the right or bottom edge and
            // never comes closer than 4 DIP to the top-left.
            double magW = Math.Max(140, Magnifier.DesiredSize.Width);
            double magH = Math.Max(150, Magnifier.DesiredSize.Height);
            double mx = overlayDip.X + 24;
            double my = overlayDip.Y + 24;
            if (mx + magW > Width - 8) mx = overlayDip.X - magW - 16;
            if (my + magH > Height - 8) my = overlayDip.Y - magH - 16;
            Magnifier.Margin = new Thickness(Math.Max(4, mx), Math.Max(4, my), 0, 0);
        }

        /// <summary>
        /// Copies the single pixel at the given bitmap position and formats bytes 2, 1 and 0 as the
        /// red, green and blue hex pairs, which matches a blue-first 32-bit layout. Any failure
        /// yields #000000.
        /// </summary>
        private string SampleColorHex(int px, int py)
        {
            try
            {
                var crop = new CroppedBitmap(_screenBitmap, new Int32Rect(px, py, 1, 1));
                var pixels = new byte[4];
                crop.CopyPixels(pixels, 4, 0);
                return $"#{pixels[2]:X2}{pixels[1]:X2}{pixels[0]:X2}";
            }
            catch { return "#000000"; }
        }

        /// <summary>
        /// Draws the selection frame, the size label and the dim mask, plus handles in Editing.
        /// With no valid selection, the whole overlay is dimmed and the frame parts hide.
        /// </summary>
        private void UpdateSelectionVisuals()
        {
            if (!HasValidSelection())
            {
                SelectionBorder.Visibility = Visibility.Collapsed;
                SizeLabel.Visibility = Visibility.Collapsed;
                foreach (var h in _handles.Values) h.Visibility = Visibility.Collapsed;
                DimPath.Data = new RectangleGeometry(new Rect(0, 0, Width, Height));
                return;
            }

            SelectionBorder.Visibility = Visibility.Visible;
            Canvas.SetLeft(SelectionBorder, _selectionDip.X);
            Canvas.SetTop(SelectionBorder, _selectionDip.Y);
            SelectionBorder.Width = _selectionDip.Width;
            SelectionBorder.Height = _selectionDip.Height;

            SizeLabel.Visibility = Visibility.Visible;
            // Size is shown in DIPs truncated to integers, not in captured pixels.
            SizeLabel.Text = $"{(int)_selectionDip.Width} × {(int)_selectionDip.Height}";
            // The label sits 22 DIP above the selection and is pinned to the top when the
            // selection touches it.
            SizeLabel.Margin = new Thickness(_selectionDip.X, Math.Max(0, _selectionDip.Y - 22), 0, 0);

            var fullRect = new Rect(0, 0, Width, Height);
            // An even-odd fill of the full rectangle plus the selection leaves a hole over the
            // selection, so only the outside is dimmed.
            var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
            group.Children.Add(new RectangleGeometry(fullRect));
            group.Children.Add(new RectangleGeometry(_selectionDip));
            DimPath.Data = group;

            // Handles appear only in Editing; while selecting they stay collapsed.
            if (_phase == CapturePhase.Editing)
            {
                PlaceHandle(ResizeHandle.Nw, _selectionDip.Left, _selectionDip.Top);
                PlaceHandle(ResizeHandle.N, _selectionDip.Left + _selectionDip.Width / 2, _selectionDip.Top);
                PlaceHandle(ResizeHandle.Ne, _selectionDip.Right, _selectionDip.Top);
                PlaceHandle(ResizeHandle.E, _selectionDip.Right, _selectionDip.Top + _selectionDip.Height / 2);
                PlaceHandle(ResizeHandle.Se, _selectionDip.Right, _selectionDip.Bottom);
                PlaceHandle(ResizeHandle.S, _selectionDip.Left + _selectionDip.Width / 2, _selectionDip.Bottom);
                PlaceHandle(ResizeHandle.Sw, _selectionDip.Left, _selectionDip.Bottom);
                PlaceHandle(ResizeHandle.W, _selectionDip.Left, _selectionDip.Top + _selectionDip.Height / 2);
            }
        }

        /// <summary>
        /// Centres the handle's square on the given point.
        /// </summary>
        private void PlaceHandle(ResizeHandle handle, double cx, double cy)
        {
            if (!_handles.TryGetValue(handle, out var rect)) return;
            rect.Visibility = Visibility.Visible;
            Canvas.SetLeft(rect, cx - rect.Width / 2);
            Canvas.SetTop(rect, cy - rect.Height / 2);
        }

        /// <summary>
        /// Both sides must be at least 3 DIP. This one check gates the visuals, confirmation and
        /// rendering.
        /// </summary>
        private bool HasValidSelection() => _selectionDip.Width >= 3 && _selectionDip.Height >= 3;

        /// <summary>
        /// Hit-tests against the toolbar's laid-out rectangle. Returns false when the toolbar is
        /// hidden, unmeasured or unpositioned.
        /// </summary>
        private bool IsUnderToolbar(Point p)
        {
            if (Toolbar.Visibility != Visibility.Visible || Toolbar.ActualWidth <= 0) return false;
            double left = Canvas.GetLeft(Toolbar);
            double top = Canvas.GetTop(Toolbar);
            if (double.IsNaN(left) || double.IsNaN(top)) return false;
            var bounds = new Rect(left, top, Toolbar.ActualWidth, Toolbar.ActualHeight);
            return bounds.Contains(p);
        }

        /// <summary>
        /// Builds a positive-size rectangle from two corners given in any order.
        /// </summary>
        private static Rect NormalizeRect(Point a, Point b) =>
            new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

        /// <summary>
        /// Maps the button Tag to a tool. An unknown tag selects None, which hides the style row
        /// and lets the selection be moved.
        /// </summary>
        private void Tool_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton btn || btn.Tag is not string tag) return;
            var tool = tag switch
            {
                "Rect" => EditTool.Rect,
                "Ellipse" => EditTool.Ellipse,
                "Arrow" => EditTool.Arrow,
                "Pen" => EditTool.Pen,
                "Mosaic" => EditTool.Mosaic,
                "Text" => EditTool.Text,
                _ => EditTool.None
            };
            SelectTool(btn, tool);
        }

        /// <summary>
        /// Checks only the chosen tool button and shows the style row for any real tool. It also
        /// flips hit testing: with a tool, the annotation layer receives presses; with None, the
        /// selection border does, which enables move drags.
        /// </summary>
        private void SelectTool(ToggleButton? selected, EditTool tool)
        {
            _tool = tool;
            foreach (var btn in new[] { ToolRect, ToolEllipse, ToolArrow, ToolPen, ToolMosaic, ToolText })
                btn.IsChecked = btn == selected;

            bool showStyle = tool is EditTool.Rect or EditTool.Ellipse or EditTool.Arrow
                or EditTool.Pen or EditTool.Mosaic or EditTool.Text;
            StyleBar.Visibility = showStyle ? Visibility.Visible : Visibility.Collapsed;
            AnnotateHost.IsHitTestVisible = showStyle;
            SelectionBorder.IsHitTestVisible = !showStyle;
            PlaceToolbar();
        }

        /// <summary>
        /// Parses the Tag as a colour. Among StyleBar children, only buttons whose Tag begins with
        /// '#' are treated as colour buttons, so the stroke buttons keep their state.
        /// </summary>
        private void Color_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton btn || btn.Tag is not string colorHex) return;
            _strokeColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex);
            foreach (var child in StyleBar.Children)
            {
                if (child is ToggleButton tb && tb.Tag is string t && t.StartsWith("#", StringComparison.Ordinal))
                    tb.IsChecked = tb == sender;
            }
        }

        /// <summary>
        /// The Tag holds the width as text, parsed with the current culture; a tag that fails to
        /// parse leaves the width unchanged.
        /// </summary>
        private void Stroke_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton btn || btn.Tag is not string v) return;
            if (!double.TryParse(v, out double w)) return;
            _strokeThickness = w;
            StrokeThin.IsChecked = sender == StrokeThin;
            StrokeMid.IsChecked = sender == StrokeMid;
            StrokeThick.IsChecked = sender == StrokeThick;
        }

        /// <summary>
        /// Starts an annotation in canvas coordinates. Text places an edit box at once; pen and
        /// mosaic start a polyline; rectangle, ellipse and arrow start a zero-size preview shape
        /// that Annotate_MouseMove resizes.
        /// </summary>
        private void Annotate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_phase != CapturePhase.Editing || _tool == EditTool.None) return;

            // A double-click inside the selection finishes the capture rather than drawing.
            if (e.ClickCount >= 2 && TryFinishByDoubleClick(e.GetPosition(RootGrid)))
            {
                e.Handled = true;
                return;
            }

            var pos = e.GetPosition(AnnotateCanvas);
            _dragStart = pos;
            _isDragging = true;
            AnnotateCanvas.CaptureMouse();

            // Text needs no drag, so the drag state set above is undone straight away.
            if (_tool == EditTool.Text)
            {
                BeginTextAnnotation(pos);
                _isDragging = false;
                AnnotateCanvas.ReleaseMouseCapture();
                e.Handled = true;
                return;
            }

            if (_tool is EditTool.Pen or EditTool.Mosaic)
            {
                // Mosaic uses a thick transparent stroke only to track points, at least 10 DIP or
                // four times the stroke width (thickness 2 gives 10). The visible effect comes
                // from the pixelated tiles painted at each point.
                _penStroke = new Polyline
                {
                    Stroke = CreateStrokeBrush(),
                    StrokeThickness = _tool == EditTool.Mosaic ? Math.Max(10, _strokeThickness * 4) : _strokeThickness,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Tag = _tool == EditTool.Mosaic ? "mosaic" : "pen"
                };
                if (_tool == EditTool.Mosaic)
                    _penStroke.Stroke = System.Windows.Media.Brushes.Transparent;
                _penStroke.Points.Add(pos);
                AnnotateCanvas.Children.Add(_penStroke);
                if (_tool == EditTool.Mosaic)
                    PaintMosaicAt(pos, _penStroke.StrokeThickness);
                e.Handled = true;
                return;
            }

            _previewShape = CreatePreviewShape(_tool);
            if (_previewShape != null)
            {
                // The arrow path is pinned at the canvas origin with Stretch.None, so its geometry
                // is drawn in canvas coordinates as-is. Other shapes are positioned and sized
                // instead.
                if (_tool == EditTool.Arrow && _previewShape is Path arrowPath)
                {
                    Canvas.SetLeft(_previewShape, 0);
                    Canvas.SetTop(_previewShape, 0);
                    arrowPath.Stretch = Stretch.None;
                    arrowPath.Data = BuildArrowGeometry(_dragStart, _dragStart);
                }
                else
                {
                    Canvas.SetLeft(_previewShape, pos.X);
                    Canvas.SetTop(_previewShape, pos.Y);
                    _previewShape.Width = 0;
                    _previewShape.Height = 0;
                }
                AnnotateCanvas.Children.Add(_previewShape);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Extends the active stroke or preview; ignored once the button is no longer pressed.
        /// </summary>
        private void Annotate_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging || _phase != CapturePhase.Editing || e.LeftButton != MouseButtonState.Pressed) return;
            var pos = e.GetPosition(AnnotateCanvas);

            if ((_tool is EditTool.Pen or EditTool.Mosaic) && _penStroke != null)
            {
                _penStroke.Points.Add(pos);
                // Every move adds one mosaic tile at the point, so the tile count grows with move
                // events, not with distance.
                if (_tool == EditTool.Mosaic)
                    PaintMosaicAt(pos, _penStroke.StrokeThickness);
                return;
            }

            if (_previewShape == null) return;

            if (_tool == EditTool.Arrow && _previewShape is Path arrow)
            {
                arrow.Data = BuildArrowGeometry(_dragStart, pos);
                return;
            }

            // Rectangle and ellipse previews follow the normalized rectangle, so dragging up or
            // left also works.
            var r = NormalizeRect(_dragStart, pos);
            Canvas.SetLeft(_previewShape, r.X);
            Canvas.SetTop(_previewShape, r.Y);
            _previewShape.Width = Math.Max(0, r.Width);
            _previewShape.Height = Math.Max(0, r.Height);
        }

        /// <summary>
        /// Commits or discards what was drawn. The mosaic polyline is always removed because only
        /// its tiles matter. Pen strokes are committed even when they hold a single point.
        /// </summary>
        private void Annotate_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;
            _isDragging = false;
            AnnotateCanvas.ReleaseMouseCapture();

            if (_tool is EditTool.Pen or EditTool.Mosaic && _penStroke != null)
            {
                if (_tool == EditTool.Mosaic)
                    AnnotateCanvas.Children.Remove(_penStroke);
                else
                    CommitAnnotation(_penStroke);
                _penStroke = null;
                return;
            }

            if (_previewShape != null)
            {
                // Rectangles and ellipses are discarded only when both sides are under 2 DIP.
                // Arrows are discarded when their bounds are empty, both sides are under 2, or
                // width plus height is under 4.
                bool tooSmall = false;
                if (_tool is EditTool.Rect or EditTool.Ellipse)
                    tooSmall = _previewShape.Width < 2 && _previewShape.Height < 2;
                else if (_tool == EditTool.Arrow && _previewShape is Path ap && ap.Data != null)
                {
                    var bounds = ap.Data.Bounds;
                    tooSmall = bounds.IsEmpty || (bounds.Width < 2 && bounds.Height < 2) ||
                               Math.Abs(bounds.Width) + Math.Abs(bounds.Height) < 4;
                }

                if (tooSmall)
                    AnnotateCanvas.Children.Remove(_previewShape);
                else
                    CommitAnnotation(_previewShape);
                _previewShape = null;
            }
        }

        /// <summary>
        /// Pixelates a brush-sized square centred on the point. It maps the square from canvas DIPs
        /// to capture pixels, shrinks that crop by the block size and scales it back up, then adds
        /// the result as a tile and pushes it on the undo stack.
        /// </summary>
        private void PaintMosaicAt(Point pos, double brushSize)
        {
            // Block edge in pixels, at least 6. Example at 1:1 scale: brush 16 gives block 8, so a
            // 16-pixel crop shrinks to 2×2 and expands back, leaving four flat blocks.
            int blockBase = Math.Max(6, (int)(brushSize / 2));
            double tileX = pos.X - brushSize / 2;
            double tileY = pos.Y - brushSize / 2;
            // Canvas coordinates are relative to the selection, so the selection offset is added
            // back before converting to pixels.
            double screenDipX = _selectionDip.X + tileX;
            double screenDipY = _selectionDip.Y + tileY;
            int px = (int)Math.Round(screenDipX / _pixelToDipX);
            int py = (int)Math.Round(screenDipY / _pixelToDipY);
            int pw = Math.Max(1, (int)Math.Round(brushSize / _pixelToDipX));
            int ph = Math.Max(1, (int)Math.Round(brushSize / _pixelToDipY));
            // Clips the crop to the capture so the bitmap region stays in range.
            px = Math.Clamp(px, 0, _screenBitmap.PixelWidth - 1);
            py = Math.Clamp(py, 0, _screenBitmap.PixelHeight - 1);
            pw = Math.Min(pw, _screenBitmap.PixelWidth - px);
            ph = Math.Min(ph, _screenBitmap.PixelHeight - py);
            if (pw <= 0 || ph <= 0) return;

            try
            {
                var crop = new CroppedBitmap(_screenBitmap, new Int32Rect(px, py, pw, ph));
                int miniW = Math.Max(1, pw / blockBase);
                int miniH = Math.Max(1, ph / blockBase);
                // The inner transform shrinks the crop and drops detail; the outer transform
                // restores the original size, so each remaining sample covers a block.
                var mini = new TransformedBitmap(
                    new TransformedBitmap(crop, new ScaleTransform((double)miniW / pw, (double)miniH / ph)),
                    new ScaleTransform((double)pw / miniW, (double)ph / miniH));

                // The tile is stretched to the brush size in DIPs and ignores hit testing, so
                // further drawing passes through it.
                var tile = new System.Windows.Controls.Image
                {
                    Source = mini,
                    Width = brushSize,
                    Height = brushSize,
                    Stretch = Stretch.Fill,
                    IsHitTestVisible = false,
                    Tag = "mosaic-tile"
                };
                Canvas.SetLeft(tile, tileX);
                Canvas.SetTop(tile, tileY);
                AnnotateCanvas.Children.Add(tile);
                _undoStack.Push(tile);
                _annotations.Add(tile);
            }
            catch { }
        }

        /// <summary>
        /// Places a text box at the point; it becomes read-only once committed. Font size follows
        /// the stroke width: up to 2 gives 14, up to 4 gives 18, and anything larger gives 24.
        /// </summary>
        private void BeginTextAnnotation(Point pos)
        {
            double textSize = _strokeThickness <= 2 ? 14 : _strokeThickness <= 4 ? 18 : 24;
            var box = new System.Windows.Controls.TextBox
            {
                MinWidth = 80,
                FontSize = textSize,
                Foreground = new SolidColorBrush(_strokeColor),
                Background = DrawBrushes.Transparent,
                BorderBrush = new SolidColorBrush(_strokeColor),
                BorderThickness = new Thickness(1),
                CaretBrush = new SolidColorBrush(_strokeColor),
                AcceptsReturn = false
            };
            Canvas.SetLeft(box, pos.X);
            Canvas.SetTop(box, pos.Y);
            AnnotateCanvas.Children.Add(box);
            box.Focus();

            // Losing focus finalizes the box. Blank text removes it without an undo entry;
            // otherwise the border is hidden, editing is disabled and the box is committed.
            box.LostKeyboardFocus += (_, _) =>
            {
                if (string.IsNullOrWhiteSpace(box.Text))
                {
                    AnnotateCanvas.Children.Remove(box);
                    return;
                }
                box.BorderThickness = new Thickness(0);
                box.IsReadOnly = true;
                box.Background = DrawBrushes.Transparent;
                CommitAnnotation(box);
            };

            // Enter clears keyboard focus, which triggers the commit handler above.
            box.KeyDown += (_, ke) =>
            {
                if (ke.Key == Key.Enter)
                {
                    Keyboard.ClearFocus();
                    ke.Handled = true;
                }
            };
        }

        /// <summary>
        /// Records an element so undo can remove it; callers have already added it to the canvas.
        /// </summary>
        private void CommitAnnotation(UIElement element)
        {
            _annotations.Add(element);
            _undoStack.Push(element);
        }

        private Brush CreateStrokeBrush() => new SolidColorBrush(_strokeColor);

        /// <summary>
        /// Creates the preview for shape tools. Other tools get null, which callers check for.
        /// </summary>
        private Shape? CreatePreviewShape(EditTool tool)
        {
            var brush = CreateStrokeBrush();
            return tool switch
            {
                EditTool.Rect => new Rectangle { Stroke = brush, StrokeThickness = _strokeThickness, Fill = DrawBrushes.Transparent },
                EditTool.Ellipse => new Ellipse { Stroke = brush, StrokeThickness = _strokeThickness, Fill = DrawBrushes.Transparent },
                EditTool.Arrow => new Path
                {
                    Stroke = brush,
                    StrokeThickness = _strokeThickness,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Fill = brush,
                    Stretch = Stretch.None,
                    Data = System.Windows.Media.Geometry.Empty
                },
                _ => null
            };
        }

        /// <summary>
        /// Builds a shaft from start to end plus a filled triangular head, 14 DIP long and 6.3 DIP
        /// to each side. Example: (0,0) to (100,0) gives head points (86,-6.3) and (86,6.3). Points
        /// under 1 DIP apart give empty geometry.
        /// </summary>
        private static System.Windows.Media.Geometry BuildArrowGeometry(Point from, Point to)
        {
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            if (Math.Sqrt(dx * dx + dy * dy) < 1)
                return System.Windows.Media.Geometry.Empty;
            double ux = dx / Math.Sqrt(dx * dx + dy * dy);
            double uy = dy / Math.Sqrt(dx * dx + dy * dy);
            var head1 = new Point(to.X - 14 * ux + 14 * 0.45 * uy, to.Y - 14 * uy - 14 * 0.45 * ux);
            var head2 = new Point(to.X - 14 * ux - 14 * 0.45 * uy, to.Y - 14 * uy + 14 * 0.45 * ux);

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(from, isFilled: false, isClosed: false);
                ctx.LineTo(to, true, true);
                // The second figure is the closed, filled head, so Fill paints the triangle while
                // the shaft stays an open line.
                ctx.BeginFigure(to, isFilled: true, isClosed: true);
                ctx.LineTo(head1, true, true);
                ctx.LineTo(head2, true, true);
            }
            // Freezing makes the geometry immutable.
            geo.Freeze();
            return geo;
        }

        /// <summary>
        /// Removes the last committed element. If it is a mosaic tile, up to 8 more tiles directly
        /// beneath it on the stack are removed too, so one undo removes at most 9 tiles of a mosaic
        /// stroke.
        /// </summary>
        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (_undoStack.Count == 0) return;
            var el = _undoStack.Pop();
            AnnotateCanvas.Children.Remove(el);
            _annotations.Remove(el);
            if (el is System.Windows.Controls.Image tileImg &&
                tileImg.Tag is string t && t == "mosaic-tile")
            {
                int removed = 0;
                while (_undoStack.Count > 0 && removed < 8 &&
                       _undoStack.Peek() is System.Windows.Controls.Image next &&
                       next.Tag is string nt && nt == "mosaic-tile")
                {
                    var extra = _undoStack.Pop();
                    AnnotateCanvas.Children.Remove(extra);
                    _annotations.Remove(extra);
                    removed++;
                }
            }
        }

        /// <summary>
        /// Renders the result and saves it through a file dialog. Choosing the second filter writes
        /// JPEG at quality 92; otherwise it writes PNG. Errors show a localized message and the
        /// overlay stays open.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = RenderResult();
                if (result == null) return;
                // The suggested name carries a timestamp and a .png extension. AddExtension
                // appends the filter's extension when the typed name has none.
                var dialog = new SaveFileDialog
                {
                    Filter = "PNG 图片|*.png|JPEG 图片|*.jpg",
                    FileName = $"PigeonChat_{DateTime.Now:yyyyMMdd_HHmmss}.png",
                    AddExtension = true
                };
                if (dialog.ShowDialog(this) != true) return;

                System.Windows.Media.Imaging.BitmapEncoder encoder = dialog.FilterIndex == 2
                    ? new JpegBitmapEncoder { QualityLevel = 92 }
                    : new PngBitmapEncoder();

                encoder.Frames.Add(BitmapFrame.Create(result));
                using var fs = File.Create(dialog.FileName);
                encoder.Save(fs);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, L10n.F("Shot_SaveFailedFormat", ex.Message), L10n.S("Shot_Title"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e) => FinishAndAccept();

        /// <summary>
        /// Finishes only in Editing with a valid selection, off the toolbar and within the
        /// selection grown by 6 DIP on every side. Returns whether it finished, so callers can mark
        /// the click handled.
        /// </summary>
        private bool TryFinishByDoubleClick(Point rootPos)
        {
            if (_phase != CapturePhase.Editing || !HasValidSelection()) return false;
            if (IsUnderToolbar(rootPos)) return false;
            var inner = _selectionDip;
            inner.Inflate(6, 6);
            if (!inner.Contains(rootPos)) return false;
            FinishAndAccept();
            return true;
        }

        /// <summary>
        /// Renders the result, copies it to the clipboard (ignoring clipboard errors) and writes a
        /// temp PNG whose path becomes ResultFilePath. It then closes with a true dialog result. A
        /// null render closes as cancelled; other failures show a warning and keep the overlay
        /// open.
        /// </summary>
        private void FinishAndAccept()
        {
            try
            {
                var result = RenderResult();
                if (result == null)
                {
                    DialogResult = false;
                    Close();
                    return;
                }

                try { System.Windows.Clipboard.SetImage(result); } catch { }

                ResultFilePath = ScreenshotService.SavePngToTemp(result);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, L10n.F("Shot_CompleteFailedFormat", ex.Message), L10n.S("Shot_Title"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Converts the selection to capture pixels and crops. If the canvas has children, it
        /// renders them at DIP size and stretches them over the crop so annotations land in pixel
        /// space. Example: 200 DIP at ratio 0.6667 gives a 300-pixel crop, and the 200-pixel
        /// annotation layer is drawn across those 300 pixels.
        /// </summary>
        private BitmapSource? RenderResult()
        {
            if (!HasValidSelection()) return null;

            int left = (int)Math.Round(_selectionDip.X / _pixelToDipX);
            int top = (int)Math.Round(_selectionDip.Y / _pixelToDipY);
            int width = Math.Max(1, (int)Math.Round(_selectionDip.Width / _pixelToDipX));
            int height = Math.Max(1, (int)Math.Round(_selectionDip.Height / _pixelToDipY));

            // Clipping keeps the crop inside the capture, shrinking the width and height to fit.
            left = Math.Clamp(left, 0, _screenBitmap.PixelWidth - 1);
            top = Math.Clamp(top, 0, _screenBitmap.PixelHeight - 1);
            width = Math.Min(width, _screenBitmap.PixelWidth - left);
            height = Math.Min(height, _screenBitmap.PixelHeight - top);
            if (width <= 0 || height <= 0) return null;

            var baseCrop = new CroppedBitmap(_screenBitmap, new Int32Rect(left, top, width, height));
            // With no canvas children, the plain crop is returned without flattening.
            if (AnnotateCanvas.Children.Count == 0)
                return baseCrop;

            int renderW = Math.Max(1, (int)Math.Ceiling(_selectionDip.Width));
            int renderH = Math.Max(1, (int)Math.Ceiling(_selectionDip.Height));
            // Rendering at 96 DPI makes one bitmap pixel equal one DIP, matching the canvas
            // layout.
            var annotationBitmap = new RenderTargetBitmap(renderW, renderH, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            // An explicit measure and arrange give the canvas its selection size before rendering.
            AnnotateCanvas.Measure(new Size(_selectionDip.Width, _selectionDip.Height));
            AnnotateCanvas.Arrange(new Rect(0, 0, _selectionDip.Width, _selectionDip.Height));
            annotationBitmap.Render(AnnotateCanvas);

            var drawing = new DrawingVisual();
            using (var dc = drawing.RenderOpen())
            {
                dc.DrawImage(baseCrop, new Rect(0, 0, width, height));
                dc.DrawImage(annotationBitmap, new Rect(0, 0, width, height));
            }

            var final = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            final.Render(drawing);
            // Freezing makes the bitmap immutable before it is handed to the clipboard, the
            // temp-file writer or the encoder.
            final.Freeze();
            return final;
        }
    }
}
