/*
 * Runs at most one seat request at a time. A call made while the previous task is unfinished gets
 * that same task back, and Cancel signals the current run's token and returns its task.
 */
using System;

using System.Threading;

using System.Threading.Tasks;



namespace syrarix.License;



internal sealed class SeatRequestOperation

{

    private readonly object _gate = new();

    private Task _task = Task.CompletedTask;

    private CancellationTokenSource? _source;



    public Task Run(Func<CancellationToken, Task> run)

    {

        lock (_gate)

        {

            if (!_task.IsCompleted)

                return _task;



            // The previous source is disposed only once its task has completed.
            _source?.Dispose();

            _source = new CancellationTokenSource();

            var token = _source.Token;

            return _task = Task.Run(() => run(token));

        }

    }



    public Task Cancel()

    {

        lock (_gate)

        {

            _source?.Cancel();

            return _task;

        }

    }

}
