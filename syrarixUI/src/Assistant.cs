/*
 * Builds the assistant view as a vertical stack holding a chat panel bound to the AI service and
 * an expert section with a microphone picker. The chat panel owns the microphone service; the
 * picker only lists device names and forwards the chosen index to it.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;

using SkiaSharp;

using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using syrarix.UI.Core.Services;

using Panel = syrarix.UI.Core.Panel;


namespace syrarix.UI;

public static class Assistant
{
    // ---------------------------------
    // General
    // ---------------------------------

    public static Control Build(
        IGlobalSettings globalSettings,
        IAIService aiService
    )
    {
        // Root
        var root = new StackPanel
        {
            Orientation                   = Orientation.Vertical,
            Spacing                       = 0f,
            VerticalAlignment             = VerticalAlignment.Stretch,
            Padding                       = new Padding(0f),
            SuppressDocumentationTooltip  = true
        };
        root.AddVerticalSpace(Settings.SpaceSingle);


        // Chat:
        var chat = new ChatPanel(aiService)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment   = VerticalAlignment.Stretch
        };
        chat.AddMessage("**Hey, I'm syrarix**. How can I help?", false);
        root.AddChild(chat);


        // Dropdown for mics:
        var micDropDown = new TextDropDown
        {
            ItemsProvider = () => MicrophoneService
                .GetAvailableDevices()
                .Select(d => d.Name)
                .ToList(),
            SelectedIndex = chat.MicrophoneService.DeviceNumber,
        };

        // The dropdown index goes straight to SetDevice, and the initial selection comes from
        // DeviceNumber, so both rely on GetAvailableDevices listing devices in device-number
        // order.
        micDropDown.SelectionChanged += (_, idx) => chat.MicrophoneService.SetDevice(idx);


        // Expert section:
        var expertSection = new ExpertSection(
            globalSettings.ExpertMode,
            section =>
            {
                // The section gets ExpertMode and a callback that fills its content, so the picker
                // sits there after a half-space gap rather than in the root.
                section.AddVerticalSpace(Settings.SpaceHalf);
                section.AddChild(micDropDown);
            });
        root.AddChild(expertSection);

        return root;
    }
}
