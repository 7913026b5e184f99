/*
 * Feeds JSON bodies through in-memory UTF-8 streams to AccountPayload.ReadAsync and
 * LoginPayload.ReadAsync. A body that parses yields the decoded field values, and every malformed,
 * wrongly shaped or oversized body comes back as null rather than an exception. For the account
 * payload, the tests also check that disposing it empties both password buffers.
 */
using System.Text;
using BelteRia.Service.Api;

namespace BelteRia.Tests.Portal;

/// <summary>The request bodies of sign-in and the account calls: what is read, and every shape that is refused.</summary>
public sealed class PayloadTests
{
    private static MemoryStream Body(string json) => new(Encoding.UTF8.GetBytes(json));

    [Fact]
    public async Task AccountPayloadReadsPasswordsAndCodeAndSkipsTheRest()
    {
        using var payload = await AccountPayload.ReadAsync(Body(
            "{ /* change */ \"extra\": {\"a\": [1, 2]}, \"currentPassword\": \"old p\\u00e4ss\", \"newPassword\": \"n\\\"ew\", \"code\": \" \", }"));

        Assert.NotNull(payload);
        Assert.Equal("old päss", payload.CurrentPassword.ToString());
        Assert.Equal("n\"ew", payload.NewPassword.ToString());
        Assert.Null(payload.Code);

        // Dispose is called here before the using ends, so the check proves that disposal wipes
        // both passwords. The using then disposes a second time, which must not throw.
        payload.Dispose();
        Assert.True(payload.CurrentPassword.IsEmpty && payload.NewPassword.IsEmpty);
    }

    [Fact]
    public async Task AccountPayloadOfAConfirmationCarriesOnlyTheCode()
    {
        using var payload = await AccountPayload.ReadAsync(Body("{\"code\":\"123456\"}"));

        Assert.Equal("123456", payload!.Code);
        Assert.True(payload.CurrentPassword.IsEmpty && payload.NewPassword.IsEmpty);
    }

    [Theory]
    [InlineData("")]
    [InlineData("[]")]
    [InlineData("\"text\"")]
    [InlineData("{\"currentPassword\":")]
    [InlineData("{\"currentPassword\": 12, \"newPassword\": \"b\"}")]
    [InlineData("{\"currentPassword\": \"a\", \"newPassword\": null}")]
    public async Task AccountPayloadRefusesMalformedBodies(string json)
    {
        // The rows are an empty body, an array, a bare string, a truncated object, a numeric
        // password and a null new password. Each must give null.
        Assert.Null(await AccountPayload.ReadAsync(Body(json)));
    }

    [Fact]
    public async Task AccountPayloadRefusesABodyOverTheCap()
    {
        // The code value alone is MaxBodyBytes characters long, so the wrapping adds 9 + 2 bytes.
        // That puts the body 11 bytes over the cap.
        Assert.Null(await AccountPayload.ReadAsync(Body("{\"code\":\"" + new string('1', AccountPayload.MaxBodyBytes) + "\"}")));
    }

    [Theory]
    [InlineData("{\"password\": \"p\"}")]
    [InlineData("{\"userName\": \"  \", \"password\": \"p\"}")]
    [InlineData("{\"userName\": \"ana\"}")]
    [InlineData("{\"userName\": \"ana\", \"password\": 1}")]
    [InlineData("{\"userName\": \"ana\", \"password\": \"p\"")]
    [InlineData("[\"ana\", \"p\"]")]
    public async Task LoginPayloadRefusesMalformedBodies(string json)
    {
        // A login body needs a non-blank userName and a string password. A missing or blank name,
        // a missing or numeric password, an unclosed object and an array are all refused.
        Assert.Null(await LoginPayload.ReadAsync(Body(json)));
    }
}
