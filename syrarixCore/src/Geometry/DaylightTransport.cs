using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using syrarix.Data;

namespace syrarix.Core.Geometry
{
    /// <summary>
    /// Optical model of a surface for daylight transport: a diffuse reflector, thin glass that
    /// only transmits, or a diffuse surface that also transmits.
    /// </summary>
    public sealed class DaylightMaterial
    {
        public enum MaterialKind { Diffuse, ThinGlass, DiffuseTransmitter }

        private DaylightMaterial(MaterialKind kind, float reflectance, float transmittance)
        {
            Kind = kind;
            Reflectance = reflectance;
            Transmittance = transmittance;
        }

        public MaterialKind Kind { get; }
        public float Reflectance { get; }
        public float Transmittance { get; }

        /// <summary>
        /// 1 for thin glass, whose reflectance follows from its transmittance; 0 for a material
        /// whose reflectance is given.
        /// </summary>
        public int GlassModel => Kind == MaterialKind.ThinGlass ? 1 : 0;

        public static DaylightMaterial Diffuse(float reflectance) => new(MaterialKind.Diffuse, reflectance, 0f);
        public static DaylightMaterial ThinGlass(float transmittance) => new(MaterialKind.ThinGlass, 0f, transmittance);
        public static DaylightMaterial DiffuseTransmitter(float reflectance, float transmittance) =>
            new(MaterialKind.DiffuseTransmitter, reflectance, transmittance);

        /// <summary>
        /// Each fraction lies in 0..1 and together they never return more light than arrives.
        /// </summary>
        public void Validate()
        {
            if (!(Reflectance >= 0f && Reflectance <= 1f))
                throw new ArgumentOutOfRangeException(nameof(Reflectance), Reflectance, "Reflectance must lie between 0 and 1.");
            if (!(Transmittance >= 0f && Transmittance <= 1f))
                throw new ArgumentOutOfRangeException(nameof(Transmittance), Transmittance, "Transmittance must lie between 0 and 1.");
            if (Reflectance + Transmittance > 1f + 1e-6f)
                throw new ArgumentOutOfRangeException(nameof(Transmittance), Reflectance + Transmittance, "Reflectance and transmittance together must not exceed 1.");
        }
    }

    /// <summary>
    /// The sky and sun of one daylight step: beam illuminance on a plane facing the sun and a
    /// sky whose luminance follows the CIE overcast gradation, scaled so the sky alone gives the
    /// diffuse horizontal illuminance.
    /// </summary>
    public sealed class DaylightEnvironment
    {
        /// <summary>
        /// Horizontal illuminance of a sky of zenith luminance 1 with the overcast gradation
        /// (1 + 2 sin a) / 3: 7π/9.
        /// </summary>
        public const float OvercastHorizontalFactor = 2.4434612f;

        public DaylightEnvironment(Vector3f sunDirection, float beamNormalIlluminance, float diffuseHorizontalIlluminance)
        {
            SunDirection = sunDirection;
            BeamNormalIlluminance = sunDirection.Z > 0f ? Math.Max(0f, beamNormalIlluminance) : 0f;
            DiffuseHorizontalIlluminance = Math.Max(0f, diffuseHorizontalIlluminance);
            ZenithLuminance = DiffuseHorizontalIlluminance / OvercastHorizontalFactor;
        }

        public Vector3f SunDirection { get; }
        public float BeamNormalIlluminance { get; }
        public float DiffuseHorizontalIlluminance { get; }
        public float ZenithLuminance { get; }

        /// <summary>
        /// A CIE standard overcast sky of the given zenith luminance and no sun.
        /// </summary>
        public static DaylightEnvironment Overcast(float zenithLuminance) =>
            new(new Vector3f(0f, 0f, -1f), 0f, zenithLuminance * OvercastHorizontalFactor);

        /// <summary>
        /// Luminance seen along a direction; the ground below the horizon gives none.
        /// </summary>
        public float SkyLuminance(Vector3f direction) =>
            direction.Z <= 0f ? 0f : ZenithLuminance * (1f + 2f * direction.Z) / 3f;
    }

    /// <summary>
    /// Paths traced per sensor and the bounce cap of one daylight run. The seed is fixed, so a run
    /// repeats its own samples.
    /// </summary>
    public sealed record DaylightRunSettings(int Samples, int MaxBounces)
    {
        public uint Seed => 0x9E3779B9u ^ (uint)Samples * 16777619u ^ (uint)MaxBounces;
    }

