/*
 * Builds the application's main screen: a layered root holding a windowing shell around a tabbed
 * panel, with an overlay curtain above it for sign-in, EULA, seat-claim and seat-blocked dialogs.
 * Each module in MainModules.VisibleInMenu becomes a tab item with themed radial gradients, a
 * lazily built content factory and, for analysis modules, a toggle, license binding and resource
 * lifecycle. Header buttons and toggle changes both route into one local SwitchTab routine. That
 * routine coordinates an AnalysisModuleHandoff, license and organization checks, and gradient
 * transitions. Auth-service events drive the overlay state held in static fields. Those fields are
 * set by Initialize, so the overlay helpers need it to have run first.
 */
using syrarix.Core;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;
using Helpers = syrarix.UI.Core.Common.Helpers;
using SkiaSharp;

namespace syrarix.UI
{
    public static class MainUI
    {
        /// <summary>
        /// Full-size panel laid over the tab panel and hidden until an overlay is rendered. It is
        /// created by InitializeOverlayStructure, and the overlay methods dereference it with the
        /// null-forgiving operator, so Initialize must have run before any of them.
        /// </summary>
        private static Panel? _overlayCurtain;
        /// <summary>
        /// Holds the one overlay dialog. Its children are cleared before each render and again once
        /// the curtain is hidden.
        /// </summary>
        private static Panel? _overlayContentContainer;
        /// <summary>
        /// Exposed through WindowingShell. When a root is disposed, the field is cleared only if it
        /// still refers to that root's shell, so disposing an older root leaves a newer
        /// Initialize's shell in place.
        /// </summary>
        private static MainWindowingShell? _windowingShell;
        /// <summary>
        /// Switches the dialog's swappable section between empty and shown. A fresh binding is made
        /// per render; setting it false animates the dialog out before the curtain is hidden 200 ms
        /// later.
        /// </summary>
        private static BooleanBinding? _dialogAnimationState;
        private static IAuthService? _authService;
        /// <summary>
        /// Compared again after the 200 ms close delay: if another state was chosen meanwhile, the
        /// close stops and leaves the new overlay visible.
        /// </summary>
        private static OverlayState _currentState = OverlayState.None;
        /// <summary>
        /// Assigned in Initialize. The login overlay receives it so it can move to another overlay
        /// state itself.
        /// </summary>
        private static Action<OverlayState>? _switchState;

        public enum OverlayState
        {
            None,
            Login,
            Eula,
            ClaimRequest,
            SeatBlocked
        }

        /// <summary>
        /// Set by the SeatClaimRequested handler and read when the ClaimRequest overlay renders.
        /// CloseOverlay and CloseClaimRequestOverlay clear it. If it is null, a ClaimRequest render
        /// returns without showing anything.
        /// </summary>
        private static syrarix.Data.Interfaces.SeatClaimRequest? _pendingSeatClaim;
        /// <summary>
        /// Read at click time through a lambda in the seat-blocked overlay, so it reflects the
        /// value most recently set by Initialize.
        /// </summary>
        private static Action? _onLogout;
        private static Panel? _layeredRootPanel;
        /// <summary>
        /// Assigned per Initialize. Until then EnsureEnabledAnalysisTabsBuilt does nothing, and
        /// after the root is disposed the delegate returns early.
        /// </summary>
        private static Action? _materializeEnabledAnalysisTabs;

        public static MainWindowingShell? WindowingShell => _windowingShell;
        /// <summary>
        /// Blend mode for each page's second gradient layer: Screen on a dark theme and Overlay on
        /// a light one. Like the helpers below, it reads the theme when a tab item is created, so
        /// the resulting values stay fixed for that item.
        /// </summary>
        private static SKBlendMode SecondaryGradientBlend =>
            StyleManager.CurrentTheme.IsDarkMode ? SKBlendMode.Screen : SKBlendMode.Overlay;

        /// <summary>
        /// Two colour stops of the same RGB, where only the first is opaque, so a radial gradient
        /// fades to transparent at its rim. For example, GradientPair(255, 69, 0, 255, 120) yields
        /// (255,69,0,120) then (255,69,0,0) in dark mode, and starts at alpha 255 in light mode.
        /// </summary>
        private static List<SKColor> GradientPair(byte r, byte g, byte b, byte lightAlpha, byte darkAlpha) =>
            [
                new(r, g, b, StyleManager.CurrentTheme.IsDarkMode ? darkAlpha : lightAlpha),
                new(r, g, b, 0)
            ];

        /// <summary>
        /// Shrinks the given radius by theme: a radius of 1.5 becomes 1.125 in light mode and 1.05
        /// in dark mode.
        /// </summary>
        private static float GradientRadius(float lightRadius) =>
            lightRadius * (StyleManager.CurrentTheme.IsDarkMode ? 0.7f : 0.75f);

        /// <summary>
        /// Dark mode moves the centre down by 0.08, so a light-mode Y of 0.97 becomes 1.05.
        /// </summary>
        private static SKPoint GradientCenter(float x, float lightY) =>
            new(x, StyleManager.CurrentTheme.IsDarkMode ? lightY + 0.08f : lightY);

        public static void EnsureEnabledAnalysisTabsBuilt() => _materializeEnabledAnalysisTabs?.Invoke();

        /// <summary>
        /// Assigns only when the value differs, so an unchanged toggle never goes through the
        /// setter and whatever handlers it triggers.
        /// </summary>
        private static void SetToggle(BooleanBinding toggle, bool active)
        {
            if (toggle.Active == active)
                return;

            toggle.Active = active;
        }

        /// <summary>
        /// Toggle setters can run arbitrary change handlers. A failure is traced rather than
        /// rethrown, so loops that walk every tab keep going. The value field records the requested
        /// state as 1 or 0. Commas become semicolons and CR/LF become spaces, so the emitted
        /// message contains neither.
        /// </summary>
        private static void TrySetToggle(BooleanBinding toggle, bool active)
        {
            try
            {
                SetToggle(toggle, active);
            }
            catch (Exception ex)
            {
                StutterTrace.Emit(
                    "analysis.toggle.failure",
                    active ? 1 : 0,
                    $"{ex.GetType().Name}: {ex.Message.Replace(',', ';').Replace('\r', ' ').Replace('\n', ' ')}");
            }
        }

        /// <summary>
        /// Animates the background while the start tab is in site-selection mode. Once registered
        /// with AnimationManager, it cycles through the faded gradient sets of the other tabs, adds
        /// a breathing pulse, and fades in from whatever the root showed at Start. It renders at
        /// most 30 times a second, or 15 when the manager reports degraded mode. It stops itself as
        /// soon as the shouldRun callback returns false.
        /// </summary>
        private sealed class StartSetupGradientCycleController : IAnimatable
        {
            private const float EntryFadeSeconds = 2.2f;
            private const float FullCycleSeconds = 38f;
            private const float RenderIntervalSeconds = 1f / 30f;

            private readonly StackPanel _root;
            private readonly Func<bool> _shouldRun;
            private readonly Func<bool> _shouldReturnToRestingGradient;
            private readonly Func<IReadOnlyList<Panel.GradientConfig>> _restingGradients;
            /// <summary>
            /// One gradient set per non-start tab. BlendGradientRing indexes every set by the first
            /// set's config and colour counts, so each set must have at least that many of both.
            /// </summary>
            private readonly List<List<Panel.GradientConfig>> _ambientGradients;

            private bool _isRunning;
            private bool _hasAppliedAmbientFrame;
            private float _elapsedSeconds;
            private float _renderAccumulator;
            /// <summary>
            /// A value of 1 means no entry fade is in progress. Start resets it to 0.
            /// </summary>
            private float _entryFadeProgress = 1f;
            private List<Panel.GradientConfig> _entryGradients = [];

            public StartSetupGradientCycleController(
                StackPanel root,
                Func<bool> shouldRun,
                Func<bool> shouldReturnToRestingGradient,
                Func<IReadOnlyList<Panel.GradientConfig>> restingGradients,
                List<List<Panel.GradientConfig>> ambientGradients)
            {
                _root = root;
                _shouldRun = shouldRun;
                _shouldReturnToRestingGradient = shouldReturnToRestingGradient;
                _restingGradients = restingGradients;
                _ambientGradients = ambientGradients;
            }

