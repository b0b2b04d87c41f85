using System.Collections.Generic;

namespace JellyDock.Controllers;

public record OverviewNode(string Name, string State, bool IsRunning, string IpAddress, bool Reachable, string Error, int Containers, int RunningContainers);
public record OverviewPort(int HostPort, int ContainerPort, string Protocol, string Node, string NodeIp, string Container, string ContainerId, string Project, string Status, string Message);
public record Overview(IList<OverviewNode> Nodes, IList<OverviewPort> Ports);
