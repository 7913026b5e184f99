using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BelteRia.Windows.Security;

/// <summary>
/// The access control list of the administrative pipe, which is the only authorization the
/// administrative channel has.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AdminPipeSecurity {
    /// <summary>
    /// Read and write for the administrative group and the machine's administrators; full control
    /// for the service's own account, which creates every further instance of the pipe; nothing
    /// for callers arriving over the network.
    /// </summary>
    public static PipeSecurity Create(SecurityIdentifier adminGroup) {
        ArgumentNullException.ThrowIfNull(adminGroup);

        SecurityIdentifier self;
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
            self = identity.User ?? new SecurityIdentifier(WellKnownSidType.LocalSystemSid, domainSid: null);
        }

        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(adminGroup, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, domainSid: null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(self, PipeAccessRights.FullControl, AccessControlType.Allow));

        // The console connects on this machine only; a network logon is refused even for members.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, domainSid: null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));
        return security;
    }
}
