/*
 * Coordinates switching from one analysis module to another so that the new module activates only
 * after earlier ones have finished deactivating. Request raises a version number, starts
 * deactivation of the old active module and of any other owners passed in, and gives the
 * destination a readiness task to wait on. ActivateAsync waits for every pending deactivation,
 * then runs the activation callback through the dispatcher if the request is still current. A
 * newer Request or Dispose makes older request numbers stale and cancels their readiness task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using syrarix.Data.Interfaces;

namespace syrarix.Data;

public sealed class AnalysisModuleHandoff : IDisposable
{
	private readonly Action<Action> _dispatch;
	private readonly Action<Exception> _reportError;
	private IAnalysisModuleLifecycle? _active;
	private IAnalysisModuleLifecycle? _requested;
	/// <summary>
	/// Raised by each Request and by Dispose, so a request number stays valid only while it equals
	/// this value.
	/// </summary>
	private int _requestVersion;
	private int _activationVersion;
	private bool _disposed;
	private TaskCompletionSource? _activationReady;
	/// <summary>
	/// Keyed by reference, so modules with custom equality are still tracked one per instance.
	/// </summary>
	private readonly Dictionary<IAnalysisModuleLifecycle, Task> _departures =
		new(ReferenceEqualityComparer.Instance);

	public AnalysisModuleHandoff(Action<Action> dispatch, Action<Exception> reportError)
	{
		_dispatch = dispatch;
		_reportError = reportError;
	}

	// Returns the now-current request.
	public int Request(
		IAnalysisModuleLifecycle? destination,
		IEnumerable<IAnalysisModuleLifecycle?>? activeOwners = null)
	{
		if (_disposed) return _requestVersion;

		var request = ++_requestVersion;
		// Cancels the readiness task handed to the previous destination, since that activation is
		// now superseded.
		_activationReady?.TrySetCanceled();
		_requested = destination;
		foreach (var owner in activeOwners?
			         .Distinct<object?>(ReferenceEqualityComparer.Instance)
			         .Cast<IAnalysisModuleLifecycle>() ??
			         [])
		{
			if (owner is not null &&
			    !ReferenceEquals(owner, destination) &&
			    !ReferenceEquals(owner, _active) &&
			    !_departures.ContainsKey(owner))
				BeginDeparture(owner);
			// DeactivateAsync runs synchronously until its first await and may call back into
			// Request or Dispose, so stop once this request is no longer current.
			if (!IsCurrentRequest(request)) return request;
		}

		if (_active is not null && !ReferenceEquals(_active, destination))
		{
			var previous = _active;
			// Cleared before departure starts, so a Request made again during DeactivateAsync does
			// not depart the same module twice.
			_active = null;
			BeginDeparture(previous);
			if (!IsCurrentRequest(request)) return request;
		}

		foreach (var departure in _departures.ToArray())
		{
			// Finished deactivations are dropped; faulted or cancelled ones are started again so
			// that activation waits for a clean exit.
			if (departure.Value.IsCompletedSuccessfully)
				_departures.Remove(departure.Key);
			else if (departure.Value.IsFaulted || departure.Value.IsCanceled)
				BeginDeparture(departure.Key);
			if (!IsCurrentRequest(request)) return request;
		}
		_activationVersion = destination?.ActivationVersion ?? 0;
		// When the destination is already active there is no readiness task, and it receives a
		// completed task instead.
		_activationReady = ReferenceEquals(_active, destination)
			? null
			: new(TaskCreationOptions.RunContinuationsAsynchronously);
		destination?.PrepareActivation(_activationReady?.Task ?? Task.CompletedTask);
		return request;
	}

	public bool IsCurrentRequest(int request) => !_disposed && request == _requestVersion;

	private void BeginDeparture(IAnalysisModuleLifecycle owner)
	{
		var completion =
			new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		_departures[owner] = completion.Task;
		_ = DepartAsync();

		async Task DepartAsync()
		{
			try
			{
				await owner.DeactivateAsync().ConfigureAwait(false);
				completion.TrySetResult();
			}
			catch (Exception exception)
			{
				completion.TrySetException(exception);
			}
		}
	}

	public Task ActivateAsync(int request, Action activate)
	{
		if (!IsCurrentRequest(request)) return Task.CompletedTask;
		var destination = _requested;
		var activationVersion = _activationVersion;
		var activationReady = _activationReady;
		// Takes a snapshot of the deactivations pending right now; a departure started later is
		// not waited on.
		var cleanup = Task.WhenAll(_departures.Values);
		if (cleanup.IsCompletedSuccessfully)
		{
			ActivateOnWorkflowThread();
			return Task.CompletedTask;
		}
		return WaitAndActivateAsync();

		async Task WaitAndActivateAsync()
		{
			try
			{
				await cleanup.ConfigureAwait(false);
				_dispatch(() =>
				{
					try { ActivateOnWorkflowThread(); }
					catch (Exception exception) { _reportError(exception); }
				});
			}
			catch (Exception exception)
			{
				// A failed deactivation blocks this activation, and the error is reported only if
				// the request is still current.
				activationReady?.TrySetCanceled();
				_dispatch(() =>
				{
					if (IsCurrentRequest(request)) _reportError(exception);
				});
			}
		}

		void ActivateOnWorkflowThread()
		{
			// The destination's ActivationVersion must match the value taken in Request; if it
			// changed in between, activation is dropped and its readiness task is cancelled.
			if (_disposed || request != _requestVersion ||
				(destination?.ActivationVersion ?? 0) != activationVersion)
			{
				activationReady?.TrySetCanceled();
				return;
			}
			_active = destination;
			try
			{
				activate();
				activationReady?.TrySetResult();
			}
			catch
			{
				activationReady?.TrySetCanceled();
				throw;
			}
		}
	}

	public void Dispose()
	{
		_disposed = true;
		_activationReady?.TrySetCanceled();
		// Makes every outstanding request number stale, so pending ActivateAsync calls do nothing.
		_requestVersion++;
		if (_active is not null)
		{
			BeginDeparture(_active);
			_active = null;
		}
	}
}
