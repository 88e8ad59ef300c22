using MauiHost;

// Starts the app as a platform would, shows which page is up, and on a line or the end of input
// sends the app to sleep so it saves its state, as a phone or PC does when the app is left.
using var host = AppHost.Start();
var page = host.CurrentPage;
Console.WriteLine($"{page?.GetType().Name}: {page?.Title}");
Console.In.ReadLine();
host.Stop();
return 0;
