using System.ComponentModel.DataAnnotations;
using BelteRia.Windows.Certificates;

namespace BelteRia.Service.Configuration;

/// <summary>
/// Typed configuration, bound from the <c>BelteRia</c> section of
/// <c>config/Settings.psd1</c> via an MSBuild-generated <c>appsettings.json</c>.
/// </summary>
public sealed class BelteRiaOptions : IValidatableObject
{
    public const string SectionName = "BelteRia";

    [Required]
    public HttpsOptions Https { get; init; } = new();

    [Required]
    public GuacdOptions Guacd { get; init; } = new();

    [Required]
    public DataOptions Data { get; init; } = new();

    [Required]
    public RdpOptions Rdp { get; init; } = new();

    [Required]
    public SessionOptions Sessions { get; init; } = new();

    [Required]
    public TransferOptions Transfer { get; init; } = new();

    public SessionAgentOptions SessionAgent { get; init; } = new();

    public ClusterOptions Cluster { get; init; } = new();

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Runs only the section's own sub-objects through the validator, rather than
        // validating the root options object again, so that validation cannot recurse back
        // into this method while it is already mid-run.
        foreach (var property in typeof(BelteRiaOptions).GetProperties())
        {
            // Only properties whose type is declared in this namespace are validated this way; the
            // certificate selection type is in another namespace and is reached through
            // HttpsOptions.
            if (property.PropertyType.Namespace != typeof(BelteRiaOptions).Namespace)
            {
                continue;
            }

            // A null section is skipped here; the Required attributes report it instead.
            if (property.GetValue(this) is not { } value)
            {
                continue;
            }

            var results = new List<ValidationResult>();
            // Validation is not recursive: objects nested inside a section, such as the
            // certificate selection, are not validated by this call.
            Validator.TryValidateObject(value, new ValidationContext(value), results, validateAllProperties: true);

            foreach (var result in results)
            {
                // Member names are prefixed with the section property, for example Https.Address,
                // so the error names the setting path.
                yield return new ValidationResult(result.ErrorMessage,
                    result.MemberNames.Select(member => $"{property.Name}.{member}"));
            }
        }
    }
}

/// <summary>Runs a replacement engine inside the session for which it was started.</summary>
/// <remarks>
/// This is groundwork for reattaching a session after its engine dies, and it is deliberately
/// disabled. A session agent is a second SYSTEM process transplanted into a user session, so
/// every step from launching it to relinking an engine to it is new attack surface — and
/// nothing exists yet that can measure what it costs the host. It stays disabled until there
/// is something to measure, and until the hand-off between the two engines is designed as
/// carefully as the transport. See the qualavo portal Sessions.md.
/// </remarks>
public sealed class SessionAgentOptions
{
    /// <summary>
    /// Whether a replacement engine may be placed into the session. Defaults to false: until
    /// the cost and the window behaviour are measured, starting a SYSTEM process in every
    /// session that loses its engine is not a bounded decision.
    /// </summary>
    public bool Enabled { get; init; }
}

/// <summary>File transfer between the portal user's machine and the remote session.</summary>
/// <remarks>
/// Every limit here exists because the endpoints at both ends are untrusted: an uploader on
/// the portal, and a remote session whose SYSTEM-run engine also serves the print channel.
/// A limit set too high turns residual risk into denial of service; set too low, it breaks
/// legitimate transfers, so the defaults are conservative and documented in Sessions.md.
/// </remarks>
public sealed class TransferOptions
{
    /// <summary>Largest single file accepted either way, in bytes.</summary>
    [Range(1024, 2_147_483_648)]
    public long MaxFileBytes { get; init; } = 2L * 1024 * 1024 * 1024;

    /// <summary>Most data one session may move in either direction, in bytes.</summary>
    [Range(1024, 64 * 1024L * 1024 * 1024)]
    public long MaxSessionBytes { get; init; } = 5L * 1024 * 1024 * 1024;

    /// <summary>Most handles a session may hold open at once, across both directions.</summary>
    [Range(1, 10000)]
    public int MaxFilesPerSession { get; init; } = 500;

    /// <summary>
    /// How long a session's transfer channel may sit with no bytes arriving, in seconds. This
    /// bounds only the channel's own idle state: hard-disconnecting a session ends its channel
    /// promptly, but soft-disconnecting one leaves it open, so without this the channel would
    /// outlive the portal session rather than just the client.
    /// </summary>
    [Range(5, 3600)]
    public int IdleTimeoutSeconds { get; init; } = 60;
}

