namespace syrarix.Core.GIS;

/// <summary>
/// Centralised OpenStreetMap tag keys and well-known values shared by the data
/// and core layers. Nothing in here is API-specific.
/// </summary>
public static class OsmTags
{
    /// <summary>Tag indicating a feature is a building polygon.</summary>
    public const string KeyBuilding = "building";

    /// <summary>Tag indicating a feature is a building part polygon (e.g. floors).</summary>
    public const string KeyBuildingPart = "building:part";

    /// <summary>Total height of the building, in metres.</summary>
    public const string KeyHeight = "height";

    /// <summary>Height above ground where the building begins, in metres.</summary>
    public const string KeyMinHeight = "min_height";

    /// <summary>Number of building levels/storeys (modern key).</summary>
    public const string KeyLevels = "building:levels";

    /// <summary>Number of building levels/storeys (legacy key).</summary>
    public const string KeyLevelsLegacy = "levels";

    /// <summary>Lowest storey level a building part spans from (modern).</summary>
    public const string KeyMinLevel = "building:min_level";

    /// <summary>Lowest storey level a building part spans from (legacy).</summary>
    public const string KeyMinLevelLegacy = "min_level";

    /// <summary>Roof shape (e.g. flat, pyramidal, dome, gabled, hipped...).</summary>
    public const string KeyRoofShape = "roof:shape";

    /// <summary>Roof height in metres, if tagged.</summary>
    public const string KeyRoofHeight = "roof:height";

    /// <summary>Roof ridge compass direction in degrees (e.g. "90" = east-west ridge).</summary>
    public const string KeyRoofDirection = "roof:direction";

    /// <summary>Alternative OSM key name for roof direction.</summary>
    public const string KeyRoofOrientation = "roof:orientation";

    /// <summary>Roof colour.</summary>
    public const string KeyRoofColour = "roof:colour";

    /// <summary>Roof material (e.g. tiles, metal, glass).</summary>
    public const string KeyRoofMaterial = "roof:material";

    /// <summary>Natural-history key; 'tree' marks an individual tree node.</summary>
    public const string KeyNatural = "natural";

    /// <summary>Leaf habit of a tree: broadleaved or needleleaved.</summary>
    public const string KeyLeafType = "leaf_type";

    /// <summary>Canopy diameter in metres.</summary>
    public const string KeyDiameterCrown = "diameter_crown";

    /// <summary>
    /// Value of the natural key that marks a single tree node.
    /// </summary>
    public const string ValueTree = "tree";

    // ----- Taxonomy tags -------------------------------------------------------
    // See: https://wiki.openstreetmap.org/wiki/Key:taxon

    /// <summary>Taxonomic genus (e.g. "Ulmus").</summary>
    public const string KeyGenus = "genus";

    /// <summary>Latin species name (e.g. "Ulmus minor").</summary>
    public const string KeySpecies = "species";

    /// <summary>Taxon of the tree.</summary>
    public const string KeyTaxon = "taxon";

    /// <summary>Leaf cycle: evergreen, semi-evergreen, or deciduous.</summary>
    public const string KeyLeafCycle = "leaf_cycle";

    // ----- Element metadata keys ----------------------------------------------

    /// <summary>OSM element type (way, relation, node).</summary>
    public const string KeyType = "type";

    /// <summary>OSM element ID.</summary>
    public const string KeyId = "id";

    /// <summary>Parent relation chain of an element.</summary>
    public const string KeyParentRelations = "parent_relations";

    // ----- OSM element-type and member-role string constants ------------------

    /// <summary>OSM element type for multipolygons.</summary>
    public const string TypeMultipolygon = "multipolygon";

    /// <summary>OSM element type for relations.</summary>
    public const string TypeRelation = "relation";

    /// <summary>OSM element type for ways.</summary>
    public const string TypeWay = "way";

    /// <summary>OSM element type for nodes.</summary>
    public const string TypeNode = "node";

    // ----- Multipolygon member roles ------------------------------------------

    /// <summary>OSM multipolygon member role: outer ring.</summary>
    public const string RoleOuter = "outer";

    /// <summary>OSM multipolygon member role: inner ring (courtyard).</summary>
    public const string RoleInner = "inner";

    // ----- Roof shape string constants (match roof:shape OSM values) ----------

    /// <summary>OSM roof:shape value: flat roof.</summary>
    public const string RoofFlat = "flat";

    /// <summary>OSM roof:shape value: pyramidal roof.</summary>
    public const string RoofPyramidal = "pyramidal";

    /// <summary>OSM roof:shape value: cone roof.</summary>
    public const string RoofCone = "cone";

    /// <summary>OSM roof:shape value: dome roof.</summary>
    public const string RoofDome = "dome";

    /// <summary>OSM roof:shape value: onion-domed roof.</summary>
    public const string RoofOnion = "onion";

    /// <summary>OSM roof:shape value: gabled roof.</summary>
    public const string RoofGabled = "gabled";

    /// <summary>OSM roof:shape value: hipped roof.</summary>
    public const string RoofHipped = "hipped";
}
