using syrarix.ExampleUI;
using syrarix.UI.Core;

// Builds the main screen as the plug-in's panel does (MainUI.Build with the host's services) for
// a signed-in user at a site with a year of weather, picks the Wind tab in its menu with a click
// and writes the screen to a PNG (default: main.png in the working directory). No analysis is
// licensed here, so the tab shows what an unlicensed user sees.
string output = args.Length > 0 ? args[0] : "main.png";
string work = Directory.CreateTempSubdirectory("syrarix-example-ui").FullName;
try
{
    var settings = Site.CreateSettings(work);
    var main = new MainScreen(settings) { Auth = StandIn.Create<syrarix.Data.Interfaces.IAuthService>() };
    main.Auth.IsLoggedIn.Active = true;
    var host = new OffscreenHost(main.Build(), 480, 1000, idle: main.Ui.Run);
    host.Settle();

    host.Click(OffscreenHost.CenterOf(MainScreen.MenuButtons().Single(b => b.Text == "Wind")));
    host.Settle();

    host.SavePng(output);
    Console.WriteLine($"Main screen, {settings.ActiveTabName.Text} tab: {Path.GetFullPath(output)}");
}
finally
{
    Directory.Delete(work, true);
}
