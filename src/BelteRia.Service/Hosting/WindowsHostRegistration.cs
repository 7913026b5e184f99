using System.Runtime.Versioning;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;
using BelteRia.Domain.Sessions;
using BelteRia.Infrastructure.Security;
using BelteRia.Infrastructure.Sessions;
using BelteRia.Service.Admin;
using BelteRia.Service.Configuration;
using BelteRia.Service.Licensing;
using BelteRia.Service.Sessions;
using BelteRia.Windows.Authentication;
using BelteRia.Windows.Certificates;
using BelteRia.Windows.Security;
using Microsoft.Extensions.Options;

namespace BelteRia.Service.Hosting;

/// <summary>
/// The Windows implementations of the host's accounts, sessions, groups, secret store and
/// certificate store, and the admin pipe. Off Windows the stand-ins of stubs/WindowsHost take
/// their place.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsHostRegistration
{
    /// <summary>
    /// Everything here is a singleton. AddHostedService registers through TryAddEnumerable, so a
    /// second call does not start a second pipe server.
    /// </summary>
    public static IServiceCollection AddWindowsHost(this IServiceCollection services)
    {
        services.AddSingleton<IWindowsCredentialValidator, WindowsCredentialValidator>();
        services.AddSingleton<IWindowsPasswordChanger, WindowsPasswordChanger>();
        // Argument order matters: the TPM protector goes first and the DPAPI protector second.
        services.AddSingleton<ISecretProtector>(_ => new MigratingSecretProtector(new TpmSecretProtector(), new DpapiSecretProtector()));
        services.AddSingleton<IHttpsCertificateResolver, HttpsCertificateResolver>();
        services.AddSingleton<IInteractiveSessions, WindowsInteractiveSessions>();
        services.AddSingleton<ILocalAdministrators, WindowsLocalAdministrators>();
        services.AddSingleton<IRemoteDesktopRights, WindowsRemoteDesktopRights>();
        services.AddSingleton<IPrincipalLookup, WindowsPrincipalLookup>();
        services.AddSingleton<IUserShell, WindowsUserShell>();
        // The factory runs once, on first resolution, and reads the data directory from options.
        // Markers live in its session-markers subfolder.
        services.AddSingleton<IShellSessionMarkerStore>(provider => new FileShellSessionMarkerStore(Path.Combine(
            provider.GetRequiredService<IOptions<BelteRiaOptions>>().Value.Data.Directory, "session-markers")));
        services.AddHostedService<AdminPipeServer>();
        return services;
    }
}
