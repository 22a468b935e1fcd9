/*
 * Defines a mutable state object for one vegetation generator and the outliner row that displays
 * it. The row shows the name and tree count, offers find, visibility and delete buttons, and
 * forwards clicks to the owner through Action properties carrying the state. A double click turns
 * the name into an inline editor; when editing ends, the trimmed text becomes the new name and
 * OnRenamed fires. The owner pushes fresh values through RefreshState. Selection drives the
 * background through a PropertyChanged subscription, which Dispose removes.
 */
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
using SkiaSharp;
using System;
using System.ComponentModel;
using System.Reactive;

namespace syrarix.UI.Controls
{
    /// <summary>
    /// The row holds this object by reference, so a rename or RefreshState mutates the same object
    /// the caller passed in.
    /// </summary>
    public sealed class VegetationGeneratorState
    {
        public VegetationGeneratorState(
            Guid id,
            string name,
            VegetationMode mode,
            int count,
            bool isVisible,
            bool isSelected,
            bool sourceMissing)
        {
            Id = id;
            Name = name;
            Mode = mode;
            Count = count;
            SourceMissing = sourceMissing;
            // These assignments run after the property initialisers, so the arguments override the
            // defaults of visible and unselected.
            IsVisible.Active = isVisible;
            IsSelected.Active = isSelected;
        }

        public Guid Id { get; }

        public string Name { get; set; }

        public VegetationMode Mode { get; set; }

        public int Count { get; set; }

        public bool SourceMissing { get; set; }

        public BooleanBinding IsVisible { get; } = new BooleanBinding { Active = true };

        public BooleanBinding IsSelected { get; } = new BooleanBinding();
    }

    public class VegetationGeneratorItemControl : StackPanel
    {
        private readonly VegetationGeneratorState _state;
        /// <summary>
        /// Kept as fields because RefreshState and the rename handlers update their text after
        /// construction.
        /// </summary>
        private readonly Label _nameLabel;
        private readonly Label _countLabel;

        public VegetationGeneratorState State => _state;

        public Action<VegetationGeneratorState> OnSelectClicked { get; set; }

        public Action<VegetationGeneratorState> OnFindClicked { get; set; }

        public Action<VegetationGeneratorState> OnVisibilityToggled { get; set; }

        public Action<VegetationGeneratorState> OnDeleteClicked { get; set; }

        /// <summary>
        /// Receives the state and the new name after the state has already been updated.
        /// </summary>
        public Action<VegetationGeneratorState, string> OnRenamed { get; set; }

        /// <summary>
        /// Read from the theme once per row, at construction; selected is more opaque than hovered.
        /// </summary>
        private readonly SKColor _selectedBgColor = StyleManager.CurrentTheme.IsDarkMode
            ? new SKColor(255, 255, 255, 20)
            : new SKColor(0, 0, 0, 28);

        private readonly SKColor _hoveredBgColor = StyleManager.CurrentTheme.IsDarkMode
            ? new SKColor(255, 255, 255, 12)
            : new SKColor(0, 0, 0, 16);

        private readonly SKColor _defaultBgColor = SKColors.Transparent;

        private bool _isHovered;

        public VegetationGeneratorItemControl(VegetationGeneratorState state)
        {
            _state = state ?? throw new ArgumentNullException(nameof(state));

            FixedHeight = Settings.SliderHeight;

            HorizontalAlignment = HorizontalAlignment.Stretch;
            Orientation = Orientation.Horizontal;
            VerticalAlignment = VerticalAlignment.Center;
            ChildAlignment = LayoutAlignment.Stretch;
            CornerRadius = 4f;
            BackgroundColor = _defaultBgColor;
            Padding = new Padding(12, 0, 4, 0);

            var infoPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 8f,
                BackgroundColor = SKColors.Transparent,
            };

            // Starts read-only. BeginNameEdit makes it editable only for the length of an edit,
            // and OnNameEditingEnded locks it again.
            _nameLabel = new Label(_state.Name)
            {
                IsEditable = false,
                VerticalAlignment = VerticalAlignment.Center,
                OverrideTextColor = StyleManager.GetColor(ColorKey.bText),
            };
            _nameLabel.EditingEnded += OnNameEditingEnded;

            // Count text and colour come from the same helpers RefreshState uses, so a freshly
            // built row and a refreshed row with equal values look the same.
            _countLabel = new Label(BuildCountLabel(_state))
            {
                IsEditable = false,
                VerticalAlignment = VerticalAlignment.Center,
                OverrideTextColor = GetCountColor(_state),
            };

            infoPanel.AddChild(_nameLabel);
            infoPanel.AddChild(_countLabel);
            AddChild(infoPanel);

            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 2f,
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
            // These buttons reuse the terrain documentation ids and the same layout as the terrain
            // row.
            findButton.Clicked.Subscribe(_ => OnFindClicked?.Invoke(_state));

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
            visButton.SetBinding(_state.IsVisible);
            visButton.Clicked.Subscribe(_ => OnVisibilityToggled?.Invoke(_state));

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
            deleteButton.Clicked.Subscribe(_ => OnDeleteClicked?.Invoke(_state));

