using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Docker.DotNet;
using Docker.DotNet.Models;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace JellyDock.Services;

/// <summary>
/// Keeps track of the plan the installation is entitled to. A plan means a linked
/// Lemon Squeezy license key and the features and limits that go with it, and no key
/// at all means the Free plan with the limits from appsettings.
///
/// The key is validated against the Lemon Squeezy API when it is entered, and again
/// periodically afterwards while there is internet. Without internet the last
/// verified answer applies for the grace period; after that the installation falls
/// back to Free but never deletes anything that is already running.
///
/// The stored key lives in license.dat in the vm directory, protected with the
/// machine DataProtection keys, so it cannot be copied to another machine and used.
/// </summary>
public class LicenseService : BackgroundService
{
    private readonly LicensingOptions _opt;
    private readonly Microsoft.Extensions.Options.IOptions<JellyDockOptions> _jd;
    private readonly NodeStore _nodes;
    private readonly AuthStore _users;
    private readonly DockerClientFactory _factory;
    private readonly IHttpClientFactory _http;
    private readonly IDataProtectionProvider _protection;
    private readonly HyperVService _hyperV;
    private readonly ILogger<LicenseService> _log;
    private readonly object _lock = new();
    private LicenseState? _state;
    private bool _loaded;

    public LicenseService(
        IOptions<LicensingOptions> licensing,
        IOptions<JellyDockOptions> jd,
        NodeStore nodes,
        AuthStore users,
        DockerClientFactory factory,
        IHttpClientFactory http,
        IDataProtectionProvider protection,
        HyperVService hyperV,
        ILogger<LicenseService> log)
    {
        _opt = licensing.Value;
        _jd = jd;
        _nodes = nodes;
        _users = users;
        _factory = factory;
        _http = http;
        _protection = protection;
        _hyperV = hyperV;
        _log = log;
    }

    /// <summary>
    /// The purpose string is part of the protection. Changing it makes every existing license.dat
    /// unreadable, and those installations drop to Free.
    /// </summary>
    private IDataProtector Protector => _protection.CreateProtector("jellydock-license-v1");

    private string FilePath => Path.Combine(_jd.Value.VmPath, "license.dat");

    /// <summary>
    /// A fingerprint of this installation, used as the license instance name so a
    /// support conversation can tell machines apart. There is no hardware id on
    /// Windows, so the Windows machine guid and the computer name are combined.
    /// </summary>
    public string MachineId
    {
        get
        {
            var name = Environment.MachineName;
            try
            {
                if (OperatingSystem.IsWindows())
                    name = Microsoft.Win32.Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString() ?? name;
            }
            catch { }
            // SHA-256 of "jellydock|" plus the machine guid, or the computer name if the guid
            // cannot be read. The first 16 hex characters, 8 bytes, are kept.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("jellydock|" + name)))[..16];
        }
    }

    private LicenseState? Load()
    {
        lock (_lock)
        {
            // _loaded is set before the read, so a file that fails to decrypt or parse is not
            // retried on every call. The state stays null and Free applies until Save runs.
            if (_loaded) return _state;
            _loaded = true;
            try
            {
                if (File.Exists(FilePath))
                {
                    byte[] plain = Protector.Unprotect(File.ReadAllBytes(FilePath));
                    _state = JsonSerializer.Deserialize<LicenseState>(plain);
                }
            }
            catch (Exception ex)
            {
                // A license that cannot be read must never take the host down; the
                // panel simply falls back to the Free plan.
                _log.LogWarning("The saved license could not be read ({Message}); the Free plan applies.", ex.Message);
            }
            return _state;
        }
    }

    private void Save(LicenseState? state)
    {
        lock (_lock)
        {
            // Memory is updated before any file work, so this process uses the new state even if
            // the write below throws.
            _state = state;
            _loaded = true;
            if (state is null)
            {
                // If the delete fails, memory already says Free for this process, but the file is
                // read again on the next start.
                try { File.Delete(FilePath); } catch { }
                return;
            }
            Directory.CreateDirectory(_jd.Value.VmPath);
            File.WriteAllBytes(FilePath, Protector.Protect(JsonSerializer.SerializeToUtf8Bytes(state)));
        }
    }