    /// <summary>
    /// How the irradiance atlas gathers light: sky directions per atlas point, and the radius
    /// within which a surface hit takes an atlas point's value.
    /// </summary>
    public sealed class DaylightIrradianceSettings
    {
        private DaylightIrradianceSettings(int directions, float filterRadius)
        {
            Directions = directions;
            FilterRadius = filterRadius;
        }

        public int Directions { get; }
        public float FilterRadius { get; }

        /// <summary>
        /// Quality 0 takes the default 64 directions, each further step doubles them. Null when
        /// the radius is no usable length.
        /// </summary>
        public static DaylightIrradianceSettings Resolve(int quality, float filterRadius)
        {
            if (!float.IsFinite(filterRadius) || filterRadius <= 0f || quality < 0)
                return null;
            return new DaylightIrradianceSettings(64 << Math.Min(quality, 6), filterRadius);
        }
    }

    /// <summary>
    /// The skies of an annual daylight study, built from hourly weather records.
    /// </summary>
    public static class DaylightWeatherSky
    {
        /// <summary>
        /// Lumens per watt of beam and diffuse daylight, used where a record gives radiation but
        /// no illuminance.
        /// </summary>
        private const double BeamEfficacy = 93.0;
        private const double DiffuseEfficacy = 120.0;

        /// <summary>
        /// The occupied minutes of a day as (start minute, duration) steps of the resolution; the
        /// last step is shortened to the end hour. An end hour at or before the start runs past
        /// midnight, so its minutes exceed 1440.
        /// </summary>
        public static (int Minutes, int DurationMinutes)[] OccupiedDayIntervals(int startHour, int endHour, int resolutionMinutes)
        {
            resolutionMinutes = Math.Clamp(resolutionMinutes, 1, 60);
            int start = Math.Clamp(startHour, 0, 23) * 60;
            int end = Math.Clamp(endHour, 0, 23) * 60;
            if (end <= start)
                end += 1440;
            var intervals = new List<(int, int)>();
            for (int minute = start; minute < end; minute += resolutionMinutes)
                intervals.Add((minute, Math.Min(resolutionMinutes, end - minute)));
            return intervals.ToArray();
        }

        /// <summary>
        /// Sun direction at the middle of a step of local standard time.
        /// </summary>
        public static Vector3f SunAtIntervalMidpoint(double latitude, double longitude, double utcOffsetHours,
            DateTime localStart, int durationMinutes)
        {
            var local = localStart.AddMinutes(durationMinutes / 2.0);
            var utc = DateTime.SpecifyKind(local.AddHours(-utcOffsetHours), DateTimeKind.Utc);
            return Helpers.CalculateSunVector(latitude, longitude, utc);
        }

        /// <summary>
        /// The environment of one weather record. Illuminance fields are used as given; a missing
        /// one (EPW marks them 999999) is derived from the radiation. Sample count and dew point
        /// are kept for the sky's description.
        /// </summary>
        public static DaylightEnvironment Create(HourlyWeatherData weather, Vector3f sunDirection, int dayOfYear,
            int sampleCount, double dewPointTemperatureCelsius)
        {
            double beam = IsMeasured(weather.DirectNormalIlluminance)
                ? weather.DirectNormalIlluminance
                : Math.Max(0, weather.DirectNormalRadiation) * BeamEfficacy;
            double diffuse = IsMeasured(weather.DiffuseHorizontalIlluminance)
                ? weather.DiffuseHorizontalIlluminance
                : Math.Max(0, weather.DiffuseHorizontalRadiation) * DiffuseEfficacy;
            return new DaylightEnvironment(sunDirection, (float)beam, sunDirection.Z > 0f ? (float)diffuse : 0f);
        }

        private static bool IsMeasured(double value) => value >= 0 && value < 999000;

        /// <summary>
        /// Carries the last valid dew point over records that mark it missing (99.9 in EPW).
        /// </summary>
        public sealed class DewPointHistory
        {
            private double _last = 10.0;

            public double Add(double dewPointCelsius)
            {
                if (double.IsFinite(dewPointCelsius) && dewPointCelsius > -90 && dewPointCelsius < 70)
                    _last = dewPointCelsius;
                return _last;
            }
        }
    }

