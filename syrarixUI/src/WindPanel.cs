/*
 * Builds the wind simulation side panel as one vertical stack whose controls all bind to the
 * IWindManager passed in. UI edits write straight into the manager's bindings, and manager changes
 * flow back through PropertyChanged handlers. The constructor first creates every control, then
 * appends them in display order, wrapping mode-specific parts in swappable sections keyed by
 * bindings such as comfort mode, streamlines mode and speedup mode. Analysis objects and emitters
 * appear as scrollable lists that are rebuilt from the manager on each change, reusing row
 * controls by id. Each event subscription is paired with a TrackDispose call that removes it, and
 * a nested handle lets the user drag each list's height.
 */
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;

namespace syrarix.UI
{
	/// <summary>Tab view for wind simulation settings and outputs.</summary>
	public class WindPanel : StackPanel
	{
		/// <summary>
		/// Source of every binding and command in the panel. The constructor parameter is also
		/// captured directly by the closures, so both names reach the same object.
		/// </summary>
		private readonly IWindManager _manager;
		/// <summary>
		/// Read inside closures, so hemisphere and unit values are fetched when a preset is pressed
		/// or a row is rebuilt rather than fixed at construction. The date button tooltips are the
		/// exception: they are chosen once.
		/// </summary>
		private readonly IGlobalSettings _settings;
		/// <summary>
		/// Assigned at the end of the constructor. Its content builder is handed to ExpertSection
		/// together with the ExpertMode binding.
		/// </summary>
		private readonly ExpertSection _expertSection;
		/// <summary>
		/// Gap between rows in both the analysis list and the emitter list; it is also part of the
		/// minimum height below.
		/// </summary>
		private const float AnalysisObjectListRowSpacing = 2f;
		/// <summary>
		/// Two slider-height rows, one row gap and 8 more. Both lists use this as their starting
		/// FixedHeight and as the floor that the resize handles clamp to.
		/// </summary>
		private static readonly float AnalysisObjectListMinHeight = Settings.SliderHeight * 2 + AnalysisObjectListRowSpacing + 8;

		/// <summary>
		/// Accepts a heading in the closed range 0 to 360 and folds 360 onto 0, so a successful
		/// result lies in [0, 360). NaN, infinities and values outside the range return false, with
		/// direction left at 0. Example: 360 gives 0, 359.5 stays 359.5, and -1 or 361 fail.
		/// </summary>
		static bool TryNormalizeWindDirection(double rawDirection, out double direction)
		{
			// Out parameters must be assigned on every path, including the false returns.
			direction = 0.0;
			if (!double.IsFinite(rawDirection) || rawDirection < 0.0 || rawDirection > 360.0)
				return false;

			// Only exactly 360 is folded; every other accepted value passes through unchanged.
			direction = rawDirection >= 360.0 ? 0.0 : rawDirection;
			return true;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="WindPanel"/> class.
		/// </summary>
		/// <param name="globalSettings">Provides global settings and global simulation tracking.</param>
		/// <param name="manager">Provides the scoped wind simulation object.</param>
		/// <param name="clipboardService">Provides editing actions.</param>
		public WindPanel
		(
			IGlobalSettings globalSettings,
			IWindManager manager,
			IClipboardService clipboardService
		)
		{
			this._settings = globalSettings;
			this._manager = manager;
			DocumentationModuleSlug = "wind";
			Orientation = Orientation.Vertical;
			Spacing = Settings.ContentSpacing;

			// Chooses between surface results and flowlines. Its binding, StreamlinesMode, also
			// selects which outliner and which appearance controls are shown further down.
			var streamlinesToggle = new SegmentedToggle
			{
				Binding = _manager.StreamlinesMode,
				FixedHeight = Settings.SliderHeight,
				LeftContent = new Label( Strings.Surface_Label ) { Font = LabelFont.Highlight, IsEditable = false },
				RightContent = new Label( Strings.Flowlines_Label ) { Font = LabelFont.Highlight, IsEditable = false }
			}.WithDocumentationId( "wind.toggle.surface-flowlines" ).WithExtendedTooltip();


			// One button sets, edits or clears the simulation domain. Its count and label bind to
			// the manager, so the button follows the current domain without extra code here.
			var selectionButton = new SelectionButton( "domain" )
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				ObjectCount = manager.DomainObjectCount,
				EmptyLabelText = Strings.Domain_Action_Set,
				PopulatedLabelText = "Domain set",
				PopulatedLabelBinding = manager.DomainLabel,
				RemoveLabelText = "Set",
				AddLabelText = "Edit",
				ClearLabelText = Strings.Clear_Cmd_Option,
				TooltipAnchor = Anchor.Top,
				TooltipOffset = new SizeF( 0, -5 ),
				TooltipText = Strings.Domain_Action_Set,
				RemoveTooltipText = Strings.Domain_Action_Set,
				AddTooltipText = "Edit domain",
				ClearTooltipText = "Clear domain"
			}.WithDocumentationId( "wind.selection.domain" ).WithExtendedTooltip();
			// Edit falls back to Set while the domain object count is zero, so the Edit action
			// never calls EditDomain on an empty domain.
			void EditDomain()
			{
				if( manager.DomainObjectCount.CurrentValue > 0 )
					manager.EditDomain();
				else
					manager.SetDomain();
			}
			// Remove is relabelled Set and always re-sets the domain, regardless of the current
			// count.
			selectionButton.RemoveClicked.Subscribe( _ => manager.SetDomain() );
			selectionButton.AddClicked.Subscribe( _ => EditDomain() );
			selectionButton.ClearClicked.Subscribe( _ => manager.ClearDomain() );
			// Initial snapshot only; domainObjectCountChangedHandler keeps it current. It gates
			// the section that holds the analysis and emitter outliners.
			BooleanBinding hasDomain = new BooleanBinding { Active = manager.DomainObjectCount.CurrentValue > 0 };
			// Scrollable container for analysis rows. Its FixedHeight starts at the minimum and is
			// changed only by the resize handle below it.
			var analysisObjectList = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Spacing = AnalysisObjectListRowSpacing,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				BackgroundColor = StyleManager.GetColor( ColorKey.FormBackground ),
				CornerRadius = 4,
				Padding = new Padding( 2, 4, 2, 4 ),
				IsScrollable = true,
				AutoHideScrollbar = false,
				FixedHeight = AnalysisObjectListMinHeight
			};
			// Placeholder for an empty analysis list. Each Children.Clear removes it, and it is
			// re-added only when the manager reports no objects.
			var analysisObjectEmptyState = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Visible = false,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			// Muted grey is picked from the theme's dark-mode flag when the label is built.
			analysisObjectEmptyState.AddChild( new Label( "No analysis objects yet." )
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				Alignment = TextAlignment.Center,
				OverrideTextColor = StyleManager.CurrentTheme.IsDarkMode ? new SKColor(160, 160, 160) : SKColors.Gray,
				Padding = new Padding( 0, 10, 0, 10 )
			} );
			// Rebuilds the analysis list from manager.GetAnalysisObjects while keeping existing
			// row controls. It gathers the old rows, empties the list, then for each object either
			// reuses the row with the same Id, refreshed in place, or creates a new row, appending
			// rows in the manager's order. Old rows whose Id is gone are disposed afterwards.
			// Every row callback and several manager events route back here, so it must stay safe
			// to call repeatedly.
			void RefreshAnalysisObjects()
			{
				// Only rows are collected. The empty-state panel also sits in Children, but the
				// type test skips it.
				var existingAnalysisRows = new List<WindAnalysisObjectItemControl>();
				for( var childIndex = 0; childIndex < analysisObjectList.Children.Count; childIndex++ )
					if( analysisObjectList.Children[childIndex] is WindAnalysisObjectItemControl analysisRow )
						existingAnalysisRows.Add( analysisRow );

				// Clearing first lets the loop below re-add rows in the manager's current order,
				// so reordering needs no separate step.
				analysisObjectList.Children.Clear();
				var objects = manager.GetAnalysisObjects();
				for( var objectIndex = 0; objectIndex < objects.Count; objectIndex++ )
				{
					var objectInfo = objects[objectIndex];
					WindAnalysisObjectItemControl? row = null;
					// Linear search by Id: n objects checked against m old rows costs n×m
					// comparisons per refresh.
					for( var rowIndex = 0; rowIndex < existingAnalysisRows.Count; rowIndex++ )
						if( existingAnalysisRows[rowIndex].State.Id == objectInfo.Id )
						{
							row = existingAnalysisRows[rowIndex];
							break;
						}

					// Read once per object, so a unit system change is picked up on the next
					// refresh.
					var analysisObjectUnit = _settings.UnitSystem.Unit;
					if( row is not null )
					{
						// A reused row keeps its callbacks and only receives fresh name, mode,
						// visibility, selection, elevation and unit.
						row.RefreshState( objectInfo.Name, objectInfo.Mode, objectInfo.IsVisible, objectInfo.IsSelected, objectInfo.Elevation, analysisObjectUnit );
						analysisObjectList.AddChild( row );
						continue;
					}

					// New rows get callbacks that change the manager and then refresh at once, so
					// the list shows the change without waiting for a manager event.
					var newRow = new WindAnalysisObjectItemControl(
						new WindAnalysisObjectState( objectInfo.Id, objectInfo.Name, objectInfo.Mode, objectInfo.IsVisible, objectInfo.IsSelected )
						{
							Elevation = objectInfo.Elevation,
							ElevationUnit = analysisObjectUnit
						} )
					{
						OnSelectClicked = state =>
						{
							manager.SelectAnalysisObject( state.Id );
							RefreshAnalysisObjects();
						},
						OnFindClicked = state =>
						{
							// Find selects before zooming, so the zoomed object is also the
							// highlighted row after the refresh.
							manager.SelectAnalysisObject( state.Id );
							manager.ZoomAnalysisObject( state.Id );
							RefreshAnalysisObjects();
						},
						OnVisibilityToggled = state =>
						{
							manager.SetAnalysisObjectVisibility( state.Id, state.IsVisible.Active );
							RefreshAnalysisObjects();
						},
						OnDeleteClicked = state =>
						{
							manager.DeleteAnalysisObject( state.Id );
							RefreshAnalysisObjects();
						},
						OnElevationEdited = ( state, value ) => manager.SetAnalysisObjectElevation( state.Id, value )
					};
					analysisObjectList.AddChild( newRow );
				}

				// Disposal runs after the rebuild, so a row is disposed only once it is known not
				// to be reused. Removed rows are already out of Children because of the Clear
				// above.
				for( var rowIndex = 0; rowIndex < existingAnalysisRows.Count; rowIndex++ )
				{
					var removedRow = existingAnalysisRows[rowIndex];
					var rowMaintained = false;
					for( var objectIndex = 0; objectIndex < objects.Count; objectIndex++ )
						if( objects[objectIndex].Id == removedRow.State.Id )
						{
							rowMaintained = true;
							break;
						}
					if( !rowMaintained )
						removedRow.Dispose();
				}

				// With zero objects, the placeholder becomes the list's only child.
				if( objects.Count == 0 )
				{
					analysisObjectList.AddChild( analysisObjectEmptyState );
					analysisObjectEmptyState.Visible = true;
				}
				else
					analysisObjectEmptyState.Visible = false;

				// Scrolls to the first selected row in list order. If no row is selected, the
				// scroll position is left alone.
				for( var childIndex = 0; childIndex < analysisObjectList.Children.Count; childIndex++ )
					if( analysisObjectList.Children[childIndex] is WindAnalysisObjectItemControl row && row.State.IsSelected.Active )
					{
						analysisObjectList.ScrollToControl( row );
						break;
					}

				// Requests a repaint and a layout pass, since both row count and content may have
				// changed.
				MarkDirty();
				NeedsLayout?.Invoke();
			}

