/*
 * Records that describe an available update package and an optional installer, each with its hash
 * and size.
 */
namespace JellyDock.Services;

public record UpdateManifest(string Version, string File, string Sha256, long Size, string Published, string Notes,
    UpdateInstaller? Installer = null);

public record UpdateInstaller(string File, string Sha256, long Size);
