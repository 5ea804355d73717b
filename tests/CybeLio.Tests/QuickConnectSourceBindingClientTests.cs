/*
 * Checks the two-step source bind. BindAsync posts the identity to the challenge endpoint, then
 * hashes the returned nonce with SHA-256 and signs it through the callback. Last it posts the bind
 * with the challenge id and the signature. ApiHandler answers the requests in order and records
 * each path and JSON body, so a test can assert both what was sent and when the client stopped.
 * Bad input, a bad challenge or a bad signature length stops the flow before the next request.
 * Incomplete answers fall back to "Unknown", no session and no transport.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using static CybeLio.Desktop.Wpf.QuickConnectSourceBindingClient;

namespace CybeLio.Tests;

public class QuickConnectSourceBindingClientTests
{
    private static readonly DeviceIdentity Identity = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
    private static readonly Guid RequestId = Guid.NewGuid();

    /// <summary>Answers the client's requests in order with the given bodies and records what it sent.</summary>
    private sealed class ApiHandler(params (HttpStatusCode Status, string Body)[] answers) : HttpMessageHandler
    {
        public List<(string Path, JsonElement Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every request the client sends must carry a body. Clone keeps the element usable
            // after the parsed document is gone.
            string body = await request.Content!.ReadAsStringAsync(cancellationToken);
            Requests.Add((request.RequestUri!.AbsolutePath, JsonDocument.Parse(body).RootElement.Clone()));
            // The nth request gets the nth answer. A request beyond the given answers throws,
            // which the refusal tests depend on.
            var (status, answer) = answers[Requests.Count - 1];
            return new HttpResponseMessage(status) { Content = new StringContent(answer) };
        }
    }

    private static (HttpStatusCode, string) Challenge(Guid challengeId, byte[] nonce) =>
        (HttpStatusCode.OK, JsonSerializer.Serialize(new { challengeId, nonceBase64 = Convert.ToBase64String(nonce) }));

    private static Task<BindResult> Bind(ApiHandler handler, Func<byte[], byte[]> sign, Guid? requestId = null) =>
        BindAsync(new HttpClient(handler) { BaseAddress = new Uri("https://api.test/") }, requestId ?? RequestId, Identity, sign);

    [Fact]
    public async Task BindSignsTheChallengeAndReadsTheAnswer()
    {
        Guid challengeId = Guid.NewGuid(), sessionId = Guid.NewGuid();
        // A 384-byte signature is within the length limits that BindAsync enforces.
        byte[] nonce = RandomNumberGenerator.GetBytes(32), signature = RandomNumberGenerator.GetBytes(384);
        byte[]? signed = null;
        ApiHandler handler = new(Challenge(challengeId, nonce),
            (HttpStatusCode.OK, $$"""{"status":"Bound","sessionId":"{{sessionId}}","transportAuthorized":true}"""));

        BindResult result = await Bind(handler, hash => { signed = hash; return signature; });

        Assert.Equal(new BindResult("Bound", sessionId, true), result);
        // The callback gets the hash of the nonce, not the nonce itself.
        Assert.Equal(SHA256.HashData(nonce), signed);
        Assert.Equal(["/api/v1/agent-proof/challenge", "/api/v1/quick-connect/source/bind"], handler.Requests.Select(r => r.Path));
        JsonElement challenge = handler.Requests[0].Body, bind = handler.Requests[1].Body;
        Assert.Equal(Identity.InstallationId, challenge.GetProperty("agentInstallationId").GetGuid());
        Assert.Equal(Identity.DeviceId, challenge.GetProperty("deviceId").GetGuid());
        Assert.Equal(Identity.TenantId, challenge.GetProperty("tenantId").GetGuid());
        Assert.Equal(RequestId, bind.GetProperty("requestId").GetGuid());
        Assert.Equal(challengeId, bind.GetProperty("challengeId").GetGuid());
        Assert.Equal(Identity.DeviceId, bind.GetProperty("deviceId").GetGuid());
        Assert.Equal(Identity.InstallationId, bind.GetProperty("agentInstallationId").GetGuid());
        Assert.Equal(Identity.TenantId, bind.GetProperty("tenantId").GetGuid());
        Assert.Equal(Convert.ToBase64String(signature), bind.GetProperty("signatureBase64").GetString());
    }

    /// <summary>
    /// A missing or null status becomes "Unknown". A sessionId that is not a GUID, or is the empty
    /// GUID, becomes null. Only a JSON true authorizes transport, so "true" and 1 don't.
    /// </summary>
    [Theory]
    [InlineData("""{}""")]
    [InlineData("""{"status":null,"sessionId":"sin-guid","transportAuthorized":"true"}""")]
    [InlineData("""{"sessionId":"00000000-0000-0000-0000-000000000000","transportAuthorized":1}""")]
    [InlineData("""{"sessionId":42,"transportAuthorized":false}""")]
    public async Task IncompleteAnswerGivesUnknownStatusNoSessionAndNoTransport(string answer)
    {
        ApiHandler handler = new(Challenge(Guid.NewGuid(), new byte[32]), (HttpStatusCode.OK, answer));
        Assert.Equal(new BindResult("Unknown", null, false), await Bind(handler, _ => new byte[256]));
    }

    [Fact]
    public async Task EmptyRequestIdRefusesBeforeAnyRequest()
    {
        // With no answers queued, any request would throw inside the handler, so an empty list
        // shows the client refused before sending.
        ApiHandler handler = new();
        await Assert.ThrowsAsync<ArgumentException>(() => Bind(handler, _ => new byte[256], Guid.Empty));
        Assert.Empty(handler.Requests);
    }

    /// <summary>
    /// A 31-byte nonce or an empty challenge id must fail before the callback runs, after only the
    /// challenge request.
    /// </summary>
    [Theory]
    [InlineData(31, false)]
    [InlineData(32, true)]
    public async Task InvalidChallengeRefusesBeforeSigning(int nonceLength, bool emptyChallengeId)
    {
        bool signed = false;
        ApiHandler handler = new(Challenge(emptyChallengeId ? Guid.Empty : Guid.NewGuid(), new byte[nonceLength]));
        await Assert.ThrowsAsync<CryptographicException>(() => Bind(handler, _ => { signed = true; return new byte[256]; }));
        Assert.False(signed);
        Assert.Single(handler.Requests);
    }

    /// <summary>
    /// These lengths sit just outside the accepted range, while 256 and 384 bytes pass elsewhere.
    /// The bind request is never sent.
    /// </summary>
    [Theory]
    [InlineData(127)]
    [InlineData(1025)]
    public async Task SignatureLengthOutsideLimitsRefusesBeforeBinding(int length)
    {
        ApiHandler handler = new(Challenge(Guid.NewGuid(), new byte[32]));
        await Assert.ThrowsAsync<CryptographicException>(() => Bind(handler, _ => new byte[length]));
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task FailedAnswerThrows()
    {
        // A 409 on the bind throws HttpRequestException after both requests were made.
        ApiHandler handler = new(Challenge(Guid.NewGuid(), new byte[32]), (HttpStatusCode.Conflict, "{}"));
        await Assert.ThrowsAsync<HttpRequestException>(() => Bind(handler, _ => new byte[256]));
        Assert.Equal(2, handler.Requests.Count);
    }
}
