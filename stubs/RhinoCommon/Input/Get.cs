// Stand-in for Rhino's command-line prompts (RhinoCommon Rhino.Input, Rhino.Input.Custom): each Get* asks
// the stand-in host's command line (Rhino.Runtime.StandInHost) and reads its answers as Rhino's command
// line would: "x,y,z" for a point, an option's name (or Name=value) for an option, an object id or index
// for an object, a number or a word, an empty answer (Enter) for nothing or the default, "Esc" to cancel.
using System.Drawing;
using System.Globalization;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Color = 5, Undo = 6, Miss = 7, Point = 8,
        Point2d = 9, Line2d = 10, Rectangle2d = 11, Object = 12, String = 13, CustomMessage = 14, Timeout = 15,
        Circle = 16, Plane = 17, Cylinder = 18, Sphere = 19, Angle = 20, Distance = 21, Direction = 22, Frame = 23,
        User1 = 0x7FFFFFF0, User2 = 0x7FFFFFF1, User3 = 0x7FFFFFF2, User4 = 0x7FFFFFF3, User5 = 0x7FFFFFF4, ExitRhino = 0x0FFFFFFF,
    }

    public static class RhinoGet
    {
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            using var gs = new Custom.GetString();
            gs.SetCommandPrompt(prompt);
            if (!string.IsNullOrEmpty(outputString)) gs.SetDefaultString(outputString);
            gs.AcceptNothing(acceptNothing);
            var r = gs.Get();
            if (r == GetResult.String) { outputString = gs.StringResult(); return Result.Success; }
            return r == GetResult.Nothing ? Result.Nothing : Result.Cancel;
        }
        public static Result GetPoint(string prompt, bool acceptNothing, out Point3d point)
        {
            using var gp = new Custom.GetPoint();
            gp.SetCommandPrompt(prompt);
            gp.AcceptNothing(acceptNothing);
            var r = gp.Get();
            point = r == GetResult.Point ? gp.Point() : Point3d.Unset;
            return r == GetResult.Point ? Result.Success : r == GetResult.Nothing ? Result.Nothing : Result.Cancel;
        }
        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber)
        {
            using var gn = new Custom.GetNumber();
            gn.SetCommandPrompt(prompt);
            gn.SetDefaultNumber(outputNumber);
            gn.AcceptNothing(acceptNothing);
            var r = gn.Get();
            if (r == GetResult.Number) { outputNumber = gn.Number(); return Result.Success; }
            return r == GetResult.Nothing ? Result.Nothing : Result.Cancel;
        }
        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            using var go = new Custom.GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = filter;
            go.AcceptNothing(acceptNothing);
            var r = go.Get();
            rhObject = r == GetResult.Object ? go.Object(0) : null;
            return r == GetResult.Object ? Result.Success : r == GetResult.Nothing ? Result.Nothing : Result.Cancel;
        }
    }
}

