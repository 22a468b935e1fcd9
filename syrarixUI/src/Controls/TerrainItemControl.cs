/*
 * Shows one terrain as a horizontal outliner row, with its name on the left and find, visibility
 * and delete buttons on the right. Button clicks and left clicks on the row go to the owner
 * through the four Action properties, each passed this row's TerrainState. The row itself changes
 * only the visibility binding, through its toggle. The background shows selection and hover and is
 * recomputed from IsSelected and the hover flag whenever either changes. Dispose must run to
 * detach the handlers this row adds to the state's bindings.
 */
using syrarix.UI.Core;
using syrarix.Data;
using SkiaSharp;
using System;
using System.ComponentModel;
using System.Reactive;

namespace syrarix.UI.Controls
{
    public class TerrainItemControl : StackPanel
    {
        private readonly TerrainState _terrainState;
        public TerrainState TerrainState => _terrainState;

        /// <summary>
        /// The callbacks are optional. Each is invoked with the null-conditional operator, so an
        /// unset callback makes its click do nothing.
        /// </summary>
        public Action<TerrainState> OnSelectClicked { get; set; }
        public Action<TerrainState> OnFindClicked { get; set; }
        public Action<TerrainState> OnVisibilityToggled { get; set; }
        public Action<TerrainState> OnDeleteClicked { get; set; }

        /// <summary>
        /// The theme is read once, in the field initialisers, so a row keeps the colours of
        /// whichever theme was active when it was built. Selected uses a stronger alpha than
        /// hovered: 20 against 12 on dark, 28 against 16 on light.
        /// </summary>
        private readonly SKColor _selectedBgColor = StyleManager.CurrentTheme.IsDarkMode
            ? new SKColor(255, 255, 255, 20)
            : new SKColor(0, 0, 0, 28);

        private readonly SKColor _hoveredBgColor = StyleManager.CurrentTheme.IsDarkMode
            ? new SKColor(255, 255, 255, 12)
            : new SKColor(0, 0, 0, 16);

        private readonly SKColor _defaultBgColor = SKColors.Transparent;

        private bool _isHovered;

        public TerrainItemControl(TerrainState terrainState)
        {
            // A null state is rejected up front because every handler and the background logic
            // dereference it.
            _terrainState = terrainState ?? throw new ArgumentNullException(nameof(terrainState));

            FixedHeight = Settings.SliderHeight;

            HorizontalAlignment = HorizontalAlignment.Stretch;
            Orientation = Orientation.Horizontal;
            VerticalAlignment = VerticalAlignment.Center;
            ChildAlignment = LayoutAlignment.Stretch;
            CornerRadius = 4f;
            BackgroundColor = _defaultBgColor;
            Padding = new Padding(12, 0, 4, 0);

            var nameLabel = new Label(_terrainState.Name)
            {
                IsEditable = false,
                VerticalAlignment = VerticalAlignment.Center,
                OverrideTextColor = StyleManager.GetColor(ColorKey.bText),
            };
            AddChild(nameLabel);

            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 2f
            };

            var findIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Hud_SearchLocation.svg");
            findIcon.FixedWidth = 10;
            findIcon.FixedHeight = 10;
            findIcon.TintColor = StyleManager.GetColor(ColorKey.bTextSubdued);
            findIcon.VerticalAlignment = VerticalAlignment.Center;
            findIcon.HorizontalAlignment = HorizontalAlignment.Center;
            var findButton = new Button(findIcon)
            {
                FixedWidth = 20,
                FixedHeight = 20,
                VerticalAlignment = VerticalAlignment.Center,
                OffColor = SKColors.Transparent,
                Padding = new Padding(3),
                CornerRadius = 4f,
            }.WithDocumentationId("terrain.item.find").WithOutlinerRowColors();
            findButton.Clicked.Subscribe(_ => OnFindClicked?.Invoke(_terrainState));

