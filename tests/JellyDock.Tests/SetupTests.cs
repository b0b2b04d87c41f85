/*
 * Checks the setup API that builds a new node VM: the status report, the rules that refuse a bad
 * request, and a create job run until its install step fails. Create is refused over HTTP by the
 * licence gate, so the tests also call SetupController directly through the fixture's Controller
 * helper and call SetupService.Start, which returns an error message or null. The job test changes
 * the shared JellyDockOptions object and restores it, together with the VM, the node record and
 * the files it made, in its finally block.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using JellyDock.Controllers;
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace JellyDock.Tests;

[Collection("service")]
public class SetupTests(ServiceFixture service)
{
    /// <summary>
    /// IOptions.Value hands out one shared object, so assignments made through it reach the
    /// program's services; the job test relies on this and restores every field it changes.
    /// </summary>
    private JellyDockOptions Options => service.Services.GetRequiredService<IOptions<JellyDockOptions>>().Value;
    private SetupService Setup => service.Services.GetRequiredService<SetupService>();

    [Fact]
    public async Task StatusGivesTheChecksAndSuggestions()
    {
        var s = await service.Admin.GetFromJsonAsync<JsonElement>("/api/setup/status");
        var checks = s.GetProperty("checks");
        Assert.True(checks.GetProperty("hyperV").GetBoolean() && checks.GetProperty("vSwitch").GetBoolean() && checks.GetProperty("vm").GetBoolean());
        Assert.Equal("Running", checks.GetProperty("vmState").GetString());
        // DockerHost exists: the next name and the first free address of its network; the network is fixed.
        var prefix = Options.HostIp[..(Options.HostIp.LastIndexOf('.') + 1)];
        Assert.Equal(new SetupSettings(prefix + "10", Options.HostIp, "DockerHost2", false),
            s.GetProperty("settings").Deserialize<SetupSettings>(JsonSerializerOptions.Web));
    }

    [Fact]
    public async Task CreateIsGatedAndRefusesBadRequests()
    {
        Assert.Equal(HttpStatusCode.PaymentRequired, (await service.Admin.PostAsJsonAsync("/api/setup/create", new { cpuCount = 1 })).StatusCode);

        // Behind the gate the Free plan's 2 vCPUs are already the node's.
        var api = service.Controller<SetupController>();
        // Returns the status code and the error text of an ObjectResult, or (null, null) for any
        // other result.
        async Task<(int?, string?)> Create(SetupRequest req) => await api.Create(req, default) is ObjectResult o
            ? (o.StatusCode, JsonSerializer.SerializeToElement(o.Value).GetProperty("error").GetString()) : default;
        Assert.Equal(402, (await Create(new(CpuCount: 1))).Item1);
        // With RAM and CPU both out of range, the RAM message comes first, so RAM is checked
        // before CPUs.
        Assert.Equal((400, "RAM must be between 512 and 65536 MB."), await Create(new(MemoryMb: 256, CpuCount: 0)));
        // CPU 0 gets the 400 range message while CPU 1 gets 402, so the range is checked before
        // the plan limit.
        Assert.Equal((400, "CPUs must be between 1 and 32."), await Create(new(CpuCount: 0)));

        var node = service.Node;
        Assert.Equal("Disk must be between 5 and 2048 GB.", Setup.Start(new(DiskGb: 4)));
        Assert.StartsWith("All nodes share one network.", Setup.Start(new(HostIp: "10.99.0.1")));
        Assert.StartsWith("IP must be in the network", Setup.Start(new(GuestIp: "10.99.0.10")));
        Assert.StartsWith("Node name:", Setup.Start(new(NodeName: "two words")));
        // The existing node's name is refused because a virtual disk of that name is already
        // there.
        Assert.StartsWith("The virtual disk", Setup.Start(new(NodeName: node.Name)));
        Assert.Equal($"IP {node.Ip} is already used by node '{node.Name}'.", Setup.Start(new(GuestIp: node.Ip, NodeName: "tsetup-x")));
        // None of the refused calls left a job running.
        Assert.False(Setup.IsRunning);
    }

    [Fact]
    public async Task CreateJobRunsUpToTheSerialConsole()
    {
        const string name = "tsetup-node";
        var opt = Options;
        var saved = (opt.HostIp, opt.GuestIp, opt.VmName, opt.IsoUrl);
        // Same network prefix as the host, ending in .50.
        var ip = opt.HostIp[..(opt.HostIp.LastIndexOf('.') + 1)] + "50";
        var nodes = service.Services.GetRequiredService<NodeStore>();
        var network = Path.Combine(service.DataDir, "network.json");
        var hadNetwork = File.Exists(network);
        opt.IsoUrl = Environment.GetEnvironmentVariable("JellyDock__UpdateUrl")!; // a small file on loopback
        // The new VM's COM1, answering as a failed install would.
        await using var com1 = new NamedPipeServerStream("jellydock-" + name, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Waits for the VM to open the pipe, then writes one JD_FAILED line, so the job ends on an
        // install failure instead of waiting.
        _ = Task.Run(async () => { await com1.WaitForConnectionAsync(); await com1.WriteAsync("JD_FAILED: no installer here\n"u8.ToArray()); });
        try
        {
            // null from Start means the request was accepted and the job began.
            Assert.Null(Setup.Start(new(MemoryMb: 1024, CpuCount: 1, DiskGb: 8, GuestIp: ip, NodeName: name)));
            var job = Setup.GetJob();
            // Polls every 250 ms, up to 480 times (two minutes), until the job stops.
            for (var i = 0; i < 480 && job.Running; i++, job = Setup.GetJob()) await Task.Delay(250);

            // Four steps finished, the fifth failed on the serial message, and the last three
            // never started.
            Assert.Equal(["done", "done", "done", "done", "error", "pending", "pending", "pending"], job.Steps.Select(s => s.State));
            Assert.StartsWith("Install script in the VM failed: no installer here. Host network: ", job.Error);
            Assert.Equal(name, job.Node);
            Assert.True(File.Exists(Path.Combine(service.DataDir, "alpine-virt.iso")));
            var vm = JsonDocument.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("JELLYDOCK_HYPERV_STATE")!)).RootElement
                .GetProperty("vms").EnumerateArray().Single(v => v.GetProperty("Name").GetString() == name);
            // The VM exists with the requested single CPU and is still running after the failure.
            Assert.Equal((1, "Running"), (vm.GetProperty("ProcessorCount").GetInt32(), vm.GetProperty("State").GetString()));
            Assert.Equal(new Node(name, ip), nodes.Find(name));
            // Read back on the next start as Program.cs does.
            Assert.Equal(saved.HostIp, new ConfigurationBuilder().AddJsonFile(network).Build()["JellyDock:HostIp"]);
        }
        finally
        {
            // A job that is still running is waited out for up to two more minutes before anything
            // is removed.
            for (var i = 0; i < 480 && Setup.IsRunning; i++) await Task.Delay(250);
            var q = PowerShellRunner.Q(name);
            await PowerShellRunner.RunAsync($"if (Get-VM -Name {q} -ErrorAction SilentlyContinue) {{ Remove-VM -Name {q} -Force }}");
            nodes.Remove(name);
            // The empty string skips network.json when it existed before the test, so only files
            // this test made are deleted.
            foreach (var f in new[] { name + ".vhdx", "alpine-virt.iso", "serial.log", hadNetwork ? "" : "network.json" })
                if (f != "") File.Delete(Path.Combine(service.DataDir, f));
            (opt.HostIp, opt.GuestIp, opt.VmName, opt.IsoUrl) = saved;
        }
    }
}
