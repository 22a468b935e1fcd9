/*
 * Draws a swarm of particles that reacts to voice, coloured and shaped by which party is speaking.
 * The microphone service and UpdateIntensity feed intensity values under a shared lock, and
 * UpdateAnimation reads them once per frame. UpdateAnimation smooths the level and runs a small
 * Neutral/User/AI state machine, with a hangover so AI speech persists briefly. It then integrates
 * swirl, wave and radial spring forces for every particle, and Draw renders the particles as
 * alpha-faded circles. Particles are created lazily in Arrange from the arranged bounds; until
 * then UpdateAnimation and Draw do nothing with them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using syrarix.UI.Core.Common;
using syrarix.UI.Core.Services;

namespace syrarix.UI.Core
{
    public class VoiceRadialAnimation : Control
    {
        /// <summary>
        /// A mutable per-particle record, updated in place each frame; Position and Velocity are
        /// struct fields changed directly through X and Y.
        /// </summary>
        private class Particle
        {
            public SKPoint Position;
            public SKPoint Velocity;
            public SKColor BaseColor;
            /// <summary>
            /// Seconds since respawn; a negative value is a staggered start during which the
            /// particle neither moves nor draws.
            /// </summary>
            public float Age;
            public float MaxAge;
            public float Size;
            /// <summary>
            /// Drawn from the range −2 to 2. It scales the particle's target radius by (1 +
            /// offset), and in Neutral it also picks the particle's grey shade.
            /// </summary>
            public float RadialOffset;
            public float BaseAlpha;
        }

        /// <summary>
        /// Wrapped by 10000 in UpdateAnimation to keep the float's precision usable for the flow
        /// phase.
        /// </summary>
        private float _animationTime = 0f;
        private bool _isAnimating = false;
        private List<Particle> _particles;
        private Random _rnd = new Random();
        private const int MAX_PARTICLES = 1500; // Swarm
        /// <summary>
        /// Guards the intensities and the idle request, which are written by the microphone
        /// callback and public methods and read by UpdateAnimation.
        /// </summary>
        private object _audioLock = new object();
        private MicrophoneService? _micService;
        /// <summary>
        /// The larger of the microphone and AI levels; it is recomputed on every write to either
        /// one.
        /// </summary>
        private float _targetIntensity = 0f;
        private float _currentIntensity = 0f;
        private float _micIntensity = 0f;
        private float _aiIntensity = 0f;
        private bool _isAiSpeaking = false;
        /// <summary>
        /// Counts down from AI_HANGOVER_DURATION after the last AI sample above 0.01; the state
        /// stays AI while it is above zero.
        /// </summary>
        private float _aiHangoverTimer = 0f;
        private const float AI_HANGOVER_DURATION = 0.5f; // Seconds to persist state after audio
        /// <summary>
        /// Relays each raw audio buffer from the microphone service unchanged.
        /// </summary>
        public event Action<byte[]>? OnAudioData;

        private readonly SKColor[] _userPalette = new[] {
            SKColor.Parse("#FFFFFF"), 
            SKColor.Parse("#F0FDFF"), 
            SKColor.Parse("#E0F7FA"), 
            SKColor.Parse("#B2EBF2"), 
            SKColor.Parse("#84FFFF"), 
            SKColor.Parse("#4DD0E1"), 
            SKColor.Parse("#26C6DA"), 
            SKColor.Parse("#00BCD4") 
        };

        private readonly SKColor[] _aiPalette = new[] {
            SKColor.Parse("#FFF0F5"), // Lavender Blush
            SKColor.Parse("#FBCFE8"), // Pink 200
            SKColor.Parse("#F472B6"), // Pink 400
            SKColor.Parse("#DB2777"), // Pink 600
            SKColor.Parse("#BE185D"), // Pink 700
            SKColor.Parse("#831843"), // Pink 900
            SKColor.Parse("#A21CAF"), // Fuchsia 700 (Pop)
            SKColor.Parse("#FCE7F3"), // Pink 50
        };

        private SKColor[] _currentPalette;
        private VoiceAnimationState _currentState = VoiceAnimationState.Neutral;
        /// <summary>
        /// Ramps from 0 to 1 in Neutral and drives how far the idle cloud spreads; it is reset to 0
        /// on any state change and outside Neutral.
        /// </summary>
        private float _idleExpansion = 0f;
        /// <summary>
        /// Set by SetAiResponseComplete and cleared once Neutral is reached or when user speech
        /// interrupts.
        /// </summary>
        private bool _wantsToGoIdle = false;

        /// <summary>
        /// Construction already starts microphone streaming and registers with AnimationManager,
        /// before any layout has happened.
        /// </summary>
        public VoiceRadialAnimation()
        {
            _currentPalette = _userPalette;
            StartAnimation();
        }

        public void UpdateIntensity(float intensity)
        {
            lock (_audioLock)
            {
                // Scales the AI level by 0.35 and clamps it, so 2.0 becomes 0.7 and 4.0 would be
                // 1.4, clamped to 1.
                _aiIntensity = Math.Clamp(intensity * 0.35f, 0f, 1f);
                _targetIntensity = Math.Max(_micIntensity, _aiIntensity);
            }
        }

        /// <summary>
        /// The _isAnimating guard keeps repeated calls from restarting streaming or registering
        /// twice.
        /// </summary>
        public void StartAnimation()
        {
            if (!_isAnimating)
            {
                _isAnimating = true;
                
                InitMicService();
                _micService!.StartStreaming();

                AnimationManager.Register(this);
                NeedsAnimation?.Invoke();
            }
        }

        /// <summary>
        /// Leaves the microphone service alive, so a later StartAnimation reuses it and its
        /// handlers.
        /// </summary>
        public void StopAnimation()
        {
            if (_isAnimating)
            {
                _isAnimating = false;
                _micService?.StopStreaming();
                AnimationManager.Unregister(this);
            }
        }

        /// <summary>
        /// Creates the service once, so each handler is attached only once across stop and start
        /// cycles.
        /// </summary>
        private void InitMicService()
        {
             if (_micService != null) return;

             _micService = new MicrophoneService();
             _micService.OnIntensityChanged += (intensity) =>
             {
                 lock (_audioLock)
                 {
                     _micIntensity = intensity;
                     _targetIntensity = Math.Max(_micIntensity, _aiIntensity);
                 }
             };
             _micService.OnAudioData += (buffer) => 
             {
                 OnAudioData?.Invoke(buffer);
             };
        }

        /// <summary>
        /// Stops streaming and unregisters before disposing the service; nulling it makes a later
        /// StopAnimation skip it.
        /// </summary>
        public override void Dispose()
        {
            StopAnimation();
            _micService?.Dispose();
            _micService = null;
            base.Dispose();
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            var width = availableSize.Width;
            var height = availableSize.Height;

            // Without a usable size, such as infinite or non-positive, the control asks for a 200
            // × 200 area.
            if (float.IsInfinity(width) || width <= 0) width = 200f;
            if (float.IsInfinity(height) || height <= 0) height = 200f;

            DesiredSize = new SizeF(width, height);
        }

        public override void Arrange(RectangleF finalRect)
        {
            base.Arrange(finalRect);
            
            // Particles are built only on the first arrange, sized from Bounds after the base
            // call; later arranges keep the existing set.
            if (_particles == null || _particles.Count == 0)
            {
                InitParticles();
            }
            
            if (_isAnimating)
            {
                NeedsAnimation?.Invoke();
            }
        }

        private void InitParticles()
        {
            _particles = new List<Particle>(MAX_PARTICLES);
            var w = Bounds.Width > 0 ? Bounds.Width : 200f;
            var h = Bounds.Height > 0 ? Bounds.Height : 200f;

            for (int i = 0; i < MAX_PARTICLES; i++)
            {
                _particles.Add(CreateParticle(w, h));
            }
        }

        /// <summary>
        /// Spawns inside a central disk of 5% of the smaller side, 10 px for a 200 × 200 area. The
        /// square root of the random value spreads points evenly over the disk's area rather than
        /// crowding the centre.
        /// </summary>
        private Particle CreateParticle(float w, float h)
        {
            var p = new Particle();
            var cx = w / 2f;
            var cy = h / 2f;

            var angle = (float)(_rnd.NextDouble() * Math.PI * 2);
            var spawnRadius = Math.Min(w, h) * 0.05f;
            var dist = (float)Math.Sqrt(_rnd.NextDouble()) * spawnRadius;

            p.Position = new SKPoint(
                cx + (float)Math.Cos(angle) * dist,
                cy + (float)Math.Sin(angle) * dist
            );
            
            p.Velocity = SKPoint.Empty;
            p.MaxAge = 0.5f + (float)_rnd.NextDouble() * 1.0f;
            // An age past MaxAge makes the first UpdateAnimation respawn every particle with
            // state-specific settings.
            p.Age = p.MaxAge + 1f; // Force respawn in UpdateAnimation
            p.Size = 0.4f + (float)_rnd.NextDouble() * 2.2f;
            p.RadialOffset = (float)(_rnd.NextDouble() - 0.5) * 4.0f;
            p.BaseColor = _currentPalette[_rnd.Next(_currentPalette.Length)];
            p.BaseAlpha = 0.3f + (float)_rnd.NextDouble() * (1.0f - 0.3f);

            return p;
        }

        /// <summary>
        /// Only records the request; UpdateAnimation acts on it once the AI hangover has ended and
        /// the smoothed level is at or below 0.05.
        /// </summary>
        public void SetAiResponseComplete()
        {
            lock (_audioLock)
            {
                _wantsToGoIdle = true;
            }
        }


        /// <summary>
        /// Returns true on every frame while animating, including before particles exist; returns
        /// false only after StopAnimation.
        /// </summary>
        public override bool UpdateAnimation(float deltaTime)
        {
            if (!_isAnimating) return false;

            _animationTime += deltaTime;
            if (_animationTime > 10000.0f) _animationTime -= 10000.0f;

            if (_particles == null) return true;

            var w = Bounds.Width;
            var h = Bounds.Height;
            var cx = w / 2f;
            var cy = h / 2f;

            // --- Intensity Smoothing & State Machine ---
            float rawAi;
            lock (_audioLock) { rawAi = _aiIntensity; }

            // Update AI Hangover (Hysteresis)
            if (rawAi > 0.01f)
            {
                // Hysteresis: each AI sample above 0.01 resets the timer to 0.5 s, and quiet
                // frames count it down, so short gaps in AI audio keep the AI state.
                _aiHangoverTimer = AI_HANGOVER_DURATION;
            }
            else
            {
                _aiHangoverTimer -= deltaTime;
            }
            
            // AI is considered "Speaking" if volume is high OR we are in hangover
            bool aiSpeaking = _aiHangoverTimer > 0f;

            float targetInt;
            lock (_audioLock) { targetInt = _targetIntensity; }
            // Rises fast and falls slower: at 60 frames per second deltaTime × 60 is about 1,
            // reaching the target at once, while deltaTime × 18 is about 0.3 of the gap per frame.
            if (targetInt > _currentIntensity)
                _currentIntensity = Helpers.Lerp(_currentIntensity, targetInt, deltaTime * 60f);
            else
                _currentIntensity = Helpers.Lerp(_currentIntensity, targetInt, deltaTime * 18f);

            // Snaps tiny residual levels to zero, so the voice-mode springs settle fully at rest.
            if (_currentIntensity < 0.03f) _currentIntensity = 0f;

            float intensity = _currentIntensity;

            // --- State Detection ---
            // 1. If AI is speaking (hangover active), force AI state.
            // 2. If AI stops but user speaks > threshold, switch to User.
            // 3. Only switch to Neutral if we have explicitly been told to idle (completion).
            
            var nextState = _currentState;
            // Without an idle request, silence keeps the previous state, so User or AI visuals
            // persist until SetAiResponseComplete.
            if (aiSpeaking)
            {
                nextState = VoiceAnimationState.AI;
            }
            else if (intensity > 0.05f)
            {
                // User voice detected
                nextState = VoiceAnimationState.User;
                // Cancel any pending idle request since user interrupted
                lock(_audioLock) { _wantsToGoIdle = false; }
            }
            else
            {
                 // No voice, no hangover. Check if we should transition to Neutral.
                 bool idleRequested;
                 lock(_audioLock) { idleRequested = _wantsToGoIdle; }

                 if (idleRequested)
                 {
                     nextState = VoiceAnimationState.Neutral;
                 }
            }

            if (_currentState != nextState)
            {
                _currentState = nextState;
                // Reset idle flag once Neutral is reached
                if (_currentState == VoiceAnimationState.Neutral) 
                {
                    lock(_audioLock) { _wantsToGoIdle = false; }
                }
                
                if (_currentState == VoiceAnimationState.AI)
                {
                    _currentPalette = _aiPalette;
                    // Recolours every particle at once on entering AI or User. Random.Shared is
                    // used here because Parallel.ForEach runs on several threads.
                    Parallel.ForEach(_particles, p => p.BaseColor = _currentPalette[Random.Shared.Next(_currentPalette.Length)]);
                    _idleExpansion = 0f;
                }
                else if (_currentState == VoiceAnimationState.User)
                {
                    _currentPalette = _userPalette;
                    Parallel.ForEach(_particles, p => p.BaseColor = _currentPalette[Random.Shared.Next(_currentPalette.Length)]);
                    _idleExpansion = 0f;
                }
                else if (_currentState == VoiceAnimationState.Neutral)
                {
                    _idleExpansion = 0f;
                }
            }
            
            // Idle Expansion
            if (_currentState == VoiceAnimationState.Neutral)
            {
                 // Grows 0.8 per second, so the idle cloud reaches full size after 1.25 s in
                 // Neutral.
                 _idleExpansion += deltaTime * 0.8f; 
                 if (_idleExpansion > 1f) _idleExpansion = 1f;
            }
            else
            {
                _idleExpansion = 0f;
            }

            _isAiSpeaking = aiSpeaking;

            // --- Presets ---
            float minRadius;
            float voiceRadius;
            float speedMult;

            if (_currentState == VoiceAnimationState.Neutral)
            {
                minRadius = 1.0f;
                // In Neutral the cloud radius eases out to 35% of the smaller side, for example 70
                // px in a 200 × 200 area.
                voiceRadius = (Math.Min(w, h) * 0.35f) * Helpers.ApplyEasing(_idleExpansion, EasingType.EaseOutCubic);
                speedMult = 0.3f;
            }
            else
            {
                minRadius = Math.Min(w, h) * 0.01f; // Sharp center in voice mode
                voiceRadius = Math.Min(w, h) * 0.45f; 
                // The speed multiplier grows steeply with level; at intensity 0.5 it is 0.85 + 4 =
                // 4.85.
                speedMult = 0.85f + (intensity * 8.0f); // Very fast for voice
            }

            bool respawn = true;
            // The flow phase advances 1.5× in Neutral and 4× in voice states, so waves move faster
            // while someone speaks.
            float flowTime = _animationTime * (_currentState == VoiceAnimationState.Neutral ? 1.5f : 4.0f);

            foreach (var p in _particles)
            {
                p.Age += deltaTime;

                // Per-particle respawn
                if (p.Age >= p.MaxAge)
                {
                    if (respawn)
                    {
                        // Respawn: toroidal fill
                        p.Age = -(float)(_rnd.NextDouble() * 0.2f); // Slight stagger
                        // Neutral respawns anywhere within the current cloud radius, while voice
                        // states respawn from the small central disk and are pushed outward.
                        var angle = (float)(_rnd.NextDouble() * Math.PI * 2);
                        float spawnDist;
                        if (_currentState == VoiceAnimationState.Neutral) spawnDist = (float)Math.Sqrt(_rnd.NextDouble()) * voiceRadius;
                        else spawnDist = (float)Math.Sqrt(_rnd.NextDouble()) * (Math.Min(w, h) * 0.05f);
                        
                        p.Position = new SKPoint(
                            cx + (float)Math.Cos(angle) * spawnDist,
                            cy + (float)Math.Sin(angle) * spawnDist
                        );

                        // Scatter
                        if (_currentState == VoiceAnimationState.Neutral)
                        {
                             // Neutral gives gentle velocities of ±2 and long lives of 1.5–4 s;
                             // voice states give ±7 and short lives of 0.5–1.5 s, which keeps the
                             // swarm churning.
                             p.Velocity = new SKPoint((float)(_rnd.NextDouble() - 0.5) * 4.0f, (float)(_rnd.NextDouble() - 0.5) * 4.0f);
                             p.MaxAge = 1.5f + (float)_rnd.NextDouble() * 2.5f;
                        }
                        else
                        {
                             p.Velocity = new SKPoint((float)(_rnd.NextDouble() - 0.5) * 14.0f, (float)(_rnd.NextDouble() - 0.5) * 14.0f);
                             p.MaxAge = 0.5f + (float)_rnd.NextDouble() * 1.0f;
                        }
                        if (_currentState == VoiceAnimationState.Neutral)
                        {
                            p.BaseColor = SKColors.White; // Temporary setup, will be overridden
                        }
                        else
                        {
                            p.BaseColor = _currentPalette[_rnd.Next(_currentPalette.Length)];
                        }
                        p.BaseAlpha = 0.3f + (float)_rnd.NextDouble() * (1.0f - 0.3f);
                    }
                    else
                    {
                        p.Age = p.MaxAge + 1f; // Stay sleeping
                        continue;
                    }
                }

                if (p.Age < 0) continue;

                // --- Flow Math ---
                float dx = p.Position.X - cx;
                float dy = p.Position.Y - cy;
                // The 0.01 keeps the divisions below finite for a particle at the exact centre.
                float dist = (float)Math.Sqrt(dx * dx + dy * dy) + 0.01f;

                // Target Radius
                float targetR = Helpers.Lerp(minRadius, voiceRadius, intensity) * (1.0f + p.RadialOffset);
                // Example: 200 × 200 at intensity 0.5 lerps from 2 to 90 to give 46, and an offset
                // of 0.5 makes the target 69 px. In Neutral the target equals the current
                // distance.
                if (_currentState == VoiceAnimationState.Neutral) targetR = dist; // No boundary in Neutral
                
                // Orthogonal Flow
                float nx = -dy / dist;
                // The unit vector perpendicular to the radius; flowMag along it gives the swirl
                // around the centre.
                float ny = dx / dist;

                float flowMag;
                if (_currentState == VoiceAnimationState.Neutral)
                    flowMag = 15.0f; // Higher baseline satisfying smooth swirl
                else
                    flowMag = 55.0f + (intensity * 120.0f);

                float flowScale = 0.05f;
                // A sinusoidal field over position and time adds wave-like sideways displacement,
                // scaled by tangMag.
                float flowX = (float)Math.Sin(p.Position.Y * flowScale + flowTime * 5.0f);
                float flowY = (float)Math.Cos(p.Position.X * flowScale + flowTime * 5.0f);

                float tangMag;
                if (_currentState == VoiceAnimationState.Neutral)
                    tangMag = 5.0f; // Higher organic displacement for visible waves
                else
                    tangMag = 45.0f + (intensity * 140.0f);

                // Positive forceR pushes outward along the radius and negative pulls inward,
                // because it is multiplied by the outward unit vector.
                float forceR = 0f;
                
                if (_currentState == VoiceAnimationState.Neutral)
                {
                    // Neutral pulls only particles beyond the cloud radius, with a strength of 2
                    // per pixel of overshoot.
                    if (dist > voiceRadius) forceR = (voiceRadius - dist) * 2.0f; 
                }
                else
                {
                    // Far strays get a constant inward push. Otherwise particles spring toward
                    // targetR, more softly from outside (8) than inside (15) while voice is
                    // present, and stiffly (25) when the level is quiet.
                    if (dist > voiceRadius * 2.5f) forceR = -5.0f;
                    else if (intensity > 0.03f)
                    {
                        if (dist > targetR) forceR = (targetR - dist) * 8.0f;
                        else forceR = (targetR - dist) * 15.0f;
                    }
                    else forceR = (targetR - dist) * 25.0f; 
                }

                // Combined Effective Flow
                float ax = (nx * flowMag) + (flowX * tangMag) + ((dx / dist) * forceR);
                // Forces are summed, scaled by deltaTime into the velocity, and damped by 0.92
                // once per frame.
                float ay = (ny * flowMag) + (flowY * tangMag) + ((dy / dist) * forceR);

                p.Velocity.X += ax * deltaTime;
                p.Velocity.Y += ay * deltaTime;

                // Friction
                p.Velocity.X *= 0.92f;
                p.Velocity.Y *= 0.92f;

                // speedMult scales only the displacement, not the stored velocity, so state
                // changes alter speed at once.
                p.Position.X += p.Velocity.X * deltaTime * speedMult;
                p.Position.Y += p.Velocity.Y * deltaTime * speedMult;
            }

            MarkDirty();
            NeedsAnimation?.Invoke();
            return true;
        }

        public override void Draw(SKCanvas canvas)
        {
            if (!Visible || Bounds.Width <= 0 || Bounds.Height <= 0) return;

            if (_isAnimating)
            {
                // Re-registers on every frame while animating, so the control keeps receiving
                // updates.
                AnimationManager.Register(this);
                NeedsAnimation?.Invoke();
            }

            if (_particles == null) return;

            var cx = Bounds.Width / 2f;
            var cy = Bounds.Height / 2f;
            // Voice-state fading uses 0.6 of the larger side, for example 120 px in a 200 × 200
            // area.
            var maxRadius = Math.Max(Bounds.Width, Bounds.Height) * 0.6f;

            using (var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                BlendMode = SKBlendMode.SrcOver
            })
            {
                foreach (var p in _particles)
                {
                    // Sleeping particles (age beyond MaxAge) and staggered particles (negative
                    // age) are skipped.
                    if (p.Age < 0 || p.Age > p.MaxAge) continue;

                    // Fade at start/end
                    float alphaMult = 1.0f;
                    // Fades in over the first 0.2 s and out over the last 0.5 s; with MaxAge 1.0
                    // and Age 0.7 the multiplier is 0.6.
                    if (p.Age < 0.2f) alphaMult = p.Age / 0.2f;
                    else if (p.Age > p.MaxAge - 0.5f) alphaMult = (p.MaxAge - p.Age) / 0.5f;

                    // Clip only if particle escapes way beyond the perimeter
                    float dx = p.Position.X - cx;
                    float dy = p.Position.Y - cy;
                    float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                    
                    // In voice mode, we still want a boundary but it should be fluid
                    if (_currentState != VoiceAnimationState.Neutral && dist > maxRadius * 1.5f)
                    {
                        // Fades linearly from 1.5× to 2.5× maxRadius; with maxRadius 120, a
                        // particle at 240 px keeps half its alpha.
                        float clipStart = maxRadius * 1.5f;
                        float clipEnd = maxRadius * 2.5f;
                        alphaMult *= 1.0f - (dist - clipStart) / (clipEnd - clipStart);
                    }

                    if (alphaMult <= 0) continue;

                    var color = p.BaseColor;
                    if (_currentState == VoiceAnimationState.Neutral)
                    {
                        // Grayscale shades
                        var lightness = 40f + (Math.Abs(p.RadialOffset) * 100f) % 50f;
                        // Neutral ignores BaseColor and uses a grey with lightness 40 plus
                        // (|offset| × 100 mod 50); an offset of 1.3 gives 40 + 30 = 70.
                        color = SKColor.FromHsl(0f, 0f, lightness);
                    }

                    // The peak alpha is 153 scaled by the fade and the particle's BaseAlpha, for
                    // example 153 × 1 × 0.5 = 76.5, cast to 76. Neutral is 10% brighter, clamped
                    // to the byte range.
                    var baseAlpha = 153f * alphaMult * p.BaseAlpha;
                    if (_currentState == VoiceAnimationState.Neutral) baseAlpha *= 1.1f;
                    var alpha = (byte)Math.Clamp(baseAlpha, 0f, 255f);
                    paint.Color = color.WithAlpha(alpha);

                    canvas.DrawCircle(p.Position, p.Size, paint);
                }
            }

            IsDirty = false; 
        }

        /// <summary>
        /// Neutral is the idle cloud, User the cyan voice swarm, and AI the pink swarm held by the
        /// hangover.
        /// </summary>
        private enum VoiceAnimationState { Neutral, User, AI }
    }
}
