/*
 * Starts a task without awaiting it and passes any failure to an optional callback. This covers
 * both exceptions thrown while the factory creates the task and faults the task reports later. A
 * null task is ignored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix.UI.Core.Services;

public static class AsyncTaskHelper
{
    public static void FireAndForget(
        Func<Task> taskFactory,
        string operationName,
        Action<Exception> onError = null)
    {
        if (taskFactory == null)
        {
            throw new ArgumentNullException(nameof(taskFactory));
        }

        try
        {
            Task task = taskFactory();
            if (task == null)
            {
                return;
            }

            // The continuation runs only when the task faults, and it unwraps the
            // AggregateException to its base exception. Successful or cancelled tasks invoke
            // nothing.
            task.ContinueWith(faultedTask =>
            {
                Exception exception = faultedTask.Exception?.GetBaseException() ?? faultedTask.Exception;
                if (exception == null)
                {
                    return;
                }

                onError?.Invoke(exception);
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted |
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            onError?.Invoke(ex);
        }
    }
}
