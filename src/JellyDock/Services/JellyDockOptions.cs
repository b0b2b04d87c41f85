namespace JellyDock.Services
{
    public class JellyDockOptions
    {
        public string VmName { get; set; } = "DockerHost";
        public int DockerPort { get; set; } = 2375;

        public string SwitchName { get; set; } = "JellyDockSwitch";
        // Addresses of the node network: the server side and the node VM.
        public string HostIp { get; set; } = "192.168.100.1";
        public string GuestIp { get; set; } = "192.168.100.10";

        public string VmPath { get; set; } = @"C:\ProgramData\JellyDock";
        // Alpine "virt" ISO.
        public string IsoUrl { get; set; } = "https://dl-cdn.alpinelinux.org/alpine/v3.20/releases/x86_64/alpine-virt-3.20.3-x86_64.iso";
        // Address of the update manifest (UpdateManifest JSON). Empty: no update source.
        public string UpdateUrl { get; set; } = "";
    }
}
