/*
 * Reads a JSON update manifest on request, at most once per minute, and keeps the last valid one
 * together with the address it came from. Status copies every shared field under one lock into an
 * UpdateStatus snapshot for callers. StartInstall accepts only after a check has stored a manifest
 * whose version is above AppInfo.Version. It marks the install as started under the lock, then a
 * background task streams the setup file to a temp folder while hashing it, checks its size and
 * SHA-256, and runs it without dialogs. Progress and the outcome go to _install and _lastResult,
 * which later Status calls report.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace JellyDock.Services
{
    /// <summary>
    /// Error holds either the fixed no-source message or the text of the last failed check, and
    /// CheckWaitSeconds is how long until another check is allowed.
    /// </summary>
    public record UpdateStatus(
        string Current, string Latest, bool Available, string Notes,
        long Size, DateTime? CheckedAt, string Error,
        bool CanInstall, string CannotInstallReason,
        InstallState Install, UpdateResult LastResult,
        int CheckWaitSeconds
    );

    /// <summary>
    /// Phase takes the values idle, downloading, verifying, installing, done and failed in this
    /// code. Percent stays at 99 or below until the installing phase sets it to 100.
    /// </summary>
    public record InstallState(string Phase, int Percent, string Version, string Error);
    public record UpdateResult(bool Ok, string Version, string Message, DateTime? Time);

    // Checks the configured update source (an UpdateManifest JSON at JellyDock:UpdateUrl) on request, and
    // installs a newer version: download, size and SHA-256 check, then the setup program runs silently.
    public class UpdateService
    {
        /// <summary>
        /// A CheckNowAsync call 20 seconds after the previous one returns 40 without reading
        /// anything.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Case-insensitive matching lets both "version" and "Version" keys bind to the manifest
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

        private readonly IHttpClientFactory _http;
        private readonly IOptions<JellyDockOptions> _options;
        private readonly ILogger<UpdateService> _log;
        private readonly object _lock = new();
        /// <summary>
        /// Replaced only by a check that succeeded, so a failed check leaves the previous manifest
        /// available.
        /// </summary>
        private UpdateManifest? _manifest;
        /// <summary>
        /// DownloadAsync resolves the manifest's File against this address.
        /// </summary>
        private Uri? _manifestUri;
        private DateTime? _checkedAt;
        /// <summary>
        /// Starting at MinValue makes the first check's wait time negative, so it never has to
        /// wait.
        /// </summary>
        private DateTime _lastCheck = DateTime.MinValue;
        private string? _error;
        private InstallState _install = new("idle", 0, null, null);
        private UpdateResult? _lastResult;

        public UpdateService(IHttpClientFactory http, IOptions<JellyDockOptions> options, ILogger<UpdateService> log)
        {
            _http = http;
            _options = options;
            _log = log;
        }

        /// <summary>
        /// A missing option becomes an empty string, and every caller reads an empty string as no
        /// update source.
        /// </summary>
        private string UpdateUrl => _options.Value.UpdateUrl?.Trim() ?? "";

        // The installer is a Windows setup program.
        private static string? CannotInstallReason =>
            OperatingSystem.IsWindows() ? null : "Updates can only be installed on Windows.";

        /// <summary>
        /// Only the three active phases block a new start, so idle, done and failed allow another
        /// install.
        /// </summary>
        private bool Installing => _install.Phase is "downloading" or "verifying" or "installing";

        /// <summary>
        /// With no manifest yet, Latest and Notes are null, Size is 0 and Available is false.
        /// </summary>
        public UpdateStatus Status()
        {
            lock (_lock)
            {
                var m = _manifest;
                return new UpdateStatus(
                    AppInfo.Version, m?.Version, IsNewer(m), m?.Notes,
                    m == null ? 0 : Target(m).Size, _checkedAt,
                    UpdateUrl.Length == 0 ? "No update source is configured." : _error,
                    CannotInstallReason == null, CannotInstallReason,
                    _install, _lastResult, WaitSeconds());
            }
        }

        /// <summary>Reads the manifest now. Returns the seconds to wait when the last check was too recent, else 0.</summary>
        public async Task<int> CheckNowAsync(CancellationToken ct)
        {
            var url = UpdateUrl;
            if (url.Length == 0) return 0;
            // The check slot is claimed under the lock before the network call, so callers that
            // arrive within the interval get a wait time instead of starting parallel reads.
            lock (_lock)
            {
                var wait = WaitSeconds();
                if (wait > 0) return wait;
                _lastCheck = DateTime.UtcNow;
            }

            UpdateManifest? manifest = null;
            Uri? uri = null;
            string? error = null;
            try
            {
                uri = new Uri(url);
                // The linked source ends the request when the caller cancels or when 30 seconds
                // have passed, whichever comes first.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(ManifestTimeout);
                var json = await _http.CreateClient("update").GetStringAsync(uri, timeout.Token);
                manifest = JsonSerializer.Deserialize<UpdateManifest>(json, Json);
                // A manifest counts only when its version parses and the setup entry names a file.
                // Otherwise the failure is recorded like a network error.
                if (manifest == null || Parse(manifest.Version) == null || string.IsNullOrWhiteSpace(Target(manifest).File))
                    throw new InvalidDataException("The update manifest is not valid.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                // Caller cancellation has already been rethrown above, so a cancellation that
                // reaches this point can only be the timeout.
                error = e is OperationCanceledException ? "The update source did not answer in time." : e.Message;
                _log.LogWarning("Update check failed: {Message}", error);
            }

            lock (_lock)
            {
                // The check time is updated on failure too. The error is cleared by the next
                // successful check.
                _checkedAt = DateTime.UtcNow;
                _error = error == null ? null : "Update check failed: " + error;
                if (error == null) { _manifest = manifest; _manifestUri = uri; }
            }
            return 0;
        }

        /// <summary>Starts downloading and installing the newer version in the background. Error text, or null.</summary>
        public string? StartInstall()
        {
            UpdateManifest? m;
            lock (_lock)
            {
                // Every refusal returns before the phase changes, so a refused call leaves the
                // current install state as it was.
                if (CannotInstallReason != null) return CannotInstallReason;
                if (Installing) return "An update is already being installed.";
                m = _manifest;
                if (!IsNewer(m)) return "No newer version is available.";
                // The phase is set inside the lock so that a second StartInstall sees Installing
                // and is refused.
                _install = new InstallState("downloading", 0, m.Version, null);
            }
            // Nothing awaits the task. InstallAsync catches its own exceptions and records them in
            // _install and _lastResult.
            _ = Task.Run(() => InstallAsync(m));
            return null;
        }

        private async Task InstallAsync(UpdateManifest m)
        {
            try
            {
                var path = await DownloadAsync(m, CancellationToken.None);
                _install = new InstallState("installing", 100, m.Version, null);
                _log.LogInformation("Starting the installer for version {Version}", m.Version);
                // These arguments ask the setup program to run without windows or message boxes
                // and without restarting the machine.
                using var process = Process.Start(new ProcessStartInfo(path, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
                {
                    UseShellExecute = false
                }) ?? throw new InvalidOperationException("The installer could not be started.");
                // The setup stops and replaces this service; getting here again means it ended on its own.
                await process.WaitForExitAsync();
                // A nonzero exit code becomes a failure through the catch below.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"The installer ended with exit code {process.ExitCode}.");
                _install = new InstallState("done", 100, m.Version, null);
                _lastResult = new UpdateResult(true, m.Version, $"Version {m.Version} was installed.", DateTime.UtcNow);
            }
            catch (Exception e)
            {
                _log.LogWarning("Update to {Version} failed: {Message}", m.Version, e.Message);
                // The version and percent are kept, so a failure partway through the download
                // still shows how far it got.
                _install = _install with { Phase = "failed", Error = e.Message };
                _lastResult = new UpdateResult(false, m.Version, e.Message, DateTime.UtcNow);
            }
        }

        /// <summary>Downloads the manifest's setup file into a temp folder and checks its size and SHA-256.
        /// Returns the file path; throws with the reason when it does not match (the file is deleted then).</summary>
        internal async Task<string> DownloadAsync(UpdateManifest m, CancellationToken ct)
        {
            var target = Target(m);
            // A relative File is resolved against the folder of the manifest address, and an
            // absolute File is used as it stands.
            var uri = new Uri(_manifestUri ?? new Uri(UpdateUrl), target.File);
            var dir = Path.Combine(Path.GetTempPath(), "JellyDock-update");
            Directory.CreateDirectory(dir);
            // The saved file is named after the last path segment of the download address. A path
            // that ends in a slash gives an empty name, so a fixed name is used instead.
            var name = Path.GetFileName(uri.LocalPath);
            var path = Path.Combine(dir, name.Length > 0 ? name : "JellyDockSetup.exe");

            // Reading only the headers first lets the body be streamed to disk instead of buffered
            // in memory.
            using var response = await _http.CreateClient("update").GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // Without a Content-Length header, the manifest size is used to compute progress.
            var total = response.Content.Headers.ContentLength ?? target.Size;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long length = 0;
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = File.Create(path))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n), ct);
                    sha.AppendData(buffer, 0, n);
                    length += n;
                    // For example, 5,000,000 of 20,000,000 bytes gives 25. The cap at 99 leaves
                    // 100 for the installing phase, and a total of 0 skips progress.
                    if (total > 0) _install = _install with { Percent = (int)Math.Min(99, length * 100 / total) };
                }
            }

            _install = _install with { Phase = "verifying" };
            // ToHexString produces uppercase hex, so the comparison below ignores case.
            var hash = Convert.ToHexString(sha.GetHashAndReset());
            string? mismatch = null;
            // The size is checked first, and the hash is compared only when the sizes match.
            if (length != target.Size)
                mismatch = $"The download has {length} bytes, the manifest says {target.Size}.";
            else if (!hash.Equals(target.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
                mismatch = "The SHA-256 of the download does not match the manifest.";
            if (mismatch != null)
            {
                File.Delete(path);
                throw new InvalidDataException(mismatch);
            }
            return path;
        }

        // The setup program: the manifest's Installer entry when it has one, else its File.
        private static UpdateInstaller Target(UpdateManifest m) => m.Installer ?? new UpdateInstaller(m.File, m.Sha256, m.Size);

        /// <summary>
        /// Returns false when either version does not parse. For example, "1.5.0-beta" against
        /// "1.4.2" compares 1.5.0 with 1.4.2 and returns true.
        /// </summary>
        private static bool IsNewer([NotNullWhen(true)] UpdateManifest? m) =>
            m != null && Parse(m.Version) is { } latest && Parse(AppInfo.Version) is { } current && latest > current;

        // "1.4.2", also with a "-beta" or "+build" suffix.
        private static Version? Parse(string? v) =>
            Version.TryParse(v?.Split('-', '+')[0].Trim(), out var r) ? r : null;

        /// <summary>
        /// Callers hold _lock. Rounding up turns 0.3 seconds left into 1, so a nonzero wait is
        /// never reported as 0.
        /// </summary>
        private int WaitSeconds()
        {
            var left = _lastCheck + CheckInterval - DateTime.UtcNow;
            return left > TimeSpan.Zero ? (int)Math.Ceiling(left.TotalSeconds) : 0;
        }
    }
}
