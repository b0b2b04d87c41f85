/*
 * Tests deploying compose stacks to the fixture's node end to end. Uploads go to
 * NodesController.Deploy in-process, or to the update endpoint through the admin client. Each test
 * then polls the node's one deploy job until it reports Finished, and checks its log, its error
 * and the Docker state that results. All tests share the node and the projects folder, so the
 * tests that deploy a stack remove its containers, networks and folder in a finally block.
 * DeployService's static rules for names, paths, tar writing and project inspection are checked
 * directly, without a deploy.
 */
using System.Formats.Tar;
using System.Net;
using System.Net.Http.Json;
using Docker.DotNet;
using Docker.DotNet.Models;
using JellyDock.Controllers;
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace JellyDock.Tests;

/// <summary>
/// Tests in one xUnit collection share the ServiceFixture and do not run in parallel, so they never
/// race for the node's single deploy job.
/// </summary>
[Collection("service")]
public class DeployTests(ServiceFixture service)
{
    /// <summary>
    /// Project folders are built as Projects + name in the assertions and in the cleanup, so the
    /// trailing slash must stay.
    /// </summary>
    private const string Projects = "/opt/jellydock/projects/";
    /// <summary>
    /// The node's route root; "/deploy", "/settings" and "/projects/{p}/update" are appended to it.
    /// </summary>
    private string Url => "/api/nodes/" + service.Node.Name;


    /// <summary>
    /// Builds the multipart body the deploy endpoints read. For each file it adds a "paths" part
    /// with the full relative path and a "files" part whose file name is only the last segment,
    /// both in the same order. For example, ("www/index.html", "v1") gives paths=www/index.html and
    /// a file named index.html that holds v1.
    /// </summary>
    private static MultipartFormDataContent Form(string? project, params (string Path, string Text)[] files)
    {
        var form = new MultipartFormDataContent();
        // Update calls pass null, because the project there comes from the URL.
        if (project is not null) form.Add(new StringContent(project), "project");
        foreach (var (path, text) in files)
        {
            form.Add(new StringContent(path), "paths");
            form.Add(new StringContent(text), "files", Path.GetFileName(path));
        }
        return form;
    }

    // A deploy may add running containers, which the Free plan counts: taken behind the gate.
    private async Task<IActionResult> DeployAsync(MultipartFormDataContent form)
    {
        var c = service.Controller<NodesController>();
        // The Content-Type with its boundary must match the serialised body, or the action cannot
        // parse the form.
        c.Request.ContentType = form.Headers.ContentType!.ToString();
        c.Request.Body = await form.ReadAsStreamAsync();
        return await c.Deploy(service.Node.Name, default);
    }

    /// <summary>
    /// Polls the deploy job up to 240 times, 250 ms apart (about a minute). If it never finishes,
    /// the assert fails and shows the job log.
    /// </summary>
    private async Task<DeployJob> FinishedAsync()
    {
        DeployJob job = null!;
        // The delay sits in the loop's iterator, so it runs only after a poll that found the job
        // unfinished.
        for (var i = 0; i < 240; i++, await Task.Delay(250))
            if ((job = (await service.Admin.GetFromJsonAsync<DeployJob>(Url + "/deploy"))!).Finished) break;
        Assert.True(job.Finished, job.Log);
        return job;
    }

    /// <summary>
    /// Removes what compose left for each project, matched by its project label. Containers go
    /// first, stopped ones included and forcibly. Networks follow, because Docker will not delete a
    /// network that still has containers attached. The project folder goes last.
    /// </summary>
    private async Task CleanAsync(params string[] projects)
    {
        using var docker = service.Docker();
        foreach (var p in projects)
        {
            // Docker list filters map a filter name to a set of values; this one selects label
            // com.docker.compose.project=<p>.
            var label = new Dictionary<string, IDictionary<string, bool>> { ["label"] = new Dictionary<string, bool> { [$"com.docker.compose.project={p}"] = true } };
            foreach (var c in await docker.Containers.ListContainersAsync(new ContainersListParameters { All = true, Filters = label }))
                await docker.Containers.RemoveContainerAsync(c.ID, new ContainerRemoveParameters { Force = true });
            foreach (var n in await docker.Networks.ListNetworksAsync(new NetworksListParameters { Filters = label }))
                await docker.Networks.DeleteNetworkAsync(n.ID);
            if (Directory.Exists(Projects + p)) Directory.Delete(Projects + p, true);
        }
    }

