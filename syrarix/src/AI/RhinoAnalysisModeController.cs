/*
 * Switches the analysis overlays held in an AnalysisManagerCollection on or off by mode. SetActive
 * maps each RhinoAssistantAnalysisMode to one BooleanBinding toggle and writes it through
 * SetBindingState. Turning a mode on first runs DeactivateAll, so the mode that was on before is
 * cleared.
 */
using System;
using syrarix.Data;

namespace syrarix.AI
{
    internal static class RhinoAnalysisModeController
    {
        public static void SetActive(AnalysisManagerCollection amc, RhinoAssistantAnalysisMode mode, bool isActive)
        {
            // Only activation clears the others; turning a mode off touches just that mode's
            // toggle and leaves any other active one as it is.
            if (isActive)
            {
                DeactivateAll(amc);
            }

            switch (mode)
            {
                case RhinoAssistantAnalysisMode.Sunlight:
                    SetBindingState(amc.SunlightManager.Toggle, isActive);
                    break;
                case RhinoAssistantAnalysisMode.Daylight:
                    SetBindingState(amc.DaylightManager.Toggle, isActive);
                    break;
                case RhinoAssistantAnalysisMode.Wind:
                    SetBindingState(amc.WindManager.Toggle, isActive);
                    break;
                // Microclimate has no manager of its own: it is the second toggle on WindManager.
                case RhinoAssistantAnalysisMode.Microclimate:
                    SetBindingState(amc.WindManager.MicroclimateToggle, isActive);
                    break;
                case RhinoAssistantAnalysisMode.Stormwater:
                    SetBindingState(amc.StormwaterManager.Toggle, isActive);
                    break;
                case RhinoAssistantAnalysisMode.Earthworks:
                    SetBindingState(amc.EarthworksManager.Toggle, isActive);
                    break;
                case RhinoAssistantAnalysisMode.Views:
                    SetBindingState(amc.ViewsManager.Toggle, isActive);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        /// <summary>
        /// Writes Active only when it differs from state, so a binding already at the wanted value
        /// is not assigned again.
        /// </summary>
        public static void SetBindingState(BooleanBinding binding, bool state)
        {
            if (binding.Active != state)
                binding.Active = state;
        }

        private static void DeactivateAll(AnalysisManagerCollection amc)
        {
            SetBindingState(amc.SunlightManager.Toggle, false);
            SetBindingState(amc.DaylightManager.Toggle, false);
            SetBindingState(amc.WindManager.Toggle, false);
            SetBindingState(amc.WindManager.MicroclimateToggle, false);
            SetBindingState(amc.StormwaterManager.Toggle, false);
            SetBindingState(amc.EarthworksManager.Toggle, false);
            SetBindingState(amc.ViewsManager.Toggle, false);
        }
    }
}
