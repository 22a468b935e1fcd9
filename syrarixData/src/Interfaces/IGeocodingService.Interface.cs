/*
 * Declares cancellable asynchronous lookups: a text query yields many LocationResult values, and a
 * longitude then latitude pair yields one.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Forward and reverse location lookup.
    /// </summary>
    public interface IGeocodingService
    {
        Task<IEnumerable<LocationResult>> SearchAsync(string query, CancellationToken token);
        Task<LocationResult> ReverseSearchAsync(double longitude, double latitude, CancellationToken token);
    }
}