			// Declared as null first so the toggle lambda passed to the constructor can refer to
			// the button it belongs to. C# needs the variable assigned before it is captured, and
			// the lambda only runs later, on click.
			SplitButton? addAnalysisButton = null;
			addAnalysisButton = new SplitButton( new Label( "Add" ) { IsEditable = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Alignment = TextAlignment.Center }, () => addAnalysisButton!.IsExpanded = !addAnalysisButton.IsExpanded, false )
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				ItemSize = (int)Settings.SliderHeight,
				StretchItems = true,
				ContentSpacing = 2,
				ContentPadding = new Padding( 0, 2, 0, 0 )
			}.WithDocumentationId( "wind.selection.analysis" ).WithExtendedTooltip();
			// Adds one drop-down item per analysis mode. Pressing an item collapses the drop-down,
			// asks the manager for a new object of that mode, then rebuilds the list.
			void AddAnalysis( string text, WindAnalysisObjectMode mode )
			{
				var button = ButtonExtensions.CreateStandardButton( text, _ =>
				{
					addAnalysisButton!.IsExpanded = false;
					manager.AddAnalysisObject( mode );
					RefreshAnalysisObjects();
				} );
				button.HorizontalAlignment = HorizontalAlignment.Stretch;
				addAnalysisButton!.AddItem( button );
			}
			AddAnalysis( "Pedestrian level", WindAnalysisObjectMode.PedestrianLevel );
			AddAnalysis( "Horizontal", WindAnalysisObjectMode.Horizontal );
			AddAnalysis( "Vertical", WindAnalysisObjectMode.Vertical );
			AddAnalysis( "Custom", WindAnalysisObjectMode.Custom );

			// Holds the drag handle under the list; dragging changes only the list's FixedHeight.
			var analysisObjectResizeRow = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Stretch, ChildAlignment = LayoutAlignment.Center, Padding = new Padding( 0, 4, 0, 4 ) };
			analysisObjectResizeRow.AddChild( new ResizeHandleControl
			{
				OnDragY = delta =>
				{
					// Adds the drag delta to the current height but never goes below the minimum.
					// Example: a height of minimum plus 20 and a drag of -30 lands on the minimum,
					// not 10 below it.
					analysisObjectList.FixedHeight = Math.Max( AnalysisObjectListMinHeight, analysisObjectList.FixedHeight.GetValueOrDefault( AnalysisObjectListMinHeight ) + delta );
					NeedsLayout?.Invoke();
				}
			} );

			// Groups the list, the Add button and the handle so the whole analysis block can go
			// into one swappable section later.
			var analysisOutliner = new StackPanel { Orientation = Orientation.Vertical, Spacing = Settings.SpaceHalf, HorizontalAlignment = HorizontalAlignment.Stretch };
			analysisOutliner.AddChild( analysisObjectList );
			analysisOutliner.AddChild( addAnalysisButton );
			analysisOutliner.AddChild( analysisObjectResizeRow );
			// First fill happens here, after the list exists and before any manager handler is
			// attached.
			RefreshAnalysisObjects();

			// A left click that no row marked as handled reaches the list background. The manager
			// then receives Guid.Empty instead of a row id, and the list is rebuilt.
			analysisObjectList.MouseClick.Subscribe( e =>
			{
				if( e.Button != MouseButton.Left || e.Handled )
					return;
				manager.SelectAnalysisObject( Guid.Empty );
				RefreshAnalysisObjects();
			} );
			// Handlers are kept in locals so the TrackDispose calls can remove the very same
			// instances; removing a second, identical lambda would leave this one attached. Only
			// CurrentValue notifications update hasDomain and rebuild the list.
			PropertyChangedEventHandler? domainObjectCountChangedHandler = ( _, e ) =>
			{
				if( e.PropertyName != nameof(NumericalBinding.CurrentValue) )
					return;
				hasDomain.Active = manager.DomainObjectCount.CurrentValue > 0;
				RefreshAnalysisObjects();
			};
			PropertyChangedEventHandler? analysisObjectListChangedHandler = ( _, e ) =>
			{
				if( e.PropertyName == nameof( NumericalBinding.CurrentValue ) )
					RefreshAnalysisObjects();
			};
			// RefreshAnalysisObjects also runs whenever the manager raises AnalysisObjectsChanged,
			// which is not tied to a count change.
			Action? analysisObjectsChangedHandler = RefreshAnalysisObjects;
			manager.DomainObjectCount.PropertyChanged += domainObjectCountChangedHandler;
			manager.AnalysisObjectCount.PropertyChanged += analysisObjectListChangedHandler;
			manager.AnalysisObjectsChanged += analysisObjectsChangedHandler;
			TrackDispose( () => manager.DomainObjectCount.PropertyChanged -= domainObjectCountChangedHandler );
			TrackDispose( () => manager.AnalysisObjectCount.PropertyChanged -= analysisObjectListChangedHandler );
			TrackDispose( () => manager.AnalysisObjectsChanged -= analysisObjectsChangedHandler );

			// Second list, built like the analysis list and sharing its spacing and minimum
			// height.
			var emitterObjectList = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Spacing = AnalysisObjectListRowSpacing,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				BackgroundColor = StyleManager.GetColor( ColorKey.FormBackground ),
				CornerRadius = 4,
				Padding = new Padding( 2, 4, 2, 4 ),
				IsScrollable = true,
				AutoHideScrollbar = false,
				FixedHeight = AnalysisObjectListMinHeight
			};
			var emitterObjectEmptyState = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Visible = false,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			emitterObjectEmptyState.AddChild( new Label( "No emitters yet." )
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				Alignment = TextAlignment.Center,
				OverrideTextColor = StyleManager.CurrentTheme.IsDarkMode ? new SKColor(160, 160, 160) : SKColors.Gray,
				Padding = new Padding( 0, 10, 0, 10 )
			} );
			// Same reuse-by-Id rebuild as RefreshAnalysisObjects, but for emitters. Rows carry
			// only name, visibility and selection, and this list does not scroll to the selected
			// row.
			void RefreshEmitterObjects()
			{
				var existingEmitterRows = new List<WindEmitterObjectItemControl>();
				for( var childIndex = 0; childIndex < emitterObjectList.Children.Count; childIndex++ )
					if( emitterObjectList.Children[childIndex] is WindEmitterObjectItemControl emitterRow )
						existingEmitterRows.Add( emitterRow );

				emitterObjectList.Children.Clear();
				var objects = manager.GetEmitterObjects();
				for( var objectIndex = 0; objectIndex < objects.Count; objectIndex++ )
				{
					var objectInfo = objects[objectIndex];
					WindEmitterObjectItemControl? row = null;
					for( var rowIndex = 0; rowIndex < existingEmitterRows.Count; rowIndex++ )
						if( existingEmitterRows[rowIndex].State.Id == objectInfo.Id )
						{
							row = existingEmitterRows[rowIndex];
							break;
						}

					if( row is not null )
					{
						// Reused emitter rows are refreshed in place and keep their original
						// callbacks.
						row.RefreshState( objectInfo.Name, objectInfo.IsVisible, objectInfo.IsSelected );
						emitterObjectList.AddChild( row );
						continue;
					}

					var newRow = new WindEmitterObjectItemControl(
						new WindEmitterObjectState( objectInfo.Id, objectInfo.Name, objectInfo.IsVisible, objectInfo.IsSelected ) )
					{
						OnSelectClicked = state =>
						{
							manager.SelectEmitter( state.Id );
							RefreshEmitterObjects();
						},
						OnFindClicked = state =>
						{
							manager.SelectEmitter( state.Id );
							manager.ZoomEmitter( state.Id );
							RefreshEmitterObjects();
						},
						OnVisibilityToggled = state => manager.SetEmitterVisibility( state.Id, state.IsVisible.Active ),
						OnDeleteClicked = state =>
						{
							manager.DeleteEmitter( state.Id );
							RefreshEmitterObjects();
						}
					};
					emitterObjectList.AddChild( newRow );
				}

				for( var rowIndex = 0; rowIndex < existingEmitterRows.Count; rowIndex++ )
				{
					var removedRow = existingEmitterRows[rowIndex];
					var rowMaintained = false;
					for( var objectIndex = 0; objectIndex < objects.Count; objectIndex++ )
						if( objects[objectIndex].Id == removedRow.State.Id )
						{
							rowMaintained = true;
							break;
						}
					if( !rowMaintained )
						removedRow.Dispose();
				}

				if( objects.Count == 0 )
				{
					emitterObjectList.AddChild( emitterObjectEmptyState );
					emitterObjectEmptyState.Visible = true;
				}
				else
					emitterObjectEmptyState.Visible = false;

				MarkDirty();
				NeedsLayout?.Invoke();
			}
			// Adds one emitter and rebuilds the list straight away. The EmitterObjectCount handler
			// may rebuild it again, which only refreshes the reused rows.
			var addEmitterButton = ButtonExtensions.CreateStandardButton( "Add", _ =>
			{
				manager.AddEmitter();
				RefreshEmitterObjects();
			} ).WithDocumentationId( "wind.selection.emitters" ).WithExtendedTooltip();
			addEmitterButton.HorizontalAlignment = HorizontalAlignment.Stretch;

			var emitterResizeRow = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Stretch, ChildAlignment = LayoutAlignment.Center, Padding = new Padding( 0, 4, 0, 4 ) };
			emitterResizeRow.AddChild( new ResizeHandleControl
			{
				OnDragY = delta =>
				{
					emitterObjectList.FixedHeight = Math.Max( AnalysisObjectListMinHeight, emitterObjectList.FixedHeight.GetValueOrDefault( AnalysisObjectListMinHeight ) + delta );
					NeedsLayout?.Invoke();
				}
			} );
			var emitterOutliner = new StackPanel { Orientation = Orientation.Vertical, Spacing = Settings.SpaceHalf, HorizontalAlignment = HorizontalAlignment.Stretch };
			emitterOutliner.AddChild( emitterObjectList );
			emitterOutliner.AddChild( addEmitterButton );
			emitterOutliner.AddChild( emitterResizeRow );
			// Initial fill, done before the count handler is attached.
			RefreshEmitterObjects();

			emitterObjectList.MouseClick.Subscribe( e =>
			{
				if( e.Button != MouseButton.Left || e.Handled )
					return;
				manager.SelectEmitter( Guid.Empty );
				RefreshEmitterObjects();
			} );
			// Emitter rows follow the manager only through count changes, row callbacks and the
			// Add button. Other notifications on EmitterObjectCount are ignored.
			PropertyChangedEventHandler? emitterObjectListChangedHandler = ( _, e ) =>
			{
				if( e.PropertyName == nameof(NumericalBinding.CurrentValue) )
					RefreshEmitterObjects();
			};
			manager.EmitterObjectCount.PropertyChanged += emitterObjectListChangedHandler;
			TrackDispose( () => manager.EmitterObjectCount.PropertyChanged -= emitterObjectListChangedHandler );

			// Instant or averaged results; placed next to the velocity slider in the direction
			// settings.
			SegmentedToggle average = new SegmentedToggle {
				Binding = manager.AverageResults,
				FixedHeight = Settings.SliderHeight,
				LeftContent = new Label( Strings.Instant_Label ) { Font = LabelFont.Regular, IsEditable = false },
				RightContent = new Label( Strings.Average_Label ) { Font = LabelFont.Regular, IsEditable = false } }.WithDocumentationId( "wind.toggle.average" ).WithExtendedTooltip();

			// Surface flowlines on or off. Its binding also decides whether the count, speed and
			// length sliders appear.
			var surfaceFlowlinesToggle = new SegmentedToggle
			{
				Binding = _manager.SurfaceFlowlines,
				FixedHeight = Settings.SliderHeight,
				LeftContent = new Label( Strings.Hidden_Label ) { Font = LabelFont.Regular, IsEditable = false },
				RightContent = new Label( Strings.Visible_Label ) { Font = LabelFont.Regular, IsEditable = false }
			}.WithDocumentationId( "wind.toggle.flowlines-visibility" ).WithExtendedTooltip();

			// Switches between single-direction and comfort analysis. WindComfortMode drives the
			// date/time, settings, appearance and expert warm-up sections.
			var comfortModeToggle = new SegmentedToggle
			{
				Binding = _manager.WindComfortMode,
				FixedHeight = Settings.SliderHeight,
				LeftContent = new Label( Strings.Direction_Label ) { Font = LabelFont.Highlight, IsEditable = false },
				RightContent = new Label( Strings.Comfort_Label ) { Font = LabelFont.Highlight, IsEditable = false }
			}.WithDocumentationId( "wind.toggle.direction-comfort" ).WithExtendedTooltip();

			// Wind Direction Presets
			Padding smallPadding = new( 2, 4 );
			// Each entry pairs a button with the heading it writes, so the highlight code compares
			// against the same number. The eight presets step by 45 degrees from N at 0.
			var dirButtons = new[]
			{
				(ButtonExtensions.CreateStandardButton("N", _ => _manager.AnalysisMeshRotation.CurrentValue = 0).WithDocumentationId("wind.button-row.cardinal-directions.north"), 0.0),
				(ButtonExtensions.CreateStandardButton("NE", _ => _manager.AnalysisMeshRotation.CurrentValue = 45).WithDocumentationId("wind.button-row.cardinal-directions.north-east"), 45.0),
				(ButtonExtensions.CreateStandardButton("E", _ => _manager.AnalysisMeshRotation.CurrentValue = 90).WithDocumentationId("wind.button-row.cardinal-directions.east"), 90.0),
				(ButtonExtensions.CreateStandardButton("SE", _ => _manager.AnalysisMeshRotation.CurrentValue = 135).WithDocumentationId("wind.button-row.cardinal-directions.south-east"), 135.0),
				(ButtonExtensions.CreateStandardButton("S", _ => _manager.AnalysisMeshRotation.CurrentValue = 180).WithDocumentationId("wind.button-row.cardinal-directions.south"), 180.0),
				(ButtonExtensions.CreateStandardButton("SW", _ => _manager.AnalysisMeshRotation.CurrentValue = 225).WithDocumentationId("wind.button-row.cardinal-directions.south-west"), 225.0),
				(ButtonExtensions.CreateStandardButton("W", _ => _manager.AnalysisMeshRotation.CurrentValue = 270).WithDocumentationId("wind.button-row.cardinal-directions.west"), 270.0),
				(ButtonExtensions.CreateStandardButton("NW", _ => _manager.AnalysisMeshRotation.CurrentValue = 315).WithDocumentationId("wind.button-row.cardinal-directions.north-west"), 315.0)
			};
			// Buttons act as toggles only for their lit state. A click writes the rotation, and
			// which button is lit then follows from UpdateDirSelection.
			foreach( var (btn, _) in dirButtons )
			{
				btn.Padding = smallPadding;
				btn.IsToggle = true;
			}
			// Lights only the button whose heading equals the current rotation exactly. Example:
			// 90 lights E, 90.5 lights none, and a weather-driven 270 lights W.
			void UpdateDirSelection()
			{
				var cur = _manager.AnalysisMeshRotation.CurrentValue;
				foreach( var (btn, v) in dirButtons )
					btn.IsOn = cur == v;
			}
			UpdateDirSelection();
			// Any rotation change, whether from a preset, the slider or weather data, relights the
			// preset row.
			PropertyChangedEventHandler? analysisMeshRotationChangedHandler = ( _, e ) => { if( e.PropertyName == nameof(NumericalBinding.CurrentValue) ) UpdateDirSelection(); };
			_manager.AnalysisMeshRotation.PropertyChanged += analysisMeshRotationChangedHandler;
			TrackDispose( () => _manager.AnalysisMeshRotation.PropertyChanged -= analysisMeshRotationChangedHandler );

			// Named aliases for the settings row, in the same N-to-NW order as the array.
			var nButton = dirButtons[0].Item1;
			var neButton = dirButtons[1].Item1;
			var eButton = dirButtons[2].Item1;
			var seButton = dirButtons[3].Item1;
			var sButton = dirButtons[4].Item1;
			var swButton = dirButtons[5].Item1;
			var wButton = dirButtons[6].Item1;
			var nwButton = dirButtons[7].Item1;

			// Wind Date/Time Presets
			(Button, Button, Button) windDateButtons = default;
			// The tuple is set to default first because UpdateWindDateSelection and SetWindDate
			// capture it, and C# needs it definitely assigned before those local functions are
			// used. Summer and Winter swap months by IsSouthernHemisphere, which is read at click
			// time, while their tooltips are picked once here. Equinox always sets month 3, day
			// 20.
			windDateButtons = (
				ButtonExtensions.CreateStandardButton(Strings.Equinox_Label, _ => SetWindDate( 3, 20 )).WithDocumentationId("wind.datetime.date-presets.equinox"),
				ButtonExtensions.CreateStandardButton(Strings.Summer_Label, _ => SetWindDate( _settings.IsSouthernHemisphere ? 12 : 6, 21 ), _settings.IsSouthernHemisphere ? Strings.Winter_Tooltip : Strings.Summer_Tooltip).WithDocumentationId("wind.datetime.date-presets.summer"),
				ButtonExtensions.CreateStandardButton(Strings.Winter_Label, _ => SetWindDate( _settings.IsSouthernHemisphere ? 6 : 12, 21 ), _settings.IsSouthernHemisphere ? Strings.Summer_Tooltip : Strings.Winter_Tooltip).WithDocumentationId("wind.datetime.date-presets.winter") );
			windDateButtons.Item1.IsToggle = true; windDateButtons.Item2.IsToggle = true; windDateButtons.Item3.IsToggle = true;
			// Highlight test mirrors the click targets above, hemisphere swap included, so a
			// change to a preset's month or day must be made in both places. Example: in the
			// southern hemisphere, month 12 day 21 lights Summer.
			void UpdateWindDateSelection()
			{
				// Binding values are truncated to int before comparison.
				var month = (int)manager.StartMonth.CurrentValue;
				var day = (int)manager.StartDay.CurrentValue;
				windDateButtons.Item1.IsOn = month == 3 && day == 20;
				windDateButtons.Item2.IsOn = month == ( _settings.IsSouthernHemisphere ? 12 : 6 ) && day == 21;
				windDateButtons.Item3.IsOn = month == ( _settings.IsSouthernHemisphere ? 6 : 12 ) && day == 21;
			}
			UpdateWindDateSelection();
			PropertyChangedEventHandler? windDateHighlightChangedHandler = ( _, e ) => { if( e.PropertyName == nameof(NumericalBinding.CurrentValue) ) UpdateWindDateSelection(); };
			manager.StartMonth.PropertyChanged += windDateHighlightChangedHandler;
			manager.StartDay.PropertyChanged += windDateHighlightChangedHandler;
			TrackDispose( () => { manager.StartMonth.PropertyChanged -= windDateHighlightChangedHandler; manager.StartDay.PropertyChanged -= windDateHighlightChangedHandler; } );
			// Sets the range from the chosen start date, then refreshes the highlight at once
			// rather than waiting for the StartMonth and StartDay notifications.
			void SetWindDate( int month, int day ) { this._manager.SetDateRange( month, day ); UpdateWindDateSelection(); }

			// Assigned only when the direction slider is built inside its swappable section; until
			// then, reference updates skip it.
			Slider? windDirectionSlider = null;
			// A date, hour or weather-data change looks up the hourly wind direction again. The
			// lambda calls a local function declared further down, which C# allows.
			PropertyChangedEventHandler? windDateTimeChangedHandler = ( s, e ) => { if( e.PropertyName == nameof(NumericalBinding.CurrentValue) ) UpdateWindDirReference(); };
			manager.StartMonth.PropertyChanged += windDateTimeChangedHandler;
			manager.StartDay.PropertyChanged += windDateTimeChangedHandler;
			manager.WindHour.PropertyChanged += windDateTimeChangedHandler;
			Action? weatherDataChangedHandler = UpdateWindDirReference;
			globalSettings.WeatherDataChanged += weatherDataChangedHandler;
			TrackDispose( () => { manager.StartMonth.PropertyChanged -= windDateTimeChangedHandler; manager.StartDay.PropertyChanged -= windDateTimeChangedHandler; manager.WindHour.PropertyChanged -= windDateTimeChangedHandler; globalSettings.WeatherDataChanged -= weatherDataChangedHandler; } );

			// Reads the entry for StartMonth, StartDay and WindHour from a full-year hourly
			// series. When its direction is valid, it writes that direction to
			// AnalysisMeshRotation and marks it on the slider. Missing or short data only clears
			// the slider marker and leaves the rotation alone.
			void UpdateWindDirReference()
			{
				var w = globalSettings.HourlyWeatherData;
				// 8760 is 365 days × 24 hours, one non-leap year of hourly records; shorter arrays
				// are treated as unusable.
				if( w == null || w.Length < 8760 )
				{
					if( windDirectionSlider != null ) windDirectionSlider.ReferenceValue = null;
					return;
				}

				// Binding values are truncated to int before being clamped.
				int m = (int)manager.StartMonth.CurrentValue, d = (int)manager.StartDay.CurrentValue, h = (int)manager.WindHour.CurrentValue;
				// Clamping keeps out-of-range month and hour values out of DaysInMonth and the
				// DateTime constructor. Days are capped to the month length in a fixed non-leap
				// year, so a February day of 29 or 31 becomes 28.
				m = Math.Clamp( m, 1, 12 );
				h = Math.Clamp( h, 0, 23 );
				int daysInMonth = DateTime.DaysInMonth( 2001, m );
				if( d > daysInMonth ) d = daysInMonth;

				// Hour index from the start of the year. Example: month 3, day 20, hour 12 gives
				// day-of-year 79, so (79 − 1) × 24 + 12 = 1884.
				int idx = ( new DateTime( 2001, m, d ).DayOfYear - 1 ) * 24 + h;
				// Bounds check before indexing the series.
				if( idx >= 0 && idx < w.Length )
				{
					// An invalid entry, such as NaN or a heading above 360, clears the slider
					// marker but keeps the last rotation.
					if( TryNormalizeWindDirection(w[idx].WindDirection, out var direction ) )
					{
						// This write fires the rotation handler, which relights the matching
						// preset button.
						manager.AnalysisMeshRotation.CurrentValue = direction;
						if( windDirectionSlider != null ) windDirectionSlider.ReferenceValue = direction;
					}
					else if( windDirectionSlider != null )
						windDirectionSlider.ReferenceValue = null;
				}
			}

			// Two controls edit the same manager.Gradient: this one for the surface branch and the
			// next one for the flowlines branch.
			var windColor = new GradientControl( manager.Gradient )
			{
				FixedHeight = Settings.SliderHeight,
				CornerRadius = 4,
				OnRequestEdit = stop => _settings.EditColor( stop ),
				PresetProvider = GradientPresets.GetWindPresets
			};
			var windColorStreamlines = new GradientControl( manager.Gradient )
			{
				FixedHeight = Settings.SliderHeight,
				CornerRadius = 4,
				OnRequestEdit = stop => _settings.EditColor( stop ),
				PresetProvider = GradientPresets.GetWindPresets
			};

			// SpeedupMode picks the velocity or speedup gradient here, and the matching range
			// slider in the expert section.
			var speedupToggle = new SegmentedToggle
			{
				Binding = manager.SpeedupMode,
				FixedHeight = Settings.SliderHeight,
				LeftContent = new Label( Strings.Velocity_Label ) { Font = LabelFont.Highlight, IsEditable = false },
				RightContent = new Label( Strings.Speedup_Label ) { Font = LabelFont.Highlight, IsEditable = false }
			}.WithDocumentationId( "wind.toggle.velocity-speedup" ).WithExtendedTooltip();
			var speedupColor = new GradientControl( manager.SpeedupGradient )
			{
				FixedHeight = Settings.SliderHeight,
				CornerRadius = 4,
				OnRequestEdit = stop => _settings.EditColor( stop ),
				PresetProvider = GradientPresets.GetSpeedupPresets
			};

			// Three-option toggle over ComfortStandardToggle. NEN 8100 is detected below by
			// comparing its integer value with ComfortStandard.NEN8100.
			var comfortStandard = new SegmentedToggle(
				manager.ComfortStandardToggle,
				new Control[]
				{
					new Label( "Lawson" ) { Font = LabelFont.Highlight, IsEditable = false },
					new Label( "LDDC" ) { Font = LabelFont.Highlight, IsEditable = false },
					new Label( "NEN 8100" ) { Font = LabelFont.Highlight, IsEditable = false }
				} )
			{
				FixedHeight = Settings.SliderHeight
			}.WithDocumentationId( "wind.toggle.comfort-standard" ).WithExtendedTooltip();

			var nenSafetyToggle = new SegmentedToggle { Binding = manager.NenSafetyMode, FixedHeight = Settings.SliderHeight, LeftContent = new Label( Strings.Comfort_Label ) { Font = LabelFont.Highlight, IsEditable = false }, RightContent = new Label( "Safety" ) { Font = LabelFont.Highlight, IsEditable = false } }.WithDocumentationId( "wind.toggle.nen-safety" ).WithExtendedTooltip();

			// Initial value only. UpdateNenSelection keeps it current, and it gates the safety
			// toggle section.
			BooleanBinding nenStandardActive = new() { Active = (int)manager.ComfortStandardToggle.CurrentValue == (int)ComfortStandard.NEN8100 };

			// NEN 8100 comfort/safety toggle
			var nenSafetySection = new StackPanel { Orientation = Orientation.Vertical };
			nenSafetySection.AddChild( nenSafetyToggle );
			nenSafetySection.AddVerticalSpace( Settings.SpaceHalf );

			// Period toggle
			var comfortPeriodToggle = new SegmentedToggle
			{
				Binding = _manager.WindComfortSeasonMode,
				FixedHeight = Settings.SliderHeight,
				LeftContent = new Label( "Annual" ) { Font = LabelFont.Highlight, IsEditable = false },
				RightContent = new Label( "Seasonal" ) { Font = LabelFont.Highlight, IsEditable = false }
			}.WithDocumentationId( "wind.toggle.comfort-period" ).WithExtendedTooltip();

			// Each entry stores the northern-hemisphere start and end month and day next to its
			// button, so the click and the highlight can shift them the same way. Winter runs from
			// 12/21 across the year end to 3/19.
			var comfortSeasonPresets = new[]
			{
				(ButtonExtensions.CreateStandardButton( Strings.Spring_Label, _ => SetWindSeason( 3, 20, 6, 20 ) ).WithDocumentationId("wind.datetime.season-presets.spring"), 3, 20, 6, 20),
				(ButtonExtensions.CreateStandardButton( Strings.Summer_Label, _ => SetWindSeason( 6, 21, 9, 22 ) ).WithDocumentationId("wind.datetime.season-presets.summer"), 6, 21, 9, 22),
				(ButtonExtensions.CreateStandardButton( Strings.Autumn_Label, _ => SetWindSeason( 9, 23, 12, 20 ) ).WithDocumentationId("wind.datetime.season-presets.autumn"), 9, 23, 12, 20),
				(ButtonExtensions.CreateStandardButton( Strings.Winter_Label, _ => SetWindSeason( 12, 21, 3, 19 ) ).WithDocumentationId("wind.datetime.season-presets.winter"), 12, 21, 3, 19)
			};
			foreach( var (btn, sm, sd, em, ed) in comfortSeasonPresets )
			{
				btn.IsToggle = true;
				// Tooltip text is built on demand, so it reflects the hemisphere setting at hover
				// time.
				btn.TooltipContentFactory = () => TooltipFactory.CreateTextContent( ButtonExtensions.FormatSeasonRangeTooltip(Strings.Wind_Window_Tooltip_Format, _settings.IsSouthernHemisphere, sm, sd, em, ed) );
			}
			// A preset lights only when start month, start day, end month and end day all match
			// after the hemisphere shift. Only the months are shifted, never the days.
			void UpdateWindSeasonSelection()
			{
				var startMonth = (int)manager.StartMonth.CurrentValue;
				var startDay = (int)manager.StartDay.CurrentValue;
				var endMonth = (int)manager.EndMonth.CurrentValue;
				var endDay = (int)manager.EndDay.CurrentValue;
				foreach( var (btn, sm, sd, em, ed) in comfortSeasonPresets )
				{
					var (shiftedStart, shiftedEnd) = ButtonExtensions.ShiftSeasonMonthsForHemisphere( _settings.IsSouthernHemisphere, sm, em );
					btn.IsOn = startMonth == shiftedStart && startDay == sd &&
					           endMonth == shiftedEnd && endDay == ed;
				}
			}
			UpdateWindSeasonSelection();
			// Unlike the other handlers, this one ignores PropertyName and recomputes on any
			// notification.
			PropertyChangedEventHandler? comfortSeasonChangedHandler = ( s, b ) => UpdateWindSeasonSelection();
			manager.StartMonth.PropertyChanged += comfortSeasonChangedHandler;
			manager.StartDay.PropertyChanged += comfortSeasonChangedHandler;
			manager.EndMonth.PropertyChanged += comfortSeasonChangedHandler;
			manager.EndDay.PropertyChanged += comfortSeasonChangedHandler;
			TrackDispose( () =>
			{
				manager.StartMonth.PropertyChanged -= comfortSeasonChangedHandler;
				manager.StartDay.PropertyChanged -= comfortSeasonChangedHandler;
				manager.EndMonth.PropertyChanged -= comfortSeasonChangedHandler;
				manager.EndDay.PropertyChanged -= comfortSeasonChangedHandler;
			} );
			// Applies the same hemisphere shift as the highlight before writing the four-part
			// range. The highlight then updates through the month and day notifications, not here.
			void SetWindSeason( int startMonth, int startDay, int endMonth, int endDay )
			{
				var (shiftedStart, shiftedEnd) = ButtonExtensions.ShiftSeasonMonthsForHemisphere( _settings.IsSouthernHemisphere, startMonth, endMonth );
				this._manager.SetDateRange( shiftedStart, startDay, shiftedEnd, endDay );
			}

			// Presets depend on the current standard and the NEN safety mode, and the lambda reads
			// both each time presets are requested.
			var comfortColor = new GradientControl( manager.ComfortGradient )
			{
				FixedHeight = Settings.SliderHeight,
				CornerRadius = 4,
				OnRequestEdit = stop => _settings.EditColor( stop ),
				PresetProvider = () => GradientPresets.GetComfortPresets( manager.ComfortStandardToggle, manager.NenSafetyMode )
			}.WithDocumentationId( "wind.gradient.comfort" ).WithExtendedTooltip();

			// UpdateNenSelection switches this label's text and documentation id between comfort
			// and safety.
			var comfortGradientLabel = new Label( Strings.Comfort_Label ) {
				FixedWidth = Settings.LabelWidth, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Alignment = TextAlignment.Left, IsEditable = false
			}.WithDocumentationId( "wind.gradient.comfort" ).WithExtendedTooltip();

			// Safety wording applies only when NEN 8100 is selected and NenSafetyMode is active.
			// Example: Lawson with NenSafetyMode still active keeps the Comfort label and id.
			void UpdateNenSelection()
			{
				var isNen = (int)manager.ComfortStandardToggle.CurrentValue == (int)ComfortStandard.NEN8100;
				var isSafety = isNen && manager.NenSafetyMode.Active;
				nenStandardActive.Active = isNen;
				comfortGradientLabel.Text = isSafety ? "Safety" : Strings.Comfort_Label;
				var docId = isSafety ? "wind.gradient.nen-safety" : "wind.gradient.comfort";
				comfortGradientLabel.DocumentationId = docId;
				comfortColor.DocumentationId = docId;
				NeedsLayout?.Invoke();
				MarkDirty();
			}
			PropertyChangedEventHandler? comfortAppearanceChanged = ( s, b ) => UpdateNenSelection();
			manager.ComfortStandardToggle.PropertyChanged += comfortAppearanceChanged;
			manager.NenSafetyMode.PropertyChanged += comfortAppearanceChanged;
			TrackDispose( () => { manager.ComfortStandardToggle.PropertyChanged -= comfortAppearanceChanged; manager.NenSafetyMode.PropertyChanged -= comfortAppearanceChanged; } );
			// Run once after subscribing, so the initial labels and nenStandardActive match the
			// bindings.
			UpdateNenSelection();

			// Both ends of each range are held at zero or above, with no upper bound.
			var speedupRange = new SliderRange(
				SliderSettingsLimits.WithSliderSettingsLimits( _manager.MinSpeedup, 0, double.PositiveInfinity, true ),
				SliderSettingsLimits.WithSliderSettingsLimits( _manager.MaxSpeedup, 0, double.PositiveInfinity, true ),
				new NumericalBinding { CurrentValue = 0 },
				new NumericalBinding { CurrentValue = 2 }
			){
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = Settings.SliderHeight,
				DisplayUnit = new UnitBinding { Unit = Unit.Multiplier },
				TooltipAnchor = Anchor.Top,
				TooltipOffset = new SizeF( 0, -5 )
			}.WithDocumentationId( "wind.advanced.speedup-range" ).WithExtendedTooltip();
			var velocityRange = new SliderRange(
				SliderSettingsLimits.WithSliderSettingsLimits( _manager.MinVelocity, 0, double.PositiveInfinity, true ),
				SliderSettingsLimits.WithSliderSettingsLimits( _manager.MaxVelocity, 0, double.PositiveInfinity, true ),
				new NumericalBinding { CurrentValue = 0 },
				new NumericalBinding { CurrentValue = 15 }
			){
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = Settings.SliderHeight,
				DisplayUnit = new UnitBinding { Unit = Unit.MeterPerSecond },
				TooltipAnchor = Anchor.Top,
				TooltipOffset = new SizeF( 0, -5 )
			}.WithDocumentationId( "wind.advanced.velocity-range" ).WithExtendedTooltip();

			// From here on, controls are appended in display order; everything above only created
			// them.
			this.AddHeader( Strings.Wind_Label.ToUpperInvariant() ).AddVerticalSpace( Settings.SpaceDouble );

			// 1. Wind Comfort Toggle
			this.AddChild( comfortModeToggle );
			// The surface/flowlines choice is offered only in the first builder, the same side
			// that holds the direction and velocity settings below. The comfort side adds nothing
			// here.
			this.AddSwappableSection( manager.WindComfortMode, p => { p.AddChild( streamlinesToggle ); }, p => { } );

			this.AddVerticalSpace( Settings.SpaceDouble ).AddHeaderSecondary( Strings.Geometry_Label );

			// 2.1 Geometry Selection
			this.AddChild( selectionButton );
			// The outliners sit in the builder paired with a set domain. Inside it,
			// StreamlinesMode picks the analysis-object outliner or the emitter outliner.
			this.AddSwappableSection( hasDomain,
				p => { },
				p =>
				{
					p.AddVerticalSpace( Settings.SpaceHalf );
					p.AddSwappableSection( _manager.StreamlinesMode,
						// Option A: Surface
						q => { q.AddChild( analysisOutliner ); },
						// Option B: Flowlines
						q => { q.AddChild( emitterOutliner ); } );
				}
			);

			// Simulation history
			ISimulationControllable simulationControls = _manager;
			// Recording support is optional. When the manager lacks the interface, recordings
			// count as zero.
			var recordingLibrary = _manager as IRecordingLibraryCapable;
			// Loaded before HasSimData is first evaluated, so existing recordings can reveal the
			// simulation section at once.
			recordingLibrary?.LoadRecordingsForActiveDocument();

			// True while a simulation runs, once statistics exist, while any analysis object
			// exists, or when at least one recording is stored.
			bool HasSimData()
			{
				if( simulationControls.IsSimulationRunning.Active || manager.LatestStatistics != null || manager.AnalysisObjectCount.CurrentValue > 0 )
					return true;
				return (recordingLibrary?.Recordings.Count ?? 0) > 0;
			}

			// One binding shared by every handler below and by the statistics handler near the
			// end; each recomputes it from scratch.
			var hasSimData = new BooleanBinding { Active = HasSimData() };

			// The running flag answers to Active, the object count to CurrentValue; other
			// notifications are skipped.
			PropertyChangedEventHandler? simulationRunningChangedHandler = ( _, e ) => { if( e.PropertyName == nameof(BooleanBinding.Active) ) hasSimData.Active = HasSimData(); };
			PropertyChangedEventHandler? analysisObjectCountChangedHandler = ( _, e ) => { if( e.PropertyName == nameof(NumericalBinding.CurrentValue) ) hasSimData.Active = HasSimData(); };
			simulationControls.IsSimulationRunning.PropertyChanged += simulationRunningChangedHandler;
			manager.AnalysisObjectCount.PropertyChanged += analysisObjectCountChangedHandler;
			System.ComponentModel.ListChangedEventHandler? recordingsChangedHandler = ( _, _ ) => hasSimData.Active = HasSimData();
			// Subscribed only when recordings are supported, and the disposer checks the same
			// condition.
			if( recordingLibrary != null )
				recordingLibrary.Recordings.ListChanged += recordingsChangedHandler;
			TrackDispose( () => simulationControls.IsSimulationRunning.PropertyChanged -= simulationRunningChangedHandler );
			TrackDispose( () => manager.AnalysisObjectCount.PropertyChanged -= analysisObjectCountChangedHandler );
			TrackDispose( () =>
			{
				if( recordingLibrary != null )
					recordingLibrary.Recordings.ListChanged -= recordingsChangedHandler;
			} );

			// The manager must also implement ISimulationControllable and IPlaybackCapable for the
			// casts in this builder to succeed.
			this.AddSwappableSection( hasSimData, p => { }, p =>
			{
				p.AddVerticalSpace( Settings.SpaceSingle ).AddHeaderSecondary( "Simulation" );
				p.AddChild( new SimulationControlPanel( (ISimulationControllable)this._manager, (IPlaybackCapable)this._manager, "wind.toggle.live-recording" ) );
			} );

			// Date and time
			this.AddSwappableSection( manager.WindComfortMode, p =>
			{
				p.AddVerticalSpace( Settings.SpaceSingle ).AddHeaderSecondary( Strings.DateTime_Label );
				p.AddVerticalSpace( Settings.SpaceHalf );
				p.AddDocumentedLabelAndControlsExtended( "wind.datetime.date-presets", Strings.Date_Label, windDateButtons.Item1, windDateButtons.Item2, windDateButtons.Item3 )
					.AddDocumentedLabelAndMonthSliderExtended( "wind.datetime.month", Strings.Month_Label, manager.StartMonth )
					.AddDocumentedLabelAndSliderExtended( "wind.datetime.day", Strings.Day_Label, manager.StartDay, null, -1f, null, false )
					.AddDocumentedLabelAndSliderExtended( "wind.datetime.hour", Strings.Hour_Label, manager.WindHour, null, 1f, null, false );
			}, p => { } );

			// 2.2 Geometry Direction & Velocity shared settings
			this.AddVerticalSpace( Settings.SpaceSingle ).AddHeaderSecondary( Strings.Settings_Label );
			// Direction side: preset buttons, the direction slider with its weather reference,
			// inlet velocity and the instant/average toggle. Comfort side: period toggle, optional
			// season range, and the number of directions, limited to 4 through 36.
			this.AddSwappableSection( manager.WindComfortMode, p =>
			{
				p.AddDocumentedLabelAndControlsExtended( "wind.button-row.cardinal-directions", "Preset", nButton, neButton, eButton, seButton, sButton, swButton, wButton, nwButton );
				p.AddDocumentedLabelAndSliderExtended( "wind.slider.direction", Strings.Direction_Label, SliderSettingsLimits.WithSliderSettingsLimits( _manager.AnalysisMeshRotation, 0, 360, true ), out var wds, new UnitBinding { Unit = Unit.Degree }, 1f, null, true );
				// The slider exists only from this point, so the reference marker is set right
				// after it is captured rather than waiting for the next date or weather change.
				windDirectionSlider = wds;
				UpdateWindDirReference();
				p.AddDocumentedLabelAndSliderExtended( "wind.slider.velocity", Strings.Velocity_Label, SliderSettingsLimits.WithSliderSettingsLimits( _manager.InletVelocity, 0, double.PositiveInfinity, true ), new UnitBinding { Unit = Unit.MeterPerSecond }, -1f, null, true ).AddDocumentedLabelAndControlsExtended( "wind.toggle.average", Strings.Results_Label, average );
			},
			p =>
			{
				p.AddChild( comfortPeriodToggle );
				p.AddSwappableSection( _manager.WindComfortSeasonMode,
					q => q.AddVerticalSpace( Settings.SpaceHalf ),
					q =>
					{
						q.AddVerticalSpace( Settings.SpaceHalf );
						q.AddDocumentedLabelAndControlsExtended( "wind.datetime.season-presets", Strings.Season_Label, comfortSeasonPresets[0].Item1, comfortSeasonPresets[1].Item1, comfortSeasonPresets[2].Item1, comfortSeasonPresets[3].Item1 )
							.AddDocumentedLabelAndMonthSliderExtended( "wind.datetime.start-month", Strings.Start_Label + " " + Strings.Month_Label.ToLowerInvariant(), manager.StartMonth )
							.AddDocumentedLabelAndSliderExtended( "wind.datetime.start-day", Strings.Start_Label + " " + Strings.Day_Label.ToLowerInvariant(), manager.StartDay, null, -1f, null, false );
						q.AddVerticalSpace( Settings.SpaceSingle );
						q.AddDocumentedLabelAndMonthSliderExtended( "wind.datetime.end-month", Strings.End_Label + " " + Strings.Month_Label.ToLowerInvariant(), manager.EndMonth )
							.AddDocumentedLabelAndSliderExtended( "wind.datetime.end-day", Strings.End_Label + " " + Strings.Day_Label.ToLowerInvariant(), manager.EndDay, null, -1f, null, false );
					} );
				p.AddDocumentedLabelAndSliderExtended( "wind.slider.directions", Strings.Directions_Label, SliderSettingsLimits.WithSliderSettingsLimits( manager.WindComfortDirections, 4, 36, true ), null, -1f, null, true );
			} );

			// 2.3 Appearance Settings
			this.AddVerticalSpace( Settings.SpaceSingle ).AddHeaderSecondary( Strings.Appearance_Label );
			// Appearance follows three nested switches: comfort mode, then surface versus
			// flowlines, then velocity versus speedup.
			this.AddSwappableSection( manager.WindComfortMode,
				p =>
			{
				p.AddSwappableSection( _manager.StreamlinesMode,
					// Option A: Surface
					q =>
					{
						q.AddChild( speedupToggle );
						q.AddVerticalSpace( Settings.SpaceHalf );
						q.AddSwappableSection( _manager.SpeedupMode,
							// Option A: Wind Velocity
							r => { r.AddDocumentedLabelAndControlsExtended( "wind.gradient.velocity", Strings.Velocity_Label, windColor ); },
							// Option B: Speedup
							r => { r.AddDocumentedLabelAndControlsExtended( "wind.gradient.speedup", Strings.Speedup_Label, speedupColor ); } );
						q.AddVerticalSpace( Settings.SpaceHalf );
						q.AddDocumentedLabelAndControlsExtended( "wind.toggle.flowlines-visibility", Strings.Flowlines_Label, surfaceFlowlinesToggle );
						// The count, speed and length sliders sit in the second builder, matching
						// the Visible side of the toggle above.
						q.AddSwappableSection( _manager.SurfaceFlowlines, r => { }, r =>
						{
							r.AddDocumentedLabelAndSlider( "wind.slider.flowlines-count", Strings.Count_Label, SliderSettingsLimits.WithSliderSettingsLimits( _manager.SurfaceFlowlineCount, 1000, 20000, true ), null, 100f, null );
							r.AddDocumentedLabelAndSliderExtended( "wind.slider.flowlines-speed", Strings.Velocity_Label, SliderSettingsLimits.WithSliderSettingsLimits( _manager.SurfaceFlowlineSpeed, 1, 100, true ), new UnitBinding { Unit = Unit.Percent }, 1f, null, true );
							r.AddDocumentedLabelAndSliderExtended( "wind.slider.flowlines-length", Strings.Length_Label, SliderSettingsLimits.WithSliderSettingsLimits( _manager.SurfaceFlowlineLength, 1, double.PositiveInfinity, true ), _settings.UnitSystem, 0.1f, null, true );
						} );
					},
					// Option B: Flowlines
					q =>
					{
						q.AddDocumentedLabelAndSliderExtended( "wind.flowlines.emitter-spacing", "Spacing", SliderSettingsLimits.WithSliderSettingsLimits( _manager.EmitterGridSpacing, 0.1, double.PositiveInfinity, true ), new UnitBinding { Unit = Unit.Meter }, 0.01f, null, true );
						q.AddDocumentedLabelAndSlider( "wind.flowlines.thickness", Strings.Thickness_Label, SliderSettingsLimits.WithSliderSettingsLimits( _manager.StreamlinesThickness, 0.5, double.PositiveInfinity, true ), null, -1f, null );
						q.AddDocumentedLabelAndSliderExtended( "wind.flowlines.length", Strings.Length_Label, SliderSettingsLimits.WithSliderSettingsLimits( _manager.StreamlinesLength, 1, double.PositiveInfinity, true ), _settings.UnitSystem, 1f, null, true );
						q.AddDocumentedLabelAndControlsExtended( "wind.gradient.velocity", Strings.Velocity_Label, windColorStreamlines );
					} );
			},
				p =>
			{
				p.AddChild( comfortStandard );
				// The safety toggle is added only for NEN 8100; other standards get a half space
				// in its place.
				p.AddSwappableSection( nenStandardActive, q => q.AddVerticalSpace( Settings.SpaceHalf ), q => q.AddChild( nenSafetySection ) );
				// The label and the gradient share one horizontal row, with the label held at
				// Settings.LabelWidth.
				var comfortGradientRow = new StackPanel { Orientation = Orientation.Horizontal, ChildAlignment = LayoutAlignment.Start };
				comfortGradientRow.AddChild( comfortGradientLabel );
				comfortGradientRow.AddRow( comfortColor );
				p.AddChild( comfortGradientRow );
			} );

			// Listen for statistics updates to refresh the results section
			EventHandler<AnalysisStatisticsResult>? statisticsUpdatedHandler = ( _, _ ) => hasSimData.Active = HasSimData();
			// New statistics can be the first sign of results, so they also re-evaluate
			// hasSimData.
			manager.StatisticsUpdated += statisticsUpdatedHandler;
			TrackDispose( () => manager.StatisticsUpdated -= statisticsUpdatedHandler );

			// 2.4 Advanced Settings
			_expertSection = new ExpertSection( _settings.ExpertMode, section =>
			{
				// Builder contents: grid type with refinement steps, resolution, result range,
				// smoothing, and comfort warm-up and averaging.
				section.AddVerticalSpace( Settings.SpaceDouble );
				section.AddHeaderSecondary( Strings.AdvancedSettings_Label );
				SegmentedToggle amrToggle = new SegmentedToggle { Binding = manager.AMRMode, FixedHeight = Settings.SliderHeight, LeftContent = new Label( Strings.Uniform_Label ) { Font = LabelFont.Highlight, IsEditable = false }, RightContent = new Label( Strings.Adaptive_Label ) { Font = LabelFont.Highlight, IsEditable = false } }.WithDocumentationId( "wind.toggle.uniform-adaptive" ).WithExtendedTooltip();
				section.AddDocumentedLabelAndControlsExtended( "wind.toggle.uniform-adaptive", Strings.Grid_Label, amrToggle );
				// Refinement steps, from 2 to 4, are offered only on the Adaptive side of the grid
				// toggle.
				section.AddSwappableSection( manager.AMRMode, q => { }, q => { q.AddDocumentedLabelAndSliderExtended( "wind.slider.amr-steps", Strings.Steps_Label, SliderSettingsLimits.WithSliderSettingsLimits( manager.AMRLevelCount, 2, 4, true ), null, 1f, null, true ); } );
				// Set on the binding before the slider is built from it.
				manager.Resolution.Increment = 0.05;
				section.AddDocumentedLabelAndSliderExtended( "wind.slider.resolution", Strings.Resolution_Label, SliderSettingsLimits.WithSliderSettingsLimits( manager.Resolution, 0.01, double.PositiveInfinity, true ), out var windResolutionSlider, globalSettings.UnitSystem, 0.05f, null, true );
				// The manager receives one Begin/End pair per interaction with the resolution
				// slider.
				windResolutionSlider.InteractionStarted += ( _, _ ) => manager.BeginResolutionEdit();
				windResolutionSlider.InteractionEnded += ( _, _ ) => manager.EndResolutionEdit();
				section.AddSwappableSection( manager.SpeedupMode,
					// Option A: Wind Velocity
					p => p.AddDocumentedLabelAndControlsExtended( "wind.advanced.velocity-range", Strings.Range_Label, velocityRange ),
					// Option B: Speedup
					p => p.AddDocumentedLabelAndControlsExtended( "wind.advanced.speedup-range", Strings.Speedup_Label, speedupRange ) );
				section.AddDocumentedLabelAndSliderExtended( "wind.slider.smoothing", Strings.Smoothing_Label, SliderSettingsLimits.WithSliderSettingsLimits( manager.Smoothing, 0, 100, true ), new UnitBinding { Unit = Unit.Percent }, 1f, null, true );
				section.AddSwappableSection( manager.WindComfortMode, p => { }, p => 
				{
					p.AddVerticalSpace( Settings.SpaceSingle );
					p.AddHeaderSecondary( Strings.WindComfort_Label );
					// Warm-up has a floor of 1 second and averaging a floor of 5 seconds; neither
					// has an upper limit.
					p.AddDocumentedLabelAndSliderExtended( "wind.slider.warmup", Strings.Warmup_Label, SliderSettingsLimits.WithSliderSettingsLimits( manager.WindComfortWarmup, 1, double.PositiveInfinity, true ), new UnitBinding { Unit = Unit.Seconds }, 1f, null, true );
					p.AddDocumentedLabelAndSliderExtended( "wind.advanced.averaging", Strings.Averaging_Label, SliderSettingsLimits.WithSliderSettingsLimits( manager.WindComfortAveraging, 5, double.PositiveInfinity, true ), new UnitBinding { Unit = Unit.Seconds }, 1f, null, true );
				});
			} );
			// Appended last, so the advanced settings sit below all other sections.
			this.AddChild( _expertSection );
		}

		/// <summary>
		/// Thin horizontal bar that reports vertical drag distances through OnDragY. It captures
		/// the mouse on a left press so move events keep arriving while a drag is in progress, and
		/// shows a vertical resize cursor while hovered.
		/// </summary>
		private sealed class ResizeHandleControl : Panel
		{
			private bool _isDragging;
			private bool _isHovering;
			/// <summary>
			/// Holds the pointer Y of the last reported step, not of the press, so each OnDragY
			/// value is incremental.
			/// </summary>
			private float _startScreenY;

			public Action<float>? OnDragY { get; set; }

			public ResizeHandleControl()
			{
				FixedHeight = 4;
				FixedWidth = 160;
				BackgroundColor = StyleManager.GetColor( ColorKey.MediumGray );
				CornerRadius = 2.5f;
				HorizontalAlignment = HorizontalAlignment.Center;

				// Restores the default cursor on leave, but only if this control had set the
				// resize cursor.
				this.MouseLeave.Subscribe( _ => {
					if( _isHovering )
					{
						_isHovering = false;
						CursorChanged?.Invoke( CursorType.Default );
					}
				} );
			}

			/// <summary>
			/// Opts in to mouse down, move and up so drags are delivered here.
			/// </summary>
			protected override bool HandlesMouseDown => true;
			protected override bool HandlesMouseMove => true;
			protected override bool HandlesMouseUp => true;

			protected override void OnMouseDown( MouseEvent e )
			{
				base.OnMouseDown( e );
				if( e.Button != MouseButton.Left )
					return;

				_isDragging = true;
				// Start position in screen or global coordinates. The handle itself moves as the
				// list above grows, and local coordinates would shift with it.
				_startScreenY = GetPointerY( e );
				e.Handled = true;
				CaptureMouse();
			}

			protected override void OnMouseMove( MouseEvent e )
			{
				base.OnMouseMove( e );

				// Hover is detected on the first move rather than on enter, and sets the resize
				// cursor only once.
				if( !_isHovering )
				{
					_isHovering = true;
					CursorChanged?.Invoke( CursorType.SizeNS );
				}

				if( !_isDragging )
					return;

				var currentY = GetPointerY( e );
				var delta = currentY - _startScreenY;
				// Movements of 0.1 or less are held back and accumulate, because the start point
				// advances only after a report. Example: moves of 0.05 and then 0.08 report
				// nothing, then 0.13 on the second move.
				if( Math.Abs( delta ) > 0.1f )
				{
					OnDragY?.Invoke( delta );
					_startScreenY = currentY;
				}
				e.Handled = true;
			}

			protected override void OnMouseUp( MouseEvent e )
			{
				base.OnMouseUp( e );
				// A release of another button, or a release with no drag in progress, leaves
				// capture untouched.
				if( !_isDragging || e.Button != MouseButton.Left )
					return;

				_isDragging = false;
				// Capture is released only here, on the left-button release that ends a drag.
				ReleaseMouse();
				e.Handled = true;
			}

			/// <summary>
			/// Prefers the event's screen location and otherwise converts the local location with
			/// ToGlobal, so the value does not move with the handle.
			/// </summary>
			private float GetPointerY( MouseEvent e )
			{
				if( e.HasScreenLocation )
					return e.ScreenLocation.Y;
				return ToGlobal( e.Location ).Y;
			}
		}
	}
}