    /// <summary>
    /// A busybox httpd that serves the project's bind-mounted www folder on host port 47391. The
    /// finally block of the first test deletes its registry-named image again.
    /// </summary>
    private const string Web = """
        services:
          web:
            image: 10.77.0.1:5000/busybox:latest
            command: httpd -f -p 80 -h /www
            ports: ["47391:80"]
            volumes: ["./www:/www"]
        """;

    [Fact]
    public async Task DeployServesTheStackAndUpdateRedeploysIt()
    {
        const string p = "tdeploy-web";
        try
        {
            Assert.IsType<AcceptedResult>(await DeployAsync(Form(p, ("compose.yaml", Web), ("www/index.html", "v1"))));
            var job = await FinishedAsync();
            Assert.Null(job.Error);
            // "2 files" counts compose.yaml and www/index.html.
            Assert.Contains("=== Copying the files\n2 files in " + Projects + p, job.Log);
            Assert.EndsWith("=== Done\n", job.Log);
            using var docker = service.Docker();
            // Exactly one container must carry the project label, and its working_dir label must
            // point into Projects; UpdateRefusesAStackDeployedElsewhere relies on that label.
            var web = Assert.Single(await docker.Containers.ListContainersAsync(new ContainersListParameters { Filters = new Dictionary<string, IDictionary<string, bool>> { ["label"] = new Dictionary<string, bool> { [$"com.docker.compose.project={p}"] = true } } }));
            Assert.Equal(Projects + p, web.Labels["com.docker.compose.project.working_dir"]);
            using var http = new HttpClient();
            Assert.Equal("v1", await http.GetStringAsync("http://10.77.0.2:47391/index.html"));

            // Files in the bind-mounted www/ stay as they are; the changed compose file recreates the container.
            var update = Form(null, ("compose.yaml", Web + "\n    environment: [V=2]\n"), ("www/index.html", "v2"));
            Assert.Equal(HttpStatusCode.Accepted, (await service.Admin.PostAsync($"{Url}/projects/{p}/update", update)).StatusCode);
            job = await FinishedAsync();
            Assert.Null(job.Error);
            // The notice leads the log and names www/ because a container binds it, so the
            // uploaded v2 page is dropped and v1 stays.
            Assert.StartsWith("Left untouched because containers store data there: www/", job.Log);
            Assert.Equal("v1", await File.ReadAllTextAsync(Projects + p + "/www/index.html"));
            // The container's compose name is project_service_index; V=2 in its environment shows
            // it was recreated from the new compose file.
            Assert.Contains("V=2", (await docker.Containers.InspectContainerAsync(p + "_web_1")).Config.Env);

            // A form with no files and only pull=true asks the update to pull images again; the
            // log then holds a compose pull command line.
            var pull = Form(null);
            pull.Add(new StringContent("true"), "pull");
            Assert.Equal(HttpStatusCode.Accepted, (await service.Admin.PostAsync($"{Url}/projects/{p}/update", pull)).StatusCode);
            job = await FinishedAsync();
            Assert.Null(job.Error);
            Assert.Contains(" pull\n", job.Log);
        }
        finally
        {
            await CleanAsync(p);
            using var docker = service.Docker();
            // A missing image is ignored, so the cleanup also works when the deploy never pulled
            // it.
            try { await docker.Images.DeleteImageAsync("10.77.0.1:5000/busybox:latest", new ImageDeleteParameters()); }
            catch (DockerImageNotFoundException) { }
        }
    }

