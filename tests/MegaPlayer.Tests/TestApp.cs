using MauiHost;

// MAUI's state is static (Application.Current, the messenger, routes), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MegaPlayer.Tests;

/// <summary>
/// The app started through the host in a home folder of its own, where its database,
/// preferences and music live.
/// </summary>
public sealed class TestApp : IDisposable
{
    public TestApp()
    {
        Home = Directory.CreateTempSubdirectory("megaplayer-").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Host = AppHost.Start();
    }

    public string Home { get; }
    public AppHost Host { get; private set; }
    public Page? Page => Host.CurrentPage;

    public T Get<T>() where T : notnull => ((IPlatformApplication)Host).Services.GetRequiredService<T>();

    /// <summary>Sleeps the app, as leaving it does, and starts it again in the same home.</summary>
    public void Restart()
    {
        Host.Stop();
        Host.Dispose();
        Host = AppHost.Start();
    }

    /// <summary>
    /// Writes silent MPEG-1 Layer III frames (32 kbps, 44.1 kHz, mono) for at least the length asked, then
    /// tags them with TagLibSharp.
    /// </summary>
    public string Mp3(string relativePath, string title = "", uint track = 0, double seconds = 2,
        string artist = "", byte[]? art = null, string album = "")
    {
        var path = Path.Combine(Home, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var frame = new byte[104];
        frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x10; frame[3] = 0xC4;
        // TagLib takes the length from the byte count at 32 kbps: 4000 bytes a second.
        int frames = (int)Math.Ceiling(seconds * 4000 / frame.Length);
        using (var stream = File.Create(path))
            for (int i = 0; i < frames; i++)
                stream.Write(frame);

        using var file = TagLib.File.Create(path);
        file.Tag.Title = title;
        file.Tag.Performers = new[] { artist };
        file.Tag.Album = album;
        file.Tag.Track = track;
        if (art is not null)
            file.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(new TagLib.ByteVector(art)) };
        file.Save();
        return path;
    }

    /// <summary>Waits for work the app started without awaiting, such as a page's load.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }

    public void Dispose()
    {
        Host.Dispose();
        Directory.Delete(Home, true);
    }
}
