using System;

using System.Diagnostics;


using System.Net.Http;

using System.Threading;

using System.Threading.Tasks;



namespace syrarix.License;



/// <summary>

/// A never-go-backwards floor: the newest time seen in a trusted server Date header,

/// advanced by a monotonic Stopwatch and persisted in the local store so it survives

/// restarts. The current time is never reported earlier than this floor.

/// </summary>

internal static class TrustedClock

{

    public static DateTime UtcNow

    {

        get

        {

            lock (_gate)

            {

                // Reading the time also moves the floor forward by the elapsed stopwatch time, so
                // the floor keeps pace with real time between server replies.
                DateTime? floor = AdvanceFloor();

                if (floor is { } saved)

                    SaveFloor(saved);



                var now = DateTime.UtcNow;

                // The local clock wins when it is ahead; a clock wound back below the floor
                // reports the floor instead.
                return floor is { } advanced && advanced > now ? advanced : now;

            }

        }

    }



    /// <summary>

    /// Advances the floor from the Date header of an HTTPS reply of the licensing host;

    /// the floor never moves backwards.

    /// </summary>

    public static void OnServerReply(HttpResponseMessage? response)

    {

        if (response?.Headers.Date is not { } date)

            return;



        var host = response.RequestMessage?.RequestUri;

        // Only HTTPS replies from the licensing host may move the floor; Date headers from any
        // other source are ignored.
        if (host?.Scheme != Uri.UriSchemeHttps ||

            !string.Equals(host.Host, "licensing.example", StringComparison.OrdinalIgnoreCase))

        {

            return;

        }



        var observed = date.UtcDateTime;

        lock (_gate)

        {

            var floor = AdvanceFloor();

            // A server date older than the advanced floor cannot pull it back; the larger of the
            // two is kept.
            _serverUtc = floor is { } seen && seen > observed ? seen : observed;

            _sinceServer.Restart();

            SaveFloor(_serverUtc.Value);

        }

    }



    private static DateTime? AdvanceFloor()

    {

        // Before any server reply in this process the saved value is the floor; once a reply
        // arrives, the stopwatch carries it forward.
        DateTime? floor = _serverUtc is { } observed

            ? observed + _sinceServer.Elapsed

            : LoadSaved();

        if (floor is { } advanced)

        {

            _serverUtc = advanced;

            // Restarted after folding the elapsed time into the floor, so the same interval is
            // never added twice.
            _sinceServer.Restart();

        }



        return floor;

    }



    // Throttled: the floor is written at most once per minute of advance.

    private static readonly TimeSpan _saveStep = TimeSpan.FromMinutes(1.0);



    private static void SaveFloor(DateTime time)

    {

        DateTime? saved = LoadSaved();

        // Example: a floor 40 seconds past the last saved value is not written; at 60 seconds or
        // more it is.
        if (saved is { } last && time - last < _saveStep)

            return;



        try

        {

            LocalStore.Write(time.ToString("o", System.Globalization.CultureInfo.InvariantCulture), TokenKind.TIME);

            // Only updated after a successful write, so the throttle compares against what the
            // store really holds.
            _savedUtc = time;

        }

        catch (Exception)

        {

            // Store unavailable: keep the in-memory floor.

        }

    }



    private static DateTime? LoadSaved()

    {

        // The store is read once per process; later calls return the cached value, which SaveFloor
        // keeps current.
        if (_savedLoaded)

            return _savedUtc;



        _savedLoaded = true;

        if (DateTime.TryParse(LocalStore.Read(TokenKind.TIME), System.Globalization.CultureInfo.InvariantCulture,

            System.Globalization.DateTimeStyles.RoundtripKind, out var saved))

        {

            // Round-trip parsing keeps the kind of the "o" string, so the conversion to UTC leaves
            // a UTC value unchanged.
            _savedUtc = saved.ToUniversalTime();

        }



        return _savedUtc;
    }



    private static readonly object _gate = new();

    private static readonly Stopwatch _sinceServer = new();
    private static DateTime? _serverUtc;

    private static DateTime? _savedUtc;
    private static bool _savedLoaded;
}



/// <summary>

/// Every reply from the licensing host, on any HttpClient built on it, may advance

/// the trusted floor.

/// </summary>

internal sealed class ServerTimeHandler : DelegatingHandler

{

    public ServerTimeHandler(HttpMessageHandler inner)

        : base(inner)

    {

    }



    protected override async Task<HttpResponseMessage> SendAsync(

        HttpRequestMessage request,

        CancellationToken cancellationToken)

    {

        // The reply is handed on unchanged; only its Date header is read, to advance the floor.
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        TrustedClock.OnServerReply(response);

        return response;

    }

}
