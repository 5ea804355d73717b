/*
 * Binds a quick-connect request to this device by proving it holds the registered key, through a
 * challenge-response exchange with the API. BindAsync posts the device identity to get a challenge
 * id and a nonce. It hashes the nonce with SHA-256 and has the caller's delegate sign that hash.
 * It then posts the signature with the request and identity to the bind endpoint and reduces the
 * reply to a BindResult, with fallbacks for missing fields.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace CybeLio.Desktop.Wpf;

internal static class QuickConnectSourceBindingClient
{
    internal sealed record DeviceIdentity(Guid DeviceId, Guid InstallationId, Guid TenantId);

    internal sealed record BindResult(string Status, Guid? SessionId, bool TransportAuthorized);

    internal static async Task<BindResult> BindAsync(
        HttpClient http,
        Guid requestId,
        DeviceIdentity identity,
        Func<byte[], byte[]> signWithRegisteredKey,
        CancellationToken cancellationToken = default)
    {
        // Any empty identifier stops the call before a network request is made.
        if (requestId == Guid.Empty ||
            identity.DeviceId == Guid.Empty ||
            identity.InstallationId == Guid.Empty ||
            identity.TenantId == Guid.Empty)
            throw new ArgumentException("Identidad o solicitud incompleta.");
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(signWithRegisteredKey);

        using var challengeResponse = await http.PostAsJsonAsync(
            "api/v1/agent-proof/challenge",
            new
            {
                agentInstallationId = identity.InstallationId,
                deviceId = identity.DeviceId,
                tenantId = identity.TenantId,
            },
            cancellationToken);
        challengeResponse.EnsureSuccessStatusCode();
        var challengeJson = await challengeResponse.Content.ReadAsStringAsync(cancellationToken);
        using var challengeDocument = JsonDocument.Parse(challengeJson);
        var challengeId = challengeDocument.RootElement.GetProperty("challengeId").GetGuid();
        var nonce = Convert.FromBase64String(
            challengeDocument.RootElement.GetProperty("nonceBase64").GetString()!);
        // A missing property or a non-GUID challengeId already throws above; this check also
        // rejects an empty id or a nonce that is not exactly 32 bytes.
        if (challengeId == Guid.Empty || nonce.Length != 32)
            throw new CryptographicException("Desafío de API inválido.");

        var hash = SHA256.HashData(nonce);
        // The delegate receives the 32-byte SHA-256 digest, not the raw nonce, so it must sign a
        // precomputed hash.
        var signature = signWithRegisteredKey(hash);
        // Signature lengths from 128 to 1024 bytes are accepted; for example, a 2048-bit RSA key
        // gives 256 bytes and passes.
        if (signature is null || signature.Length is < 128 or > 1024)
            throw new CryptographicException("Firma RSA inválida.");

        using var response = await http.PostAsJsonAsync(
            "api/v1/quick-connect/source/bind",
            new
            {
                requestId,
                challengeId,
                deviceId = identity.DeviceId,
                agentInstallationId = identity.InstallationId,
                tenantId = identity.TenantId,
                signatureBase64 = Convert.ToBase64String(signature),
            },
            cancellationToken);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A missing or JSON-null status becomes "Unknown".
        var status = root.TryGetProperty("status", out var statusProperty)
            ? statusProperty.GetString() ?? "Unknown"
            : "Unknown";
        Guid? sessionId = null;
        // sessionId stays null unless the property is a string holding a non-empty GUID.
        if (root.TryGetProperty("sessionId", out var sessionProperty) &&
            sessionProperty.ValueKind == JsonValueKind.String &&
            sessionProperty.TryGetGuid(out var parsedSessionId) &&
            parsedSessionId != Guid.Empty)
            sessionId = parsedSessionId;
        // Only a literal JSON true grants transport; the string "true" or an absent property
        // yields false.
        var transportAuthorized =
            root.TryGetProperty("transportAuthorized", out var transportProperty) &&
            transportProperty.ValueKind == JsonValueKind.True;
        return new BindResult(status, sessionId, transportAuthorized);
    }
}
