using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Path = System.IO.Path;
using Timer = System.Windows.Forms.Timer;

namespace Allelin;

/// <summary>
/// The adaptive shell around the measuring engine.
/// </summary>
internal sealed partial class MainForm : Form

{
    private bool ColumnHasProperties => _propertiesShown && !AppSettings.PropertiesDetached;
    private bool ColumnHasList => _listShown && !AppSettings.ListDetached;
    private bool ColumnHasLayers => _layersSectionShown && !AppSettings.LayersDetached;

    /// <summary>Properties and Markups are the resizable upper pair.</summary>
    private bool ColumnHasUpper => ColumnHasProperties || ColumnHasList;
    private bool ColumnOpen => ColumnHasUpper || ColumnHasLayers;

    /// <summary>The Layers header's own height, in device pixels.</summary>
    private int LayersDistance()
    {
        var height = _layersSplit.Height;
        var layers = RightColumnRules.ClampLayersHeight(AppSettings.LayersHeight, Logical(height), true);
        return (int)RightColumnRules.LayersDividerDistance(height, _layersSplit.SplitterWidth,
            LogicalToDeviceUnits((int)Math.Round(layers)));
    }

    /// <summary>The Layers header's height for a slide target, in device pixels.</summary>
    private int LayersSlideHeight() => LogicalToDeviceUnits((int)Math.Round(
        RightColumnRules.ClampLayersHeight(AppSettings.LayersHeight, Logical(_layersSplit.Height), true)));

    /// <summary>The corner Properties normally lands in.</summary>
    private SplitterPanel InspectorSplitPanel => _propsFirstPlaced
        ? _rightSplit.Panel1 : _rightSplit.Panel2;

    /// <summary>The corner Markups normally lands in.</summary>
    private SplitterPanel ListSplitPanel => _propsFirstPlaced
        ? _rightSplit.Panel2 : _rightSplit.Panel1;

    /// <summary>Whether the corner holding Properties (inspector = true) is collapsed.</summary>
    private bool PanelCollapsed(bool inspector) => inspector == _propsFirstPlaced
        ? _rightSplit.Panel1Collapsed : _rightSplit.Panel2Collapsed;

    // Which corner holds Properties depends on the column order, so "Panel1" doesn't name it.
    private void SetPanelCollapsed(bool inspector, bool collapsed)
    {
        if (inspector == _propsFirstPlaced) _rightSplit.Panel1Collapsed = collapsed;
        else _rightSplit.Panel2Collapsed = collapsed;
    }

    // Reads the saved height rather than the panel's current size.
    private int DividerDistance() => (int)RightColumnRules.DividerDistance(_propsFirstPlaced,
        _rightSplit.Height, _rightSplit.SplitterWidth,
        LogicalToDeviceUnits(AppSettings.InspectorHeight));

    private void PlaceRightColumn()
    {
        var first = RightColumnRules.PropertiesOnTop(AppSettings.RightColumnOrder);
        _propsDetachedPlaced = AppSettings.PropertiesDetached;
        _listDetachedPlaced = AppSettings.ListDetached;
        _layersDetachedPlaced = AppSettings.LayersDetached;
        _pitchPlaced = AppSettings.RowPitch;
        if (first == _propsFirstPlaced &&
            _rightSplit.Panel1.Controls.Count + _rightSplit.Panel2.Controls.Count > 0)
        {
            ApplyColumnSections();
            return;
        }
        var wasMoving = _movingPanels;
        _movingPanels = true;                   // none of this is the user
        try
        {
            // Running slides are finished before the panels move.
            _inspectorSectionSlide.Finish();
            _listSectionSlide.Finish();
            // Both corners show while the panels move.
            _rightSplit.Panel1Collapsed = false;
            _rightSplit.Panel2Collapsed = false;
            foreach (Control panel in new Control[] { _inspectorFrame, _listPanel })
                if (panel.Parent is SplitterPanel oldCorner) oldCorner.Controls.Remove(panel);
            _propsFirstPlaced = first;
            if (_inspectorFrame.Parent == null) InspectorSplitPanel.Controls.Add(_inspectorFrame);
            if (_listPanel.Parent == null) ListSplitPanel.Controls.Add(_listPanel);
            foreach (var panel in new Control[] { _inspectorFrame, _listPanel })
                if (panel.Parent is SplitterPanel) panel.Dock = DockStyle.Fill;
            _rightSplit.FixedPanel = first ? FixedPanel.Panel1 : FixedPanel.Panel2;
            _inspectorSectionSlide.Dispose();
            _listSectionSlide.Dispose();
            _inspectorSectionSlide = new PanelSlide(_rightSplit, collapsePanel1: first);
            _listSectionSlide = new PanelSlide(_rightSplit, collapsePanel1: !first);
        }
        finally { _movingPanels = wasMoving; }
        ApplyColumnSections();
        if (_laidOut) SetDistance(_rightSplit, DividerDistance());
        PositionPins();
    }

