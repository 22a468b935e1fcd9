/*
 * Shows a modal dialog with a status line and a Cancel button while an asynchronous operation runs
 * in the background, then reports its outcome. Build makes the panel; Run starts the operation
 * once the dialog's dispatcher is running, forwards progress text onto the UI thread, and closes
 * the dialog when the work ends or is cancelled.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using syrarix.UI;
using syrarix.UI.Controls;
using syrarix.UI.Core;

namespace syrarix.Exporters {
static class ReportPaymentDialog {
  internal static Panel Build(string message, Action cancel, out TextBlock status) {
    var root = new StackPanel {
      Orientation = Orientation.Vertical, Padding = new Padding(20), Spacing = 16f,
      HorizontalAlignment = HorizontalAlignment.Stretch, IsScrollable = false,
      BackgroundColor = StyleManager.GetColor(ColorKey.BackgroundPrimary) };
    status = new TextBlock(message) { HorizontalAlignment = HorizontalAlignment.Stretch };
    root.AddChild(status);
    var button = new Button("Cancel") {
      HorizontalAlignment = HorizontalAlignment.Stretch, FixedHeight = Settings.SliderHeight };
    button.Clicked.Subscribe(_ => cancel());
    root.AddChild(button);
    return root;
  }

  internal static bool Run<T>(string title,
    Func<Action<string>, CancellationToken, Task<T>> operation,
    out T result, out Exception error) {
    // Linked to the plugin's lifetime token, so ending that lifetime also cancels the operation.
    using var cancel = CancellationTokenSource.CreateLinkedTokenSource(SyrarixPlugin.ReportPaymentLifetime);
    SyrarixSkiaModalDialog dialog = null;
    Panel panel = null;
    Task<T> task = null;
    TextBlock status = null;
    bool completed = false;
    void Cancel() { cancel.Cancel(); dialog?.Close(); }
    double ContentHeight() {
      // Measured at the dialog's width of 460 with unbounded height, so the dialog fits its
      // content.
      panel.Measure(new SizeF(460, float.PositiveInfinity));
      return panel.DesiredSize.Height;
    }
    async void Ready() {
      if (cancel.IsCancellationRequested) return;
      // The operation runs on the thread pool; its progress callback marshals each text to the
      // dialog's dispatcher and ignores updates after cancellation.
      task = Task.Run(() => operation(text => dialog.Dispatcher.BeginInvoke(() => {
        if (cancel.IsCancellationRequested) return;
        status.Text = text;
        dialog.AnimateContentHeight(ContentHeight());
      }), cancel.Token));
      try { await task; } catch { }
      // Closes the dialog whether the task succeeded or failed; the outcome is read after
      // ShowDialog returns.
      if (!cancel.IsCancellationRequested) { completed = true; dialog.Close(); }
    }
    panel = Build(title, Cancel, out status);
    dialog = new SyrarixSkiaModalDialog(panel, title, 460, ContentHeight(), 280, 400);
    dialog.Dispatcher.BeginInvoke(Ready);
    dialog.ShowDialog();
    // Cancels in case the dialog was closed some other way while the operation is still running.
    cancel.Cancel();
    result = default; error = null;
    // Success requires Ready to have closed the dialog after a finished task; cancellation returns
    // false with no error, and any other exception is returned in error.
    if (!completed || task == null || !task.IsCompleted) return false;
    try { result = task.GetAwaiter().GetResult(); return true; }
    catch (OperationCanceledException) { return false; }
    catch (Exception ex) { error = ex; return false; }
  }
}}
