// Stand-in for Rhino's RhinoApp (RhinoCommon Rhino): command-line output, the UI-thread queue, Idle and
// RunScript, all served by the stand-in host (Rhino.Runtime.StandInHost).
using Rhino.Runtime;

namespace Rhino
{
    public static class RhinoApp
    {
        public static Version Version => new Version(8, 0, 0, 0);
        public static Version ExeVersion => Version;
        public static int ExeServiceRelease => 0;
        public static string Name => "Rhinoceros (stand-in)";
        public static Guid CurrentRhinoId { get; } = Guid.NewGuid();
        public static bool IsRunningHeadless => true;
        public static bool IsClosing { get; internal set; }

        public static void WriteLine(string message) => StandInHost.Output.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => WriteLine(string.Format(format, args));
        public static void Write(string message) => StandInHost.Output.Write(message);
        public static void Write(string format, params object[] args) => Write(string.Format(format, args));
        public static void SetCommandPrompt(string prompt) { }
        public static void ClearCommandHistoryWindow() { }

        /// <summary>Whether the caller is on another thread than the host's (UI) thread.</summary>
        public static bool InvokeRequired => StandInHost.InvokeRequired;
        /// <summary>Queues work for the UI thread; it runs between command lines, before Idle.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) => StandInHost.Post(() => method.DynamicInvoke(args));
        public static void InvokeOnUiThread(Action action) => StandInHost.Post(action);
        public static void InvokeAndWait(Action action)
        {
            if (!InvokeRequired) { action(); return; }
            using var done = new ManualResetEventSlim();
            StandInHost.Post(() => { try { action(); } finally { done.Set(); } });
            done.Wait();
        }
        public static Task InvokeAsync(Action action)
        {
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            StandInHost.Post(() => { try { action(); tcs.SetResult(); } catch (Exception e) { tcs.SetException(e); } });
            return tcs.Task;
        }
        public static Task<T> InvokeAsync<T>(Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            StandInHost.Post(() => { try { tcs.SetResult(func()); } catch (Exception e) { tcs.SetException(e); } });
            return tcs.Task;
        }
        /// <summary>Runs the queued UI work now, as Rhino's Wait pumps its message queue.</summary>
        public static void Wait() => StandInHost.RunPending();

        /// <summary>Runs a script: a command name ("_-" and "_" prefixes are dropped) followed by the answers to its prompts.</summary>
        public static bool RunScript(string script, bool echo) => StandInHost.RunScript(script, echo);
        public static bool RunScript(string script, string mruDisplayString, bool echo) => StandInHost.RunScript(script, echo);
        public static bool ExecuteCommand(RhinoDoc document, string commandName) => StandInHost.RunScript(commandName, false);

        public static IntPtr MainWindowHandle() => IntPtr.Zero;
        public static object MainWindow() => null;
        public static void SetFocusToMainWindow() { }
        public static void SetFocusToMainWindow(RhinoDoc doc) { }

        public static event EventHandler Idle;
        public static event EventHandler Closing;
        public static event EventHandler Initialized;
        public static event EventHandler EscapeKeyPressed;
        public static event EventHandler AppSettingsChanged;
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        internal static void RaiseClosing() => Closing?.Invoke(null, EventArgs.Empty);
        internal static void RaiseEscape() => EscapeKeyPressed?.Invoke(null, EventArgs.Empty);
        internal static void RaiseInitialized() => Initialized?.Invoke(null, EventArgs.Empty);
    }
}
