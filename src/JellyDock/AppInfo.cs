namespace JellyDock;

public static class AppInfo
{
    /// <summary>Version of this build (major.minor.patch).</summary>
    public static readonly string Version = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
