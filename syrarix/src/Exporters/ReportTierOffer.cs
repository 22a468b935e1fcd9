using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Data;
using syrarix.UI.Core;
using SkiaSharp;

namespace syrarix.Exporters
{
    /// <summary>
    /// The report tier offer as the authorize response carries it: the paid
    /// tier's price and the marketing banners. Default price and no banners
    /// until the first apply.
    /// </summary>
    internal sealed class ReportTierOffer
    {
        internal static ReportTierOffer Current => _current;

        internal const string DefaultPaidPrice = "99€";

        internal static ReportTierOffer Default { get; } = new(DefaultPaidPrice, Array.Empty<ReportTierBanner>(), Array.Empty<string>());

        /// <summary>
        /// Volatile so threads reading Current see the whole offer swapped in by Apply or Reset.
        /// </summary>
        private static volatile ReportTierOffer _current = Default;

        internal string PaidPrice { get; }

        internal IReadOnlyList<ReportTierBanner> Banners { get; }

        internal IReadOnlyList<string> Problems { get; }

        private ReportTierOffer(string paidPrice, IReadOnlyList<ReportTierBanner> banners, IReadOnlyList<string> problems)
        {
            PaidPrice = paidPrice;
            Banners = banners;
            Problems = problems;
        }

        /// <summary>
        /// The banner to show in a slot right now: the first configured banner of
        /// that placement whose time window contains now (null = open on that
        /// side). Null when none -- hide the slot.
        /// </summary>
        internal ReportTierBanner ActiveBanner(ReportTierBannerPlacement placement, DateTimeOffset now)
        {
            foreach (var banner in Banners)
                if (banner.Placement == placement && banner.IsActiveAt(now))
                    return banner;
            return null;
        }

        /// <summary>
        /// Applies the authorize response's report_offer (null = none) and
        /// starts the banner image prefetch off the calling thread.
        /// </summary>
        internal static void Apply(JsonElement? json)
        {
            _current = Parse(json);
            // Fire-and-forget; the prefetch catches every exception itself and reads _current when
            // it runs, so it may see a later offer.
            _ = Task.Run(PrefetchImagesAsync);
        }

        internal static void Reset()
        {
            _current = Default;
        }

        /// <summary>
        /// report_offer: { paid_price, banners }. Tolerant: a missing or invalid
        /// price and malformed banners are reported back as problems and
        /// skipped, never aborting the read.
        /// </summary>
        internal static ReportTierOffer Parse(JsonElement? json)
        {
            // A missing or JSON-null offer gives Default with no problems. A non-object gives the
            // default price plus one problem.
            if (json is not { ValueKind: not JsonValueKind.Null } root)
                return Default;

            var problems = new List<string>();
            if (root.ValueKind != JsonValueKind.Object)
                return new ReportTierOffer(DefaultPaidPrice, Array.Empty<ReportTierBanner>(), new[] { "report_offer is not an object" });

            var banners = new List<ReportTierBanner>();
            if (root.TryGetProperty("banners", out var bannerArray))
            {
                if (bannerArray.ValueKind == JsonValueKind.Array)
                {
                    var i = 0;
                    foreach (var item in bannerArray.EnumerateArray())
                    {
                        // The index goes into problem messages, e.g. "banners[2] is not an
                        // object". Rejected banners are dropped and the rest are kept.
                        var banner = ReportTierBanner.TryParse(item, $"banners[{i++}]", problems);
                        if (banner != null) banners.Add(banner);
                    }
                }
                else problems.Add("banners is not an array");
            }

            // An absent price falls back to the default without a problem; an invalid one falls
            // back and adds one.
            return new ReportTierOffer(ReadPrice(root, problems) ?? DefaultPaidPrice, banners, problems);
        }

        private static string ReadPrice(JsonElement root, List<string> problems)
        {
            if (!root.TryGetProperty("paid_price", out var priceElement))
                return null;
            string price = priceElement.ValueKind switch
            {
                JsonValueKind.String when !string.IsNullOrWhiteSpace(priceElement.GetString()) => priceElement.GetString().Trim(),
                JsonValueKind.Number when priceElement.TryGetDecimal(out var amount) => amount.ToString("0.##", CultureInfo.InvariantCulture) + "€",
                _ => null,
            };
            if (price == null)
                problems.Add("paid_price is not a non-empty string or a number");
            return price;
        }

