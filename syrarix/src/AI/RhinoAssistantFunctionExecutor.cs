/*
 * Runs assistant tool calls inside Rhino and reports each outcome as a FunctionExecutionResult.
 * ExecuteAsync first asks RhinoAssistantInteractiveCommandRegistry whether the trimmed, lowercased
 * tool name maps to an interactive geometry command. If it does, the command runs on the UI
 * thread, either at once when the viewport selection is already usable or on the next Idle event
 * after a "!" script; otherwise the reflector runs the tool on the UI thread. After a run that
 * does not throw, both paths redraw the active document's views and then fire the optional
 * state-change callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using syrarix.Core.AI;
using syrarix.Data;
using syrarix.Data.Interfaces;

namespace syrarix.AI
{
    /// <summary>
    /// Rhino implementation of <see cref="IAssistantFunctionExecutor"/>.
    /// Builds the tool definitions once, then executes tool calls via <see cref="BindingToolReflector"/>
    /// on the Rhino UI thread and forwards state-change pings to the panel.
    /// </summary>
    internal sealed class RhinoAssistantFunctionExecutor : IAssistantFunctionExecutor
    {
        /// <summary>
        /// Built once in the constructor by a registrar that is handed the same reflector instance
        /// that later executes the calls.
        /// </summary>
        private readonly IReadOnlyList<ToolDefinition> _toolDefinitions;
        private readonly Action _notifyStateChanged;
        private readonly BindingToolReflector _reflector = new BindingToolReflector();

        public RhinoAssistantFunctionExecutor(Action notifyStateChanged = null)
        {
            _notifyStateChanged = notifyStateChanged;
            _toolDefinitions = new RhinoAssistantToolRegistrar(_reflector).BuildToolDefinitions();
        }

        public IReadOnlyList<ToolDefinition> GetToolDefinitions()
        {
            return _toolDefinitions;
        }

        /// <summary>
        /// Every non-blank name counts as state-changing, whichever tool it is; only null, empty or
        /// whitespace names return false.
        /// </summary>
        public bool IsStateChangingTool(string toolName)
        {
            return !string.IsNullOrWhiteSpace(toolName);
        }

        /// <summary>
        /// The token is checked only before dispatch and again when the UI callback starts; once
        /// the reflector is running, cancellation is no longer observed on this path.
        /// </summary>
        public Task<FunctionExecutionResult> ExecuteAsync(string toolName, string jsonArgs, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<FunctionExecutionResult>(cancellationToken);
            }

            // Interactive names are claimed here before the reflector is ever consulted.
            if (RhinoAssistantInteractiveCommandRegistry.TryCreate(toolName, out Func<Rhino.Commands.Result> executeInteractiveCommand))
            {
                return ExecuteInteractiveCommandAsync(toolName, executeInteractiveCommand, cancellationToken);
            }

            // RunContinuationsAsynchronously stops awaiting code from running inline on the Rhino
            // UI thread when the result is set from there.
            var tcs = new TaskCompletionSource<FunctionExecutionResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    tcs.TrySetCanceled(cancellationToken);
                    return;
                }

                try
                {
                    var resultJson = _reflector.Execute(toolName, jsonArgs);
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                    _notifyStateChanged?.Invoke();
                    tcs.TrySetResult(new FunctionExecutionResult(true, resultJson));
                }
                catch (Exception ex)
                {
                    // Exceptions become a failed result prefixed with "Error: ", so the returned
                    // task completes normally instead of faulting.
                    tcs.TrySetResult(new FunctionExecutionResult(false, "Error: " + ex.Message));
                }
            }));

            return tcs.Task;
        }

        private Task<FunctionExecutionResult> ExecuteInteractiveCommandAsync(
            string toolName,
            Func<Rhino.Commands.Result> execute,
            CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<FunctionExecutionResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            if (cancellationToken.IsCancellationRequested)
            {
                tcs.TrySetCanceled(cancellationToken);
                return tcs.Task;
            }

            // Shared between the cancellation callback, which may run on any thread, and the UI
            // callbacks: 0 means not started, 1 means the command is running, and 2 means finished
            // or cancelled before start.
            int executionState = 0;
            CancellationTokenRegistration cancellationRegistration = default;

            if (cancellationToken.CanBeCanceled)
            {
                cancellationRegistration = cancellationToken.Register(() =>
                {
                    // Moving from 0 to 2 makes the CompareExchange in StartExecution fail, so the
                    // command never starts after cancellation.
                    if (Interlocked.CompareExchange(ref executionState, 2, 0) == 0)
                    {
                        tcs.TrySetCanceled(cancellationToken);
                        return;
                    }

                    // The command is already running and cannot be stopped directly, so the "!"
                    // script is posted to the UI thread, and only while the task is still pending
                    // and the state is still 1.
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        if (!tcs.Task.IsCompleted && Volatile.Read(ref executionState) == 1)
                        {
                            RhinoApp.RunScript("!", false);
                        }
                    }));
                });

                // Disposes the registration once the task completes in any way; running on the
                // default scheduler means this does not wait for the UI thread.
                tcs.Task.ContinueWith(_ => cancellationRegistration.Dispose(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // Cancellation may have completed the task before this UI callback was scheduled
                // to run.
                if (tcs.Task.IsCompleted)
                {
                    return;
                }

                void StartExecution()
                {
                    // The 0-to-1 exchange ensures the command starts at most once and never after
                    // cancellation has set the state to 2.
                    if (Interlocked.CompareExchange(ref executionState, 1, 0) != 0)
                    {
                        return;
                    }

                    try
                    {
                        ExecuteInteractiveCommand(toolName, execute, tcs);
                    }
                    finally
                    {
                        // With state 2, a later cancellation fails its exchange, and the posted
                        // check then skips the "!" script because the state is no longer 1.
                        Interlocked.Exchange(ref executionState, 2);
                    }
                }

                // When objects are already selected for a selection-based tool, the command starts
                // right away, skipping the focus change and the "!" script.
                if (CanUseImmediatePreselection(toolName))
                {
                    StartExecution();
                    return;
                }

                EventHandler idleHandler = null;
                // The handler unsubscribes itself first, so it runs only on the first Idle event.
                idleHandler = (_, __) =>
                {
                    RhinoApp.Idle -= idleHandler;
                    if (tcs.Task.IsCompleted)
                    {
                        return;
                    }

                    RhinoApp.SetFocusToMainWindow();
                    StartExecution();
                };

                RhinoApp.Idle += idleHandler;
                RhinoApp.SetFocusToMainWindow();
                // The "!" script is sent first, and the command is deferred to the Idle handler so
                // that it starts once Rhino is idle again.
                RhinoApp.RunScript("!", false);
            }));

            return tcs.Task;
        }

        /// <summary>
        /// Completes the task on every outcome. This matters because the state becomes 2
        /// afterwards, and a later cancellation could then no longer complete a pending task.
        /// </summary>
        private void ExecuteInteractiveCommand(
            string toolName,
            Func<Rhino.Commands.Result> execute,
            TaskCompletionSource<FunctionExecutionResult> tcs)
        {
            try
            {
                var result = execute();
                RhinoDoc.ActiveDoc?.Views.Redraw();
                _notifyStateChanged?.Invoke();
                tcs.TrySetResult(BuildInteractiveCommandResult(toolName, result));
            }
            catch (Exception ex)
            {
                tcs.TrySetResult(new FunctionExecutionResult(false, "Error: " + ex.Message));
            }
        }

        /// <summary>
        /// Returns true only when the policy marks the tool as using viewport selection and the
        /// active document has at least one selected object; the two false arguments exclude lights
        /// and grips.
        /// </summary>
        private static bool CanUseImmediatePreselection(string toolName)
        {
            if (!AssistantInteractiveToolPolicy.UsesViewportObjectSelection(toolName))
            {
                return false;
            }

            var doc = RhinoDoc.ActiveDoc;
            return doc != null && doc.Objects.GetSelectedObjects(false, false).Any();
        }

        /// <summary>
        /// Success maps to success. Cancel maps to a failure with Cancelled set, so callers can
        /// tell a user cancellation from an error. Any other result, such as Failure, yields a
        /// failure that names the enum value.
        /// </summary>
        private static FunctionExecutionResult BuildInteractiveCommandResult(string toolName, Rhino.Commands.Result result)
        {
            switch (result)
            {
                case Rhino.Commands.Result.Success:
                    return new FunctionExecutionResult(
                        true,
                        $"Interactive tool {toolName} completed successfully.");
                case Rhino.Commands.Result.Cancel:
                    return new FunctionExecutionResult(
                        false,
                        $"Interactive tool {toolName} was cancelled by the user.")
                    {
                        Cancelled = true
                    };
                default:
                    return new FunctionExecutionResult(
                        false,
                        $"Interactive tool {toolName} finished with Rhino result {result}.");
            }
        }
    }

    /// <summary>
    /// Only maps names to deferred delegates; no command runs inside TryCreate.
    /// </summary>
    internal static class RhinoAssistantInteractiveCommandRegistry
    {
        public static bool TryCreate(string toolName, out Func<Rhino.Commands.Result> execute)
        {
            execute = null;

            // For example, " Wind_AddEmitterObjects " becomes "wind_addemitterobjects". A null
            // name becomes empty, fails the prefix split and reaches the default case, which
            // returns false.
            string normalizedToolName = (toolName ?? string.Empty).Trim().ToLowerInvariant();
            // This collection is read here and captured by the delegates, rather than read again
            // when they run.
            var managers = SyrarixData.AnalysisManagerCollection;

            // The generic module_action split is tried first; for example,
            // "daylight_addanalysisobjects" gives the daylight manager with the action
            // "addanalysisobjects". A known prefix with an unlisted action, such as
            // "sunlight_setfocusobjects", falls through to the explicit names below.
            if (TryGetAnalysisManagerForTool(normalizedToolName, out var manager, out var actionName))
            {
                switch (actionName)
                {
                    case "selectanalysisobjects":
                        execute = () =>
                        {
                            // Switches the sunlight analysis mode on before the command runs, but
                            // only when the target is the sunlight manager.
                            ActivateSunlightIfTargetingSunlightAnalysis(managers, manager);
                            return Commands.SyrarixAddAnalysisGeometry.Execute(manager, false, true);
                        };
                        return true;
                    case "addanalysisobjects":
                        execute = () =>
                        {
                            ActivateSunlightIfTargetingSunlightAnalysis(managers, manager);
                            return Commands.SyrarixAddAnalysisGeometry.Execute(manager, true, true);
                        };
                        return true;
                    case "removeanalysisobjects":
                        execute = () =>
                        {
                            ActivateSunlightIfTargetingSunlightAnalysis(managers, manager);
                            return Commands.SyrarixRemoveGeometry.RemoveAnalysis(manager);
                        };
                        return true;
                    case "selectcontextobjects":
                        // The context commands skip the sunlight activation that the analysis
                        // commands do.
                        execute = () => Commands.SyrarixAddContextGeometry.Execute(manager, false, true);
                        return true;
                    case "addcontextobjects":
                        execute = () => Commands.SyrarixAddContextGeometry.Execute(manager, true, true);
                        return true;
                    case "removecontextobjects":
                        execute = () => Commands.SyrarixRemoveGeometry.RemoveContext(manager);
                        return true;
                }
            }

            switch (normalizedToolName)
            {
                // Each pair of names is an alias for the same command.
                case "sunlight_setfocusobjects":
                case "sunlight_setselectedobjects":
                    execute = () => Commands.SyrarixSetSelected.Execute(managers.SunlightManager, false, true);
                    return true;
                case "sunlight_addfocusobjects":
                case "sunlight_addselectedobjects":
                    execute = () => Commands.SyrarixSetSelected.Execute(managers.SunlightManager, true, true);
                    return true;
                case "sunlight_removefocusobjects":
                case "sunlight_removeselectedobjects":
                    execute = () => Commands.SyrarixRemoveGeometry.RemoveSelected(managers.SunlightManager);
                    return true;
                case "wind_selectemitterobjects":
                    execute = () => Commands.SyrarixAddEmitter.Execute(managers.WindManager, false, true);
                    return true;
                case "wind_addemitterobjects":
                    execute = () => Commands.SyrarixAddEmitter.Execute(managers.WindManager, true, true);
                    return true;
                case "wind_removeemitterobjects":
                    execute = () => Commands.SyrarixRemoveGeometry.RemoveEmitters(managers.WindManager);
                    return true;
                // The active document is looked up when the delegate runs, not at creation; if
                // there is no document, the delegate returns Failure without calling the command.
                case "wind_setdomain":
                    execute = () =>
                    {
                        var doc = RhinoDoc.ActiveDoc;
                        return doc == null
                            ? Rhino.Commands.Result.Failure
                            : Commands.SyrarixAddSimulationDomain.Execute(doc, managers.WindManager, false);
                    };
                    return true;
                default:
                    return false;
            }
        }

        private static void ActivateSunlightIfTargetingSunlightAnalysis(AnalysisManagerCollection managers, AnalysisManager manager)
        {
            if (ReferenceEquals(manager, managers.SunlightManager))
            {
                RhinoAnalysisModeController.SetActive(managers, RhinoAssistantAnalysisMode.Sunlight, isActive: true);
            }
        }

        private static bool TryGetAnalysisManagerForTool(string toolName, out AnalysisManager manager, out string actionName)
        {
            manager = null;
            actionName = string.Empty;

            // Only the first underscore splits the name, so "wind_add_x" yields the action
            // "add_x". A leading underscore (index 0), a trailing one, or none at all (-1) is
            // rejected.
            int separatorIndex = toolName.IndexOf('_');
            if (separatorIndex <= 0 || separatorIndex >= toolName.Length - 1)
            {
                return false;
            }

            string modulePrefix = toolName.Substring(0, separatorIndex);
            actionName = toolName.Substring(separatorIndex + 1);

            var managers = SyrarixData.AnalysisManagerCollection;
            manager = modulePrefix switch
            {
                "sunlight" => managers.SunlightManager,
                "daylight" => managers.DaylightManager,
                "wind" => managers.WindManager,
                "earthworks" => managers.EarthworksManager,
                "views" => managers.ViewsManager,
                _ => null
            };

            // An unknown prefix leaves manager null and returns false, even though actionName has
            // already been set.
            return manager is not null;
        }
    }
}
