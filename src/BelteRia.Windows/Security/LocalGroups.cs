using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ComponentModel;

namespace BelteRia.Windows.Security;

/// <summary>
/// Provision and resolution helpers for Windows local groups.
/// </summary>
/// <remarks>
/// Creates local groups, resolves names to SIDs and adds, removes and lists group members.
/// All changes are idempotent and touch only the named group.
/// </remarks>
public static class LocalGroups {
    // Status codes named by the local-account-management documentation.
    private const uint NerrSuccess = 0;
    private const uint ErrorAliasExists = 1379;
    private const uint NerrGroupExists = 2223;
    private const uint ErrorMemberInAlias = 1378;
    private const uint ErrorMemberNotInAlias = 1377;

    // Enumeration status code for "more entries remain" on the partial path.
    private const uint ErrorMoreData = 234;

    /// <summary>"As much as needed" — the single-call path for membership enumeration.</summary>
    private const uint MaxPreferredLength = 0xFFFFFFFF;

    /// <summary>LOCALGROUP_INFO_1, marshalled declaratively (it has no blittable twin).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LocalGroupInfo1 {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Name;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Comment;
    }

    // LOCALGROUP_MEMBERS_INFO_0: one bare SID pointer.
    private struct LocalGroupMembersInfo0 {
        public IntPtr Sid;
    }

    [DllImport("netapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint NetLocalGroupAddMembers(
        string? serverName,
        string groupName,
        uint level,
        IntPtr buffer,
        uint totalEntries);

    [DllImport("netapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint NetLocalGroupDelMembers(
        string? serverName,
        string groupName,
        uint level,
        IntPtr buffer,
        uint totalEntries);

    [DllImport("netapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint NetLocalGroupGetMembers(
        string? serverName,
        string groupName,
        uint level,
        out IntPtr buffer,
        uint preferredMaximumLength,
        out uint entriesRead,
        out uint totalEntries,
        ref IntPtr resumeHandle);

    [DllImport("netapi32.dll", ExactSpelling = true)]
    private static extern uint NetApiBufferFree(IntPtr buffer);

    [DllImport("netapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint NetLocalGroupAdd(
        string? serverName,
        uint level,
        ref LocalGroupInfo1 buffer,
        out uint parameterError);

    /// <summary>
    /// Creates the named local group if it does not already exist and returns its SID.
    /// </summary>
    /// <remarks>
    /// Idempotent: an already-existing group is not an error. The status codes treated as
    /// success are <see cref="NerrSuccess"/> (created by this call), <see cref="ErrorAliasExists"/>
    /// and <see cref="NerrGroupExists"/> (the two "group already exists" codes).
    /// </remarks>
    public static SecurityIdentifier Ensure(string name, string description) {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(description);

        var info = new LocalGroupInfo1 { Name = name, Comment = description };
        uint status = NetLocalGroupAdd(null, 1, ref info, out _);

        // Any status other than created or one of the two already-exists codes is fatal; the
        // returned parameter index is discarded, so the message carries only the status.
        if (status is not NerrSuccess and not ErrorAliasExists and not NerrGroupExists) {
            throw new Win32Exception(
                (int)status,
                $"Could not create the local group \"{name}\" (status {status}).");
        }

        // The group is resolved by name even when it already existed, so a pre-existing local
        // account or group with this name yields that object's SID rather than failing.
        return Resolve(name);
    }

    /// <summary>
    /// Resolves a local account or group name to its SID.
    /// </summary>
    /// <exception cref="IdentityNotMappedException">No local account or group has the name.</exception>
    public static SecurityIdentifier Resolve(string name) {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // NTAccount.Translate resolves bare names against the local machine, so no
        // "MACHINE\name" qualification is needed for local groups.
        return (SecurityIdentifier)new NTAccount(name).Translate(typeof(SecurityIdentifier));
    }

    /// <summary>
    /// Whether a local account or group with this name exists on the machine.
    /// </summary>
    public static bool Exists(string name) {
        try {
            // Any exception other than a name that does not map, such as a failed trust lookup,
            // still propagates.
            Resolve(name);
            return true;
        } catch (IdentityNotMappedException) {
            return false;
        }
    }

    /// <summary>
    /// Adds a member to a local group if not already present.
    /// </summary>
    /// <returns>
    /// <c>true</c> if the member was newly added; <c>false</c> if it was already a member
    /// (<c>ERROR_MEMBER_IN_ALIAS</c>).
    /// </returns>
    public static bool AddMember(string groupName, SecurityIdentifier member) {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupName);
        ArgumentNullException.ThrowIfNull(member);

        uint status = WithMemberBuffer(member,
            buffer => NetLocalGroupAddMembers(null, groupName, 0, buffer, 1));

        // Already being a member is reported as false rather than an error, which keeps repeated
        // adds idempotent.
        if (status == ErrorMemberInAlias) {
            return false;
        }
        if (status != NerrSuccess) {
            throw new Win32Exception(
                (int)status,
                $"Could not add {member.Value} to the local group \"{groupName}\" (status {status}).");
        }

        return true;
    }

    /// <summary>
    /// Removes a member from a local group if present.
    /// </summary>
    /// <returns>
    /// <c>true</c> if the member was removed; <c>false</c> if it was not a member
    /// (<c>ERROR_MEMBER_NOT_IN_ALIAS</c>).
    /// </returns>
    public static bool RemoveMember(string groupName, SecurityIdentifier member) {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupName);
        ArgumentNullException.ThrowIfNull(member);

        uint status = WithMemberBuffer(member,
            buffer => NetLocalGroupDelMembers(null, groupName, 0, buffer, 1));

        // Removing an absent member is reported as false rather than an error, so repeated
        // removals are harmless.
        if (status == ErrorMemberNotInAlias) {
            return false;
        }
        if (status != NerrSuccess) {
            throw new Win32Exception(
                (int)status,
                $"Could not remove {member.Value} from the local group \"{groupName}\" (status {status}).");
        }

        return true;
    }

    /// <summary>
    /// Whether the SID is a member of the named local group.
    /// </summary>
    public static bool IsMember(string groupName, SecurityIdentifier member) {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupName);
        ArgumentNullException.ThrowIfNull(member);

        // This enumerates the whole group on each call, so its cost grows with the member count;
        // SID equality compares values, not references.
        return Members(groupName).Any(sid => sid == member);
    }

    /// <summary>
    /// Every member of the named local group, in API order. Entries that carry no SID are omitted.
    /// </summary>
    public static IReadOnlyList<SecurityIdentifier> Members(string groupName) {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupName);

        var members = new List<SecurityIdentifier>();
        IntPtr resumeHandle = IntPtr.Zero;
        do {
            uint status = NetLocalGroupGetMembers(
                null,
                groupName,
                0,
                out IntPtr buffer,
                MaxPreferredLength,
                out uint entriesRead,
                out _,
                ref resumeHandle);

            // ERROR_MORE_DATA still delivers a valid partial buffer, so it is read like success
            // and the loop continues from the resume handle.
            if (status is not NerrSuccess and not ErrorMoreData) {
                throw new Win32Exception(
                    (int)status,
                    $"Could not list the members of the local group \"{groupName}\" (status {status}).");
            }

            try {
                int structSize = Marshal.SizeOf<LocalGroupMembersInfo0>();
                for (uint i = 0; i < entriesRead; i++) {
                    // Entries are laid out contiguously at the struct size, so entry i starts at
                    // buffer + i * size; with 8-byte pointers, entry 3 starts 24 bytes in.
                    var info = Marshal.PtrToStructure<LocalGroupMembersInfo0>(buffer + (int)(i * (uint)structSize));
                    // Entries without a SID are skipped rather than passed to the
                    // SecurityIdentifier constructor.
                    if (info.Sid != IntPtr.Zero) {
                        // The SecurityIdentifier is built from the pointer while the API buffer is
                        // still alive; it must not be created after the free below.
                        members.Add(new SecurityIdentifier(info.Sid));
                    }
                }
            } finally {
                // The buffer is freed even when reading an entry throws, and on every page of a
                // multi-call enumeration, because each call allocates its own.
                NetApiBufferFree(buffer);
            }
        } while (resumeHandle != IntPtr.Zero);

        return members;
    }

    /// <summary>
    /// Runs a group membership call against a LOCALGROUP_MEMBERS_INFO_0 (a bare SID pointer)
    /// built from <see cref="SecurityIdentifier.BinaryLength"/> bytes,
    /// then cleans up and returns the call's status code. The Sid pointer is marshalled with
    /// Marshal.AllocHGlobal and Marshal.StructureToPtr.
    /// </summary>
    private static uint WithMemberBuffer(SecurityIdentifier member, Func<IntPtr, uint> call) {
        // The SID is copied into unmanaged memory because the API takes a raw pointer, which must
        // stay valid for the duration of the call.
        var sidBytes = new byte[member.BinaryLength];
        member.GetBinaryForm(sidBytes, 0);

        IntPtr sidBuffer = Marshal.AllocHGlobal(sidBytes.Length);
        try {
            Marshal.Copy(sidBytes, 0, sidBuffer, sidBytes.Length);

            var info = new LocalGroupMembersInfo0 { Sid = sidBuffer };
            IntPtr infoBuffer = Marshal.AllocHGlobal(Marshal.SizeOf<LocalGroupMembersInfo0>());
            try {
                // fDeleteOld is false because the freshly allocated block holds no prior structure
                // to release.
                Marshal.StructureToPtr(info, infoBuffer, fDeleteOld: false);
                // The status is returned, not thrown, so each caller decides which codes mean
                // "already done".
                return call(infoBuffer);
            } finally {
                Marshal.FreeHGlobal(infoBuffer);
            }
        } finally {
            // The SID block is freed only after the info block, since the info struct points into
            // it during the call.
            Marshal.FreeHGlobal(sidBuffer);
        }
    }
}
