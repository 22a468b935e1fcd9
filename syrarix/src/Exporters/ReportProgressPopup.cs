/*
 * A progress popup for long report runs: it shows an optional headline, a message, a thin progress
 * bar and a Cancel button, and disables input to the Rhino main window while it is open. The
 * caller drives it through UpdateProgress and polls Cancelled, which becomes true on Cancel and on
 * close. Blocking is counted in static state shared by every instance. Only the first open popup
 * records and disables the owner window, and only the last one to close re-enables it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using syrarix.Data;
using syrarix.UI;
using syrarix.UI.Core;
using Panel = syrarix.UI.Core.Panel;
using HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment;
using VerticalAlignment = syrarix.UI.Core.VerticalAlignment;
using TextAlignment = syrarix.UI.Core.TextAlignment;

namespace syrarix.Exporters
{
    public class ReportProgressPopup : SyrarixDialog
    {
        /// <summary>
        /// Win32 calls that switch and query whether a window accepts mouse and keyboard input.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool EnableWindow(IntPtr hWnd, bool bEnable);
        [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr hWnd);

        private const float ProgressStripSpacing = 5f;
        /// <summary>
        /// Guards the three static fields below, which every popup instance shares.
        /// </summary>
        private static readonly object ModalStateSync = new();
        private static IntPtr ModalOwnerHandle = IntPtr.Zero;
        /// <summary>
        /// Counts the popups currently holding the block. The owner is disabled when the count goes
        /// from 0 to 1 and re-enabled when it returns to 0.
        /// </summary>
        private static int ActiveModalPopupCount;
        /// <summary>
        /// Remembers the owner's state before the first block, so closing never enables a window
        /// that was already disabled.
        /// </summary>
        private static bool ModalOwnerWasEnabled;

        public bool Cancelled { get; private set; }

        private readonly Label _messageLabel;
        private readonly ProgressBar _progressBar;
        /// <summary>
        /// Makes Block and Restore idempotent per instance, so each popup adds at most one to
        /// ActiveModalPopupCount.
        /// </summary>
        private bool _ownerInteractionBlocked;

        /// <summary>
        /// The height grows with a headline, for example 130 without one and 130 + 30 = 160 with
        /// one.
        /// </summary>
        private const int BaseHeight = 130; // text + progress bar + cancel button
        private const int HeadlineHeight = 30; // extra row for a headline
        private const int PopupWidth = 360;

        /// <summary>
        /// The base constructor needs the content before the fields exist, so BuildContent hands
        /// the controls back through out parameters.
        /// </summary>
        public ReportProgressPopup(string title, string message, string headline = null)
            : base(BuildContent(message, headline, out var messageLabel, out var progressBar, out var cancelBtn),
                title, PopupWidth, BaseHeight + (string.IsNullOrEmpty(headline) ? 0 : HeadlineHeight))
        {
            _messageLabel = messageLabel;
            _progressBar = progressBar;
            cancelBtn.Clicked.Subscribe(OnCancel);
            Loaded += OnLoaded;
        }

        private void OnCancel(System.Reactive.Unit u)
        {
            Cancelled = true;
            // Only the text update goes through the dispatcher; Cancelled is set at once so a
            // polling caller sees it straight away.
            Dispatcher.BeginInvoke(() => _messageLabel.Text = Strings.Cancelling_Info);
        }

        private static Panel BuildContent(string message, string headline, out Label messageLabel, out ProgressBar progressBar, out Button cancelBtn)
        {
            var panel = new StackPanel
            {
                BackgroundColor = StyleManager.GetColor(ColorKey.OverlayBar),
                Orientation = Orientation.Vertical,
                HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch,
                VerticalAlignment = syrarix.UI.Core.VerticalAlignment.Stretch,
                Padding = new Padding(20f, 20f, 20f, Settings.SpaceSingle),
                Spacing = 0f,
            };

            messageLabel = new Label(message)
            {
                Font = LabelFont.Body,
                HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch,
                Alignment = TextAlignment.Left,
                IsEditable = false,
            };
            progressBar = new ProgressBar
            {
                FixedHeight = 3f,
                CornerRadius = 1.5f,
                ShowHighlight = false,
            };
            ApplyProgressBarTheme(progressBar);
            // Out parameters cannot be captured by a local function, so the handler uses this
            // local copy.
            var themedProgressBar = progressBar;
            void OnColorChanged(ColorKey key)
            {
                // The bar colours come from these three keys, so they are re-applied when any of
                // them changes.
                if (key is ColorKey.OverlayButton or ColorKey.Slider or ColorKey.PressHighlight)
                    ApplyProgressBarTheme(themedProgressBar);
                if (key == ColorKey.OverlayBar)
                {
                    panel.BackgroundColor = StyleManager.GetColor(ColorKey.OverlayBar);
                    panel.MarkDirty();
                }
            }
            StyleManager.ColorChanged += OnColorChanged;
            // The handler holds the panel, so it is detached when the panel is disposed; otherwise
            // the static event would keep the panel alive.
            panel.TrackDispose(() => StyleManager.ColorChanged -= OnColorChanged);
            cancelBtn = new Button(Strings.Cancel_Label)
            {
                HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch,
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4f,
                Font = LabelFont.Caption,
            };

            if (!string.IsNullOrEmpty(headline))
            {
                panel.AddChild(new Label(headline)
                {
                    Font = LabelFont.Body,
                    IsEditable = false,
                    HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch,
                    Alignment = TextAlignment.Left,
                });
                panel.AddChild(new Panel { FixedHeight = Settings.SpaceSingle });
            }
            panel.AddChild(messageLabel);
            panel.AddChild(new Panel { FixedHeight = ProgressStripSpacing });
            panel.AddChild(progressBar);
            panel.AddChild(new Panel { FixedHeight = Settings.SpaceSingle });
            panel.AddChild(cancelBtn);
            return panel;
        }

        private static void ApplyProgressBarTheme(ProgressBar progressBar)
        {
            // Dark mode fades a white fill from alpha 190 to 130. Light mode fades the
            // PressHighlight colour from 180 to 120.
            if (StyleManager.CurrentTheme.IsDarkMode)
            {
                progressBar.TrackColor = StyleManager.GetColor(ColorKey.OverlayButton).WithAlpha(110);
                progressBar.FillStartColor = SkiaSharp.SKColors.White.WithAlpha(190);
                progressBar.FillEndColor = SkiaSharp.SKColors.White.WithAlpha(130);
                return;
            }

            progressBar.TrackColor = StyleManager.GetColor(ColorKey.Slider).WithAlpha(135);
            progressBar.FillStartColor = StyleManager.GetColor(ColorKey.PressHighlight).WithAlpha(180);
            progressBar.FillEndColor = StyleManager.GetColor(ColorKey.PressHighlight).WithAlpha(120);
        }

        /// <summary>
        /// The percentage is scaled to 0..1, so 45 gives 0.45. A null message keeps the current
        /// text. The update is queued, not awaited.
        /// </summary>
        public void UpdateProgress(int percent, string message = null)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                _progressBar.Progress = percent / 100f;
                if (message != null) _messageLabel.Text = message;
            });
            // Lets Rhino process pending messages, so the queued update can paint while the caller
            // keeps working.
            Rhino.RhinoApp.Wait();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closing the window counts as a cancel, so a polling export loop stops.
            Cancelled = true;
            RestoreOwnerInteraction();
            base.OnClosed(e);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Suspends input to the main window while the popup is shown;
            // repeated Loaded events are ignored by the blocked flag.
            BlockOwnerInteraction();
        }

        private void BlockOwnerInteraction()
        {
            // This returns early when the block is already held or Rhino reports no main window.
            // In the second case nothing is counted, and Restore does nothing later.
            if (_ownerInteractionBlocked) return;
            var ownerHandle = Rhino.RhinoApp.MainWindowHandle();
            if (ownerHandle == IntPtr.Zero) return;

            lock (ModalStateSync)
            {
                // Only the first popup records and disables the owner. Later popups just add to
                // the count.
                if (ActiveModalPopupCount == 0)
                {
                    ModalOwnerHandle = ownerHandle;
                    ModalOwnerWasEnabled = IsWindowEnabled(ownerHandle);
                    if (ModalOwnerWasEnabled)
                        EnableWindow(ownerHandle, false);
                }
                ActiveModalPopupCount++;
                _ownerInteractionBlocked = true;
            }

            // The popup's own window is enabled explicitly and brought forward, so it keeps taking
            // input after its owner is disabled.
            var handle = new WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero)
                EnableWindow(handle, true);
            Activate();
            Focus();
        }

        private void RestoreOwnerInteraction()
        {
            if (!_ownerInteractionBlocked) return;

            lock (ModalStateSync)
            {
                // The guard keeps the count from going negative.
                if (ActiveModalPopupCount > 0) ActiveModalPopupCount--;
                if (ActiveModalPopupCount == 0)
                {
                    // The owner is re-enabled only if it was enabled at the first block. The
                    // shared state is then reset for the next popup.
                    if (ModalOwnerHandle != IntPtr.Zero && ModalOwnerWasEnabled)
                        EnableWindow(ModalOwnerHandle, true);
                    ModalOwnerHandle = IntPtr.Zero;
                    ModalOwnerWasEnabled = false;
                }
                _ownerInteractionBlocked = false;
            }
        }
    }
}