            actionsPanel.AddChild(findButton);
            actionsPanel.AddChild(visButton);
            actionsPanel.AddChild(deleteButton);

            AddChild(actionsPanel);

            // Only IsSelected is observed, since the background depends on nothing else from the
            // state.
            _state.IsSelected.PropertyChanged += OnSelectionChanged;

            UpdateBackground();
        }

        /// <summary>
        /// Overwrites every field of the state with the owner's values, then updates both labels.
        /// It does not call UpdateBackground itself.
        /// </summary>
        public void RefreshState(
            string name,
            VegetationMode mode,
            int count,
            bool isVisible,
            bool isSelected,
            bool sourceMissing)
        {
            _state.Name = name;
            _state.Mode = mode;
            _state.Count = count;
            _state.SourceMissing = sourceMissing;
            _state.IsVisible.Active = isVisible;
            _state.IsSelected.Active = isSelected;

            // While an edit is in progress, the name label keeps its text so a refresh does not
            // discard what is being typed. The state name is still replaced, and the edit result
            // is compared against that new name when editing ends.
            if (!_nameLabel.IsEditing)
            {
                _nameLabel.Text = _state.Name;
            }

            _countLabel.Text = BuildCountLabel(_state);
            _countLabel.OverrideTextColor = GetCountColor(_state);

            MarkDirty();
        }

        public override void Dispose()
        {
            // Detaches both handlers added in the constructor before the base disposal.
            _nameLabel.EditingEnded -= OnNameEditingEnded;
            _state.IsSelected.PropertyChanged -= OnSelectionChanged;
            base.Dispose();
        }

        private void BeginNameEdit()
        {
            // A second double click during an edit does nothing, leaving the typed text in place.
            if (_nameLabel.IsEditing)
            {
                return;
            }

            _nameLabel.IsEditable = true;
            // Loads the stored name so editing starts from the state value rather than whatever
            // the label last showed.
            _nameLabel.Text = _state.Name;
            _nameLabel.StartEditing();
        }

        private void OnNameEditingEnded(object sender, EventArgs e)
        {
            _nameLabel.IsEditable = false;

            // Example: text "  Oaks " trims to "Oaks", and if the state name is already "Oaks",
            // nothing is raised. Null or whitespace-only text yields null or empty and is ignored,
            // so a blank name never reaches the state.
            var newName = _nameLabel.Text?.Trim();
            if (!string.IsNullOrEmpty(newName) && !string.Equals(newName, _state.Name, StringComparison.Ordinal))
            {
                _state.Name = newName;
                OnRenamed?.Invoke(_state, newName);
            }

            // Runs in every case, so a rejected edit shows the previous name again.
            _nameLabel.Text = _state.Name;
            MarkDirty();
        }

        private void OnSelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_state.IsSelected.Active))
            {
                UpdateBackground();
            }
        }

        private void UpdateBackground()
        {
            // Selection wins over hover; hover applies only to unselected rows.
            BackgroundColor = _state.IsSelected.Active
                ? _selectedBgColor
                : _isHovered
                    ? _hoveredBgColor
                    : _defaultBgColor;

            MarkDirty();
        }

        private static string BuildCountLabel(VegetationGeneratorState state)
        {
            // Example: Count 12 with SourceMissing gives "12 trees - missing source"; otherwise
            // the text is "12 trees".
            var suffix = state.SourceMissing ? " - missing source" : string.Empty;
            return $"{state.Count} trees{suffix}";
        }

        private static SKColor GetCountColor(VegetationGeneratorState state)
        {
            // Normal rows use the theme text colour at alpha 150 of 255. A missing source switches
            // to a fixed RGB colour that does not follow the theme.
            if (!state.SourceMissing)
            {
                return StyleManager.GetColor(ColorKey.bText).WithAlpha(150);
            }

            return new SKColor(210, 120, 40);
        }

        protected override void OnMouseEnter(MouseEvent e)
        {
            base.OnMouseEnter(e);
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
            // Clicks during a name edit do not select, so clicking inside the editor leaves the
            // selection unchanged.
            if (e.Button == MouseButton.Left && !e.Handled && !_nameLabel.IsEditing)
            {
                OnSelectClicked?.Invoke(_state);
                e.Handled = true;
            }
            base.OnMouseClick(e);
        }

        protected override bool HandlesMouseDoubleClick => true;

        protected override void OnMouseDoubleClick(MouseEvent e)
        {
            // A left double click starts renaming and is marked handled; other buttons pass only
            // to the base.
            if (e.Button == MouseButton.Left && !e.Handled)
            {
                BeginNameEdit();
                e.Handled = true;
            }
            base.OnMouseDoubleClick(e);
        }
    }
}
