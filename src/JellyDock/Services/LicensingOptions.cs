namespace JellyDock.Services;

/// <summary>What a plan allows.</summary>
public class PlanOptions
{
    public string Name { get; set; } = "";
    public string Match { get; set; } = "";
    public int? MaxNodes { get; set; }
    public int? MaxContainers { get; set; }
    public int? MaxUsers { get; set; }
    public int? MaxVCpus { get; set; }
    /// <summary>
    /// Names must equal the gate's feature strings exactly; the list is checked with Contains, so
    /// case matters.
    /// </summary>
    public List<string> Features { get; set; } = [];
}

/// <summary>
/// Verification and store checks. The StoreId is what keeps licenses of other products from counting as a license
/// for this one.
/// </summary>
public class LicensingOptions
{
    // Used when no plans are configured.
    public static readonly PlanOptions[] DefaultPlans =
    {
        new() { Name = "Pro", Match = "pro", MaxNodes = 3, MaxContainers = 50, MaxUsers = 5, MaxVCpus = 16, Features = ["terminal", "files", "webhooks", "snapshots"] },
        new() { Name = "Business", Match = "business", MaxNodes = null, MaxContainers = null, MaxUsers = null, MaxVCpus = 64, Features = ["terminal", "files", "webhooks", "snapshots"] }
    };

    public long? StoreId { get; set; } = 0;
    public string ApiBase { get; set; } = "https://api.lemonsqueezy.com/v1/licenses";
    /// <summary>
    /// Free lists no features, so the terminal, files, webhook writes and snapshots are all refused
    /// on it.
    /// </summary>
    public PlanOptions Free { get; set; } = new() { Name = "Free", MaxNodes = 1, MaxContainers = 10, MaxUsers = 1, MaxVCpus = 2 };
    public List<PlanOptions> Plans { get; set; } = [];
    /// <summary>
    /// Configured plans replace the defaults as a whole, so configuring one plan drops both
    /// built-in ones.
    /// </summary>
    public IReadOnlyList<PlanOptions> EffectivePlans => Plans.Count > 0 ? Plans : DefaultPlans;
    /// <summary>A paid plan in doubt returns to Free once this many days have passed without a fresh answer from the store.</summary>
    public int GraceDays { get; set; } = 14;
    public int RevalidateHours { get; set; } = 24;
}
