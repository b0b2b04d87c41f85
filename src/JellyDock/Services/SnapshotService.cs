using System;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace JellyDock.Services
{
    public record SnapshotInfo(string Id, string Name, DateTime Created, bool Auto, string Type, bool IsCurrent);
}
