/*
 * Tests the container file browser and terminal. Over HTTP the Free plan answers 402 for both, so
 * each test checks that and then calls ResourcesController or TerminalController in-process, past
 * that gate. Running creates and starts a throwaway busybox for each test and force-removes it
 * afterwards, so no two tests touch the same container. For the terminal, the controller gets one
 * end of a loopback TCP pair wrapped as WebSockets, while the test plays the browser on the other
 * end.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Docker.DotNet;
using Docker.DotNet.Models;
using JellyDock.Controllers;
using JellyDock.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace JellyDock.Tests;

[Collection("service")]
public class FilesTerminalTests(ServiceFixture service)
{
    private string Node => service.Node.Name;

    /// <summary>A running busybox of our own, removed when the test is done.</summary>
    private async Task Running(Func<string, Task> test)
    {
        using var docker = service.Docker();
        var c = await docker.Containers.CreateContainerAsync(new CreateContainerParameters
        {
            Image = "busybox:latest", Name = $"tres-{Guid.NewGuid():N}"[..13], Cmd = ["sleep", "300"]
        });
        try
        {
            await docker.Containers.StartContainerAsync(c.ID, new ContainerStartParameters());
            await test(c.ID);
        }
        finally { await docker.Containers.RemoveContainerAsync(c.ID, new ContainerRemoveParameters { Force = true }); }
    }

    [Fact]
    public Task FileBrowserBehindTheGate() => Running(async id =>
    {
        Assert.Equal(HttpStatusCode.PaymentRequired, (await service.Admin.GetAsync($"/api/nodes/{Node}/containers/{id}/files?path=/")).StatusCode);

        var files = service.Controller<ResourcesController>();
        Assert.IsType<NoContentResult>(await files.MakeDir(Node, id, "/tmp/tres/sub"));
        // Non-ASCII text checks that the content round-trips as UTF-8.
        Assert.IsType<NoContentResult>(await files.SaveContent(Node, id, "/tmp/tres/a.txt", new("grüße\n")));
        var read = Assert.IsType<OkObjectResult>(await files.ReadContent(Node, id, "/tmp/tres/a.txt"));
        Assert.Equal("grüße\n", ((ResourcesController.FileContentDto)read.Value!).Content);

        files.Request.ContentType = "multipart/form-data; boundary=tres";
        // Sets one 3-byte form file named b.bin directly, and a multipart content type so the
        // request counts as a form.
        files.Request.Form = new FormCollection(null, new FormFileCollection { new FormFile(new MemoryStream([1, 0, 2]), 0, 3, "files", "b.bin") });
        Assert.IsType<NoContentResult>(await files.Upload(Node, id, "/tmp/tres"));

        var list = (List<FileEntryDto>)Assert.IsType<OkObjectResult>(await files.ListFiles(Node, id, "/tmp/tres")).Value!;
        // "grüße\n" is 8 bytes in UTF-8, since ü and ß take two bytes each. Directory sizes vary,
        // so they are compared as 0. The three entries must come back in this order.
        Assert.Equal([("a.txt", "file", 8L), ("b.bin", "file", 3L), ("sub", "dir", 0L)],
            list.Select(e => (e.Name, e.Type, e.Type == "dir" ? 0 : e.Size)));

        var body = new MemoryStream();
        // Download writes the bytes straight to the response and returns EmptyResult, so the body
        // is swapped for a MemoryStream to capture them.
        files.Response.Body = body;
        Assert.IsType<EmptyResult>(await files.Download(Node, id, "/tmp/tres/b.bin"));
        Assert.Equal([1, 0, 2], body.ToArray());
        // A NUL byte makes it binary: not editable as text.
        Assert.Equal(415, Assert.IsType<ObjectResult>(await files.ReadContent(Node, id, "/tmp/tres/b.bin")).StatusCode);

        Assert.IsType<NoContentResult>(await files.DeleteFile(Node, id, "/tmp/tres"));
        // The folder was deleted with its contents, so listing it now gets 400.
        Assert.IsType<BadRequestObjectResult>(await files.ListFiles(Node, id, "/tmp/tres"));
    });

    // Paths that could pass for an exec argument, and the root folder, are refused before the container is asked.
    [Theory]
    [InlineData("list", "etc")]
    [InlineData("list", "")]
    [InlineData("read", "/etc/passwd\n-x")]
    [InlineData("mkdir", "/a\0b")]
    [InlineData("delete", "-rf")]
    [InlineData("delete", "/")]
    [InlineData("delete", "///")]
    public async Task FilePathRules(string action, string path)
    {
        // No container named "tres-none" exists. The cases are a relative path, an empty path, a
        // newline, a NUL, a leading dash, and the root written once or as "///".
        var files = service.Controller<ResourcesController>();
        // "delete" and any other action fall through to DeleteFile.
        var result = action switch
        {
            "list" => await files.ListFiles(Node, "tres-none", path),
            "read" => await files.ReadContent(Node, "tres-none", path),
            "mkdir" => await files.MakeDir(Node, "tres-none", path),
            _ => await files.DeleteFile(Node, "tres-none", path)
        };
        Assert.IsType<BadRequestObjectResult>(result);
    }

    [Fact]
    public Task TerminalBehindTheGate() => Running(async id =>
    {
        Assert.Equal(HttpStatusCode.PaymentRequired, (await service.Admin.GetAsync($"/api/nodes/{Node}/containers/{id}/terminal")).StatusCode);

        // Another site's page may not open the socket.
        var foreign = Terminal("http://evil.example", null!);
        await foreign.Connect(Node, id, default);
        Assert.Equal(403, foreign.Response.StatusCode);

        // Port 0 picks a free port. The listener stops after accepting its one connection, leaving
        // a connected pair of local sockets.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var near = new TcpClient();
        await near.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var far = await listener.AcceptTcpClientAsync();
        listener.Stop();
        // The browser side is the client end (false), and the controller gets the server end.
        using var browser = WebSocket.CreateFromStream(near.GetStream(), false, null, Timeout.InfiniteTimeSpan);
        // The session runs in the background and is awaited only after the exit message.
        var session = Terminal("http://localhost:5757", WebSocket.CreateFromStream(far.GetStream(), true, null, Timeout.InfiniteTimeSpan))
            .Connect(Node, id, default);

        // The shell only prints "tres42" if it evaluated $((40+2)), so the echoed input line alone
        // cannot satisfy the check below.
        await browser.SendAsync("echo tres$((40+2))\nexit 3\n"u8.ToArray(), WebSocketMessageType.Binary, true, default);
        var output = new StringBuilder();
        var buffer = new byte[16384];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Binary frames are terminal output. The first text frame must be the JSON exit message
        // with code 3; a Close frame before it fails the test, and 30 seconds end the wait.
        while (true)
        {
            var r = await browser.ReceiveAsync(buffer, timeout.Token);
            Assert.NotEqual(WebSocketMessageType.Close, r.MessageType);
            var text = Encoding.UTF8.GetString(buffer, 0, r.Count);
            if (r.MessageType == WebSocketMessageType.Binary) { output.Append(text); continue; }
            var control = JsonDocument.Parse(text).RootElement;
            Assert.Equal("exit", control.GetProperty("type").GetString());
            Assert.Equal(3, control.GetProperty("code").GetInt32());
            break;
        }
        Assert.Contains("tres42", output.ToString());
        // Connect must finish within 10 seconds after the shell exits.
        await session.WaitAsync(TimeSpan.FromSeconds(10));
    });

    /// <summary>
    /// Origin and Host are compared by the controller, so a caller picks the origin to test either
    /// the allowed case or the refused one.
    /// </summary>
    private TerminalController Terminal(string origin, WebSocket socket)
    {
        var terminal = service.Controller<TerminalController>();
        terminal.HttpContext.Features.Set<IHttpWebSocketFeature>(new Upgrade(socket));
        terminal.Request.Host = new HostString("localhost:5757");
        terminal.Request.Headers.Origin = origin;
        return terminal;
    }

    /// <summary>The upgrade as the server hands it over: one end of a socket pair.</summary>
    private sealed class Upgrade(WebSocket socket) : IHttpWebSocketFeature
    {
        public bool IsWebSocketRequest => true;
        /// <summary>
        /// Hands back the socket it was given, whatever the accept context holds.
        /// </summary>
        public Task<WebSocket> AcceptAsync(WebSocketAcceptContext context) => Task.FromResult(socket);
    }
}
