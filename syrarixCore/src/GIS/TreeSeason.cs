/*
 * Tree season choice; Summer is the default zero value.
 */
namespace syrarix.Core.GIS;

public enum TreeSeason
{
    Summer,
    Winter
}
