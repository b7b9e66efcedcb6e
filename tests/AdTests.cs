/*
 * Checks AdFetch against a local ad server process. Each AdServer starts the server on a free
 * loopback port, waits for its first output line and points AdFetch at it through
 * LAYERCHANGE_ADS_BASE. The test runs two servers in turn: the first leads to a cached ad, video
 * and update notice, and the second, which offers an expired ad, leads to them being cleared.
 * XDG_DATA_HOME is pointed at a temp folder first, so Ads and SettingsStore write there.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LayerChangeUi;
using LayerChangeUi.Services;
using static LayerChange.Tests.AcadHost;

namespace LayerChange.Tests;

/// <summary>
/// Classes in the same xUnit collection do not run in parallel, which matters because these tests
/// change process-wide environment variables.
/// </summary>
[Collection("LocalAppData")]
public class AdTests
{
    /// <summary>The stand-in ad service on a free loopback port, with AdFetch pointed at it.</summary>
    private sealed class AdServer : IDisposable
    {
        private readonly Process _process;

        public AdServer(params string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Binding to port 0 lets the OS choose a free port; the listener is stopped so the
            // server process can bind that port itself.
            listener.Stop();
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (var a in new[] { Path.Combine(Bin, "ad-server.dll"), "--port", port.ToString() }.Concat(args)) psi.ArgumentList.Add(a);
            _process = Process.Start(psi)!;
            // ReadLine blocks until the server prints, so no fetch starts before it reports that
            // it is listening.
            Assert.StartsWith("listening on", _process.StandardOutput.ReadLine());
            Environment.SetEnvironmentVariable("LAYERCHANGE_ADS_BASE", $"http://127.0.0.1:{port}");
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }

    private static async Task FetchUntil(Func<bool> done)
    {
        AdFetch.Start();
        // Polls every 100 ms for at most 300 checks, about 30 seconds, then asserts once more so
        // that a timeout fails the test.
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    [Fact]
    public async Task Fetch_CachesSignedAdAndUpdateNotice_AndClearsAnExpiredAd()
    {
        var data = TempDir();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var video = Write(data, "ad.mp4", "video bytes");
        // The lower-case hex SHA-256 of the video names the cached file in Ads.Folder and the path
        // under Ads.VirtualHostName.
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(video))).ToLowerInvariant();
        string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

        using (new AdServer("--video", video, "--caption", "広告", "--click-url", "https://shop.example/", "--expires", Day(1),
                   "--latest-version", "9.9.9", "--latest-url", "https://dl.example/"))
            await FetchUntil(() => File.Exists(Ads.CurrentJsonPath));

        var ad = Ads.TryGetCurrent()!;
        Assert.Equal(("広告", "https://shop.example/", $"https://{Ads.VirtualHostName}/{sha}.mp4"), (ad.Caption, ad.ClickUrl, ad.VideoUrl));
        Assert.True(File.Exists(Path.Combine(Ads.Folder, sha + ".mp4")));
        Assert.Equal(("9.9.9", "https://dl.example/"), UpdateNotice.TryGet());
        SettingsStore.SetUpdateDismissedVersion("9.9.9");
        Assert.Null(UpdateNotice.TryGet());
        // After 9.9.9 is dismissed, a newer latest version of 9.9.10 brings the notice back, and a
        // latest version equal to AppInfo.Version yields none.
        UpdateNotice.Save(ad with { Latest = new() { [AdFetch.ProductId] = new LatestEntry("9.9.10", "https://dl.example/") } });
        Assert.Equal(("9.9.10", "https://dl.example/"), UpdateNotice.TryGet());
        UpdateNotice.Save(ad with { Latest = new() { [AdFetch.ProductId] = new LatestEntry(AppInfo.Version, "https://dl.example/") } });
        Assert.Null(UpdateNotice.TryGet());
        Assert.False(Ads.HiddenToday());
        Ads.HideToday();
        Assert.True(Ads.HiddenToday());

        // The expiry is yesterday, so the loop waits for the current ad JSON to be deleted; the
        // asserts then check that cached videos are removed as well.
        using (new AdServer("--video", video, "--expires", Day(-1)))
            await FetchUntil(() => !File.Exists(Ads.CurrentJsonPath));
        Assert.Empty(Directory.GetFiles(Ads.Folder, "*.mp4"));
        Assert.Null(Ads.TryGetCurrent());
    }
}