    /// <summary>
    /// The cases, in order: an upper-case project name, a compose file that is not at the top
    /// level, a path that climbs out with "..", and "./compose.yaml", which names the same file
    /// twice once normalised. "|" separates several paths.
    /// </summary>
    [Theory]
    [InlineData("Tdeploy-Bad", "compose.yaml")]
    [InlineData("tdeploy-bad", "sub/compose.yaml")]
    [InlineData("tdeploy-bad", "compose.yaml|../x")]
    [InlineData("tdeploy-bad", "compose.yaml|./compose.yaml")]
    public async Task DeployRefusesBadUploads(string project, string paths)
    {
        var form = Form(project, paths.Split('|').Select(p => (p, "services: {}\n")).ToArray());
        // The action refuses each case with 400 and starts no job.
        Assert.IsType<BadRequestObjectResult>(await DeployAsync(form));
    }

    // Only a stack that lives in JellyDock's project directory can be updated.
    [Fact]
    public async Task UpdateRefusesAStackDeployedElsewhere()
    {
        using var docker = service.Docker();
        // Created but never started; the labels make it look like a compose project whose working
        // dir lies outside Projects.
        var c = await docker.Containers.CreateContainerAsync(new CreateContainerParameters
        {
            Name = "tdeploy-foreign", Image = "busybox:latest",
            Labels = new Dictionary<string, string> { ["com.docker.compose.project"] = "tdeploy-foreign", ["com.docker.compose.project.working_dir"] = "/srv/foreign" },
        });
        try
        {
            // A stack living elsewhere and a project with no containers both get 409.
            foreach (var p in new[] { "tdeploy-foreign", "tdeploy-none" })
                Assert.Equal(HttpStatusCode.Conflict, (await service.Admin.PostAsync($"{Url}/projects/{p}/update", Form(null, ("compose.yaml", "services: {}\n")))).StatusCode);
        }
        finally { await docker.Containers.RemoveContainerAsync(c.ID, new ContainerRemoveParameters { Force = true }); }
    }

    // The up waits for a service that never becomes healthy, so the deploy runs until it is cancelled.
    [Fact]
    public async Task SecondDeployIs409AndCancelStopsTheRunningOne()
    {
        const string p = "tdeploy-slow";
        // The healthcheck always fails and start_period keeps it in "starting" for 120 s, so app's
        // depends_on holds compose up.
        const string compose = """
            services:
              slow:
                image: busybox:latest
                command: sleep 600
                healthcheck: { test: ["CMD", "false"], interval: 1s, start_period: 120s }
              app:
                image: busybox:latest
                command: sleep 600
                depends_on: { slow: { condition: service_healthy } }
            """;
        try
        {
            Assert.IsType<AcceptedResult>(await DeployAsync(Form(p, ("compose.yaml", compose))));
            // While a deploy runs, any other deploy on the node gets 409, even for a different
            // project.
            Assert.IsType<ConflictObjectResult>(await DeployAsync(Form("tdeploy-other", ("compose.yaml", compose))));
            // Waits up to 100 × 200 ms for "up -d" in the log, so the cancel lands during compose
            // up and not in an earlier step.
            for (var i = 0; i < 100 && !(await service.Admin.GetFromJsonAsync<DeployJob>(Url + "/deploy"))!.Log.Contains("up -d"); i++)
                await Task.Delay(200);
            Assert.Equal(HttpStatusCode.Accepted, (await service.Admin.PostAsync(Url + "/deploy/cancel", null)).StatusCode);
            var job = await FinishedAsync();
            Assert.True(job.Cancelled);
            Assert.Contains("up -d\n", job.Log);
            Assert.EndsWith("=== Cancelled\n", job.Log);
            Assert.Equal("The deployment was cancelled.", job.Error);
            // Once the job has finished there is nothing left to cancel, so a second cancel gets
            // 409.
            Assert.Equal(HttpStatusCode.Conflict, (await service.Admin.PostAsync(Url + "/deploy/cancel", null)).StatusCode);
        }
        finally { await CleanAsync(p); }
    }

