namespace BelteRia.Service.Api;

/// <summary>
/// Middleware that sets the browser-side security headers on every response.
/// </summary>
public static class SecurityHeaders
{
    /// <summary>
    /// The Content-Security-Policy. Public so it can be asserted on directly – an
    /// incomplete policy fails silently, the page and every feature still work, and
    /// <c>'unsafe-inline'</c> is never missed.
    /// </summary>
    public const string ContentSecurityPolicy =
        "default-src 'none'; script-src 'self'; style-src 'self'; " +
        "img-src 'self' data: blob:; font-src 'self'; connect-src 'self'; media-src 'self' blob:; " +
        "frame-src blob:; object-src blob:; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";

    public static IApplicationBuilder UseQualavoSecurityHeaders(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // The headers are set before next() runs, while the response has not started, because
        // headers can no longer be changed once the body begins.
        return app.Use(async (context, next) =>
        {
            var headers = context.Response.Headers;
            headers["Content-Security-Policy"] = ContentSecurityPolicy;
            headers["X-Content-Type-Options"] = "nosniff";
            headers["X-Frame-Options"] = "DENY";
            headers["Referrer-Policy"] = "no-referrer";
            headers["Permissions-Policy"] = "camera=(), microphone=(), geolocation=(), payment=(), usb=()";
            // The max-age of 31536000 seconds is one year.
            headers["Strict-Transport-Security"] = "max-age=31536000; includeSubDomains";

            // Only API responses are marked no-store, so tokens and other API data are never
            // cached, while static files under other paths can still be cached.
            if (context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase))
            {
                headers["Cache-Control"] = "no-store";
            }

            await next().ConfigureAwait(false);
        });
    }
}