    /// <summary>
    /// Shows and hides the column's panels from the shown flags.
    /// </summary>
    private void ApplyColumnSections()
    {
        // Layers takes the second half of its pair; the upper panels take the first.
        bool hasUpper = ColumnHasProperties, hasList = ColumnHasList, hasLayers = ColumnHasLayers;
        if (hasUpper || hasList)
        {
            _layersSplit.Panel1Collapsed = false;
            _layersSplit.Panel2Collapsed = !hasLayers;
        }
        else if (hasLayers)
        {
            _layersSplit.Panel2Collapsed = false;
            _layersSplit.Panel1Collapsed = true;
        }
        if (hasUpper && hasList)
        {
            _rightSplit.Panel1Collapsed = false;
            _rightSplit.Panel2Collapsed = false;
        }
        else if (hasUpper)
        {
            SetPanelCollapsed(inspector: true, collapsed: false);
            SetPanelCollapsed(inspector: false, collapsed: true);
        }
        else if (hasList)
        {
            SetPanelCollapsed(inspector: false, collapsed: false);
            SetPanelCollapsed(inspector: true, collapsed: true);
        }
    }

    /// <summary>
    /// Brings the right column in line with the settings: which panels are popped out,
    /// their order and the row pitch.
    /// </summary>
    private void ApplyRightColumn()
    {
        if (!_laidOut) return;
        var sectionChanged = _propsDetachedPlaced != AppSettings.PropertiesDetached
            || _listDetachedPlaced != AppSettings.ListDetached
            || _layersDetachedPlaced != AppSettings.LayersDetached;
        var moved = RightColumnRules.PropertiesOnTop(AppSettings.RightColumnOrder) != _propsFirstPlaced;
        var repitched = AppSettings.RowPitch != _pitchPlaced;
        if (!sectionChanged && !moved && !repitched) return;
        var wasOpen = RightHostShown;
        if (sectionChanged)
        {
            _propertiesShown = AppSettings.PropertiesVisible;
            _listShown = AppSettings.MarkupsListVisible;
            _layersSectionShown = AppSettings.LayersVisible;
            _propsDetachedPlaced = AppSettings.PropertiesDetached;
            _listDetachedPlaced = AppSettings.ListDetached;
            _layersDetachedPlaced = AppSettings.LayersDetached;
        }
        if (moved) PlaceRightColumn();
        var isOpen = ColumnOpen;            // after the flags above
        if (isOpen) ApplyColumnSections();
        if (isOpen != wasOpen)
        {
            if (_floating.Contains(PanelSide.Right)) SlideFloating(PanelSide.Right, isOpen);
            else
            {
                var target = LogicalToDeviceUnits(RightColumnRules.ClampWidth(AppSettings.PropertiesWidth));
                _columnSlide.Run(isOpen, target, () =>
                {
                    if (isOpen) SetDistance(_docSplit, _docSplit.Width - _docSplit.SplitterWidth - target);
                });
            }
        }
        else if (isOpen)
        {
            // The column stays open, so both dividers are set again.
            if (_layersSplit.Height > 0 && !_layersSplit.Panel1Collapsed && !_layersSplit.Panel2Collapsed)
                SetDistance(_layersSplit, LayersDistance());
            if (_rightSplit.Height > 0 && !PanelCollapsed(inspector: true) && !PanelCollapsed(inspector: false))
                SetDistance(_rightSplit, DividerDistance());
        }
        if (repitched)
        {
            _pitchPlaced = AppSettings.RowPitch;
            ApplyRowPitch();
        }
        // Panels that came back or moved are filled again.
        if (sectionChanged || moved)
        {
            if (ColumnHasList) RefreshList(false);
            UpdateInspector();
            _layersView.Apply(_layers);
        }
        UpdatePanelToggles();
    }