    // The Windows host path becomes the node's mount point; sharing it is the step that fails on Linux.
    [Fact]
    public async Task WindowsFolderIsRewrittenAndShared()
    {
        const string p = "tdeploy-win";
        try
        {
            // A read-only bind of a Windows drive path.
            var compose = "services:\n  app:\n    image: busybox:latest\n    volumes:\n      - C:\\data:/data:ro\n";
            Assert.IsType<AcceptedResult>(await DeployAsync(Form(p, ("compose.yaml", compose))));
            var job = await FinishedAsync();
            // The sharing step runs and fails here; its error names Get-LocalUser, and the log
            // ends with "=== Failed" and that error.
            Assert.Contains("=== Windows folders\nSharing 1 Windows folder to node", job.Log);
            Assert.Contains("Get-LocalUser", job.Error);
            Assert.EndsWith("=== Failed\n" + job.Error + "\n", job.Log);
            var written = await File.ReadAllTextAsync(Projects + p + "/compose.yaml");
            // The compose file was rewritten before the failure: the source became a folder under
            // /mnt/jellydock with a jd-cdata- prefix and eight hex digits.
            Assert.Matches(@"- /mnt/jellydock/jd-cdata-[0-9a-f]{8}:/data:ro\n", written);
        }
        finally { await CleanAsync(p); }
    }

    [Fact]
    public async Task GrowingTheDiskEnlargesItThenGrowsTheFileSystem()
    {
        var before = (await service.Admin.GetFromJsonAsync<NodeSettings>(Url + "/settings"))!.DiskGb;
        try
        {
            // Grows the disk by 1 GB. The VHD resize succeeds but growing the file system inside
            // the VM fails, so the answer is 500 with a message that names both.
            var r = await service.Admin.PutAsJsonAsync(Url + "/settings", new { diskGb = before + 1 });
            Assert.Equal(HttpStatusCode.InternalServerError, r.StatusCode);
            Assert.Contains($"The virtual disk is now {before + 1} GB, but the file system in the VM was not grown: Growing the file system failed",
                await r.Content.ReadAsStringAsync());
            // The larger size stays recorded even though the request failed.
            Assert.Equal(before + 1, (await service.Admin.GetFromJsonAsync<NodeSettings>(Url + "/settings"))!.DiskGb);
        }
        finally
        {
            // Shrinks the VHD back to its old size with PowerShell, so later runs start from the
            // same disk.
            await PowerShellRunner.RunAsync($"Resize-VHD -Path (Get-VMHardDiskDrive -VMName {PowerShellRunner.Q(service.Node.Name)}).Path -SizeBytes ({before} * 1GB)");
        }
    }

    [Fact]
    public async Task SharesListAndRemovingAnUnsharedFolderIs409()
    {
        Assert.NotNull(await service.Admin.GetFromJsonAsync<SharedFolder[]>("/api/shares"));
        // Removing a folder that was never shared gets 409.
        var r = await service.Admin.PostAsJsonAsync($"/api/shares/{service.Node.Name}/remove", new { path = @"C:\tdeploy-none" });
        Assert.Equal(HttpStatusCode.Conflict, r.StatusCode);
    }

    /// <summary>
    /// A validator returns null for a valid name and a message otherwise. Project names take lower
    /// case, digits, "_" and "-", but may not be empty, start with "-" or contain a dot. Service
    /// names allow upper case and dots, but not a leading dot or a slash.
    /// </summary>
    [Theory]
    [InlineData("project", "tdeploy_1-a", true)]
    [InlineData("project", "", false)]
    [InlineData("project", "-tdeploy", false)]
    [InlineData("project", "tdeploy.a", false)]
    [InlineData("service", "Web.1_a-b", true)]
    [InlineData("service", ".web", false)]
    [InlineData("service", "web/a", false)]
    public void NameRules(string kind, string name, bool valid) =>
        Assert.Equal(valid, (kind == "project" ? DeployService.ValidateProjectName(name) : DeployService.ValidateServiceName(name)) is null);