            var visibilityIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Modifier_Eye.svg");
            visibilityIcon.FixedWidth = 10;
            visibilityIcon.FixedHeight = 10;
            visibilityIcon.TintColor = StyleManager.GetColor(ColorKey.bTextSubdued);
            visibilityIcon.VerticalAlignment = VerticalAlignment.Center;
            visibilityIcon.HorizontalAlignment = HorizontalAlignment.Center;
            var visButton = new Button(visibilityIcon)
            {
                IsToggle = true,
                FixedWidth = 20,
                FixedHeight = 20,
                VerticalAlignment = VerticalAlignment.Center,
                OffColor = SKColors.Transparent,
                Padding = new Padding(3),
                CornerRadius = 4f,
            }.WithDocumentationId("terrain.item.visibility").WithOutlinerRowColors();
            // The toggle is bound to IsVisible, so it both shows and changes the state's
            // visibility. OnVisibilityToggled additionally tells the owner about the click.
            visButton.SetBinding(_terrainState.IsVisible);
            visButton.Clicked.Subscribe(_ => OnVisibilityToggled?.Invoke(_terrainState));

            var deleteIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Modifier_Delete.svg");
            deleteIcon.FixedWidth = 8;
            deleteIcon.FixedHeight = 8;
            deleteIcon.TintColor = StyleManager.GetColor(ColorKey.bTextSubdued);
            deleteIcon.VerticalAlignment = VerticalAlignment.Center;
            deleteIcon.HorizontalAlignment = HorizontalAlignment.Center;
            var deleteButton = new Button(deleteIcon)
            {
                FixedWidth = 20,
                FixedHeight = 20,
                VerticalAlignment = VerticalAlignment.Center,
                OffColor = SKColors.Transparent,
                Padding = new Padding(3),
                CornerRadius = 4f,
            }.WithDocumentationId("terrain.item.delete").WithOutlinerRowColors();
            deleteButton.Clicked.Subscribe(_ => OnDeleteClicked?.Invoke(_terrainState));

            actionsPanel.AddChild(findButton);
            actionsPanel.AddChild(visButton);
            actionsPanel.AddChild(deleteButton);

            AddChild(actionsPanel);

            // Both bindings feed the same handler, so a change on either triggers a recompute,
            // though the background itself reads only IsSelected.
            _terrainState.IsSelected.PropertyChanged += OnSelectionChanged;
            _terrainState.IsViewportSelected.PropertyChanged += OnSelectionChanged;

            // Sets the initial colour so that a row created for an already selected terrain
            // appears highlighted.
            UpdateBackground();
        }

        private void OnSelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to the Active property repaint. nameof yields just the member name
            // "Active", so this matches that property on either binding.
            if (e.PropertyName == nameof(_terrainState.IsSelected.Active))
            {
                UpdateBackground();
            }
        }

        public override void Dispose()
        {
            if (_terrainState != null)
            {
                _terrainState.IsSelected.PropertyChanged -= OnSelectionChanged;
                _terrainState.IsViewportSelected.PropertyChanged -= OnSelectionChanged;
            }
            base.Dispose();
        }

        /// <summary>
        /// Selection takes priority over hover. A selected row under the mouse keeps the selected
        /// colour, and when the mouse leaves, that colour stays rather than being cleared.
        /// </summary>
        private void UpdateBackground()
        {
            if (_terrainState.IsSelected.Active)
            {
                BackgroundColor = _selectedBgColor;
            }
            else if (_isHovered)
            {
                BackgroundColor = _hoveredBgColor;
            }
            else
            {
                BackgroundColor = _defaultBgColor;
            }

            MarkDirty();
        }

        protected override void OnMouseEnter(MouseEvent e)
        {
            base.OnMouseEnter(e);
            // Hover is tracked locally because the background depends on it together with
            // selection.
            _isHovered = true;
            UpdateBackground();
        }

        protected override void OnMouseLeave(MouseEvent e)
        {
            base.OnMouseLeave(e);
            _isHovered = false;
            UpdateBackground();
        }

        protected override bool HandlesMouseClick => true;

        protected override void OnMouseClick(MouseEvent e)
        {
            // Only a left click that no other handler has claimed selects the terrain, and it is
            // marked handled before the base runs. Other buttons and already handled clicks go
            // straight to the base.
            if (e.Button == MouseButton.Left && !e.Handled)
            {
                OnSelectClicked?.Invoke(_terrainState);
                e.Handled = true;
            }
            base.OnMouseClick(e);
        }
    }
}
