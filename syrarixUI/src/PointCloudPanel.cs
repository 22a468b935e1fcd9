/*
 * Builds a vertical inspector panel that shows either a prompt or editing controls for the point
 * clouds the adapter reports as selected. RefreshUI reads the selection and its stored appearance,
 * writes them into the bindings under the _isRefreshing guard so the change handlers stay quiet,
 * and then pushes the result once without the persist flag. User edits reach ApplyAppearance
 * through binding handlers: slider drags send non-persisted updates, and the end of an interaction
 * or a mode, gradient or class color change sends a persisted one. Class rows are built only when
 * Class mode needs them. A timed width animation, advanced by UpdateAnimation, keeps every
 * appearance row and class row on one shared label column.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Drawing;
using System.Reactive.Linq;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;

namespace syrarix.UI
{
	public class PointCloudPanel : StackPanel
	{
		/// <summary>
		/// Top of the spacing slider's range; UpdatePrecisionRange sets it again before each load.
		/// A spacing of zero means no thinning, because GetPrecisionSpacing and
		/// EstimateFilteredPointCount treat zero as the full point count.
		/// </summary>
		private const double MaxPrecisionSpacing = 5;
		private const double PrecisionSpacingIncrement = 0.1;
		/// <summary>
		/// Used when a stored size is NaN, infinite or not positive; other sizes are clamped to
		/// MinPointSize..MaxPointSize by NormalizePointSize.
		/// </summary>
		private const double DefaultPointSize = 0.5;
		private const double MinPointSize = 0.1;
		private const double MaxPointSize = 5;
		private const double PointSizeIncrement = 0.1;
		/// <summary>
		/// Seconds a label column width change takes; UpdateAnimation divides elapsed time by this
		/// to get progress from 0 to 1.
		/// </summary>
		private const float LabelWidthAnimationDuration = 0.22f;

		private readonly IPointCloudAdapter _adapter;
		private readonly IGlobalSettings _settings;

		/// <summary>
		/// True while the panel writes binding values itself; every change handler returns early
		/// while it is set, so loading values never calls ApplyAppearance or persists anything.
		/// </summary>
		private bool _isRefreshing;
		/// <summary>
		/// Set once class rows exist so EnsureClassificationsLoaded skips the adapter query;
		/// ResetClassRows clears it.
		/// </summary>
		private bool _classificationRowsLoaded;
		/// <summary>
		/// Widest measured class label plus padding, or 0 when there are no class rows;
		/// GetTargetAppearanceLabelColumnWidth uses it only in Class mode and only when positive.
		/// </summary>
		private float _classLabelColumnWidth;
		private DateTime _labelColumnAnimationStart;
		private bool _isLabelColumnAnimating;

		/// <summary>
		/// RefreshUI keeps exactly one of these two panels visible: the prompt when nothing is
		/// selected, the editors otherwise.
		/// </summary>
		private readonly StackPanel _emptyState;
		private readonly StackPanel _editState;
		private readonly StackPanel _classColorRows;
		private readonly Label _selectedCountLabel;
		private readonly Label _pointCountValue;
		private readonly Button _nextContextBtn;

		public Action RequestActivate { get; set; }
		public Action RequestNextContext { get; set; }

		/// <summary>
		/// Only shows or hides the header chevron; the click itself is forwarded through
		/// RequestNextContext.
		/// </summary>
		public void SetMultiContextMode(bool active)
		{
			_nextContextBtn.Visible = active;
			MarkDirty();
		}

		/// <summary>
		/// Values 0 to 2 are the toggle segments, turned into PointCloudDisplayMode by
		/// GetDisplayMode after rounding and clamping.
		/// </summary>
		private readonly NumericalBinding _displayMode = new()
		{
			MinValue = 0,
			MaxValue = 2,
			CurrentValue = 0,
			Increment = 1
		};

		private readonly NumericalBinding _precisionSpacing = new()
		{
			MinAllowedValue = 0,
			MinValue = 0,
			MaxValue = MaxPrecisionSpacing,
			CurrentValue = 0,
			Increment = PrecisionSpacingIncrement,
			Unit = Unit.None
		};

		private readonly Slider _precisionSlider;

		private readonly NumericalBinding _pointSize = new()
		{
			MinAllowedValue = MinPointSize,
			MinValue = MinPointSize,
			MaxValue = MaxPointSize,
			CurrentValue = DefaultPointSize,
			Increment = PointSizeIncrement,
			Unit = Unit.None
		};

		private readonly Slider _pointSizeSlider;
		private readonly GradientBinding _elevationGradient = GradientDefaults.CreatePointCloudElevation();
		/// <summary>
		/// One binding per class code. Each has OnClassColorChanged attached, and every path that
		/// removes a binding detaches it first.
		/// </summary>
		private readonly Dictionary<int, ColorBinding> _classColorBindings = [];
		/// <summary>
		/// Class colors from the adapter's last appearance; GetClassColors starts from these so
		/// codes with no row keep their stored color.
		/// </summary>
		private readonly Dictionary<int, global::System.Drawing.Color> _appearanceClassColors = [];
		/// <summary>
		/// Kept so MarkLabelColumnRowsDirty can reach every appearance row while the label column
		/// animates.
		/// </summary>
		private readonly List<PointCloudControlRow> _appearanceRows = [];

		private IReadOnlyList<PointCloudSelectionInfo> _selectedClouds = Array.Empty<PointCloudSelectionInfo>();
		/// <summary>
		/// All three widths start equal, so no animation runs until a different target is
		/// requested.
		/// </summary>
		private float _animatedLabelColumnWidth = Settings.LabelWidth;
		private float _labelColumnAnimationStartWidth = Settings.LabelWidth;
		private float _labelColumnAnimationTargetWidth = Settings.LabelWidth;

		public PointCloudPanel(IPointCloudAdapter adapter, IGlobalSettings settings)
		{
			_adapter = adapter;
			_settings = settings;
			_elevationGradient.Unit = settings.UnitSystem.Unit;

			// Handlers are attached before any control exists; they depend on _selectedClouds,
			// which stays empty until RefreshUI, so early events send nothing to the adapter.
			_displayMode.PropertyChanged += OnDisplayModeChanged;
			_precisionSpacing.PropertyChanged += OnPrecisionSpacingChanged;
			_pointSize.PropertyChanged += OnPointSizeChanged;
			_elevationGradient.PropertyChanged += OnGradientChanged;

			Orientation = Orientation.Vertical;
			Spacing = Settings.ContentSpacing;

			Extensions.AddVerticalSpace(this, Settings.SpaceHalf);
			var header = new StackPanel { Orientation = Orientation.Horizontal, ChildAlignment = LayoutAlignment.Center };
			header.AddChild(new Label("POINT CLOUD") { Font = LabelFont.Header, IsEditable = false });
			var btnIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.chevron.right.svg");
			btnIcon.TintColor = StyleManager.GetColor(ColorKey.TextPrimary);
			btnIcon.FixedWidth = 10;
			btnIcon.FixedHeight = 10;
			btnIcon.VerticalAlignment = VerticalAlignment.Center;
			_nextContextBtn = new Button(btnIcon)
			{
				FixedHeight = 22,
				FixedWidth = 22,
				Padding = new Padding(3),
				OffColor = SKColors.Transparent,
				Visible = false
			};
			// The delegate is read at click time, so RequestNextContext can be assigned after
			// construction.
			_nextContextBtn.Clicked.Subscribe(_ => RequestNextContext?.Invoke());
			header.AddChild(_nextContextBtn);
			AddChild(header);
			Extensions.AddVerticalSpace(this, Settings.SpaceSingle);

			_emptyState = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			_emptyState.AddChild(new Label("Select a point cloud to inspect and colorize it.")
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				Alignment = TextAlignment.Center,
				OverrideTextColor = StyleManager.CurrentTheme.IsDarkMode ? 
					new SKColor(160, 160, 160) :
					SKColors.Gray,
				Padding = new Padding(0, 10, 0, 10)
			});
			AddChild(_emptyState);

			_editState = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Spacing = Settings.ContentSpacing,
				Visible = false
			};

			_selectedCountLabel = new Label("")
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				Alignment = TextAlignment.Center,
				OverrideTextColor = StyleManager.CurrentTheme.IsDarkMode ?
					new SKColor(160, 160, 160) :
					SKColors.Gray,
				Padding = new Padding(0, 2, 0, 2),
				Visible = false
			};
			_editState.AddChild(_selectedCountLabel);

			Extensions.AddVerticalSpace(_editState, Settings.SpaceSingle);

			Extensions.AddHeaderSecondary(_editState, Strings.Appearance_Label);

			// The segment order RGB, Elevation, Class matches the values GetDisplayMode casts to
			// PointCloudDisplayMode, so reordering these labels changes which mode each segment
			// selects.
			var displayModeToggle = new SegmentedToggle(_displayMode, new Control[]
			{
				CreateToggleLabel("RGB"),
				CreateToggleLabel("Elevation"),
				CreateToggleLabel("Class")
			})
			{
				FixedHeight = Settings.SliderHeight,
			};
			_editState.AddChild(displayModeToggle);

			Extensions.AddVerticalSpace(_editState, Settings.SpaceHalf);

			_pointSizeSlider = new Slider(_pointSize)
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = Settings.SliderHeight
			};
			// Automatic increments are turned off so the slider steps by exactly the 0.1
			// point-size increment.
			_pointSizeSlider.AutoAdjustIncrement = false;
			_pointSizeSlider.Increment = (float)PointSizeIncrement;
			_pointSizeSlider.DecimalPlaces = 1;
			_pointSizeSlider.DisplayUnit = _settings.UnitSystem;
			_pointSizeSlider.InteractionEnded += OnPointSizeInteractionEnded;
			_editState.AddChild(CreateAppearanceRow("Point size", _pointSizeSlider));

			_precisionSlider = new Slider(_precisionSpacing)
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = Settings.SliderHeight
			};
			// As with point size, the spacing slider steps by the fixed 0.1 increment.
			_precisionSlider.AutoAdjustIncrement = false;
			_precisionSlider.Increment = (float)PrecisionSpacingIncrement;
			_precisionSlider.DecimalPlaces = -1;
			_precisionSlider.DisplayUnit = _settings.UnitSystem;
			_precisionSlider.InteractionEnded += OnPrecisionInteractionEnded;
			_editState.AddChild(CreateAppearanceRow("Spacing", _precisionSlider));

			var elevationGradientControl = new GradientControl(_elevationGradient)
			{
				FixedHeight = Settings.SliderHeight,
				CornerRadius = 4,
				OnRequestEdit = stop => _settings.EditColor(stop),
				PresetProvider = GradientPresets.GetPointCloudElevationPresets
			};

			_classColorRows = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Spacing = Settings.ContentSpacing,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};

			// Content is registered only for Elevation and Class, keyed by those enum values, so
			// RGB mode adds no rows under the sliders.
			var colorModeRows = new SwapPanel(_displayMode, Settings.ContentSpacing, 3);
			var elevationRows = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Spacing = Settings.ContentSpacing,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			elevationRows.AddChild(CreateAppearanceRow("Gradient", elevationGradientControl));

			var classRows = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Spacing = Settings.ContentSpacing,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			classRows.AddChild(_classColorRows);

			colorModeRows.AddPanelContent((int)PointCloudDisplayMode.Elevation, elevationRows);
			colorModeRows.AddPanelContent((int)PointCloudDisplayMode.Class, classRows);
			_editState.AddChild(colorModeRows);

			Extensions.AddVerticalSpace(_editState, Settings.SpaceSingle);

			_pointCountValue = new Label("")
			{
				IsEditable = false,
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Center,
				Alignment = TextAlignment.Right,
				OverrideTextColor = StyleManager.CurrentTheme.IsDarkMode ? 
					new SKColor(160, 160, 160) : 
					SKColors.Gray
			};
			_editState.AddChild(_pointCountValue);

			AddChild(_editState);
		}

		/// <summary>
		/// Reloads the panel from the adapter's current selection. With nothing selected, it clears
		/// class state and shows the prompt. Otherwise it loads the stored appearance into the
		/// bindings, shows the editors, loads classes if the mode is Class, and pushes the
		/// appearance without persisting.
		/// </summary>
		public void RefreshUI()
		{
			// The selection is read with the false flag here; EnsureClassificationsLoaded asks
			// again with true and replaces _selectedClouds with that answer.
			var selectedClouds = _adapter.GetSelectedPointClouds(false);
			if (selectedClouds.Count == 0)
			{
				_selectedClouds = Array.Empty<PointCloudSelectionInfo>();
				ResetClassState();
				_emptyState.Visible = true;
				_editState.Visible = false;
				MarkDirty();
				NeedsLayout?.Invoke();
				return;
			}

			_selectedClouds = selectedClouds;
			_selectedCountLabel.Visible = selectedClouds.Count > 1;
			if (selectedClouds.Count > 1)
			{
				_selectedCountLabel.Text = $"{selectedClouds.Count} Point Clouds Selected";
			}

			var cloudIds = selectedClouds.Select(cloud => cloud.Id).ToList();
			// No categories are passed, so the stored class colors are the only class information
			// available at this point.
			var appearance = _adapter.GetAppearance(cloudIds, Array.Empty<PointCloudClassificationCategory>());
			// Reset comes before StoreAppearanceClassColors because the reset also clears
			// _appearanceClassColors.
			ResetClassState();
			StoreAppearanceClassColors(appearance.ClassColors);

			// In Class mode with stored colors, rows are built straight from the color codes, with
			// lookup names and zero counts. Because that sets _classificationRowsLoaded, the later
			// EnsureClassificationsLoaded call returns early and these rows stay.
			var classes = appearance.Mode == PointCloudDisplayMode.Class && appearance.ClassColors.Count > 0
				? CreateClassesFromColorCodes(appearance.ClassColors.Keys)
				: Array.Empty<PointCloudClassificationCategory>();

			// The finally block clears the guard even if a binding write throws; otherwise every
			// later edit would be ignored.
			_isRefreshing = true;
			try
			{
				_displayMode.CurrentValue = (int)appearance.Mode;
				// The spacing range is set first, then the stored value is assigned.
				UpdatePrecisionRange();
				_precisionSpacing.CurrentValue = appearance.PrecisionSpacing;
				_pointSize.CurrentValue = NormalizePointSize(appearance.PointSize);
				_elevationGradient.ReadAllValuesFromBinding(appearance.ElevationGradient);
				// Runs after the stored gradient is read, so its min and max are replaced whenever
				// some selected cloud has an elevation range.
				UpdateGradientRange(selectedClouds);
				UpdatePrecisionSummaryLabel();
				if (classes.Count > 0)
				{
					UpdateClassColorRows(classes, appearance);
					_classificationRowsLoaded = true;
				}
			}
			finally
			{
				_isRefreshing = false;
			}

			_emptyState.Visible = false;
			_editState.Visible = true;
			RequestActivate?.Invoke();
			if (GetDisplayMode() == PointCloudDisplayMode.Class)
			{
				EnsureClassificationsLoaded();
			}
			// Sends the loaded state without the persist flag, so reloading on selection does not
			// store anything.
			ApplyAppearance(false);
			MarkDirty();
			NeedsLayout?.Invoke();
		}

		/// <summary>
		/// Drops the selection and class state but leaves visibility and binding values as they
		/// are; ApplyAppearance does nothing until RefreshUI finds a selection again.
		/// </summary>
		public void ClearAppearance()
		{
			_selectedClouds = Array.Empty<PointCloudSelectionInfo>();
			ResetClassState();
		}

		/// <summary>
		/// Detaches every handler the panel attached, including the one on each class binding,
		/// before the base disposal runs.
		/// </summary>
		public override void Dispose()
		{
			_displayMode.PropertyChanged -= OnDisplayModeChanged;
			_precisionSpacing.PropertyChanged -= OnPrecisionSpacingChanged;
			_pointSize.PropertyChanged -= OnPointSizeChanged;
			_precisionSlider.InteractionEnded -= OnPrecisionInteractionEnded;
			_pointSizeSlider.InteractionEnded -= OnPointSizeInteractionEnded;
			_elevationGradient.PropertyChanged -= OnGradientChanged;
			foreach (var binding in _classColorBindings.Values)
			{
				binding.PropertyChanged -= OnClassColorChanged;
			}
			base.Dispose();
		}

		private void OnDisplayModeChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only CurrentValue changes count; other notifications from the binding, such as range
			// updates, are ignored.
			if (e.PropertyName != "CurrentValue" || _isRefreshing)
			{
				return;
			}

			if (GetDisplayMode() == PointCloudDisplayMode.Class)
			{
				EnsureClassificationsLoaded();
			}

			// A mode switch is persisted at once, and the label column then animates toward the
			// Class width or back to the default.
			ApplyAppearance(true);
			AnimateLabelColumnWidth(GetTargetAppearanceLabelColumnWidth());
			MarkDirty();
			NeedsLayout?.Invoke();
		}

		private void OnPrecisionSpacingChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != "CurrentValue" || _isRefreshing)
			{
				return;
			}

			// During a drag the count estimate and the live appearance update without persisting;
			// OnPrecisionInteractionEnded sends the persisted call.
			UpdatePrecisionSummaryLabel();
			ApplyAppearance(false);
			MarkDirty();
		}

		private void OnPrecisionInteractionEnded(object sender, EventArgs e)
		{
			if (_isRefreshing)
			{
				return;
			}

			ApplyAppearance(true);
		}

		private void OnPointSizeChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != "CurrentValue" || _isRefreshing)
			{
				return;
			}

			// Like spacing, size changes while dragging are sent without persisting;
			// OnPointSizeInteractionEnded persists.
			ApplyAppearance(false);
			MarkDirty();
		}

		private void OnPointSizeInteractionEnded(object sender, EventArgs e)
		{
			if (_isRefreshing)
			{
				return;
			}

			ApplyAppearance(true);
		}

		/// <summary>
		/// Any gradient property change is handled. The min and max are then forced back to the
		/// selection's elevation extent under the guard, so change events from those writes return
		/// early instead of re-entering, and the edited gradient is persisted.
		/// </summary>
		private void OnGradientChanged(object sender, PropertyChangedEventArgs e)
		{
			if (_isRefreshing)
			{
				return;
			}

			_isRefreshing = true;
			try
			{
				UpdateGradientRange(_selectedClouds);
			}
			finally
			{
				_isRefreshing = false;
			}

			ApplyAppearance(true);
		}

		private void OnClassColorChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != "Color" || _isRefreshing)
			{
				return;
			}

			ApplyAppearance(true);
		}

		private void ApplyAppearance(bool persist)
		{
			// Without a selection there are no cloud ids to address, so nothing is sent.
			if (_selectedClouds.Count == 0)
			{
				return;
			}

			var cloudIds = _selectedClouds.Select(cloud => cloud.Id).ToList();
			// The whole current state is sent on every call, so the adapter never receives only
			// part of a change.
			_adapter.SetActiveAppearance(
				cloudIds,
				GetDisplayMode(),
				_elevationGradient,
				GetClassColors(),
				GetPrecisionSpacing(),
				GetPointSize(),
				persist);
		}

		/// <summary>
		/// Shows an estimate such as "~40,000 / 1,000,000 pts": points kept after spacing thinning
		/// over the raw total.
		/// </summary>
		private void UpdatePrecisionSummaryLabel()
		{
			if (_selectedClouds.Count == 0)
			{
				_pointCountValue.Text = "";
				return;
			}

			var totalPointCount = SafeSumPointCounts(_selectedClouds);
			var filteredPointCount = EstimateFilteredPointCount(_selectedClouds, GetPrecisionSpacing());
			_pointCountValue.Text = $"~{FormatCount(filteredPointCount)} / {FormatCount(totalPointCount)} pts";
		}

		private PointCloudDisplayMode GetDisplayMode()
		{
			// Rounds and clamps before the cast, so 1.6 becomes Class (2), and out-of-range values
			// such as -1 or 7 become 0 or 2.
			return (PointCloudDisplayMode)Math.Clamp((int)Math.Round(_displayMode.CurrentValue), 0, 2);
		}

		private double GetPrecisionSpacing()
		{
			// NaN, infinity and values at or below 1e-9 become 0, which every consumer treats as
			// no spacing filter.
			return double.IsFinite(_precisionSpacing.CurrentValue) && _precisionSpacing.CurrentValue > 0.000000001
				? _precisionSpacing.CurrentValue
				: 0;
		}

		private double GetPointSize()
		{
			return NormalizePointSize(_pointSize.CurrentValue);
		}

		/// <summary>
		/// Builds class rows from each selected cloud's classification data, once per load. It does
		/// nothing if rows are already loaded or nothing is selected.
		/// </summary>
		private void EnsureClassificationsLoaded()
		{
			if (_classificationRowsLoaded || _selectedClouds.Count == 0)
			{
				return;
			}

			var cloudsWithClassification = _adapter.GetSelectedPointClouds(true);
			// If the adapter returns nothing, the flag stays false, so the next Class mode switch
			// tries again.
			if (cloudsWithClassification.Count == 0)
			{
				return;
			}

			// Later ApplyAppearance calls and count estimates use this classification-bearing
			// list.
			_selectedClouds = cloudsWithClassification;
			var classes = GetFlattenedClasses(cloudsWithClassification);
			var cloudIds = cloudsWithClassification.Select(cloud => cloud.Id).ToList();
			var appearance = _adapter.GetAppearance(cloudIds, classes);
			StoreAppearanceClassColors(appearance.ClassColors);

			_isRefreshing = true;
			try
			{
				UpdateClassColorRows(classes, appearance);
				_classificationRowsLoaded = true;
			}
			finally
			{
				_isRefreshing = false;
			}

			MarkDirty();
			NeedsLayout?.Invoke();
		}

		/// <summary>
		/// Fits the gradient's min and max to the selection's elevations. If no cloud has an
		/// elevation range, the gradient is left as it is.
		/// </summary>
		private void UpdateGradientRange(IReadOnlyList<PointCloudSelectionInfo> clouds)
		{
			if (!TryGetElevationRange(clouds, out var minZ, out var maxZ))
			{
				return;
			}

			// A flat range gets one unit of height, so min 12 and max 12 become 12 to 13; the
			// gradient never gets a zero-width span.
			if (Math.Abs(maxZ - minZ) < 0.000001)
			{
				maxZ = minZ + 1;
			}

			_elevationGradient.Unit = _settings.UnitSystem.Unit;
			_elevationGradient.MinValue.CurrentValue = minZ;
			_elevationGradient.MaxValue.CurrentValue = maxZ;
			// Spans of 10 or more show one decimal; smaller spans show two.
			_elevationGradient.Decimal.CurrentValue = Math.Abs(maxZ - minZ) >= 10 ? 1 : 2;
		}

		private void UpdatePrecisionRange()
		{
			_precisionSpacing.MinValue = 0;
			_precisionSpacing.MaxValue = MaxPrecisionSpacing;
			_precisionSpacing.Increment = PrecisionSpacingIncrement;
		}

		/// <summary>
		/// Examples: NaN or 0 gives 0.5, 0.05 gives 0.1, 7 gives 5, and 2.3 stays 2.3.
		/// </summary>
		private static double NormalizePointSize(double pointSize)
		{
			if (!double.IsFinite(pointSize) || pointSize <= 0)
			{
				return DefaultPointSize;
			}

			return Math.Clamp(pointSize, MinPointSize, MaxPointSize);
		}

		/// <summary>
		/// Rebuilds the class row controls while reusing bindings for codes that are still present.
		/// Reuse keeps exactly one handler on each binding, and bindings for codes no longer
		/// present are detached and dropped. An empty list shows a placeholder line and leaves the
		/// column width unchanged.
		/// </summary>
		private void UpdateClassColorRows(IReadOnlyList<PointCloudClassificationCategory> classes, PointCloudAppearanceInfo appearance)
		{
			ClearChildren(_classColorRows);

			var activeCodes = classes.Select(category => category.Code).ToHashSet();
			foreach (var code in _classColorBindings.Keys.Where(code => !activeCodes.Contains(code)).ToList())
			{
				_classColorBindings[code].PropertyChanged -= OnClassColorChanged;
				_classColorBindings.Remove(code);
			}

			if (classes.Count == 0)
			{
				_classColorRows.AddChild(new Label("No classification values found.")
				{
					IsEditable = false,
					OverrideTextColor = StyleManager.CurrentTheme.IsDarkMode ?
						new SKColor(160, 160, 160) :
						SKColors.Gray,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					Padding = new Padding(0, 1, 0, 1)
				});
				return;
			}

			var rowInfos = classes.Select(category => new ClassRowInfo(category, FormatClassLabel(category))).ToList();
			// The column is at least Settings.LabelWidth wide, so short labels such as "2 Ground"
			// never shrink it below the other rows.
			_classLabelColumnWidth = Math.Max(
				Settings.LabelWidth,
				MeasureClassLabelColumnWidth(rowInfos.Select(row => row.Label)));
			AnimateLabelColumnWidth(GetTargetAppearanceLabelColumnWidth());

			foreach (var row in rowInfos)
			{
				// Stored colors win; codes without one get the default color for that code.
				var color = appearance.ClassColors.TryGetValue(row.Category.Code, out var persistedColor)
					? persistedColor
					: PointCloudClassColors.GetDefaultColor(row.Category.Code);

				if (!_classColorBindings.TryGetValue(row.Category.Code, out var binding))
				{
					binding = new ColorBinding(color);
					binding.PropertyChanged += OnClassColorChanged;
					_classColorBindings[row.Category.Code] = binding;
				}
				else
				{
					// This assignment can raise OnClassColorChanged, so both callers hold
					// _isRefreshing around this method to keep it from applying.
					binding.Color = color;
				}

				var control = new syrarix.UI.Core.SolidColor
				{
					Color = ToSkiaColor(color),
					Binding = binding,
					FixedHeight = Settings.SliderHeight,
					CornerRadius = 4,
					OnRequestEdit = _settings.EditColor,
					PresetProvider = ColorPresets.GetShadowPresets
				};

				// The row reads the same animated width as the appearance rows, so both columns
				// stay aligned during animation.
				_classColorRows.AddChild(new ClassColorRow(row.Label, control, GetAnimatedLabelColumnWidth));
			}
		}

		/// <summary>
		/// Merges stored and edited colors, with edits taking precedence: stored {2: red, 6: blue}
		/// plus a binding for 2 set to green gives {2: green, 6: blue}.
		/// </summary>
		private IReadOnlyDictionary<int, global::System.Drawing.Color> GetClassColors()
		{
			// A new dictionary is returned, so the adapter never holds the panel's own
			// collections.
			var colors = new Dictionary<int, global::System.Drawing.Color>(_appearanceClassColors);
			foreach (var pair in _classColorBindings)
			{
				colors[pair.Key] = pair.Value.Color;
			}

			return colors;
		}

		private void StoreAppearanceClassColors(IReadOnlyDictionary<int, global::System.Drawing.Color> classColors)
		{
			_appearanceClassColors.Clear();
			// A null color map just leaves the cache empty.
			if (classColors == null)
			{
				return;
			}

			foreach (var pair in classColors)
			{
				_appearanceClassColors[pair.Key] = pair.Value;
			}
		}

		private void ResetClassState()
		{
			ResetClassRows();
			foreach (var binding in _classColorBindings.Values)
			{
				binding.PropertyChanged -= OnClassColorChanged;
			}

			_classColorBindings.Clear();
			_appearanceClassColors.Clear();
		}

		/// <summary>
		/// Setting the width to 0 makes the target fall back to Settings.LabelWidth, and the column
		/// animates back to it.
		/// </summary>
		private void ResetClassRows()
		{
			ClearChildren(_classColorRows);
			_classificationRowsLoaded = false;
			_classLabelColumnWidth = 0;
			AnimateLabelColumnWidth(GetTargetAppearanceLabelColumnWidth());
		}

		/// <summary>
		/// Merges categories across clouds by code, keeping the first name seen, summing counts and
		/// sorting by code. For example, A {2: 100} and B {2: 50, 6: 10} give [2: 150, 6: 10].
		/// </summary>
		private static IReadOnlyList<PointCloudClassificationCategory> GetFlattenedClasses(IReadOnlyList<PointCloudSelectionInfo> clouds)
		{
			return clouds
				.SelectMany(cloud => cloud.Classifications)
				.GroupBy(category => category.Code)
				.Select(group => new PointCloudClassificationCategory(
					group.Key,
					group.First().Name,
					group.Sum(category => category.Count)))
				.OrderBy(category => category.Code)
				.ToList();
		}

		/// <summary>
		/// Builds categories from bare codes for stored colors. Duplicates are removed, names come
		/// from the lookup, and counts are zero.
		/// </summary>
		private static IReadOnlyList<PointCloudClassificationCategory> CreateClassesFromColorCodes(IEnumerable<int> codes)
		{
			return codes
				.Distinct()
				.OrderBy(code => code)
				.Select(code => new PointCloudClassificationCategory(code, PointCloudClassColors.GetClassificationName(code), 0))
				.ToList();
		}

		private static string FormatClassLabel(PointCloudClassificationCategory category)
		{
			return $"{category.Code} {category.Name}";
		}

		/// <summary>
		/// Measures each label unconstrained in width with a throwaway Label, disposed right away,
		/// and returns the widest plus 12 of padding. An empty input gives 12, which the caller
		/// raises to Settings.LabelWidth.
		/// </summary>
		private static float MeasureClassLabelColumnWidth(IEnumerable<string> labels)
		{
			float maxWidth = 0;
			foreach (var text in labels)
			{
				var label = new Label(text)
				{
					IsEditable = false,
					Alignment = TextAlignment.Left
				};
				label.Measure(new global::System.Drawing.SizeF(float.PositiveInfinity, Settings.SliderHeight));
				maxWidth = Math.Max(maxWidth, label.DesiredSize.Width);
				label.Dispose();
			}

			return maxWidth + 12;
		}

		private PointCloudControlRow CreateAppearanceRow(string label, Control control)
		{
			// The row gets the width as a delegate rather than a number, so it reads the animated
			// width at every measure and arrange.
			var row = new PointCloudControlRow(label, control, GetAppearanceLabelColumnWidth);
			_appearanceRows.Add(row);
			return row;
		}

		private float GetAppearanceLabelColumnWidth()
		{
			return _animatedLabelColumnWidth;
		}

		private float GetAnimatedLabelColumnWidth()
		{
			return _animatedLabelColumnWidth;
		}

		/// <summary>
		/// Class mode uses the measured class column once one exists; every other case uses
		/// Settings.LabelWidth.
		/// </summary>
		private float GetTargetAppearanceLabelColumnWidth()
		{
			return GetDisplayMode() == PointCloudDisplayMode.Class && _classLabelColumnWidth > 0
				? _classLabelColumnWidth
				: Settings.LabelWidth;
		}

		/// <summary>
		/// Starts or retargets the label column animation. The request is skipped when the target
		/// is within 0.5 of the current target and either nothing is animating or the width is
		/// already within 0.5 of it. Otherwise the animation restarts from the current animated
		/// width, so a change in mid-animation continues without a jump. Negative targets are
		/// raised to 0.
		/// </summary>
		private void AnimateLabelColumnWidth(float targetWidth)
		{
			targetWidth = Math.Max(0, targetWidth);
			const float minimumAnimationDelta = 0.5f;
			if (Math.Abs(targetWidth - _labelColumnAnimationTargetWidth) < minimumAnimationDelta &&
				(!_isLabelColumnAnimating || MathF.Abs(targetWidth - _animatedLabelColumnWidth) < minimumAnimationDelta))
			{
				return;
			}

			_labelColumnAnimationStartWidth = _animatedLabelColumnWidth;
			_labelColumnAnimationTargetWidth = targetWidth;
			_labelColumnAnimationStart = DateTime.Now;
			_isLabelColumnAnimating = true;
			AnimationManager.Register(this);
			NeedsAnimation?.Invoke();
			NeedsLayout?.Invoke();
			MarkLabelColumnRowsDirty();
			MarkDirty();
		}

		/// <summary>
		/// Advances the label width along an eased curve from start to target. For example, 0.11 s
		/// into a 0.22 s animation gives progress 0.5 before easing. At progress 1 the width is set
		/// exactly to the target and animating stops. It keeps requesting frames while either the
		/// base class or this animation still needs them.
		/// </summary>
		public override bool UpdateAnimation(float deltaTime)
		{
			var baseNeedsContinue = base.UpdateAnimation(deltaTime);
			if (!_isLabelColumnAnimating)
			{
				return baseNeedsContinue;
			}

			var elapsed = (float)(DateTime.Now - _labelColumnAnimationStart).TotalSeconds;
			var progress = Math.Clamp(elapsed / LabelWidthAnimationDuration, 0, 1);
			var easedProgress = Helpers.ApplyEasing(progress, EasingType.EaseOutCubic);
			_animatedLabelColumnWidth = Helpers.Lerp(
				_labelColumnAnimationStartWidth,
				_labelColumnAnimationTargetWidth,
				easedProgress);

			MarkLabelColumnRowsDirty();

			var needsContinue = progress < 1f;
			if (!needsContinue)
			{
				_animatedLabelColumnWidth = _labelColumnAnimationTargetWidth;
				_isLabelColumnAnimating = false;
			}

			NeedsLayout?.Invoke();
			MarkDirty();
			return baseNeedsContinue || needsContinue;
		}

		/// <summary>
		/// Both appearance rows and class rows read the animated width, so both are marked to
		/// redraw.
		/// </summary>
		private void MarkLabelColumnRowsDirty()
		{
			foreach (var row in _appearanceRows)
			{
				row.MarkDirty();
			}

			foreach (var child in _classColorRows.Children)
			{
				child.MarkDirty();
			}
		}

		/// <summary>
		/// Disposes each child from a copy of the list, then empties the panel.
		/// </summary>
		private static void ClearChildren(Panel panel)
		{
			foreach (var child in panel.Children.ToList())
			{
				child.Dispose();
			}

			panel.Children.Clear();
		}

		/// <summary>
		/// Combines the ranges of the clouds that have one: [2, 8] and [5, 20] give 2 to 20. Clouds
		/// without a range are skipped; if none has one, the values stay infinite and the method
		/// returns false.
		/// </summary>
		private static bool TryGetElevationRange(IReadOnlyList<PointCloudSelectionInfo> clouds, out double minZ, out double maxZ)
		{
			minZ = double.PositiveInfinity;
			maxZ = double.NegativeInfinity;

			foreach (var cloud in clouds)
			{
				if (!cloud.HasElevationRange)
				{
					continue;
				}

				minZ = Math.Min(minZ, cloud.MinZ);
				maxZ = Math.Max(maxZ, cloud.MaxZ);
			}

			return double.IsFinite(minZ) && double.IsFinite(maxZ);
		}

		/// <summary>
		/// Sums, per cloud, the point count divided by the thinning stride and rounded up, raised
		/// to the page count when that is positive. Clouds with no points add nothing. A spacing of
		/// zero or a non-finite spacing returns the plain total.
		/// </summary>
		private static long EstimateFilteredPointCount(IReadOnlyList<PointCloudSelectionInfo> clouds, double precisionSpacing)
		{
			if (clouds == null || clouds.Count == 0)
			{
				return 0;
			}

			if (!double.IsFinite(precisionSpacing) || precisionSpacing <= 0)
			{
				return SafeSumPointCounts(clouds);
			}

			double estimatedCount = 0;
			foreach (var cloud in clouds)
			{
				if (cloud.PointCount <= 0)
				{
					continue;
				}

				var projectedSpacingStride = EstimatePrecisionStride(cloud, precisionSpacing);
				var cloudEstimate = Math.Ceiling(cloud.PointCount / projectedSpacingStride);
				if (cloud.PageCount > 0)
				{
					cloudEstimate = Math.Max(cloudEstimate, cloud.PageCount);
				}

				estimatedCount += cloudEstimate;
			}

			if (!double.IsFinite(estimatedCount) || estimatedCount <= 0)
			{
				// A non-finite or zero sum reports 1 when any cloud has points, so a non-empty
				// selection never shows zero.
				return clouds.Any(cloud => cloud.PointCount > 0) ? 1 : 0;
			}

			// Doubles at or above long.MaxValue saturate instead of overflowing the cast.
			return estimatedCount >= long.MaxValue
				? long.MaxValue
				: Math.Max(1, (long)Math.Ceiling(estimatedCount));
		}

		/// <summary>
		/// Estimates how many points share one cell of the requested spacing. Example: a 100 by 100
		/// footprint with 10 of height has an area of 10,000. With 1,000,000 points that is 0.01
		/// per point, an average spacing of 0.1, so a 0.5 spacing gives a stride of ceil(5^2) = 25,
		/// or about 40,000 points. A spacing no larger than the average, or a cloud without plan
		/// bounds, gives 1.
		/// </summary>
		private static double EstimatePrecisionStride(PointCloudSelectionInfo cloud, double precisionSpacing)
		{
			if (!cloud.HasPlanBounds)
			{
				return 1;
			}

			// The extents are floored at 1e-9 so a flat extent never gives zero area; the height
			// is 0 without an elevation range.
			var dx = Math.Max(cloud.MaxX - cloud.MinX, 0.000000001);
			var dy = Math.Max(cloud.MaxY - cloud.MinY, 0.000000001);
			var dz = cloud.HasElevationRange ? Math.Max(cloud.MaxZ - cloud.MinZ, 0) : 0;
			var density = Math.Max(cloud.PointCount, 1d);
			var areaPerPoint = EstimateProjectedSupportArea(dx, dy, dz) / density;
			var averageSpacing = Math.Sqrt(areaPerPoint);

			if (!double.IsFinite(averageSpacing) || averageSpacing <= 0 || precisionSpacing <= averageSpacing)
			{
				return 1;
			}

			return Math.Max(1, Math.Ceiling(Math.Pow(precisionSpacing / averageSpacing, 2)));
		}

		/// <summary>
		/// Uses the largest of the three face areas, so near-vertical clouds still get a usable
		/// area. If all are tiny, it uses the largest extent squared: 0.01 by 1e-9 with no height
		/// gives 1e-4. The 1e-9 floor keeps later division and square roots finite.
		/// </summary>
		private static double EstimateProjectedSupportArea(double dx, double dy, double dz)
		{
			var footprintArea = Math.Max(dx * dy, Math.Max(dx * dz, dy * dz));
			if (double.IsFinite(footprintArea) && footprintArea > 0.000000001)
			{
				return footprintArea;
			}

			var largestDimension = Math.Max(dx, Math.Max(dy, dz));
			return double.IsFinite(largestDimension) && largestDimension > 0.000000001
				? largestDimension * largestDimension
				: 0.000000001;
		}

		/// <summary>
		/// Clouds with zero or negative counts are ignored, and the sum saturates at long.MaxValue
		/// instead of wrapping.
		/// </summary>
		private static long SafeSumPointCounts(IReadOnlyList<PointCloudSelectionInfo> clouds)
		{
			long total = 0;
			foreach (var cloud in clouds)
			{
				if (cloud.PointCount <= 0)
				{
					continue;
				}

				if (long.MaxValue - total < cloud.PointCount)
				{
					return long.MaxValue;
				}

				total += cloud.PointCount;
			}

			return total;
		}

		private static Label CreateToggleLabel(string text)
		{
			return new Label(text)
			{
				Font = LabelFont.Smaller,
				IsEditable = false,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				Alignment = TextAlignment.Center
			};
		}

		private static string FormatCount(long count)
		{
			// Formats with group separators in the current culture, for example 1234567 as
			// "1,234,567" under en-US.
			return count.ToString("N0", CultureInfo.CurrentCulture);
		}

		private static SKColor ToSkiaColor(global::System.Drawing.Color color)
		{
			// Copies each channel, including alpha, from the System.Drawing color into a SkiaSharp
			// color.
			return new SKColor(color.R, color.G, color.B, color.A);
		}

		/// <summary>
		/// Lays out a label column of the width the provider gives, with the control filling the
		/// rest. The label is narrowed when needed so the control keeps at least 80 wide: with 200
		/// available and a requested width of 150, the label gets 120 and the control 80.
		/// </summary>
		private sealed class PointCloudControlRow : Panel
		{
			private readonly Label _label;
			private readonly Control _control;
			private readonly Func<float> _labelColumnWidthProvider;
			private const float Gap = 0;
			private const float MinControlWidth = 80;

			public PointCloudControlRow(string label, Control control, Func<float> labelColumnWidthProvider)
			{
				HorizontalAlignment = HorizontalAlignment.Stretch;
				FixedHeight = Settings.SliderHeight;
				_labelColumnWidthProvider = labelColumnWidthProvider;
				_label = new Label(label)
				{
					IsEditable = false,
					HorizontalAlignment = HorizontalAlignment.Left,
					VerticalAlignment = VerticalAlignment.Center,
					Alignment = TextAlignment.Left
				};
				_control = control;
				AddChild(_label);
				AddChild(_control);
			}

			public override void Measure(global::System.Drawing.SizeF availableSize)
			{
				if (!Visible)
				{
					DesiredSize = global::System.Drawing.SizeF.Empty;
					return;
				}

				// With unbounded width the row falls back to its fixed width, or 0 if none is set.
				var width = float.IsFinite(availableSize.Width) ? availableSize.Width : FixedWidth ?? 0;
				var height = FixedHeight ?? Settings.SliderHeight;
				var labelWidth = GetLabelWidth(width);
				var controlWidth = Math.Max(0, width - labelWidth - Gap);

				_label.Measure(new global::System.Drawing.SizeF(labelWidth, height));
				_control.Measure(new global::System.Drawing.SizeF(controlWidth, height));
				DesiredSize = new global::System.Drawing.SizeF(width, height);
			}

			public override void Arrange(global::System.Drawing.RectangleF finalRect)
			{
				if (!Visible)
				{
					return;
				}

				Bounds = finalRect;
				var labelWidth = GetLabelWidth(Bounds.Width);
				var controlWidth = Math.Max(0, Bounds.Width - labelWidth - Gap);
				_label.Arrange(new global::System.Drawing.RectangleF(
					0,
					0,
					labelWidth,
					Bounds.Height));
				_control.Arrange(new global::System.Drawing.RectangleF(
					labelWidth + Gap,
					0,
					controlWidth,
					Bounds.Height));
			}

			private float GetLabelWidth(float availableWidth)
			{
				// A missing provider falls back to Settings.LabelWidth, and negative widths become
				// 0.
				var labelWidth = Math.Max(0, _labelColumnWidthProvider?.Invoke() ?? Settings.LabelWidth);
				if (!float.IsFinite(availableWidth))
				{
					return labelWidth;
				}

				var maximumLabelWidth = Math.Max(0, availableWidth - MinControlWidth - Gap);
				return Math.Min(labelWidth, maximumLabelWidth);
			}
		}

		/// <summary>
		/// Same two-column layout and 80-wide control minimum as PointCloudControlRow, except that
		/// the class label is created stretched rather than left-aligned.
		/// </summary>
		private sealed class ClassColorRow : Panel
		{
			private readonly Label _label;
			private readonly Control _control;
			private readonly Func<float> _labelColumnWidthProvider;
			private const float Gap = 0;
			private const float MinControlWidth = 80;

			public ClassColorRow(string label, Control control, Func<float> labelColumnWidthProvider)
			{
				HorizontalAlignment = HorizontalAlignment.Stretch;
				FixedHeight = Settings.SliderHeight;
				_labelColumnWidthProvider = labelColumnWidthProvider;
				_label = new Label(label)
				{
					IsEditable = false,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					VerticalAlignment = VerticalAlignment.Center,
					Alignment = TextAlignment.Left
				};
				_control = control;
				AddChild(_label);
				AddChild(_control);
			}

			public override void Measure(global::System.Drawing.SizeF availableSize)
			{
				if (!Visible)
				{
					DesiredSize = global::System.Drawing.SizeF.Empty;
					return;
				}

				var width = float.IsFinite(availableSize.Width) ? availableSize.Width : FixedWidth ?? 0;
				var height = FixedHeight ?? Settings.SliderHeight;
				var labelWidth = GetLabelWidth(width);
				var controlWidth = Math.Max(0, width - labelWidth - Gap);

				_label.Measure(new global::System.Drawing.SizeF(labelWidth, height));
				_control.Measure(new global::System.Drawing.SizeF(controlWidth, height));
				DesiredSize = new global::System.Drawing.SizeF(width, height);
			}

			public override void Arrange(global::System.Drawing.RectangleF finalRect)
			{
				if (!Visible)
				{
					return;
				}

				Bounds = finalRect;
				var labelWidth = GetLabelWidth(Bounds.Width);
				var controlWidth = Math.Max(0, Bounds.Width - labelWidth - Gap);
				_label.Arrange(new global::System.Drawing.RectangleF(
					0,
					0,
					labelWidth,
					Bounds.Height));
				_control.Arrange(new global::System.Drawing.RectangleF(
					labelWidth + Gap,
					0,
					controlWidth,
					Bounds.Height));
			}

			private float GetLabelWidth(float availableWidth)
			{
				var labelWidth = Math.Max(0, _labelColumnWidthProvider?.Invoke() ?? Settings.LabelWidth);
				if (!float.IsFinite(availableWidth))
				{
					return labelWidth;
				}

				var maximumLabelWidth = Math.Max(0, availableWidth - MinControlWidth - Gap);
				return Math.Min(labelWidth, maximumLabelWidth);
			}
		}

		/// <summary>
		/// Pairs each category with its formatted label, so measuring the column and building the
		/// rows use identical text.
		/// </summary>
		private readonly struct ClassRowInfo
		{
		public ClassRowInfo(PointCloudClassificationCategory category, string label)
		{
			Category = category;
			Label = label;
		}

		public PointCloudClassificationCategory Category { get; }
		public string Label { get; }
		}
	}
}