    /// <summary>
    /// The first plan whose name matches, ignoring case.
    /// </summary>
    private PlanOptions? FindPlan(string name)
        => _opt.EffectivePlans.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The plan that is in effect. Cheap (no network) and always returns something:
    /// any failure to be sure about a license falls back to the Free plan.
    /// </summary>
    public Effective Current()
    {
        var s = Load();
        if (s is null)
            return new(_opt.Free, "free", "No license key entered. The Free plan applies.", null);

        // A stored plan name that no longer matches a configured plan falls back to Free.
        var plan = FindPlan(s.Plan);
        if (plan is null)
            return new(_opt.Free, "invalid",
                $"The license is for a plan this version does not know ('{s.Plan}'). The Free plan applies.", null);

        var now = DateTime.UtcNow;
        var grace = TimeSpan.FromDays(_opt.GraceDays);

        // A key that has been disabled or is no longer validated at all.
        if (s.Status is "disabled" or "inactive")
            return new(_opt.Free, "invalid", "The license key was disabled or is not activated. The Free plan applies.", null);

        if (s.ExpiresAt is { } expires)
        {
            if (expires < now)
            {
                // Expiry grace counts from the expiry date itself, not from the last check. For
                // example, expiry on the 1st with GraceDays 7 keeps the plan through the 8th and
                // reports that date as GraceUntil.
                if (expires + grace >= now)
                    return new(plan, "grace",
                        $"The {plan.Name} subscription ended on {expires:yyyy-MM-dd}. It keeps working until {expires + grace:yyyy-MM-dd}; renew to continue.",
                        expires + grace);
                return new(_opt.Free, "expired",
                    $"The {plan.Name} subscription ended on {expires:yyyy-MM-dd}. The Free plan applies; running containers are not touched.", null);
            }
        }

        // The last successful check never ends (a subscription keeps renewing), but
        // a license that has not been verified for a while is ignored until we can.
        if (s.LastChecked + grace < now)
            return new(_opt.Free, "unverified",
                $"The license could not be verified for {_opt.GraceDays} days. Connect this server to the internet. The Free plan applies meanwhile.", null);

        // Checked only after the grace test above, so a license past its grace never shows as
        // "offline". For example, with RevalidateHours 24 and GraceDays 14, the plan stays in
        // effect throughout but shows "offline" from 72 hours after the last check until 14 days.
        // After that it becomes "unverified" and Free applies.
        if (s.LastChecked + TimeSpan.FromHours(_opt.RevalidateHours * 3) < now)
            return new(plan, "offline",
                "The license server cannot be reached right now. The last verified plan stays in effect.", s.LastChecked + grace);

        return new(plan, "active", "", null);
    }

    public async Task<LicenseView> ViewAsync(CancellationToken ct)
    {
        var effective = Current();
        var s = Load();
        var usage = await UsageAsync(ct);
        return new LicenseView(
            effective.Plan.Name, effective.State, effective.Message,
            s?.ExpiresAt, effective.GraceUntil, s?.LastChecked, s?.Email,
            s is null ? null : MaskKey(s.Key), MachineId,
            effective.Plan.MaxNodes, effective.Plan.MaxContainers, effective.Plan.MaxUsers, effective.Plan.MaxVCpus,
            effective.Plan.Features, usage, null);
    }

    /// <summary>
    /// Keys of 8 characters or fewer are hidden entirely. For example, "ABCD1234EFGH" shows as
    /// "ABCD…EFGH".
    /// </summary>
    private static string MaskKey(string key)
        => key.Length <= 8 ? "••••" : key[..4] + "…" + key[^4..];

    public int Users() => _users.All().Count;

    public int NodeCount() => _nodes.All().Count;

    /// <summary>
    /// Containers that JellyDock looks after, on every node. The per-daemon total is
    /// cached for a few seconds so the dashboard and the license page do not ask each
    /// machine on every request.
    /// </summary>
    private (DateTime At, int Count)? _containerCache;

