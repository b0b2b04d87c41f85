using System;

namespace JellyDock.Services
{
    public record UpdateStatus(
        string Current, string Latest, bool Available, string Notes,
        long Size, DateTime? CheckedAt, string Error,
        bool CanInstall, string CannotInstallReason,
        InstallState Install, UpdateResult LastResult,
        int CheckWaitSeconds
    );

    public record InstallState(string Phase, int Percent, string Version, string Error);
    public record UpdateResult(bool Ok, string Version, string Message, DateTime? Time);
}
