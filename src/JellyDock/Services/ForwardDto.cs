namespace JellyDock.Services;

/// <summary>Forward entry row: the port, which node it targets, an error text,
/// and whether it is blocked. Mode defaults to "relay", Protocol to "tcp";
/// Local marks a forward that resolves on this machine.</summary>
public record ForwardDto(int Port, string Node, string Error, bool Blocked = false,
    string Mode = "relay", string Protocol = "tcp", bool Local = false);

/// <summary>Published external ports grouped by transport.
/// TCP, UDP and loopback-bound TCP are tracked separately.</summary>
public record PublishedPorts(HashSet<int> Tcp, HashSet<int> Udp, HashSet<int> LoopbackTcp);
