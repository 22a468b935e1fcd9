/*
 * Saves a road corridor's data on a Rhino object, both as a JSON definition under a versioned key
 * and as separate numeric entries for width, corner radius, bend radius and crossfall. Read
 * rebuilds the data from the JSON when it parses, and from the numeric entries otherwise. Write
 * edits a duplicate of the object's attributes and returns whatever ModifyAttributes reports.
 */
using System;
using System.Text.Json;
using syrarix.Core.ModifierStack.Geometry;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Runtime;

namespace syrarix.GIS;

/// <summary>
/// Persists <see cref="CorridorCurveData"/> on Rhino object UserDictionaries.
/// </summary>
public static class RoadCurveAttributes
{
    public const string DefinitionKey = "syrarix.road.definition.v1";

    /// <summary>Lightweight keys (also written alongside <see cref="DefinitionKey"/>).</summary>
    public const string WidthKey = "syrarix.road.width";
    public const string CornerRadiusKey = "syrarix.road.cornerRadius";
    public const string BendRadiusKey = "syrarix.road.bendRadius";
    public const string CrossfallKey = "syrarix.road.crossfall";

    public static CorridorCurveData Read(RhinoObject? obj, CorridorCurveData? defaults)
    {
        // The curve id is the object's id, or Guid.Empty when no object is given; defaults are
        // layered on before anything stored is read.
        var data = new CorridorCurveData { CurveId = obj?.Id ?? Guid.Empty };
        if (defaults is not null)
            data.CopyAttributesFrom(defaults);

        var ud = obj?.Attributes.UserDictionary;
        if (ud is null)
            return data;

        if (ud.TryGetString(DefinitionKey, out var json))
        {
            // When defaults are supplied and a definition exists, the JSON is not parsed and the
            // numeric keys are not read: the result is the defaults plus their RoadId.
            if (defaults is not null)
            {
                data.RoadId = defaults.RoadId;
                return data;
            }

            try
            {
                var parsed = JsonSerializer.Deserialize<CorridorCurveData>(json);
                if (parsed is not null)
                {
                    data.CopyAttributesFrom(parsed);
                    // Only a stored CurveId equal to this object's id keeps the stored road id;
                    // otherwise the road id becomes this object's own id.
                    data.RoadId = parsed.CurveId == data.CurveId ? parsed.RoadId : data.CurveId;
                    return data;
                }
            }
            catch (JsonException)
            {
            }
            catch (System.ArgumentException)
            {
            }
        }

        if (defaults is null && !string.IsNullOrWhiteSpace(obj?.Name))
            data.Name = obj.Name;
        // Reached when there is no definition, or it fails to parse or yields null; non-finite or
        // out-of-range values are ignored and the earlier value stays.
        if (ud.TryGetDouble(WidthKey, out var width) && double.IsFinite(width) && width >= 0.02)
            data.Width = width;
        if (ud.TryGetDouble(CornerRadiusKey, out var corner) && double.IsFinite(corner) && corner >= 0)
            data.CornerRadius = corner;
        if (ud.TryGetDouble(BendRadiusKey, out var bend) && double.IsFinite(bend) && bend >= 0)
            data.BendRadius = bend;
        if (ud.TryGetDouble(CrossfallKey, out var cross) && double.IsFinite(cross))
            data.Crossfall = cross;

        return data;
    }

    public static bool Write(RhinoDoc? doc, Guid curveId, CorridorCurveData? data)
    {
        var rec = doc?.Objects.FindId(curveId);
        if (rec is null || data is null)
            return false;

        var attrs = rec.Attributes.Duplicate();
        var ud = attrs.UserDictionary;
        if (data.Width is { } w)
            ud.Set(WidthKey, w);
        else
            ud.Remove(WidthKey);

        if (data.CornerRadius is { } cr)
            ud.Set(CornerRadiusKey, cr);
        else
            ud.Remove(CornerRadiusKey);

        ud.Set(BendRadiusKey, data.BendRadius);
        ud.Set(CrossfallKey, data.Crossfall);
        ud.Set(DefinitionKey, JsonSerializer.Serialize(data));

        return doc!.Objects.ModifyAttributes(rec, attrs, quiet: true);
    }
}
