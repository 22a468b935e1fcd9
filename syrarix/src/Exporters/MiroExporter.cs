using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Commands;
using syrarix.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using SkiaSharp;

namespace syrarix.Exporters
{
    /// <summary>
    /// Export3D "Miro" mode: uploads the viewport capture as an image item onto a Miro board. The access
    /// token comes from the auth service when no manual token is given in the export options, and from
    /// the manual token otherwise.
    /// </summary>
    internal static class MiroExporter
    {
        // Miro's create-image-item endpoint caps uploads at 6 MB.
        private const long MaxUploadBytes = 6L * 1024 * 1024;
        private static string ImageItemEndpointFormat => Constants.MiroApiEndpoint + "boards/{0}/images";
        // page size for "GET /v2/boards" with the boards:read scope.
        private static string BoardsEndpoint => Constants.MiroApiEndpoint + "boards?limit=50";
        // page size for the board-items listing (boards:read); top-level items sit on the canvas grid.
        private static string BoardItemsEndpointFormat => Constants.MiroApiEndpoint + "boards/{0}/items?limit=50";
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        // Boards already opened in this Rhino session; the board is opened in the browser once per session.
        private static readonly HashSet<string> _openedBoardIds = new HashSet<string>(StringComparer.Ordinal);

        public static Result PublishImage(RhinoDoc doc, ExportAnalysisOptions opts, ImageCaptureSelection selection)
        {
            if (selection == null)
            {
                RhinoApp.WriteLine("No viewport capture available.");
                return Result.Failure;
            }
            if (!TryExtractBoardId(opts.MiroBoardUrl, out var boardId))
            {
                RhinoApp.WriteLine("Miro board link not recognized. Pick a board in the export dialog or paste the board link from the browser address bar.");
                return Result.Failure;
            }
            int parsedWidth = opts.ImageWidth;

            // compose + encode on the calling thread
            MiroExportSettings.Save(opts.MiroBoardUrl?.Trim() ?? "");
            string title = $"syrarix_{DateTime.Now:yyMMdd_HHmmss}";
            byte[] pngBytes;
            try
            {
                using (var capture = MediaExporter.CaptureImageExport(selection, parsedWidth))
                {
                    if (capture == null)
                    {
                        RhinoApp.WriteLine("Capture produced no image.");
                        return Result.Failure;
                    }

                    var captureScale = ImageExportResolution.OverlayScale(selection.ViewportSize, new System.Drawing.Size(capture.Width, capture.Height))
                        * ImageExportTextSize.Normalize(opts.TextScale);
                    using (var composed = MediaExporter.ComposeExportImage(
                        capture, opts.AddLegend, opts.AddStats, opts.AddTransparent, captureScale))
                    {
                        pngBytes = EncodePngWithinLimit(composed, MaxUploadBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Image composition failed: " + ex.Message);
                return Result.Failure;
            }
            if (pngBytes == null)
            {
                RhinoApp.WriteLine("Image encoding failed.");
                return Result.Failure;
            }

            var progress = new ReportProgressPopup("Publishing to Miro", "Uploading image");
            progress.Show();
            try
            {
                progress.UpdateProgress(30, "Uploading image");
                using (var cts = new CancellationTokenSource())
                {
                    // The token source is cancelled only from the polling loop below, which runs
                    // while this task is still in flight.
                    var task = Task.Run(() => PublishWorkflowAsync(opts, boardId, pngBytes, title, cts.Token));
                    // The workflow runs on a worker thread while this loop keeps Rhino's UI
                    // responsive and polls the popup's cancel state every 50 ms; the loop exits
                    // only once the task completes, even after cancellation.
                    while (!task.IsCompleted)
                    {
                        if (progress.Cancelled) cts.Cancel();
                        RhinoApp.Wait();
                        System.Threading.Thread.Sleep(50);
                    }
                    // A cancel request is honored even if the upload finished before the token was
                    // observed.
                    if (progress.Cancelled)
                        return Result.Cancel;

                    // The task has completed, so GetResult does not block; it rethrows any
                    // exception from the workflow, which the catch blocks below turn into Cancel
                    // or Failure.
                    var (error, note, createdItemId) = task.GetAwaiter().GetResult();
                    if (note != null)
                        RhinoApp.WriteLine(note);
                    if (error != null)
                    {
                        RhinoApp.WriteLine(error);
                        return Result.Failure;
                    }
                    progress.UpdateProgress(100, "Done");
                    RhinoApp.WriteLine("Image published to Miro board: " + opts.MiroBoardUrl);
                    // Open the browser once per Rhino session so the user sees their upload. The
                    // "?moveToWidget=" parameter points the board at the new item.
                    bool firstUpload;
                    // HashSet.Add returns false for a board already recorded, so the browser opens
                    // at most once per board per session.
                    lock (_openedBoardIds) firstUpload = _openedBoardIds.Add(boardId);
                    // Only link-shaped input is opened; a bare board id is accepted for upload but
                    // never handed to the default viewer.
                    if (firstUpload && opts.MiroBoardUrl != null
                        && opts.MiroBoardUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        var boardUrl = opts.MiroBoardUrl.Trim();
                        if (!string.IsNullOrEmpty(createdItemId))
                            boardUrl += (boardUrl.Contains('?') ? "&" : "?")
                                        + "moveToWidget=" + Uri.EscapeDataString(createdItemId);
                        SyrarixExportAnalysis.OpenFileInDefaultViewer(boardUrl, "Miro board");
                    }
                    return Result.Success;
                }
            }
            catch (OperationCanceledException)
            {
                return Result.Cancel;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Miro upload failed: " + ex.Message);
                return Result.Failure;
            }
            finally
            {
                progress.Close();
            }
        }

        /// <summary>
        /// The whole access-token-then-upload dance: resolve the connected account's Miro access token from
        /// the auth service when no manual token is set, use the dialog's manual token otherwise; upload the
        /// composed PNG to the board; if Miro rejects the token, refresh and retry once.
        /// Returns (error message or null, an informational note or null, the created item's id or null).
        /// </summary>
        private static async Task<(string error, string note, string createdItemId)>
            PublishWorkflowAsync(ExportAnalysisOptions opts, string boardId, byte[] pngBytes, string title, CancellationToken ct)
        {
            var usesBroker = string.IsNullOrWhiteSpace(opts.MiroAccessToken);
            string accessToken;
            if (usesBroker)
            {
                // Passing false asks for the current token; a null result means no connected
                // account, and nothing is uploaded.
                var brokered = await SyrarixData.AuthService.GetMiroAccessTokenAsync(false, ct).ConfigureAwait(false);
                if (brokered == null)
                    return ("No Miro account is connected. Open the export dialog's Miro tab and connect your account.", null, null);
                accessToken = brokered.AccessToken;
            }
            else
            {
                accessToken = opts.MiroAccessToken.Trim();
            }

            // Drop the image next to the user's last piece of work, just right of the rightmost edge of
            // the last canvas-positioned item.
            var (placement, note) = await FindPlacementNextToLatestItemAsync(
                boardId, accessToken, ReadPngWidth(pngBytes), ct).ConfigureAwait(false);
            var (error, refreshRequested, createdItemId) = await UploadImageAsync(
                boardId, accessToken, pngBytes, title, placement, ct).ConfigureAwait(false);
            // Only a 401 triggers the single retry, and only with the auth service's token; a
            // manual token cannot be refreshed, so its 401 error is returned as is.
            if (refreshRequested && usesBroker)
            {
                var refreshed = await SyrarixData.AuthService.GetMiroAccessTokenAsync(true, ct).ConfigureAwait(false);
                if (refreshed == null)
                    return ("The Miro authorization has expired. Reconnect the account in the export dialog's Miro tab.", note, null);
                // No placement yet — look it up again with the refreshed token.
                if (!placement.HasValue)
                {
                    (placement, note) = await FindPlacementNextToLatestItemAsync(
                        boardId, refreshed.AccessToken, ReadPngWidth(pngBytes), ct).ConfigureAwait(false);
                }
                (error, refreshRequested, createdItemId) = await UploadImageAsync(
                    boardId, refreshed.AccessToken, pngBytes, title, placement, ct).ConfigureAwait(false);
            }
            return (error, note, createdItemId);
        }

        /// <summary>
        /// A point on the board just right of the rightmost edge of the last canvas-positioned item
        /// (x + half width + 100 px gap + half the image width), at that item's y. Walks the first items
        /// page plus the pagination's "last" page and takes the newest item by modifiedAt/createdAt.
        /// Returns no placement when the board has no anchorable items; a note carries any failure.
        /// </summary>
        private static async Task<((double x, double y)? placement, string note)> FindPlacementNextToLatestItemAsync(
            string boardId, string accessToken, int imageWidth, CancellationToken ct)
        {
            async Task<JObject> GetPageAsync(string url)
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    using (var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}");
                        return JObject.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                    }
                }
            }

            try
            {
                var firstPage = await GetPageAsync(string.Format(BoardItemsEndpointFormat, Uri.EscapeDataString(boardId))).ConfigureAwait(false);
                var pool = new List<JToken>();
                if (firstPage["data"] is JArray firstData)
                    pool.AddRange(firstData);
                var selfLink = firstPage["links"]?.Value<string>("self");
                var lastLink = firstPage["links"]?.Value<string>("last");
                // The last page is fetched only when it differs from the first page and points at
                // the Miro API host, so the bearer token is never sent to another host named in
                // the response.
                if (!string.IsNullOrEmpty(lastLink) && lastLink != selfLink
                    && Uri.TryCreate(lastLink, UriKind.Absolute, out var lastUri)
                    && string.Equals(lastUri.Host, new Uri(Constants.MiroApiEndpoint).Host, StringComparison.OrdinalIgnoreCase))
                {
                    var lastPage = await GetPageAsync(lastLink).ConfigureAwait(false);
                    if (lastPage["data"] is JArray lastData)
                        pool.AddRange(lastData);
                }

                // Only items positioned relative to the canvas anchor the spot — parented items are laid
                // out inside their parent. Among those, take the most recently modified (created if
                // never modified) one.
                DateTime newest = DateTime.MinValue;
                double anchorX = 0, anchorY = 0, anchorExtent = 0;
                bool haveAnchor = false;
                foreach (var item in pool)
                {
                    var position = item["position"];
                    if (position == null) continue;
                    // An item whose position omits relativeTo is treated as canvas-positioned.
                    var relativeTo = position.Value<string>("relativeTo") ?? "canvas_center";
                    if (relativeTo != "canvas_center") continue;

                    var modified = item.Value<DateTime?>("modifiedAt") ?? item.Value<DateTime?>("createdAt") ?? DateTime.MinValue;
                    // With equal timestamps the first item seen wins. Items with neither timestamp
                    // count as DateTime.MinValue and can anchor only when nothing newer exists.
                    if (haveAnchor && modified <= newest) continue;

                    haveAnchor = true;
                    newest = modified;
                    anchorX = position.Value<double?>("x") ?? 0;
                    anchorY = position.Value<double?>("y") ?? 0;
                    anchorExtent = (item["geometry"]?.Value<double?>("width") ?? 0) / 2;
                }
                if (!haveAnchor)
                {
                    // A board that holds items but none positioned on the canvas has no anchor for
                    // 'next to last item' — center it; an empty board stays quiet.
                    return (null, pool.Count > 0
                        ? "Miro placement: no top-level item found to anchor to; the image was placed at the board center."
                        : null);
                }

                // The image is centered at the returned point, so adding half its width puts its
                // left edge 100 board units right of the anchor's right edge. Example: anchor at
                // x=500, width 400, image 800 wide gives 500 + 200 + 100 + 400 = 1200.
                return ((anchorX + anchorExtent + 100 + imageWidth / 2.0, anchorY), null);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return (null, $"Miro placement: lookup failed ({ex.Message}); the image was placed at the board center.");
            }
        }