    /// <summary>
    /// One batch of a progressive study: the sample indices Start .. Start + Count.
    /// </summary>
    public sealed class DaylightProgressRequest
    {
        internal DaylightProgressRequest(int start, int count, uint seed, int maxBounces)
        {
            Start = start;
            Count = count;
            Seed = seed;
            MaxBounces = maxBounces;
        }

        public int Start { get; }
        public int Count { get; }
        public uint Seed { get; }
        public int MaxBounces { get; }

        /// <summary>
        /// Cosine-weighted directions about +Z for this batch's sample indices, from a Hammersley
        /// sequence over the whole run so batches never repeat a direction.
        /// </summary>
        public Vector3f[] Directions()
        {
            var directions = new Vector3f[Count];
            for (int i = 0; i < Count; i++)
                directions[i] = OptixManager.CosineDirection(Start + i, Seed);
            return directions;
        }
    }

    /// <summary>
    /// The values of a progressive study after some of its samples, and how many.
    /// </summary>
    public sealed class DaylightProgressiveResult
    {
        public DaylightProgressiveResult(float[] values, int samples, DaylightRunSettings settings)
        {
            Values = values ?? Array.Empty<float>();
            Samples = samples;
            Bounces = settings?.MaxBounces ?? 0;
            Settings = settings;
        }

        public float[] Values { get; }
        public int Samples { get; }
        public int Bounces { get; }
        public DaylightRunSettings Settings { get; }
    }

    /// <summary>
    /// Runs a study in batches of samples. Each batch returns its own estimate per value; the
    /// running result weighs the estimates by their sample counts.
    /// </summary>
    public static class DaylightProgressive
    {
        /// <summary>
        /// Rays traced per batch across all sensors and environments.
        /// </summary>
        private const long RaysPerBatch = 1L << 22;

        public static int DirectionBatchSize(int sensorCount, int environmentCount)
        {
            long perDirection = Math.Max(1L, (long)sensorCount * Math.Max(1, environmentCount));
            return (int)Math.Clamp(RaysPerBatch / perDirection, 1L, 1024L);
        }

        public static DaylightProgressiveResult Solve(Func<DaylightProgressRequest, float[]> evaluate,
            DaylightRunSettings settings, int batchSize, Action<DaylightProgressiveResult> progress = null)
        {
            batchSize = Math.Max(1, batchSize);
            double[] sums = null;
            int done = 0;
            DaylightProgressiveResult result = new(Array.Empty<float>(), 0, settings);
            while (done < settings.Samples)
            {
                int count = Math.Min(batchSize, settings.Samples - done);
                float[] batch = evaluate(new DaylightProgressRequest(done, count, settings.Seed, settings.MaxBounces));
                sums ??= new double[batch.Length];
                if (batch.Length != sums.Length)
                    throw new InvalidOperationException("Daylight batches must return one value per sensor.");
                for (int i = 0; i < batch.Length; i++)
                    sums[i] += (double)batch[i] * count;
                done += count;
                var values = new float[sums.Length];
                for (int i = 0; i < values.Length; i++)
                    values[i] = (float)(sums[i] / done);
                result = new DaylightProgressiveResult(values, done, settings);
                progress?.Invoke(result);
            }
            return result;
        }
    }

    /// <summary>
    /// Whether an annual study keeps each sensor's traced paths (their sky escapes) and weighs
    /// them for every weather step, rather than tracing again per step.
    /// </summary>
    public static class DaylightAnnualTransport
    {
        /// <summary>
        /// Retained paths cost memory per sensor; above this many samples they are traced again
        /// for each batch of weather steps.
        /// </summary>
        public const int MaxRetainedSamples = 4096;

        public static bool SupportsRetained(DaylightRunSettings settings) =>
            settings is not null && settings.Samples <= MaxRetainedSamples;
    }

    /// <summary>
    /// Progress of a count over the weather steps, reported per batch of steps.
    /// </summary>
    public sealed class DaylightProgress
    {
        public DaylightProgress(int completedRaysPerTarget, int totalRaysPerTarget, int completedStrides, int totalStrides,
            int currentFrontierStride, int[] activeTilesByWeather)
        {
            CompletedRaysPerTarget = completedRaysPerTarget;
            TotalRaysPerTarget = totalRaysPerTarget;
            CompletedStrides = completedStrides;
            TotalStrides = totalStrides;
            CurrentFrontierStride = currentFrontierStride;
            ActiveTilesByWeather = activeTilesByWeather ?? Array.Empty<int>();
        }

