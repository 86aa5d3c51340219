/*
 * Builds the window's panel tree once and then keeps it laid out as the window, its DPI and the
 * shared layout settings change. BuildLayout nests the side hosts, the Layers split and the
 * thumbnail strip, then wires the resize, DPI, settings and close events that drive everything
 * else. ApplyColumnOrder applies the Toolbar and Thumbnails edge settings to the middle column.
 * ResolveLayout decides for each side whether its panel floats, and SetFloating moves the host
 * between its split panel and the web stage. PositionFloats places floating hosts using the
 * per-side _away offsets that the slide tweens animate, then PushStageInsets tells the page how
 * much of it is covered. In-flight slides in _floatSlides and _stripSlide are finished before a
 * panel is moved or redocked, so no tween keeps resizing a host whose docking has changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Allelin
{
    // Lays out the window once: the side hosts, the Layers section, the thumbnail strip, the pins
    // and pop-out buttons, and the mechanics that dock, float and slide the panels.
    internal sealed partial class MainForm
    {
        #region Layout

        /// <summary>
        /// Nests the controls from the inside out, then subscribes to form and settings events.
        /// Handlers on the static AppSettings and PanelPins events are removed again in FormClosed,
        /// along with every tween.
        /// </summary>
        void BuildLayout()
        {
            _leftHost.Controls.Add(_sidebar);
            // Runs before _layersFrame is put into the split's second panel.
            BuildLayersSection();
            _layersSplit.Panel1.Controls.Add(_rightSplit);
            _layersSplit.Panel2.Controls.Add(_layersFrame);
            _rightHost.Controls.Add(_layersSplit);
            _outer.Panel1.Controls.Add(_leftHost);
            _docSplit.Panel2.Controls.Add(_rightHost);
            _stage.Controls.Add(_outer);
            // Both the strip and its host start at StripHeight; the DpiChanged handler recomputes
            // this value.
            _filmstripHost.Height = _filmstrip.Height = StripHeight;
            _filmstripHost.Controls.Add(_filmstrip);
            BuildThumbnailSizing();
            _filmstrip.SheetChosen += GoToSheet;
            _filmstrip.AllowDrop = true;
            _filmstrip.DragEnter += OnPicturesDragOver;
            _filmstrip.DragOver += OnPicturesDragOver;
            _filmstrip.DragDrop += OnPicturesDrop;
            _filmstrip.VisibleSheetsChanged += sheets =>
            {
                // Thumbnail priority is only updated while the strip host is visible.
                if (_filmstripHost.Visible) PrioritizeThumbnails(sheets);
            };
            _filmstrip.BackgroundMenuRequested += at =>
                ShowDockMenu(_filmstrip, at, thumbnails: true);

            // 22 logical units scaled to device pixels. At 144 DPI (150%) this gives 33 px per
            // side.
            int pin = LogicalToDeviceUnits(22);
            var floatButtons = new[] { _leftPin, _rightPin, _closeSearch, _propsPopOut, _listPopOut };
            foreach (var b in floatButtons) b.Size = new Size(pin, pin);
            // Each button takes its pane's surface: the sidebar's take the left pane's background,
            // the column's take the right pane's.
            _leftPin.Backdrop = _closeSearch.Backdrop = () => PaneBack(PanelSide.Left);
            _rightPin.Backdrop = _propsPopOut.Backdrop = _listPopOut.Backdrop = () => PaneBack(PanelSide.Right);
            // Each pop-out button detaches its column section. The buttons are added to _rightHost
            // and brought to the front so they draw above the splits.
            _propsPopOut.Click += delegate { DetachedPanels.SetDetached(ColumnSection.Properties, true); };
            _listPopOut.Click += delegate { DetachedPanels.SetDetached(ColumnSection.List, true); };
            _rightHost.Controls.Add(_propsPopOut);
            _rightHost.Controls.Add(_listPopOut);
            _propsPopOut.BringToFront();
            _listPopOut.BringToFront();
            // Toggle is passed whether that side currently floats, taken from _floating.
            _leftPin.Click += delegate { PanelPins.Session.Toggle(PanelSide.Left, _floating.Contains(PanelSide.Left)); };
            _rightPin.Click += delegate { PanelPins.Session.Toggle(PanelSide.Right, _floating.Contains(PanelSide.Right)); };
            _closeSearch.Click += delegate { CloseSearch(); };
            _closeSearch.AccessibleName = "Close";
            _layoutTips.SetToolTip(_closeSearch, "Close search and set (Sheets are in the thumbnail strip)");
            _sidebarCaption.Controls.Add(_closeSearch);
            _sidebarCaption.Controls.Add(_leftPin);
            _rightHost.Controls.Add(_rightPin);
            _rightPin.BringToFront();
            // Each of these events can move the anchors the pins sit on, so each one repositions
            // the pins.
            _sidebarCaption.Resize += delegate { PositionPins(); };
            _rightHost.Resize += delegate { PositionPins(); };
            _rightSplit.SplitterMoved += delegate { PositionPins(); };
            _layersSplit.SplitterMoved += delegate { PositionPins(); };
            _inspector.Layout += delegate { PositionPins(); };
            // A floating panel tracks the web area as it changes size.
            _webStage.Resize += delegate { PositionFloats(); };
            _middle.Resize += delegate { ClampStrip(); };
            _optionsRow.Resize += delegate { ClampStrip(); };
            // Resizing the form can change the layout mode, and with it whether each panel floats.
            Resize += delegate { ResolveLayout(); };
            DpiChanged += delegate
            {
                int h = StripHeight;
                _filmstrip.Height = h;
                // While a strip slide runs, the tween owns the host height, so only the strip
                // itself is resized here.
                if (_stripSlide is null) _filmstripHost.Height = h;
                foreach (var b in new[] { _leftPin, _rightPin, _closeSearch, _propsPopOut, _listPopOut })
                    b.Size = new Size(LogicalToDeviceUnits(22), LogicalToDeviceUnits(22));
                PositionFloats();
                PositionPins();
                ApplyShades();
            };
            AppSettings.LayoutChanged += OnLayoutChanged;
            PanelPins.Session.Changed += OnLayoutChanged;
            // Unhooks the static event handlers so a closed form no longer receives layout
            // changes, and disposes every running tween.
            FormClosed += delegate
            {
                AppSettings.LayoutChanged -= OnLayoutChanged;
                PanelPins.Session.Changed -= OnLayoutChanged;
                foreach (var tw in _floatSlides.Values) tw.Dispose();
                _floatSlides.Clear();
                foreach (var tw in _materialFades.Values) tw.Dispose();
                _materialFades.Clear();
                _stripSlide?.Dispose();
                _stripSlide = null;
                _layoutTips.Dispose();
            };
            // Applied last so the strip docking and column order match the saved settings from the
            // start.
            ApplyColumnOrder();
        }

        // Keeps a fitted page fitted across the relayout that follows.
        void KeepFit() => Call("keepFit");

        // Toolbar and Thumbnails each choose an edge. The strip's docking follows the thumbnails
        // edge, and the column's parts are reordered to match both settings.
        void ApplyColumnOrder()
        {
            var tb = AppSettings.ToolbarPosition;
            var th = AppSettings.ThumbnailsPosition;
            // Remembered so OnLayoutChanged can tell whether either edge setting has changed since
            // it was last applied.
            _dockedToolbar = tb;
            _dockedThumbs = th;
            // A running strip slide is settled before the docking switches under it.
            _stripSlide?.Finish();
            var stripSide = DockLayout.Side(th);
            _middle.SuspendLayout();
            try
            {
                // Any side other than Left or Right docks the host at the top, and the strip then
                // fills it.
                _filmstripHost.Dock = stripSide switch
                {
                    PanelSide.Left => DockStyle.Left,
                    PanelSide.Right => DockStyle.Right,
                    _ => DockStyle.Top,
                };
                _filmstrip.Dock = stripSide switch
                {
                    PanelSide.Left => DockStyle.Left,
                    PanelSide.Right => DockStyle.Right,
                    _ => DockStyle.Fill,
                };
                _filmstrip.Side = stripSide;
                SetToolbarSide(DockLayout.Side(tb));

                // WinForms docks children in reverse z-order, so the highest index is docked first
                // and sits outermost. Indices are given from Count-1 downward in ColumnOrder's
                // order. With 5 controls, the first part gets index 4 and the next gets 3. A part
                // with no control, or one outside _middle, is skipped and uses up no index.
                int i = _middle.Controls.Count - 1;
                foreach (var (part, _) in DockLayout.ColumnOrder(tb, th))
                {
                    var c = ControlFor(part);
                    if (c is null || c.Parent != _middle) continue;
                    _middle.Controls.SetChildIndex(c, i--);
                    // The table's splitter takes the index right after the table so it docks
                    // against it.
                    if (part == ColumnPart.Table && _tableSplitter.Parent == _middle)
                        _middle.Controls.SetChildIndex(_tableSplitter, i--);
                }
            }
            finally { _middle.ResumeLayout(true); }
            // These steps run after ResumeLayout so they measure the reordered column.
            ApplyStripSize();
            ApplyOptionsRowShown();
            FitToolbar();
            UpdateMinimumWidth();
        }

        void ChooseThumbnails(string choice)
        {
            // When a value comes back and Sheets sit at the bottom, the sidebar is toggled until
            // it matches the returned open state. The menu is refreshed in every case.
            var picked = AppSettings.ChooseThumbnails(choice);
            if (picked is { } leftOpen)
            {
                if (SheetsAtBottom && leftOpen != _sidebarShown) ToggleSidebar();
            }
            UpdateLayoutMenu();
        }

        // The edge menu for the Thumbnails or the Toolbar; the thumbnails menu folds Sheets'
        // Bottom choice into its checked state.
        void ShowDockMenu(Control owner, Point at, bool thumbnails)
        {
            var menu = new ContextMenuStrip { Renderer = Chrome.Renderer, ShowItemToolTips = true };
            // A disabled first item serves as the menu's heading.
            menu.Items.Add(new ToolStripMenuItem(thumbnails ? "Thumbnails" : "Toolbar") { Enabled = false });
            string current = thumbnails
                ? DockLayout.ThumbnailsChecked(SheetsAtBottom, _sidebarShown, AppSettings.ThumbnailsPosition)
                : AppSettings.ToolbarPosition;
            foreach (var (setting, value) in thumbnails ? DockLayout.ThumbnailChoices : DockLayout.ToolbarChoices)
            {
                string v = value;
                menu.Items.Add(new ToolStripMenuItem(DockLayout.ShortTitle(setting), null, delegate
                {
                    if (thumbnails) ChooseThumbnails(v);
                    else AppSettings.ToolbarPosition = v;
                })
                {
                    // For thumbnails, current comes from ThumbnailsChecked, which also folds in
                    // the Sheets-at-bottom state and the sidebar state.
                    Checked = v == current,
                    ToolTipText = thumbnails ? DockLayout.ThumbnailTip(v) : DockLayout.ToolbarTip(v),
                });
            }
            // Disposed next turn, not on Closed: the item still holds the selection being executed.
            menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
            menu.Show(owner, at);
        }
        #endregion

        #region Panel mechanics

        // Ends every slide in flight.
        void FinishLayoutSlides()
        {
            // Each tween is removed from _floatSlides before it is finished, so the entry is
            // already gone if finishing runs its completion, which calls PushStageInsets.
            foreach (var s in Sides)
                if (_floatSlides.Remove(s, out var tw)) tw.Finish();
            _stripSlide?.Finish();
        }

        // Whether a panel floats is the session's call for the current layout mode.
        void ResolveLayout()
        {
            // Skipped before the first layout, after disposal and while minimized.
            if (!_laidOut || IsDisposed || WindowState == FormWindowState.Minimized) return;
            int width = Logical(ClientSize.Width);
            // A zero or negative width gives no meaningful mode, so nothing changes.
            if (width <= 0) return;
            _layoutMode = PanelLayout.ModeFor(AppSettings.OverlayPanels, width, AppSettings.OverlayPanelsBelow);
            foreach (var s in Sides)
            {
                bool f = PanelPins.Session.Floats(s, _layoutMode);
                // Only sides whose floating state differs are moved.
                if (f != _floating.Contains(s)) SetFloating(s, f);
            }
            PositionFloats();
            UpdatePins();
        }

        // The global session settings changed -- maybe by another window.
        void OnLayoutChanged()
        {
            if (IsDisposed || !_laidOut) return;
            // Compares against the values ApplyColumnOrder last stored, so an unchanged setting
            // causes no reorder.
            if (AppSettings.ToolbarPosition != _dockedToolbar ||
                AppSettings.ThumbnailsPosition != _dockedThumbs)
            {
                bool thumbsMoved = AppSettings.ThumbnailsPosition != _dockedThumbs;
                KeepFit();
                ApplyColumnOrder();
                if (thumbsMoved)
                {
                    // The strip may have moved between a side and the top, so its visibility is
                    // reset to StripOpen.
                    _filmstripHost.Visible = StripOpen;
                    if (StripOpen) _filmstrip.ScrollToCurrent(80);
                    RequestAllThumbnails();
                }
            }
            string placement = AppSettings.SheetsPlacement;
            if (placement != _placement)
            {
                // Open states are captured before _placement changes, so only a side whose
                // openness actually flips gets a slide. _searchOpen is reset so a search-only
                // sidebar does not stay open.
                bool leftOpen = LeftOpen, stripOpen = StripOpen;
                _placement = placement;
                _searchOpen = false;
                if (LeftOpen != leftOpen) SlideLeft(LeftOpen);
                if (StripOpen != stripOpen) SlideFilmstrip(StripOpen);
                RequestAllThumbnails();
            }
            // These steps run on every change, whether or not an edge or the placement moved.
            ApplyRightColumn();
            ResolveLayout();
            UpdatePanelToggles();
            UpdateLayoutMenu();
        }

        void SetFloating(PanelSide side, bool floats)
        {
            bool isLeft = side == PanelSide.Left;
            var host = isLeft ? _leftHost : _rightHost;
            var home = isLeft ? _outer.Panel1 : (SplitterPanel)_docSplit.Panel2;
            (isLeft ? _sidebarSlide : _columnSlide).Finish(); // mid-flight width owned by the move
            // A drawer slide still in flight is settled before the host changes parent.
            if (_floatSlides.Remove(side, out var tw)) tw.Finish();
            bool open = isLeft ? LeftOpen : RightOpen;
            // _movingPanels stays true for the whole move and is cleared in the finally block,
            // even if the move throws.
            _movingPanels = true;
            SuspendLayout();
            try
            {
                if (floats)
                {
                    // Floating: the host leaves its split panel, and that panel collapses so the
                    // document takes the width. The 1-pixel padding on the inner edge, over the
                    // Border color, shows as a border line.
                    home.Controls.Remove(host);
                    if (isLeft) _outer.Panel1Collapsed = true; else _docSplit.Panel2Collapsed = true;
                    host.Dock = DockStyle.None;
                    host.Padding = isLeft ? new Padding(0, 0, 1, 0) : new Padding(1, 0, 0, 0);
                    host.BackColor = Chrome.Border;
                    // An _away of 0 means fully in place; the host is shown only if its side is
                    // open.
                    _away[side] = 0;
                    host.Visible = open;
                    _floating.Add(side);
                    _webStage.Controls.Add(host);
                    host.BringToFront();
                    PositionFloats();
                    SetMaterial(side, floats: true, isText: open);
                }
                else
                {
                    // Docking back: the host returns to Fill with no padding and the canvas color.
                    _webStage.Controls.Remove(host);
                    host.Dock = DockStyle.Fill;
                    host.Padding = Padding.Empty;
                    host.BackColor = Chrome.Canvas;
                    host.Visible = true; // a drawer's close slide leaves it invisible
                    _floating.Remove(side);
                    SetMaterial(side, floats: false, isText: false);
                    home.Controls.Add(host);
                    // The split distance is restored from settings. For the right side, distance =
                    // width - splitter - column. For example, 1200 - 4 - 300 = 896 at 100%.
                    if (isLeft) { _outer.Panel1Collapsed = !open; if (open) SetDistance(_outer, LogicalToDeviceUnits(AppSettings.SidebarWidth)); }
                    else
                    {
                        _docSplit.Panel2Collapsed = !open;
                        if (open) SetDistance(_docSplit, _docSplit.Width - _docSplit.SplitterWidth - LogicalToDeviceUnits(RightColumnRules.ClampWidth(AppSettings.PropertiesWidth)));
                    }
                }
            }
            finally { ResumeLayout(true); _movingPanels = false; }
            ApplyShades();
        }

        /// <summary>
        /// The left width is at least 120 logical units; the extra 1 pixel is for the border
        /// padding. For example, SidebarWidth 100 at 150% becomes max(120, 100) = 120, then 180 px,
        /// then 181.
        /// </summary>
        int FloatWidth(PanelSide side) =>
            LogicalToDeviceUnits(side == PanelSide.Left
                ? Math.Max(120, AppSettings.SidebarWidth)
                : RightColumnRules.ClampWidth(AppSettings.PropertiesWidth)) + 1;

        // Floating panels ride the web area's edges.
        void PositionFloats()
        {
            // The left host's x is -away, so a larger offset pushes it off the left edge. The
            // right host's x is stageWidth - w + away; for example 1000 - 301 + 0 = 699.
            int h = _webStage.ClientSize.Height;
            if (_floating.Contains(PanelSide.Left))
                _leftHost.SetBounds(-_away[PanelSide.Left], 0, FloatWidth(PanelSide.Left), h);
            if (_floating.Contains(PanelSide.Right))
            {
                int w = FloatWidth(PanelSide.Right);
                _rightHost.SetBounds(_webStage.ClientSize.Width - w + _away[PanelSide.Right], 0, w, h);
            }
            PushStageInsets();
        }

        // Panels cover the document, so its centering and the viewer's window fit are computed
        // against the opening. Covered width caps at half per side.
        void PushStageInsets()
        {
            // Skipped until ready, without a web view handle, and while any floating slide is in
            // flight.
            if (!_ready || IsDisposed || !_webView.IsHandleCreated || _floatSlides.Count > 0) return;
            // The web view's client rectangle converted into the stage's coordinates.
            var web = _webStage.RectangleToClient(_webView.RectangleToScreen(_webView.ClientRectangle));
            int Covered(PanelSide side)
            {
                var p = side == PanelSide.Left ? _leftHost : _rightHost;
                // A side counts as 0 if it is not floating, is hidden, or does not overlap the web
                // view vertically.
                if (!_floating.Contains(side) || !p.Visible || p.Bottom <= web.Top || p.Top >= web.Bottom) return 0;
                // For example, with the web view at x 0 and 800 wide, a left host ending at 250
                // covers 250. One ending at 500 is capped at 400.
                return Math.Clamp(side == PanelSide.Left ? p.Right - web.Left : web.Right - p.Left, 0, web.Width / 2);
            }
            // Invariant culture keeps '.' as the decimal separator in any locale, with up to four
            // decimals. For example, 250 / 800 gives 0.3125.
            string Share(int px) => ((double)px / web.Width).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
            if (web.Width <= 0) return;
            var next = (Covered(PanelSide.Left), Covered(PanelSide.Right), web.Width);
            // The tuple includes the width, so a resize re-sends the insets even when the covered
            // pixels stay the same.
            if (next == _stageInsets) return;
            _stageInsets = next;
            // Shares, not pixel integers: the page scales the share against its own layout width.
            _ = ExecAsync("window.allelin.setStageInsets && window.allelin.setStageInsets(" +
                $"Math.round(innerWidth * {Share(next.Item1)}), 0, Math.round(innerWidth * {Share(next.Item2)}), 0)");
        }

        // A docked sidebar slides its split's width; a floating one slides as a drawer.
        void SlideLeft(bool show)
        {
            // A docked sidebar runs _sidebarSlide toward its configured width. When showing, the
            // completion callback sets the split distance to that width.
            if (_floating.Contains(PanelSide.Left)) SlideFloating(PanelSide.Left, show);
            else _sidebarSlide.Run(show, LogicalToDeviceUnits(AppSettings.SidebarWidth), () =>
            {
                if (show) SetDistance(_outer, LogicalToDeviceUnits(AppSettings.SidebarWidth));
            });
            UpdatePins();
        }

        // The drawer slides in from its edge by an offset off the web area.
        void SlideFloating(PanelSide side, bool show)
        {
            var host = side == PanelSide.Left ? _leftHost : _rightHost;
            // A previous slide on this side is settled first so two tweens never drive the same
            // _away.
            if (_floatSlides.Remove(side, out var tw)) tw.Finish();
            ApplyShade(side, animate: false); // the shade is a commit, not a frame
            // The slide offset comes from PanelLayout.SlideDistance applied to the configured
            // width, then scaled to device pixels.
            int away = LogicalToDeviceUnits(PanelLayout.SlideDistance(side == PanelSide.Left
                ? AppSettings.SidebarWidth : AppSettings.PropertiesWidth));
            // With reduced motion, no handle, or a hidden form, the host jumps straight to its
            // final state.
            if (Chrome.ReduceMotion || !IsHandleCreated || !Visible)
            {
                host.Visible = show;
                Commit();
                return;
            }
            // Showing starts fully out (_away = away), then makes the host visible on top before
            // the tween brings it in.
            if (show) { _away[side] = away; PositionFloats(); host.Visible = true; host.BringToFront(); SetMaterial(side, floats: true, isText: true); }
            // When showing, the offset is away * (1 - e); when hiding, it is away * e. With away
            // 300 and e 0.5, both give 150.
            tw = new Tween(140, e => { _away[side] = (int)Math.Round(away * (show ? 1 - e : e)); PositionFloats(); }, Commit);
            _floatSlides[side] = tw;
            tw.Start();
            // Settles the final offset and visibility, then applies the shade with animation.
            void Commit()
            {
                _away[side] = show ? 0 : away;
                if (!show) host.Visible = false;
                PositionFloats();
                ApplyShade(side);
            }
        }

        void SlideFilmstrip(bool show)
        {
            KeepFit();
            _stripSlide?.Finish();
            // A side-docked strip animates its width instead of its height.
            if (StripAtSide)
            {
                SlideStripColumn(show);
                return;
            }
            int h = StripHeight;
            _filmstrip.Height = h; // strip keeps its full height throughout the slide
            if (Chrome.ReduceMotion || !IsHandleCreated || !Visible)
            {
                _filmstripHost.Visible = show;
                Commit();
                if (show) _filmstrip.ScrollToCurrent(80);
                return;
            }
            // Showing starts the host at height 0 and scrolls to the current sheet before the host
            // grows.
            if (show) { _filmstripHost.Height = 0; _filmstripHost.Visible = true; _filmstrip.ScrollToCurrent(80); }
            // When showing, the height is h * e, so with h 120 and e 0.25 it is 30; when hiding,
            // it is h * (1 - e).
            _stripSlide = new Tween(140, e => _filmstripHost.Height = (int)Math.Round(h * (show ? e : 1 - e)), Commit);
            _stripSlide.Start();
            void Commit()
            {
                if (show) _filmstripHost.Height = h;
                else _filmstripHost.Visible = false;
                // Clearing _stripSlide lets the DpiChanged handler set the host height directly
                // again.
                _stripSlide = null;
            }
        }

        // Tweens the strip host's width while the strip keeps its own width as it reveals itself.
        void SlideStripColumn(bool show)
        {
            // The strip is set to its full width up front so its contents do not reflow while the
            // host widens.
            int w = LogicalToDeviceUnits(StripWidthLogical);
            _filmstrip.Width = w;
            if (Chrome.ReduceMotion || !IsHandleCreated || !Visible)
            {
                _filmstripHost.Visible = show;
                Commit();
                if (show) _filmstrip.ScrollToCurrent(80);
                return;
            }
            if (show) { _filmstripHost.Width = 0; _filmstripHost.Visible = true; _filmstrip.ScrollToCurrent(80); }
            _stripSlide = new Tween(140, e => _filmstripHost.Width = (int)Math.Round(w * (show ? e : 1 - e)), Commit);
            _stripSlide.Start();
            void Commit()
            {
                if (show) _filmstripHost.Width = w;
                else _filmstripHost.Visible = false;
                _stripSlide = null;
            }
        }

        // Find needs the sidebar; with sheets at the bottom it opens just for the search.
        void RevealSidebar()
        {
            // With Sheets at the bottom, the sidebar opens only for the search. Otherwise it is
            // toggled, and only if it is hidden.
            if (SheetsAtBottom) RevealSidebarForSearch();
            else if (!_sidebarShown) ToggleSidebar();
        }

        void RevealSidebarForSearch()
        {
            // Ignored unless Sheets are at the bottom, and ignored if the search already opened
            // the sidebar.
            if (!SheetsAtBottom || _searchOpen) return;
            _searchOpen = true;
            SlideLeft(true);
        }

        void CloseSearch()
        {
            // Only closes a sidebar that the search itself opened.
            if (!_searchOpen) return;
            _searchOpen = false;
            SlideLeft(false);
        }

        void UpdatePins()
        {
            foreach (var (pin, side) in new[] { (_leftPin, PanelSide.Left), (_rightPin, PanelSide.Right) })
            {
                bool floats = _floating.Contains(side);
                // A pin shows as on while its panel is docked, and as off while it floats.
                pin.On = !floats;
                pin.AccessibleName = PanelLayout.PinName(floats);
                _layoutTips.SetToolTip(pin, PanelLayout.PinTip(floats));
            }
            // The close-search button appears only when Sheets are at the bottom, the one case
            // where the sidebar opens just for the search.
            _closeSearch.Visible = SheetsAtBottom;
            UpdatePopOutButtons();
            PositionPins();
        }
        #endregion
    }
}
