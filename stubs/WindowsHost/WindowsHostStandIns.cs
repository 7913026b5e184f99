// Registers the stand-ins for the Windows host (its accounts, interactive sessions, groups, secret
// store, certificate store and admin pipe) that the service uses off Windows.
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;
using BelteRia.Service.Admin;
using BelteRia.Service.Licensing;
using BelteRia.Service.Sessions;
using BelteRia.Windows.Certificates;

namespace BelteRia.Stubs.WindowsHost;

public static class WindowsHostStandIns
{
    /// <summary>
    /// The stand-ins, over the account database shipped as accounts.json; the admin pipe stand-in
    /// runs as a hosted service.
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    public static IServiceCollection AddWindowsHostStandIns(this IServiceCollection services)
    {
        services.AddSingleton<StandInAccountDatabase>();
        services.AddSingleton<IWindowsCredentialValidator, StandInCredentialValidator>();
        services.AddSingleton<IWindowsPasswordChanger, StandInPasswordChanger>();
        services.AddSingleton<ILocalAdministrators, StandInLocalAdministrators>();
        services.AddSingleton<IRemoteDesktopRights, StandInRemoteDesktopRights>();
        services.AddSingleton<IPrincipalLookup, StandInPrincipalLookup>();
        services.AddSingleton<IInteractiveSessions, StandInInteractiveSessions>();
        services.AddSingleton<ISecretProtector, KeyFileSecretProtector>();
        // The real resolver; only the store moves, since LocalMachine\My can't be opened here.
        services.AddSingleton<IHttpsCertificateResolver>(new HttpsCertificateResolver(StoreLocation.CurrentUser));
        services.AddHostedService<StandInAdminPipeServer>();
        return services;
    }
}
