using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;

namespace BelteRia.Windows.Security;

/// <summary>
/// Looks security principals up by name or by SID through the local security authority, which
/// answers for local accounts, the machine's domain and its trusted domains.
/// </summary>
[SupportedOSPlatform("windows")]
public static class PrincipalResolver {
    private const int ErrorInsufficientBuffer = 122;
    private const int ErrorNoneMapped = 1332;

    // SID_NAME_USE values.
    private const int SidTypeUser = 1;
    private const int SidTypeGroup = 2;
    private const int SidTypeAlias = 4;
    private const int SidTypeWellKnownGroup = 5;
    private const int SidTypeComputer = 9;

    [DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LookupAccountNameW(
        string? systemName,
        string accountName,
        byte[]? sid,
        ref int sidLength,
        StringBuilder? referencedDomainName,
        ref int domainLength,
        out int use);

    [DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LookupAccountSidW(
        string? systemName,
        byte[] sid,
        StringBuilder? name,
        ref int nameLength,
        StringBuilder? referencedDomainName,
        ref int domainLength,
        out int use);

    /// <summary>
    /// Resolves a name as typed (<c>name</c>, <c>DOMAIN\name</c> or <c>name@domain</c>).
    /// </summary>
    /// <returns>The principal under its canonical name, or null when the name maps to nothing.</returns>
    /// <exception cref="Win32Exception">The lookup itself failed.</exception>
    public static ResolvedPrincipal? Resolve(string name) {
        if (string.IsNullOrWhiteSpace(name)) {
            return null;
        }

        // The first call reports the sizes both buffers need.
        int sidLength = 0;
        int domainLength = 0;
        if (!LookupAccountNameW(null, name.Trim(), null, ref sidLength, null, ref domainLength, out _)) {
            int error = Marshal.GetLastWin32Error();
            if (error == ErrorNoneMapped) {
                return null;
            }
            if (error != ErrorInsufficientBuffer) {
                throw LookupFailed($"\"{name}\"", error);
            }
        }

        byte[] sid = new byte[sidLength];
        var domain = new StringBuilder(domainLength);
        if (!LookupAccountNameW(null, name.Trim(), sid, ref sidLength, domain, ref domainLength, out _)) {
            throw LookupFailed($"\"{name}\"", Marshal.GetLastWin32Error());
        }

        // The typed name may differ in case or form from the account's own, so the SID is looked
        // up again for the name Windows keeps.
        return Describe(sid);
    }

    /// <summary>
    /// Describes a principal by its SID, under its current name.
    /// </summary>
    /// <returns>Null when the SID maps to no account, such as one since deleted.</returns>
    /// <exception cref="ArgumentException">The string is not a SID.</exception>
    /// <exception cref="Win32Exception">The lookup itself failed.</exception>
    public static ResolvedPrincipal? Describe(string sid) {
        ArgumentException.ThrowIfNullOrWhiteSpace(sid);

        var parsed = new SecurityIdentifier(sid);
        byte[] binary = new byte[parsed.BinaryLength];
        parsed.GetBinaryForm(binary, 0);
        return Describe(binary);
    }

    private static ResolvedPrincipal? Describe(byte[] sid) {
        int nameLength = 0;
        int domainLength = 0;
        if (!LookupAccountSidW(null, sid, null, ref nameLength, null, ref domainLength, out _)) {
            int error = Marshal.GetLastWin32Error();
            if (error == ErrorNoneMapped) {
                return null;
            }
            if (error != ErrorInsufficientBuffer) {
                throw LookupFailed(new SecurityIdentifier(sid, 0).Value, error);
            }
        }

        var name = new StringBuilder(nameLength);
        var domain = new StringBuilder(domainLength);
        if (!LookupAccountSidW(null, sid, name, ref nameLength, domain, ref domainLength, out int use)) {
            int error = Marshal.GetLastWin32Error();
            throw LookupFailed(new SecurityIdentifier(sid, 0).Value, error);
        }

        PrincipalKind kind = use switch {
            SidTypeUser => PrincipalKind.User,
            SidTypeGroup or SidTypeAlias => PrincipalKind.Group,
            SidTypeWellKnownGroup => PrincipalKind.WellKnownGroup,
            SidTypeComputer => PrincipalKind.Computer,
            _ => PrincipalKind.Other,
        };

        // Well-known groups such as Everyone come back with no domain.
        string displayName = domain.Length == 0 ? name.ToString() : $"{domain}\\{name}";
        return new ResolvedPrincipal(
            new SecurityIdentifier(sid, 0).Value,
            displayName,
            kind,
            IsUsableForAuthorization: kind is PrincipalKind.User or PrincipalKind.Group);
    }

    private static Win32Exception LookupFailed(string subject, int error) =>
        new(error, $"Could not look up {subject} (error {error}).");
}
