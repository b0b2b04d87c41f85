/*
 * Positional record for one volume, where Size may be null and Created stays an unparsed string.
 */
namespace JellyDock.Controllers;

public record VolumeDto(
    string Name,
    string Driver,
    string Created,
    long? Size,
    IList<string> UsedBy);
