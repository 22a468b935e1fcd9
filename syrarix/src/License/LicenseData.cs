/*
 * Wraps a license token made of a Base64 JSON payload and a signature joined by one dot, and reads
 * license facts from the payload on demand. The constructor only checks the token's shape, and
 * nothing is cached: every property re-decodes the payload through Key and parses it again on each
 * call. Feature access combines three sources, checked in order: organization block lists,
 * per-feature paid expiry dates compared against TrustedClock, and a daily-limit date that acts as
 * the trial fallback. Signature checking is left to AuthService through IsValid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using syrarix.Data;

namespace syrarix.License;

public sealed class LicenseData
{
    /// <summary>
    /// The whole token as given; Deconstruct recovers the payload and signature from it each time
    /// they are needed.
    /// </summary>
    private readonly string _token;

    public LicenseData(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new ArgumentNullException(nameof(token));

        // this only checks the structure; authenticity is verified via AuthService.ValidateAppToken
        if (Deconstruct(token) is null)
            throw new ArgumentNullException(nameof(token));

        _token = token;
    }

    public string Id
    {
        get
        {
            using var json = JsonDocument.Parse(Key);
            // GetProperty throws KeyNotFoundException when license_id is missing, unlike the date
            // properties, which fall back to a default value.
            return json.RootElement.GetProperty("license_id").GetString() ?? string.Empty;
        }
    }

    public string Type
    {
        get
        {
            using var json = JsonDocument.Parse(Key);
            return json.RootElement.GetProperty("license_type").GetString() ?? string.Empty;
        }
    }

    public IReadOnlyDictionary<string, DateTime> Features
    {
        get
        {
            using var json = JsonDocument.Parse(Key);
            if (json.RootElement.TryGetProperty("features", out var features)
                && features.ValueKind == JsonValueKind.Object)
            {
                // Case-insensitive keys let HasActivePaidFeature look up enum names whatever
                // casing the payload uses, so a key gis still matches FeatureName.GIS.
                var parsedFeature = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in features.EnumerateObject())
                {
                    // Entries that are not strings or do not parse as dates are skipped without
                    // error, so such a feature counts as not paid.
                    if (item.Value.ValueKind == JsonValueKind.String
                        && DateTime.TryParse(item.Value.GetString(),
                            out var parsedFeatureExpiry))
                        parsedFeature[item.Name] = NormalizeUtc(parsedFeatureExpiry);
                }

                return parsedFeature;
            }

            // A missing features value, or one that is not an object, yields an empty map, meaning
            // no paid features.
            return new Dictionary<string, DateTime>();
        }
    }

    public DateTime DailyLimitDate
    {
        get
        {
            using var json = JsonDocument.Parse(Key);
            var root = json.RootElement;
            if (root.TryGetProperty("daily_limit_expiry", out var dailyLimitExpiry)
                && DateTime.TryParse(dailyLimitExpiry.GetString(), CultureInfo.InvariantCulture,
                    out var parsedlimitExpiry))
                return parsedlimitExpiry.ToUniversalTime();

            // MinValue marks a missing or unparseable date; DailyLimitReached then reports true,
            // so no trial allowance applies.
            return DateTime.MinValue;
        }
    }

    public DateTime DailyLimitETADate
    {
        get
        {
            using var json = JsonDocument.Parse(Key);
            var root = json.RootElement;
            if (root.TryGetProperty("daily_eta", out var dailyEtaExpiry)
                && DateTime.TryParse(dailyEtaExpiry.GetString(), CultureInfo.InvariantCulture,
                    out var parsedEtaExpiry))
                return parsedEtaExpiry.ToUniversalTime();

            return DateTime.MinValue;
        }
    }

    public DateTime LeaseDate
    {
        get
        {
            using var json = JsonDocument.Parse(Key);
            var root = json.RootElement;
            if (root.TryGetProperty("lease_expiry", out var leaseExpiry)
                && DateTime.TryParse(leaseExpiry.GetString(), CultureInfo.InvariantCulture,
                    out var parsedlimitExpiry))
                return parsedlimitExpiry.ToUniversalTime();

            // With no lease date, LeaseValid is always false.
            return DateTime.MinValue;
        }
    }

    public DateTime? ValidUntilDate
    {
        get
        {
            // TRIAL: use daily limit expiry as the expiration date
            if (Type.Equals("trial", StringComparison.OrdinalIgnoreCase))
                return DailyLimitDate == DateTime.MinValue ? null : DailyLimitDate;

            // Outside trial, the license runs until its first feature expires. For example,
            // features ending in 10 and 30 days give the 10-day date. The daily limit date is used
            // only when no feature date parsed.
            DateTime? earliestFeatureExpiry = null;
            foreach (var expiry in Features.Values)
            {
                var normalizedExpiry = NormalizeUtc(expiry);
                if (earliestFeatureExpiry is null || normalizedExpiry < earliestFeatureExpiry.Value)
                    earliestFeatureExpiry = normalizedExpiry;
            }

            if (earliestFeatureExpiry is not null)
                return earliestFeatureExpiry.Value;

            return DailyLimitDate == DateTime.MinValue ? null : DailyLimitDate;
        }
    }

    // The device this token is bound to
    public string HardwareId
    {
        get
        {
            using var json = JsonDocument.Parse(Key);
            return json.RootElement.GetProperty("hardware_id").GetString() ?? string.Empty;
        }
    }

    /// <summary>
    /// HasFullPaidFeatureSet requires every feature listed here at once, so adding a value raises
    /// the bar for every caller.
    /// </summary>
    private static readonly FeatureName[] _fullPaidFeatureSet =
    [
        FeatureName.Mesh2Point,
        FeatureName.Point2Mesh,
        FeatureName.GIS,
        FeatureName.DataManagement,
        FeatureName.SamplingMap,
        FeatureName.Report,
        FeatureName.Compass,
        FeatureName.Slope,
        FeatureName.Studio,
    ];

    /// <summary>
    /// Paid access means a parsed expiry strictly after TrustedClock.UtcNow; a feature absent from
    /// the payload is never paid.
    /// </summary>
    public bool HasActivePaidFeature(FeatureName feature)
        => Features.TryGetValue(feature.ToString(), out var expiry)
           && expiry > TrustedClock.UtcNow;

    // Requires paid non-expired access to the exact advertised feature set. This deliberately
    // does not honor the shared TRIAL daily allowance.
    public bool HasFullPaidFeatureSet()
    {
        foreach (var feature in _fullPaidFeatureSet)
        {
            if (!HasActivePaidFeature(feature))
                return false;
        }

        return true;
    }

    public bool HasFeature(syrarix.Data.FeatureName feature)
    {
        // Order matters here: an organization block overrides both a paid feature and the trial
        // allowance.
        if (IsBlockedByOrganization(feature))
            return false;

        if (HasActivePaidFeature(feature))
            return true;

        // TRIAL fallback: allow access within the daily limit date
        return !DailyLimitReached;
    }

    public bool IsBlockedByOrganization(syrarix.Data.FeatureName feature)
        => IsListedInOrganizationPolicy("org_blocked_features", feature.ToString());

    public bool IsBlockedByOrganization(syrarix.Data.OrganizationCapability capability)
        => IsListedInOrganizationPolicy("org_blocked_capabilities", capability.ToString());

    private bool IsListedInOrganizationPolicy(string listName, string name)
    {
        using var json = JsonDocument.Parse(Key);
        if (!json.RootElement.TryGetProperty(listName, out var policyList))
            return false;

        // A policy list that is present but is not an array blocks every name.
        if (policyList.ValueKind != JsonValueKind.Array)
            return true;

        // For a list holding "GIS" and the number 5, checking Slope still returns true because of
        // the numeric entry, while checking gis matches GIS without regard to case.
        foreach (var policyItem in policyList.EnumerateArray())
        {
            // Unknown entries are ignored for client compatibility, but a recognized entry
            // with the wrong type fails closed as an invalid signed policy.
            if (policyItem.ValueKind != JsonValueKind.String ||
                string.Equals(policyItem.GetString(), name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public string OrganizationPolicyHash
    {
        get
        {
            using var json = JsonDocument.Parse(Key);
            // Returns an empty string when the property is absent or is not a string.
            return json.RootElement.TryGetProperty("org_policy_hash", out var value)
                && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : string.Empty;
        }
    }

    /// <summary>
    /// The comparison is strict, so at exactly the limit instant the trial allowance still counts.
    /// </summary>
    public bool DailyLimitReached
        => TrustedClock.UtcNow > DailyLimitDate;

    public bool LeaseValid
        => TrustedClock.UtcNow <= LeaseDate;

    // validity check, considering token integrity and expiration
    public bool IsValid
        => AuthService.ValidateAppToken(_token, out _);

    /// <summary>
    /// Returns the decoded JSON payload; every payload property parses this string afresh.
    /// </summary>
    public string Key => Deconstruct(_token)?[0] ?? null;

    /// <summary>
    /// Hashes only the payload, so the signature has no effect on the value.
    /// </summary>
    public string Hash
        => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Key)));

    private static DateTime NormalizeUtc(DateTime date)
    {
        // A date without an offset is taken as already UTC; a local date is converted to UTC.
        return date.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(date, DateTimeKind.Utc)
            : date.ToUniversalTime();
    }

    private string[] Deconstruct(string token)
    {
        var parts = token.Split('.');
        // The token must have exactly one dot; with two dots this returns null and the constructor
        // rejects the token. A first part that is not valid Base64 makes Convert.FromBase64String
        // throw a FormatException here instead.
        if (parts.Length == 2)
            return
            [
                Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])), // JSON paylaod
                parts[1]                                                     // signature
            ];

        return null;
    }
}
