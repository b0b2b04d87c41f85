/*
 * Positional record holding one image's id, tags, size, creation time, container count and
 * Dangling flag.
 */
namespace JellyDock.Controllers;

public record ImageDto(
    string Id,
    IList<string> Tags,
    long Size,
    DateTime Created,
    int Containers,
    bool Dangling);
