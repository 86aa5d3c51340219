using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin
{
    // The Layers section of the right column, and which side panel counts as open.
    internal sealed partial class MainForm
    {
        void BuildLayersSection()
        {
            _layersView = new LayersView(
                exec: ExecAsync,
                onLeave: delegate { if (!IsDisposed) _webView.Focus(); },
                canEdit: () => Allowed(Command.EditOps) && _docId is not null,
                hasSelection: () => _selection.Count > 0)
            { Dock = DockStyle.Fill };
            _layersView.Apply(_layers);

            var grid = FormGridStyle.Pane;
            _layersCaption.Text = Theme.Caption("Layers");
            _layersCaption.Font = Chrome.CaptionFont;
            _layersCaption.Padding = new Padding(LogicalToDeviceUnits((int) grid.MarginLeft), 0, 0, 0);
            _layersCaptionRow.Height = LogicalToDeviceUnits(32);
            _layersPopOut.Size = new Size(LogicalToDeviceUnits(22), LogicalToDeviceUnits(22));
            _layersPopOut.Backdrop = () => PaneBack(PanelSide.Right);
            _layersPopOut.Click += delegate { DetachedPanels.SetDetached(ColumnSection.Layers, true); };
            _layersCaptionRow.Controls.Add(_layersCaption);
            _layersCaptionRow.Controls.Add(_layersPopOut);
            _layersPopOut.BringToFront();
            _layersCaptionRow.Resize += delegate { PositionLayersPopOut(); };
            _layersFrame.Controls.Add(_layersView);
            _layersFrame.Controls.Add(_layersCaptionRow);
            // The caption row shows only while the section sits in a split.
            _layersFrame.ParentChanged += delegate { _layersCaptionRow.Visible = _layersFrame.Parent is SplitterPanel; };
            DpiChanged += delegate
            {
                _layersCaptionRow.Height = LogicalToDeviceUnits(32);
                _layersPopOut.Size = new Size(LogicalToDeviceUnits(22), LogicalToDeviceUnits(22));
                PositionLayersPopOut();
            };
        }

        void PositionLayersPopOut()
        {
            int sz = LogicalToDeviceUnits(22), margin = LogicalToDeviceUnits(8), gap = LogicalToDeviceUnits(4);
            // Clear of the pop-outs the neighbouring sections already own at this corner, so the
            // lane's own stands alone.
            int before = ColumnHasLayers && !ColumnHasProperties && !ColumnHasList ? sz + gap : 0;
            var at = new Point(_layersCaptionRow.ClientSize.Width - margin - sz - before,
                               Math.Max(0, (_layersCaptionRow.ClientSize.Height - sz) / 2));
            if (_layersPopOut.Location != at) _layersPopOut.Location = at;
            _layersPopOut.Visible = ColumnHasLayers;
        }

        void ApplyLayersChrome()
        {
            _layersFrame.BackColor = _layersCaptionRow.BackColor = Chrome.Canvas;
            _layersCaption.BackColor = Color.Transparent;
            _layersCaption.ForeColor = Chrome.TextFaint;
            _layersView.ApplyColors(Chrome.Canvas);
            _layersPopOut.Invalidate();
        }

        void ToggleLayers() => SetSectionShown(ColumnSection.Layers, !_layersSectionShown);

        // The button the Layers lane adds is also how a hidden lane comes back.
        void NewLayer()
        {
            if (_docId is null || !Allowed(Command.EditOps)) return;
            if (!_layersSectionShown) SetSectionShown(ColumnSection.Layers, true);
            _layersView.AskNewLayerAsync();
        }

        void LayersSelectionChanged() => _layersView?.Apply(_layers);

        // The page reports whether it offers layers.add as a function; absence is fine.
        async Task DetectLayersFeaturesAsync()
        {
            var answer = Js.DecodeString(await ExecAsync(
                "(window.allelin && window.allelin.layers && typeof window.allelin.layers.add === 'function') ? '1' : '0'"));
            if (answer == "1") _pageFunctions.Add("layers.add");
        }

        bool SheetsAtBottom => _placement == "bottom";

        // One place for "which panel is open" per side. Left: the sidebar (toggle or Find) or, at the
        // bottom, its strip of sheets. Right: the column. A collapsed SplitterPanel is the "closed"
        // state, not Visible: collapsing gives the document the panel's width back.
        bool LeftOpen => PanelLayout.LeftOpen(SheetsAtBottom, _sidebarShown, _searchOpen);
        bool StripOpen => PanelLayout.StripOpen(SheetsAtBottom, _sidebarShown);
        bool RightOpen => ColumnOpen;
        // The host's own open state, not the column's: a floating column is always open
        // internally.
        bool RightHostShown => _floating.Contains(PanelSide.Right) ? _rightHost.Visible : !_docSplit.Panel2Collapsed;

    }
}
