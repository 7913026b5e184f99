/*
 * Checks the admin channel at two levels: a client and a one-shot named-pipe server exchange typed
 * requests and responses, and AdminMessageChannel reads and writes length-prefixed JSON frames on
 * any stream. The round-trip tests start ServeOnceAsync first and await it last, so the pipe
 * exists before the client connects and any server-side exception still fails the test. Frame
 * builds raw frames with a four-byte little-endian length that need not match the payload, so the
 * reader's bounds can be probed directly.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using BelteRia.Contracts.Admin;

namespace BelteRia.Tests.Contracts;

public sealed class AdminChannelTests
{
    [Fact]
    public async Task Request_and_response_round_trip_over_a_named_pipe()
    {
        // A fresh GUID per test keeps tests running in parallel from meeting on the same pipe
        // name.
        string name = "BelteRia.Tests." + Guid.NewGuid().ToString("N");
        var sent = new PublishResourceRequest { Id = Guid.NewGuid(), Name = "Word", Kind = "application", InitialProgram = @"C:\Word.exe", IsEnabled = true };
        var resource = new ResourceResponse { Id = sent.Id!.Value, Name = "Word", Kind = "application", CreatedAtUtc = DateTimeOffset.UnixEpoch };
        var grant = new GrantResponse { ResourceId = resource.Id, PrincipalSid = "S-1-5-21-1", PrincipalDisplayName = @"HOST\ana", CreatedAtUtc = DateTimeOffset.UnixEpoch };
        AdminRequest? received = null;

        // An async method runs synchronously up to its first pending await, so the pipe server
        // below is created before SendAsync tries to connect.
        Task serving = ServeOnceAsync(name, request =>
        {
            received = request;
            return new ResourceListResponse { Resources = [resource], Grants = [grant] };
        });
        AdminResponse response = await new AdminChannelClient(".", name).SendAsync(sent);
        await serving;

        // Record equality compares every property of the request as the server decoded it with the
        // one sent.
        Assert.Equal(sent, received);
        var list = Assert.IsType<ResourceListResponse>(response);
        Assert.Equal(resource, Assert.Single(list.Resources));
        Assert.Equal(grant, Assert.Single(list.Grants));
    }

    [Fact]
    public async Task A_service_that_closes_without_answering_is_a_channel_error()
    {
        string name = "BelteRia.Tests." + Guid.NewGuid().ToString("N");
        // The handler returns null, so the server disconnects without writing; the client meets
        // end of stream where a response should be and must throw rather than return null.
        Task serving = ServeOnceAsync(name, _ => null);

        await Assert.ThrowsAsync<AdminChannelException>(() => new AdminChannelClient(".", name).SendAsync(new ListSessionsRequest()));
        await serving;
    }

    [Fact]
    public async Task No_service_on_the_pipe_times_out()
    {
        var client = new AdminChannelClient(".", "BelteRia.Tests." + Guid.NewGuid().ToString("N"));

        // No server ever creates this name, so the 200 ms connect wait runs out.
        await Assert.ThrowsAsync<TimeoutException>(() => client.SendAsync(new GetServiceInfoRequest(), TimeSpan.FromMilliseconds(200)));
    }

    [Fact]
    public async Task A_clean_end_of_stream_reads_as_null()
    {
        // An empty stream ends before any length prefix, which counts as a clean close, unlike the
        // cut frames further down.
        Assert.Null(await AdminMessageChannel.ReadAsync<AdminRequest>(new MemoryStream()));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    [InlineData(AdminChannel.MaxMessageBytes + 1)]
    public async Task A_length_outside_the_bounds_is_refused(int length)
    {
        // The payload is empty, so 0, -1 and one past MaxMessageBytes must be refused from the
        // prefix alone, before any payload read.
        await Assert.ThrowsAsync<AdminChannelException>(() => AdminMessageChannel.ReadAsync<AdminRequest>(Frame(length, [])));
    }

    [Theory]
    [InlineData("""{"$type":"format-disk"}""")]
    [InlineData("""{"name":"Word"}""")]
    [InlineData("""{"$type":"delete-resource"}""")]
    [InlineData("""{"$type":"get-service-info" """)]
    public async Task A_frame_of_unknown_type_or_bad_json_is_refused(string json)
    {
        // Each row is a frame with a correct length but content the reader must refuse; the last
        // is JSON left unterminated.
        byte[] payload = Encoding.UTF8.GetBytes(json);

        await Assert.ThrowsAsync<AdminChannelException>(() => AdminMessageChannel.ReadAsync<AdminRequest>(Frame(payload.Length, payload)));
    }

    [Theory]
    [InlineData(2)]
    [InlineData(10)]
    public async Task A_frame_cut_short_is_refused(int kept)
    {
        var whole = new MemoryStream();
        // A genuine frame is written first so the cuts apply to real bytes: keeping 2 leaves half
        // the length prefix, and keeping 10 leaves the prefix plus six payload bytes.
        await AdminMessageChannel.WriteAsync<AdminRequest>(whole, new DeleteResourceRequest { Id = Guid.NewGuid() });

        var cut = new MemoryStream(whole.ToArray()[..kept]);

        await Assert.ThrowsAsync<AdminChannelException>(() => AdminMessageChannel.ReadAsync<AdminRequest>(cut));
    }

    [Fact]
    public async Task An_oversized_message_is_not_written()
    {
        var stream = new MemoryStream();
        // The Base64 text alone is MaxMessageBytes characters, so the JSON around it pushes the
        // message past the limit.
        var request = new SetBrandingAssetRequest { Kind = "logo", ContentBase64 = new string('A', AdminChannel.MaxMessageBytes) };

        await Assert.ThrowsAsync<AdminChannelException>(() => AdminMessageChannel.WriteAsync<AdminRequest>(stream, request));
        // The size check must come before anything is written, so not even a length prefix reaches
        // the stream.
        Assert.Equal(0, stream.Length);
    }

    /// <summary>
    /// The length is written as given, independent of payload.Length, so a frame can claim more or
    /// less than it carries.
    /// </summary>
    private static MemoryStream Frame(int length, byte[] payload)
    {
        byte[] frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, length);
        payload.CopyTo(frame, 4);
        return new MemoryStream(frame);
    }

    /// <summary>Serves one connection as the service does: read, answer (or not), disconnect.</summary>
    private static async Task ServeOnceAsync(string name, Func<AdminRequest?, AdminResponse?> answer)
    {
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync();
        AdminResponse? response = answer(await AdminMessageChannel.ReadAsync<AdminRequest>(server));
        if (response is not null)
        {
            await AdminMessageChannel.WriteAsync(server, response);
        }

        // Disconnect closes the client's end; in the no-answer case this is the end of stream the
        // client reads.
        server.Disconnect();
    }
}
