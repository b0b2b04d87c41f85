using System.Diagnostics;
using System.Text;

namespace JellyDock.Services;

/// <summary>Runs scripts in PowerShell on the host: Windows PowerShell on Windows, pwsh elsewhere.</summary>
public static class PowerShellRunner
{
    // The script goes in over standard input as UTF-8, so its length and characters are not limited by the command line.
    // An error the script does not silence itself (-ErrorAction SilentlyContinue, try/catch) fails it.
    private const string Bootstrap =
        "try { [Console]::OutputEncoding = [Text.UTF8Encoding]::new($false); $PSStyle.OutputRendering = 'PlainText' } catch { }\n" +
        "$ErrorActionPreference = 'Stop'\n" +
        "& ([scriptblock]::Create([IO.StreamReader]::new([Console]::OpenStandardInput(), [Text.Encoding]::UTF8).ReadToEnd()))";

    /// <summary>Returns the trimmed standard output; throws with the error text when the script fails or times out.</summary>
    public static async Task<string> RunAsync(string script, TimeSpan? timeout = null)
    {
        var start = new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var arg in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", Bootstrap })
            start.ArgumentList.Add(arg);

        using var process = Process.Start(start) ?? throw new InvalidOperationException("PowerShell could not be started.");
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteAsync(script);
        process.StandardInput.Close();

        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromMinutes(10));
        try { await process.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException($"The PowerShell script did not finish within {(timeout ?? TimeSpan.FromMinutes(10)).TotalSeconds:0} seconds.");
        }

        var output = (await stdout).Trim();
        if (process.ExitCode != 0)
        {
            var error = (await stderr).Trim();
            throw new InvalidOperationException(error.Length > 0 ? error : output.Length > 0 ? output : $"PowerShell exited with code {process.ExitCode}.");
        }
        return output;
    }

    /// <summary>A PowerShell single-quoted string literal of the value (PowerShell also reads the typographic single quotes as quotes).</summary>
    public static string Q(string value)
    {
        var sb = new StringBuilder("'");
        foreach (var c in value)
        {
            if (c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B') sb.Append(c);
            sb.Append(c);
        }
        return sb.Append('\'').ToString();
    }
}
