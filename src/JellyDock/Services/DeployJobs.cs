namespace JellyDock.Services;

/// <summary>State of a compose deploy job, with a log.</summary>
/// <param name="Running">Whether it is currently deployed.</param>
/// <param name="Finished">Work is done (success or error).</param>
/// <param name="Error">Error text (only with <c>finished</c>).</param>
/// <param name="Project">Compose project name (<c>null</c> until known).</param>
/// <param name="Log">Log output as text.</param>
/// <param name="Cancelled">The job was aborted at the operator's request ("Cancel").</param>
public record DeployJob(bool Running, bool Finished, string? Error, string? Project, string Log,
    bool Cancelled = false);

/// <summary>Options of a compose deploy.</summary>
/// <param name="Service">Only deploy one service (e.g. after an image update).</param>
/// <param name="Pull">Pull the images anyway before the compose up.</param>
/// <param name="Preface">Text before the first "=== " heading (e.g. a warning before an update).</param>
/// <param name="RequireExistingCompose">Require the project's existing compose file.</param>
/// <param name="WindowsFolders">Windows data folders (e.g. <c>D:/JellyDock/jellyfin/cache</c>) on native Windows hosts; unused on Linux.</param>
public record DeployOptions(
    string? Service = null,
    bool Pull = false,
    string? Preface = null,
    bool RequireExistingCompose = false,
    IReadOnlyList<string>? WindowsFolders = null);

/// <summary>
/// Project info from the container labels: whether it exists, its working
/// directory and its bind-mount host paths (where further files may live, e.g. a
/// Caddyfile referenced via <c>../../..</c>).
/// </summary>
public record ProjectInfo(bool Exists, string? WorkingDir, IReadOnlyList<string> BindDirs);