            /// <summary>
            /// Does nothing when there are no ambient sets or when the controller is already
            /// running. It snapshots the root's current gradients as the fade source. It presets
            /// the accumulator to one interval so the first UpdateAnimation renders immediately.
            /// _elapsedSeconds is not reset, so the cycle resumes from where it last stopped.
            /// </summary>
            public void Start()
            {
                if (_ambientGradients.Count == 0)
                    return;

                if (_isRunning)
                    return;

                _isRunning = true;
                _entryGradients = CloneGradientSet(_root.GradientConfigs);
                _entryFadeProgress = 0f;
                _renderAccumulator = RenderIntervalSeconds;
                AnimationManager.Instance.Register(this);
                _root.NeedsAnimation?.Invoke();
            }

            /// <summary>
            /// Returns early when the controller neither runs nor has drawn a frame, so repeated
            /// calls are harmless. It transitions back to the resting gradients only when an
            /// ambient frame was actually applied. Otherwise the root still shows what it had
            /// before, and leaving it as is avoids a needless transition.
            /// </summary>
            public void Stop(bool transitionToRestingGradient)
            {
                if (!_isRunning && !_hasAppliedAmbientFrame)
                    return;

                _isRunning = false;
                AnimationManager.Instance.Unregister(this);

                if (transitionToRestingGradient && _hasAppliedAmbientFrame)
                    TransitionTo(_restingGradients());

                _hasAppliedAmbientFrame = false;
            }

            /// <summary>
            /// Called per animation tick. If the controller was stopped, or the site-setup
            /// condition no longer holds, it stops itself and returns false, passing along whether
            /// to restore the start gradients. Ticks shorter than the render interval only
            /// accumulate time.
            /// </summary>
            public bool UpdateAnimation(float deltaTime)
            {
                if (!_isRunning || !_shouldRun())
                {
                    Stop(_shouldReturnToRestingGradient());
                    return false;
                }

                _elapsedSeconds += deltaTime;
                _renderAccumulator += deltaTime;

                float interval = AnimationManager.Instance.IsDegraded
                    ? RenderIntervalSeconds * 2f
                    : RenderIntervalSeconds;
                if (_renderAccumulator < interval)
                    return true;

                // The whole accumulated time drives the entry fade, so fade speed does not depend
                // on how many ticks were skipped. At 30 fps, each render adds about 0.0333 / 2.2 ≈
                // 0.015 to the progress, so the fade completes after roughly 66 renders. The fade
                // blends only when the entry snapshot has as many configs as the new frame;
                // otherwise the frame is shown directly.
                float renderedElapsedSeconds = _renderAccumulator;
                _renderAccumulator = 0f;

                List<Panel.GradientConfig> gradients = CreateOrganicFrame();
                if (_entryFadeProgress < 1f && _entryGradients.Count == gradients.Count)
                {
                    _entryFadeProgress = Math.Min(1f, _entryFadeProgress + renderedElapsedSeconds / EntryFadeSeconds);
                    float entryAmount = SmoothBreath(_entryFadeProgress);
                    gradients = BlendGradientSets(_entryGradients, gradients, entryAmount);
                }

                _root.SetGradientConfigs(gradients);
                _hasAppliedAmbientFrame = true;
                return true;
            }

            /// <summary>
            /// A single set only breathes. With several sets, the phase sweeps the whole ring once
            /// per 38 s whatever the count. With 7 sets at 19 s, the phase is 19 / 38 × 7 = 3.5,
            /// which blends sets 3 and 4 equally; at 38 s it wraps back to 0.
            /// </summary>
            private List<Panel.GradientConfig> CreateOrganicFrame()
            {
                if (_ambientGradients.Count == 1)
                    return ApplyBreath(_ambientGradients[0], _elapsedSeconds);

                float phase = _elapsedSeconds / FullCycleSeconds * _ambientGradients.Count % _ambientGradients.Count;
                return ApplyBreath(BlendGradientRing(_ambientGradients, phase), _elapsedSeconds);
            }

            /// <summary>
            /// Cosine ease that maps 0 to 0, 0.5 to 0.5 and 1 to 1, moving slowly near both ends.
            /// Inputs are clamped first.
            /// </summary>
            private static float SmoothBreath(float amount)
            {
                amount = Math.Clamp(amount, 0f, 1f);
                return 0.5f - MathF.Cos(amount * MathF.PI) * 0.5f;
            }

            /// <summary>
            /// Copies the current configs before clearing, because the snapshot and the live list
            /// are otherwise the same object. The root then holds clones of the target, so later
            /// edits never touch the tab page's own gradients. An empty target is ignored rather
            /// than clearing the background.
            /// </summary>
            private void TransitionTo(IReadOnlyList<Panel.GradientConfig> targetGradients)
            {
                if (targetGradients.Count == 0)
                    return;

                var sourceGradients = new List<Panel.GradientConfig>(_root.GradientConfigs);
                _root.GradientConfigs.Clear();
                _root.GradientConfigs.AddRange(CloneGradientSet(targetGradients));
                _root.StartGradientTransition(sourceGradients);
            }
        }

        /// <summary>
        /// Ambient sets are the tab gradients at 34 % alpha. Alpha 255 becomes 86.7, which the byte
        /// cast truncates to 86.
        /// </summary>
        private static List<Panel.GradientConfig> CreateSiteSetupAmbientGradients(
            IEnumerable<Panel.GradientConfig> source) =>
            CloneGradientSet(source, alphaScale: 0.34f);

        private static List<Panel.GradientConfig> CloneGradientSet(
            IEnumerable<Panel.GradientConfig> source,
            float alphaScale = 1f) =>
            source.Select(config => CloneGradientConfig(config, alphaScale)).ToList();

        /// <summary>
        /// Deep copy: Colors and Positions get new lists, and the point and radius fields are
        /// copied as values. Each alpha is scaled, clamped to 0–255 and truncated.
        /// </summary>
        private static Panel.GradientConfig CloneGradientConfig(
            Panel.GradientConfig config,
            float alphaScale) =>
            new()
            {
                Type = config.Type,
                Colors = config.Colors
                    .Select(color => color.WithAlpha((byte)Math.Clamp(color.Alpha * alphaScale, 0f, 255f)))
                    .ToList(),
                Positions = config.Positions.ToList(),
                Start = config.Start,
                End = config.End,
                Center = config.Center,
                Radius = config.Radius,
                TileMode = config.TileMode,
                BlendMode = config.BlendMode
            };

        /// <summary>
        /// Pairs configs by index and stops at the shorter list, so extra configs on either side
        /// are dropped. The amount is clamped to 0–1 before blending.
        /// </summary>
        private static List<Panel.GradientConfig> BlendGradientSets(
            IReadOnlyList<Panel.GradientConfig> from,
            IReadOnlyList<Panel.GradientConfig> to,
            float amount)
        {
            amount = Math.Clamp(amount, 0f, 1f);

            int count = Math.Min(from.Count, to.Count);

            var blended = new List<Panel.GradientConfig>(count);

            for (int i = 0; i < count; i++)
                blended.Add(BlendGradientConfig(from[i], to[i], amount));

            return blended;
        }

        /// <summary>
        /// Uses the first set as the template for how many configs the result has.
        /// </summary>
        private static List<Panel.GradientConfig> BlendGradientRing(
            IReadOnlyList<List<Panel.GradientConfig>> gradients,
            float phase)
        {
            List<Panel.GradientConfig> template = gradients[0];
            var blended = new List<Panel.GradientConfig>(template.Count);
            for (int configIndex = 0; configIndex < template.Count; configIndex++)
                blended.Add(BlendGradientRingConfig(gradients, configIndex, phase));
            return blended;
        }

