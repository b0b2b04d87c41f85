using System.Text.RegularExpressions;

namespace JellyDock.Services;

public static partial class HostTimeZone
{
    /// <summary>IANA name of the host's time zone (Windows ids are converted), or null when it has none.</summary>
    public static string? Current()
    {
        var local = TimeZoneInfo.Local;
        var zone = local.HasIanaId ? local.Id
            : TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out var iana) ? iana : null;
        return IsValid(zone) ? zone : null;
    }

    /// <summary>Only the characters of zone names, since the name is put into a guest script.</summary>
    public static bool IsValid(string? zone) => zone is { Length: > 0 and <= 64 } && ZoneName().IsMatch(zone);

    [GeneratedRegex(@"^[A-Za-z0-9_+\-]+(/[A-Za-z0-9_+\-]+)*$")]
    private static partial Regex ZoneName();
}
