using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using Docker.DotNet.Models;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace JellyDock.Services;

/// <summary>
/// A compose file can bind-mount Windows host paths ('C:\Docker\compose'), but its containers run on a node that only
/// knows its own disk. JellyDock rewrites those paths, shares the folders over SMB from the Windows host, and the node
/// mounts the shares under <see cref="MountRoot"/>. A container's bind mount always means a path on the node, that is
/// why the node carries the share.
/// </summary>
public partial class BindMountService(NodeStore nodes, GuestDiskService guest, DockerClientFactory factory, IOptions<JellyDockOptions> options, IDataProtectionProvider protection, ILogger<BindMountService> log) : BackgroundService
{
    // Under /mnt like every other guest mount, but in a directory of its own.
    public const string MountRoot = "/mnt/jellydock";
    private const string ShareUser = "jellydock-share";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private string FilePath => Path.Combine(options.Value.VmPath, "shared-folders.json");
    /// <summary>
    /// The purpose string is part of the key. Changing it makes the stored password unreadable, so
    /// EnsurePassword makes a new one.
    /// </summary>
    private IDataProtector Protector => protection.CreateProtector("jellydock-share-v1");
    /// <summary>
    /// Serializes EnsureAsync and RemoveAsync, both the host and node scripts and the
    /// load-modify-save of the state file. _fileLock only guards single reads and writes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _fileLock = new();
    private readonly Dictionary<string, string> _lastError = new(StringComparer.OrdinalIgnoreCase);

    //One script that a node needs before it can mount anything: the package (not in the node image), the module
    //and the module list (/etc/modules makes it come back after a reboot), and a credentials FILE instead of the
    //password on the mount command line, that one would be visible in `ps` on the node. $JD_USER / $JD_PASS / $JD_HOST
    //arrive as container environment variables, not by splicing the password into the script source.
    private const string NodeSetup = """
        set -e
        command -v mount.cifs >/dev/null 2>&1 || apk add --no-cache cifs-utils >/dev/null 2>&1 || { echo 'could not install cifs-utils (no internet on the node?)'; exit 6; }
        modprobe cifs
        grep -qx cifs /etc/modules 2>/dev/null || echo cifs >> /etc/modules
        mkdir -p /etc/jellydock
        ( umask 077; printf 'username=%s\npassword=%s\n' "$JD_USER" "$JD_PASS" > /etc/jellydock/smb.cred )
        rc-update show default | grep -q netmount || rc-update add netmount default >/dev/null 2>&1 || true
        grep -q 'rc_need=.*netmount' /etc/conf.d/docker 2>/dev/null || echo 'rc_need="netmount"' >> /etc/conf.d/docker
        add() {
          mkdir -p "$2"
          # While the share is not mounted the folder is locked, so a container can never write into the node's own disk by mistake.
          mountpoint -q "$2" || chattr +i "$2" 2>/dev/null || true
          grep -v " $2 cifs " /etc/fstab > /etc/fstab.jd || true
          cat /etc/fstab.jd > /etc/fstab; rm -f /etc/fstab.jd
          echo "//$JD_HOST/$1 $2 cifs credentials=/etc/jellydock/smb.cred,uid=0,gid=0,file_mode=0777,dir_mode=0777,noperm,vers=3.0,nofail,_netdev 0 0" >> /etc/fstab
          mountpoint -q "$2" || mount "$2" || { echo "could not mount //$JD_HOST/$1: $(dmesg | tail -3)"; exit 5; }
        }
        """;

    /// <summary>
    /// Bind mounts of a compose file whose source is a Windows host path: the short form ('- C:\data:/data:ro') and the
    /// long form ('source: C:\data'). Each such path is rewritten to its node-side mount point; each folder is listed once,
    /// so two containers on the same folder get one share.
    /// </summary>
    [GeneratedRegex(@"^(?<pre>[ \t]*-[ \t]*(?<q>[""']?))(?<src>[A-Za-z]:[\\/].*?):(?<dst>/[^:""'\r\n]*)(?<mode>:[A-Za-z,]+)?(?<post>[""']?[ \t]*\r?)$", RegexOptions.Multiline)]
    private static partial Regex ShortForm();
    /// <summary>
    /// The closing quote must equal the opening one. A line with a trailing '#' comment does not
    /// match at all and is left as it is.
    /// </summary>
    [GeneratedRegex("^(?<pre>[ \\t]*source:[ \\t]*(?<q>[\"']?))(?<src>[A-Za-z]:[\\\\/][^\"'\\r\\n#]*?)(?<post>\\k<q>[ \\t]*\\r?)$", RegexOptions.Multiline)]
    private static partial Regex LongForm();

