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
    }
}