        public int CompletedRaysPerTarget { get; }
        public int TotalRaysPerTarget { get; }
        public int CompletedStrides { get; }
        public int TotalStrides { get; }
        public int CurrentFrontierStride { get; }
        public int[] ActiveTilesByWeather { get; }
    }

    /// <summary>
    /// Progress of a spatial study: where the level stands in the weather and, for a tile that
    /// finished, the occupied minutes per target of its sensors.
    /// </summary>
    public class DaylightAnnualSpatialProgress
    {
        public int Stride { get; init; }
        public int LevelIndex { get; init; }
        public int TotalLevels { get; init; }
        public int TotalWeather { get; init; }
        public int CompletedWeather { get; init; }
        public double TotalDuration { get; init; }
        public double ProcessedDuration { get; init; }
        public bool IsLevelComplete { get; init; }
        public int TotalSensors { get; init; }
        public IReadOnlyList<int> OriginalSensorIndices { get; init; } = Array.Empty<int>();
        public IReadOnlyList<IReadOnlyList<double>> TileCounts { get; init; } = Array.Empty<IReadOnlyList<double>>();
    }

    /// <summary>
    /// A count's progress in the form of a spatial study's: weather steps no tile is active for
    /// any more count as completed.
    /// </summary>
    public sealed class DaylightCountProgress : DaylightAnnualSpatialProgress
    {
        public DaylightCountProgress(int completedRaysPerTarget, int totalRaysPerTarget, int completedStrides,
            int totalStrides, uint currentFrontierStride, int[] activeTilesByWeather)
        {
            CompletedRaysPerTarget = completedRaysPerTarget;
            TotalRaysPerTarget = totalRaysPerTarget;
            CompletedStrides = completedStrides;
            TotalStrides = totalStrides;
            Stride = (int)currentFrontierStride;
            var active = activeTilesByWeather ?? Array.Empty<int>();
            TotalWeather = active.Length;
            CompletedWeather = active.Count(tiles => tiles == 0);
        }

        public int CompletedRaysPerTarget { get; }
        public int TotalRaysPerTarget { get; }
        public int CompletedStrides { get; }
        public int TotalStrides { get; }
    }

    /// <summary>
    /// One tile a spatial study submitted: its level stride and original sensor indices.
    /// </summary>
    public sealed record DaylightCountTileSchedule(int Stride, int LevelIndex, int[] OriginalSensorIndices, double Milliseconds);

    /// <summary>
    /// Sensors a spatial study solved and the paths it traced for them.
    /// </summary>
    public sealed record DaylightTexelStatistics(int Sensors, int SolvedSensors, long TracedPaths, long EscapedPaths);

    /// <summary>
    /// How a side's counts were produced; a reason is given when the retained estimator could not
    /// be used and paths were traced per weather batch.
    /// </summary>
    public sealed record DaylightCountProvenance(bool Retained, int Samples, int MaxBounces, string EstimatorFallbackReason);

    /// <summary>
    /// Completion of a side's counts: sensors counted, weather steps and minutes processed.
    /// </summary>
    public sealed record DaylightCountCompletionStatistics(int CompletedSensors, int TotalSensors, int CompletedWeather,
        int TotalWeather, double ProcessedMinutes, double TotalMinutes);

    /// <summary>
    /// Coarse-to-fine order of a sensor grid: level strides 8, 4, 2 and 1 over each mesh's bitmap
    /// columns and rows. A level adds the sensors whose column and row are multiples of its stride
    /// and not of any coarser one. Until a sensor is solved it shows the nearest solved sensor of
    /// the same mesh and surface patch.
    /// </summary>
    public sealed class DaylightSpatialSamplePlan
    {
        public static readonly int[] LevelStrides = { 8, 4, 2, 1 };

        private readonly int[] _mesh;
        private readonly int[] _x;
        private readonly int[] _y;
        private readonly int[] _components;
        private readonly Dictionary<int, int[]> _levels = new();

        private DaylightSpatialSamplePlan(int[] mesh, int[] x, int[] y, int[] components)
        {
            _mesh = mesh;
            _x = x;
            _y = y;
            _components = components;
            var levels = LevelStrides.ToDictionary(stride => stride, _ => new List<int>());
            for (int i = 0; i < mesh.Length; i++)
                levels[LevelStride(x[i], y[i])].Add(i);
            foreach (var pair in levels)
                _levels[pair.Key] = pair.Value.ToArray();
        }

