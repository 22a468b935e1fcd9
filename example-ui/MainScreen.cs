using syrarix.Data.Interfaces;
using syrarix.UI;
using syrarix.UI.Core;

namespace syrarix.ExampleUI;

/// <summary>
/// The main screen with the services the plug-in hands it (MainUiPanelFactory): the given settings
/// and sign-in, stand-ins for the rest; set a property to hand in another.
/// </summary>
public sealed class MainScreen(IGlobalSettings settings)
{
    public IAuthService Auth { get; init; } = StandIn.Create<IAuthService>();
    public IStartHandler StartHandler { get; init; } = StandIn.Create<IStartHandler>();
    public IWindManager Wind { get; init; } = StandIn.Create<IWindManager>();
    public UiThread Ui { get; } = new();

    public Panel Build() => MainUI.Build(
        settings, Auth, StandIn.Create<IAIService>(), StandIn.Create<IClipboardService>(),
        StandIn.Create<IGeocodingService>(), StartHandler, StandIn.Create<ISunlightManager>(),
        StandIn.Create<IDaylightManager>(), Wind, StandIn.Create<IMicroclimateManager>(),
        StandIn.Create<IEarthworksManager>(), StandIn.Create<IViewsManager>(), StandIn.Create<IStormwaterManager>(),
        StandIn.Create<IStackLogService>(), StandIn.Create<IStackUndoService>(), NullUsageLogger.Instance,
        () => { }, () => { }, StandIn.Create<IAppUpdateService>(), Ui.Invoke);

    /// <summary>The tab menu's buttons, in menu order.</summary>
    public static List<Button> MenuButtons() =>
        ((MainTabPanel)MainUI.WindowingShell!.Children[0]).Header.Children.OfType<Button>().ToList();
}

/// <summary>
/// The host's UI thread: work handed to InvokeOnUiThread, and continuations posted to it as the
/// thread's synchronization context, run between frames.
/// </summary>
public sealed class UiThread : SynchronizationContext
{
    private readonly Queue<Action> _work = new();

    public void Invoke(Action action)
    {
        lock (_work) _work.Enqueue(action);
    }

    public override void Post(SendOrPostCallback d, object? state) => Invoke(() => d(state));

    public void Run()
    {
        while (true)
        {
            Action? next;
            lock (_work)
                if (!_work.TryDequeue(out next)) return;
            next();
        }
    }
}
