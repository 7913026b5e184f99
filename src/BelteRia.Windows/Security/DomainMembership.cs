using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace BelteRia.Windows.Security;

/// <summary>
/// Reads whether this machine belongs to an Active Directory domain, to Microsoft Entra, or to a
/// workgroup.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DomainMembership {
    private const uint NerrSuccess = 0;

    // NETSETUP_JOIN_STATUS values.
    private const int NetSetupWorkgroupName = 2;
    private const int NetSetupDomainName = 3;

    // DSREG_JOIN_TYPE: the device itself is joined to Entra (not a workplace registration).
    private const int DsregDeviceJoin = 1;

    // The leading fields of DSREG_JOIN_INFO, up to the tenant's display name.
    [StructLayout(LayoutKind.Sequential)]
    private struct DsregJoinInfo {
        public int JoinType;
        public IntPtr JoinCertificate;
        public IntPtr DeviceId;
        public IntPtr IdpDomain;
        public IntPtr TenantId;
        public IntPtr JoinUserEmail;
        public IntPtr TenantDisplayName;
    }

    [DllImport("netapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint NetGetJoinInformation(string? server, out IntPtr nameBuffer, out int joinStatus);

    [DllImport("netapi32.dll", ExactSpelling = true)]
    private static extern uint NetApiBufferFree(IntPtr buffer);

    [DllImport("netapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int NetGetAadJoinInformation(string? tenantId, out IntPtr joinInfo);

    [DllImport("netapi32.dll", ExactSpelling = true)]
    private static extern void NetFreeAadJoinInformation(IntPtr joinInfo);

    /// <summary>
    /// The host's join state and the domain, tenant or workgroup name. A machine joined to both a
    /// domain and Entra (hybrid) reports the domain.
    /// </summary>
    /// <exception cref="Win32Exception">The join state could not be read.</exception>
    public static HostMembership Query() {
        uint status = NetGetJoinInformation(null, out IntPtr nameBuffer, out int joinStatus);
        if (status != NerrSuccess) {
            throw new Win32Exception((int)status, $"Could not read the domain membership of this machine (status {status}).");
        }

        string? name;
        try {
            name = Marshal.PtrToStringUni(nameBuffer);
        } finally {
            NetApiBufferFree(nameBuffer);
        }

        if (joinStatus == NetSetupDomainName) {
            return new HostMembership { Join = HostJoin.Domain, Name = name };
        }

        if (EntraTenant() is { } tenant) {
            return new HostMembership { Join = HostJoin.AzureAd, Name = tenant };
        }

        return new HostMembership {
            Join = HostJoin.Workgroup,
            Name = joinStatus == NetSetupWorkgroupName ? name : null,
        };
    }

    /// <summary>
    /// The SID of the domain's Domain Admins group (the domain SID with RID 512), or null when
    /// this machine is not in a domain.
    /// </summary>
    /// <exception cref="Win32Exception">The local security policy could not be read.</exception>
    public static SecurityIdentifier? DomainAdministrators() =>
        LsaPolicy.PrimaryDomainSid() is { } domainSid
            ? new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, domainSid)
            : null;

    /// <summary>The Entra tenant the device is joined to (display name, else id), or null.</summary>
    private static string? EntraTenant() {
        int result = NetGetAadJoinInformation(null, out IntPtr joinInfo);
        if (result != 0) {
            throw new Win32Exception(result, $"Could not read the Entra join state of this machine (0x{result:X8}).");
        }

        // Success with no information means the device is not joined.
        if (joinInfo == IntPtr.Zero) {
            return null;
        }

        try {
            var info = Marshal.PtrToStructure<DsregJoinInfo>(joinInfo);
            if (info.JoinType != DsregDeviceJoin) {
                return null;
            }

            return Marshal.PtrToStringUni(info.TenantDisplayName) ?? Marshal.PtrToStringUni(info.TenantId);
        } finally {
            NetFreeAadJoinInformation(joinInfo);
        }
    }
}
