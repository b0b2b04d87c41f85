namespace JellyDock.Controllers;

public record WebhookDto(string Id, string Name, string Url, string Format, bool HasSecret, bool Enabled, bool IgnoreExpected, List<string> Events, List<string> Nodes, List<string> Containers);
public record WebhookInput(string Name, string Url, string Format, string? Secret, bool Enabled, bool IgnoreExpected, List<string> Events, List<string> Nodes, List<string> Containers);
