/*
 * Tracks one usage session at a time and hands it off for upload when it ends. Start resets the
 * usage and AI token counters, creates a SessionInfo with a UTC start time and the current IP, and
 * starts a background resend of cached sessions. Stop detaches the session, fills in location,
 * license and hardware details, snapshots the counters, computes an active duration and resets the
 * counters. It then starts a background task that fills a missing place name, uploads the session
 * and finally uploads pending assistant traces.
 */
using syrarix.Data;
using syrarix.UI.Core;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Resources;

namespace syrarix.Telemetry
{
    /// <summary>
    /// Session record filled by SessionMonitor and serialized by SessionUploader. Each new instance
    /// gets a fresh SessionId, and the counter collections start empty rather than null.
    /// </summary>
    public class SessionInfo
    {
        public Guid SessionId { get; set; } = Guid.NewGuid();
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        public int DurationSeconds { get; set; }
        public string SessionIp { get; set; }
        public string Location { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string UserEmail { get; set; }
        public string LicenseId { get; set; }
        public string LicenseType { get; set; }
        public string HardwareId { get; set; }

        public Dictionary<string, int> Interactions { get; set; } = new();
        public List<AiTokenUsageSummary> AiTokenUsage { get; set; } = new();
    }

    internal class SessionMonitor
    {
        public static SessionMonitor Instance { get; } = new SessionMonitor();

        public SessionInfo Session { get; private set; }

        SessionMonitor()
        {

        }

        public void Start()
        {
            // The counters are reset so that this session's counts start from zero.
            AiTokenUsageLogger.Instance.Reset();
            UsageLogger.Instance.BeginSession();

            string ip = SyrarixData.GlobalSettings.LocTime.IP;

            Session = new SessionInfo
            {
                StartTime = DateTime.UtcNow,
                SessionIp = ip,
            };

            // Sessions whose upload failed before were kept for a later resend; this is it.
            _ = Task.Run(SessionUploader.UploadSessionLocalCacheAsync);
        }

        public void Stop()
        {
            // Stop without a matching Start, or a second Stop, returns here because Session is
            // cleared below before any slow work.
            if (Session == null)
                return;

            var sessionToSend = Session;
            Session = null;

            var locTime = SyrarixData.GlobalSettings?.LocTime;
            // Location is copied only when the IP coordinates are not both near zero.
            if (locTime != null && HasUsableCoordinates(locTime.IPLocation))
                sessionToSend.Location = locTime.IPLocationInvariant ?? string.Empty;

            ApplyPlaceName(sessionToSend, locTime?.IPPlaceName);
            sessionToSend.EndTime = DateTime.UtcNow;
            sessionToSend.UserEmail = Constants.UserEmail ?? string.Empty;
            sessionToSend.LicenseId = Constants.LicenseId ?? string.Empty;
            sessionToSend.LicenseType = Constants.LicenseType ?? string.Empty;
            sessionToSend.HardwareId = Constants.HardwareId ?? string.Empty;
            // The snapshots must be taken before the resets below. The duration is also computed
            // first because it reads UsageLogger's active time.
            sessionToSend.Interactions = UsageLogger.Instance.GetSnapshot();
            sessionToSend.AiTokenUsage = AiTokenUsageLogger.Instance.GetSnapshot();
            sessionToSend.DurationSeconds = ComputeActiveDurationSeconds(sessionToSend);

            UsageLogger.Instance.Reset();
            AiTokenUsageLogger.Instance.Reset();
            // Location lookup and uploads run on the thread pool, so Stop returns without waiting
            // for the network.
            _ = Task.Run(() => ResolveLocationAndUploadSessionAsync(sessionToSend, locTime));
        }

        /// <summary>
        /// Takes the smaller of wall-clock seconds and UsageLogger's active seconds, each floored
        /// at 0. Wall-clock time is capped at int.MaxValue so the cast fits. For example, a 600 s
        /// session with 420 active seconds reports 420.
        /// </summary>
        private static int ComputeActiveDurationSeconds(SessionInfo session)
        {
            var wallClock = Math.Max(0.0, (session.EndTime - session.StartTime).TotalSeconds);
            if (wallClock > int.MaxValue)
                wallClock = int.MaxValue;

            var active = UsageLogger.Instance.GetActiveSeconds(session.EndTime);
            if (active < 0)
                active = 0;

            return (int)Math.Min(wallClock, active);
        }

        private static async Task ResolveLocationAndUploadSessionAsync(SessionInfo session, LocTimeData locTime)
        {
            // A failed place-name lookup is swallowed, so the session is still uploaded.
            try
            {
                await EnsureSessionLocationAsync(session, locTime).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            await SessionUploader.UploadSessionAsync(session).ConfigureAwait(false);
            // Traces are sent after the session upload call finishes, using the same session
            // details.
            await AssistantTraceUploader.UploadPendingTracesAsync(session).ConfigureAwait(false);
        }

        /// <summary>
        /// The place name attached from the IP lookup can be missing or partial.
        /// Telemetry does one bounded fallback only when the session has coordinates
        /// yet still lacks a country or a city.
        /// </summary>
        private static async Task EnsureSessionLocationAsync(SessionInfo session, LocTimeData locTime)
        {
            if (locTime == null || HasCityAndCountry(session))
                return;

            if (!HasUsableCoordinates(locTime.IPLocation))
                return;

            // This is internal reliability work, not a user-initiated geocoding action.
            // Keep it out of the submitted usage metrics.
            using (syrarix.Data.Interfaces.GeocodingRequestContext.SuppressUsageLogging())
                await locTime.EnsureIPPlaceNameAsync().ConfigureAwait(false);

            ApplyPlaceName(session, locTime.IPPlaceName);
            // The fallback is counted directly on this session because its interactions were
            // already snapshotted in Stop.
            AddInteraction(session, "Geocoding_Reverse_IPPlace");
        }

        private static void ApplyPlaceName(SessionInfo session, string placeName)
        {
            // Splits on commas, trims each part and drops empty parts; the first part becomes City
            // and the last becomes Country. For example, "Lyon, Auvergne, France" gives Lyon and
            // France, while a single part "Lyon" sets both. Null or blank input leaves the session
            // unchanged.
            var parts = placeName?
                .Split(',')
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToArray();

            if (parts is null || parts.Length == 0)
                return;

            session.City = parts.FirstOrDefault() ?? string.Empty;
            session.Country = parts.LastOrDefault() ?? string.Empty;
        }

        private static bool HasCityAndCountry(SessionInfo session) =>
            !string.IsNullOrWhiteSpace(session.City) &&
            !string.IsNullOrWhiteSpace(session.Country);

        /// <summary>
        /// Coordinates count as usable when either one is more than 0.0001 away from zero, so (0,
        /// 0) is treated as no location.
        /// </summary>
        private static bool HasUsableCoordinates((double Lat, double Lon) coordinates) =>
            Math.Abs(coordinates.Lat) > 0.0001 || Math.Abs(coordinates.Lon) > 0.0001;

        /// <summary>
        /// Names rejected by UsageLogger.IsValidEventName are ignored. Otherwise the count starts
        /// at 1 or is incremented, and a null dictionary is created first.
        /// </summary>
        private static void AddInteraction(SessionInfo session, string eventName)
        {
            if (!UsageLogger.IsValidEventName(eventName))
                return;
            session.Interactions ??= new Dictionary<string, int>();
            session.Interactions[eventName] =
                session.Interactions.TryGetValue(eventName, out var count) ? count + 1 : 1;
        }
    }
}
