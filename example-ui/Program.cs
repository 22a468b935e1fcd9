using syrarix.Data.Interfaces;
using syrarix.ExampleUI;
using syrarix.UI;
using syrarix.UI.Core;

// Opens the site insights screen for a site with a year of weather, lets its details load, picks
// the Wind group in its menu with a click and writes the screen to a PNG
// (default: insights.png in the working directory).
string output = args.Length > 0 ? args[0] : "insights.png";
string work = Directory.CreateTempSubdirectory("syrarix-example-ui").FullName;
try
{
    var settings = Site.CreateSettings(work);
    var screen = (InsightsContentPanel)InsightsUI.Build(settings, StandIn.Create<IAIService>(), NullUsageLogger.Instance);
    var host = new OffscreenHost(screen, 1100, 1500);
    host.Settle();
    screen.EnsureDetailsLoaded();
    host.Settle();

    var groupButtons = screen.ChromeHeader!.Children.OfType<Button>().ToList();
    host.Click(OffscreenHost.CenterOf(groupButtons[2]));
    host.Settle();

    host.SavePng(output);
    Console.WriteLine($"Insights, Wind group: {Path.GetFullPath(output)}");
}
finally
{
    Directory.Delete(work, true);
}