        public int SensorCount => _mesh.Length;
        public IReadOnlyList<int> Strides => LevelStrides;

        /// <summary>
        /// Valid indices walk each mesh's bitmap column by column, so index / height is the column
        /// and index % height the row.
        /// </summary>
        public static DaylightSpatialSamplePlan Create(uint[] meshCounts, uint[] validIndices, int[] widths, int[] heights,
            int[] components)
        {
            int total = (int)meshCounts.Sum(count => (long)count);
            if (validIndices.Length < total || components.Length < total)
                throw new ArgumentException("The plan needs a valid index and a component for every sensor.");
            var mesh = new int[total];
            var x = new int[total];
            var y = new int[total];
            int offset = 0;
            for (int m = 0; m < meshCounts.Length; m++)
            {
                int height = Math.Max(1, heights[m]);
                for (int k = 0; k < meshCounts[m]; k++, offset++)
                {
                    mesh[offset] = m;
                    x[offset] = (int)(validIndices[offset] / height);
                    y[offset] = (int)(validIndices[offset] % height);
                }
            }
            return new DaylightSpatialSamplePlan(mesh, x, y, components.Take(total).ToArray());
        }

        public IReadOnlyList<int> GetLevelSensorIndices(int stride) =>
            _levels.TryGetValue(stride, out var sensors) ? sensors : Array.Empty<int>();

        /// <summary>
        /// The solved sensor that stands in for an unsolved one at this stride: the closest of the
        /// same mesh and component, else -1.
        /// </summary>
        public int GetDisplayOwner(int index, int stride, bool[] solved)
        {
            int best = -1;
            long bestDistance = long.MaxValue;
            long reach = (long)stride * stride * 2;
            for (int other = 0; other < _mesh.Length; other++)
            {
                if (!solved[other] || _mesh[other] != _mesh[index] || _components[other] != _components[index])
                    continue;
                long dx = _x[other] - _x[index], dy = _y[other] - _y[index];
                long distance = dx * dx + dy * dy;
                if (distance <= reach && distance < bestDistance)
                {
                    best = other;
                    bestDistance = distance;
                }
            }
            return best;
        }

        private static int LevelStride(int x, int y)
        {
            foreach (int stride in LevelStrides)
                if (x % stride == 0 && y % stride == 0)
                    return stride;
            return 1;
        }
    }

    /// <summary>
    /// An annual study of one receiver side solved level by level of its sample plan. Each level's
    /// sensors are traced once (their sky escapes kept) and then counted over every weather step;
    /// the finished tile is reported with the minutes each sensor met each target.
    /// </summary>
    public sealed class DaylightAnnualSpatialStudy : IDisposable
    {
        private readonly OptixManager _optix;
        private readonly Vector3f[] _points;
        private readonly Vector3f[] _normals;
        private readonly DaylightEnvironment[] _environments;
        private readonly double[] _durations;
        private readonly float[] _thresholds;
        private readonly DaylightRunSettings _settings;
        private readonly DaylightSpatialSamplePlan _plan;
        private readonly Action<DaylightAnnualSpatialProgress> _progress;
        private readonly CancellationToken _cancellationToken;
        private readonly float _albedo;
        private readonly float _rayOffset;
        private readonly uint[] _selfIds;
        private readonly Action _checkCancellation;
        private readonly Action<DaylightCountProvenance> _provenance;
        private readonly Action<DaylightCountCompletionStatistics> _completionStatistics;
        private readonly Action<int, DaylightCountTileSchedule> _submittedTile;
        private readonly List<(string Name, double Minutes)> _phases = new();
        private int _levelIndex = -1;
        private int _solved;
        private long _traced;
        private long _escaped;

