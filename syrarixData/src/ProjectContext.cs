/*
 * Immutable records that group a site's location and projection year, its observed and projected
 * weather series, generated insight results, and documentation search results, each with
 * value-based equality.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Data;

/// <summary>
/// IsSouthernHemisphere is stored alongside Latitude, and nothing here derives it from Latitude's
/// sign.
/// </summary>
public sealed record ProjectContextSnapshot(
    double Latitude,
    double Longitude,
    string LocationName,
    bool IsSouthernHemisphere,
    int ProjectionYear);

public sealed record SiteInputSnapshot(
    ProjectContextSnapshot Project,
    DailyWeather[] WeatherData,
    HourlyWeatherData[] HourlyWeatherData,
    DailyWeather[] Projection2050Data,
    DailyWeather[] Projection2075Data);

/// <summary>
/// IsComplete is true unless a caller passes it explicitly.
/// </summary>
public sealed record SiteInsightsSnapshot(
    string Summary,
    ClimateAnalogResult ClimateAnalog2050,
    ClimateAnalogResult ClimateAnalog2075,
    DateTime GeneratedAtUtc,
    bool IsComplete = true);

/// <summary>
/// Carries both a short BodyExcerpt and the full Body.
/// </summary>
public sealed record DocumentationSearchHit(
    string Id,
    string Type,
    string Title,
    string Summary,
    string Module,
    string BodyExcerpt,
    string Body,
    IReadOnlyList<string> Tags,
    IReadOnlyList<string> RelatedIds,
    IReadOnlyList<string> SourceFiles);