        private static int ReadPngWidth(byte[] pngBytes)
        {
            if (pngBytes == null || pngBytes.Length < 24) return 0;
            // A PNG starts with an 8-byte signature, then the IHDR chunk's 4-byte length and
            // 4-byte type, so the big-endian image width sits at bytes 16..19. Fewer than 24 bytes
            // means no full IHDR width/height pair, and 0 is returned, so placement then uses only
            // the anchor's edge plus the gap.
            return (pngBytes[16] << 24) | (pngBytes[17] << 16) | (pngBytes[18] << 8) | pngBytes[19];
        }

        /// <summary>
        /// The boards the connected account can open, per "GET /v2/boards" (boards:read) — what the
        /// export dialog's board picker lists. Only the first page (50) is fetched.
        /// Returns (id, name, view link) per board. Throws on transport or API failures.
        /// </summary>
        internal static async Task<List<MiroBoardInfo>> ListBoardsAsync(string accessToken, CancellationToken ct)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, BoardsEndpoint))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using (var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false))
                {
                    var responseText = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    // The body is read before the status check but not included in the thrown
                    // message.
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException($"Miro board list failed ({(int)response.StatusCode}).");

                    var boards = new List<MiroBoardInfo>();
                    if (JObject.Parse(responseText)["data"] is JArray data)
                    {
                        foreach (var item in data)
                        {
                            var id = item.Value<string>("id") ?? "";
                            var name = item.Value<string>("name") ?? "";
                            var view = item.Value<string>("viewLink") ?? "";
                            // Boards without an id cannot be targeted, so they are left out of the
                            // picker.
                            if (id.Length > 0)
                                boards.Add(new MiroBoardInfo(id, name, view));
                        }
                    }
                    return boards;
                }
            }
        }

        /// <summary>
        /// Extracts the board id from a Miro board link (https://miro.com/app/board/&lt;id&gt;/...), or accepts
        /// a bare id. Trailing share/group query params are cut at the id delimiters (?, #, whitespace).
        /// </summary>
        internal static bool TryExtractBoardId(string input, out string boardId)
        {
            boardId = "";
            if (string.IsNullOrWhiteSpace(input))
                return false;

            input = input.Trim();

            // The id runs from "/board/" to the next '/', '?', '#' or whitespace, and
            // percent-escapes are decoded, since links often carry the id encoded.
            var m = Regex.Match(input, @"/board/([^/?#\s]+)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                boardId = Uri.UnescapeDataString(m.Groups[1].Value);
                return boardId.Length > 0;
            }

            // bare board id: URL-safe base64, no miro.com anywhere
            if (input.IndexOf("miro.com", StringComparison.OrdinalIgnoreCase) < 0
                && Regex.IsMatch(input, @"^[A-Za-z0-9_\-+/=]+$"))
            {
                boardId = input;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Encodes the composed image as PNG, stepping the dimensions down toward the limit if needed.
        /// In the worst case this encodes five times.
        /// </summary>
        private static byte[] EncodePngWithinLimit(SKBitmap bitmap, long maxBytes)
        {
            SKBitmap current = bitmap;
            bool ownsCurrent = false;
            try
            {
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    using (var image = SKImage.FromBitmap(current))
                    using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                    {
                        if (data == null) return null;
                        if (data.Size <= maxBytes) return data.ToArray();

                        // Too big: shrink dimensions (pixel count ~ bytes) toward the cap with 10% headroom.
                        var factor = Math.Sqrt((double)maxBytes / data.Size) * 0.9;
                        var width = Math.Max(1, (int)(current.Width * factor));
                        var height = Math.Max(1, (int)(current.Height * factor));
                        var resized = current.Resize(new SKImageInfo(width, height, current.ColorType, current.AlphaType), new SKSamplingOptions(SKCubicResampler.Mitchell));
                        if (resized == null) return null;
                        // The caller's bitmap is never disposed here; only intermediate resizes
                        // this method created are, and the last one is released in the finally
                        // block.
                        if (ownsCurrent) current.Dispose();
                        current = resized;
                        ownsCurrent = true;
                    }
                }
                // After five shrink attempts that all stay over the cap, null is returned and the
                // caller reports an encoding failure.
                return null;
            }
            finally
            {
                if (ownsCurrent) current.Dispose();
            }
        }

        /// <summary>
        /// Uploads the PNG as a Miro image item (multipart: resource + data JSON with the title and, when
        /// resolved, the item position). Returns (error text or null, whether the token looks stale and a
        /// refreshed one would help, the created item's id when known (null when not)).
        /// </summary>
        private static async Task<(string error, bool refreshRequested, string createdItemId)>
            UploadImageAsync(string boardId, string accessToken, byte[] pngBytes, string title, (double x, double y)? position, CancellationToken ct)
        {
            try
            {
                using (var form = new MultipartFormDataContent())
                {
                    var imageContent = new ByteArrayContent(pngBytes);
                    imageContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    form.Add(imageContent, "resource", title + ".png");

                    // Without a position the data part carries only the title, leaving placement
                    // to Miro's default.
                    object metadata = position.HasValue
                        ? (object)new { title, position = new { x = position.Value.x, y = position.Value.y, origin = "center" } }
                        : new { title };
                    var dataContent = new StringContent(JsonConvert.SerializeObject(metadata), System.Text.Encoding.UTF8, "application/json");
                    form.Add(dataContent, "data");

                    using (var request = new HttpRequestMessage(HttpMethod.Post, string.Format(ImageItemEndpointFormat, Uri.EscapeDataString(boardId))))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                        request.Content = form;
                        using (var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                // Best-effort: pull the created item's id out of the response body.
                                string createdItemId = null;
                                try
                                {
                                    var okText = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                                    createdItemId = JObject.Parse(okText).Value<string>("id");
                                }
                                catch { }
                                return (null, false, createdItemId);
                            }

                            var bodyText = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                            string error;
                            switch (response.StatusCode)
                            {
                                case HttpStatusCode.Unauthorized:
                                    error = "Miro rejected the access token. Reconnect the account in the export dialog's Miro tab.";
                                    break;
                                case HttpStatusCode.Forbidden:
                                    error = "The connected Miro account cannot write to this board.";
                                    break;
                                case HttpStatusCode.NotFound:
                                    error = "Miro board not found. Check the board link and that the connected account can open the board.";
                                    break;
                                case HttpStatusCode.TooManyRequests:
                                    error = "Miro rate limit reached. Wait a moment and try again.";
                                    break;
                                default:
                                    error = $"Miro upload failed ({(int)response.StatusCode}): {Truncate(bodyText, 300)}";
                                    break;
                            }
                            // Forbidden, NotFound and other statuses are not auth problems, so
                            // only Unauthorized asks for a token refresh.
                            return (error, response.StatusCode == HttpStatusCode.Unauthorized, null);
                        }
                    }
                }
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                return ("Miro upload timed out. Check the internet connection and try again.", false, null);
            }
            catch (HttpRequestException ex)
            {
                return ("Miro upload failed: " + ex.Message, false, null);
            }
        }

        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Line breaks are flattened so the API error stays on one command-line line.
            value = value.Replace('\n', ' ').Replace('\r', ' ');
            return value.Length > maxLength ? value.Substring(0, maxLength) + "..." : value;
        }
    }

    /// <summary>One row of the Miro board picker: id (what the workflow uses), name, and the board's view link.</summary>
    internal sealed class MiroBoardInfo
    {
        internal MiroBoardInfo(string id, string name, string viewLink)
        {
            Id = id;
            Name = name;
            ViewLink = viewLink;
        }

        internal string Id { get; }
        internal string Name { get; }
        internal string ViewLink { get; }
    }

    /// <summary>Per-user persistence of the Export3D Miro mode's last-used board link.</summary>
    internal static class MiroExportSettings
    {
        private static string FilePath => Path.Combine(Constants.LocalAppDataPath, "miro_export.json");

        /// <summary>Seeds the dialog state from the settings file; leaves the default when the file is missing.</summary>
        public static void ApplyTo(ExportAnalysisState state)
        {
            var saved = Load();
            if (saved.Length > 0) state.MiroBoardUrl = saved;
        }

        public static string Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return "";
                // A missing, unreadable or malformed file, or a null link, all yield "", which
                // ApplyTo treats as nothing saved.
                return JsonConvert.DeserializeObject<Payload>(File.ReadAllText(FilePath))?.BoardUrl ?? "";
            }
            catch
            {
                return "";
            }
        }

        public static void Save(string boardUrl)
        {
            try
            {
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(new Payload { BoardUrl = boardUrl ?? "" }));
            }
            catch
            {
                // settings persistence is auxiliary — swallow IO failures
            }
        }

        private sealed class Payload
        {
            public string BoardUrl { get; set; } = "";
        }
    }
}
