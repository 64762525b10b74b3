/*
 * Shows a page bitmap with a stamp rectangle over it. The user can move the stamp, resize it with
 * its aspect ratio locked, rotate it, zoom and pan the page, and, when a before image is supplied,
 * wipe between it and the page. The stamp rectangle is kept in page-pixel coordinates (_rx, _ry,
 * _rw, _rh). Layout derives _scale and the page's screen origin (_offX, _offY) from the overlay
 * size, zoom and pan, and every drag handler converts screen deltas back through those values.
 * SetPage must supply a page before anything is laid out. RectChanged fires when a move or resize
 * ends, and RotationChanged fires on each rotation step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SeltaLor.App.Controls
{
    public partial class StampEditor : UserControl
    {
        /// <summary>
        /// Mirrors _userZoom for binding and defaults to 1. The setter is private, so only the zoom
        /// paths in this control change it.
        /// </summary>
        public static readonly DependencyProperty ZoomLevelProperty =
            DependencyProperty.Register(nameof(ZoomLevel), typeof(double), typeof(StampEditor),
                new PropertyMetadata(1.0));

        public double ZoomLevel
        {
            get => (double)GetValue(ZoomLevelProperty);
            private set => SetValue(ZoomLevelProperty, value);
        }

        /// <summary>
        /// Kept at 1 or more by SetPage, so the divisions in Layout never divide by zero.
        /// </summary>
        private int _pageW = 1, _pageH = 1;
        /// <summary>
        /// Stamp rectangle in page pixels, held as doubles so drags keep fractional positions;
        /// CurrentRect rounds them for callers.
        /// </summary>
        private double _rx, _ry, _rw, _rh;
        /// <summary>
        /// Width-to-height ratio that locks resizing and fits the rotated stamp inside its box.
        /// </summary>
        private double _aspect = 1;
        private bool _editable;
        private bool _hasPage;
        /// <summary>
        /// Screen-pixel shift of the page from its centred position; Layout clamps it to plus or
        /// minus the overflow margin.
        /// </summary>
        private double _panX, _panY;
        /// <summary>
        /// _scale = _fitScale * _userZoom, where _fitScale makes the whole page fit the overlay.
        /// </summary>
        private double _scale = 1, _fitScale = 1, _userZoom = 1;
        /// <summary>
        /// Screen position of the page's top-left corner, set only by Layout and used to map page
        /// coordinates to screen and back.
        /// </summary>
        private double _offX, _offY;
        private double _stampAngle;
        private double _stampOpacity = 1;
        private bool _showBefore;
        /// <summary>
        /// Fraction of the page width, from the left, that shows the before image; 0 shows none.
        /// </summary>
        private double _wipeFraction;
        private bool _dragging, _panning;
        private Point _dragStart;
        /// <summary>
        /// Rect position when the move began. Moves are computed from this start, not step by step,
        /// so clamping at a page edge leaves no drift.
        /// </summary>
        private double _dragRectX, _dragRectY;
        private Point _panStart;
        /// <summary>
        /// Pan values when a pointer pan began; WheelPan shifts them too, so a wheel step during a
        /// drag-pan is not undone by the next mouse move.
        /// </summary>
        private double _panStartX, _panStartY;
        private MouseButton _panButton;
        private bool _rotating;

        /// <summary>
        /// Distance in screen pixels from the box edge to the rotate handle.
        /// </summary>
        private const double StemLen = 26;
        /// <summary>
        /// Smallest side, in page pixels, that the stamp rectangle may have.
        /// </summary>
        private const double MinSidePx = 8;
        private const double MinZoom = 0.25;
        private const double MaxZoom = 8;
        /// <summary>
        /// Extra screen pixels the page may be panned past its edges, even when it fits.
        /// </summary>
        private const double PanMargin = 60;
        private const double WheelPanStep = 60;

        public event EventHandler? RectChanged;
        public event EventHandler<double>? RotationChanged;

        public StampEditor()
        {
            InitializeComponent();
            // Layout depends on the overlay's actual size, which is zero until the control is
            // loaded and changes on resize.
            SizeChanged += (_, _) => Layout();
            Loaded += (_, _) => Layout();

            // A capture lost mid-drag ends the move and still reports the new rect.
            Box.LostMouseCapture += (_, _) =>
            {
                if (!_dragging) return;
                _dragging = false;
                RectChanged?.Invoke(this, EventArgs.Empty);
            };

            Root.MouseWheel += OnMouseWheel;
            Root.MouseDown += OnRootMouseDown;
            Root.MouseMove += OnRootMouseMove;
            Root.MouseUp += OnRootMouseUp;
            // Losing capture ends a pan silently; panning never changes the rect, so no event is
            // needed.
            Root.LostMouseCapture += (_, _) => _panning = false;
        }

        /// <summary>
        /// Each component is rounded on its own with Math.Round's default midpoint-to-even rule, so
        /// 10.5 becomes 10 and 11.5 becomes 12.
        /// </summary>
        public Int32Rect CurrentRect =>
            new((int)Math.Round(_rx), (int)Math.Round(_ry), (int)Math.Round(_rw), (int)Math.Round(_rh));

        /// <summary>
        /// Replaces the whole editor state for a new page. It resets the wipe and, if asked, the
        /// view. It clamps the incoming rect into the page, cancels any move, pan or rotation
        /// without raising RectChanged, then sets visibilities and lays out.
        /// </summary>
        public void SetPage(BitmapSource? page, BitmapSource? stamp, int pageWidth, int pageHeight,
            Int32Rect rect, Brush? accent, bool editable, double rotation, double opacity,
            bool resetView, BitmapSource? before, bool showBefore)
        {
            _hasPage = page is not null;
            PageImage.Source = page;
            StampImage.Source = stamp;
            BeforeImage.Source = before;
            // && binds tighter than ||, so the wipe resets when the before view is newly switched
            // on or when the view is reset.
            if (showBefore && !_showBefore || resetView)
                _wipeFraction = 0.0;
            _showBefore = showBefore;
            _pageW = Math.Max(1, pageWidth);
            _pageH = Math.Max(1, pageHeight);
            _editable = editable;
            _stampAngle = rotation;
            _stampOpacity = opacity;

            if (resetView)
            {
                _userZoom = 1.0;
                _panX = _panY = 0.0;
                ZoomLevel = 1.0;
            }

            // Aspect comes from the stamp bitmap if it has height, otherwise from the rect,
            // otherwise 1; a 200x100 stamp gives 2.
            _aspect = stamp is { PixelHeight: > 0 }
                ? (double)stamp.PixelWidth / stamp.PixelHeight
                : rect.Height > 0 ? (double)rect.Width / rect.Height : 1;

            // Sides are floored at MinSidePx before the position is clamped. A rect that fits is
            // pulled inside the page; one wider than the page is pinned to x = 0.
            _rw = Math.Max(MinSidePx, rect.Width);
            _rh = Math.Max(MinSidePx, rect.Height);
            _rx = Clamp(rect.X, 0, Math.Max(0, _pageW - _rw));
            _ry = Clamp(rect.Y, 0, Math.Max(0, _pageH - _rh));

            // _dragging is cleared before the capture is released, so Box's LostMouseCapture
            // handler sees no drag and raises no RectChanged.
            if (_dragging)
            {
                _dragging = false;
                Box.ReleaseMouseCapture();
            }
            if (_panning)
            {
                _panning = false;
                Root.ReleaseMouseCapture();
            }
            _rotating = false;

            Box.BorderBrush = accent ?? Brushes.LimeGreen;
            // _rw and _rh are at least MinSidePx here, so this depends on whether a page is set.
            var showBox = _hasPage && _rw > 0 && _rh > 0;
            Box.Visibility = showBox ? Visibility.Visible : Visibility.Collapsed;
            Box.Cursor = _editable ? Cursors.SizeAll : null;

            var handleVis = showBox && _editable ? Visibility.Visible : Visibility.Collapsed;
            ThumbTL.Visibility = ThumbTR.Visibility = ThumbBL.Visibility = ThumbBR.Visibility = handleVis;
            RotateStem.Visibility = RotateHandle.Visibility = handleVis;

            var beforeVis = _hasPage && _showBefore && before is not null
                ? Visibility.Visible : Visibility.Collapsed;
            BeforeImage.Visibility = beforeVis;
            WipeLine.Visibility = beforeVis;
            WipeHandle.Visibility = beforeVis;

            Layout();
        }

        /// <summary>
        /// Updates only the stamp's rotation and opacity, without recomputing the page layout.
        /// </summary>
        public void SetStampAppearance(double rotation, double opacity)
        {
            _stampAngle = rotation;
            _stampOpacity = opacity;
            ApplyStampTransform();
            LayoutRotateHandle();
        }

        /// <summary>
        /// Removes the border and the handles before a screenshot. SetPage sets handle visibility
        /// again, but border thickness is not set anywhere else here.
        /// </summary>
        public void HideAffordancesForShot()
        {
            Box.BorderThickness = new Thickness(0);
            ThumbTL.Visibility = ThumbTR.Visibility = ThumbBL.Visibility = ThumbBR.Visibility = Visibility.Collapsed;
            RotateStem.Visibility = RotateHandle.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Cancels interactions first so capture is released. Once _hasPage is false, Layout
        /// returns early until SetPage supplies a page.
        /// </summary>
        public void Clear()
        {
            if (_dragging)
            {
                _dragging = false;
                Box.ReleaseMouseCapture();
            }
            if (_panning)
            {
                _panning = false;
                Root.ReleaseMouseCapture();
            }
            _rotating = false;
            _hasPage = false;
            PageImage.Source = null;
            StampImage.Source = null;
            BeforeImage.Source = null;
            BeforeImage.Clip = null;
            Box.Visibility = Visibility.Collapsed;
            ThumbTL.Visibility = ThumbTR.Visibility = ThumbBL.Visibility = ThumbBR.Visibility = Visibility.Collapsed;
            RotateStem.Visibility = RotateHandle.Visibility = Visibility.Collapsed;
            BeforeImage.Visibility = WipeLine.Visibility = WipeHandle.Visibility = Visibility.Collapsed;
            HScroll.Visibility = VScroll.Visibility = Visibility.Collapsed;
            Overlay.Cursor = null;
        }

        /// <summary>
        /// Converts the horizontal screen delta into a fraction of the displayed page width. For a
        /// 1000 px page at scale 0.5, a 50 px drag adds 0.1.
        /// </summary>
        private void WipeHandle_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!_showBefore || _scale <= 0) return;
            var pageW = _pageW * _scale;
            if (pageW <= 0) return;
            _wipeFraction = Clamp(_wipeFraction + e.HorizontalChange / pageW, 0.0, 1.0);
            Layout();
        }

        public void RefreshLayout() => Layout();

        /// <summary>
        /// ZoomOut uses the exact inverse factor, so In then Out returns to the same zoom unless
        /// the limits clamped it.
        /// </summary>
        public void ZoomIn() => ApplyZoomAround(CenterPoint(), 1.25);
        public void ZoomOut() => ApplyZoomAround(CenterPoint(), 1.0 / 1.25);

        /// <summary>
        /// Returns to fit-to-overlay with no pan; Layout recomputes _scale from the reset zoom.
        /// </summary>
        public void ZoomFit()
        {
            _userZoom = 1;
            _panX = _panY = 0;
            ZoomLevel = 1;
            Layout();
        }

        public void ZoomForShot(double factor) => ApplyZoomAround(CenterPoint(), factor);

        private Point CenterPoint() => new(Overlay.ActualWidth / 2.0, Overlay.ActualHeight / 2.0);

        /// <summary>
        /// The 0.5 px tolerance keeps rounding from reporting overflow, and showing scrollbars, at
        /// fit zoom.
        /// </summary>
        private bool HOverflow() => _hasPage && _pageW * _scale > Overlay.ActualWidth + 0.5;
        private bool VOverflow() => _hasPage && _pageH * _scale > Overlay.ActualHeight + 0.5;

        /// <summary>
        /// Ctrl+wheel zooms at the cursor and Shift+wheel pans sideways. A plain wheel pans
        /// vertically if the page overflows vertically, otherwise horizontally if it overflows
        /// horizontally, and zooms only when it fits both ways. Delta/120 is notches, each moving
        /// 60 px; wheel-up gives positive pan, moving the page down or right.
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!_hasPage) return;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

            if (ctrl)
            {
                ApplyZoomAround(e.GetPosition(Overlay), e.Delta > 0 ? 1.15 : 1.0 / 1.15);
            }
            else if (shift)
            {
                if (HOverflow()) WheelPan(e.Delta / 120.0 * WheelPanStep, 0);
            }
            else if (VOverflow())
            {
                WheelPan(0, e.Delta / 120.0 * WheelPanStep);
            }
            else if (HOverflow())
            {
                WheelPan(e.Delta / 120.0 * WheelPanStep, 0);
            }
            else
            {
                ApplyZoomAround(e.GetPosition(Overlay), e.Delta > 0 ? 1.15 : 1.0 / 1.15);
            }

            e.Handled = true;
        }

        /// <summary>
        /// The pan is clamped later by Layout, so large wheel totals cannot push the page beyond
        /// the margin.
        /// </summary>
        private void WheelPan(double dx, double dy)
        {
            _panX += dx;
            _panY += dy;
            if (_panning)
            {
                _panStartX += dx;
                _panStartY += dy;
            }
            Layout();
        }

        /// <summary>
        /// Zooms so that the page point under 'at' stays under 'at'. The page pixel under the point
        /// is found, then the pan is solved so that the new origin plus pixel times new scale
        /// equals at. Example: at.X = 400, _offX = 100, _scale = 0.5 gives ix = 600. Layout's pan
        /// clamp can still shift the point near edges.
        /// </summary>
        private void ApplyZoomAround(Point at, double factor)
        {
            if (!_hasPage || _scale <= 0) return;
            var newZ = Clamp(_userZoom * factor, MinZoom, MaxZoom);
            // At a zoom limit the clamp leaves the zoom unchanged, so nothing moves.
            if (Math.Abs(newZ - _userZoom) < 1e-9) return;

            double ix = (at.X - _offX) / _scale;
            double iy = (at.Y - _offY) / _scale;
            _userZoom = newZ;
            var newScale = _fitScale * _userZoom;
            double pw = Overlay.ActualWidth, ph = Overlay.ActualHeight;
            _panX = at.X - ix * newScale - (pw - _pageW * newScale) / 2.0;
            _panY = at.Y - iy * newScale - (ph - _pageH * newScale) / 2.0;

            ZoomLevel = _userZoom;
            Layout();
        }

        /// <summary>
        /// The middle button always starts a pan; the left button pans only when the page overflows
        /// the overlay.
        /// </summary>
        private void OnRootMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!_hasPage) return;
            bool middle = e.ChangedButton == MouseButton.Middle;
            bool leftPan = e.ChangedButton == MouseButton.Left && (HOverflow() || VOverflow());
            if (!middle && !leftPan) return;

            _panning = true;
            _panButton = e.ChangedButton;
            _panStart = e.GetPosition(Overlay);
            _panStartX = _panX;
            _panStartY = _panY;
            // Capturing on Root keeps move and up events arriving when the pointer leaves the
            // control.
            Root.CaptureMouse();
            e.Handled = true;
        }

        private void OnRootMouseMove(object sender, MouseEventArgs e)
        {
            if (!_panning) return;
            // If the pan button was released where no MouseUp arrived, the next move ends the pan
            // instead of dragging on.
            bool held = _panButton == MouseButton.Middle
                ? e.MiddleButton == MouseButtonState.Pressed
                : e.LeftButton == MouseButtonState.Pressed;
            if (!held)
            {
                _panning = false;
                Root.ReleaseMouseCapture();
                return;
            }

            var p = e.GetPosition(Overlay);
            // Pan is absolute from the start point, so missed moves cause no error to build up.
            _panX = _panStartX + (p.X - _panStart.X);
            _panY = _panStartY + (p.Y - _panStart.Y);
            Layout();
        }

        private void OnRootMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only releasing the button that started the pan ends it.
            if (!_panning || e.ChangedButton != _panButton) return;
            _panning = false;
            Root.ReleaseMouseCapture();
        }

        /// <summary>
        /// Inverts UpdateScrollBars' mapping. center repeats Layout's overX, so panX = overX -
        /// value, and a value of 0 shifts the page fully right.
        /// </summary>
        private void HScroll_Scroll(object sender, ScrollEventArgs e)
        {
            if (!_hasPage || _scale <= 0) return;
            var center = Math.Max(0, _pageW * _scale - Overlay.ActualWidth) / 2.0 + PanMargin;
            _panX = center - e.NewValue;
            Layout();
        }

        private void VScroll_Scroll(object sender, ScrollEventArgs e)
        {
            if (!_hasPage || _scale <= 0) return;
            var center = Math.Max(0, _pageH * _scale - Overlay.ActualHeight) / 2.0 + PanMargin;
            _panY = center - e.NewValue;
            Layout();
        }

        /// <summary>
        /// A scrollbar spans 0 to 2*overX and its value is overX - panX. With overX = 160 the
        /// maximum is 320, and a pan of 0 puts the thumb mid-track at 160.
        /// </summary>
        private void UpdateScrollBars(double cw, double ch, double overX, double overY)
        {
            bool hOver = HOverflow();
            bool vOver = VOverflow();
            HScroll.Visibility = hOver ? Visibility.Visible : Visibility.Collapsed;
            VScroll.Visibility = vOver ? Visibility.Visible : Visibility.Collapsed;
            if (hOver)
            {
                HScroll.Maximum = 2.0 * overX;
                HScroll.ViewportSize = cw;
                HScroll.LargeChange = cw * 0.9;
                HScroll.Value = overX - _panX;
            }
            if (vOver)
            {
                VScroll.Maximum = 2.0 * overY;
                VScroll.ViewportSize = ch;
                VScroll.LargeChange = ch * 0.9;
                VScroll.Value = overY - _panY;
            }
            Overlay.Cursor = hOver || vOver ? Cursors.Hand : null;
        }

        /// <summary>
        /// Recomputes the scale, pan clamp, page origin, scrollbars, wipe and box from the current
        /// overlay size. Example: an 800x600 overlay and a 1600x900 page give _fitScale = min(0.5,
        /// 0.667) = 0.5. At zoom 2 the page is 1600 px wide against 800, so overX = 400 + 60 = 460.
        /// </summary>
        private void Layout()
        {
            if (!_hasPage || PageImage.Source is null) return;
            double cw = Overlay.ActualWidth, ch = Overlay.ActualHeight;
            if (cw <= 0 || ch <= 0) return;

            _fitScale = Math.Min(cw / _pageW, ch / _pageH);
            _scale = _fitScale * _userZoom;
            double positionX = (cw - _pageW * _scale) / 2.0;
            double positionY = (ch - _pageH * _scale) / 2.0;

            double overX = Math.Max(0, _pageW * _scale - cw) / 2.0 + PanMargin;
            double overY = Math.Max(0, _pageH * _scale - ch) / 2.0 + PanMargin;
            // Pan is clamped on every layout, so zoom and size changes can never leave the page
            // further out than the margin.
            _panX = Clamp(_panX, -overX, overX);
            _panY = Clamp(_panY, -overY, overY);

            _offX = positionX + _panX;
            _offY = positionY + _panY;

            UpdateScrollBars(cw, ch, overX, overY);

            Canvas.SetLeft(PageImage, _offX);
            Canvas.SetTop(PageImage, _offY);
            PageImage.Width = _pageW * _scale;
            PageImage.Height = _pageH * _scale;

            // The before image is laid exactly over the page and clipped to the part left of the
            // wipe line. EditLayer is clipped to the part right of the line, so the stamp and
            // handles show only on the after side.
            if (_showBefore && BeforeImage.Source is not null)
            {
                double pageW = _pageW * _scale, pageH = _pageH * _scale;
                Canvas.SetLeft(BeforeImage, _offX);
                Canvas.SetTop(BeforeImage, _offY);
                BeforeImage.Width = pageW;
                BeforeImage.Height = pageH;

                double wipeX = Clamp(_wipeFraction, 0.0, 1.0) * pageW;
                BeforeImage.Clip = new RectangleGeometry(
                    new Rect(0, 0, Math.Max(0, wipeX), Math.Max(0, pageH)));

                double lineX = _offX + wipeX;
                Canvas.SetLeft(WipeLine, lineX - WipeLine.Width / 2.0);
                Canvas.SetTop(WipeLine, _offY);
                WipeLine.Height = pageH;

                Canvas.SetLeft(WipeHandle, lineX - WipeHandle.Width / 2.0);
                Canvas.SetTop(WipeHandle, _offY + pageH / 2.0 - WipeHandle.Height / 2.0);

                EditLayer.Clip = new RectangleGeometry(
                    new Rect(lineX, 0, Math.Max(0, cw - lineX), ch));
            }
            else
            {
                BeforeImage.Clip = null;
                EditLayer.Clip = null;
            }

            LayoutBoxOnly();
        }

        /// <summary>
        /// Maps the page-pixel rect to screen and places the box, corner thumbs, stamp transform
        /// and rotate handle. Drags call this instead of Layout, since scale and origin do not
        /// change.
        /// </summary>
        private void LayoutBoxOnly()
        {
            double l = _offX + _rx * _scale, t = _offY + _ry * _scale, w = _rw * _scale, h = _rh * _scale;
            Canvas.SetLeft(Box, l);
            Canvas.SetTop(Box, t);
            Box.Width = w;
            Box.Height = h;
            PlaceThumb(ThumbTL, l, t);
            PlaceThumb(ThumbTR, l + w, t);
            PlaceThumb(ThumbBL, l, t + h);
            PlaceThumb(ThumbBR, l + w, t + h);
            ApplyStampTransform();
            LayoutRotateHandle();
        }

        /// <summary>
        /// Rotates the stamp and shrinks it so its rotated bounding box still fits the rect. The
        /// stamp is first fitted into the rect at its aspect; then the rotated extents are hw and
        /// hh. Example: a 100x100 box, aspect 1, 45 degrees gives hw = hh = 141.4 and scale 0.707.
        /// The scale never exceeds 1.
        /// </summary>
        private void ApplyStampTransform()
        {
            StampImage.Opacity = _stampOpacity;
            // The C# % keeps the sign, so -370 becomes -10; cos and sin are taken as absolute
            // values below, so the sign does not matter.
            double ang = _stampAngle % 360.0;
            StampRotate.Angle = ang;
            double scale = 1.0;
            if (Math.Abs(ang) > 0.001 && _rw > 0 && _rh > 0 && _aspect > 0)
            {
                double bw, bh;
                if (_rw / _rh > _aspect) { bh = _rh; bw = _rh * _aspect; }
                else { bw = _rw; bh = _rw / _aspect; }
                var rad = ang * Math.PI / 180.0;
                var c = Math.Abs(Math.Cos(rad));
                var s = Math.Abs(Math.Sin(rad));
                var hw = bw * c + bh * s;
                var hh = bw * s + bh * c;
                scale = Math.Min(1.0, Math.Min(_rw / hw, _rh / hh));
            }
            StampScale.ScaleX = StampScale.ScaleY = scale;
        }

        /// <summary>
        /// Places the handle StemLen beyond the middle of the stamp's rotated top edge. (ux, uy)
        /// points up the stamp, (0, -1) at 0 degrees, and the edge distance is always half the box
        /// height.
        /// </summary>
        private void LayoutRotateHandle()
        {
            if (RotateHandle.Visibility != Visibility.Visible) return;

            double l = _offX + _rx * _scale, t = _offY + _ry * _scale;
            double w = _rw * _scale, h = _rh * _scale;
            double cx = l + w / 2.0, cy = t + h / 2.0;
            double rad = _stampAngle * Math.PI / 180.0;
            double ux = Math.Sin(rad), uy = -Math.Cos(rad);
            double localEdge = h / 2.0;
            double localStem = localEdge + StemLen;
            double sx = cx + ux * localEdge, sy = cy + uy * localEdge;
            double hx = cx + ux * localStem, hy = cy + uy * localStem;

            double hr = RotateHandle.Height / 2.0;
            double canvasH = Overlay.ActualHeight;
            // Only vertical overflow is checked. If the handle would leave the canvas, it is
            // mirrored below the stamp when it fits there, and otherwise left where it is.
            if ((hy - hr < 0 || hy + hr > canvasH) && canvasH > 0)
            {
                double fallbackHy = cy - uy * localStem;
                if (fallbackHy - hr >= 0 && fallbackHy + hr <= canvasH)
                {
                    hx = cx - ux * localStem;
                    hy = fallbackHy;
                    sx = cx - ux * localEdge;
                    sy = cy - uy * localEdge;
                }
            }

            RotateStem.X1 = sx;
            RotateStem.Y1 = sy;
            RotateStem.X2 = hx;
            RotateStem.Y2 = hy;
            Canvas.SetLeft(RotateHandle, hx - RotateHandle.Width / 2.0);
            Canvas.SetTop(RotateHandle, hy - RotateHandle.Height / 2.0);
        }

        /// <summary>
        /// Centres the thumb on the given corner point.
        /// </summary>
        private static void PlaceThumb(Thumb t, double cx, double cy)
        {
            Canvas.SetLeft(t, cx - t.Width / 2.0);
            Canvas.SetTop(t, cy - t.Height / 2.0);
        }

        /// <summary>
        /// Records the pointer and rect start for Box_MouseMove; capture keeps moves coming while
        /// the pointer is outside the box.
        /// </summary>
        private void Box_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_editable) return;
            _dragging = true;
            _dragStart = e.GetPosition(Overlay);
            _dragRectX = _rx;
            _dragRectY = _ry;
            Box.CaptureMouse();
            e.Handled = true;
        }

        private void Box_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging || _scale <= 0) return;
            // A release that happened elsewhere ends the move here and still reports the new rect.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _dragging = false;
                Box.ReleaseMouseCapture();
                RectChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            Point p = e.GetPosition(Overlay);
            double dx = (p.X - _dragStart.X) / _scale;
            double dy = (p.Y - _dragStart.Y) / _scale;
            // The clamp keeps the whole rect inside the page, or at 0 if it is larger.
            _rx = Clamp(_dragRectX + dx, 0, Math.Max(0, _pageW - _rw));
            _ry = Clamp(_dragRectY + dy, 0, Math.Max(0, _pageH - _rh));
            LayoutBoxOnly();
        }

        private void Box_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            Box.ReleaseMouseCapture();
            RectChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The flags say whether the left edge and the top edge are the ones that move; the
        /// opposite corner stays fixed.
        /// </summary>
        private void ThumbTL_DragDelta(object sender, DragDeltaEventArgs e) => Resize(true, true, e);
        private void ThumbTR_DragDelta(object sender, DragDeltaEventArgs e) => Resize(false, true, e);
        private void ThumbBL_DragDelta(object sender, DragDeltaEventArgs e) => Resize(true, false, e);
        private void ThumbBR_DragDelta(object sender, DragDeltaEventArgs e) => Resize(false, false, e);

        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
            => RectChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Resizes with the aspect locked. Deltas are turned into page pixels, with signs flipped
        /// so outward is positive. Vertical motion is converted to width units, and the larger
        /// change wins. Example: aspect 2 at scale 1, with the bottom-right dragged by (4, 10),
        /// gives dwy = 20, so the width grows by 20 and the height by 10.
        /// </summary>
        private void Resize(bool left, bool top, DragDeltaEventArgs e)
        {
            if (!_editable || _scale <= 0) return;

            double px = e.HorizontalChange / _scale;
            double py = e.VerticalChange / _scale;
            double dx = left ? -px : px;
            double dy = top ? -py : py;

            double dwy = dy * _aspect;
            double grow = Math.Abs(dwy) > Math.Abs(dx) ? dwy : dx;

            double oppRight = _rx + _rw;
            double oppBottom = _ry + _rh;
            double newW = _rw + grow;
            // A width of max(8, 8*aspect) keeps both sides at least MinSidePx after the height is
            // derived.
            double minW = Math.Max(MinSidePx, MinSidePx * _aspect);
            if (newW < minW) newW = minW;
            // The width may not pass the page edge on the moving side; if the height then
            // overflows, it is capped and the width is recomputed to keep the aspect.
            double maxW = left ? oppRight : _pageW - _rx;
            if (newW > maxW) newW = maxW;
            double newH = newW / _aspect;
            double maxH = top ? oppBottom : _pageH - _ry;
            if (newH > maxH) { newH = maxH; newW = newH * _aspect; }

            // The moving left or top edge is placed from the fixed opposite edge.
            _rx = left ? oppRight - newW : _rx;
            _ry = top ? oppBottom - newH : _ry;
            _rw = newW;
            _rh = newH;
            LayoutBoxOnly();
        }

        /// <summary>
        /// Rotation is armed only for an editable page; DragDelta ignores deltas otherwise.
        /// </summary>
        private void RotateHandle_DragStarted(object sender, DragStartedEventArgs e)
        {
            if (!_editable || !_hasPage) return;
            _rotating = true;
        }

        /// <summary>
        /// Uses the absolute pointer position, not the thumb delta, so the stamp points straight at
        /// the cursor from the box centre.
        /// </summary>
        private void RotateHandle_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!_rotating || _scale <= 0) return;

            Point p = Mouse.GetPosition(Overlay);
            double cx = _offX + (_rx + _rw / 2.0) * _scale;
            double cy = _offY + (_ry + _rh / 2.0) * _scale;
            double vx = p.X - cx, vy = p.Y - cy;
            // A pointer exactly at the centre has no direction, so the step is skipped.
            if (Math.Abs(vx) < 1e-6 && Math.Abs(vy) < 1e-6) return;

            // Atan2(vx, -vy) gives 0 degrees with the cursor straight above and 90 with it to the
            // right, so with screen y pointing down, positive angles turn clockwise.
            double ang = Math.Atan2(vx, -vy) * 180.0 / Math.PI;
            if (ang > 180) ang -= 360;
            else if (ang < -180) ang += 360;
            _stampAngle = ang;
            ApplyStampTransform();
            LayoutRotateHandle();

            RotationChanged?.Invoke(this, ang);
        }

        private void RotateHandle_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            _rotating = false;
        }

        /// <summary>
        /// Tests lo first; callers pass hi of at least lo by using Math.Max(0, …) or positive
        /// margins.
        /// </summary>
        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
