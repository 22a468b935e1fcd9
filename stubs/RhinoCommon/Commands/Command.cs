// Stand-in for Rhino's commands (RhinoCommon Rhino.Commands): the Command base class, its static events
// and attributes. The stand-in host (Rhino.Runtime.StandInHost) registers and runs them.
namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5, ExitRhino = 0x0FFFFFFF }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    [Flags]
    public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4, DoNotRepeat = 8, NotUndoable = 16 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { Styles = styles; }
        public Style Styles { get; }
    }

    public abstract class Command
    {
        private static readonly Stack<Command> Running = new Stack<Command>();

        protected Command() { }

        public abstract string EnglishName { get; }
        /// <summary>
        /// The local name is always the English name here, whereas RhinoCommon localizes it for the
        /// running language and matches the English name only where no translation applies.
        /// </summary>
        public virtual string LocalName => EnglishName;
        public virtual Guid Id => GetType().GUID;
        public PlugIns.PlugIn PlugIn { get; internal set; }
        public Style Styles => (Attribute.GetCustomAttribute(GetType(), typeof(CommandStyleAttribute)) as CommandStyleAttribute)?.Styles ?? Style.None;
        public static Guid ActiveCommandId => Running.Count > 0 ? Running.Peek().Id : Guid.Empty;

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>Whether any command is running.</summary>
        public static bool InCommand() => Running.Count > 0;
        public static Guid[] GetCommandStack() => Running.Select(c => c.Id).ToArray();

        public static event EventHandler<CommandEventArgs> BeginCommand;
        public static event EventHandler<CommandEventArgs> EndCommand;
        public static event EventHandler<UndoRedoEventArgs> UndoRedo;

        /// <summary>Runs the command as Rhino does: BeginCommand, RunCommand, EndCommand with its result.</summary>
        internal Result Execute(RhinoDoc doc, RunMode mode)
        {
            BeginCommand?.Invoke(this, new CommandEventArgs(this, doc, Result.Success));
            Running.Push(this);
            Result result;
            try { result = RunCommand(doc, mode); }
            finally { Running.Pop(); }
            EndCommand?.Invoke(this, new CommandEventArgs(this, doc, result));
            return result;
        }

        /// <summary>The built-in Undo: BeginCommand "Undo", the undo events around the document's last custom undo.</summary>
        internal static Result RunUndo(RhinoDoc doc)
        {
            var e = new CommandEventArgs("Undo", Guid.Empty, doc, Result.Success);
            BeginCommand?.Invoke(null, e);
            UndoRedo?.Invoke(null, new UndoRedoEventArgs(UndoRedoEventArgs.Kind.BeginUndo));
            bool done = doc.Undo();
            UndoRedo?.Invoke(null, new UndoRedoEventArgs(UndoRedoEventArgs.Kind.EndUndo));
            var result = done ? Result.Success : Result.Nothing;
            EndCommand?.Invoke(null, new CommandEventArgs("Undo", Guid.Empty, doc, result));
            return result;
        }
    }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(Command command, RhinoDoc doc, Result result) : this(command.EnglishName, command.Id, doc, result) { PlugInName = command.PlugIn?.Name; }
        internal CommandEventArgs(string englishName, Guid id, RhinoDoc doc, Result result)
        { CommandEnglishName = englishName; CommandId = id; Document = doc; CommandResult = result; }
        public Guid CommandId { get; }
        public string CommandEnglishName { get; }
        public string CommandLocalName => CommandEnglishName;
        public string CommandPluginName => PlugInName;
        private string PlugInName { get; }
        public Result CommandResult { get; }
        public RhinoDoc Document { get; }
        public uint DocumentRuntimeSerialNumber => Document?.RuntimeSerialNumber ?? 0;
    }

    public class UndoRedoEventArgs : EventArgs
    {
        internal enum Kind { BeginUndo, EndUndo, BeginRedo, EndRedo }
        private readonly Kind _kind;
        internal UndoRedoEventArgs(Kind kind) { _kind = kind; }
        public bool IsBeginUndo => _kind == Kind.BeginUndo;
        public bool IsEndUndo => _kind == Kind.EndUndo;
        public bool IsBeginRedo => _kind == Kind.BeginRedo;
        public bool IsEndRedo => _kind == Kind.EndRedo;
        public Guid CommandId => Command.ActiveCommandId;
    }

    public class CustomUndoEventArgs : EventArgs
    {
        internal CustomUndoEventArgs(RhinoDoc doc, string description, object tag, Guid commandId)
        { Document = doc; ActionDescription = description; Tag = tag; CommandId = commandId; }
        public RhinoDoc Document { get; }
        public string ActionDescription { get; }
        public object Tag { get; }
        public Guid CommandId { get; }
        /// <summary>
        /// This is fixed at false in this stub, whereas Rhino reports true when the custom undo
        /// record was made while a redo was running.
        /// </summary>
        public bool CreatedByRedo => false;
    }
}
