/*
 * Positional record holding one file entry's name, type, size, modified time, mode and target.
 */
namespace JellyDock.Controllers {
    public record FileEntryDto(
        string Name,
        string Type,
        long Size,
        string Modified,
        string Mode,
        string Target);
}
