/*
 * Internal tag for four assistant tool sources, numbered zero to three in declared order.
 */
namespace syrarix.Core.AI;

internal enum AssistantToolSource
{
    Documentation,
    State,
    Action,
    SiteInsights
}
