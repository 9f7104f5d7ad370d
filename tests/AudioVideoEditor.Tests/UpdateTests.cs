/*
 * Tests UpdateService's update check against a local HTTP server that answers a single request
 * with a given manifest. The settings file points the check at that server. Also steps
 * UpdateCoordinator's shared instance through its workflow states.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using Xunit;

namespace AudioVideoEditor.Tests;

[Collection("Settings")]
public class UpdateServiceTests
{
    private static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port, which is read and then released
        // for HttpListener to use.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Serves one manifest on 127.0.0.1, points the settings file at it, and runs the check as CheckUpdatesAsync does.
    /// </summary>
    private static async Task<UpdateResult?> CheckAgainst(string manifest)
    {
        int port = FreePort();
        string url = $"http://127.0.0.1:{port}/version.json";
        using var listener = new HttpListener();
        // HttpListener prefixes must end with '/'.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request and then ends, so each check gets one manifest.
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(manifest);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        // The manifest URL must be in the settings file before the check runs, because
        // UpdateService reads its address from there.
        TestEnvironment.RestartSettings($"{{\"UpdateManifestUrl\":\"{url}\"}}");
        try
        {
            var result = await UpdateService.CheckForUpdatesAsync();
            // Waiting on the server task makes its exceptions surface. If no request arrived
            // within 10 s, this throws.
            await serve.WaitAsync(TimeSpan.FromSeconds(10));
            return result;
        }
        finally
        {
            // Deleting the settings file returns later tests in the collection to the default URL.
            TestEnvironment.RestartSettings(null);
        }
    }

    private static Version Running
    {
        get
        {
            var v = typeof(UpdateService).Assembly.GetName().Version!;
            // The revision is dropped because CurrentVersion is compared as major.minor.build.
            return new Version(v.Major, v.Minor, v.Build);
        }
    }

    [Fact]
    public async Task NewerVersionIsAnUpdate()
    {
        // A major version one above the running build is newer whatever that build is.
        var latest = new Version(Running.Major + 1, 2, 3);
        // With $$, single braces stay literal JSON and only {{…}} is interpolated.
        var result = await CheckAgainst($$"""{"latest_version":"{{latest}}","download_url":"http://127.0.0.1/setup.exe","mandatory":true,"release_notes":"Fixes","sha256":"ab12"}""");

        Assert.NotNull(result);
        Assert.True(result!.IsUpdateAvailable);
        Assert.Equal(Running, result.CurrentVersion);
        Assert.Equal(latest, result.LatestVersion);
        Assert.Equal("http://127.0.0.1/setup.exe", result.DownloadUrl);
        Assert.True(result.Mandatory);
        Assert.Equal("Fixes", result.ReleaseNotes);
        Assert.Equal("ab12", result.Sha256);
    }

    [Fact]
    public async Task SameVersionIsNotAnUpdate()
    {
        var result = await CheckAgainst($$"""{"latest_version":"{{Running}}","download_url":"http://127.0.0.1/setup.exe"}""");
        Assert.NotNull(result);
        Assert.False(result!.IsUpdateAvailable);
        // A manifest without "mandatory" gives false.
        Assert.False(result.Mandatory);
    }

    [Theory]
    [InlineData("""{"latest_version":"9.0.0"}""")]
    [InlineData("""{"latest_version":"nine","download_url":"http://127.0.0.1/setup.exe"}""")]
    public async Task IncompleteManifestGivesNull(string manifest)
    {
        Assert.Null(await CheckAgainst(manifest));
    }

    [Fact]
    public async Task UnreachableAddressGivesNull()
    {
        // Nothing listens on the free port, so the connection fails and the check gives null
        // instead of throwing.
        TestEnvironment.RestartSettings($"{{\"UpdateManifestUrl\":\"http://127.0.0.1:{FreePort()}/version.json\"}}");
        try
        {
            Assert.Null(await UpdateService.CheckForUpdatesAsync());
        }
        finally
        {
            TestEnvironment.RestartSettings(null);
        }
    }
}

public class UpdateCoordinatorTests
{
    [Fact]
    public void StatesOfTheWorkflow()
    {
        // Instance is shared, so the test first sets a known state with SetUpdateAvailable.
        var c = UpdateCoordinator.Instance;
        var result = new UpdateResult(new Version(1, 0, 0), new Version(1, 1, 0), "u", false, null, null);
        c.SetUpdateAvailable(result);
        Assert.False(c.IsBusy);

        c.SetChecking();
        // Starting a check clears the previous result.
        Assert.Null(c.CurrentResult);
        Assert.True(c.IsBusy);

        c.SetUpdateAvailable(result);
        c.SetDownloading(40);
        Assert.True(c.IsBusy);
        c.SetInstalling();
        Assert.True(c.IsBusy);

        c.Reset();
        Assert.Equal(UpdateWorkflowState.Idle, c.State);
        Assert.False(c.IsBusy);
        // Reset returns to Idle but keeps the result set before downloading.
        Assert.Same(result, c.CurrentResult);
    }
}