        // --- banner image prefetch. The cache dir is created when missing;
        // files no banner of the current offer wants are removed.

        internal static string ImageCacheDirectory =>
            System.IO.Path.Combine(Constants.TempDirectoryPath, "ReportOffer");

        private static readonly HttpClient ImageClient = new() { Timeout = TimeSpan.FromSeconds(30) };

        // Serializes prefetch runs so overlapping cache sweeps can't delete
        // each other's files.
        private static readonly SemaphoreSlim PrefetchLock = new(1, 1);

        private static async Task PrefetchImagesAsync()
        {
            await PrefetchLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The offer is taken once so the wanted set and the sweep describe the same offer
                // even if Apply runs again meanwhile.
                var offer = _current;
                Directory.CreateDirectory(ImageCacheDirectory);
                var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var banner in offer.Banners)
                {
                    var cachePath = banner.ImageCachePath;
                    if (cachePath == null)
                        continue;
                    wanted.Add(cachePath);
                    // Files that already exist are reused. A path depends only on the URL, so a
                    // changed image behind the same URL is not downloaded again.
                    if (!File.Exists(cachePath))
                        await DownloadImageAsync(banner.ImageUrl, cachePath).ConfigureAwait(false);
                }
                // Files named by no current banner are deleted, including leftover ".part" files.
                // Locked files are skipped and the sweep goes on.
                foreach (var file in Directory.EnumerateFiles(ImageCacheDirectory))
                {
                    if (wanted.Contains(file))
                        continue;
                    try { File.Delete(file); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (Exception)
            {
                // Prefetch failure must never break exporting.
            }
            finally
            {
                PrefetchLock.Release();
            }
        }

        private static async Task DownloadImageAsync(Uri url, string path)
        {
            try
            {
                using var response = await ImageClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                // Content-Length is checked before the body is read; a missing header passes here
                // and is checked again after reading.
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is > MaxImageBytes)
                    return;
                var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (bytes.Length == 0 || bytes.Length > MaxImageBytes)
                    return;
                // Only bytes that SkiaSharp can decode are cached.
                using (var probe = SKBitmap.Decode(bytes))
                    if (probe == null)
                        return;
                // Written to a ".part" file first and then moved over the target, so a reader
                // never sees a half-written image.
                var partial = path + ".part";
                await File.WriteAllBytesAsync(partial, bytes).ConfigureAwait(false);
                File.Move(partial, path, overwrite: true);
            }
            catch (Exception)
            {
                // One image failing must not break the others.
            }
        }

        /// <summary>Largest banner image accepted (4 MB).</summary>
        private const long MaxImageBytes = 4L * 1024 * 1024;
    }

    /// <summary>
    /// One report_offer banner, validated: text and/or an https image, with
    /// an optional time window (null on a side = open on that side, both
    /// null = time-unlimited).
    /// </summary>
    internal sealed class ReportTierBanner
    {
        internal ReportTierBannerPlacement Placement { get; }

        /// <summary>Optional caption; null for an image-only banner.</summary>
        internal string Text { get; }

        internal TextMarkup Format { get; }

        /// <summary>https only; other schemes are rejected at parse.</summary>
        internal Uri ImageUrl { get; }

        internal DateTimeOffset? StartsAt { get; }

        internal DateTimeOffset? EndsAt { get; }

        private ReportTierBanner(ReportTierBannerPlacement placement, string text, TextMarkup format, Uri imageUrl, DateTimeOffset? startsAt, DateTimeOffset? endsAt)
        {
            Placement = placement;
            Text = text;
            Format = format;
            ImageUrl = imageUrl;
            StartsAt = startsAt;
            EndsAt = endsAt;
        }

