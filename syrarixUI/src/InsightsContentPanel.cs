using System;
using syrarix.UI.Core;

namespace syrarix.UI
{
    public sealed class InsightsContentPanel : StackPanel, IDeferredInsightsUI
    {
        private Action? _loadDetails;
        public bool IsDetailsLoaded { get; private set; }
        public Control? ChromeHeader { get; set; }

        public void SetDetailsLoader(Action loadDetails)
        {
            _loadDetails = loadDetails;
        }

        public void EnsureDetailsLoaded()
        {
            if (IsDetailsLoaded)
                return;

            // Set before invoking the loader, so a reentrant or throwing load is never retried.
            IsDetailsLoaded = true;

            _loadDetails?.Invoke();
            // Dropping the delegate releases whatever it captured once loading has run.
            _loadDetails = null;

            NeedsLayout?.Invoke();
            MarkDirty();
        }

        private readonly System.Threading.SynchronizationContext? _uiContext = System.Threading.SynchronizationContext.Current;

        /// <summary>
        /// Runs the action on the thread the panel was built on, queued behind its current work;
        /// inline when that thread had no synchronization context.
        /// </summary>
        public void PostToMainThread(Action action)
        {
            if (_uiContext != null)
                _uiContext.Post(_ => action(), null);
            else
                action();
        }
    }
}
