/*
 * Edits the road centrelines and crossings of one CorridorModifier. Picking a road shows its cross
 * sections, and picking a crossing shows that crossing's overrides. The two editors never show at
 * once. Every edit goes through EditRoad or EditJunction, which records undo, writes to the model
 * while _applying is set, and then rebuilds the button lists. Refresh is the central resync. Model
 * events, host refresh requests, intersection changes and viewport selection all trigger it: it
 * drops stale selection, then calls RefreshLists, ReadRoad and ReadJunction. Those two readers
 * fill the bindings while _reading is set, so the bindings' change handlers do not write the
 * values straight back to the model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using syrarix.Core.Geometry;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;

namespace syrarix.UI.Controls;

/// <summary>
/// Authoring panel for an ordered collection of road centrelines. Junctions are discovered
/// from connected centreline endpoints and automatically generate smooth curb returns.
/// </summary>
public sealed class RoadNetworkEditor : StackPanel
{
    private readonly CorridorModifier _model;
    private readonly ITerrainAdapter _terrain;
    /// <summary>
    /// Null when the terrain adapter does not implement IRoadEditingAdapter. Every viewport call is
    /// null-conditional, and road selection then falls back to plain object selection.
    /// </summary>
    private readonly IRoadEditingAdapter? _viewport;
    private readonly IStackUndoService _undo;
    /// <summary>
    /// "model units" when no viewport unit is known, otherwise the unit abbreviation. It is used in
    /// tooltips, length readouts and dropdown labels.
    /// </summary>
    private readonly string _lengthSuffix;
    private readonly string _areaSuffix;
    private readonly Button _removeSection;
    /// <summary>
    /// Guid.Empty means no road is selected. Road and crossing selection exclude each other:
    /// SelectRoad clears _junctionId and SelectJunction clears this field.
    /// </summary>
    private Guid _curveId;
    private ulong? _junctionId;
    /// <summary>
    /// Indexes the sections after sorting by Station, not the raw Sections list. Every lookup
    /// re-sorts before using it.
    /// </summary>
    private int _sectionIndex;
    /// <summary>
    /// Set while ReadRoad or ReadJunction push model values into controls. IsValueChange, the
    /// toggle handlers, the dropdown handler, EditRoad and EditJunction all bail out while it is
    /// true.
    /// </summary>
    private bool _reading;
    /// <summary>
    /// Set while this panel mutates the model. OnModelChanged ignores the resulting events, and
    /// nested EditRoad or EditJunction calls return early.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Re-entry guard for Refresh. OnModelChanged also checks it, so model events raised during
    /// discovery do not start a nested refresh.
    /// </summary>
    private bool _refreshing;
    private bool _disposed;
    /// <summary>
    /// Set when the viewport selects a different modifier. It stops Refresh from automatically
    /// selecting the first road, and any explicit selection clears it.
    /// </summary>
    private bool _selectionCleared;
    /// <summary>
    /// Counts slider drags in progress. Undo is recorded once when the outermost drag starts, and
    /// EditRoad and EditJunction skip their own undo while it is above zero.
    /// </summary>
    private int _gestureDepth;

    private readonly Label _summary = Text("");
    private readonly Label _diagnostic = Text("");
    private readonly StackPanel _roads = Column();
    private readonly StackPanel _crossings = Column();
    private readonly StackPanel _roadEditor = Column();
    private readonly StackPanel _junctionEditor = Column();
    private readonly StackPanel _junctionCornerRow = Column();
    private readonly StackPanel _junctionBlendRow = Column();
    private readonly StackPanel _junctionTransitionRow = Column();
    private readonly StackPanel _junctionElevationRow = Column();
    private readonly Label _roadName = new("") { IsEditable = true };
    private readonly Label _roadLength = Text("");
    private readonly Label _sectionHint = Text("");
    private readonly Label _junctionName = new("") { IsEditable = true };
    private readonly Label _junctionDescription = Text("");
    private readonly TextDropDown _sections = new()
    {
        FixedHeight = Settings.SliderHeight,
        MaxVisibleItems = 8
    };
    private readonly RoadCrossSectionControl _preview = new();
    private readonly NumericalBinding _station = Number(0, 0, 1000, Unit.Meter);
    private readonly NumericalBinding _left = Number(3, 0.01, 40, Unit.Meter);
    private readonly NumericalBinding _right = Number(3, 0.01, 40, Unit.Meter);
    private readonly NumericalBinding _crossfall = Number(0, -25, 25, Unit.Percent);
    private readonly NumericalBinding _elevation = Number(0, -20, 20, Unit.Meter);
    private readonly NumericalBinding _bendRadius = Number(0, 0, 100, Unit.Meter);
    private readonly NumericalBinding _cornerRadius = Number(5, 0, 100, Unit.Meter);
    private readonly NumericalBinding _blendLength = Number(10, 0, 200, Unit.Meter);
    private readonly NumericalBinding _junctionElevation = Number(0, -100, 100, Unit.Meter);
    private readonly BooleanBinding _smooth = new();
    private readonly BooleanBinding _elevationOverride = new();
    /// <summary>
    /// Last rendered road list key. RefreshLists rebuilds the buttons only when it changes.
    /// </summary>
    private string _roadListSignature = "";
    private string _junctionListSignature = "";
    /// <summary>
    /// Message from a failed intersection discovery. It is cleared by a successful discovery or an
    /// IntersectionsChanged event, and it is shown in preference to the model's LastError.
    /// </summary>
    private string _discoveryError = "";

    public Guid SelectedCurveId => _curveId;

    public ulong? SelectedJunctionId => _junctionId;

    internal NumericalBinding StationBinding => _station;

    internal NumericalBinding LeftWidthBinding => _left;

    internal NumericalBinding RightWidthBinding => _right;

    internal NumericalBinding CrossfallBinding => _crossfall;

    internal NumericalBinding ElevationBinding => _elevation;

    internal NumericalBinding IntersectionRadiusBinding => _cornerRadius;

    internal NumericalBinding IntersectionBlendBinding => _blendLength;

    internal RoadCrossSectionControl SectionPreview => _preview;

    public RoadNetworkEditor(CorridorModifier model, ITerrainAdapter terrain, IStackUndoService undo)
    {
        _model = model;
        _terrain = terrain;
        _viewport = terrain as IRoadEditingAdapter;
        _undo = undo;
        // Without a viewport adapter the unit is Unit.None, which gives the "model units"
        // suffixes.
        Unit lengthUnit = _viewport?.RoadLengthUnit ?? Unit.None;
        _lengthSuffix = lengthUnit == Unit.None ? "model units" : Units.GetUnitAbbreviation(lengthUnit).Trim();
        _areaSuffix = lengthUnit == Unit.None ? "units²" : Units.GetAreaUnitLabel(lengthUnit);
        _preview.LengthUnit = lengthUnit;
        // Crossfall is left out so it stays in percent. The cut and fill slope bindings are also
        // not listed, so their units stay untouched.
        foreach (NumericalBinding n in new[]
        {
            _station, _left, _right, _elevation, _bendRadius, _cornerRadius, _blendLength,
            _junctionElevation, model.Width, model.CornerRadius, model.JunctionBlend,
            model.JunctionSnapDistance, model.MaxAtGradeElevationDifference
        })
        {
            n.Unit = lengthUnit;
        }

        Orientation = Orientation.Vertical;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Spacing = Settings.SpaceHalf;
        AddChild(_summary);
        AddChild(_diagnostic);

        StackPanel actions = Row();
        actions.AddChild(ActionButton("Add roads", () =>
        {
            // The model is registered as the pending modifier before the curve pick starts.
            _terrain.PendingCorridorModifier = _model;
            _terrain.PickRoadCurves();
        }));
        actions.AddChild(ActionButton("Select all", () => _terrain.SelectObjects(_model.CurveObjectIds)));
        AddChild(actions);
        AddChild(_roads);
        AddChild(_roadEditor);
        BuildRoadEditor();
        // Kept as a field so ReadRoad and ApplySection can enable or disable it depending on
        // whether explicit sections exist.
        _removeSection = ActionButton("Remove section", () => RemoveSection());
        StackPanel sectionButtons = Row();
        sectionButtons.AddChild(ActionButton("Add section", () => AddSection()));
        sectionButtons.AddChild(_removeSection);
        _roadEditor.AddChild(sectionButtons);
        _roadEditor.AddChild(ActionButton("Remove road", RemoveRoad));

        Extensions.AddVerticalSpace(this, Settings.SpaceHalf).AddHeaderSecondary("Crossings & transitions");
        AddChild(_crossings);
        AddChild(_junctionEditor);
        BuildJunctionEditor();
        AddChild(ActionButton("Find crossings", () => Refresh(true)));

        Extensions.AddVerticalSpace(this, Settings.SpaceHalf).AddHeaderSecondary("Network defaults");
        AddSlider(this, "Road width", model.Width, 0.5f, "Width inherited by roads without section overrides.", false);
        AddSlider(this, "Corner radius", model.CornerRadius, 0.5f, "Default curb-return radius at connected roads.", false);
        AddSlider(this, "Grade blend", model.JunctionBlend, 0.5f, "Distance along each approach used to smoothly meet the crossing elevation.", false);
        AddSlider(this, "Snap distance", model.JunctionSnapDistance, 0.01f, "Connect nearby endpoints to another road's centreline within this distance.", false);
        AddSlider(this, "At-grade ΔZ", model.MaxAtGradeElevationDifference, 0.1f, "Reject crossings above this elevation difference. Model bridges in a separate structure or network.", false);
        AddSlider(this, "Cut slope", model.CutSlopeAngle, 1f, "Cut slopes grade the outside edge of the combined road network.", false);
        AddSlider(this, "Fill slope", model.FillSlopeAngle, 1f, "Fill slopes grade the outside edge of the combined road network.", false);

        // The handler is skipped while reading, because UpdateSectionDropdown sets SelectedIndex
        // from code.
        _sections.SelectionChanged += (_, index) =>
        {
            if (_reading) return;
            _sectionIndex = index;
            ReadRoad();
        };
        // Undo is recorded when editing starts, so the EditRoad call at the end passes recordUndo
        // false to avoid a second entry.
        _roadName.EditingStarted += (_, _) => _undo.RecordUndo("Rename road");
        _roadName.EditingEnded += (_, _) => EditRoad("Rename road", c => c.Name = _roadName.Text.Trim(), false);
        _junctionName.EditingStarted += (_, _) => _undo.RecordUndo("Rename crossing");
        _junctionName.EditingEnded += (_, _) => EditJunction("Rename crossing", j => j.Name = _junctionName.Text.Trim(), false);
        foreach (NumericalBinding n in new[] { _station, _left, _right, _crossfall, _elevation })
            n.PropertyChanged += SectionChanged;
        _bendRadius.PropertyChanged += (_, e) => { if (IsValueChange(e)) EditRoad("Change road bend", c => c.BendRadius = _bendRadius.CurrentValue); };
        // Booleans are not covered by IsValueChange, so this handler checks the Active property
        // itself. Switching it rewrites the whole selected section through ApplySection.
        _smooth.PropertyChanged += (_, e) => { if (!_reading && e.PropertyName == nameof(BooleanBinding.Active)) ApplySection(); };
        _cornerRadius.PropertyChanged += (_, e) =>
        { if (IsValueChange(e)) EditJunction("Change crossing radius", j => j.CornerRadius = _cornerRadius.CurrentValue); };
        _blendLength.PropertyChanged += (_, e) =>
        { if (IsValueChange(e)) EditJunction("Change crossing transition length", j => j.BlendLength = _blendLength.CurrentValue <= 0 ? null : _blendLength.CurrentValue); };
        _junctionElevation.PropertyChanged += (_, e) =>
        { if (IsValueChange(e) && _elevationOverride.Active) EditJunction("Change crossing elevation", j => j.Elevation = _junctionElevation.CurrentValue); };
        _elevationOverride.PropertyChanged += (_, e) =>
        {
            if (_reading || e.PropertyName != nameof(BooleanBinding.Active)) return;
            // Switching to Automatic stores null. Switching to Specified stores the current slider
            // value. Row visibility is set here because EditJunction only rebuilds lists and does
            // not call ReadJunction.
            EditJunction("Change crossing elevation mode", j => j.Elevation = _elevationOverride.Active ? _junctionElevation.CurrentValue : null);
            _junctionElevationRow.Visible = _elevationOverride.Active;
            NeedsLayout?.Invoke();
        };
        _model.PropertyChanged += OnModelChanged;
        _model.IntersectionsChanged += OnIntersectionsChanged;
        _terrain.UIRefreshRequested += OnHostRefresh;
        if (_viewport != null)
            _viewport.RoadSelectionChanged += OnViewportSelectionChanged;
        // The first refresh also runs intersection discovery, so crossings are listed without
        // pressing "Find crossings".
        Refresh(discoverIntersections: true);
        // Mirrors an existing viewport selection of this modifier into the panel without echoing
        // it back to the host.
        if (_viewport?.SelectedRoadModifierId == _model.Id)
            OnViewportSelectionChanged(this, EventArgs.Empty);
    }

    private void BuildRoadEditor()
    {
        _roadEditor.AddLabelAndControls("Road name", _roadName);
        _roadEditor.AddChild(_roadLength);
        // These sliders pass the default nameBinding true, so the panel's own bindings take the
        // label as their name.
        AddSlider(_roadEditor, "Bend radius", _bendRadius, 0.5f, "Fillet radius for bends along this centreline.");
        Extensions.AddVerticalSpace(_roadEditor, Settings.SpaceHalf).AddHeaderSecondary("Parametric cross section");
        _roadEditor.AddLabelAndControls("Section", _sections);
        _roadEditor.AddChild(_preview);
        AddSlider(_roadEditor, "Station", _station, 0.1f, $"Distance from the start of the centreline, in {_lengthSuffix}.");
        AddSlider(_roadEditor, "Left width", _left, 0.1f, "Distance from the centreline to the left road edge.");
        AddSlider(_roadEditor, "Right width", _right, 0.1f, "Distance from the centreline to the right road edge.");
        AddSlider(_roadEditor, "Crown", _crossfall, 0.1f, "Positive percent slopes down from the crown toward both edges.");
        AddSlider(_roadEditor, "Elevation", _elevation, 0.1f, "Offset above or below the guiding curve at this station.");
        _roadEditor.AddLabelAndControls("Transition", Toggle(_smooth, "Linear", "Smooth"));
        _roadEditor.AddChild(_sectionHint);
        _roadEditor.AddChild(ActionButton("Use default section", () =>
        {
            // Clearing all sections and the width override returns the road to the network
            // default. The selection then resets to the single default entry.
            EditRoad("Reset road cross sections", c =>
            {
                c.Sections.Clear();
                c.Width = null;
                c.Crossfall = 0;
            });
            _sectionIndex = 0;
            ReadRoad();
        }));
    }

    private void BuildJunctionEditor()
    {
        _junctionEditor.AddLabelAndControls("Name", _junctionName);
        _junctionEditor.AddChild(_junctionDescription);
        AddSlider(_junctionCornerRow, "Corner radius", _cornerRadius, 0.5f, "Overrides the curb-return radius at this crossing only.");
        AddSlider(_junctionBlendRow, "Grade blend", _blendLength, 0.5f, "Length of the smooth vertical approach transition into this crossing. Zero follows the network default.");
        // Both rows drive the same _blendLength binding. ReadJunction shows only one of them and
        // renames the binding to match.
        AddSlider(_junctionTransitionRow, "Transition length", _blendLength, 0.5f, "Distance on each side used to blend road width, crown and elevation. The total transition spans twice this length, limited by the available approaches. Zero restores the automatic length.");
        _junctionEditor.AddChild(_junctionCornerRow);
        _junctionEditor.AddChild(_junctionBlendRow);
        _junctionEditor.AddChild(_junctionTransitionRow);
        _junctionEditor.AddLabelAndControls("Elevation", Toggle(_elevationOverride, "Automatic", "Specified"));
        AddSlider(_junctionElevationRow, "Target Z", _junctionElevation, 0.1f, "Absolute crossing elevation when Specified is selected.");
        _junctionEditor.AddChild(_junctionElevationRow);
        _junctionEditor.AddChild(ActionButton("Reset crossing", () =>
        {
            // Does nothing when no crossing is selected.
            if (!_junctionId.HasValue) return;
            _undo.RecordUndo("Reset crossing");
            _applying = true;
            // Removing the override puts the crossing back on computed values. _applying keeps
            // OnModelChanged from refreshing mid-call.
            try { _model.RemoveIntersectionOverride(_junctionId.Value); }
            finally { _applying = false; }
            ReadJunction();
        }));
    }


    /// <summary>
    /// Network default sliders pass nameBinding false, so the model's own binding names are left
    /// alone.
    /// </summary>
    private void AddSlider(StackPanel target, string name, NumericalBinding binding, float step, string tooltip, bool nameBinding = true)
    {
        if (nameBinding) binding.Name = name;
        target.AddLabelAndSlider(name, binding, out Slider slider, new UnitBinding { Unit = binding.Unit }, step, tooltip);
        slider.InteractionStarted += (_, _) =>
        {
            // Only the first of any overlapping interactions records undo, labelled with the
            // slider name in lower case, for example "Change left width".
            if (_gestureDepth++ == 0)
                _undo.RecordUndo("Change " + name.ToLowerInvariant());
        };
        // Clamped at zero, so an unmatched end event cannot leave a negative depth that would
        // suppress later undo entries.
        slider.InteractionEnded += (_, _) => _gestureDepth = Math.Max(0, _gestureDepth - 1);
    }

    private void SectionChanged(object? sender, PropertyChangedEventArgs e) { if (IsValueChange(e)) ApplySection(); }

    /// <summary>
    /// True only for CurrentValue changes made outside ReadRoad or ReadJunction. Range or name
    /// updates therefore never trigger edits.
    /// </summary>
    private bool IsValueChange(PropertyChangedEventArgs e) => !_reading && e.PropertyName == nameof(NumericalBinding.CurrentValue);

    /// <summary>
    /// Builds a section from the five bindings and the transition toggle, then replaces the
    /// selected section with it. The station is clamped to the centreline length first. On a
    /// rejected station, only the hint text changes.
    /// </summary>
    private void ApplySection()
    {
        CorridorCurveData? current = _model.GetCurve(_curveId);
        if (current == null) return;
        List<CorridorSectionData> sections = current.Sections.OrderBy(s => s.Station).ToList();
        double length = Math.Max(0, _model.CenterlineLength(_curveId));
        double station = Math.Clamp(_station.CurrentValue, 0, length);
        // Rejects a station within 0.001 of another section's station. For example, with sections
        // at 0 and 50, moving section 1 to 0.0005 is refused.
        if (sections.Where((_, index) => index != _sectionIndex).Any(s => Math.Abs(s.Station - station) < 0.001))
        {
            _sectionHint.Text = "Each section needs a distinct station.";
            return;
        }
        // On a closed road, station 0 and the full length meet. With length 200 and another
        // section at 0, a station of 200 gives |200 − 0| − 200 = 0 and is refused.
        if (_model.IsCenterlineClosed(_curveId) && sections.Where((_, index) => index != _sectionIndex)
            .Any(s => s.Station <= length && Math.Abs(Math.Abs(s.Station - station) - length) < 0.001))
        {
            _sectionHint.Text = "On a closed road, station 0 and full length are the same point.";
            return;
        }
        CorridorSectionData section = new()
        {
            Station = station,
            LeftWidth = _left.CurrentValue,
            RightWidth = _right.CurrentValue,
            Crossfall = _crossfall.CurrentValue / 100,
            ElevationOffset = _elevation.CurrentValue,
            TransitionToNext = _smooth.Active ? CorridorSectionTransition.Smooth : CorridorSectionTransition.Linear
        };
        EditRoad("Change road section", curve =>
        {
            // Runs on EditRoad's clone. With no sections the new one becomes the first. Otherwise
            // the selected section is found in sorted order and replaced at its raw list position.
            List<CorridorSectionData> ordered = curve.Sections.OrderBy(s => s.Station).ToList();
            if (ordered.Count == 0) curve.Sections.Add(section);
            else
            {
                CorridorSectionData selected = ordered[Math.Clamp(_sectionIndex, 0, ordered.Count - 1)];
                curve.Sections[curve.Sections.IndexOf(selected)] = section;
            }
        });
        // Editing the station can change the sort order, so the index is looked up again by the
        // exact station value that was just stored.
        _sectionIndex = _model.GetCurve(_curveId)!.Sections.OrderBy(s => s.Station).ToList().FindIndex(s => s.Station == station);
        UpdateSectionDropdown();
        UpdatePreview();
        _removeSection.IsEnabled = true;
        _sectionHint.Text = "Sections interpolate along the centreline.";
    }

    /// <summary>
    /// Adds a section at the middle of the largest gap between existing stations. It is seeded from
    /// the cross section already interpolated there, so the road shape does not change until
    /// edited. Centrelines of 0.002 or less are ignored.
    /// </summary>
    internal void AddSection()
    {
        CorridorCurveData? current = _model.GetCurve(_curveId);
        if (current == null) return;
        double length = _model.CenterlineLength(_curveId);
        if (length <= 0.002) return;
        bool closed = _model.IsCenterlineClosed(_curveId);
        // Only stations inside [0, length] count. On a closed road a station equal to length
        // counts as 0, and duplicates are merged.
        List<double> existing = current.Sections.Select(s => s.Station).Where(s => s >= 0 && s <= length)
            .Select(s => closed && s == length ? 0 : s).Distinct().OrderBy(s => s).ToList();
        // A road with no sections is treated as having one at 0, so the first added section lands
        // at the far end of an open road.
        if (existing.Count == 0) existing.Add(0);
        List<(double s, double gap)> gaps = new();
        if (closed)
        {
            for (int i = 0; i < existing.Count; ++i)
            {
                // Closed roads wrap around: with length 100 and stations [0, 30], the gaps are 30
                // (middle 15) and 70 (middle 65), so 65 is chosen.
                double next = i + 1 < existing.Count ? existing[i + 1] : existing[0] + length;
                double gap = next - existing[i];
                if (gap > 0.002) gaps.Add(((existing[i] + gap * 0.5) % length, gap));
            }
        }
        else
        {
            // Open roads place the leading and trailing gaps at the ends, not their midpoints.
            // With length 100 and stations [20, 60], the candidates are (0, gap 20), (40, gap 40)
            // and (100, gap 40). The sort is stable, so the tie goes to 40.
            if (existing[0] > 0.001) gaps.Add((0, existing[0]));
            for (int i = 1; i < existing.Count; ++i) gaps.Add(((existing[i - 1] + existing[i]) * 0.5, existing[i] - existing[i - 1]));
            if (length - existing[^1] > 0.001) gaps.Add((length, length - existing[^1]));
        }
        if (gaps.Count == 0) return;
        double nextStation = gaps.OrderByDescending(p => p.gap).First().s;
        CorridorSectionData newSection = _model.CrossSectionAt(_curveId, nextStation);
        newSection.Station = nextStation;
        EditRoad("Add road section", curve =>
        {
            // A road on the default section first gets an explicit section at station 0, so the
            // default shape stays pinned at the start.
            if (curve.Sections.Count == 0) curve.Sections.Add(_model.CrossSectionAt(_curveId, 0));
            curve.Sections.Add(newSection);
        });
        _sectionIndex = _model.GetCurve(_curveId)!.Sections.OrderBy(s => s.Station).ToList().FindIndex(s => s.Station == nextStation);
        ReadRoad();
    }

    internal void RemoveSection()
    {
        // Removes the section at the sorted index, or nothing when the road has no sections. The
        // selection then steps back one position.
        EditRoad("Remove road section", curve =>
        {
            List<CorridorSectionData> ordered = curve.Sections.OrderBy(s => s.Station).ToList();
            if (ordered.Count > 0) curve.Sections.Remove(ordered[Math.Clamp(_sectionIndex, 0, ordered.Count - 1)]);
        });
        _sectionIndex = Math.Max(0, _sectionIndex - 1);
        ReadRoad();
    }

    /// <summary>
    /// Undo is recorded before anything changes. Host curve cleanup, model removal and viewport
    /// deselection all run while _applying is set, followed by a single Refresh. That refresh
    /// selects the first remaining road unless _selectionCleared is set.
    /// </summary>
    private void RemoveRoad()
    {
        if (_curveId == Guid.Empty) return;
        _undo.RecordUndo("Remove road");
        _applying = true;
        try
        {
            _terrain.CleanUpRoadCurves(new[] { _curveId });
            _model.RemoveCurve(_curveId);
            _viewport?.ClearRoadSelection();
            _curveId = Guid.Empty;
            _sectionIndex = 0;
        }
        finally { _applying = false; }
        Refresh();
    }

    /// <summary>
    /// Shared road mutation path. The change runs on a clone of the curve data, the clone goes to
    /// UpdateCurveAttributes, and the viewport is told the parameters changed. Only the lists are
    /// rebuilt afterwards, so callers that need fresh control values call ReadRoad or UpdatePreview
    /// themselves.
    /// </summary>
    private void EditRoad(string description, Action<CorridorCurveData> change, bool recordUndo = true)
    {
        if (_reading || _applying) return;
        CorridorCurveData? current = _model.GetCurve(_curveId);
        if (current == null) return;
        if (recordUndo && _gestureDepth == 0) _undo.RecordUndo(description);
        CorridorCurveData copy = current.Clone();
        change(copy);
        _applying = true;
        try { _model.UpdateCurveAttributes(_curveId, copy); _viewport?.RoadParametersChanged(_model.Id, _curveId); }
        finally { _applying = false; }
        RefreshLists();
    }

    private void EditJunction(string description, Action<CorridorIntersectionData> change, bool recordUndo = true)
    {
        if (_reading || _applying || !_junctionId.HasValue) return;
        if (recordUndo && _gestureDepth == 0) _undo.RecordUndo(description);
        // When the crossing has no override yet, a new one keyed to the selected junction is
        // created, so the first edit also creates the override.
        CorridorIntersectionData? current = _model.GetIntersectionOverride(_junctionId.Value) ??
                                            new CorridorIntersectionData { JunctionId = _junctionId.Value };
        change(current);
        _applying = true;
        try { _model.UpdateIntersection(current); }
        finally { _applying = false; }
        RefreshLists();
    }

    /// <summary>
    /// Unknown curve ids are ignored. notifyHost is false when the request came from the viewport,
    /// which avoids echoing the selection back.
    /// </summary>
    internal void SelectRoad(Guid curveId, bool notifyHost = true)
    {
        if (_model.GetCurve(curveId) == null) return;
        _curveId = curveId;
        _junctionId = null;
        _selectionCleared = false;
        _sectionIndex = 0;
        if (notifyHost)
        {
            if (_viewport != null) _viewport.SelectRoad(_model.Id, curveId);
            else _terrain.SelectObjects(new[] { curveId });
        }
        Refresh();
    }

    internal void SelectJunction(ulong id, bool notifyHost = true)
    {
        // The id must belong to a discovered intersection. Host notification exists only through
        // the viewport adapter.
        if (!_model.Intersections.Any(j => j.Id == id)) return;
        _junctionId = id;
        _curveId = Guid.Empty;
        _selectionCleared = false;
        if (notifyHost) _viewport?.SelectIntersection(_model.Id, id);
        Refresh();
    }

    private void OnViewportSelectionChanged(object? sender, EventArgs e)
    {
        if (_viewport == null) return;
        // A different modifier is selected in the viewport. Both selections are cleared, and
        // _selectionCleared stops Refresh from picking the first road.
        if (_viewport.SelectedRoadModifierId != _model.Id)
        {
            _curveId = Guid.Empty;
            _junctionId = null;
            _selectionCleared = true;
            Refresh();
            return;
        }
        // A selected intersection takes priority over a road. When neither is set, the panel keeps
        // its current selection.
        if (_viewport.SelectedIntersectionId is ulong id) SelectJunction(id, notifyHost: false);
        else if (_viewport.SelectedRoadCurveId != Guid.Empty) SelectRoad(_viewport.SelectedRoadCurveId, notifyHost: false);
    }

    private void OnHostRefresh(object? sender, EventArgs e) => Refresh();

    private void OnIntersectionsChanged(object? sender, EventArgs e)
    {
        _discoveryError = "";
        Refresh();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes made by this panel, or raised during a refresh, are already handled by the
        // caller.
        if (_applying || _refreshing || _disposed) return;
        Refresh();
    }

    /// <summary>
    /// Optionally re-runs intersection discovery first. It then drops selections that no longer
    /// exist, rebuilds the lists, reads both editors, and updates the summary and diagnostic
    /// labels.
    /// </summary>
    public void Refresh(bool discoverIntersections = false)
    {
        if (_disposed || _refreshing) return;
        _refreshing = true;
        try
        {
            if (discoverIntersections && _model.HasCurves)
            {
                // Discovery exceptions are kept as text for the diagnostic tooltip instead of
                // propagating to the caller.
                try { _model.RefreshIntersections(); _discoveryError = ""; }
                catch (Exception ex) { _discoveryError = ex.Message; }
            }
            if (_curveId != Guid.Empty && _model.GetCurve(_curveId) == null) _curveId = Guid.Empty;
            if (_junctionId.HasValue && !_model.Intersections.Any(j => j.Id == _junctionId)) _junctionId = null;
            // With nothing selected and no explicit clear, the first road is selected so the
            // editor is not empty.
            if (!_selectionCleared && _curveId == Guid.Empty && _junctionId == null && _model.Curves.Count > 0)
                _curveId = _model.Curves[0].CurveId;
            RefreshLists();
            ReadRoad();
            ReadJunction();
            string summary = _model.HasCurves
                ? $@"{_model.CurveCount} roads · {_model.Intersections.Count} crossings"
                : "Add centreline curves to create roads.";
            // Area is appended only after a solve has produced a positive road area.
            if (_model.LastRoadArea > 0)
                summary += $" · {_model.LastRoadArea:N0} {_areaSuffix}";
            _summary.Text = summary;
            string detail = string.IsNullOrEmpty(_discoveryError) ? _model.LastError : _discoveryError;
            _diagnostic.Visible = !string.IsNullOrEmpty(detail);
            // The label shows a short notice, and the full message goes into its tooltip.
            _diagnostic.Text = _diagnostic.Visible ? "Road network needs attention (hover for details)." : "";
            _diagnostic.TooltipText = detail;
            _summary.TooltipText = string.IsNullOrEmpty(_model.LastError)
                ? $@"Road {_model.LastRoadArea:N1} {_areaSuffix}; cut {_model.LastCutArea:N1} {_areaSuffix}; fill {_model.LastFillArea:N1} {_areaSuffix}. Last solve {_model.LastMilliseconds:N0} ms."
                : _model.LastError;
            NeedsLayout?.Invoke();
            MarkDirty();
        }
        finally { _refreshing = false; }
    }

    private void RefreshLists()
    {
        // The key covers each road's id and name plus the selected id, so renaming, adding,
        // removing or changing the selection rebuilds the buttons and moves the highlight.
        string requested = string.Join("|", _model.Curves.Select(c => $"{c.CurveId}:{c.Name}")) + _curveId;
        if (requested != _roadListSignature)
        {
            _roadListSignature = requested;
            Clear(_roads);
            for (int i = 0; i < _model.Curves.Count; ++i)
            {
                CorridorCurveData curve = _model.Curves[i];
                Button button = ActionButton(string.IsNullOrWhiteSpace(curve.Name) ? $"Road {i + 1}" : curve.Name,
                    () => SelectRoad(curve.CurveId));
                button.TooltipText = "Select this road and edit its cross sections. Its centreline remains editable in the viewport.";
                if (curve.CurveId == _curveId)
                    button.OffColor = StyleManager.GetColor(ColorKey.InteractiveEnabled);
                _roads.AddChild(button);
            }
            _roads.IsScrollable = _model.CurveCount > 5;
            // Beyond five roads the list scrolls at a fixed height of five button heights and four
            // half spacings.
            _roads.FixedHeight = _model.CurveCount <= 5 ? null : Settings.SliderHeight * 5 + Settings.SpaceHalf * 4;
        }

        // The crossing key includes arm counts and override names. The list is also rebuilt when
        // the panel is empty.
        string crossingRequested = string.Join("|", _model.Intersections.Select(j => $"{j.Id}:{j.ArmCount}:{_model.GetIntersectionOverride(j.Id)?.Name}")) + _junctionId;
        if (crossingRequested != _junctionListSignature || _crossings.Children.Count == 0)
        {
            _junctionListSignature = crossingRequested;
            Clear(_crossings);
            int counter = 0;
            foreach (CorridorJunction junction in _model.Intersections)
            {
                CorridorIntersectionData? changes = _model.GetIntersectionOverride(junction.Id);
                // The counter only advances for unnamed crossings. With one named and two unnamed
                // T junctions, the defaults read "T / Y junction 1" and "T / Y junction 2".
                string name = string.IsNullOrWhiteSpace(changes?.Name) ? $"{KindName(junction.ArmCount)} {++counter}" : changes.Name!;
                Button button = ActionButton(name, () => SelectJunction(junction.Id));
                if (junction.Id == _junctionId)
                    button.OffColor = StyleManager.GetColor(ColorKey.InteractiveEnabled);
                button.TooltipText = $"{junction.ArmCount} connected approaches. Select the viewport marker or this row to edit.";
                _crossings.AddChild(button);
            }
            // Placeholder shown when no crossings exist.
            if (counter == 0 && _model.Intersections.Count == 0)
                _crossings.AddChild(Text("Connected roads create crossings automatically."));
            _crossings.IsScrollable = _model.Intersections.Count > 5;
            _crossings.FixedHeight = _model.Intersections.Count <= 5 ? null : Settings.SliderHeight * 5 + Settings.SpaceHalf * 4;
        }
    }

    /// <summary>
    /// Pushes the selected road's values into the controls while _reading is set. The editor stays
    /// hidden when no road is selected or a crossing is selected.
    /// </summary>
    private void ReadRoad()
    {
        CorridorCurveData? current = _model.GetCurve(_curveId);
        _roadEditor.Visible = current != null && _junctionId == null;
        if (current == null) return;
        _reading = true;
        try
        {
            _roadName.Text = current.Name ?? "";
            double length = _model.CenterlineLength(_curveId);
            // The count shows at least 1, because a road without sections still uses the default
            // section.
            _roadLength.Text = $"Centreline {length:N1} {_lengthSuffix} · {Math.Max(1, current.Sections.Count)} section(s)";
            // The station range follows the centreline length, so the slider cannot go past the
            // road end.
            _station.MaxAllowedValue = _station.MaxValue = Math.Max(0, length);
            UpdateSectionDropdown();
            List<CorridorSectionData> sections = current.Sections.OrderBy(s => s.Station).ToList();
            _sectionIndex = Math.Clamp(_sectionIndex, 0, Math.Max(0, sections.Count - 1));
            // Without explicit sections, the control values come from the road's cross section at
            // station 0 with the network width.
            CorridorSectionData s = sections.Count == 0 ? current.CrossSectionAt(0, _model.Width.CurrentValue) : sections[_sectionIndex];
            _station.CurrentValue = s.Station;
            ReadValue(_left, s.LeftWidth);
            ReadValue(_right, s.RightWidth);
            ReadValue(_crossfall, s.Crossfall * 100);
            ReadValue(_elevation, s.ElevationOffset);
            ReadValue(_bendRadius, current.BendRadius);
            _smooth.Active = s.TransitionToNext == CorridorSectionTransition.Smooth;
            // Removal is only offered when there are explicit sections to remove.
            _removeSection.IsEnabled = sections.Count > 0;
            _sectionHint.Text = sections.Count == 0 ? "This road inherits the network width. Edit to customize." : "Sections interpolate along the centreline.";
            UpdatePreview();
        }
        finally { _reading = false; }
    }

    private void UpdateSectionDropdown()
    {
        CorridorCurveData? current = _model.GetCurve(_curveId);
        if (current == null) return;
        // Labels follow sorted station order to match _sectionIndex. A road with no sections shows
        // a single "Default section" entry.
        List<string> labels = current.Sections.OrderBy(s => s.Station)
            .Select(s => $"Station {s.Station:N1} {_lengthSuffix}").ToList();
        if (labels.Count == 0) labels.Add("Default section");
        _sections.SetItems(labels);
        _sections.SelectedIndex = Math.Clamp(_sectionIndex, 0, labels.Count - 1);
    }

    private void UpdatePreview()
    {
        // Copies the current binding values, converting crossfall from percent to a fraction as
        // ApplySection does.
        _preview.LeftWidth = _left.CurrentValue;
        _preview.RightWidth = _right.CurrentValue;
        _preview.Crossfall = _crossfall.CurrentValue / 100;
        _preview.ElevationOffset = _elevation.CurrentValue;
        _preview.MarkDirty();
    }

    /// <summary>
    /// Fills the crossing editor while _reading is set. Two-arm transitions show the transition
    /// length row, and other crossings show the corner and grade blend rows.
    /// </summary>
    private void ReadJunction()
    {
        _junctionEditor.Visible = _junctionId.HasValue;
        if (!_junctionId.HasValue) return;
        CorridorJunction? junction = _model.Intersections.FirstOrDefault(j => j.Id == _junctionId.Value);
        if (junction == null) return;
        CorridorIntersectionData? changes = _model.GetIntersectionOverride(junction.Id);
        _reading = true;
        try
        {
            _junctionName.Text = changes?.Name ?? "";
            _junctionDescription.Text = $"{KindName(junction.ArmCount)} · {junction.ArmCount} approaches";
            // Notes when the override length exceeds what the approaches allow by more than
            // 0.000001.
            if (junction.IsTransition && changes?.BlendLength > junction.TransitionLength + 0.000001)
                _junctionDescription.Text += $" · limited to {junction.TransitionLength:N1} {_lengthSuffix} per side by the approaches";
            _junctionCornerRow.Visible = !junction.IsTransition;
            _junctionBlendRow.Visible = !junction.IsTransition;
            _junctionTransitionRow.Visible = junction.IsTransition;
            _blendLength.Name = junction.IsTransition ? "Transition length" : "Grade blend";
            ReadValue(_cornerRadius, _model.IntersectionCornerRadius(junction.Id));
            // Falls back to the junction's transition length for transitions, or the network blend
            // otherwise, when no override length is set.
            ReadValue(_blendLength, changes?.BlendLength ?? (junction.IsTransition ? junction.TransitionLength : _model.JunctionBlend.CurrentValue));
            _elevationOverride.Active = changes?.Elevation != null;
            _junctionElevationRow.Visible = _elevationOverride.Active;
            // Uses the override elevation when one exists, otherwise the computed junction Z.
            double elevation = changes?.Elevation ?? junction.Z;
            // Keeps the range at least −100 to 100 and at least 20 beyond the value. An elevation
            // of 250 gives a range of −100 to 270.
            _junctionElevation.MinValue = _junctionElevation.MinAllowedValue = Math.Min(-100, elevation - 20);
            _junctionElevation.MaxValue = _junctionElevation.MaxAllowedValue = Math.Max(100, elevation + 20);
            _junctionElevation.CurrentValue = elevation;
        }
        finally { _reading = false; }
    }

    public override void Dispose()
    {
        // A second call returns immediately. _disposed also turns later Refresh and OnModelChanged
        // calls into no-ops.
        if (_disposed) return;
        _disposed = true;
        _model.PropertyChanged -= OnModelChanged;
        _model.IntersectionsChanged -= OnIntersectionsChanged;
        _terrain.UIRefreshRequested -= OnHostRefresh;
        if (_viewport != null)
            _viewport.RoadSelectionChanged -= OnViewportSelectionChanged;
        base.Dispose();
    }

    /// <summary>
    /// Display kind from the arm count. Any count other than 2, 3 or 4 is shown as "N-way
    /// crossing".
    /// </summary>
    private static string KindName(int arms) => arms switch
    {
        2 => "Transition",
        3 => "T / Y junction",
        4 => "4-way crossing",
        _ => $"{arms}-way crossing"
    };

    private static Label Text(string text) => new(text) { IsEditable = false, HorizontalAlignment = HorizontalAlignment.Stretch };
    private static StackPanel Column() => new() { Orientation = Orientation.Vertical, Spacing = Settings.SpaceHalf, HorizontalAlignment = HorizontalAlignment.Stretch };
    private static StackPanel Row() => new() { Orientation = Orientation.Horizontal, Spacing = Settings.SpaceHalf, HorizontalAlignment = HorizontalAlignment.Stretch };

    private static Button ActionButton(string text, Action action)
    {
        var b = ButtonExtensions.CreateStandardButton(text, _ => action(), null);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.FixedHeight = Settings.SliderHeight;
        return b;
    }

    private static SegmentedToggle Toggle(BooleanBinding binding, string left, string right) =>
        new()
        {
            Binding = binding,
            FixedHeight = Settings.SliderHeight,
            LeftContent = Text(left),
            RightContent = Text(right)
        };

    private static NumericalBinding Number(double initial, double min, double max, Unit unit) =>
        new()
        {
            CurrentValue = initial,
            MinValue = min,
            MaxValue = max,
            MinAllowedValue = min,
            MaxAllowedValue = max,
            Unit = unit
        };

    /// <summary>
    /// Widens the binding's range to include the value before assigning it. A left width of 50
    /// raises the 40 maximum to 50. Ranges are never narrowed back.
    /// </summary>
    private static void ReadValue(NumericalBinding binding, double value)
    {
        if (value < binding.MinValue) binding.MinAllowedValue = binding.MinValue = value;
        if (value > binding.MaxValue) binding.MaxAllowedValue = binding.MaxValue = value;
        binding.CurrentValue = value;
    }

    private static void Clear(StackPanel panel)
    {
        // Children are disposed before being removed, because the rebuilt buttons replace them
        // entirely.
        foreach (Control child in panel.Children.ToArray()) child.Dispose();
        panel.Children.Clear();
    }
}