    /// <summary>
    /// Short form first, then long form. A rewritten source is a node path without a drive letter,
    /// so no line is rewritten twice.
    /// </summary>
    public ComposeRewrite RewriteCompose(string text)
    {
        var folders = new List<string>();
        var errors = new List<string>();

        string One(Match m)
        {
            var raw = m.Groups["src"].Value;
            var folder = Normalize(raw, out var error);
            if (folder is null)
            {
                // Left untouched, so the compose file still says what it said.
                errors.Add(error!);
                return raw;
            }
            // Windows paths ignore case, so 'C:\Data' and 'c:\data' count as one folder and one
            // share.
            if (!folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
            {
                folders.Add(folder);
            }
            // For example, 'C:\Docker\compose' becomes '/mnt/jellydock/jd-compose-' followed by 8
            // hex characters.
            return MountPointOf(folder);
        }

        text = ShortForm().Replace(text, m => m.Groups["pre"].Value + One(m) + ":" + m.Groups["dst"].Value + m.Groups["mode"].Value + m.Groups["post"].Value);
        text = LongForm().Replace(text, m => m.Groups["pre"].Value + One(m) + m.Groups["post"].Value);
        // The same bad path on several lines is reported once.
        return new ComposeRewrite(text, folders, errors.Distinct().ToList());
    }

    /// <summary>Whether a path is the folder itself or something inside it.</summary>
    private static bool Inside(string path, string folder) => path.Equals(folder, StringComparison.OrdinalIgnoreCase)
                                                              || path.StartsWith(folder.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase);

    private string? Normalize(string raw, out string? error)
    {
        error = null;
        string path;
        try
        {
            // Quotes are stripped, '/' becomes '\' and '..' segments are resolved. The trailing
            // '\' is cut, so 'C:\data\' and 'C:\data' get the same share name.
            path = Path.GetFullPath(raw.Trim().Trim('"', '\'').Replace('/', '\\')).TrimEnd('\\');
        }
        catch
        {
            error = $"'{raw}' is not a valid Windows path.";
            return null;
        }
        // After the trim, 'C:\' is just 'C:', two characters.
        if (path.Length <= 2)
        {
            error = $"'{raw}': a whole drive cannot be shared, use a folder on it.";
            return null;
        }
        foreach (var blocked in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            options.Value.VmPath,
            AppContext.BaseDirectory,
        }.Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => Path.GetFullPath(b).TrimEnd('\\')))
        {
            // Both directions are checked: a folder inside a blocked one, and a folder that
            // contains one, such as the parent of VmPath.
            if (Inside(path, blocked) || Inside(blocked, path))
            {
                error = $"'{raw}' cannot be shared: it is a system folder or contains JellyDock's own files.";
                return null;
            }
        }
        return path;
    }

    /// <summary>
    /// With the 'jd-' prefix, the dash and 8 hex characters, a share name is at most 28 characters,
    /// plus the '$' added for the Windows share.
    /// </summary>
    private const int ShareNameMax = 16;

    /// <summary>The share name on the Windows host and the directory name on the node. Keeps the folder name (at most
    /// 16 characters) and adds a hash of the full path, so two folders with the same name do not collide.</summary>
    private static string ShareNameOf(string folder)
    {
        // Only a-z and 0-9 survive: 'My Media' becomes 'mymedia'. A name with none of them falls
        // back to 'jd-<hash>' below.
        var name = Regex.Replace(Path.GetFileName(folder).ToLowerInvariant(), "[^a-z0-9]", "");
        if (name.Length > ShareNameMax)
        {
            name = name[..ShareNameMax];
        }
        // The hash covers the lowercased full path, so 'C:\Data' and 'c:\data' give one share
        // while two 'compose' folders on different paths differ. Only 8 hex characters of it are
        // kept.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(folder.ToLowerInvariant()))).Substring(0, 8).ToLowerInvariant();
        return name.Length > 0 ? $"jd-{name}-{hash}" : $"jd-{hash}";
    }

    /// <summary>
    /// Compose rewrites, the fstab line on the node and the stored record all derive from this.
    /// Changing the naming moves every mount point.
    /// </summary>
    public static string MountPointOf(string folder) => $"{MountRoot}/{ShareNameOf(folder)}";

    // ---- state ---------------------------------------------------------------------------------------------

    private record Stored(string? Password, List<SharedFolder> Folders);

    /// <summary>
    /// A missing or unreadable file gives an empty state without a password. The account is then
    /// simply reset to a new one.
    /// </summary>
    private Stored Load()
    {
        lock (_fileLock)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var data = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath), Json);
                    return data is null ? new Stored(null, []) : data with { Folders = data.Folders ?? [] };
                }
            }
            catch
            {
                //Unreadable: start clean.
            }
            return new Stored(null, []);
        }
    }

    private void Save(Stored s)
    {
        lock (_fileLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s, Json));
        }
    }

    public IReadOnlyList<SharedFolder> List() => Load().Folders
        .OrderBy(f => f.Node, StringComparer.OrdinalIgnoreCase).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The password of the one account every share uses, created on first use and stored protected.</summary>
    private string EnsurePassword()
    {
        var s = Load();
        if (!string.IsNullOrEmpty(s.Password))
        {
            try
            {
                return Protector.Unprotect(s.Password!);
            }
            catch
            {
                //Keys gone (moved install): a new password, the account below is set to it.
            }
        }
        var password = NewPassword();
        // Saved before the Windows script runs. That script always sets the account password, so
        // the account and the stored value agree after each EnsureAsync.
        Save(s with { Password = Protector.Protect(password) });
        return password;
    }

    /// <summary>A random password with upper and lower case letters, digits and symbols, so it meets the Windows
    /// complexity requirements.</summary>
    private static string NewPassword()
    {
        var chars = new List<char>();
        // No set contains a quote, '$' or backslash, so the password can sit in single quotes in
        // PowerShell and in the node's credentials file unchanged.
        foreach (var set in new[] { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnopqrstuvwxyz", "23456789", "!#%+=@^_-" })
        {
            chars.AddRange(System.Security.Cryptography.RandomNumberGenerator.GetString(set, 4));
        }
        // 16 characters from the four classes plus 20 letters and digits, 36 in all. The shuffle
        // keeps the classes out of fixed positions.
        chars.AddRange(System.Security.Cryptography.RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789", 20));
        System.Security.Cryptography.RandomNumberGenerator.Shuffle(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(chars));
        return new string(chars.ToArray());
    }

    private static string WindowsScript(string password, IEnumerable<string> folders)
    {
        var sb = new StringBuilder();
        sb.Append("$ErrorActionPreference = 'Stop'\n");
        sb.Append($"$u = '{ShareUser}'; $pw = ConvertTo-SecureString '{password}' -AsPlainText -Force\n");
        // An existing account gets its password reset, so a regenerated password takes effect on
        // the next run.
        sb.Append("if (Get-LocalUser -Name $u -ErrorAction SilentlyContinue) { Set-LocalUser -Name $u -Password $pw } else { ");
        sb.Append("New-LocalUser -Name $u -Password $pw -PasswordNeverExpires -UserMayNotChangePassword -AccountNeverExpires -Description 'JellyDock: folders shared to the nodes' | Out-Null }\n");
        foreach (var folder in folders)
        {
            var name = $"{ShareNameOf(folder)}$"; // '$' hides the share from browse lists, it is only used through the node's mounts
            sb.Append($"$p = {PowerShellRunner.Q(folder)}; $n = '{name}'\n");
            sb.Append("if (-not (Test-Path -LiteralPath $p)) { New-Item -ItemType Directory -Path $p -Force | Out-Null }\n");
            // Access on the file system too, not just on the share.
            sb.Append("$acl = Get-Acl -LiteralPath $p\n");
            // Inheritance gives the account Modify on every file and subfolder, not only on the
            // folder itself.
            sb.Append("$acl.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($u, 'Modify', 'ContainerInherit,ObjectInherit', 'None', 'Allow')))\n");
            sb.Append("Set-Acl -LiteralPath $p -AclObject $acl\n");
            sb.Append("$s = Get-SmbShare -Name $n -ErrorAction SilentlyContinue\n");
            // A share with this name but another path is replaced, so the share always points at
            // the folder its name was made from.
            sb.Append("if ($s -and $s.Path -ne $p) { Remove-SmbShare -Name $n -Force; $s = $null }\n");
            sb.Append("if (-not $s) { New-SmbShare -Name $n -Path $p -FullAccess $u -Description 'JellyDock bind mount' | Out-Null } ");
            sb.Append("else { Grant-SmbShareAccess -Name $n -AccountName $u -AccessRight Full -Force | Out-Null }\n");
        }
        return sb.ToString();
    }

    // ---- apply -------------------------------------------------------------------------------------------------

    /// <summary>Shares the folders to the node over SMB from the Windows host and mounts them on the node. Runs before
    /// a stack is deployed, and periodically from <see cref="ExecuteAsync"/>, so a node that came back gets its mounts again.</summary>
    public async Task EnsureAsync(Node node, IReadOnlyCollection<string> folders, Action<string> say, CancellationToken ct)
    {
        // Nothing runs and nothing is saved.
        if (folders.Count == 0)
        {
            return;
        }
        var hostIp = HostAccess.ValidHostIp(options.Value.HostIp) ?? throw new InvalidOperationException(
            "JellyDock does not know its own address on the node network, so the node cannot reach Windows folders.");

        await _gate.WaitAsync(ct);
        try
        {
            var password = EnsurePassword();

            say($"Sharing {folders.Count} Windows folder{(folders.Count == 1 ? "" : "s")} to node {node.Name} ...");
            // The shares must exist before the node tries to mount them.
            await PowerShellRunner.RunAsync(WindowsScript(password, folders), TimeSpan.FromMinutes(5));

            var mount = new StringBuilder(NodeSetup).Append('\n');
            foreach (var folder in folders)
            {
                // Single quotes keep the shell from expanding the '$' in the share name.
                mount.Append($"add '{ShareNameOf(folder)}$' '{MountPointOf(folder)}'\n");
            }
            await guest.RunInGuestAsync(node, "bind-mounts", mount.ToString(), "Mounting the Windows folders", ct, elevated: false, env: [
                $"JD_USER={ShareUser}",
                $"JD_PASS={password}",
                $"JD_HOST={hostIp}",
            ]);

            // Reloaded under the gate so entries written meanwhile are kept. This node's entries
            // for these folders are replaced, and CreatedAt carries over.
            var s = Load();
            var kept = s.Folders.Where(f => !f.Node.Equals(node.Name, StringComparison.OrdinalIgnoreCase)
                                            || !folders.Contains(f.Path, StringComparer.OrdinalIgnoreCase)).ToList();
            foreach (var folder in folders)
            {
                var old = s.Folders.FirstOrDefault(f => f.Node.Equals(node.Name, StringComparison.OrdinalIgnoreCase) && f.Path.Equals(folder, StringComparison.OrdinalIgnoreCase));
                kept.Add(new SharedFolder(folder, $"{ShareNameOf(folder)}$", node.Name, MountPointOf(folder), old?.CreatedAt ?? DateTime.UtcNow));
                say($"  {folder}  ->  {MountPointOf(folder)}");
            }
            Save(s with { Folders = kept });
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Unmounts the folder, removes it from the node (and the Windows share too, once no node uses it anymore). Refuses
    /// while a container on the node still mounts the folder.</summary>
    public async Task RemoveAsync(Node node, string path, CancellationToken ct)
    {
        var s = Load();
        var entry = s.Folders.FirstOrDefault(f => f.Node.Equals(node.Name, StringComparison.OrdinalIgnoreCase) && f.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("That folder is not shared to this node.");

        // Checked before taking the gate, so a slow Docker call does not hold up the mounts of
        // other nodes.
        using (var client = factory.Create(node, DockerClientFactory.QuickTimeout))
        {
            var containers = await client.Containers.ListContainersAsync(new ContainersListParameters { All = true }, ct);
            // Prefix plus slash: a mount point that merely starts with the same characters is another folder.
            var used = containers.FirstOrDefault(c => c.Mounts.Any(m => m.Source == entry.MountPoint || m.Source.StartsWith(entry.MountPoint + "/", StringComparison.Ordinal)));
            if (used is not null)
            {
                // Docker names start with '/'. Without a name, the first 12 characters of the ID
                // are shown.
                throw new InvalidOperationException($"The container '{used.Names.FirstOrDefault()?.TrimStart('/') ?? used.ID[..12]}' still uses this folder. Remove it first.");
            }
        }

        await _gate.WaitAsync(ct);
        try
        {
            s = Load(); // what EnsureAsync recorded meanwhile stays
            // Lazy unmount, drop the fstab line, unlock the directory and remove it.
            var cleanup = $"umount -l '{entry.MountPoint}' 2>/dev/null || true\n" +
                          $"grep -v ' {entry.MountPoint} cifs ' /etc/fstab > /etc/fstab.jd || true\ncat /etc/fstab.jd > /etc/fstab; rm -f /etc/fstab.jd\n" +
                          $"chattr -i '{entry.MountPoint}' 2>/dev/null || true\nrmdir '{entry.MountPoint}' 2>/dev/null || true";
            await guest.RunInGuestAsync(node, "bind-mounts", cleanup, "Unmounting the Windows folder", ct, elevated: false);

            // Record equality: an entry re-saved by EnsureAsync keeps its CreatedAt, so it still
            // compares equal.
            var rest = s.Folders.Where(f => f != entry).ToList();
            // The share name depends only on the path, so other nodes may use the same share. It
            // and the account's ACL entry go only with the last one.
            if (!rest.Any(f => f.Path.Equals(entry.Path, StringComparison.OrdinalIgnoreCase)))
            {
                await PowerShellRunner.RunAsync(
                    $"Remove-SmbShare -Name {PowerShellRunner.Q(entry.Share)} -Force -ErrorAction SilentlyContinue; " +
                    $"if (Test-Path -LiteralPath {PowerShellRunner.Q(entry.Path)}) {{ icacls {PowerShellRunner.Q(entry.Path)} /remove {ShareUser} | Out-Null }}",
                    TimeSpan.FromMinutes(2));
            }
            Save(s with { Folders = rest });
        }
        finally
        {
            _gate.Release();
        }
    }

    // ---- keeping it mounted ---------------------------------------------------------------------------------

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(1), ct);
            while (!ct.IsCancellationRequested)
            {
                // A node that no longer exists keeps its records but is skipped.
                foreach (var group in Load().Folders.GroupBy(f => f.Node, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    var node = nodes.Find(group.Key);
                    if (node is null)
                    {
                        continue;
                    }
                    try
                    {
                        await EnsureAsync(node, group.Select(f => f.Path).ToList(), _ => { }, ct);
                        _lastError.Remove(node.Name);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Only shutdown ends the loop. Other cancellations, such as timeouts,
                        // count as a failure of this node.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        var message = (ex.InnerException ?? ex).Message;
                        // Logged only when the message changes, so a lasting failure warns once
                        // per node until it succeeds or fails differently.
                        if (_lastError.GetValueOrDefault(node.Name) != message)
                        {
                            _lastError[node.Name] = message;
                            log.LogWarning("Windows folders of node {Node} could not be checked: {Message}", node.Name, message);
                        }
                    }
                }
                await Task.Delay(TimeSpan.FromMinutes(5), ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}

/// <summary>
/// Folders are normalized and listed once each. Errors are distinct.
/// </summary>
public record ComposeRewrite(string Text, List<string> Folders, List<string> Errors);

/// <summary>A Windows folder shared to a node: the SMB share name and where the node mounts it.</summary>
public record SharedFolder(string Path, string Share, string Node, string MountPoint, DateTime CreatedAt);