        private static Panel.GradientConfig BlendGradientRingConfig(
            IReadOnlyList<List<Panel.GradientConfig>> gradients,
            int configIndex,
            float phase)
        {
            // Averages one config slot across all sets using circular weights of width 1.35.
            // Colour channels, centre, start, end and radius are summed by weight and then divided
            // by the total. Type, Positions, TileMode and BlendMode come from the first set. With
            // 7 sets at phase 3.0, set 3 weighs 1 and sets 2 and 4 weigh about 0.157 each. Sets 1
            // and 5 sit 2 away, beyond the width, so they contribute nothing.
            Panel.GradientConfig template = gradients[0][configIndex];
            int colorCount = template.Colors.Count;
            var red = new float[colorCount];
            var green = new float[colorCount];
            var blue = new float[colorCount];
            var alpha = new float[colorCount];
            float centerX = 0f, centerY = 0f, startX = 0f, startY = 0f, endX = 0f, endY = 0f, radius = 0f;
            float totalWeight = 0f;

            for (int gradientIndex = 0; gradientIndex < gradients.Count; gradientIndex++)
            {
                float weight = GetCircularBlendWeight(gradientIndex, phase, gradients.Count, 1.35f);
                if (weight <= 0f)
                    continue;

                Panel.GradientConfig config = gradients[gradientIndex][configIndex];
                totalWeight += weight;
                centerX += config.Center.X * weight;
                centerY += config.Center.Y * weight;
                startX += config.Start.X * weight;
                startY += config.Start.Y * weight;
                endX += config.End.X * weight;
                endY += config.End.Y * weight;
                radius += config.Radius * weight;

                for (int colorIndex = 0; colorIndex < colorCount; colorIndex++)
                {
                    SKColor color = config.Colors[colorIndex];
                    red[colorIndex] += color.Red * weight;
                    green[colorIndex] += color.Green * weight;
                    blue[colorIndex] += color.Blue * weight;
                    alpha[colorIndex] += color.Alpha * weight;
                }
            }

            // Guards the division. With no usable weight, the result is an unblended copy of the
            // first set's config.
            if (totalWeight <= 0.001f)
                return CloneGradientConfig(template, 1f);

            float invWeight = 1f / totalWeight;

            return new Panel.GradientConfig
            {
                Type = template.Type,
                Colors = Enumerable.Range(0, colorCount)
                    .Select(i => new SKColor(
                        ToByte(red[i] * invWeight),
                        ToByte(green[i] * invWeight),
                        ToByte(blue[i] * invWeight),
                        ToByte(alpha[i] * invWeight)))
                    .ToList(),
                Positions = template.Positions.ToList(),
                Start = new SKPoint(startX * invWeight, startY * invWeight),
                End = new SKPoint(endX * invWeight, endY * invWeight),
                Center = new SKPoint(centerX * invWeight, centerY * invWeight),
                Radius = radius * invWeight,
                TileMode = template.TileMode,
                BlendMode = template.BlendMode
            };
        }

        /// <summary>
        /// Distance is taken around the ring: for index 0, phase 6.8 and count 7, it is min(6.8,
        /// 0.2) = 0.2. The weight is a raised cosine that falls from 1 at distance 0 to 0 at
        /// blendWidth. At distance 0.5 with width 1.35 it is 0.5 + 0.5 cos(0.37π) ≈ 0.698.
        /// </summary>
        private static float GetCircularBlendWeight(float index, float phase, int count, float blendWidth)
        {
            float distance = Math.Abs(index - phase);
            distance = Math.Min(distance, count - distance);
            if (distance >= blendWidth)
                return 0f;

            float t = distance / blendWidth;
            return 0.5f + 0.5f * MathF.Cos(t * MathF.PI);
        }

        /// <summary>
        /// Rounds before clamping, unlike the alpha scaling in the clone and breath helpers, which
        /// truncate through a byte cast.
        /// </summary>
        private static byte ToByte(float value) =>
            (byte)Math.Clamp(MathF.Round(value), 0f, 255f);

        /// <summary>
        /// Colours and geometry are interpolated with the Helpers lerps, using the shorter colour
        /// list. When the types differ, Type flips to the target at amount 0.5. Positions are kept
        /// only when both sides have the same count and otherwise become an empty list. TileMode
        /// and BlendMode always come from the source.
        /// </summary>
        private static Panel.GradientConfig BlendGradientConfig(
            Panel.GradientConfig from,
            Panel.GradientConfig to,
            float amount)
        {
            int colorCount = Math.Min(from.Colors.Count, to.Colors.Count);
            var colors = new List<SKColor>(colorCount);
            for (int i = 0; i < colorCount; i++)
                colors.Add(
                    Helpers.LerpColor(from.Colors[i], to.Colors[i], amount));
            return new Panel.GradientConfig
            {
                Type = from.Type == to.Type || amount < 0.5f ? from.Type : to.Type,
                Colors = colors,
                Positions = from.Positions.Count == to.Positions.Count
                    ? from.Positions.ToList()
                    : [],
                Start = Helpers.LerpPoint(from.Start, to.Start, amount),
                End = Helpers.LerpPoint(from.End, to.End, amount),
                Center = Helpers.LerpPoint(from.Center, to.Center, amount),
                Radius = Helpers.Lerp(from.Radius, to.Radius, amount),
                TileMode = from.TileMode,
                BlendMode = from.BlendMode
            };
        }

        /// <summary>
        /// Breath runs between 0 and 1 on a 4.8 s sine. It scales alpha between 0.94 and 1.06 and
        /// radius between 0.975 and 1.03. The first config's centre drifts ±0.012 in X and Y; every
        /// later config drifts by 0.008, with X mirrored. X follows a 13 s sine and Y a 17 s
        /// cosine. At 1.2 s, breath is 1, so alpha 255 × 1.06 clamps to 255 and radii grow by 3 %.
        /// </summary>
        private static List<Panel.GradientConfig> ApplyBreath(
            IReadOnlyList<Panel.GradientConfig> gradients,
            float elapsedSeconds)
        {
            const float breathPeriodSeconds = 4.8f;
            const float driftPeriodSeconds = 13f;
            float breath = (MathF.Sin(elapsedSeconds * MathF.Tau / breathPeriodSeconds) + 1f) * 0.5f;
            float slowDrift = MathF.Sin(elapsedSeconds * MathF.Tau / driftPeriodSeconds);
            float counterDrift = MathF.Cos(elapsedSeconds * MathF.Tau / (driftPeriodSeconds + 4f));
            float alphaScale = 0.94f + breath * 0.12f;
            float radiusScale = 0.975f + breath * 0.055f;

            return gradients.Select((config, index) =>
            {
                var next = new Panel.GradientConfig
                {
                    Type = config.Type,
                    Colors = config.Colors
                        .Select(color => color.WithAlpha(
                            (byte)Math.Clamp(color.Alpha * alphaScale, 0f, 255f)))
                        .ToList(),
                    Positions = config.Positions.ToList(),
                    Start = config.Start,
                    End = config.End,
                    Center = new SKPoint(
                        config.Center.X + slowDrift * (index == 0 ? 0.012f : -0.008f),
                        config.Center.Y + counterDrift * (index == 0 ? 0.012f : 0.008f)),
                    Radius = config.Radius * radiusScale,
                    TileMode = config.TileMode,
                    BlendMode = config.BlendMode
                };
                return next;
            }).ToList();
        }

        /// <summary>
        /// One header tab: its module, page, lazy content factory and optional analysis bindings. A
        /// non-null toggle marks an analysis tab, and the constructor rejects such a tab when it
        /// has no lifecycle.
        /// </summary>
        private sealed class MainUiTabItem
        {
            /// <summary>
            /// Cleared once content has been built. It is restored if the factory throws, so a
            /// later EnsureContent can try again.
            /// </summary>
            private Func<Control>? _contentFactory;

            public MainUiTabItem(
                MainModuleDefinition module,
                TabPage page,
                Func<Control> contentFactory,
                BooleanBinding? toggle,
                BooleanBinding? license,
                IAnalysisModuleLifecycle? lifecycle = null)
            {
                if (toggle != null && lifecycle == null)
                    throw new ArgumentException(
                        "Analysis tabs must supply their resource lifecycle.",
                        nameof(lifecycle));
                Module = module;
                Page = page;
                _contentFactory = contentFactory;
                Toggle = toggle;
                License = license;
                Lifecycle = lifecycle;
            }

            public MainModuleDefinition Module { get; }
            public TabPage Page { get; }
            public BooleanBinding? Toggle { get; }
            public BooleanBinding? License { get; }
            public IAnalysisModuleLifecycle? Lifecycle { get; }
            public bool IsContentBuilt => Page.Content != null;