    private void ToggleProperties() => SetSectionShown(ColumnSection.Properties, !_propertiesShown);
    private void ToggleMarkupsList() => SetSectionShown(ColumnSection.List, !_listShown);

    private void SetSectionShown(ColumnSection section, bool shown)
    {
        var wasAnyUpper = ColumnOpen;
        var wasUpper = ColumnHasUpper;
        switch (section)
        {
            case ColumnSection.Properties:
                _propertiesShown = shown;
                AppSettings.PropertiesVisible = shown;      // persists: reopens where the user last left it
                break;
            case ColumnSection.List:
                _listShown = shown;
                AppSettings.MarkupsListVisible = shown;
                break;
            default:
                _layersSectionShown = shown;
                AppSettings.LayersVisible = shown;
                break;
        }
        if (AppSettings.SectionDetached(section))
            DetachedPanels.Sync();                  // its window opens or closes with it
        else if (section == ColumnSection.Layers)
            SlideLayersSection(shown, wasAnyUpper);
        else
            SlideRightSection(section == ColumnSection.Properties, shown, wasAnyUpper, wasUpper);
        if (section == ColumnSection.List && shown) RefreshList(false);
        if (section == ColumnSection.Layers && shown)
        {
            // Shows what is known, then asks for the current layers.
            _layersView.Apply(_layers);
            RefreshLayersAsync();
        }
        UpdatePanelToggles();
    }

    /// <summary>Slides the right column open or shut.</summary>
    private void SlideColumn(bool isAny)
    {
        _inspectorSectionSlide.Finish();
        _listSectionSlide.Finish();
        _upperSlide.Finish();
        _layersSlide.Finish();
        if (_floating.Contains(PanelSide.Right)) { SlideFloating(PanelSide.Right, isAny); return; }
        var width = LogicalToDeviceUnits(RightColumnRules.ClampWidth(AppSettings.PropertiesWidth));
        _columnSlide.Run(isAny, width, () =>
        {
            if (isAny) SetDistance(_docSplit, _docSplit.Width - _docSplit.SplitterWidth - width);
        });
    }

    private void SlideRightSection(bool inspector, bool show, bool wasAnyUpper, bool wasUpper)
    {
        var anyUpper = ColumnOpen;
        // The column itself slides only when it opens or closes.
        if (wasAnyUpper != anyUpper)
        {
            if (show)
            {
                SetPanelCollapsed(inspector, false);
                SetPanelCollapsed(inspector: !inspector, collapsed: true);
                // The upper half of the Layers pair shows, with Layers hidden.
                _layersSplit.Panel1Collapsed = false;
                _layersSplit.Panel2Collapsed = true;
            }
            SlideColumn(anyUpper);
            return;
        }
        // The upper pair appears or vanishes beside Layers.
        if (wasUpper != ColumnHasUpper)
        {
            _upperSlide.Finish();
            _layersSlide.Finish();
            if (show)
            {
                SetPanelCollapsed(inspector, false);
                SetPanelCollapsed(inspector: !inspector, collapsed: true);
            }
            var target = Math.Max(LogicalToDeviceUnits(120), _layersSplit.Height - _layersSplit.SplitterWidth - LayersSlideHeight());
            _upperSlide.Run(show, target, () => { if (show) SetDistance(_layersSplit, LayersDistance()); });
            return;
        }
        // The other upper panel's slide lands first.
        (inspector ? _listSectionSlide : _inspectorSectionSlide).Finish();
        var panelTarget = LogicalToDeviceUnits(AppSettings.InspectorHeight);
        var otherTarget = Math.Max(LogicalToDeviceUnits(120),
            _rightSplit.Height - _rightSplit.SplitterWidth - panelTarget);
        if (inspector) _inspectorSectionSlide.Run(show, panelTarget, () => { if (show) SetDistance(_rightSplit, DividerDistance()); });
        else _listSectionSlide.Run(show, otherTarget, () => { if (show) SetDistance(_rightSplit, DividerDistance()); });
    }

