using System;
using System.IO.Pipes;
using System.Security.Principal;
namespace BelteRia.Service.Admin {
    /// <summary>
    /// Identifies the Windows user behind a named-pipe connection ― the
    /// server's proof of caller identity for SID-gated admin operations.
    /// </summary>
    /// <remarks>
    /// Strictly server-side: the pipe server calls
    /// <see cref="Of" /> to impersonate the just-connected client through
    /// Win32 and read back its security token's SID. That SID is never
    /// taken from the client — it is established by the kernel at connect
    /// time. A client can self-claim any role it likes; the SID cannot
    /// be forged without actually being that user.
    /// </remarks>
    public sealed record AdminCaller {
        /// <summary>
        /// Sentinel for an unverified caller ― the service could not
        /// extract an SID from the pipe (non-Windows host,
        /// impersonation failed, etc.). Always rejected by any handler
        /// that requires an admin authorisation.
        /// </summary>
        public static AdminCaller Unknown { get; } = new() { Sid = "unknown", DisplayName = "unknown" };

        /// <summary>
        /// This holds the SID in string form. "unknown" never equals a real SID string, which
        /// always begins with "S-".
        /// </summary>
        public required string Sid { get; init; }
        public required string DisplayName { get; init; }

        /// <summary>
        /// Impersonates the client connected to <paramref name="pipe" />
        /// just long enough to read the Windows identity behind it.
        /// Returns <see cref="Unknown" /> on any failure rather than
        /// throwing, so the caller can decide how defensive to be.
        /// The impersonation context is reverted to self before this
        /// method returns — the service does not retain any extra
        /// privilege from the client identity afterwards.
        /// </summary>
        public static AdminCaller Of(NamedPipeServerStream pipe) {
            ArgumentNullException.ThrowIfNull(pipe);
            // Client impersonation is only supported on Windows; any other
            // host gets the Unknown sentinel.
            if (!OperatingSystem.IsWindows()) {
                return Unknown;
            }
            try {
                // This is assigned inside the worker, which RunAsClient runs synchronously, so it
                // can be read once that call returns.
                AdminCaller? captured = null;
                pipe.RunAsClient(new PipeStreamImpersonationWorker(() => {
                    // GetCurrent must run inside the worker, because only there does it return the
                    // client's token rather than the service account's. Disposing it releases the
                    // token handle before impersonation reverts.
                    using var identity = WindowsIdentity.GetCurrent();
                    var sid = identity.User;
                    // A token without a user SID leaves captured null, which becomes Unknown
                    // below.
                    if (sid is not null) {
                        // The display name falls back to the SID string when the account name is
                        // null.
                        captured = new AdminCaller {
                            Sid = sid.Value,
                            DisplayName = identity.Name ?? sid.Value,
                        };
                    }
                }));
                return captured ?? Unknown;
            } catch (Exception) {
                // Impersonation can fail for many reasons (caller-side
                // race, broken pipe, etc.); hand back Unknown so handlers
                // can refuse cleanly.
                return Unknown;
            }
        }
    }
}
