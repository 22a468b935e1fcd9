// Stand-in for Rhino's UI calls (RhinoCommon Rhino.UI, Rhino.UI.Gumball, Rhino.ApplicationSettings): panels
// are registered and shown or hidden as state (no window), dialogs answer as if cancelled, the status bar
// writes nothing, mouse callbacks are kept enabled or not.
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.UI
{
    public enum CursorStyle { Default = 0, Hand = 1, Cross = 2, Wait = 3, Magnify = 4, Rotate = 5 }
    public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 4 }

    public class ShowPanelEventArgs : EventArgs
    {
        internal ShowPanelEventArgs(Guid panelId, bool show) { PanelId = panelId; Show = show; }
        public Guid PanelId { get; }
        public bool Show { get; }
        public uint DocumentSerialNumber => RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
    }

    /// <summary>Dockable panels: which are registered and which are open.</summary>
    public static class Panels
    {
        private static readonly Dictionary<Guid, (Type Type, string Caption)> Registered = new Dictionary<Guid, (Type, string)>();
        private static readonly HashSet<Guid> Open = new HashSet<Guid>();

        /// <summary>
        /// Unlike Rhino, these overloads ignore the plug-in and the icon (and the third ignores the
        /// panel type), keeping only the caption.
        /// </summary>
        public static void RegisterPanel(PlugIns.PlugIn plugin, Type panelType, string caption, Icon icon) => Register(panelType, caption);
        public static void RegisterPanel(PlugIns.PlugIn plugin, Type panelType, string caption, Bitmap icon) => Register(panelType, caption);
        public static void RegisterPanel(PlugIns.PlugIn plugin, Type type, string caption, Icon icon, PanelType panelType) => Register(type, caption);
        private static void Register(Type panelType, string caption) => Registered[panelType.GUID] = (panelType, caption);
        public static bool IsPanelRegistered(Guid panelId) => Registered.ContainsKey(panelId);
        public static bool IsPanelVisible(Guid panelId) => Open.Contains(panelId);
        /// <summary>
        /// isSelectedTab is ignored here: an open panel counts as visible whether or not it is the
        /// selected tab.
        /// </summary>
        public static bool IsPanelVisible(Guid panelId, bool isSelectedTab) => Open.Contains(panelId);
        public static void OpenPanel(Guid panelId)
        {
            if (!Registered.ContainsKey(panelId) || !Open.Add(panelId)) return;
            Show?.Invoke(null, new ShowPanelEventArgs(panelId, true));
        }
        public static void OpenPanel(Guid panelId, bool makeSelectedPanel) => OpenPanel(panelId);
        public static void ClosePanel(Guid panelId)
        {
            if (!Open.Remove(panelId)) return;
            Show?.Invoke(null, new ShowPanelEventArgs(panelId, false));
        }
        public static Guid[] GetOpenPanelIds() => Open.ToArray();
        public static event EventHandler<ShowPanelEventArgs> Show;
        public static event EventHandler Closed;
    }
    public enum PanelType { PerDoc = 0, System = 1 }

    /// <summary>Rhino's modal dialogs: with no one to answer, each returns as if cancelled.</summary>
    public static class Dialogs
    {
        public delegate void OnColorChangedEvent(Color4f color);
        public static bool ShowColorDialog(object parent, ref Color4f color, bool includeTransparency) => false;
        public static bool ShowColorDialog(object parent, ref Color4f color, bool includeTransparency, OnColorChangedEvent preview) => false;
        public static bool ShowColorDialog(ref Color color) => false;
        public static bool ShowColorDialog(ref Color color, bool includeButtonColors, string dialogTitle) => false;
        public static object ShowListBox(string title, string message, System.Collections.IList items) => null;
        public static object ShowListBox(string title, string message, System.Collections.IList items, object selectedItem) => null;
        public static string ShowComboListBox(string title, string message, System.Collections.IList items) => null;
        public static bool ShowEditBox(string title, string message, string defaultText, bool multiline, out string text) { text = null; return false; }
        public static bool ShowNumberBox(string title, string message, ref double number) => false;
        /// <summary>A message box writes its text to the command line and answers OK.</summary>
        public static ShowMessageResult ShowMessage(string message, string title) { RhinoApp.WriteLine(title + ": " + message); return ShowMessageResult.OK; }
        /// <summary>
        /// Instead of the clicked button, any button set other than OK answers Cancel, so a YesNo
        /// box returns Cancel, a button it does not have.
        /// </summary>
        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon) { RhinoApp.WriteLine(title + ": " + message); return buttons == ShowMessageButton.OK ? ShowMessageResult.OK : ShowMessageResult.Cancel; }
        public static ShowMessageResult ShowMessage(object parent, string message, string title, ShowMessageButton buttons, ShowMessageIcon icon) => ShowMessage(message, title, buttons, icon);
    }
    public enum ShowMessageResult { None = 0, OK = 1, Cancel = 2, Abort = 3, Retry = 4, Ignore = 5, Yes = 6, No = 7 }
    public enum ShowMessageButton { OK = 0, OKCancel = 1, AbortRetryIgnore = 2, YesNoCancel = 3, YesNo = 4, RetryCancel = 5 }
    public enum ShowMessageIcon { None = 0, Error = 16, Question = 32, Exclamation = 48, Warning = 48, Information = 64 }

    /// <summary>The status bar and its progress meter (nothing is shown).</summary>
    public static class StatusBar
    {
        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete) => 1;
        public static int ShowProgressMeter(uint docSerialNumber, int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete) => 1;
        public static int UpdateProgressMeter(int position, bool absolute) => 1;
        public static int UpdateProgressMeter(string label, int position, bool absolute) => 1;
        public static int UpdateProgressMeter(uint docSerialNumber, int position, bool absolute) => 1;
        public static void HideProgressMeter() { }
        public static void HideProgressMeter(uint docSerialNumber) { }
        public static void ClearMessagePane() { }
        public static void SetMessagePane(string message) { }
    }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, System.Drawing.Point viewportPoint, MouseButton button, bool shift, bool ctrl)
        { View = view; ViewportPoint = viewportPoint; MouseButton = button; ShiftKeyDown = shift; CtrlKeyDown = ctrl; }
        public RhinoView View { get; }
        public System.Drawing.Point ViewportPoint { get; }
        public MouseButton MouseButton { get; }
        public bool ShiftKeyDown { get; }
        public bool CtrlKeyDown { get; }
        public bool Cancel { get; set; }
        /// <summary>
        /// Fixed to None in this stub, so no click is ever seen as over a gumball.
        /// </summary>
        public Gumball.GumballMode IsOverGumball() => Gumball.GumballMode.None;
    }

    /// <summary>A plug-in's viewport mouse hooks, switched on and off with Enabled.</summary>
    public abstract class MouseCallback
    {
        private static readonly List<MouseCallback> Active = new List<MouseCallback>();
        private bool _enabled;
        public bool Enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; if (value) Active.Add(this); else Active.Remove(this); }
        }
        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseDoubleClick(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseEnter(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseLeave(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseHover(MouseCallbackEventArgs e) { }

        /// <summary>Sends one click (down, up) at a viewport pixel to the enabled callbacks, until one cancels it.</summary>
        public static bool Click(RhinoView view, System.Drawing.Point viewportPoint, MouseButton button)
        {
            foreach (var c in Active.ToList())
            {
                var e = new MouseCallbackEventArgs(view, viewportPoint, button, false, false);
                c.OnMouseDown(e);
                if (e.Cancel) return true;
            }
            foreach (var c in Active.ToList()) c.OnMouseUp(new MouseCallbackEventArgs(view, viewportPoint, button, false, false));
            return false;
        }
    }

    /// <summary>The text of a command option in English and in the local language.</summary>
    public struct LocalizeStringPair
    {
        public LocalizeStringPair(string english, string local) { English = english; Local = local; }
        public string English { get; }
        public string Local { get; }
    }
}

namespace Rhino.UI.Gumball
{
    public enum GumballMode { None = 0, Menu = 1, TranslateFree = 2, TranslateX = 3, TranslateY = 4, TranslateZ = 5, TranslateXY = 6, TranslateYZ = 7, TranslateZX = 8, RotateX = 9, RotateY = 10, RotateZ = 11, ScaleX = 12, ScaleY = 13, ScaleZ = 14, ScaleXY = 15, ScaleYZ = 16, ScaleZX = 17 }
}

namespace Rhino.ApplicationSettings
{
    public static class AppearanceSettings
    {
        public static Color SelectedObjectColor { get; set; } = Color.Yellow;
        public static Color EditCandidateColor { get; set; } = Color.FromArgb(255, 128, 0);
        public static Color TrackingColor { get; set; } = Color.White;
        public static Color ViewportBackgroundColor { get; set; } = Color.FromArgb(160, 160, 160);
        public static bool ShowCrosshairs { get; set; }
        public static bool UsingDefaultDarkModeColors() => false;
    }
    public static class ChooseOneObjectSettings
    {
        public static bool DynamicHighlight { get; set; } = true;
        public static bool FollowMouse { get; set; } = true;
    }
}