    /// <summary>
    /// Backslashes become slashes and "." and empty segments are dropped, so a\.\b//c.txt becomes
    /// a/b/c.txt. The path is refused (null) when it is absolute, climbs out with "..", has a drive
    /// letter or a control character, or reduces to nothing.
    /// </summary>
    [Theory]
    [InlineData(@"a\.\b//c.txt", "a/b/c.txt")]
    [InlineData("/etc/passwd", null)]
    [InlineData("a/../../b", null)]
    [InlineData("C:/x", null)]
    [InlineData("a\nb", null)]
    [InlineData("./", null)]
    public void SafeRelativePathRules(string path, string? expected) => Assert.Equal(expected, DeployService.SafeRelativePath(path));

    [Fact]
    public async Task WriteTarHoldsTheFilesUnderTheirPaths()
    {
        // No files means no tar file at all: the result is null.
        Assert.Null(await DeployService.WriteTarAsync([], default));
        // Each entry's content comes from its stream factory; the returned temp file holds the
        // entries in the given order and is deleted afterwards.
        var tar = await DeployService.WriteTarAsync([("compose.yaml", () => new MemoryStream("a"u8.ToArray())), ("www/i.html", () => new MemoryStream("bc"u8.ToArray()))], default);
        try
        {
            using var reader = new TarReader(File.OpenRead(tar!));
            var entries = new List<(string, string)>();
            while (reader.GetNextEntry() is { } e) entries.Add((e.Name, new StreamReader(e.DataStream!).ReadToEnd()));
            Assert.Equal([("compose.yaml", "a"), ("www/i.html", "bc")], entries);
        }
        finally { File.Delete(tar!); }
    }

    // Only bind sources below the working dir are protected, as paths relative to it, each once.
    [Fact]
    public async Task InspectProjectListsBindDirsInsideTheWorkingDirOnly()
    {
        const string p = "tdeploy-insp";
        var deploy = service.Services.GetRequiredService<DeployService>();
        using var docker = service.Docker();
        var ids = new List<string>();
        try
        {
            // The first container binds data inside the project, the sibling folder "<p>-x" (which
            // shares the text prefix but is not inside), and /tmp. The second binds data again and
            // adds conf/sub.
            foreach (var binds in new[] { new[] { $"{Projects}{p}/data:/a", $"{Projects}{p}-x/y:/b", "/tmp:/c" }, [$"{Projects}{p}/data:/d", $"{Projects}{p}/conf/sub:/e"] })
                ids.Add((await docker.Containers.CreateContainerAsync(new CreateContainerParameters
                {
                    Image = "busybox:latest", HostConfig = new HostConfig { Binds = binds },
                    Labels = new Dictionary<string, string> { ["com.docker.compose.project"] = p, ["com.docker.compose.project.working_dir"] = Projects + p },
                })).ID);
            var info = await deploy.InspectProjectAsync(service.Node, p, default);
            Assert.Equal((true, Projects + p), (info.Exists, info.WorkingDir));
            // Only the two inside dirs remain, and data appears once though two containers bind
            // it.
            Assert.Equal(["conf/sub", "data"], info.BindDirs.Order());
            Assert.False((await deploy.InspectProjectAsync(service.Node, "tdeploy-none", default)).Exists);
        }
        finally
        {
            foreach (var id in ids) await docker.Containers.RemoveContainerAsync(id, new ContainerRemoveParameters { Force = true });
            // The "<p>-x" folder is removed too, if it exists.
            foreach (var d in new[] { p, p + "-x" }) if (Directory.Exists(Projects + d)) Directory.Delete(Projects + d, true);
        }
    }
}
