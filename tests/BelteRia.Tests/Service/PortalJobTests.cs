/*
 * Drives the portal's HTTP endpoints on a host built the way Program builds it, and checks status
 * codes, problem codes and JSON bodies. The tests share one class fixture host. Tests that need a
 * different second-factor mode, a replaced service or a restart build their own ServiceFactory, so
 * the shared host keeps its defaults. Every request goes through Send, which sets the method, the
 * JSON body and the raw Authorization header. SignIn and ChangePassword build their bodies on top
 * of Send, and Problem pulls out the "code" field. Totp computes codes itself, so enrolment and
 * sign-in are checked against an authenticator's arithmetic.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelteRia.Application.Security;
using BelteRia.Domain.Authorization;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Resources;
using BelteRia.Domain.Security;
using BelteRia.Service.Certificates;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BelteRia.Tests.Service;

/// <summary>The portal's sign-in, ticket, account and second-factor jobs, through the service as Program composes it.</summary>
[Collection("service")]
public sealed class PortalJobTests(ServiceFactory factory) : IClassFixture<ServiceFactory>
{
    /// <summary>
    /// The grant in the first test is keyed to this SID. It has to be the SID the host reports for
    /// the account that signs in there, or the catalogue comes back without the resource and
    /// Assert.Single fails.
    /// </summary>
    private const string AliceSid = "S-1-5-21-3245948582-1510619197-3615040772-1002";

    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own client on the one
    /// shared host.
    /// </summary>
    private readonly HttpClient client = factory.CreateClient();

    [Fact]
    public async Task Sign_in_answers_a_portal_token_a_ticket_and_the_catalogue()
    {
        // The store comes from the same host the client talks to, so the resource and grant saved
        // here are what the sign-in below reads.
        var resources = factory.Services.GetRequiredService<IPublishedResourceStore>();
        var desktop = Resource("Desktop");
        await resources.SaveAsync(desktop);
        await resources.GrantAsync(new ResourceGrant
        {
            ResourceId = desktop.Id, PrincipalSid = AliceSid, PrincipalDisplayName = "alice", CreatedAtUtc = DateTimeOffset.UtcNow,
        });

        var (status, body) = await SignIn(client, "alice", "Alice-Pass1");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.NotEmpty(body.GetProperty("portalToken").GetString()!);
        Assert.NotEmpty(body.GetProperty("ticket").GetString()!);
        // Assert.Single checks the count and returns the entry. No other test in this class
        // publishes into the shared fixture's store, so exactly one entry is expected.
        var entry = Assert.Single(body.GetProperty("resources").EnumerateArray());
        Assert.Equal((desktop.Id, "desktop"), (entry.GetProperty("id").GetGuid(), entry.GetProperty("kind").GetString()));
    }

    /// <summary>
    /// Each row gives a body, then the expected status and problem code. The account in the second
    /// row gets the same 401 and code as a wrong password. The third row's property names do not
    /// bind, which gives 400.
    /// </summary>
    [Theory]
    [InlineData("{\"userName\":\"alice\",\"password\":\"Alice-Wrong\"}", HttpStatusCode.Unauthorized, "auth.invalid")]
    [InlineData("{\"userName\":\"carol\",\"password\":\"Carol-Pass1\"}", HttpStatusCode.Unauthorized, "auth.invalid")]
    [InlineData("{\"user\":\"alice\",\"pass\":\"Alice-Pass1\"}", HttpStatusCode.BadRequest, "request.malformed")]
    public async Task Sign_in_refuses_wrong_passwords_disabled_accounts_and_other_bodies(string json, HttpStatusCode status, string code)
    {
        Assert.Equal((status, code), Problem(await Send(client, "/api/auth/login", json)));
    }

    [Fact]
    public async Task Only_the_portal_token_mints_a_new_ticket()
    {
        var (_, login) = await SignIn(client, "admin", "Admin-Pass1");
        var token = login.GetProperty("portalToken").GetString()!;

        // The header is the scheme word, one space, then the token taken from the sign-in answer.
        var (status, body) = await Send(client, "/api/auth/ticket", authorization: "Qualavo " + token);

        Assert.Equal(HttpStatusCode.OK, status);
        // A new ticket is minted on each call, so it differs from the one that came with the
        // sign-in.
        Assert.NotEqual(login.GetProperty("ticket").GetString(), body.GetProperty("ticket").GetString());
        // No header, another scheme, the scheme in lower case, the scheme with only blanks, and an
        // unknown token are all answered alike. So the scheme match is case-sensitive and the
        // token must be a live one.
        foreach (var refused in new[] { null, "Bearer " + token, "qualavo " + token, "Qualavo  ", "Qualavo unknown" })
        {
            Assert.Equal((HttpStatusCode.Unauthorized, "session.expired"), Problem(await Send(client, "/api/auth/ticket", authorization: refused)));
        }
    }

    [Fact]
    public async Task Account_describes_itself_and_changes_its_own_password()
    {
        var token = "Qualavo " + (await SignIn(client, "bob", "Bob-Pass1")).Body.GetProperty("portalToken").GetString();

        // Reading the account is a GET; Send uses POST unless a method is given.
        var (status, account) = await Send(client, "/api/account/", authorization: token, method: HttpMethod.Get);

        Assert.Equal(HttpStatusCode.OK, status);
        // The display name comes back machine-qualified. The shared host never saves a
        // second-factor mode, so it reports Disabled and not enrolled.
        Assert.Equal(("BELTERIA-HOST\\bob", "Disabled", false), (
            account.GetProperty("displayName").GetString(), account.GetProperty("secondFactorMode").GetString(), account.GetProperty("secondFactorEnrolled").GetBoolean()));
        // While the mode is Disabled, starting an enrolment is a 409 and not a 403 or 404.
        Assert.Equal((HttpStatusCode.Conflict, "totp.unavailable"), Problem(await Send(client, "/api/account/second-factor/begin", authorization: token)));
        // A wrong current password and a too-short new one are each refused with their own code
        // before a valid change gives 204. No other test in this class signs in with this account,
        // so the changed password does not reach them.
        Assert.Equal((HttpStatusCode.BadRequest, "password.current.invalid"), Problem(await ChangePassword(token, "Bob-Wrong", "Bob-Pass2")));
        Assert.Equal((HttpStatusCode.BadRequest, "password.policy"), Problem(await ChangePassword(token, "Bob-Pass1", "short")));
        Assert.Equal(HttpStatusCode.NoContent, (await ChangePassword(token, "Bob-Pass1", "Bob-Pass2")).Status);
        Assert.Equal(HttpStatusCode.OK, (await SignIn(client, "bob", "Bob-Pass2")).Status);
    }

    [Fact]
    public async Task Logout_ends_the_portal_token()
    {
        var token = "Qualavo " + (await SignIn(client, "admin", "Admin-Pass1")).Body.GetProperty("portalToken").GetString();

        // Logout answers 204 with an empty body; the same token then fails to mint a ticket.
        Assert.Equal(HttpStatusCode.NoContent, (await Send(client, "/api/auth/logout", authorization: token)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(client, "/api/auth/ticket", authorization: token)).Status);
    }

    [Fact]
    public async Task Second_factor_is_enrolled_at_the_first_sign_in_and_asked_for_after()
    {
        // Its own host, so setting Required here leaves the shared fixture at Disabled.
        using var host = new ServiceFactory();
        var portal = host.CreateClient();
        await host.Services.GetRequiredService<ISecondFactorSettingsStore>().SaveAsync(SecondFactorMode.Required);

        var (status, first) = await SignIn(portal, "alice", "Alice-Pass1");
        Assert.Equal(HttpStatusCode.OK, status);
        // An account that is not yet enrolled under Required still gets a portal token, but no
        // ticket and a flag asking for enrolment.
        Assert.True(first.GetProperty("secondFactorEnrolmentRequired").GetBoolean());
        Assert.False(first.TryGetProperty("ticket", out _));
        var token = "Qualavo " + first.GetProperty("portalToken").GetString();
        // Until enrolment is done, the token cannot mint a ticket either: 403 with the enrolment
        // code.
        Assert.Equal((HttpStatusCode.Forbidden, "auth.totp.enrol"), Problem(await Send(portal, "/api/auth/ticket", authorization: token)));

        var (_, offer) = await Send(portal, "/api/account/second-factor/begin", authorization: token);
        var secret = offer.GetProperty("secret").GetString()!;
        Assert.StartsWith("otpauth://totp/", offer.GetProperty("uri").GetString());
        Assert.Contains("secret=" + secret, offer.GetProperty("uri").GetString());
        var size = offer.GetProperty("qrSize").GetInt32();
        // There are qrSize rows, each qrSize characters long, so the matrix is square.
        Assert.Equal(Enumerable.Repeat(size, size), offer.GetProperty("qrRows").EnumerateArray().Select(row => row.GetString()!.Length));

        // The step comes from the service's own helper, so the code computed here is for the step
        // the server treats as current.
        var step = TimeBasedOneTimePassword.StepAt(DateTimeOffset.UtcNow);
        var confirm = await Send(portal, "/api/account/second-factor/confirm", $"{{\"code\":\"{Totp(secret, step)}\"}}", token);
        Assert.Equal(HttpStatusCode.NoContent, confirm.Status);

        // The code spent on enrolment is refused as a wrong one; the next step's code signs in.
        Assert.Equal((HttpStatusCode.Unauthorized, "auth.totp.required"), Problem(await SignIn(portal, "alice", "Alice-Pass1")));
        Assert.Equal((HttpStatusCode.Unauthorized, "auth.totp.invalid"), Problem(await SignIn(portal, "alice", "Alice-Pass1", Totp(secret, step))));
        // A code for the following step is accepted, and it differs from the spent one.
        Assert.Equal(HttpStatusCode.OK, (await SignIn(portal, "alice", "Alice-Pass1", Totp(secret, step + 1))).Status);
    }

    [Fact]
    public async Task A_second_factor_that_could_not_be_verified_refuses_the_sign_in()
    {
        using var host = new ServiceFactory();
        // WithWebHostBuilder derives a host whose test services are added after Program's
        // registrations. A single resolution of ISecondFactorGate then gets this last-registered
        // gate.
        using var unverifiable = host.WithWebHostBuilder(web =>
            web.ConfigureTestServices(services => services.AddSingleton<ISecondFactorGate, UnverifiableGate>()));

        // No code is sent. The gate's CouldNotVerify verdict alone yields 401 with the
        // invalid-code problem rather than a success.
        Assert.Equal((HttpStatusCode.Unauthorized, "auth.totp.invalid"), Problem(await SignIn(unverifiable.CreateClient(), "alice", "Alice-Pass1")));
    }

    [Fact]
    public async Task The_certificate_and_the_database_outlive_a_restart()
    {
        // WebApplicationFactory builds its host lazily on first use of Services or a client. This
        // factory's folder exists now, but its host only starts at the assertions below, after the
        // first host is disposed.
        using var second = new ServiceFactory();
        var resource = Resource("Kept");
        string thumbprint;
        // The fixture's own keys cannot be set through Settings: a later configuration source points the first host at the folder.
        using (var owner = new ServiceFactory())
        using (var first = owner.WithWebHostBuilder(web => web.ConfigureAppConfiguration((_, configuration) =>
            configuration.AddInMemoryCollection([new("BelteRia:Data:Directory", second.DataDirectory)]))))
        {
            // Reading Services starts the first host on the second factory's folder, where it
            // keeps its certificate.
            thumbprint = first.Services.GetRequiredService<PersistedCertificateProvider>().Current.Thumbprint;
            await first.Services.GetRequiredService<IPublishedResourceStore>().SaveAsync(resource);
        }

        // The second host starts here and reads the same folder, so the same certificate and the
        // saved resource must come back.
        Assert.Equal(thumbprint, second.Services.GetRequiredService<PersistedCertificateProvider>().Current.Thumbprint);
        Assert.Equal("Kept", (await second.Services.GetRequiredService<IPublishedResourceStore>().FindAsync(resource.Id))?.Name);
    }

    /// <summary>
    /// A fresh Guid each call keeps resources from different tests apart in a shared store.
    /// </summary>
    private static PublishedResource Resource(string name) => new()
    {
        Id = Guid.NewGuid(), Name = name, Kind = ResourceKind.Desktop, IsEnabled = true, CreatedAtUtc = DateTimeOffset.UtcNow,
    };

    private Task<(HttpStatusCode Status, JsonElement Body)> ChangePassword(string token, string current, string changed) =>
        Send(client, "/api/account/password", JsonSerializer.Serialize(new { currentPassword = current, newPassword = changed }), token);

    /// <summary>
    /// The anonymous object serialises with these exact property names, and a null code is written
    /// as null rather than left out.
    /// </summary>
    private static Task<(HttpStatusCode Status, JsonElement Body)> SignIn(HttpClient client, string user, string password, string? code = null) =>
        Send(client, "/api/auth/login", JsonSerializer.Serialize(new { userName = user, password, code }));

    private static async Task<(HttpStatusCode Status, JsonElement Body)> Send(
        HttpClient client, string path, string? json = null, string? authorization = null, HttpMethod? method = null)
    {
        using var request = new HttpRequestMessage(method ?? HttpMethod.Post, path);
        // Ticket, logout and second-factor begin requests are posted with no content at all.
        request.Content = json is null ? null : new StringContent(json, Encoding.UTF8, "application/json");
        if (authorization is not null)
        {
            // TryAddWithoutValidation sends values such as a blank token or a lower-case scheme
            // exactly as written, instead of having header parsing reject them on the client.
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
        }

        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body, as on 204, gives a default element whose ValueKind is Undefined. Clone
        // makes the element independent of the parsed document.
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>
    /// Only an object body yields a code, so a 204 or an empty answer compares as (status, null).
    /// </summary>
    private static (HttpStatusCode, string?) Problem((HttpStatusCode Status, JsonElement Body) answer) =>
        (answer.Status, answer.Body.ValueKind == JsonValueKind.Object ? answer.Body.GetProperty("code").GetString() : null);

    /// <summary>The RFC 6238 code (HMAC-SHA1, six digits) of a Base32 secret at a time step, as an authenticator computes it.</summary>
    private static string Totp(string base32, long step)
    {
        // Base32 decoding: buffer collects 5 bits per character and bits counts how many are still
        // pending.
        var secret = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var character in base32)
        {
            buffer = (buffer << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(character);
            // Once 8 or more bits are pending, the top 8 go out as a byte. Two characters give 10
            // bits, so one byte, with 2 bits left. The byte cast drops older high bits, so the
            // growing int does no harm, and a tail shorter than 8 bits is dropped.
            if ((bits += 5) >= 8)
            {
                secret.Add((byte)(buffer >> (bits -= 8)));
            }
        }

        var counter = new byte[sizeof(long)];
        // The counter is the step as an 8-byte big-endian value.
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        var hash = HMACSHA1.HashData(secret.ToArray(), counter);
        // Dynamic truncation: the last byte's low nibble gives an offset of 0–15. Four bytes are
        // read there; the largest offset reaches byte 18 of the 20-byte SHA-1 hash. The sign bit
        // is cleared, then the modulo keeps six digits.
        var value = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0x0F)) & 0x7FFFFFFF) % 1_000_000;
        // D6 keeps leading zeros, so 4321 becomes "004321".
        return value.ToString("D6");
    }

    /// <summary>A gate whose store cannot be read, as the cluster gate answers when the control node is down.</summary>
    private sealed class UnverifiableGate : ISecondFactorGate
    {
        /// <summary>
        /// Every inspection, whatever the code, answers that it could not be verified.
        /// </summary>
        public Task<SecondFactorVerdict> InspectAsync(WindowsAccount account, string? code, CancellationToken cancellationToken = default) =>
            Task.FromResult(SecondFactorVerdict.CouldNotVerify);

        public Task<SecondFactorMode> ModeAsync(CancellationToken cancellationToken = default) => Task.FromResult(SecondFactorMode.Unknown);

        /// <summary>
        /// Every SID is reported as enrolled.
        /// </summary>
        public Task<bool> IsEnrolledAsync(string sid, CancellationToken cancellationToken = default) => Task.FromResult(true);

        /// <summary>
        /// Enrolment is not part of the test that uses this gate.
        /// </summary>
        public Task EnrolAsync(SecondFactorRegistration registration, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }
}