    public async Task<int> RunningContainersAsync(CancellationToken ct, bool fresh = false)
    {
        // Results younger than 8 seconds are reused. Pass fresh to force a new count across all
        // nodes.
        if (!fresh && _containerCache is { } c && DateTime.UtcNow - c.At < TimeSpan.FromSeconds(8))
            return c.Count;

        var nodes = _nodes.All();
        var counts = await Task.WhenAll(nodes.Select(async n =>
        {
            try
            {
                // Each node gets at most 6 seconds. A node that fails or times out adds 0, so the
                // total can undercount but the call never fails.
                using var client = _factory.Create(n, DockerClientFactory.QuickTimeout);
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(6));
                var all = await client.Containers.ListContainersAsync(
                    new ContainersListParameters(), cts.Token);
                // Containers carrying either label are JellyDock's own and do not count toward the
                // plan.
                return all.Count(x => !x.Labels.ContainsKey("jellydock.internal")
                                   && !x.Labels.ContainsKey("jellydock.helper"));
            }
            catch { return 0; }
        }));
        int total = counts.Sum();
        _containerCache = (DateTime.UtcNow, total);
        return total;
    }

    public async Task<Usage> UsageAsync(CancellationToken ct)
    {
        int nodes = NodeCount();
        int containers = await RunningContainersAsync(ct);
        int users = Users();
        int vcpus = await VCpusAsync(ct);
        return new Usage(nodes, containers, users, vcpus);
    }

    /// <summary>
    /// Virtual CPUs given to the installation's nodes, summed. Cached briefly because
    /// the answer comes from asking Hyper-V.
    /// </summary>
    private (DateTime At, int Count)? _vcpuCache;

    public async Task<int> VCpusAsync(CancellationToken ct, bool fresh = false)
    {
        if (!fresh && _vcpuCache is { } c && DateTime.UtcNow - c.At < TimeSpan.FromSeconds(20))
            return c.Count;
        int total;
        try
        {
            var db = await _hyperV.GetCpuCountsAsync();
            // Nodes are matched to Hyper-V machines by name. A node that Hyper-V does not report
            // adds 0.
            total = _nodes.All().Sum(n => db.GetValueOrDefault(n.Name));
            _vcpuCache = (DateTime.UtcNow, total);
            return total;
        }
        catch
        {
            // On failure the last known total is returned, however old, or 0 if nothing has ever
            // been counted.
            return _vcpuCache?.Count ?? 0;
        }
    }

    /// <summary>
    /// Whether giving a node this many extra CPUs stays within the plan's cap.
    /// Returns an error message when it would not, otherwise null.
    /// </summary>
    public async Task<string?> CheckVCpusAsync(int added, CancellationToken ct)
    {
        // Removing or keeping CPUs is never refused, even when the nodes are already over the cap.
        if (added <= 0) return null;
        var plan = Current().Plan;
        if (plan.MaxVCpus is not int max) return null;
        // Bypasses the 20 second cache so a CPU change made just before is counted.
        int now = await VCpusAsync(ct, fresh: true);
        if (now + added <= max) return null;
        return $"The {plan.Name} plan allows {max} virtual CPUs in total; the nodes use {now} and this would make {now + added}. " +
               "Use fewer CPUs, or a plan with more (see License).";
    }

    private record Answer(bool Ok, string? Error, string Status, DateTime? ExpiresAt,
        string? InstanceId, string? Plan, string? Email, string? Variant, long? StoreId);

    /// <summary>Calls the license API. <see cref="Answer.Error"/> carries the reason a key was refused.</summary>
    private async Task<Answer> CallAsync(string action, Dictionary<string, string> form, CancellationToken ct)
    {
        using var client = _http.CreateClient("license");
        // Trimming allows ApiBase to be configured with or without a trailing slash.
        using var req = new HttpRequestMessage(HttpMethod.Post, _opt.ApiBase.TrimEnd('/') + "/" + action)
        {
            Content = new FormUrlEncodedContent(form),
        };
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        using var res = await client.SendAsync(req, ct);
        string body = await res.Content.ReadAsStringAsync(ct);
        // The HTTP status is not checked, so error responses are parsed like successes. A body
        // that is not JSON throws JsonException, which callers report as the server being
        // unreachable.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var key = root.TryGetProperty("license_key", out var k) ? k : default;
        var inst = root.TryGetProperty("instance", out var i) ? i : default;
        var meta = root.TryGetProperty("meta", out var m) ? m : default;
        // The validate, activate and deactivate actions each report success under a different
        // field, so any one of them being true counts as accepted.
        bool valid = (root.TryGetProperty("valid", out var v) && v.ValueKind == JsonValueKind.True) ||
                     (root.TryGetProperty("activated", out var a) && a.ValueKind == JsonValueKind.True) ||
                     (root.TryGetProperty("deactivated", out var d) && d.ValueKind == JsonValueKind.True);
        string? expires = S(key, "expires_at");
        // The timestamp is read as UTC. A value that cannot be parsed leaves the expiry null,
        // which Current treats as never expiring.
        DateTime? expiresAt = expires is not null && DateTime.TryParse(expires, null,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var ea)
            ? ea : null;
        string? variantName = S(meta, "variant_name");
        string? productName = S(meta, "product_name");
        // A key is for a plan either by its product or by its variant. Some stores
        // give every plan its own product, so the variant name is what tells Pro
        // from Business; when both are present the variant is the one shown.
        string? plan = (variantName is null ? null : PlanFromVariant(variantName)) ?? (productName is null ? null : PlanFromVariant(productName));
        string? variant = variantName ?? productName;
        // When only the product name names the plan, both names are shown. For example, product
        // "JellyDock Pro" with variant "Yearly" gives "JellyDock Pro (Yearly)".
        if (plan is not null && variantName is not null && PlanFromVariant(variantName) is null && productName is not null)
            variant = productName + " (" + variantName + ")";
        long? storeId = meta.ValueKind == JsonValueKind.Object && meta.TryGetProperty("store_id", out var sid) && sid.TryGetInt64(out var sv) ? sv : null;
        // A missing status becomes "inactive", which Current treats as Free and RefreshAsync
        // treats as grounds to disable.
        return new Answer(valid, S(root, "error"), S(key, "status") ?? "inactive", expiresAt,
            S(inst, "id"), plan, S(meta, "customer_email"), variant, storeId);
    }

    /// <summary>
    /// Lemon Squeezy error strings are written for their API. Turn the common ones
    /// into something a customer can act on.
    /// </summary>
    private static string FriendlyError(string? error)
    {
        if (string.IsNullOrWhiteSpace(error)) return "The license key was not accepted.";
        string e = error.ToLowerInvariant();
        if (e.Contains("not found")) return "This license key was not found. Check that you copied the whole key.";
        if (e.Contains("activation limit")) return "This key is already activated on the maximum number of servers. Remove it from another server first.";
        if (e.Contains("expired")) return "This license key has expired.";
        if (e.Contains("disabled")) return "This license key has been disabled.";
        string s = error.Replace('_', ' ').Trim();
        // Underscores become spaces and the first letter is capitalised. For example,
        // "license_key_invalid" becomes "License key invalid".
        return char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>Which plan a product or variant name belongs to, by the words it contains.</summary>
    private string? PlanFromVariant(string variant)
        => _opt.EffectivePlans.FirstOrDefault(p => variant.Contains(p.Match, StringComparison.OrdinalIgnoreCase))?.Name;

    /// <summary>
    /// Links a key to this installation. Returns an error message, or null on success.
    /// </summary>
    public async Task<string?> ActivateAsync(string key, CancellationToken ct)
    {
        key = key.Trim();
        if (key.Length < 8) return "That does not look like a license key.";
        if (_opt.StoreId is not { } store)
            return "This build of JellyDock cannot activate licenses yet (the store id is missing in LicenseIdentity.cs). Contact the vendor.";
        try
        {
            var r = await CallAsync("activate", new()
            {
                ["license_key"] = key,
                ["instance_name"] = Environment.MachineName + " (" + MachineId + ")",
            }, ct);
            if (!r.Ok) return FriendlyError(r.Error);
            // A null store id also counts as a mismatch. The activation is handed back so the
            // foreign key does not lose a slot.
            if (r.StoreId != _opt.StoreId)
            {
                await TryDeactivate(key, r.InstanceId, ct);
                return "This key does not belong to JellyDock.";
            }
            if (r.Plan is null)
            {
                await TryDeactivate(key, r.InstanceId, ct);
                return $"The key is for '{r.Variant}', which is not a JellyDock plan (the product or variant name must contain \"Pro\" or \"Business\").";
            }
            // A missing instance id is stored as an empty string.
            Save(new LicenseState(key, r.InstanceId ?? "", r.Plan, r.Status, r.ExpiresAt, DateTime.UtcNow, r.Email, r.Variant));
            _log.LogInformation("License activated: plan {Plan}, expires {Expires}", r.Plan, r.ExpiresAt);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return "The license server could not be reached: " + ex.Message;
        }
    }

    private async Task TryDeactivate(string key, string? instance, CancellationToken ct)
    {
        // Without an instance id there is no activation to give back.
        if (instance is null) return;
        try { await CallAsync("deactivate", new() { ["license_key"] = key, ["instance_id"] = instance }, ct); }
        catch { }
    }

    /// <summary>
    /// Gives the activation back so the key frees one of its activation slots, then
    /// drops the stored key and falls back to the Free plan. Returns a warning when the
    /// license server cannot be reached; the stored key is removed either way, so the
    /// installation still falls back to Free and the slot frees after a while.
    /// </summary>
    public async Task<string?> DeactivateAsync(CancellationToken ct)
    {
        var s = Load();
        if (s is null) return null;
        string? warning = null;
        try { await CallAsync("deactivate", new() { ["license_key"] = s.Key, ["instance_id"] = s.InstanceId }, ct); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            warning = "The license server could not be reached, so the activation there was not released. Contact support if you want to use the key elsewhere.";
        }
        // Runs whether or not the server released the activation. Exceptions other than the three
        // caught types propagate before this line and leave the key stored.
        Save(null);
        return warning;
    }

    /// <summary>Re-checks the key now. Returns an error message, or null.</summary>
    public async Task<string?> RefreshAsync(CancellationToken ct)
    {
        var s = Load();
        if (s is null) return null;
        try
        {
            var r = await CallAsync("validate", new()
            {
                ["license_key"] = s.Key,
                ["instance_id"] = s.InstanceId,
            }, ct);
            // Only a refusal that carries an error and an "inactive" status disables the key. Any
            // other answer, refusals included, falls through and records the reported status with
            // a fresh LastChecked.
            if (!r.Ok && r.Error is not null && r.Status == "inactive")
            {
                // The key no longer validates (refunded, revoked, activation removed).
                Save(s with { Status = "disabled", LastChecked = DateTime.UtcNow });
                return FriendlyError(r.Error);
            }
            Save(s with
            {
                Status = r.Status,
                ExpiresAt = r.ExpiresAt ?? s.ExpiresAt,
                Plan = r.Plan ?? s.Plan,
                LastChecked = DateTime.UtcNow,
                Email = r.Email ?? s.Email,
                Variant = r.Variant ?? s.Variant,
            });
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _log.LogWarning("License check failed: {Message}. Keeping the last verified state.", ex.Message);
            return "The license server could not be reached: " + ex.Message;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first check comes 20 seconds after start rather than during startup.
        try { await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken); } catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await RefreshAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning("License refresh failed: {Message}", ex.Message);
            }
            // Waits at least one hour even if RevalidateHours is configured as zero or negative.
            try { await Task.Delay(TimeSpan.FromHours(Math.Max(1, _opt.RevalidateHours)), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// A section missing from the answer arrives as default(JsonElement), whose kind is Undefined,
    /// so it gives null like a missing or non-string field.
    /// </summary>
    internal static string? S(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>The plan that is in effect and why. Never throws, never needs the network.</summary>
    public record Effective(PlanOptions Plan, string State, string Message, DateTime? GraceUntil);
}
