namespace JellyDock.Controllers;

/// <summary>A username and password.</summary>
public record Credentials(string Username, string Password);
