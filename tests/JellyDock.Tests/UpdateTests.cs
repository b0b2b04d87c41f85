/*
 * Covers update status, check, rate limit and install refusal over HTTP, and the size and SHA-256
 * checks of UpdateService.DownloadAsync called directly. Expected values come from the manifest
 * fetched at the URL in JellyDock__UpdateUrl, the same one the service reads. The second check
 * right after the first must get 429, so the order of requests inside StatusCheckWaitAndInstall
 * matters.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using JellyDock.Services;
using Microsoft.Extensions.DependencyInjection;

namespace JellyDock.Tests;

// The update source is the stand-in server of stubs/up.sh, named by JellyDock__UpdateUrl (stubs/env.sh).
[Collection("service")]
public class UpdateTests(ServiceFixture service)
{
    /// <summary>
    /// Deserializes the manifest from the configured update URL.
    /// </summary>
    private static Task<UpdateManifest?> Manifest() =>
        new HttpClient().GetFromJsonAsync<UpdateManifest>(Environment.GetEnvironmentVariable("JellyDock__UpdateUrl"));

    [Fact]
    public async Task StatusCheckWaitAndInstall()
    {
        var manifest = (await Manifest())!;
        var status = await service.Admin.GetFromJsonAsync<JsonElement>("/api/update");
        Assert.Equal(AppInfo.Version, status.GetProperty("current").GetString());

        // The first check succeeds: error is JSON null, and latest, notes and size equal the
        // manifest.
        var res = await service.Admin.PostAsync("/api/update/check", null);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        status = await res.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(JsonValueKind.Null, status.GetProperty("error").ValueKind);
        Assert.Equal((manifest.Version, true, manifest.Notes, manifest.Size), (status.GetProperty("latest").GetString(),
            status.GetProperty("available").GetBoolean(), status.GetProperty("notes").GetString(), status.GetProperty("size").GetInt64()));

        res = await service.Admin.PostAsync("/api/update/check", null);
        // An immediate second check gets 429 with retryAfter in 1..60. The message quotes that
        // same number, e.g. "wait 42 seconds".
        Assert.Equal(HttpStatusCode.TooManyRequests, res.StatusCode);
        var wait = await res.Content.ReadFromJsonAsync<JsonElement>();
        var seconds = wait.GetProperty("retryAfter").GetInt32();
        Assert.InRange(seconds, 1, 60);
        Assert.Contains($"wait {seconds} seconds", wait.GetProperty("message").GetString());

        res = await service.Admin.PostAsync("/api/update/install", null);
        // Install answers 409 off Windows with a fixed message.
        Assert.Equal(HttpStatusCode.Conflict, res.StatusCode);
        Assert.Equal("Updates can only be installed on Windows.",
            (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task DownloadMustMatchSizeAndSha256()
    {
        var manifest = (await Manifest())!;
        var updates = service.Services.GetRequiredService<UpdateService>();
        // Returns the path of a file whose length equals the manifest Size.
        var path = await updates.DownloadAsync(manifest, default);
        Assert.Equal(manifest.Size, new FileInfo(path).Length);

        // A size one byte too large throws InvalidDataException naming the expected size, and
        // afterwards no file is left at the path of the earlier good download.
        var bad = await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(manifest with { Size = manifest.Size + 1 }, default));
        Assert.Contains($"the manifest says {manifest.Size + 1}", bad.Message);
        Assert.False(File.Exists(path));
        // A wrong hash of the right length fails the SHA-256 check and also leaves no file at that
        // path.
        bad = await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(manifest with { Sha256 = new string('0', 64) }, default));
        Assert.Contains("SHA-256", bad.Message);
        Assert.False(File.Exists(path));
    }
}
