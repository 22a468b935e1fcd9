/*
 * Exposes index generation as a static call that passes the output path, logger and cancellation
 * token unchanged to OvertureParquetBuildingClient.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using syrarix.Core.GIS;

namespace syrarix.Core.GIS
{
    public static class OvertureBuildingIndexGenerator
    {
        public static Task GenerateIndexAsync(string outputPath, Action<string>? logger = null, CancellationToken ct = default)
            => OvertureParquetBuildingClient.GenerateIndexAsync(outputPath, logger, ct);
    }
}
