/*
 * Checks two system endpoints through the admin client. The diagnostics test first runs a busybox
 * container that prints a line and exits, so the node report has an exited container with logs,
 * then reads named entries from the returned zip. The container is force-removed in finally. The
 * system info test expects a 500 whose error says the call is not supported on this platform.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Docker.DotNet.Models;
using JellyDock.Services;
using Microsoft.Extensions.DependencyInjection;

namespace JellyDock.Tests;

[Collection("service")]
public class SystemTests(ServiceFixture service)
{
    [Fact]
    public async Task DiagnosticsZipHasSummaryNodeReportsAndLogs()
    {
        using var docker = service.Docker();
        // An 8-hex-digit suffix keeps the container name from clashing with leftovers of earlier
        // runs.
        var name = "tsys-exited-" + Guid.NewGuid().ToString("N")[..8];
        var id = (await docker.Containers.CreateContainerAsync(new CreateContainerParameters
        {
            Name = name, Image = "busybox:latest", Cmd = ["echo", "tsys said goodbye"]
        })).ID;
        try
        {
            await docker.Containers.StartContainerAsync(id, new ContainerStartParameters());
            // Waits for the exit so the echoed line is in the container log before the report is
            // built.
            await docker.Containers.WaitContainerAsync(id);

            var res = await service.Admin.GetAsync("/api/system/diagnostics");
            Assert.Equal("application/zip", res.Content.Headers.ContentType?.MediaType);
            using var zip = new ZipArchive(await res.Content.ReadAsStreamAsync());
            // Opens an entry by path; a missing entry fails at the ! dereference.
            string Read(string entry) => new StreamReader(zip.GetEntry(entry)!.Open()).ReadToEnd();
            Assert.Contains($"JellyDock {AppInfo.Version}", Read("summary.txt"));
            Assert.Contains("License      : plan Free", Read("summary.txt"));
            Assert.NotNull(zip.GetEntry("nodes.json"));
            var report = Read($"nodes/{service.Node.Name}.txt");
            // The node report must name the VM state, Docker, containers, images, volumes and the
            // exited container's last log lines.
            foreach (var part in new[] { "VM state: Running", "Docker ", "CONTAINERS", "IMAGES", "busybox:latest", "VOLUMES",
                         $"last log lines of {name}", "tsys said goodbye" })
                Assert.Contains(part, report);
            // At least one non-empty log file must sit under logs/.
            Assert.Contains(zip.Entries, e => e.FullName.StartsWith("logs/jellydock-") && e.Length > 0);
        }
        finally { await docker.Containers.RemoveContainerAsync(id, new ContainerRemoveParameters { Force = true }); }
    }

    [Fact]
    public async Task SystemInfoAnswersItsWindowsOnlyError()
    {
        var res = await service.Admin.GetAsync("/api/system");
        Assert.Equal(HttpStatusCode.InternalServerError, res.StatusCode);
        Assert.Contains("not supported on this platform",
            (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }
}