        public DaylightAnnualSpatialStudy(OptixManager optix, Vector3f[] points, Vector3f[] normals,
            DaylightEnvironment[] environments, double[] durations, float[] thresholds, DaylightRunSettings settings,
            DaylightSpatialSamplePlan plan, Action<DaylightAnnualSpatialProgress> progress,
            CancellationToken cancellationToken = default, float lightTransmittance = 0.5f, float transmittanceThreshold = 1e-5f,
            uint[] selfIds = null, uint[] faceIds = null, Action checkCancellation = null, int maximumEnvironments = 0,
            Action<DaylightCountProvenance> provenance = null,
            Action<DaylightCountCompletionStatistics> completionStatistics = null,
            Action<int, DaylightCountTileSchedule> submittedTile = null)
        {
            _optix = optix;
            _points = points;
            _normals = normals;
            _environments = environments;
            _durations = durations;
            _thresholds = thresholds;
            _settings = settings;
            _plan = plan;
            _progress = progress;
            _cancellationToken = cancellationToken;
            _albedo = lightTransmittance;
            _rayOffset = transmittanceThreshold;
            _selfIds = selfIds;
            _checkCancellation = checkCancellation;
            _provenance = provenance;
            _completionStatistics = completionStatistics;
            _submittedTile = submittedTile;
            _provenance?.Invoke(new DaylightCountProvenance(true, settings.Samples, settings.MaxBounces, null));
        }

        public DaylightTexelStatistics TexelStatistics => new(_points.Length, _solved, _traced, _escaped);
        public IReadOnlyList<(string Name, double Minutes)> ConstructionPhases => _phases;
        public string Diagnostics => $"{_solved}/{_points.Length} sensors, {_traced} paths, {_escaped} to the sky";
        public (string Step, double Ms)[] Startup => _phases.Select(phase => (phase.Name, phase.Minutes * 60000.0)).ToArray();

        /// <summary>
        /// Solves the sensors the plan adds at this stride, as one tile.
        /// </summary>
        public void AdvanceLevel(int stride)
        {
            _levelIndex++;
            var started = System.Diagnostics.Stopwatch.StartNew();
            var sensors = _plan.GetLevelSensorIndices(stride).ToArray();
            double totalMinutes = _durations.Sum();
            var tileCounts = new double[_thresholds.Length][];
            for (int t = 0; t < tileCounts.Length; t++)
                tileCounts[t] = new double[sensors.Length];
            for (int local = 0; local < sensors.Length; local++)
            {
                _checkCancellation?.Invoke();
                _cancellationToken.ThrowIfCancellationRequested();
                int sensor = sensors[local];
                var escapes = _optix.TraceDaylightEscapes(_points[sensor], _normals[sensor], _settings.Samples,
                    _settings.MaxBounces, _albedo, _settings.Seed ^ (uint)sensor, _rayOffset);
                _traced += _settings.Samples;
                _escaped += escapes.Length;
                for (int e = 0; e < _environments.Length; e++)
                {
                    float illuminance = _optix.DaylightIlluminance(_points[sensor], _normals[sensor], escapes,
                        _environments[e], _rayOffset);
                    for (int t = 0; t < _thresholds.Length; t++)
                        if (illuminance >= _thresholds[t])
                            tileCounts[t][local] += _durations[e];
                }
            }
            _solved += sensors.Length;
            _phases.Add(($"level {stride}", started.Elapsed.TotalMinutes));
            _submittedTile?.Invoke(_levelIndex, new DaylightCountTileSchedule(stride, _levelIndex, sensors, started.Elapsed.TotalMilliseconds));
            if (sensors.Length > 0)
                _progress?.Invoke(new DaylightAnnualSpatialProgress
                {
                    Stride = stride,
                    LevelIndex = _levelIndex,
                    TotalLevels = DaylightSpatialSamplePlan.LevelStrides.Length,
                    TotalWeather = _environments.Length,
                    CompletedWeather = _environments.Length,
                    TotalDuration = totalMinutes,
                    ProcessedDuration = totalMinutes,
                    TotalSensors = _points.Length,
                    OriginalSensorIndices = sensors,
                    TileCounts = tileCounts.Select(row => (IReadOnlyList<double>)row).ToArray(),
                });
            _progress?.Invoke(new DaylightAnnualSpatialProgress
            {
                Stride = stride,
                LevelIndex = _levelIndex,
                TotalLevels = DaylightSpatialSamplePlan.LevelStrides.Length,
                TotalWeather = _environments.Length,
                CompletedWeather = _environments.Length,
                TotalDuration = totalMinutes,
                ProcessedDuration = totalMinutes,
                TotalSensors = _points.Length,
                IsLevelComplete = true,
            });
            _completionStatistics?.Invoke(new DaylightCountCompletionStatistics(_solved, _points.Length,
                _environments.Length, _environments.Length, totalMinutes, totalMinutes));
        }

        public void Dispose()
        {
        }
    }
}
