/*
 * Two immutable positional records: a full network description and a smaller input shape with
 * optional fields.
 */
using System;
using System.Collections.Generic;

namespace JellyDock.Controllers
{
    public record NetworkDto(
        string Id,
        string Name,
        string Driver,
        string Scope,
        bool Internal,
        string Subnet,
        string Gateway,
        DateTime Created,
        IList<string> UsedBy,
        bool BuiltIn,
        string Project);

    /// <summary>
    /// Name, Driver and Subnet are nullable, so a caller may leave them unset.
    /// </summary>
    public record NewNetwork(
        string? Name,
        string? Driver,
        string? Subnet,
        bool Internal);
}