            /// <summary>
            /// Builds the content at most once. Because the factory is cleared before it runs, a
            /// nested EnsureContent call during construction does not invoke it a second time and
            /// gets the still-null content instead. When tracing is enabled, the build time is
            /// emitted under the module key.
            /// </summary>
            public Control EnsureContent()
            {
                if (Page.Content == null && _contentFactory != null)
                {
                    Func<Control> factory = _contentFactory;
                    _contentFactory = null;
                    var sw = StutterTrace.Enabled ? System.Diagnostics.Stopwatch.StartNew() : null;
                    try
                    {
                        Page.Content = factory();
                    }
                    catch
                    {
                        _contentFactory = factory;
                        throw;
                    }

                    if (sw != null)
                        StutterTrace.Emit("tab.lazyBuild", sw.Elapsed.TotalMilliseconds, Module.Key);
                }

                return Page.Content;
            }

            /// <summary>
            /// Disposes built content but leaves it attached to the page, so IsContentBuilt stays
            /// true afterwards.
            /// </summary>
            public void DisposeContent()
            {
                var content = Page.Content;
                if (content != null && !content.IsDisposed)
                    content.Dispose();
            }
        }

        /// <summary>
        /// Creates one item per visible module, in MainModules order. That index is reused for the
        /// header buttons and for the saved-tab lookup. A module key without a case in
        /// CreateMainTabItem throws.
        /// </summary>
        private static List<MainUiTabItem> BuildMainTabItems(
            IGlobalSettings globalSettings,
            IAuthService authService,
            IAIService aiService,
            IClipboardService clipboardService,
            IGeocodingService geocoder,
            IStartHandler startHandler,
            ISunlightManager sunlightManager,
            IDaylightManager daylightManager,
            IWindManager windManager,
            IMicroclimateManager microclimateManager,
            IEarthworksManager earthworksManager,
            IViewsManager viewsManager,
            IStormwaterManager stormwaterManager,
            IStackLogService stackLogger,
            IStackUndoService undoService,
            TabContentFrame contentWrapper,
            StackPanel root,
            IUsageLogger usageLogger,
            Action onOpenInsightsFlyout,
            Action onLogout,
            IAppUpdateService appUpdateService) =>
            MainModules.VisibleInMenu.Select(module => CreateMainTabItem(
                module,
                globalSettings,
                authService,
                aiService,
                clipboardService,
                geocoder,
                startHandler,
                sunlightManager,
                daylightManager,
                windManager,
                microclimateManager,
                earthworksManager,
                viewsManager,
                stormwaterManager,
                stackLogger,
                undoService,
                contentWrapper,
                root,
                usageLogger,
                onOpenInsightsFlyout,
                onLogout,
                appUpdateService)).ToList();

        /// <summary>
        /// Each analysis module passes its manager three times: its Toggle as the tab toggle, its
        /// Feature as the license, and the manager itself as the lifecycle. The start and
        /// biodiversity tabs pass null for all three. Content factories capture the services but
        /// run only on first display.
        /// </summary>
        private static MainUiTabItem CreateMainTabItem(
            MainModuleDefinition module,
            IGlobalSettings globalSettings,
            IAuthService authService,
            IAIService aiService,
            IClipboardService clipboardService,
            IGeocodingService geocoder,
            IStartHandler startHandler,
            ISunlightManager sunlightManager,
            IDaylightManager daylightManager,
            IWindManager windManager,
            IMicroclimateManager microclimateManager,
            IEarthworksManager earthworksManager,
            IViewsManager viewsManager,
            IStormwaterManager stormwaterManager,
            IStackLogService stackLogger,
            IStackUndoService undoService,
            TabContentFrame contentWrapper,
            StackPanel root,
            IUsageLogger usageLogger,
            Action onOpenInsightsFlyout,
            Action onLogout,
            IAppUpdateService appUpdateService) =>
            module.Key switch
            {
                "start" => new MainUiTabItem(
                    module,
                    new TabPage
                    {
                        Title = module.Title,
                        Gradients =
                        [
                            new Panel.GradientConfig
                            {
                                // Every page has two radial layers: a large SrcOver base low on
                                // the page and a smaller, fainter one using the theme blend. For
                                // the start tab in dark mode, the base has alpha 140, centre
                                // (0.35, 1.05) and radius 0.98. In light mode it has alpha 255,
                                // centre (0.35, 0.97) and radius 1.05.
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(120, 120, 110, 255, 140),
                                Center = GradientCenter(0.35f, 0.97f),
                                Radius = GradientRadius(1.4f),
                                BlendMode = SKBlendMode.SrcOver
                            },
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(180, 170, 180, 128, 50),
                                Center = GradientCenter(0.42f, 0.7f),
                                Radius = GradientRadius(0.8f),
                                BlendMode = SecondaryGradientBlend
                            }
                        ]
                    },
                    () => Start.Build(
                        globalSettings,
                        geocoder,
                        startHandler,
                        usageLogger,
                        onOpenInsightsFlyout,
                        authService,
                        onLogout,
                        appUpdateService),
                    null,
                    null),

                "sunlight" => new MainUiTabItem(
                    module,
                    new TabPage
                    {
                        Title = module.Title,
                        Gradients =
                        [
                            new Panel.GradientConfig
                            {
                                // The second layer's light and dark alphas here are 128 and 45.
                                // Its radius of 0.8 becomes 0.56 in dark mode and 0.6 in light
                                // mode.
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(255, 69, 0, 255, 120),
                                Center = GradientCenter(0.12f, 1.0f),
                                Radius = GradientRadius(1.5f),
                                BlendMode = SKBlendMode.SrcOver
                            },
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(255, 140, 0, 128, 45),
                                Center = GradientCenter(0.42f, 0.7f),
                                Radius = GradientRadius(0.8f),
                                BlendMode = SecondaryGradientBlend
                            }
                        ]
                    },
                    () => Sunlight.Build(
                        globalSettings,
                        sunlightManager,
                        aiService,
                        clipboardService),
                    sunlightManager.Toggle,
                    sunlightManager.Feature,
                    sunlightManager),

