// Part of the RhinoCommon stand-in, no Rhino API: the host side that Rhino itself would be. It loads a
// plug-in (creates its PlugIn, registers every non-abstract Command of its assembly, calls OnLoad, and
// registers its custom object and user data classes, by which a file's objects are re-created), keeps
// the command line (runs commands by English name; the Get* prompts read their answers from it), runs
// the work queued for the UI thread and raises Idle between lines, and runs scripts for RhinoApp.RunScript.
// Besides the plug-in's commands it knows a few of Rhino's own: New, Open, Save, Undo, MeshBox, Polyline, Exit.
using System.Collections.Concurrent;
using System.Reflection;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;

namespace Rhino.Runtime
{
    public static class StandInHost
    {
        private static readonly List<PlugIn> _plugIns = new List<PlugIn>();
        private static readonly List<Command> _commands = new List<Command>();
        private static readonly Dictionary<Guid, Type> _classes = new Dictionary<Guid, Type>();
        private static readonly ConcurrentQueue<Action> _posted = new ConcurrentQueue<Action>();
        private static readonly LinkedList<(string Token, bool EndOfLine)> _answers = new LinkedList<(string, bool)>();
        private static bool _lastEndOfLine = true;
        private static bool _exit;
        private static Thread _uiThread = Thread.CurrentThread;

        /// <summary>Where the command line reads (standard input unless set).</summary>
        public static TextReader Input { get; set; } = Console.In;
        /// <summary>Where RhinoApp.WriteLine and the prompts write (standard output unless set).</summary>
        public static TextWriter Output { get; set; } = Console.Out;
        /// <summary>Prints each answer after its prompt, as a transcript (on when standard input is redirected).</summary>
        public static bool EchoAnswers { get; set; } = Console.IsInputRedirected;

        public static IReadOnlyList<PlugIn> PlugIns => _plugIns;
        public static IReadOnlyList<Command> Commands => _commands;
        internal static bool InvokeRequired => Thread.CurrentThread != _uiThread;
        /// <summary>A loaded plug-in's custom object or user data class by its class id, as a file names it.</summary>
        internal static Type FindClass(Guid classId) => _classes.GetValueOrDefault(classId);

        /// <summary>Makes the calling thread the UI thread and creates the document if there is none.</summary>
        public static RhinoDoc Start()
        {
            UseSystemDrawing();
            _uiThread = Thread.CurrentThread;
            _exit = false;
            var doc = RhinoDoc.ActiveDoc ?? RhinoDoc.Create(null);
            RhinoApp.RaiseInitialized();
            return doc;
        }

        private static bool _drawingReady;

