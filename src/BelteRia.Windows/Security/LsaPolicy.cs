using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace BelteRia.Windows.Security;

/// <summary>
/// Read-only questions to the local security authority's policy: who holds a logon right, and
/// which domain the machine belongs to.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class LsaPolicy {
    private const uint PolicyViewLocalInformation = 0x00000001;
    private const uint PolicyLookupNames = 0x00000800;
    private const uint StatusNoMoreEntries = 0x8000001A;
    private const int PolicyPrimaryDomainInformation = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaObjectAttributes {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public uint Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaUnicodeString {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    // POLICY_PRIMARY_DOMAIN_INFO: the domain's name and SID; the SID is null outside a domain.
    [StructLayout(LayoutKind.Sequential)]
    private struct PolicyPrimaryDomainInfo {
        public LsaUnicodeString Name;
        public IntPtr Sid;
    }

    [DllImport("advapi32.dll", ExactSpelling = true)]
    private static extern uint LsaOpenPolicy(
        IntPtr systemName,
        ref LsaObjectAttributes objectAttributes,
        uint desiredAccess,
        out IntPtr policyHandle);

    [DllImport("advapi32.dll", ExactSpelling = true)]
    private static extern uint LsaEnumerateAccountsWithUserRight(
        IntPtr policyHandle,
        ref LsaUnicodeString userRight,
        out IntPtr buffer,
        out uint countReturned);

    [DllImport("advapi32.dll", ExactSpelling = true)]
    private static extern uint LsaQueryInformationPolicy(IntPtr policyHandle, int informationClass, out IntPtr buffer);

    [DllImport("advapi32.dll", ExactSpelling = true)]
    private static extern uint LsaFreeMemory(IntPtr buffer);

    [DllImport("advapi32.dll", ExactSpelling = true)]
    private static extern uint LsaClose(IntPtr policyHandle);

    [DllImport("advapi32.dll", ExactSpelling = true)]
    private static extern int LsaNtStatusToWinError(uint status);

    /// <summary>
    /// The accounts and groups that hold the named user right directly, e.g.
    /// <c>SeRemoteInteractiveLogonRight</c>. Membership of the holders is not expanded.
    /// </summary>
    public static IReadOnlySet<SecurityIdentifier> AccountsWithRight(string userRight) {
        ArgumentException.ThrowIfNullOrWhiteSpace(userRight);

        return WithPolicy(policy => {
            IntPtr rightBuffer = Marshal.StringToHGlobalUni(userRight);
            try {
                var right = new LsaUnicodeString {
                    Length = (ushort)(userRight.Length * sizeof(char)),
                    MaximumLength = (ushort)((userRight.Length + 1) * sizeof(char)),
                    Buffer = rightBuffer,
                };

                uint status = LsaEnumerateAccountsWithUserRight(policy, ref right, out IntPtr buffer, out uint count);
                // No holder at all is reported as "no more entries", not as an empty list.
                if (status == StatusNoMoreEntries) {
                    return new HashSet<SecurityIdentifier>();
                }
                ThrowOnFailure(status, $"Could not list the holders of {userRight}");

                try {
                    // LSA_ENUMERATION_INFORMATION holds one SID pointer per entry.
                    var holders = new HashSet<SecurityIdentifier>();
                    for (int i = 0; i < count; i++) {
                        IntPtr sid = Marshal.ReadIntPtr(buffer, i * IntPtr.Size);
                        holders.Add(new SecurityIdentifier(sid));
                    }
                    return holders;
                } finally {
                    LsaFreeMemory(buffer);
                }
            } finally {
                Marshal.FreeHGlobal(rightBuffer);
            }
        });
    }

    /// <summary>The SID of the domain this machine is joined to, or null outside a domain.</summary>
    public static SecurityIdentifier? PrimaryDomainSid() =>
        WithPolicy(policy => {
            uint status = LsaQueryInformationPolicy(policy, PolicyPrimaryDomainInformation, out IntPtr buffer);
            ThrowOnFailure(status, "Could not read the primary domain of this machine");

            try {
                var info = Marshal.PtrToStructure<PolicyPrimaryDomainInfo>(buffer);
                // A workgroup member reports its workgroup name with no SID.
                return info.Sid == IntPtr.Zero ? null : new SecurityIdentifier(info.Sid);
            } finally {
                LsaFreeMemory(buffer);
            }
        });

    private static T WithPolicy<T>(Func<IntPtr, T> query) {
        var attributes = new LsaObjectAttributes { Length = Marshal.SizeOf<LsaObjectAttributes>() };
        uint status = LsaOpenPolicy(IntPtr.Zero, ref attributes, PolicyViewLocalInformation | PolicyLookupNames, out IntPtr policy);
        ThrowOnFailure(status, "Could not open the local security policy");

        try {
            return query(policy);
        } finally {
            LsaClose(policy);
        }
    }

    private static void ThrowOnFailure(uint status, string what) {
        if (status != 0) {
            int error = LsaNtStatusToWinError(status);
            throw new Win32Exception(error, $"{what} (error {error}).");
        }
    }
}
