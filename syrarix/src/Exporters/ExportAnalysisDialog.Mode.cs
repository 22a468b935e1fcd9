/*
 * Builds the Report tab's header: a clickable logo tile with a hover band and a reset chip, next
 * to two editable fields for the company and project name. Choosing or resetting a logo writes
 * state.LogoPath at once and reloads the tile. The field texts are only read later, by the dialog
 * through the returned labels. LoadLogoInto shows the chosen file, or a bundled SVG logo when no
 * path is set or the file does not exist.
 */
using System;
using syrarix.Exporters.Report;
using syrarix.UI;
using syrarix.UI.Core;
using SkiaSharp;
using Button = syrarix.UI.Core.Button;
using Label = syrarix.UI.Core.Label;
using Panel = syrarix.UI.Core.Panel;
using StackPanel = syrarix.UI.Core.StackPanel;

using Orientation = syrarix.UI.Core.Orientation;
namespace syrarix.Exporters
{
	public static partial class ExportAnalysisDialog
	{
		// Company logo tile next to the editable company and project name fields.
		static Panel BuildCompanyLogoColumn(ExportAnalysisState state, out Label companyNameInput, out Label projectNameInput,
			float tileWidth = LogoTileWidthFallback, float columnWidth = 0f)
		{
			// Tab while editing moves the editing to the other field and marks the key handled. It
			// is wired both ways, so Tab cycles between the two fields.
			static void TabTo(Label from, Label to)
			{
				from.KeyDown += (_, e) =>
				{
					if (e.Key != ControlKey.Tab || !from.IsEditing)
						return;
					e.Handled = true;
					from.EndEditing();
					to.StartEditing();
				};
			}

			var content = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = 12f
			};
			var logoBitmapPanel = new BitmapPanel { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
			LoadLogoInto(logoBitmapPanel, state.LogoPath);

			var hoverNameLabel = new Label(LogoDisplayName(state.LogoPath)) { Font = LabelFont.RelativeSmall, IsEditable = false, Alignment = TextAlignment.Middle, HorizontalAlignment = HorizontalAlignment.Stretch, OverrideTextColor = new SKColor(255, 255, 255, 200) };
			var browseLabel = new Label("Browse…") { Font = LabelFont.Standard, IsEditable = false, Alignment = TextAlignment.Middle, HorizontalAlignment = HorizontalAlignment.Stretch, OverrideTextColor = SKColors.White };
			var hoverContent = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, Spacing = 3 };
			hoverContent.AddChild(hoverNameLabel);
			hoverContent.AddChild(browseLabel);

			// Dark band behind the file name and the browse hint, shown on hover.
			var bandBackdrop = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
				ChildAlignment = LayoutAlignment.Center,
				BackgroundColor = new SKColor(28, 28, 28, 132),
				CornerRadius = 4f,
				Padding = new Padding(8f, 0f),
			};
			bandBackdrop.AddChild(hoverContent);