        /// <summary>
        /// Rhino hands out System.Drawing bitmaps (view captures). Off Windows they come from
        /// libgdiplus once switched on, and a plug-in built for the desktop asks for the desktop's
        /// System.Drawing.Common, which the package's assembly beside the host answers.
        /// </summary>
        private static void UseSystemDrawing()
        {
            if (_drawingReady) return;
            _drawingReady = true;
            AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
            System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += (context, name) =>
                name.Name == "System.Drawing.Common" && File.Exists(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
                    ? context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
                    : null;
        }

        /// <summary>Loads a plug-in assembly as Rhino does: its PlugIn subclass is created, its commands are
        /// registered, then OnLoad runs. Returns the plug-in, or null if OnLoad refused (its message is printed).</summary>
        public static PlugIn LoadPlugIn(Assembly assembly)
        {
            // As in Rhino, a plug-in loads once; loading it again hands back the loaded one.
            var loaded = _plugIns.FirstOrDefault(p => p.GetType().Assembly == assembly);
            if (loaded != null) return loaded;
            // Types built on a desktop UI this system does not have cannot load; the others can.
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var type = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract)
                ?? throw new InvalidOperationException(assembly.GetName().Name + " holds no PlugIn class.");
            var plugIn = (PlugIn)Activator.CreateInstance(type, nonPublic: true);
            foreach (var t in types.Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters))
            {
                if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) == null) continue;
                var command = (Command)Activator.CreateInstance(t, nonPublic: true);
                plugIn.AddCommand(command);
            }
            string message = null;
            var code = plugIn.Load(ref message);
            if (code != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine($"Unable to load {plugIn.Name}: {message}");
                return null;
            }
            _plugIns.Add(plugIn);
            _commands.AddRange(plugIn.GetCommands());
            foreach (var t in types.Where(t => !t.IsAbstract && (typeof(DocObjects.RhinoObject).IsAssignableFrom(t) || typeof(DocObjects.Custom.UserData).IsAssignableFrom(t))))
                _classes[t.GUID] = t;
            return plugIn;
        }

        /// <summary>A registered command by English name (leading '_' and '-' ignored, any case).</summary>
        public static Command FindCommand(string name)
        {
            name = (name ?? "").TrimStart('_', '-');
            return _commands.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Runs a command by English name; its prompts read from the command line.</summary>
        public static Result RunCommand(string englishName, RunMode mode = RunMode.Interactive)
        {
            var doc = RhinoDoc.ActiveDoc ?? Start();
            var builtIn = BuiltIn(englishName);
            if (builtIn != null) return builtIn(doc);
            var command = FindCommand(englishName);
            if (command == null) { RhinoApp.WriteLine($"Unknown command: {englishName}"); return Result.UnknownCommand; }
            try { return command.Execute(doc, mode); }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                var inner = e is TargetInvocationException { InnerException: { } ie } ? ie : e;
                RhinoApp.WriteLine($"{command.EnglishName} failed: {inner.GetType().Name}: {inner.Message}");
                return Result.Failure;
            }
        }

        /// <summary>Runs a script: its first word names a command, the words after it answer the prompts.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var tokens = Tokenize(script);
            if (tokens.Count == 0) return false;
            var saved = new LinkedList<(string, bool)>(_answers);
            _answers.Clear();
            for (int i = 1; i < tokens.Count; i++) _answers.AddLast((tokens[i], i == tokens.Count - 1));
            bool scripted = tokens[0].TrimStart('_').StartsWith('-');
            if (echo) RhinoApp.WriteLine("Command: " + tokens[0]);
            var result = RunCommand(tokens[0], scripted ? RunMode.Scripted : RunMode.Interactive);
            _answers.Clear();
            foreach (var a in saved) _answers.AddLast(a);
            return result != Result.UnknownCommand;
        }

        /// <summary>Reads command lines until the input ends (or Exit): each names a command and may carry
        /// answers to its prompts; queued UI work runs and Idle is raised after each line, and after the
        /// last until the work stops coming.</summary>
        public static void Run()
        {
            if (RhinoDoc.ActiveDoc == null) Start();
            while (!_exit)
            {
                RunPending();
                RhinoApp.RaiseIdle();
                string name = ReadAnswer("Command");
                if (name == null) break;
                if (name.Length == 0) continue;
                RunCommand(name, name.TrimStart('_').StartsWith('-') ? RunMode.Scripted : RunMode.Interactive);
            }
            // Work still running when the input ends (a command's background import) posts on
            // until it is done: it runs until none has come for two seconds.
            Pump(TimeSpan.FromSeconds(2));
        }

        /// <summary>Runs the work queued with InvokeOnUiThread, including work queued while it runs.</summary>
        public static void RunPending()
        {
            while (_posted.TryDequeue(out var action))
            {
                try { action(); }
                catch (Exception e) { RhinoApp.WriteLine("UI work failed: " + (e.InnerException ?? e).Message); }
            }
        }

        /// <summary>Waits for background work that posts to the UI thread: runs the queue and Idle until nothing arrives for the quiet period.</summary>
        public static void Pump(TimeSpan quiet)
        {
            var until = DateTime.UtcNow + quiet;
            while (DateTime.UtcNow < until)
            {
                if (!_posted.IsEmpty) { RunPending(); RhinoApp.RaiseIdle(); until = DateTime.UtcNow + quiet; }
                else Thread.Sleep(10);
            }
        }

        /// <summary>Ends the session: Closing is raised, each plug-in's OnShutdown runs, the documents close.</summary>
        public static void Shutdown()
        {
            RhinoApp.IsClosing = true;
            RhinoApp.RaiseClosing();
            foreach (var p in _plugIns.ToList()) p.Shutdown();
            foreach (var d in RhinoDoc.OpenDocuments()) d.Dispose();
        }

        internal static void Post(Action action) => _posted.Enqueue(action);

        // The command line: answers are words; a line with no words is one empty answer (Enter).
        internal static string ReadAnswer(string prompt)
        {
            Output.Write(prompt + ": ");
            if (_answers.Count == 0)
            {
                string line = Input.ReadLine();
                if (line == null) { Output.WriteLine(); return null; }
                var tokens = Tokenize(line);
                if (tokens.Count == 0) { if (EchoAnswers) Output.WriteLine(); _lastEndOfLine = true; return ""; }
                for (int i = 0; i < tokens.Count; i++) _answers.AddLast((tokens[i], i == tokens.Count - 1));
            }
            var (token, end) = _answers.First.Value;
            _answers.RemoveFirst();
            _lastEndOfLine = end;
            if (EchoAnswers || !Console.IsInputRedirected && Input != Console.In) Output.WriteLine(token);
            return token;
        }

        /// <summary>An answer and the words typed after it on the same line.</summary>
        internal static IEnumerable<string> RestOfLine(string first)
        {
            var all = new List<string> { first };
            while (!_lastEndOfLine && _answers.Count > 0)
            {
                var (token, end) = _answers.First.Value;
                _answers.RemoveFirst();
                _lastEndOfLine = end;
                all.Add(token);
            }
            return all;
        }

        internal static bool IsCancel(string answer) => answer.Equals("Esc", StringComparison.OrdinalIgnoreCase) || answer.Equals("_Cancel", StringComparison.OrdinalIgnoreCase);

        private static List<string> Tokenize(string line)
        {
            var tokens = new List<string>();
            var sb = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line ?? "")
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted) { if (any) tokens.Add(sb.ToString()); sb.Clear(); any = false; continue; }
                sb.Append(c); any = true;
            }
            if (any) tokens.Add(sb.ToString());
            return tokens;
        }

        // Rhino's own commands that a session needs.
        private static Func<RhinoDoc, Result> BuiltIn(string name) => name.TrimStart('_', '-').ToLowerInvariant() switch
        {
            "new" => _ => { RhinoDoc.Create(null); return Result.Success; },
            "open" => _ => AskPath("File to open", p => RhinoDoc.Open3dm(p) != null),
            "save" or "saveas" => doc => AskPath("File to save", doc.SaveAs),
            "undo" => Command.RunUndo,
            "meshbox" => MeshBox,
            "polyline" => PolylineCommand,
            "exit" => _ => { _exit = true; return Result.Success; },
            _ => null,
        };

        private static Result AskPath(string prompt, Func<string, bool> action)
        {
            var gs = new GetString();
            gs.SetCommandPrompt(prompt);
            if (gs.Get() != GetResult.String) return Result.Cancel;
            return action(gs.StringResult()) ? Result.Success : Result.Failure;
        }

        /// <summary>A mesh box from two opposite base corners and a height.</summary>
        private static Result MeshBox(RhinoDoc doc)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt("First corner of base");
            if (gp.Get() != GetResult.Point) return Result.Cancel;
            var a = gp.Point();
            gp.SetCommandPrompt("Other corner of base");
            if (gp.Get() != GetResult.Point) return Result.Cancel;
            var b = gp.Point();
            var gn = new GetNumber();
            gn.SetCommandPrompt("Height");
            if (gn.Get() != GetResult.Number) return Result.Cancel;
            var box = new BoundingBox(new[] { a, b, new Point3d(a.X, a.Y, a.Z + gn.Number()) });
            var mesh = Mesh.CreateFromBox(box, 1, 1, 1);
            if (mesh == null) { RhinoApp.WriteLine("MeshBox: the box is flat."); return Result.Failure; }
            RhinoApp.WriteLine("Added mesh " + doc.Objects.AddMesh(mesh));
            return Result.Success;
        }

        /// <summary>A polyline through points until Enter; Close (or the first point again) closes it.</summary>
        private static Result PolylineCommand(RhinoDoc doc)
        {
            var pts = new List<Point3d>();
            while (true)
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt(pts.Count == 0 ? "Start of polyline" : "Next point of polyline. Press Enter when done");
                gp.AcceptNothing(pts.Count > 1);
                int close = pts.Count > 2 ? gp.AddOption("Close") : -1;
                var r = gp.Get();
                if (r == GetResult.Point) { pts.Add(gp.Point()); continue; }
                if (r == GetResult.Option && gp.OptionIndex() == close) { pts.Add(pts[0]); break; }
                if (r == GetResult.Nothing) break;
                return Result.Cancel;
            }
            RhinoApp.WriteLine("Added curve " + doc.Objects.AddPolyline(pts));
            return Result.Success;
        }
    }
}