/// <summary>
/// Connection settings for the RDP server each bridge session uses.
/// </summary>
public sealed class RdpOptions
{
    /// <summary>
    /// The host whose RDP server each bridge connects to.
    /// </summary>
    /// <remarks>
    /// Loopback, and that is what makes BelteRia a bridge to *this* host rather
    /// than a proxy to some other one. Bound to loopback it is only ever the subject's own
    /// computer, and the operator's entire capability is first a logon as a local account on
    /// that computer, which Windows evaluates locally — access to whatever that account may
    /// do here, which is the same bound the console imposes on the person actually at the
    /// keyboard. Bound to a routable address the same code becomes an authenticated network
    /// proxy to another host and its identity store, and the subject could point it at any
    /// reachable machine, turning their display PC into a pivot.
    /// </remarks>
    [Required(AllowEmptyStrings = false)]
    public string Host { get; init; } = "127.0.0.1";

    /// <summary>
    /// Defaults to 3389, the same default the prerequisite check probes.
    /// </summary>
    [Range(1, 65535)]
    public int Port { get; init; } = 3389;

    /// <summary>
    /// RDP security mode negotiated with <c>127.0.0.1</c>.
    /// <c>nla</c> is required for Windows credential delegation.
    /// </summary>
    public string Security { get; init; } = "nla";

    public bool IgnoreCertificate { get; init; } = true;

    public bool EnablePrinting { get; init; } = true;

    /// <summary>
    /// The queue the remote printer marshals to.
    /// </summary>
    public string PrinterName { get; init; } = "BelteRia (PDF)";

    /// <summary>
    /// The queues offered to an interactive session, one capture at a time.
    /// </summary>
    /// <remarks>
    /// An empty list means no interactive session gets one — capture is off until the operator
    /// names a queue. The first queue offered is the one a session opens on.
    /// </remarks>
    public string[] PrinterNames { get; init; } = [];

    public bool EnableClipboard { get; init; } = true;
}

public sealed class SessionOptions
{
    /// <summary>
    /// Lifetime of a single-use connection ticket, in seconds. A ticket admits a connection,
    /// after which it authorizes nothing, but one that outlives its page is a credential an
    /// operator left in a window.
    /// </summary>
    [Range(15, 3600)]
    public int TicketLifetimeSeconds { get; init; } = 120;

    /// <summary>
    /// Where bytes attributed to unframed engine output are diverted, or nothing.
    /// </summary>
    /// <remarks>
    /// This is a debugging aid and is off by default. <c>print_job</c> writes to standard
    /// output, which the engine redirects to the service; left as an ordinary debug log, that
    /// output would go wherever the log file happened to live.
    ///
    /// When set, each unclaimed buffer goes to a file in this directory instead, named by
    /// session, so an operator can ask what an enabled plugin wrote without that output
    /// ever entering a log that leaves the host.
    /// </remarks>
    public string? PrintJobDiagnosticDirectory { get; init; }

    /// <summary>
    /// Minutes a signed-in portal session stays valid without <i>any</i> activity. This is the
    /// primary idle control; a short setting re-prompts for credentials quickly.
    /// </summary>
    [Range(1, 1440)]
    public int PortalSessionIdleMinutes { get; init; } = 30;

    /// <summary>
    /// Hours a signed-in portal session remains valid regardless of activity, from sign-in. A
    /// backstop over and above the idle window. Higher than the idle window, so the idle window
    /// is normally the binding constraint.
    /// </summary>
    [Range(1, 168)]
    public int PortalSessionMaximumHours { get; init; } = 12;
}

/// <summary>
/// Locations of the service's data on disk.
/// </summary>
public sealed class DataOptions
{
    /// <remarks>
    /// ProgramData, not Program Files. Program Files is protected by UAC in a way that makes
    /// files there indistinguishable from installation artefacts and unavailable to scripted
    /// cleanup.
    /// </remarks>
    [Required(AllowEmptyStrings = false)]
    public string Directory { get; init; } = """
        C:\ProgramData\BelteRia
        """;

    [Required(AllowEmptyStrings = false)]
    public string DatabaseFileName { get; init; } = "belteria.db";

    /// <summary>
    /// Derived, not configured: with the defaults this is C:\ProgramData\BelteRia\belteria.db.
    /// </summary>
    public string DatabasePath => Path.Combine(Directory, DatabaseFileName);

    /// <summary>
    /// Where a library logo and stylesheet are stored.
    /// </summary>
    public string BrandingDirectory => Path.Combine(Directory, "branding");
}

