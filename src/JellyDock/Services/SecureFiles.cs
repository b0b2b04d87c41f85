using System.Security.AccessControl;
using System.Security.Principal;

namespace JellyDock.Services;

public static class SecureFiles
{
    /// <summary>Creates the folder (if needed) so that only the service account can read it:
    /// SYSTEM and Administrators on Windows, the owner elsewhere.</summary>
    public static void CreateRestricted(string dir)
    {
        var info = Directory.CreateDirectory(dir);
        if (OperatingSystem.IsWindows())
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            info.SetAccessControl(security);
        }
        else
            File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
