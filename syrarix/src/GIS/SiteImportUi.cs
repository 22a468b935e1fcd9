/*
 * Runs delegates against a Rhino document on Rhino's UI thread, called from either the UI thread
 * or a worker thread. Just before the delegate runs, every path checks that the token is not
 * cancelled and that the document is still open and registered; a failed check becomes a
 * cancellation. Invoke blocks the caller until the result is ready, while InvokeAsync returns a
 * task. The Action overloads wrap their delegate in a Func that returns true.
 */
using Rhino;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix.GIS
{
    internal static class SiteImportUi
    {
        internal static void Invoke(RhinoDoc doc, Action action, CancellationToken token = default)
        {
            Invoke(doc, () =>
            {
                action();
                return true;
            }, token);
        }

        internal static T Invoke<T>(RhinoDoc doc, Func<T> action, CancellationToken token = default)
        {
            // On the UI thread the delegate runs inline, and its exceptions reach the caller
            // unwrapped.
            if (!RhinoApp.InvokeRequired)
            {
                ValidateDocument(doc, token);
                return action();
            }

            // From another thread, the caller blocks until the UI thread has run the delegate. A
            // cancellation surfaces as TaskCanceledException, and other exceptions are rethrown as
            // they were thrown.
            return InvokeAsync(doc, action, token).GetAwaiter().GetResult();
        }

        internal static Task InvokeAsync(RhinoDoc doc, Action action, CancellationToken token = default)
        {
            return InvokeAsync(doc, () =>
            {
                action();
                return true;
            }, token);
        }

        internal static Task<T> InvokeAsync<T>(RhinoDoc doc, Func<T> action, CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(doc);
            ArgumentNullException.ThrowIfNull(action);

            // RunContinuationsAsynchronously keeps code awaiting this task from running inline on
            // the UI thread at the moment the result is set.
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Every exception is caught here and passed to the completion.
            void run()
            {
                try
                {
                    // run is on Rhino's UI thread (posted through InvokeOnUiThread below, or
                    // called there), so the action runs here; the document is checked again
                    // first, since it may have closed while the call was queued.
                    ValidateDocument(doc, token);
                    completion.TrySetResult(action());
                }
                catch (OperationCanceledException ex)
                {
                    completion.TrySetCanceled(ex.CancellationToken);
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            }

            try
            {
                // A token that is already cancelled ends the call before anything is queued. A
                // failure while posting to the UI thread becomes a faulted task.
                token.ThrowIfCancellationRequested();
                if (RhinoApp.InvokeRequired)
                {
                    RhinoApp.InvokeOnUiThread(new Action(run));
                }
                else
                {
                    // When already on the UI thread, run executes now and the returned task is
                    // complete on return.
                    run();
                }
            }
            catch (OperationCanceledException ex)
            {
                completion.TrySetCanceled(ex.CancellationToken);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }

            return completion.Task;
        }

        private static void ValidateDocument(RhinoDoc doc, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            ArgumentNullException.ThrowIfNull(doc);
            // A document that is closing, or can no longer be found by its runtime serial number,
            // counts as closed. The OperationCanceledException carries the token, so the task is
            // cancelled with it.
            if (doc.IsClosing || RhinoDoc.FromRuntimeSerialNumber(doc.RuntimeSerialNumber) == null)
                throw new OperationCanceledException("The import document has closed.", token);
        }
    }
}
