/*
 * Opens an interactive shell in a running container on a named node and bridges it to a browser
 * WebSocket. Plain HTTP requests get 400, unknown nodes get 404, and requests whose Origin names
 * another host get 403, all before the upgrade is accepted. After accepting, it creates a TTY exec
 * and attaches to it. Two background pumps then copy shell output to the socket and browser input
 * to the shell, and they share one linked cancellation source. When either pump stops, the handler
 * sends the exec's exit code as a JSON control frame, cancels and awaits both pumps, and closes
 * the socket.
 */
using System.Net.WebSockets;
using Docker.DotNet;
using Docker.DotNet.Models;
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;

namespace JellyDock.Controllers;

// why: opens an interactive shell inside a container
// who: attaches a TTY exec and bridges it to a WebSocket
// where: API -> WebSocket bridge between browser and container

[ApiController]
[Route("api/nodes/{name}/containers/{id}/terminal")]
public class TerminalController : ControllerBase
{
    private readonly NodeStore _nodes;
    private readonly DockerClientFactory _factory;
    private readonly ILogger<TerminalController> _log;

    public TerminalController(NodeStore nodes, DockerClientFactory factory, ILogger<TerminalController> log)
    {
        _nodes = nodes;
        _factory = factory;
        _log = log;
    }

    // why: streams a shell session to the browser
    // where: GET /api/nodes/{name}/containers/{id}/terminal (WebSocket upgrade)
    [HttpGet]
    public async Task Connect(string name, string id, CancellationToken ct)
    {
        // This is checked first, so a plain HTTP request never reaches the node lookup.
        if (!HttpContext.WebSockets.IsWebSocketRequest)
        {
            Response.StatusCode = 400;
            return;
        }

        var node = _nodes.Find(name);
        if (node is null)
        {
            Response.StatusCode = 404;
            return;
        }

        // why: pins the WebSocket to the console's own origin
        // who: a request carrying a different Origin header is another site
        // where: defence against cross-site WebSocket hijacking
        if (Request.Headers.Origin.Count > 0)
        {
            if (!Uri.TryCreate(Request.Headers.Origin[0], UriKind.Absolute, out var origin) ||
                !string.Equals(origin.Authority, Request.Host.Value, StringComparison.OrdinalIgnoreCase))
            {
                Response.StatusCode = 403;
                return;
            }
        }

        // Both the socket and the Docker client are disposed when the method returns, including on
        // the early return for a stopped container.
        using var socket = await HttpContext.WebSockets.AcceptWebSocketAsync();
        using var client = _factory.Create(node);
        try
        {
            var inspect = await client.Containers.InspectContainerAsync(id, ct);
            // The upgrade has already happened, so a status code can no longer be set and the
            // error goes out as a text control frame instead.
            if (!inspect.State.Running)
            {
                await SendControl(socket, new { type = "error", message = "The container is not running." }, ct);
                await CloseAsync(socket);
                return;
            }

            // why: start a login-ish shell with a real TTY
            // who: bash when the image has it, sh otherwise
            // where: Exec.ExecCreateContainerAsync + StartAndAttachContainerExecAsync
            var exec = await client.Exec.ExecCreateContainerAsync(id, new ContainerExecCreateParameters
            {
                AttachStdin = true,
                AttachStdout = true,
                AttachStderr = true,
                Tty = true,
                Env = new List<string> { "TERM=xterm-256color" },
                Cmd = new List<string> { "sh", "-c", "if command -v bash >/dev/null 2>&1; then exec bash; else exec sh; fi" }
            }, ct);

            // With a TTY, output arrives as one raw stream rather than separate stdout and stderr.
            using var stream = await client.Exec.StartAndAttachContainerExecAsync(exec.ID, tty: true, ct);
            // This source is linked to the request token, so a client abort stops both pumps. It
            // is also cancelled below to stop whichever pump is still running.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // container -> browser
            var reader = Task.Run(async () =>
            {
                var buffer = new byte[8192];
                try
                {
                    while (!cts.IsCancellationRequested)
                    {
                        // Each read, up to 8192 bytes, is forwarded as one binary frame, so a
                        // frame boundary can split a multi-byte character.
                        var result = await stream.ReadOutputAsync(buffer, 0, buffer.Length, cts.Token);
                        // EOF means the shell has exited, which ends this pump and so the session.
                        if (result.EOF || socket.State != WebSocketState.Open) break;
                        await socket.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count),
                            WebSocketMessageType.Binary, endOfMessage: true, cts.Token);
                    }
                }
                catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException) { }
            }, cts.Token);

            // browser -> container
            var writer = Task.Run(async () =>
            {
                var buffer = new byte[8192];
                try
                {
                    while (socket.State == WebSocketState.Open && !cts.IsCancellationRequested)
                    {
                        // One WebSocket message can span several frames. The chunks are gathered
                        // here until EndOfMessage, so a resize JSON is parsed whole.
                        var ms = new MemoryStream();
                        WebSocketReceiveResult message;
                        do
                        {
                            message = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                            // A close frame from the browser ends this pump, which ends the
                            // session.
                            if (message.MessageType == WebSocketMessageType.Close) return;
                            ms.Write(buffer, 0, message.Count);
                        } while (!message.EndOfMessage);

                        var bytes = ms.ToArray();

                        // why: text frames carry control messages, binary carries keystrokes
                        // who: resize messages set the TTY size of the shell
                        // where: {"type":"resize","cols":120,"rows":30}
                        if (message.MessageType == WebSocketMessageType.Text)
                        {
                            // Text frames never reach the shell's stdin. A text frame that is not
                            // a valid, in-range resize is dropped.
                            if (TryParseResize(bytes, out var cols, out var rows))
                            {
                                await client.Exec.ResizeContainerExecTtyAsync(exec.ID,
                                    new ContainerResizeParameters { Width = cols, Height = rows }, cts.Token);
                            }
                            continue;
                        }

                        // An empty binary message is skipped rather than written to the shell.
                        if (bytes.Length == 0) continue;
                        await stream.WriteAsync(bytes, 0, bytes.Length, cts.Token);
                    }
                }
                catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException) { }
            }, cts.Token);

            // The session lasts until either direction stops: the shell exits (reader) or the
            // browser closes or errors (writer).
            await Task.WhenAny(reader, writer);

            // why: tells the browser the shell ended and with which exit code
            // where: final control message before the socket closes
            long? exitCode = null;
            try
            {
                // CancellationToken.None is used because the request token may already be
                // cancelled here. If inspection fails, the exit message is still sent with code
                // null.
                var result = await client.Exec.InspectContainerExecAsync(exec.ID, CancellationToken.None);
                exitCode = result.ExitCode;
            }
            catch { /* ignored */ }

            if (socket.State == WebSocketState.Open)
                await SendControl(socket, new { type = "exit", code = exitCode }, CancellationToken.None);

            // The pumps' catch filters swallow the resulting cancellation, so WhenAll completes
            // instead of throwing into the outer catch.
            cts.Cancel();
            await Task.WhenAll(reader, writer); // the stream and cts are disposed on return
            await CloseAsync(socket);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning("Terminal for {Container} failed: {Message}", id, ex.Message);
            try
            {
                if (socket.State == WebSocketState.Open)
                    await SendControl(socket, new { type = "error", message = ex.Message }, CancellationToken.None);
                await CloseAsync(socket);
            }
            catch { /* ignored */ }
        }
    }

    /// <summary>
    /// Returns true only for a JSON object with type "resize" and integer cols and rows, each from
    /// 1 to 999. For example, {"type":"resize","cols":120,"rows":30} gives 120 and 30, while cols
    /// 1000 or 0 gives false. Invalid JSON, a non-object root, missing properties or non-integer
    /// values throw and fall into the catch.
    /// </summary>
    private static bool TryParseResize(byte[] json, out int cols, out int rows)
    {
        cols = rows = 0;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.GetProperty("type").GetString() != "resize") return false;
            cols = root.GetProperty("cols").GetInt32();
            rows = root.GetProperty("rows").GetInt32();
            return cols > 0 && cols < 1000 && rows > 0 && rows < 1000;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The message is serialized as-is into a single text frame. For example, an exit with no code
    /// becomes {"type":"exit","code":null}.
    /// </summary>
    private static Task SendControl(WebSocket socket, object message, CancellationToken ct)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(message));
        return socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
    }

    /// <summary>
    /// Only the Open and CloseReceived states can begin or answer a close handshake. Errors are
    /// ignored so this can run on failure paths without throwing.
    /// </summary>
    private static async Task CloseAsync(WebSocket socket)
    {
        try
        {
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
        }
        catch { /* ignored */ }
    }
}