    /// <summary>Slides the Layers section open or shut.</summary>
    private void SlideLayersSection(bool show, bool wasAnyUpper)
    {
        var anyUpper = ColumnOpen;
        if (wasAnyUpper != anyUpper)
        {
            if (show)
            {
                _layersSplit.Panel2Collapsed = false;
                _layersSplit.Panel1Collapsed = true;
            }
            SlideColumn(anyUpper);
            return;
        }
        _upperSlide.Finish();
        _layersSlide.Finish();
        _layersSlide.Run(show, LayersSlideHeight(), () => { if (show) SetDistance(_layersSplit, LayersDistance()); });
    }

    // ---- Detached panels ---------------------------------------------------

    internal Control SectionControl(ColumnSection section) => section switch
    {
        ColumnSection.Properties => _inspectorFrame,
        ColumnSection.List => _listPanel,
        _ => _layersFrame,
    };

    internal bool SectionShown(ColumnSection section) => section switch
    {
        ColumnSection.Properties => _propertiesShown,
        ColumnSection.List => _listShown,
        _ => _layersSectionShown,
    };

    /// <summary>
    /// Hands a returned section back to its place in the column. Properties and
    /// Markups go to their corners of the right split, Layers to the second half
    /// of its own pair.
    /// </summary>
    internal void ReturnSection(ColumnSection section, Control control)
    {
        if (control.IsDisposed) return;
        if (IsDisposed)
        {
            // The form is going away, so the panel goes with it.
            control.Parent?.Controls.Remove(control);
            control.Dispose();
            return;
        }
        var corner = section switch
        {
            ColumnSection.Properties => InspectorSplitPanel,
            ColumnSection.List => ListSplitPanel,
            _ => _layersSplit.Panel2,
        };
        control.Parent?.Controls.Remove(control);  // the detached window let it go
        control.Dock = DockStyle.Fill;
        corner.Controls.Add(control);
    }

    /// <summary>
    /// Row spacing touches both the inspector's rows and the list.
    /// </summary>
    private void ApplyRowPitch()
    {
        ApplyInspectorPitch();
        if (_list.Items.Count > 0) FillList();
    }

    /// <summary>
    /// The pop-out commands in the View menu.
    /// </summary>
    private void AddDetachMenuItems(ToolStripMenuItem view, int index)
    {
        var catalog = KeyCatalog.Shared;
        Keys KeysFor(ColumnSection s) => catalog.Command(PopOutRules.CatalogId(s))?.DefaultKey is { } k
            ? ToKeys(k) : Keys.None;
        _detachPropertiesItem = Item("Pop Out Pro&perties", KeysFor(ColumnSection.Properties),
            (_, _) => DetachedPanels.SetDetached(ColumnSection.Properties, !AppSettings.PropertiesDetached));
        _detachListItem = Item("Pop Out Markups &List", KeysFor(ColumnSection.List),
            (_, _) => DetachedPanels.SetDetached(ColumnSection.List, !AppSettings.ListDetached));
        _detachLayersItem = Item("Pop Out Lay&ers", KeysFor(ColumnSection.Layers),
            (_, _) => DetachedPanels.SetDetached(ColumnSection.Layers, !AppSettings.LayersDetached));
        view.DropDownItems.Insert(index, _detachPropertiesItem);
        view.DropDownItems.Insert(index + 1, _detachListItem);
        view.DropDownItems.Insert(index + 2, _detachLayersItem);
        UpdateDetachMenu();
    }

    // The list's own menu carries the pop-out command too.
    private void AddDetachListMoreItem(ToolStripDropDownButton menu)
    {
        menu.DropDownItems.Add(new ToolStripSeparator());
        _detachListMoreItem = new ToolStripMenuItem("Pop Out Markups List", null,
            (_, _) => DetachedPanels.SetDetached(ColumnSection.List, !AppSettings.ListDetached));
        menu.DropDownItems.Add(_detachListMoreItem);
        UpdateDetachMenu();
    }
}