                "daylight" => new MainUiTabItem(
                    module,
                    new TabPage
                    {
                        Title = module.Title,
                        Gradients =
                        [
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(74, 150, 190, 255, 130),
                                Center = GradientCenter(0.18f, 0.95f),
                                Radius = GradientRadius(1.45f),
                                BlendMode = SKBlendMode.SrcOver
                            },
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(242, 211, 112, 150, 55),
                                Center = GradientCenter(0.58f, 0.68f),
                                Radius = GradientRadius(0.82f),
                                BlendMode = SecondaryGradientBlend
                            }
                        ]
                    },
                    () => Daylight.Build(
                        globalSettings,
                        daylightManager,
                        clipboardService),
                    daylightManager.Toggle,
                    daylightManager.Feature,
                    daylightManager),

                "wind" => new MainUiTabItem(
                    module,
                    new TabPage
                    {
                        Title = module.Title,
                        Gradients =
                        [
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(44, 103, 242, 255, 140),
                                Center = GradientCenter(0.22f, 0.9f),
                                Radius = GradientRadius(1.5f),
                                BlendMode = SKBlendMode.SrcOver
                            },
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(98, 207, 244, 168, 60),
                                Center = GradientCenter(0.62f, 0.7f),
                                Radius = GradientRadius(0.8f),
                                BlendMode = SecondaryGradientBlend
                            }
                        ]
                    },
                    () => Wind.Build(globalSettings, windManager, clipboardService),
                    windManager.Toggle,
                    windManager.Feature,
                    windManager),

                "microclimate" => new MainUiTabItem(
                    module,
                    new TabPage
                    {
                        Title = module.Title,
                        Gradients =
                        [
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(138, 43, 226, 255, 140),
                                Center = GradientCenter(0.12f, 1.0f),
                                Radius = GradientRadius(1.5f),
                                BlendMode = SKBlendMode.SrcOver
                            },
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(255, 0, 255, 128, 50),
                                Center = GradientCenter(0.42f, 0.7f),
                                Radius = GradientRadius(0.8f),
                                BlendMode = SecondaryGradientBlend
                            }
                        ]
                    },
                    () => Microclimate.Build(
                        globalSettings,
                        microclimateManager,
                        clipboardService),
                    microclimateManager.Toggle,
                    microclimateManager.Feature,
                    microclimateManager),

                "stormwater" => new MainUiTabItem(
                    module,
                    new TabPage
                    {
                        Title = module.Title,
                        Gradients =
                        [
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(0, 140, 160, 255, 140),
                                Center = GradientCenter(0.12f, 1.0f),
                                Radius = GradientRadius(1.5f),
                                BlendMode = SKBlendMode.SrcOver
                            },
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(0, 180, 140, 168, 60),
                                Center = GradientCenter(0.42f, 0.7f),
                                Radius = GradientRadius(0.8f),
                                BlendMode = SecondaryGradientBlend
                            }
                        ]
                    },
                    () => Stormwater.Build(globalSettings, stormwaterManager),
                    stormwaterManager.Toggle,
                    stormwaterManager.Feature,
                    stormwaterManager),

                "earthworks" => new MainUiTabItem(
                    module,
                    new TabPage
                    {
                        Title = module.Title,
                        Gradients =
                        [
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(139, 69, 19, 255, 140),
                                Center = GradientCenter(0.35f, 0.97f),
                                Radius = GradientRadius(1.4f),
                                BlendMode = SKBlendMode.SrcOver
                            },
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(205, 133, 63, 128, 50),
                                Center = GradientCenter(0.42f, 0.7f),
                                Radius = GradientRadius(0.8f),
                                BlendMode = SecondaryGradientBlend
                            }
                        ]
                    },
                    () => Earthworks.Build(
                        globalSettings,
                        earthworksManager,
                        clipboardService),
                    earthworksManager.Toggle,
                    earthworksManager.Feature,
                    earthworksManager),

                "views" => new MainUiTabItem(
                    module,
                    new TabPage
                    {
                        Title = module.Title,
                        Gradients =
                        [
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(255, 255, 0, 255, 140),
                                Center = GradientCenter(0.12f, 1.0f),
                                Radius = GradientRadius(1.5f),
                                BlendMode = SKBlendMode.SrcOver
                            },
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(255, 255, 224, 128, 50),
                                Center = GradientCenter(0.42f, 0.7f),
                                Radius = GradientRadius(0.8f),
                                BlendMode = SecondaryGradientBlend
                            }
                        ]
                    },
                    () => Views.Build(globalSettings, viewsManager),
                    viewsManager.Toggle,
                    viewsManager.Feature,
                    viewsManager),

                "biodiversity" => new MainUiTabItem(
                    module,
                    new TabPage
                    {
                        Title = module.Title,
                        Gradients =
                        [
                            new Panel.GradientConfig
                            {
                                // Biodiversity gets placeholder content built from its title and,
                                // like start, has no toggle, license or lifecycle.
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(0, 128, 0, 255, 110),
                                Center = GradientCenter(0.22f, 0.9f),
                                Radius = GradientRadius(1.5f),
                                BlendMode = SKBlendMode.SrcOver
                            },
                            new Panel.GradientConfig
                            {
                                Type = Panel.GradientType.Radial,
                                Colors = GradientPair(0, 255, 0, 128, 40),
                                Center = GradientCenter(0.62f, 0.7f),
                                Radius = GradientRadius(0.8f),
                                BlendMode = SecondaryGradientBlend
                            }
                        ]
                    },
                    () => ComingSoonSurface.Build(module.Title),
                    null,
                    null),

                _ => throw new InvalidOperationException($"Unsupported main module '{module.Key}'.")
            };

        /// <summary>
        /// Replaces both static panels on every call. The curtain stretches over the whole root,
        /// centres its child, does not scroll and starts hidden.
        /// </summary>
        private static void InitializeOverlayStructure()
        {
            _overlayCurtain = new StackPanel
            {
                BackgroundColor = StyleManager.GetColor(ColorKey.Surface),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ChildAlignment = LayoutAlignment.Center,
                Orientation = Orientation.Vertical,
                IsScrollable = false,
                Visible = false
            };

            _overlayContentContainer = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                BackgroundColor = SKColors.Transparent
            };

            _overlayCurtain.AddChild(_overlayContentContainer);
        }

        /// <summary>
        /// Builds the dialog for a state and shows it. None renders nothing, and it does not hide
        /// an open overlay either. For the dialog to animate in, the new binding starts false, the
        /// curtain becomes visible, and the binding is then set true. A ClaimRequest with no
        /// pending claim returns before marking anything dirty.
        /// </summary>
        private static void RenderOverlayState(OverlayState state)
        {
            if (state == OverlayState.None)
                return;

            Control? content = null;

            switch (state)
            {
                case OverlayState.Login:
                    content = AuthOverlay.Build(_authService!, _switchState!);
                    break;
                case OverlayState.Eula:
                    content = EulaOverlay.Build(_authService!);
                    break;
                case OverlayState.ClaimRequest:
                    if (_pendingSeatClaim == null)
                        return;
                    content = ClaimRequestOverlay.Build(
                        _authService!,
                        _pendingSeatClaim,
                        CloseClaimRequestOverlay);
                    break;
                case OverlayState.SeatBlocked:
                    content = SeatOverlay.Build(_authService!, () => _onLogout?.Invoke());
                    break;
            }

            if (content != null)
            {
                _overlayContentContainer!.Children.Clear();

                _dialogAnimationState = new BooleanBinding { Active = false };

                _overlayContentContainer.AddSwappableSection(
                    _dialogAnimationState,
                    onDefault: _ => { },
                    onOption: p => p.AddChild(content));

                _overlayCurtain!.Visible = true;
                _dialogAnimationState.Active = true;
            }

            _overlayCurtain!.MarkDirty();
        }

        /// <summary>
        /// Close callback for the claim dialog. If another overlay has replaced the claim in the
        /// meantime, only the pending claim is dropped and the other overlay stays open.
        /// </summary>
        private static void CloseClaimRequestOverlay()
        {
            if (_currentState != OverlayState.ClaimRequest)
            {
                _pendingSeatClaim = null;
                return;
            }

            CloseOverlay();
        }

        /// <summary>
        /// Marks the state None and animates the dialog out. If the curtain is visible it waits 200
        /// ms, then hides the curtain only if no new state was chosen during the wait. Being async
        /// void, the caller does not wait for it.
        /// </summary>
        private static async void CloseOverlay()
        {
            _pendingSeatClaim = null;
            _currentState = OverlayState.None;
            if (_dialogAnimationState != null)
                _dialogAnimationState.Active = false;

            if (_overlayCurtain!.Visible)
                await Task.Delay(200);

            if (_currentState != OverlayState.None)
                return;

            _overlayCurtain!.Visible = false;
            _overlayContentContainer!.Children.Clear();
            _dialogAnimationState = null;
            _layeredRootPanel?.NeedsLayout?.Invoke();
            _overlayCurtain!.MarkDirty();
        }

        /// <summary>
        /// Builds the main UI into a new layered root for the host panel. Initialize runs with a
        /// context that posts analysis handoffs through the host's UI-thread invoker.
        /// </summary>
        public static Panel Build(
            IGlobalSettings globalSettings,
            IAuthService authService,
            IAIService aiService,
            IClipboardService clipboardService,
            IGeocodingService geocoder,
            IStartHandler startHandler,
            ISunlightManager sunlightManager,
            IDaylightManager daylightManager,
            IWindManager windManager,
            IMicroclimateManager microclimateManager,
            IEarthworksManager earthworksManager,
            IViewsManager viewsManager,
            IStormwaterManager stormwaterManager,
            IStackLogService stackLogger,
            IStackUndoService undoService,
            IUsageLogger usageLogger,
            Action onOpenInsightsFlyout,
            Action onLogout,
            IAppUpdateService appUpdateService,
            Action<Action> invokeOnUiThread)
        {
            // When the calling thread has no synchronization context, a temporary one that posts
            // through invokeOnUiThread is installed for the Initialize call. Initialize captures
            // it for analysis handoffs. The finally block restores the caller's previous context
            // even if Initialize throws.
            var layeredRoot = new LayeredPanel();
            SynchronizationContext? previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(previous ?? new UiThreadSynchronizationContext(invokeOnUiThread));
            try
            {
                Initialize(layeredRoot, aiService, authService, geocoder, clipboardService, startHandler,
                    stackLogger, undoService, sunlightManager, daylightManager, windManager, microclimateManager,
                    earthworksManager, viewsManager, stormwaterManager, globalSettings, usageLogger,
                    appUpdateService, onOpenInsightsFlyout, onLogout);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            return layeredRoot;
        }

        /// <summary>
        /// Post forwards each callback to the host's invoker, which runs it later as an action.
        /// </summary>
        private sealed class UiThreadSynchronizationContext(Action<Action> invoke) : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object? state) => invoke(() => d(state));
        }

        /// <summary>
        /// Wires the whole screen into the given root. The caller's current synchronization context
        /// is captured for analysis handoffs, so a direct caller must supply one or handoff posts
        /// will throw. Subscriptions made here are undone when the root's Disposed event fires.
        /// </summary>
        public static void Initialize(
            LayeredPanel layeredRoot,
            IAIService aiService,
            IAuthService authService,
            IGeocodingService geocoder,
            IClipboardService clipboardService,
            IStartHandler startHandler,
            IStackLogService stackLogger,
            IStackUndoService undoService,
            ISunlightManager sunlightManager,
            IDaylightManager daylightManager,
            IWindManager windManager,
            IMicroclimateManager microclimateManager,
            IEarthworksManager earthworksManager,
            IViewsManager viewsManager,
            IStormwaterManager stormwaterManager,
            IGlobalSettings globalSettings,
            IUsageLogger usageLogger,
            IAppUpdateService appUpdateService,
            Action onOpenInsightsFlyout,
            Action onLogout)
        {
            SynchronizationContext? uiContext = SynchronizationContext.Current;

            // Fails only when a handoff actually posts, not when Initialize runs without a
            // context.
            void PostToUi(Action action) =>
                (uiContext ?? throw new InvalidOperationException("A UI dispatcher is required for analysis handoffs."))
                    .Post(_ => action(), null);

            StartPage.PreloadStartElement();

            InitializeOverlayStructure();

            var mainLayer = new MainTabPanel();
            // The shell is added to the root before the curtain, and the curtain comes after it
            // among the root's children. Both take the high-contrast setting that applies when
            // Initialize runs.
            var shell = _windowingShell = new MainWindowingShell(mainLayer);
            layeredRoot.AddChild(shell);
            mainLayer.ForceHighContrast = Behaviour.HighContrast;
            _overlayCurtain!.ForceHighContrast = Behaviour.HighContrast;
            layeredRoot.AddChild(_overlayCurtain);

            var contentWrapper = mainLayer.ContentFrame;
            _authService = authService;
            _layeredRootPanel = layeredRoot;

            StackPanel root = mainLayer.BackgroundHost;

            // Re-selecting the state already on screen changes nothing, so an open dialog is not
            // rebuilt. The same state with the curtain hidden renders again. Passing None records
            // the state but hides nothing; hiding happens only in CheckState and CloseOverlay.
            _switchState = newState =>
            {
                OverlayState oldState = _currentState;

                if (newState == oldState && _overlayCurtain!.Visible)
                {
                    _currentState = newState;
                    return;
                }

                _currentState = newState;

                RenderOverlayState(newState);

                layeredRoot.NeedsLayout?.Invoke();
                layeredRoot.MarkDirty();
            };

            // Re-evaluates the overlay from the auth state, in priority order: EULA, then login,
            // then blocked seat. An open claim request is left alone. Otherwise the overlay closes
            // with the same 200 ms fade and state check as CloseOverlay, except that the pending
            // claim is not cleared.
            async void CheckState()
            {
                bool requiresEula = authService.RequiresEulaAcceptance.Active;
                bool isLoggedIn = authService.IsLoggedIn.Active;

                if (requiresEula)
                {
                    _switchState(OverlayState.Eula);
                    return;
                }

                if (!isLoggedIn)
                {
                    _switchState(OverlayState.Login);
                    return;
                }

                if (authService.Seat.IsBlocked)
                {
                    _switchState(OverlayState.SeatBlocked);
                    return;
                }

                if (_currentState == OverlayState.ClaimRequest)
                    return;

                _currentState = OverlayState.None;

                if (_dialogAnimationState != null)
                    _dialogAnimationState.Active = false;

                if (_overlayCurtain!.Visible)
                    await Task.Delay(200);

                if (_currentState != OverlayState.None)
                    return;

                _overlayCurtain!.Visible = false;
                _overlayContentContainer!.Children.Clear();
                _dialogAnimationState = null;

                layeredRoot.NeedsLayout?.Invoke();
            }

            // The handlers are held in variables so that the exact delegate instances can be
            // removed when the root is disposed.
            System.ComponentModel.PropertyChangedEventHandler licenseInvalidChangedHandler = (_, _) => CheckState();
            System.ComponentModel.PropertyChangedEventHandler loggedInChangedHandler = (_, _) => CheckState();
            System.ComponentModel.PropertyChangedEventHandler eulaChangedHandler = (_, _) => CheckState();
            // While the seat-blocked overlay is showing, _switchState would skip the same state,
            // so the dialog is rebuilt directly to reflect the changed seat. Any other combination
            // goes through CheckState.
            var seatChangedHandler = () =>
            {
                if (_currentState == OverlayState.SeatBlocked && authService.Seat.IsBlocked)
                {
                    RenderOverlayState(OverlayState.SeatBlocked);
                    layeredRoot.NeedsLayout?.Invoke();
                    layeredRoot.MarkDirty();
                    return;
                }

                CheckState();
            };
            // Every request is stored, but the dialog opens only when no overlay is showing.
            // Otherwise the claim waits in _pendingSeatClaim until something renders ClaimRequest
            // or a close clears it.
            Action<syrarix.Data.Interfaces.SeatClaimRequest> seatClaimHandler = request =>
            {
                _pendingSeatClaim = request;
                if (_currentState == OverlayState.None)
                    _switchState!(OverlayState.ClaimRequest);
            };

            authService.IsLicenseInvalid.PropertyChanged += licenseInvalidChangedHandler;
            authService.IsLoggedIn.PropertyChanged += loggedInChangedHandler;
            authService.RequiresEulaAcceptance.PropertyChanged += eulaChangedHandler;
            authService.SeatChanged += seatChangedHandler;
            authService.SeatClaimRequested += seatClaimHandler;

            // Removes the auth subscriptions, and clears the shell only if it still belongs to
            // this root.
            layeredRoot.Disposed += () =>
            {
                authService.IsLicenseInvalid.PropertyChanged -= licenseInvalidChangedHandler;
                authService.IsLoggedIn.PropertyChanged -= loggedInChangedHandler;
                authService.RequiresEulaAcceptance.PropertyChanged -= eulaChangedHandler;
                authService.SeatChanged -= seatChangedHandler;
                authService.SeatClaimRequested -= seatClaimHandler;
                if (ReferenceEquals(_windowingShell, shell))
                    _windowingShell = null;
            };

            _onLogout = onLogout;

            {
                // Locals from here on are captured by the tab-switching closures and live as long
                // as the buttons and handlers that use them.
                var layeredRootCapture = layeredRoot;
                var tabItems = BuildMainTabItems(
                    globalSettings, authService, aiService, clipboardService, geocoder,
                    startHandler, sunlightManager, daylightManager, windManager,
                    microclimateManager, earthworksManager, viewsManager, stormwaterManager,
                    stackLogger, undoService, contentWrapper, root, usageLogger,
                    onOpenInsightsFlyout: onOpenInsightsFlyout,
                    onLogout: _onLogout,
                    appUpdateService).ToList();

                // Every switch asks the handoff for a request number. SwitchTab checks
                // IsCurrentRequest after each step that can raise handlers and abandons its work
                // once that returns false, so a nested or later switch wins.
                var handoff = new AnalysisModuleHandoff(
                    PostToUi,
                    ex => StutterTrace.Emit("analysis.handoff.failure", 0d, ex.Message));

                string savedName = globalSettings.ActiveTabName.Text;
                // If the saved title is not found, FindIndex returns -1, which becomes 0. A saved
                // title at index 3 reopens that tab; an unknown title opens the first tab.
                int initialIndex = Math.Max(0, tabItems.FindIndex(t => t.Page.Title == savedName));
                // Nothing is selected until the first switch below shows the initial tab.
                int selectedIndex = -1;

                // Filled by the loop below. SwitchTab bounds-checks against this list, so a switch
                // requested before the buttons exist does nothing.
                List<Button> menuButtons = [];

                // Subscriptions that belong to the selected tab. UnhookCurrentLicense removes them
                // on each switch before the new tab's handlers are attached.
                BooleanBinding? currentLicenseBinding = null;
                System.ComponentModel.PropertyChangedEventHandler? currentLicenseHandler = null;
                BooleanBinding? currentLicensePendingBinding = null;
                System.ComponentModel.PropertyChangedEventHandler? currentLicensePendingHandler = null;
                Action? currentOrganizationAccessHandler = null;

                void UnhookCurrentLicense()
                {
                    if (currentOrganizationAccessHandler != null)
                    {
                        authService.OrganizationFeatureAccessChanged -= currentOrganizationAccessHandler;
                        currentOrganizationAccessHandler = null;
                    }
                    if (currentLicenseBinding != null && currentLicenseHandler != null)
                    {
                        currentLicenseBinding.PropertyChanged -= currentLicenseHandler;
                        currentLicenseBinding = null;
                        currentLicenseHandler = null;
                    }
                    if (currentLicensePendingBinding != null && currentLicensePendingHandler != null)
                    {
                        currentLicensePendingBinding.PropertyChanged -= currentLicensePendingHandler;
                        currentLicensePendingBinding = null;
                        currentLicensePendingHandler = null;
                    }
                }

                // The module key is parsed case-insensitively as a FeatureName. A key with no
                // matching member is never reported as blocked.
                bool IsOrganizationBlocked(MainUiTabItem tab) =>
                    Enum.TryParse<syrarix.Data.FeatureName>(tab.Module.Key, true, out var feature)
                    && authService.IsFeatureBlockedByOrganization(feature);

                // Set while this code changes toggles itself. While it is set, toggle handlers
                // only refresh the buttons instead of starting another tab switch.
                bool suppressToggleNavigation = false;

                // Turns off every toggle except the active tab's. With preserveSharedOwner, tabs
                // whose lifecycle is the same instance as the active tab's are also left
                // untouched. The finally block resets the suppression flag.
                void ReleaseOtherToggles(int activeIdx, bool preserveSharedOwner = false)
                {
                    suppressToggleNavigation = true;
                    try
                    {
                        for (int j = 0; j < tabItems.Count; j++)
                        {
                            IAnalysisModuleLifecycle? activeLifecycle = tabItems[activeIdx].Lifecycle;
                            if (preserveSharedOwner
                                && activeLifecycle != null
                                && tabItems[j].Lifecycle == activeLifecycle)
                                continue;

                            var toggle = tabItems[j].Toggle;
                            if (toggle != null && j != activeIdx)
                                TrySetToggle(toggle, false);
                        }
                    }
                    finally
                    {
                        suppressToggleNavigation = false;
                    }
                }

                // Deferred until the handoff activates this request. It then settles the toggles,
                // refreshes the buttons, repaints the background and traces the activation.
                void ApplyHandoffPresentation(int idx, int request)
                {
                    handoff.ActivateAsync(request, () =>
                    {
                        NormalizeToggles(idx);
                        UpdateMenuButtonStates();
                        root.MarkDirty();
                        StutterTrace.Emit(
                            "analysis.tab.activated",
                            idx,
                            tabItems[idx].Page.Title);
                    });
                }

                void UpdateMenuButtonStates()
                {
                    for (int j = 0; j < menuButtons.Count; j++)
                        menuButtons[j].IsOn = j == selectedIndex;
                }

                // Switches the active tab's toggle on only when the tab is not blocked by its
                // organization and its license is not false; a null license counts as enabled. It
                // then switches off every other toggle, and the active one too if it is blocked or
                // unlicensed. For a selected tab whose license is false, this leaves its toggle
                // off.
                void NormalizeToggles(int activeIdx)
                {
                    BooleanBinding? activeToggle = tabItems[activeIdx].Toggle;
                    suppressToggleNavigation = true;
                    try
                    {
                        if (activeToggle != null && !IsOrganizationBlocked(tabItems[activeIdx]))
                        {
                            bool activeFeatureEnabled = tabItems[activeIdx].License?.Active != false;
                            if (activeFeatureEnabled)
                                TrySetToggle(activeToggle, true);
                        }

                        for (int j = 0; j < tabItems.Count; j++)
                        {
                            var toggle = tabItems[j].Toggle;
                            if (toggle != null
                                && (j != activeIdx
                                    || IsOrganizationBlocked(tabItems[j])
                                    || tabItems[j].License?.Active == false))
                                TrySetToggle(toggle, false);
                        }
                    }
                    finally
                    {
                        suppressToggleNavigation = false;
                    }
                }

                // The bounds check lets the initial selectedIndex of -1 count as not the start
                // tab.
                bool IsStartTab(int index) =>
                    index >= 0
                    && index < tabItems.Count
                    && tabItems[index].Module.Key == "start";

                // Passed to the gradient cycle as its run condition, so the cycle stops on its
                // next tick once the user leaves the start tab or site selection ends.
                bool IsSiteSetupMode() => IsStartTab(selectedIndex)
                    && globalSettings.SiteSelectionModeActive.Active;

                // Only the start tab restores its own resting gradients. When leaving for another
                // tab, SwitchTab has already begun a transition to that tab's gradients.
                bool ShouldReturnToRestingGradient() => IsStartTab(selectedIndex);

                // First throws if there is no start module. TransitionTo clones the returned
                // gradients, so the page's list is not modified.
                IReadOnlyList<Panel.GradientConfig> GetStartRestingGradients() =>
                    tabItems.First(t => t.Module.Key == "start").Page.Gradients;

                // Sets that end up empty are dropped, so the ring blends only sets that have
                // configs.
                var ambientGradients = tabItems
                    .Where(t => t.Module.VisibleInMenu && t.Module.Key != "start")
                    .Select(t => CreateSiteSetupAmbientGradients(t.Page.Gradients))
                    .Where(g => g.Count > 0)
                    .ToList();
                var startSetupGradientCycle = new StartSetupGradientCycleController(
                    root,
                    IsSiteSetupMode,
                    ShouldReturnToRestingGradient,
                    GetStartRestingGradients,
                    ambientGradients);

                // Starts the cycle for site setup on the start tab. Otherwise it stops the cycle
                // and restores the start gradients only when the start tab is still selected.
                void ApplySiteSetupGradientMode()
                {
                    if (IsStartTab(selectedIndex) && globalSettings.SiteSelectionModeActive.Active)
                    {
                        startSetupGradientCycle.Start();
                        return;
                    }

                    startSetupGradientCycle.Stop(IsStartTab(selectedIndex));
                }

                void SwitchTab(int idx, bool proceedWithoutData = false)
                {
                    // Indices outside the button list are ignored, including any switch that runs
                    // before the buttons are built.
                    if (idx < 0 || idx >= menuButtons.Count)
                        return;

                    StutterTrace.Emit("analysis.tab.requested", idx, tabItems[idx].Page.Title);
                    // The handoff receives the target's lifecycle and the lifecycles of every tab
                    // whose toggle is currently on.
                    int request = handoff.Request(
                        tabItems[idx].Lifecycle,
                        tabItems
                            .Where(tab => tab.Toggle?.Active == true && tab.Lifecycle != null)
                            .Select(tab => tab.Lifecycle!));
                    if (!handoff.IsCurrentRequest(request))
                        return;

                    // A button click on a non-start tab before project setup is complete counts as
                    // proceeding without data. It logs that, marks setup complete, clears the
                    // climate request and source, leaves site selection and hides the viewport
                    // map.
                    if (proceedWithoutData && !IsStartTab(idx)
                        && !globalSettings.ProjectSetupComplete.Active)
                    {
                        usageLogger.Log("Start_ProceedWithoutData");
                        globalSettings.ProjectSetupComplete.Active = true;
                        globalSettings.ClimateDataRequested.Active = false;
                        globalSettings.ClimateDataSource.CurrentValue = 0d;
                        globalSettings.SiteSelectionModeActive.Active = false;
                        globalSettings.DisplayViewportMap.Active = false;
                    }

                    // Re-selecting the current tab skips the content swap and gradient transition.
                    // It only re-applies the handoff presentation, the button states and the
                    // gradient mode.
                    if (idx == selectedIndex)
                    {
                        ApplyHandoffPresentation(idx, request);
                        UpdateMenuButtonStates();
                        ApplySiteSetupGradientMode();
                        root.MarkDirty();
                        return;
                    }

                    // Releasing toggles can run change handlers and handoff logic, so the request
                    // is checked again afterwards.
                    ReleaseOtherToggles(idx, preserveSharedOwner: true);
                    if (!handoff.IsCurrentRequest(request))
                        return;

                    // Subscriptions are removed before selectedIndex changes, so the old tab's
                    // UpdateContent can no longer fire for it.
                    UnhookCurrentLicense();
                    selectedIndex = idx;

                    UpdateMenuButtonStates();

                    // Stores the title for the next start-up. The write happens only on a change,
                    // and handlers on that write can start another switch, so the request is
                    // checked again.
                    string targetTitle = tabItems[idx].Page.Title;
                    if (globalSettings.ActiveTabName.Text != targetTitle)
                        globalSettings.ActiveTabName.Text = targetTitle;

                    if (!handoff.IsCurrentRequest(request))
                        return;

                    // The snapshot is copied before Clear, because otherwise it would be the same
                    // list. The page's own config objects are added, not clones. The site-setup
                    // check that follows can start the ambient cycle fading from them.
                    var sourceGradients = new List<Panel.GradientConfig>(root.GradientConfigs);
                    root.GradientConfigs.Clear();
                    root.GradientConfigs.AddRange(tabItems[idx].Page.Gradients);
                    root.StartGradientTransition(sourceGradients);

                    ApplySiteSetupGradientMode();

                    var currentTabItem = tabItems[idx];

                    // Shows the content that suits the tab's current access. It is ignored once
                    // another tab is selected, because license and organization events can arrive
                    // late. A blocked tab has its toggle switched off and shows the organization
                    // notice. An inactive license shows the pending overlay while a check runs,
                    // and the quota overlay with the daily-limit ETA otherwise.
                    void UpdateContent()
                    {
                        if (selectedIndex != idx)
                            return;

                        if (IsOrganizationBlocked(currentTabItem))
                        {
                            if (currentTabItem.Toggle != null)
                                TrySetToggle(currentTabItem.Toggle, false);

                            contentWrapper.SetContent(
                                QuotaOverlay.BuildOrganizationBlocked(currentTabItem.Page.Title));
                        }
                        else if (currentTabItem.License is not null && !currentTabItem.License.Active)
                        {
                            if (authService.IsLicenseCheckPending.Active)
                                contentWrapper.SetContent(LicensePendingOverlay.Build());
                            else
                                contentWrapper.SetContent(QuotaOverlay.Build(authService.DailyLimitETADate));
                        }
                        else
                        {
                            // Building content can run handlers that switch tabs, so selection is
                            // checked again before the content is shown.
                            var content = currentTabItem.EnsureContent();
                            if (selectedIndex == idx)
                                contentWrapper.SetContent(content);
                        }
                    }

                    // The organization-access handler is always attached. The license and
                    // pending-check handlers are attached only for tabs that have a license. All
                    // of them are removed at the next switch.
                    currentOrganizationAccessHandler = UpdateContent;
                    authService.OrganizationFeatureAccessChanged += currentOrganizationAccessHandler;
                    if (currentTabItem.License is not null)
                    {
                        currentLicenseBinding = currentTabItem.License;
                        currentLicenseHandler = (_, e) => UpdateContent();
                        currentLicenseBinding.PropertyChanged += currentLicenseHandler;
                        currentLicensePendingBinding = authService.IsLicenseCheckPending;
                        currentLicensePendingHandler = (_, _) => UpdateContent();
                        currentLicensePendingBinding.PropertyChanged += currentLicensePendingHandler;
                    }

                    // Applies the content once now, then, if this request is still current,
                    // repaints and hands off presentation last.
                    UpdateContent();
                    if (!handoff.IsCurrentRequest(request))
                        return;

                    root.MarkDirty();
                    StutterTrace.Emit(
                        "analysis.tab.presented",
                        idx,
                        targetTitle);
                    ApplyHandoffPresentation(idx, request);
                }

                // Captured by the button and toggle handlers built in the loop below.
                var switchTab = (Action<int, bool>)SwitchTab;

                // Builds, without showing it, the content of every tab whose toggle is on and
                // whose content has not been built yet.
                _materializeEnabledAnalysisTabs = () =>
                {
                    if (layeredRootCapture.IsDisposed)
                        return;
                    foreach (var t in tabItems)
                    {
                        if (t.Toggle?.Active == true && !t.IsContentBuilt)
                            t.EnsureContent();
                    }
                };

                // Pairs each toggle with its handler so that both can be unsubscribed on disposal.
                var toggleChangedHandlers = new List<(BooleanBinding b, System.ComponentModel.PropertyChangedEventHandler h)>();
                for (int i = 0; i < tabItems.Count; i++)
                {
                    // The for-loop variable is shared by every iteration, so capturing i directly
                    // would give every closure tabItems.Count. Each iteration copies it into its
                    // own local.
                    int captured = i;

                    var btn = new Button
                    {
                        Text = tabItems[i].Page.Title,
                        VisualStyle = Button.Style.Bordered,
                        TextAlignment = TextAlignment.Center,
                        Font = LabelFont.Small,
                        Padding = new Padding(0),
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };
                    // Clicks pass true for proceedWithoutData. Toggle-driven switches and the
                    // initial switch pass false.
                    btn.Clicked.Subscribe(_ => switchTab(captured, true));

                    if (tabItems[i].Toggle != null)
                    {
                        var toggleBinding = tabItems[captured].Toggle!;
                        // Reacts only to Active changes. A toggle turned on from outside switches
                        // to its tab, or, if that tab is already selected, releases the other
                        // toggles. A toggle turned off only refreshes the buttons and leaves the
                        // tab selected.
                        System.ComponentModel.PropertyChangedEventHandler toggleChangedHandler = (_, e) =>
                        {
                            if (e.PropertyName != "Active")
                                return;

                            if (suppressToggleNavigation)
                            {
                                UpdateMenuButtonStates();
                                return;
                            }

                            if (toggleBinding.Active)
                            {
                                if (selectedIndex != captured)
                                    switchTab(captured, false);
                                else
                                {
                                    ReleaseOtherToggles(captured);
                                    UpdateMenuButtonStates();
                                }
                            }
                            else
                            {
                                UpdateMenuButtonStates();
                            }
                        };
                        toggleChangedHandlers.Add((toggleBinding, toggleChangedHandler));
                        toggleBinding.PropertyChanged += toggleChangedHandler;
                    }

                    menuButtons.Add(btn);
                    mainLayer.Header.AddChild(btn);
                }

                // Starts or stops the ambient gradient cycle whenever site selection mode changes.
                System.ComponentModel.PropertyChangedEventHandler siteSelectionModeChangedHandler = (_, e) =>
                {
                    if (e.PropertyName == "Active")
                        ApplySiteSetupGradientMode();
                };
                ((BindableBase)globalSettings.SiteSelectionModeActive)
                    .PropertyChanged += siteSelectionModeChangedHandler;

                // On disposal, removes the site-selection and toggle handlers, stops the cycle
                // without restoring gradients, and disposes any built tab content.
                layeredRootCapture.Disposed += () =>
                {
                    ((BindableBase)globalSettings.SiteSelectionModeActive)
                        .PropertyChanged -= siteSelectionModeChangedHandler;
                    startSetupGradientCycle.Stop(false);
                    foreach (var (b, h) in toggleChangedHandlers)
                        b.PropertyChanged -= h;
                    foreach (var t in tabItems)
                        t.DisposeContent();
                };

                // The initial switch passes false for proceedWithoutData, so reopening on a saved
                // analysis tab does not mark project setup complete. Because selectedIndex is -1,
                // it takes the full switch path.
                SwitchTab(initialIndex, false);
            }
        }
    }
}