			var logoHost = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
				Padding = new Padding(LogoImageInset),
			};
			logoHost.AddChild(logoBitmapPanel);

			// Layers stack with the logo underneath and the hover overlay on top.
			var tileLayers = new LayeredPanel
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
			};

			// Reset chip: clears the custom logo and falls back to the default one.
			var resetChip = new StackPanel
			{
				Orientation = Orientation.Vertical,
				FixedWidth = LogoResetSize,
				FixedHeight = LogoResetSize,
				ChildAlignment = LayoutAlignment.Center,
				BackgroundColor = new SKColor(0, 0, 0, 96),
				CornerRadius = 4f,
				VerticalAlignment = VerticalAlignment.Top,
				HorizontalAlignment = HorizontalAlignment.Left
			};
			resetChip.AddChild(new DialogCloseGlyph(8f)
			{
				FixedWidth = LogoResetSize,
				FixedHeight = LogoResetSize,
				GlyphColor = SKColors.White
			});

			// The reset chip is shown only while a custom logo path is set.
			var resetRow = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
				ChildAlignment = LayoutAlignment.End,
				Padding = new Padding(LogoResetInset),
				Visible = !string.IsNullOrWhiteSpace(state.LogoPath),
			};
			resetRow.AddChild(resetChip);

			var hoverLayers = new LayeredPanel
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
			};
			hoverLayers.AddChild(bandBackdrop);
			hoverLayers.AddChild(resetRow);

			var hoverOverlay = new HoverFadePanel
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
			};
			hoverOverlay.AddChild(hoverLayers);
			tileLayers.AddChild(logoHost);
			tileLayers.AddChild(hoverOverlay);

			// The whole tile is one button whose hover color equals its normal color, so hovering
			// shows only through the overlay.
			var logoTile = new Button(tileLayers)
			{
				OffColor = StyleManager.GetColor(ColorKey.SubUIAltBg),
				OffHoverColor = StyleManager.GetColor(ColorKey.SubUIAltBg),
				Padding = new Padding(0),
				CornerRadius = 4f,
				FixedWidth = tileWidth,
				VerticalAlignment = VerticalAlignment.Stretch,
				TooltipText = "Click the logo to replace it.",
				TooltipAnchor = Anchor.Above,
			};

			// Mirrors the overlay state; a press only counts as hitting the reset chip while the
			// overlay is showing it.
			bool logoHovered = false;
			void SetLogoHovered(bool shown)
			{
				logoHovered = shown;
				hoverOverlay.SetHovered(shown);
			}
			logoTile.MouseEnter.Subscribe(_ => SetLogoHovered(true));
			logoTile.MouseLeave.Subscribe(_ => SetLogoHovered(false));

			// Track where the press began so a click on the reset chip can be told apart
			// from a click elsewhere on the tile.
			var lastTileDownPoint = new System.Drawing.PointF(float.NaN, float.NaN);
			// The point is NaN until the first press, which the click check below treats as "not
			// on the chip".
			logoTile.MouseDown.Subscribe(e => lastTileDownPoint = e.Location);
			logoTile.Clicked.Subscribe(_ =>
			{
				// The hit zone grows the chip by 4 on each side, e.g. a 16×16 chip accepts presses
				// in a 24×24 square.
				var chipBounds = resetChip.Bounds;
				var chipHitZone = new System.Drawing.RectangleF(
					chipBounds.X - 4f, chipBounds.Y - 4f,
					chipBounds.Width + 8f, chipBounds.Height + 8f);
				bool chipPressed = logoHovered
					&& resetRow.Visible
					&& !float.IsNaN(lastTileDownPoint.X)
					&& chipHitZone.Contains(lastTileDownPoint);
				if (chipPressed)
				{
					ApplyLogoSelection(null);
					return;
				}
				// The file dialog is posted through the dispatcher, so it opens after this click
				// handler has returned.
				System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(ShowLogoFileDialog));
			});
			content.AddChild(logoTile);

			void ShowLogoFileDialog()
			{
				var dialog = new Microsoft.Win32.OpenFileDialog
				{
					Title = "Select logo image",
					Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp|All files|*.*",
				};
				// Cancelling the dialog leaves the logo unchanged.
				bool? result = dialog.ShowDialog();
				if (result != true) return;
				ApplyLogoSelection(dialog.FileName);
			}

			// A null path returns the tile to the bundled logo and hides the reset chip.
			void ApplyLogoSelection(string path)
			{
				state.LogoPath = path;
				LoadLogoInto(logoBitmapPanel, state.LogoPath);
				hoverNameLabel.Text = LogoDisplayName(state.LogoPath);
				resetRow.Visible = !string.IsNullOrWhiteSpace(state.LogoPath);
				logoTile.NeedsLayout?.Invoke();
				logoTile.MarkDirty();
			}

			// The two directly editable input fields.
			float fieldsWidth = columnWidth > 0f ? Math.Max(80f, columnWidth - tileWidth - LogoTileGap) : 0f;
			var fields = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Bottom,
				FixedWidth = fieldsWidth > 0f ? fieldsWidth : (float?)null,
				Spacing = 6f
			};

			// The placeholder lies under the editable label in a layered panel and shows only
			// while the text is empty. Layout is redone only when its visibility actually changes.
			Label AddInputField(string title, string initialText, string placeholderText)
			{
				fields.AddChild(SectionHeader(title));
				var inputBox = new StackPanel
				{
					BackgroundColor = StyleManager.GetColor(ColorKey.SubUIAltBg),
					CornerRadius = 4f,
					Padding = new Padding(8f, 6f),
					HorizontalAlignment = HorizontalAlignment.Stretch,
					FixedHeight = 28,
					Orientation = Orientation.Horizontal
				};
				var input = new Label(initialText)
				{
					Font = LabelFont.Standard,
					IsEditable = true,
					HorizontalAlignment = HorizontalAlignment.Stretch
				};
				var placeholder = new Label(placeholderText)
				{
					Font = LabelFont.Standard,
					IsEditable = false,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					OverrideTextColor = StyleManager.GetColor(ColorKey.DefaultText).WithAlpha(100),
					Visible = string.IsNullOrEmpty(initialText)
				};
				input.TextChanged += (_, _) =>
				{
					bool empty = string.IsNullOrEmpty(input.Text);
					if (placeholder.Visible == empty)
						return;
					placeholder.Visible = empty;
					placeholder.NeedsLayout?.Invoke();
					placeholder.MarkDirty();
				};
				var inputLayers = new LayeredPanel
				{
					HorizontalAlignment = HorizontalAlignment.Stretch,
					VerticalAlignment = VerticalAlignment.Stretch
				};
				inputLayers.AddChild(placeholder);
				inputLayers.AddChild(input);
				inputBox.AddChild(inputLayers);
				fields.AddChild(inputBox);
				return input;
			}

			companyNameInput = AddInputField("Company name", state.CompanyName, "Shown on the cover above the logo");
			projectNameInput = AddInputField("Project name", state.ProjectName, "Shown on the cover above the city");
			TabTo(companyNameInput, projectNameInput);
			TabTo(projectNameInput, companyNameInput);

			content.AddChild(fields);
			return content;
		}

		// File name only; the default logo has a fixed display name.
		static string LogoDisplayName(string logoPath) => string.IsNullOrEmpty(logoPath) ? "Default logo" : System.IO.Path.GetFileName(logoPath);

		/// <summary>
		/// When the file cannot be decoded or the resource cannot be loaded, the panel keeps
		/// whatever bitmap it already showed.
		/// </summary>
		static void LoadLogoInto(BitmapPanel target, string logoPath)
		{
			SKBitmap logoImage = null;
			if (!string.IsNullOrEmpty(logoPath) && System.IO.File.Exists(logoPath))
				logoImage = SKBitmap.Decode(logoPath);
			else
				logoImage = ReportResources.LoadSkBitmap("syrarix.Exporters.Report.Resources.syrarix_logo.svg");
			if (logoImage != null)
			{
				target.Bitmap = logoImage;
				target.Visible = true;
			}
		}
	}
}
