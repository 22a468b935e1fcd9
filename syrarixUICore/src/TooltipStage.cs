/*
 * Internal tooltip stages; None is 0, so it is the default.
 */
namespace syrarix.UI.Core;

enum TooltipStage
{
    None,
    Basic,
    Extended
}