/// <summary>
/// The HTTPS binding for the portal.
/// </summary>
/// <remarks>
/// <para>
/// BelteRia serves its portal over HTTPS rather than requiring a separate web server.
/// </para>
/// <para>
/// <strong>The certificate lives in the machine certificate store and is selected by criteria,
/// never by a configured thumbprint.</strong> A thumbprint baked into configuration ties a
/// deployment to one host's store, makes a second installation impossible, and goes stale on
/// renewal.
/// </para>
/// <para>
/// Do not configure one here, and do not add code that silently falls back to port 8443. An
/// installer that reads a port back and prints it is worth nothing if the service then takes a
/// different one.
/// </para>
/// </remarks>
public sealed class HttpsOptions : IValidatableObject
{
    [Range(1, 65535)]
    public int Port { get; init; } = 443;

    /// <summary>
    /// The address the portal listens on: <c>0.0.0.0</c> for every IPv4 interface, <c>::</c>
    /// for every IPv6 interface, or a concrete address to restrict it.
    /// </summary>
    /// <remarks>
    /// The default is <c>0.0.0.0</c>; nothing in this project enumerates an interface and decides
    /// what to do about it. Setting a concrete address is the way to expose the portal on one
    /// interface only.
    /// </remarks>
    public string Address { get; init; } = "0.0.0.0";

    [Required]
    public HttpsCertificateSelection Certificate { get; init; } = new();

    /// <summary>
    /// Resolves the configured value to an address.
    /// </summary>
    /// <remarks>
    /// <c>*</c> is this service's own shorthand for every IPv4 interface, and <c>0.0.0.0</c> is
    /// the same thing written explicitly, so neither may be rejected; everything else must be an
    /// address, because passing an arbitrary host name through would defer the choice to the
    /// platform rather than taking it here.
    /// </remarks>
    public static bool TryResolveAddress(string? configured, out System.Net.IPAddress address)
    {
        // Set before any early return so the out value is always defined; None is never returned
        // alongside true.
        address = System.Net.IPAddress.None;

        if (string.IsNullOrWhiteSpace(configured))
        {
            return false;
        }

        var text = configured.Trim();

        if (text == "*")
        {
            address = System.Net.IPAddress.Any;
            return true;
        }

        // Host names, including localhost, fail here because only literal addresses parse.
        return System.Net.IPAddress.TryParse(text, out address!);
    }

    /// <summary>
    /// Validates the configured listening address.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (!TryResolveAddress(Address, out _))
        {
            yield return new ValidationResult(
                $"{BelteRiaOptions.SectionName}:Https:Address is \"{Address}\", which is not an " +
                "address. Use 0.0.0.0 or * for every IPv4 interface, :: for every IPv6 interface, " +
                "or a concrete address to restrict the portal to it.",
                new[] { nameof(Address) });
        }
    }
}

/// <summary>
/// Settings for the RDP engine process and the probe that watches it.
/// </summary>
public sealed class GuacdOptions
{
    /// <summary>
    /// Explicit path to the FreeRDP 3 <c>guacd.exe</c>.
    /// When not set, the service expects a guacd to be managed elsewhere and only verifies
    /// reachability at <see cref="Host"/>:<see cref="Port"/>.
    /// </summary>
    public string? ExecutablePath { get; init; }

    /// <summary>
    /// Validation here only requires a value; the loopback restriction is enforced by the
    /// supervisor when it would start the engine.
    /// </summary>
    [Required(AllowEmptyStrings = false)]
    public string Host { get; init; } = "127.0.0.1";

    /// <summary>
    /// The port the engine listens on and the health probe connects to.
    /// </summary>
    [Range(1, 65535)]
    public int Port { get; init; } = 4822;

    [Range(5, 3600)]
    public int HealthCheckIntervalSeconds { get; init; } = 30;

    /// <summary>
    /// The engine's own log verbosity, handed to it as <c>-L</c>.
    /// One of trace, debug, info, warning or error.
    /// </summary>
    /// <remarks>
    /// The default is <c>info</c>. A host can lower the verbosity to <c>warning</c> or
    /// <c>error</c> to quiet the engine, or raise it to <c>debug</c> or <c>trace</c> to
    /// investigate it.
    /// </remarks>
    [RegularExpression("^(trace|debug|info|warning|error)$")]
    public string EngineLogLevel { get; init; } = "info";

    /// <summary>
    /// Seconds the forked <c>print_job</c> helper waits for its task, handed to the engine through
    /// the process environment rather than in its argument vector — see
    /// <see cref="Engine.GuacdSupervisor.PrintJobTimeoutEnvironmentVariable"/>.
    /// </summary>
    /// <remarks>
    /// Without it, the helper waits on its pipe without a bound and never finishes the job or
    /// exits. A job that outruns the timeout arrives truncated.
    /// </remarks>
    [Range(5, 3600)]
    public int PrintJobTimeoutSeconds { get; init; } = 60;
}