        /// <summary>
        /// True when now falls inside the window; both bounds open by
        /// default, each side is independently optional.
        /// </summary>
        internal bool IsActiveAt(DateTimeOffset now)
        {
            if (StartsAt is { } start && now < start)
                return false;
            if (EndsAt is { } end && now >= end)
                return false;
            return true;
        }

        /// <summary>
        /// This banner's image file under the offer cache dir: a digest of the
        /// URL with an ".img" extension. Null when the banner has no image.
        /// </summary>
        internal string ImageCachePath => ImageUrl == null
            ? null
            : System.IO.Path.Combine(
                ReportTierOffer.ImageCacheDirectory,
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ImageUrl.AbsoluteUri))).Substring(0, 32) + ".img");

        /// <summary>
        /// The prefetched image from the cache, or null when it is missing or
        /// can't be decoded.
        /// </summary>
        internal SKBitmap LoadCachedImage()
        {
            var path = ImageCachePath;
            if (path == null || !File.Exists(path))
                return null;
            try
            {
                // The caller owns the returned bitmap and must dispose it.
                return SKBitmap.Decode(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <param name="problems">Collects what was wrong with the banner spec.</param>
        internal static ReportTierBanner TryParse(JsonElement item, string where, List<string> problems)
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                problems.Add($"{where} is not an object");
                return null;
            }

            ReportTierBannerPlacement placement;
            var where_ = ReadString(item, "placement");
            // A missing placement defaults to bottom; any value other than top or bottom, in any
            // case, drops the banner.
            if (where_ == null || where_.Equals("bottom", StringComparison.OrdinalIgnoreCase))
                placement = ReportTierBannerPlacement.Bottom;
            else if (where_.Equals("top", StringComparison.OrdinalIgnoreCase))
                placement = ReportTierBannerPlacement.Top;
            else
            {
                problems.Add($"{where}.placement \"{where_}\" is not top or bottom");
                return null;
            }

            string text = ReadString(item, "text");
            var format = ReadString(item, "format");
            TextMarkup markup;
            if (format != null && (format.Equals("markdown", StringComparison.OrdinalIgnoreCase) || format.Equals("md", StringComparison.OrdinalIgnoreCase)))
                markup = TextMarkup.Markdown;
            else
            {
                // An unknown format is read as HTML and reported, and the banner is kept.
                markup = TextMarkup.Html;
                if (format != null && !format.Equals("html", StringComparison.OrdinalIgnoreCase))
                    problems.Add($"{where}.format \"{format}\" is not html or markdown; read as html");
            }

            var rawImage = ReadString(item, "image_url");
            Uri imageUrl = null;
            if (rawImage != null)
            {
                // A non-https or malformed image URL is reported and ignored; the banner survives
                // only if it also has text.
                if (Uri.TryCreate(rawImage, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
                    imageUrl = uri;
                else
                    problems.Add($"{where}.image_url is not an https URL");
            }
            if (text == null && imageUrl == null)
            {
                problems.Add($"{where} has no text or image");
                return null;
            }

            // Either bad date drops the whole banner instead of treating it as unlimited.
            if (!TryReadDate(item, "starts_at", out var startsAt) || !TryReadDate(item, "ends_at", out var endsAt))
            {
                problems.Add($"{where} has a starts_at or ends_at that is not a date");
                return null;
            }
            return new ReportTierBanner(placement, text, markup, imageUrl, startsAt, endsAt);
        }

        private static string ReadString(JsonElement item, string name)
        {
            return item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
                ? value.GetString().Trim()
                : null;
        }

        /// <summary>
        /// Absent or null = open on that side (result null); anything else
        /// that does not parse as a date = the caller drops the whole banner.
        /// Naive date strings parse as UTC.
        /// </summary>
        /// <returns>False when present but unparseable.</returns>
        private static bool TryReadDate(JsonElement item, string name, out DateTimeOffset? date)
        {
            date = null;
            if (!item.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
                return true;
            // A non-string value, e.g. a number, makes ReadString return null, so it does not
            // parse and counts as unparseable.
            if (DateTimeOffset.TryParse(ReadString(item, name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            {
                date = parsed;
                return true;
            }
            return false;
        }
    }
}
