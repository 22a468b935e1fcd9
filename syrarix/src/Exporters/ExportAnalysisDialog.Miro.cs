/*
 * Builds the Miro tab: an Account button that connects or disconnects, a board dropdown, and the
 * same resolution, text-size, legend, statistics and background controls as the Image tab. Local
 * flags shared by the click handler and the async helpers track the connection.
 * RestoreConnectionState runs once at build time to pick up an existing token.
 * StartMiroAuthorization opens the browser and polls for a token, and both then fill the dropdown
 * through LoadBoardsAsync. A cancellation source tied to the panel's disposal cancels pending
 * requests, and the torndown flag keeps late results from touching its controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Data;
using syrarix.UI;
using syrarix.UI.Core;
using Button = syrarix.UI.Core.Button;
using Control = syrarix.UI.Core.Control;
using Label = syrarix.UI.Core.Label;
using Panel = syrarix.UI.Core.Panel;
using Settings = syrarix.UI.Settings;
using StackPanel = syrarix.UI.Core.StackPanel;

namespace syrarix.Exporters
{
	public static partial class ExportAnalysisDialog
	{
		// Miro tab: account connection, board picker and the same image options as the Image tab.
		static Panel BuildMiroOptionsSection(
			out Func<string> getBoardUrl,
			out Func<bool> isConnected,
			out BooleanBinding addLegendBinding,
			out BooleanBinding addStatsBinding,
			out BooleanBinding transparentBinding,
			bool canAddLegend,
			bool canAddStats,
			ExportAnalysisState state,
			NumericalBinding imageWidthBinding,
			NumericalBinding textSizeBinding,
			bool blockedByOrganization)
		{
			// The legend and statistics start off when the analysis cannot show them, whatever the
			// state remembers.
			addLegendBinding = new BooleanBinding { Active = canAddLegend && state.MiroAddLegend };
			addStatsBinding = new BooleanBinding { Active = canAddStats && state.MiroAddStats };
			transparentBinding = new BooleanBinding { Active = state.MiroAddTransparent };

			var panel = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = Settings.ContentSpacing,
			};

			// An organization that turns off Miro export gets a notice instead of the controls.
			if (blockedByOrganization)
			{
				// While blocked, the getters still return the remembered URL and false, so
				// capturing state keeps the saved board.
				var rememberedBoardUrl = (state.MiroBoardUrl ?? "").Trim();
				getBoardUrl = () => rememberedBoardUrl;
				isConnected = () => false;
				panel.AddChild(new Label("Blocked by your organization")
				{
					Font = LabelFont.Bold,
					HorizontalAlignment = HorizontalAlignment.Center,
					Alignment = TextAlignment.Middle,
					IsEditable = false,
				});
				panel.AddChild(new UI.Controls.TextBlock(QuotaOverlay.OrganizationBlockedMessage("Miro export"))
				{
					Font = LabelFont.Standard,
					HorizontalAlignment = HorizontalAlignment.Center,
					TextAlignment = TextAlignment.Middle,
					LineHeightMultiplier = 1.3f
				});
				return panel;
			}

			float rowHeight = Settings.SliderHeight;

			var actionBtn = new Button("Connect")
			{
				FixedHeight = rowHeight,
				CornerRadius = 4f,
				Font = LabelFont.Standard,
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Stretch,
			};
			panel.AddChild(OptionRow("Account", actionBtn));

			// The board dropdown doubles as the connection status and shows what Miro holds.
			var boardDropDown = new TextDropDown
			{
				FixedHeight = rowHeight,
				VerticalAlignment = VerticalAlignment.Center,
				PlaceholderText = "Checking connection...",
				MaxVisibleItems = 8,
			};
			panel.AddChild(OptionRow("Board", boardDropDown));

			// The last picked board is remembered and selected again once the boards are loaded.
			string currentBoardUrl = (state.MiroBoardUrl ?? "").Trim();

			var loadedBoards = new List<MiroBoardInfo>();
			// An index outside the loaded list, such as -1 after clearing, leaves currentBoardUrl
			// as it was, so the remembered board stays until another one is chosen.
			boardDropDown.SelectionChanged += (_, idx) =>
			{
				if (idx >= 0 && idx < loadedBoards.Count)
					currentBoardUrl = loadedBoards[idx].ViewLink;
			};

			// The getter reads the captured variable, so it returns the latest choice.
			getBoardUrl = () => currentBoardUrl;

			AddImageOptionSlider(panel, "Resolution", imageWidthBinding, 88f,
				"Horizontal resolution of the exported image, up to 8K. Single-shadow sunlight is rendered at this size.");
			if (canAddLegend || canAddStats)
				AddTextSizeSlider(panel, textSizeBinding);
			if (canAddLegend)
				AddImageOptionToggle(panel, "Legend", addLegendBinding, "Hide", "Show", 88f);
			if (canAddStats)
				AddImageOptionToggle(panel, "Statistics", addStatsBinding, "Hide", "Show", 88f);
			var miroTransparentBinding = transparentBinding;
			// "White" on means not transparent. Only this toggle writes the transparent flag,
			// which is what the export and the preview read.
			var miroWhiteBackgroundBinding = new BooleanBinding { Active = !miroTransparentBinding.Active };
			miroWhiteBackgroundBinding.PropertyChanged += (_, e) =>
			{
				if (e.PropertyName == nameof(BooleanBinding.Active))
					miroTransparentBinding.Active = !miroWhiteBackgroundBinding.Active;
			};
			AddImageOptionToggle(panel, "Background", miroWhiteBackgroundBinding, "Transparent", "White", 88f);

			// busy blocks further clicks while a connect or disconnect request runs; torndown is
			// set once the panel is disposed.
			bool connected = false;
			bool torndown = false;
			bool busy = false;
			var lifetimeCts = new CancellationTokenSource();
			// On disposal the flag is set and the requests using the token are cancelled; the
			// cancel handlers below then leave the controls alone.
			panel.TrackDispose(() =>
			{
				torndown = true;
				lifetimeCts.Cancel();
				lifetimeCts.Dispose();
			});

			actionBtn.Clicked.Subscribe(_ =>
			{
				// Clicks are ignored while a request runs or after teardown, so two authorizations
				// cannot overlap.
				if (busy || torndown) return;
				if (connected)
					StartMiroDisconnect();
				else
					StartMiroAuthorization();
			});
			isConnected = () => connected;

			// Not awaited; the panel is returned at once and the placeholder reads "Checking
			// connection..." until this finishes.
			RestoreConnectionState();
			return panel;

			StackPanel OptionRow(string labelText, Control control)
			{
				var label = new Label(labelText)
				{
					FixedWidth = 88f,
					HorizontalAlignment = HorizontalAlignment.Left,
					VerticalAlignment = VerticalAlignment.Center,
					Alignment = TextAlignment.Start,
					Font = LabelFont.Standard,
					IsEditable = false,
				};
				var controlHost = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					ChildAlignment = LayoutAlignment.End,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					FixedHeight = rowHeight,
				};
				controlHost.AddChild(control);
				var row = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					ChildAlignment = LayoutAlignment.Start,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					FixedHeight = rowHeight,
				};
				row.AddChild(label);
				row.AddChild(controlHost);
				return row;
			}

			// Clears the boards and the selection; the placeholder tells why the account counts as
			// disconnected.
			void ResetToDisconnected(string dropDownPlaceholder = "Connect your Miro account")
			{
				connected = false;
				actionBtn.Text = "Connect";
				loadedBoards.Clear();
				boardDropDown.SetItems(new List<string>());
				boardDropDown.SelectedIndex = -1;
				boardDropDown.PlaceholderText = dropDownPlaceholder;
				actionBtn.MarkDirty();
				boardDropDown.MarkDirty();
			}

			// Marks the account as connected before the boards arrive, so Disconnect is offered
			// and isConnected is true even if loading the boards fails.
			void SetLoading()
			{
				connected = true;
				actionBtn.Text = "Disconnect";
				boardDropDown.PlaceholderText = "Loading boards...";
				actionBtn.MarkDirty();
				boardDropDown.MarkDirty();
			}

			// Reselects the board whose Id matches the remembered URL. Comparing Ids rather than
			// URLs lets the same board match even if its link differs.
			void SetBoards(List<MiroBoardInfo> boards)
			{
				loadedBoards = boards;

				boardDropDown.SetItems(boards.Select(b => b.Name).ToList());
				MiroExporter.TryExtractBoardId(currentBoardUrl, out var selectedBoardId);
				int selectedIndex = boards.FindIndex(b => b.Id == selectedBoardId);
				if (selectedIndex >= 0)
					boardDropDown.SelectedIndex = selectedIndex;
				else
				{
					boardDropDown.SelectedIndex = -1;
					boardDropDown.PlaceholderText = boards.Count == 0 ? "No boards in this team" : "Select a board";
				}
				boardDropDown.MarkDirty();
			}

			// Cancellation ends quietly. Any other failure shows a message but keeps the connected
			// state, so the user can still disconnect.
			async Task LoadBoardsAsync(string accessToken)
			{
				try
				{
					var boards = await MiroExporter.ListBoardsAsync(accessToken, lifetimeCts.Token);
					if (torndown)
						return;
					SetBoards(boards);
				}
				catch (OperationCanceledException)
				{
					// Dialog closed while loading — nothing to update.
				}
				catch
				{
					if (torndown)
						return;
					boardDropDown.PlaceholderText = "Boards could not be loaded";
					boardDropDown.MarkDirty();
				}
			}

			// Restores the connected state of an account that was linked earlier.
			async void RestoreConnectionState()
			{
				try
				{
					// A null token means no linked account and resets the tab. Any other failure
					// shows that Miro could not be reached.
					var token = await SyrarixData.AuthService.GetMiroAccessTokenAsync(false, lifetimeCts.Token);
					if (torndown)
						return;
					if (token != null)
					{
						SetLoading();
						await LoadBoardsAsync(token.AccessToken);
						return;
					}
					ResetToDisconnected("Connect your Miro account");
				}
				catch (OperationCanceledException)
				{
					// Dialog closed while restoring — nothing to update.
				}
				catch
				{
					if (!torndown) ResetToDisconnected("Miro is unreachable right now");
				}
			}

			// Polls every 2 seconds for up to 3 minutes, about 90 attempts, then resets with a
			// prompt to try again. busy is cleared in finally on every exit, including
			// cancellation.
			async void StartMiroAuthorization()
			{
				busy = true;
				try
				{
					actionBtn.Text = "Opening...";
					actionBtn.MarkDirty();
					var authorizeUrl = await SyrarixData.AuthService.GetMiroAuthorizeUrlAsync(lifetimeCts.Token);
					if (torndown)
						return;
					// Opens the authorization page through the export command's default-viewer
					// helper.
					Commands.SyrarixExportAnalysis.OpenFileInDefaultViewer(authorizeUrl, "Miro authorization page");

					actionBtn.Text = "Waiting...";
					actionBtn.MarkDirty();

					// Poll for the token while the user completes authorization in the browser.
					var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(3);
					while (DateTime.UtcNow < deadline)
					{
						await Task.Delay(TimeSpan.FromSeconds(2), lifetimeCts.Token);
						var token = await SyrarixData.AuthService.GetMiroAccessTokenAsync(true, lifetimeCts.Token);
						if (torndown)
							return;
						if (token != null)
						{
							SetLoading();
							await LoadBoardsAsync(token.AccessToken);
							return;
						}
					}
					ResetToDisconnected("Authorization not completed - try again");
				}
				catch (OperationCanceledException)
				{
					// Dialog closed while authorization is underway.
				}
				catch (Exception ex)
				{
					if (!torndown)
					{
						ResetToDisconnected("Connect your Miro account");
						Rhino.RhinoApp.WriteLine($"Miro connection failed: {ex.Message}");
					}
				}
				finally
				{
					busy = false;
				}
			}

			// Any failure other than cancellation still resets the tab to disconnected and writes
			// the message to the Rhino command line.
			async void StartMiroDisconnect()
			{
				busy = true;
				try
				{
					actionBtn.Text = "Disconnecting...";
					actionBtn.MarkDirty();
					await SyrarixData.AuthService.DisconnectMiroAsync(lifetimeCts.Token);
					if (!torndown)
						ResetToDisconnected("Connect your Miro account");
				}
				catch (OperationCanceledException)
				{
					// Dialog closed while the disconnect request was in flight.
				}
				catch (Exception ex)
				{
					if (!torndown)
					{
						ResetToDisconnected("Connect your Miro account");
						Rhino.RhinoApp.WriteLine($"Miro disconnect failed: {ex.Message}");
					}
				}
				finally
				{
					busy = false;
				}
			}
		}
	}
}
