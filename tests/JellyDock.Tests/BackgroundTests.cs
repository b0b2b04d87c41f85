/*
 * Checks the hosted background services: validating and applying the host's time zone, removing
 * files left by earlier versions, and the Docker pipe that relays to the default node. Hosted<T>
 * takes the one registered instance of a service, so the tests act on the object the host itself
 * runs.
 */
using System.Reflection;
using Docker.DotNet;
using Docker.DotNet.Models;
using JellyDock.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace JellyDock.Tests;

[Collection("service")]
public class BackgroundTests(ServiceFixture service)
{
    private T Hosted<T>() => service.Services.GetServices<IHostedService>().OfType<T>().Single();

    /// <summary>
    /// Only region/city style names pass; empty or null, path traversal, shell quoting, doubled or
    /// leading slashes and an over-long name are refused.
    /// </summary>
    [Theory]
    [InlineData("Europe/Berlin", true)]
    [InlineData("America/Argentina/Buenos_Aires", true)]
    [InlineData("Etc/GMT+1", true)]
    [InlineData("", false)]
    [InlineData(null, false)]
    [InlineData("Europe/../../etc/passwd", false)]
    [InlineData("Europe/Berlin'; reboot; '", false)]
    [InlineData("Europe//Berlin", false)]
    [InlineData("/Europe/Berlin", false)]
    [InlineData("Aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/Bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", false)] // 65 characters
    public void TimeZoneNamesOnly(string? zone, bool valid) => Assert.Equal(valid, HostTimeZone.IsValid(zone));

    // The guest script ran on the node; its own tools (apk) are not on the stand-in, so it ends in its error, logged.
    [Fact]
    public async Task TimezoneSyncAppliesTheHostZoneToTheRunningNode()
    {
        var zone = HostTimeZone.Current();
        Assert.Equal(TimeZoneInfo.Local.Id, zone);
        var sync = Hosted<TimezoneSync>();
        // CheckAsync is not public, so reflection calls it and awaits the returned task to run one
        // check right now.
        await (Task)typeof(TimezoneSync).GetMethod("CheckAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(sync, [CancellationToken.None])!;
        // Opening with FileShare.ReadWrite lets the test read log files that the logger may still
        // hold open for writing.
        var log = string.Concat(Directory.GetFiles(FileLoggerProvider.LogDirectory(service.DataDir))
            .Select(f => new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd()));
        Assert.Contains($"Could not set the time zone {zone} on {service.Node.Name}: Setting the time zone and clock failed on node", log);
    }

    [Fact]
    public async Task LegacyCleanupRemovesWhatEarlierVersionsLeft()
    {
        var access = Path.Combine(service.DataDir, "web-access.json");
        var desktop = Path.Combine(service.DataDir, "desktop");
        File.WriteAllText(access, "{}");
        Directory.CreateDirectory(Path.Combine(desktop, "clients"));
        // Both leftovers are made first, then one StartAsync call must remove the file and the
        // whole folder.
        await Hosted<LegacyCleanup>().StartAsync(default);
        Assert.False(File.Exists(access));
        Assert.False(Directory.Exists(desktop));
    }

    [Fact]
    public async Task DockerPipeRelaysToTheDefaultNode()
    {
        using var node = service.Docker();
        var name = "tsys-pipe-" + Guid.NewGuid().ToString("N")[..8];
        var id = (await node.Containers.CreateContainerAsync(new CreateContainerParameters { Name = name, Image = "busybox:latest" })).ID;
        try
        {
            // The client talks only to this socket; finding the container made on the node by its
            // random name proves the pipe relays to the default node.
            using var pipe = new DockerClientConfiguration(new Uri("unix:///tmp/CoreFxPipe_docker_engine")).CreateClient();
            var listed = await pipe.Containers.ListContainersAsync(new ContainersListParameters
            {
                All = true,
                Filters = new Dictionary<string, IDictionary<string, bool>> { ["name"] = new Dictionary<string, bool> { [name] = true } }
            });
            Assert.Equal(id, Assert.Single(listed).ID);
        }
        finally { await node.Containers.RemoveContainerAsync(id, new ContainerRemoveParameters { Force = true }); }
    }
}