namespace Rhino.Input.Custom
{
    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; OffValue = offValue; OnValue = onValue; }
        public bool CurrentValue { get; set; }
        internal string OffValue, OnValue;
        internal string Text => CurrentValue ? OnValue : OffValue;
    }
    public class OptionDouble
    {
        public OptionDouble(double initialValue) { CurrentValue = initialValue; }
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit) : this(initialValue) { Lower = lowerLimit; Upper = upperLimit; }
        public OptionDouble(double initialValue, bool setLowerLimit, double limit) : this(initialValue) { if (setLowerLimit) Lower = limit; else Upper = limit; }
        public double CurrentValue { get; set; }
        internal double? Lower, Upper;
        internal double Clamp(double v) => Math.Min(Upper ?? double.MaxValue, Math.Max(Lower ?? double.MinValue, v));
    }
    public class OptionInteger
    {
        public OptionInteger(int initialValue) { CurrentValue = initialValue; }
        public OptionInteger(int initialValue, int lowerLimit, int upperLimit) : this(initialValue) { Lower = lowerLimit; Upper = upperLimit; }
        public OptionInteger(int initialValue, bool setLowerLimit, int limit) : this(initialValue) { if (setLowerLimit) Lower = limit; else Upper = limit; }
        public int CurrentValue { get; set; }
        internal int? Lower, Upper;
        internal int Clamp(int v) => Math.Min(Upper ?? int.MaxValue, Math.Max(Lower ?? int.MinValue, v));
    }

    /// <summary>The option the user picked.</summary>
    public class CommandLineOption
    {
        internal OptionToggle Toggle; internal OptionDouble Double; internal OptionInteger Integer; internal string[] List;
        public int Index { get; internal set; }
        public string EnglishName { get; internal set; }
        /// <summary>
        /// Always the English name in this stub, whereas Rhino gives the option's localized name.
        /// </summary>
        public string LocalName => EnglishName;
        public int CurrentListOptionIndex { get; internal set; } = -1;
        public string StringOptionValue { get; internal set; }
        public double NumericOptionValue { get; internal set; } = RhinoMath.UnsetValue;
        internal string Display => Toggle != null ? $"{EnglishName}={Toggle.Text}"
            : Double != null ? FormattableString.Invariant($"{EnglishName}={Double.CurrentValue}")
            : Integer != null ? FormattableString.Invariant($"{EnglishName}={Integer.CurrentValue}")
            : List != null && CurrentListOptionIndex >= 0 && CurrentListOptionIndex < List.Length ? $"{EnglishName}={List[CurrentListOptionIndex]}"
            : EnglishName;
    }

    public enum GeometryAttributeFilter : uint
    {
        None = 0, WireCurve = 1, EdgeCurve = 2, ClosedCurve = 4, OpenCurve = 8, SeamEdge = 16, ManifoldEdge = 32, NonmanifoldEdge = 64,
        MatedEdge = 0x70, SurfaceBoundaryEdge = 128, TrimmingBoundaryEdge = 256, BoundaryEdge = 384, ClosedSurface = 512, OpenSurface = 1024,
        ClosedPolysrf = 2048, OpenPolysrf = 4096, ClosedMesh = 8192, OpenMesh = 16384,
    }
    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    /// <summary>The common part of the command-line prompts: prompt, options, defaults and the answer loop.</summary>
    public abstract class GetBaseClass : IDisposable
    {
        private readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        private string _prompt = "";
        private bool _acceptNothing, _acceptNumber, _acceptString;
        private CommandLineOption _option;
        private GetResult _result = GetResult.NoResult;
        private double _number = RhinoMath.UnsetValue;
        private string _string;
        internal double? DefaultNumber;
        internal string DefaultString;

        public void SetCommandPrompt(string prompt) => _prompt = prompt ?? "";
        /// <summary>
        /// Ignored in this stub, so no such default is shown, unlike Rhino, which shows this text
        /// as the prompt's default.
        /// </summary>
        public void SetCommandPromptDefault(string defaultValue) { }
        public void AcceptNothing(bool enable) => _acceptNothing = enable;
        /// <summary>
        /// The acceptZero argument is ignored here, so zero is taken like any number; Rhino refuses
        /// zero when it is false.
        /// </summary>
        public void AcceptNumber(bool enable, bool acceptZero) => _acceptNumber = enable;
        public void AcceptString(bool enable) => _acceptString = enable;
        /// <summary>
        /// Empty in this stub, so a get never returns GetResult.Undo, unlike Rhino.
        /// </summary>
        public void AcceptUndo(bool enable) { }
        public void AcceptEnterWhenDone(bool enable) => _acceptNothing = enable;
        public void ClearCommandOptions() => _options.Clear();
        public void ClearDefault() { DefaultNumber = null; DefaultString = null; }
        /// <summary>
        /// Empty in this stub; there are no transparent commands to allow.
        /// </summary>
        public void EnableTransparentCommands(bool enable) { }

        private int Add(CommandLineOption o) { o.Index = _options.Count + 1; _options.Add(o); return o.Index; }
        public int AddOption(string englishOption) => Add(new CommandLineOption { EnglishName = englishOption });
        public int AddOption(string englishOption, string englishOptionValue) => Add(new CommandLineOption { EnglishName = englishOption, StringOptionValue = englishOptionValue });
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) => Add(new CommandLineOption { EnglishName = englishName, Toggle = toggleValue });
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) => Add(new CommandLineOption { EnglishName = englishName, Double = numberValue });
        /// <summary>
        /// The prompt argument is dropped here; the option's own name is used when its value is
        /// asked for.
        /// </summary>
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue, string prompt) => AddOptionDouble(englishName, ref numberValue);
        public int AddOptionInteger(string englishName, ref OptionInteger intValue) => Add(new CommandLineOption { EnglishName = englishName, Integer = intValue });
        public int AddOptionInteger(string englishName, ref OptionInteger intValue, string prompt) => AddOptionInteger(englishName, ref intValue);
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
            => Add(new CommandLineOption { EnglishName = englishOptionName, List = listValues.ToArray(), CurrentListOptionIndex = listCurrentIndex });
        public int AddOptionEnumList<T>(string englishOptionName, T defaultValue) where T : struct, Enum
            => AddOptionList(englishOptionName, Enum.GetNames<T>(), Array.IndexOf(Enum.GetValues<T>(), defaultValue));
        public int AddOptionEnumSelectionList<T>(string englishOptionName, IEnumerable<T> enumSelection, int listCurrentIndex) where T : struct, Enum
            => AddOptionList(englishOptionName, enumSelection.Select(e => e.ToString()), listCurrentIndex);
        /// <summary>The list entry the user chose for the last picked option.</summary>
        public T GetSelectedEnumValueFromSelectionList<T>(IEnumerable<T> enumSelection) where T : struct, Enum
            => enumSelection.ElementAt(Math.Max(0, _option?.CurrentListOptionIndex ?? 0));
        public T GetSelectedEnumValue<T>() where T : struct, Enum => Enum.Parse<T>(_option.List[_option.CurrentListOptionIndex]);

        public CommandLineOption Option() => _option;
        public int OptionIndex() => _option?.Index ?? -1;
        public GetResult Result() => _result;
        public double Number() => _number;
        public string StringResult() => _string;
        public Result CommandResult() => _result switch
        {
            GetResult.Cancel => Commands.Result.Cancel,
            GetResult.Nothing => Commands.Result.Nothing,
            GetResult.NoResult => Commands.Result.Failure,
            _ => Commands.Result.Success,
        };
        /// <summary>
        /// The active view of the active document, not the view the user clicked in as in Rhino.
        /// </summary>
        public RhinoView View() => RhinoDoc.ActiveDoc?.Views.ActiveView;
        /// <summary>
        /// Empty here; Rhino frees the native get object.
        /// </summary>
        public void Dispose() { }

        /// <summary>Asks until an answer is understood. <paramref name="parse"/> turns one answer into a result, or null if it doesn't understand it.</summary>
        internal GetResult Ask(string kind, Func<string, GetResult?> parse)
        {
            _option = null;
            while (true)
            {
                var opts = _options.Count == 0 ? "" : " ( " + string.Join("  ", _options.Select(o => o.Display)) + " )";
                string def = DefaultNumber is double d ? FormattableString.Invariant($" <{d}>") : DefaultString != null ? $" <{DefaultString}>" : "";
                string answer = StandInHost.ReadAnswer(_prompt + def + opts);
                if (answer == null || StandInHost.IsCancel(answer)) return _result = GetResult.Cancel;
                if (answer.Length == 0)
                {
                    if (DefaultNumber is double dn && _acceptNumberDefault) { _number = dn; return _result = GetResult.Number; }
                    if (DefaultString != null && this is GetString) { _string = DefaultString; return _result = GetResult.String; }
                    if (_acceptNothing) return _result = GetResult.Nothing;
                    return _result = GetResult.Cancel;
                }
                var opt = MatchOption(answer, out string value);
                if (opt != null)
                {
                    if (!SetOption(opt, value)) continue;
                    _option = opt;
                    return _result = GetResult.Option;
                }
                var r = parse(answer);
                if (r.HasValue) return _result = r.Value;
                if (_acceptNumber && TryNumber(answer, out double n)) { _number = n; return _result = GetResult.Number; }
                if (_acceptString) { _string = answer; return _result = GetResult.String; }
                RhinoApp.WriteLine($"Unknown {kind}: {answer}");
            }
        }
        internal bool _acceptNumberDefault;
        internal void SetString(string s) => _string = s;
        internal void SetNumber(double n) => _number = n;

        internal static bool TryNumber(string s, out double value) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private CommandLineOption MatchOption(string answer, out string value)
        {
            value = null;
            string name = answer.TrimStart('_', '-');
            int eq = name.IndexOf('=');
            if (eq > 0) { value = name[(eq + 1)..]; name = name[..eq]; }
            return _options.FirstOrDefault(o => string.Equals(o.EnglishName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Applies an option; a value not given with Name=value is asked for, as Rhino asks.</summary>
        private bool SetOption(CommandLineOption o, string value)
        {
            if (o.Toggle != null)
            {
                if (value == null) o.Toggle.CurrentValue = !o.Toggle.CurrentValue;
                else if (string.Equals(value, o.Toggle.OnValue, StringComparison.OrdinalIgnoreCase) || bool.TryParse(value, out bool b) && b || value.Equals("on", StringComparison.OrdinalIgnoreCase)) o.Toggle.CurrentValue = true;
                else o.Toggle.CurrentValue = false;
                return true;
            }
            if (o.Double == null && o.Integer == null && o.List == null) return true;
            while (true)
            {
                if (value == null)
                {
                    string current = o.Display.Contains('=') ? o.Display[(o.Display.IndexOf('=') + 1)..] : "";
                    string choices = o.List != null ? " ( " + string.Join("  ", o.List) + " )" : "";
                    value = StandInHost.ReadAnswer($"{o.EnglishName} <{current}>{choices}");
                    if (value == null || StandInHost.IsCancel(value)) return false;
                    if (value.Length == 0) return true;
                }
                if (o.Double != null && TryNumber(value, out double dv)) { o.Double.CurrentValue = o.Double.Clamp(dv); o.NumericOptionValue = o.Double.CurrentValue; return true; }
                if (o.Integer != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int iv)) { o.Integer.CurrentValue = o.Integer.Clamp(iv); o.NumericOptionValue = o.Integer.CurrentValue; return true; }
                if (o.List != null)
                {
                    int i = Array.FindIndex(o.List, s => string.Equals(s, value, StringComparison.OrdinalIgnoreCase));
                    if (i < 0 && int.TryParse(value, out int k) && k >= 0 && k < o.List.Length) i = k;
                    if (i >= 0) { o.CurrentListOptionIndex = i; return true; }
                }
                RhinoApp.WriteLine($"Invalid value for {o.EnglishName}: {value}");
                value = null;
            }
        }
    }

    public class GetPointMouseEventArgs : EventArgs
    {
        internal GetPointMouseEventArgs(RhinoViewport viewport, Point3d point, System.Drawing.Point windowPoint) { Viewport = viewport; Point = point; WindowPoint = windowPoint; }
        public RhinoViewport Viewport { get; }
        public Point3d Point { get; }
        public System.Drawing.Point WindowPoint { get; }
        /// <summary>
        /// Always false in this stub, unlike Rhino, which reports the real key and button state.
        /// </summary>
        public bool ShiftKeyDown => false;
        public bool ControlKeyDown => false;
        public bool LeftButtonDown => false;
    }
    public class GetPointDrawEventArgs : DrawEventArgs
    {
        internal GetPointDrawEventArgs(RhinoViewport viewport, DisplayPipeline display, Point3d currentPoint) : base(viewport, display) { CurrentPoint = currentPoint; }
        public Point3d CurrentPoint { get; }
    }

    /// <summary>Asks for a point: "x,y,z" or "x,y" (z = 0).</summary>
    public class GetPoint : GetBaseClass
    {
        private Point3d _point = Point3d.Unset;
        public event EventHandler<GetPointMouseEventArgs> MouseMove;
        public event EventHandler<GetPointMouseEventArgs> MouseDown;
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
        /// <summary>
        /// Like the other Permit* and Enable* setters below, empty in this stub, so no base point,
        /// snaps or constraints affect a typed point.
        /// </summary>
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }
        public void SetCursor(UI.CursorStyle cursor) { }
        public void PermitObjectSnap(bool permit) { }
        public void PermitOrthoSnap(bool permit) { }
        public void PermitElevatorMode(int permitElevatorMode) { }
        public void PermitFromOption(bool permit) { }
        public void PermitTabMode(bool permit) { }
        public void PermitConstraintOptions(bool permit) { }
        public void EnableDrawLineFromPoint(bool enable) { }
        public void EnableCurveSnapArrow(bool drawDirectionArrowAtSnapPoint, bool reverseArrow) { }
        public void EnableSnapToCurves(bool enable) { }
        public void EnableObjectSnapCursors(bool enable) { }
        /// <summary>
        /// Always true here without constraining anything; Rhino returns whether the constraint
        /// could be set.
        /// </summary>
        public bool Constrain(Plane plane, bool allowElevator) => true;
        public Point3d Point() => _point;
        public GetResult Get() => Get(false);
        public GetResult Get(bool onMouseUp) => Get(onMouseUp, false);
        /// <summary>
        /// The onMouseUp and get2DPoint arguments are ignored in this stub.
        /// </summary>
        public GetResult Get(bool onMouseUp, bool get2DPoint) => Ask("point", answer =>
        {
            if (!TryPoint(answer, out var p)) return null;
            _point = p;
            // The picked point passes through the mouse and preview handlers as a click would.
            var vp = View()?.ActiveViewport;
            if (vp != null)
            {
                var c = vp.WorldToClient(p);
                var e = new GetPointMouseEventArgs(vp, p, new System.Drawing.Point((int)c.X, (int)c.Y));
                MouseMove?.Invoke(this, e);
                DynamicDraw?.Invoke(this, new GetPointDrawEventArgs(vp, new DisplayPipeline(vp), p));
                MouseDown?.Invoke(this, e);
            }
            return GetResult.Point;
        });

        internal static bool TryPoint(string s, out Point3d p)
        {
            p = Point3d.Unset;
            var parts = s.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++) if (!TryNumber(parts[i].Trim(), out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }
    }

    /// <summary>Asks for objects: an object id, or an index into the document's objects (several at once for GetMultiple).</summary>
    public class GetObject : GetBaseClass
    {
        private readonly List<ObjRef> _picked = new List<ObjRef>();
        private bool _preSelect = true;
        private GetObjectGeometryFilter _custom;
        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public GeometryAttributeFilter GeometryAttributeFilter { get; set; }
        /// <summary>
        /// Stored but never read here; only GeometryFilter, three GeometryAttributeFilter flags and
        /// the custom filter decide what is accepted.
        /// </summary>
        public bool SubObjectSelect { get; set; } = true;
        public bool GroupSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; } = true;
        public bool OneByOnePostSelect { get; set; }
        public bool ChooseOneQuestion { get; set; }
        public bool BottomObjectPreference { get; set; }
        public bool ReferenceObjectSelect { get; set; } = true;
        public bool InactiveDetailPickEnabled { get; set; }
        /// <summary>
        /// The noUnselectInitially argument is ignored in this stub.
        /// </summary>
        public void EnablePreSelect(bool recognizePreselect, bool noUnselectInitially) => _preSelect = recognizePreselect;
        /// <summary>
        /// Empty here; typed answers are always taken after preselection fails.
        /// </summary>
        public void EnablePostSelect(bool enable) { }
        public void EnableHighlight(bool enable) { }
        public void EnableClearObjectsOnEntry(bool enable) { }
        public void EnableUnselectObjectsOnExit(bool enable) { }
        public void DisablePreSelect() => _preSelect = false;
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => _custom = filter;
        public int ObjectCount => _picked.Count;
        public ObjRef Object(int index) => _picked[index];
        public ObjRef[] Objects() => _picked.ToArray();
        public bool ObjectsWerePreselected { get; private set; }

        public virtual bool CustomGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex)
            => _custom == null || _custom(rhObject, geometry, componentIndex);

        private bool Accepts(RhinoObject o)
        {
            if (o == null || o.IsDeleted || (o.ObjectType & GeometryFilter) == 0) return false;
            // Only ClosedCurve, OpenCurve and ClosedMesh are checked in this stub; Rhino applies
            // the other attribute flags too.
            if (GeometryAttributeFilter.HasFlag(GeometryAttributeFilter.ClosedCurve) && !(o.Geometry is Curve c && c.IsClosed)) return false;
            if (GeometryAttributeFilter.HasFlag(GeometryAttributeFilter.OpenCurve) && !(o.Geometry is Curve c2 && !c2.IsClosed)) return false;
            if (GeometryAttributeFilter.HasFlag(GeometryAttributeFilter.ClosedMesh) && !(o.Geometry is Mesh m && m.IsClosed)) return false;
            // The custom filter is only asked about whole objects, with ComponentIndex.Unset,
            // since subobjects can't be picked here.
            return CustomGeometryFilter(o, o.Geometry, ComponentIndex.Unset);
        }

        public GetResult Get() => GetObjects(1, 1);
        public GetResult GetMultiple(int minimumNumber, int maximumNumber) => GetObjects(minimumNumber, maximumNumber);

        private GetResult GetObjects(int min, int max)
        {
            _picked.Clear();
            ObjectsWerePreselected = false;
            var doc = RhinoDoc.ActiveDoc;
            if (_preSelect && doc != null)
            {
                // Preselection takes only objects selected persistently, before the get.
                var pre = doc.Objects.GetSelectedObjects(false, false).Where(o => o.IsSelected(false) == 2 && Accepts(o)).ToList();
                if (pre.Count >= Math.Max(1, min) && (max <= 0 || pre.Count <= max))
                {
                    _picked.AddRange(pre.Select(o => new ObjRef(o)));
                    ObjectsWerePreselected = true;
                    return GetResult.Object;
                }
            }
            var r = Ask("object", answer =>
            {
                var found = new List<RhinoObject>();
                foreach (var token in StandInHost.RestOfLine(answer))
                {
                    var o = Find(doc, token);
                    if (o == null) { RhinoApp.WriteLine($"No object {token}."); return GetResult.NoResult; }
                    if (!Accepts(o)) { RhinoApp.WriteLine($"Object {token} ({o.ShortDescription(false)}) can't be selected here."); return GetResult.NoResult; }
                    found.Add(o);
                    if (max > 0 && found.Count == max) break;
                }
                if (found.Count < Math.Max(1, min)) { RhinoApp.WriteLine($"Select at least {Math.Max(1, min)} objects."); return GetResult.NoResult; }
                _picked.AddRange(found.Select(o => new ObjRef(o)));
                // An object picked inside a get is selected non-persistently.
                foreach (var o in found) if (doc.Objects.Select(o.Id, true)) o.SelectedState = 1;
                return GetResult.Object;
            });
            // A refused answer asks again.
            while (r == GetResult.NoResult) r = GetObjects(min, max);
            return r;
        }

        /// <summary>An object by id, or by its index in the document's object list.</summary>
        private static RhinoObject Find(RhinoDoc doc, string token)
        {
            if (doc == null) return null;
            if (Guid.TryParse(token, out var id)) return doc.Objects.FindId(id);
            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
                return doc.Objects.ElementAtOrDefault(index);
            return null;
        }
    }

    /// <summary>Asks for an option only.</summary>
    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Ask("option", _ => null);
    }

    public class GetNumber : GetBaseClass
    {
        private double? _lower, _upper;
        public GetNumber() { _acceptNumberDefault = true; }
        public void SetDefaultNumber(double defaultNumber) => DefaultNumber = defaultNumber;
        /// <summary>
        /// The strictlyGreaterThan argument is ignored, so the limit is always inclusive here;
        /// Rhino refuses a number equal to the limit when it is true.
        /// </summary>
        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) => _lower = lowerLimit;
        /// <summary>
        /// The strictlyLessThan argument is ignored likewise, so the upper limit is always
        /// inclusive.
        /// </summary>
        public void SetUpperLimit(double upperLimit, bool strictlyLessThan) => _upper = upperLimit;
        public GetResult Get() => Ask("number", answer =>
        {
            if (!TryNumber(answer, out double n)) return null;
            if (n < (_lower ?? double.MinValue) || n > (_upper ?? double.MaxValue)) { RhinoApp.WriteLine("Number out of range."); return GetResult.NoResult; }
            SetNumber(n);
            return GetResult.Number;
        }) is var r && r == GetResult.NoResult ? Get() : r;
    }

    public class GetInteger : GetBaseClass
    {
        private int? _lower, _upper;
        public GetInteger() { _acceptNumberDefault = true; }
        public void SetDefaultInteger(int defaultValue) => DefaultNumber = defaultValue;
        public void SetDefaultNumber(int defaultValue) => DefaultNumber = defaultValue;
        /// <summary>
        /// As with GetNumber, the strict flags of both limits are ignored and the limits are
        /// inclusive.
        /// </summary>
        public void SetLowerLimit(int lowerLimit, bool strictlyGreaterThan) => _lower = lowerLimit;
        public void SetUpperLimit(int upperLimit, bool strictlyLessThan) => _upper = upperLimit;
        public new int Number() => (int)base.Number();
        public GetResult Get() => Ask("integer", answer =>
        {
            if (!int.TryParse(answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return null;
            if (n < (_lower ?? int.MinValue) || n > (_upper ?? int.MaxValue)) { RhinoApp.WriteLine("Number out of range."); return GetResult.NoResult; }
            SetNumber(n);
            return GetResult.Number;
        }) is var r && r == GetResult.NoResult ? Get() : r;
    }

    /// <summary>Asks for a word (a quoted answer may hold spaces).</summary>
    public class GetString : GetBaseClass
    {
        public void SetDefaultString(string defaultValue) => DefaultString = defaultValue;
        public GetResult Get() => Ask("string", answer => { SetString(answer); return GetResult.String; });
        public GetResult GetLiteralString() => Ask("string", answer => { SetString(string.Join(" ", StandInHost.RestOfLine(answer))); return GetResult.String; });
    }

    /// <summary>A picking frustum; here a pick line through a client point of a viewport.</summary>
    public class PickContext : IDisposable
    {
        public RhinoView View { get; set; }
        public Line PickLine { get; set; }
        public PickMode PickMode { get; set; } = PickMode.Shaded;
        public PickStyle PickStyle { get; set; } = PickStyle.PointPick;
        public bool PickGroupsEnabled { get; set; }
        public bool SubObjectSelectionEnabled { get; set; }
        /// <summary>
        /// Empty here, like UpdateClippingPlanes; only PickLine decides a pick, not a frustum built
        /// from the view.
        /// </summary>
        public void SetPickTransform(Transform transform) { }
        public void UpdateClippingPlanes() { }
        /// <summary>Whether the point lies within tolerance of the pick line; depth is the distance along it.</summary>
        public bool PickFrustumTest(Point3d point, out double depth, out double distance)
        {
            double t = PickLine.ClosestParameter(point);
            depth = t * PickLine.Length;
            distance = point.DistanceTo(PickLine.PointAt(t));
            return PickLine.IsValid && distance <= Math.Max(PickLine.Length * 1e-3, 1e-6) * 10;
        }
        /// <summary>
        /// This stub samples 101 evenly spaced points along the pick line against a slightly
        /// inflated box, and boxCompletelyInFrustum is always false.
        /// </summary>
        public bool PickFrustumTest(BoundingBox box, out bool boxCompletelyInFrustum)
        {
            boxCompletelyInFrustum = false;
            var b = box; b.Inflate(Math.Max(box.Diagonal.Length * 0.01, 1e-6));
            for (int i = 0; i <= 100; i++) if (b.Contains(PickLine.PointAt(i / 100.0))) return true;
            return false;
        }
        /// <summary>The mesh hit closest along the pick line, if any.</summary>
        public bool PickFrustumTest(Mesh mesh, MeshPickStyle pickStyle, out Point3d hitPoint, out double depth, out double distance, out MeshHitFlag hitFlag, out int faceIndex)
        {
            hitPoint = Point3d.Unset; depth = distance = double.MaxValue; faceIndex = -1; hitFlag = MeshHitFlag.Face;
            if (mesh == null || !PickLine.IsValid) return false;
            var dir = PickLine.Direction;
            for (int fi = 0; fi < mesh.F.Count; fi++)
            {
                var f = mesh.F[fi];
                // Quads are split into triangles A-B-C and A-C-D, and only hits between the line's
                // ends count.
                foreach (var (a, b, c) in f.IsTriangle ? new[] { (f.A, f.B, f.C) } : new[] { (f.A, f.B, f.C), (f.A, f.C, f.D) })
                {
                    if (!RayTriangle(PickLine.From, dir, mesh.V[a], mesh.V[b], mesh.V[c], out double t) || t < 0 || t > 1) continue;
                    double d = t * PickLine.Length;
                    if (d < depth) { depth = d; distance = 0; hitPoint = PickLine.PointAt(t); faceIndex = fi; }
                }
            }
            return faceIndex >= 0;
        }
        internal static bool RayTriangle(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c, out double t)
        {
            t = 0;
            Vector3d e1 = b - a, e2 = c - a, p = Vector3d.CrossProduct(d, e2);
            double det = e1 * p;
            if (Math.Abs(det) < 1e-15) return false;
            Vector3d s = o - a;
            double u = (s * p) / det;
            if (u < 0 || u > 1) return false;
            Vector3d q = Vector3d.CrossProduct(s, e1);
            double v = (d * q) / det;
            if (v < 0 || u + v > 1) return false;
            t = (e2 * q) / det;
            return true;
        }
        public void Dispose() { }
        public enum MeshPickStyle { WireframePicking = 0, ShadedModePicking = 1, VertexOnlyPicking = 2 }
        public enum MeshHitFlag { Invalid = -1, Vertex = 0, Edge = 1, Face = 2 }
    }
    public enum PickMode { Wireframe = 0, Shaded = 1 }
    public enum PickStyle { None = 0, PointPick = 1, WindowPick = 2, CrossingPick = 3 }
}

namespace Rhino.Geometry
{
    public struct ComponentIndex
    {
        public ComponentIndex(int type, int index) { ComponentIndexType = type; Index = index; }
        public int ComponentIndexType { get; }
        public int Index { get; }
        public static ComponentIndex Unset => new ComponentIndex(0, -1);
    }
}
