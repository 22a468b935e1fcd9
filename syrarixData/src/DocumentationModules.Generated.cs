/*
 * Lists the module prefixes; each string is the first segment of every key in the DocumentationIds
 * class of the same name.
 */
namespace syrarix.Data;

public static class DocumentationModules
{
    public const string Start = "start";
    public const string Insights = "insights";
    public const string Sunlight = "sunlight";
    public const string Daylight = "daylight";
    public const string Wind = "wind";
    public const string Microclimate = "microclimate";
    public const string Stormwater = "stormwater";
    public const string Earthworks = "earthworks";
    public const string Views = "views";
    public const string Terrain = "terrain";
    public const string Tree = "tree";
    public const string Carbon = "carbon";
    public const string Biodiversity = "biodiversity";
    /// <summary>
    /// Tutorial counts as a module here too, with its own keys under DocumentationIds.Tutorial.
    /// </summary>
    public const string Tutorial = "tutorial";
}
