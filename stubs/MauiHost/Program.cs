using MauiHost;

// Starts the app as a platform would, shows which page is up and each page the app goes to by
// itself (a restored session opens Now Playing), and on a line or the end of input sends the app
// to sleep so it saves its state, as a phone or PC does when the app is left.
using var host = AppHost.Start();
ShowPage();
host.Shell.Navigated += (_, _) => ShowPage();
Console.In.ReadLine();
host.Stop();
return 0;

void ShowPage() => Console.WriteLine($"{host.CurrentPage?.GetType().Name}: {host.CurrentPage?.Title}");
