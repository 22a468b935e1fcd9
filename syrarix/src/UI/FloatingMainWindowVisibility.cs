/*
 * Keeps the floating Eto form around a WPF panel topmost and ownerless, and restores it when the
 * panel moves away. Panel events funnel through QueueUpdate into one deferred Update, which walks
 * from the panel's HWND to the hosting Window and its FloatingFormHandler. On a new form, Update
 * saves Topmost and Owner and binds the handler's private IsActiveChanged callback so it can be
 * detached. It also marks ownership with an attached property, which Release checks before it
 * restores anything.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Eto.Forms;
using Eto.Wpf.Forms;
using Application = Eto.Forms.Application;
using Window = System.Windows.Window;

namespace syrarix.UI;

/// <summary>
/// Keeps the Eto floating form hosting this WPF control visible, replacing
/// the floating form's own activation-based visibility policy.
/// </summary>
internal sealed class FloatingMainWindowVisibility
{
  private static readonly DependencyProperty PolicyOwnerProperty =
    DependencyProperty.RegisterAttached(
      "PolicyOwner",
      typeof(FloatingMainWindowVisibility),
      typeof(FloatingMainWindowVisibility));
  // Eto does not expose the target-dependent rule that must be removed.
  private static readonly MethodInfo AutoHideCallback =
    typeof(FloatingFormHandler).GetMethod(
      "Application_IsActiveChanged",
      BindingFlags.Instance | BindingFlags.NonPublic);

  private readonly FrameworkElement _panel;
  private bool _updateQueued;
  private FloatingForm _form;
  private Window _window;
  private EventHandler<EventArgs> _autoHideHandler;
  private bool _originalTopmost;
  private Eto.Forms.Window _originalOwner;

  [DllImport("user32.dll")]
  private static extern IntPtr GetAncestor(IntPtr window, uint flags);

  public FloatingMainWindowVisibility(FrameworkElement panel)
  {
    _panel = panel;
    panel.Loaded += (_, _) => QueueUpdate();
    panel.Unloaded += (_, _) => QueueUpdate();
    panel.SizeChanged += (_, _) => QueueUpdate();
    PresentationSource.AddSourceChangedHandler(panel, (_, _) => QueueUpdate());
  }

  private void QueueUpdate()
  {
    // Coalesces bursts of events into a single dispatcher call at Loaded priority, so layout has
    // run before Update inspects the panel.
    if (_updateQueued)
      return;
    _updateQueued = true;
    _panel.Dispatcher.BeginInvoke(
      System.Windows.Threading.DispatcherPriority.Loaded,
      new Action(() =>
      {
        _updateQueued = false;
        Update();
      }));
  }

  private void Update()
  {
    var source = _panel.IsLoaded
      ? PresentationSource.FromVisual(_panel) as HwndSource
      : null;
    // GetAncestor maps the panel's HWND to the ancestor whose WPF root visual is checked for a
    // hosting Window. A zero handle leaves form null, and that releases any current claim.
    var handle = source == null
      ? IntPtr.Zero
      : GetAncestor(source.Handle, 2);
    var root = handle == IntPtr.Zero
      ? null
      : HwndSource.FromHwnd(handle)?.RootVisual as Window;
    var wpf = root?.Tag as FloatingFormHandler;
    var form = wpf?.Widget as FloatingForm;

    if (form != _form)
    {
      Release();
      if (form?.ControlObject is not Window window)
        return;
      if (form.Handler is not FloatingFormHandler handler ||
          AutoHideCallback == null)
        return;
      (window.GetValue(PolicyOwnerProperty) as FloatingMainWindowVisibility)
        ?.Release();
      _form = form;
      _window = window;
      _originalTopmost = form.Topmost;
      _originalOwner = form.Owner;
      _autoHideHandler = (EventHandler<EventArgs>)Delegate.CreateDelegate(
        typeof(EventHandler<EventArgs>),
        handler,
        AutoHideCallback);
      window.SetValue(PolicyOwnerProperty, this);
    }

    if (_form == null)
      return;
    // Reapplied on every pass, and removing an unsubscribed handler does nothing.
    Application.Instance.IsActiveChanged -= _autoHideHandler;
    _form.Owner = null;
    _form.Topmost = true;
  }

  private void Release()
  {
    if (_form == null)
      return;
    if (_window?.GetValue(PolicyOwnerProperty) == this)
    {
      _window.ClearValue(PolicyOwnerProperty);
      if (!_form.IsDisposed)
      {
        _form.Topmost = _originalTopmost;
        if (_originalOwner?.IsDisposed != true)
          _form.Owner = _originalOwner;
        if (_form.Loaded)
        {
          // Removing first keeps the callback subscribed exactly once, even if it was already
          // attached.
          Application.Instance.IsActiveChanged -= _autoHideHandler;
          Application.Instance.IsActiveChanged += _autoHideHandler;
        }
      }
    }

    _form = null;
    _window = null;
    _autoHideHandler = null;
    _originalOwner = null;
  }
}
